/*
 * Draws one map symbol by rotating, scaling and translating each primitive from symbol units into
 * drawing coordinates, then adding it through DrawHelper.
 */
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using DraneVik.Plugin.Features.OpenPit;
using DraneVik.Plugin.Features.Survey.Logic;

namespace DraneVik.Plugin.Features.Survey;

public static class SymbolDrawer
{
    /// <summary>
    /// M rotates counterclockwise about the symbol origin, then scales by size and shifts to at.
    /// With rotationDeg 90 and size 2, the point (1,0) maps to (E, N+2). The layer argument
    /// replaces the symbol's own layer only when it is non-empty. The return value counts every
    /// primitive, including a Poly or Fill skipped for having no points.
    /// </summary>
    public static int Draw(DrawHelper h, MapSymbol s, NE at, double size, string layer = null, short? color = null,
        double rotationDeg = 0)
    {
        var (cr, sr) = (Math.Cos(Angle.ToRad(rotationDeg)), Math.Sin(Angle.ToRad(rotationDeg)));
        (double x, double y) M(double x, double y) =>
            (at.E + size * (x * cr - y * sr), at.N + size * (x * sr + y * cr));
        string L = (layer is { Length: > 0 }) ? layer : s.Layer;
        // The layer is set up with the symbol's colour even when the layer name was overridden.
        h.Layer(L, s.Color);
        int n = 0;
        foreach (var p in s.Prims)
        {
            switch (p.Kind)
            {
                case SymPrimKind.Line:
                    var (x1, y1) = M(p.X1, p.Y1); var (x2, y2) = M(p.X2, p.Y2);
                    h.Add(new Line(new(x1, y1, 0), new(x2, y2, 0)), L, color); break;
                case SymPrimKind.Circle:
                    var (cx, cy) = M(p.X1, p.Y1);
                    if (p.Filled)
                    {
                        // A filled circle becomes a 16-vertex polygon, one vertex every 22.5
                        // degrees, hatched solid.
                        var rng = Enumerable.Range(0, 16)
                            .Select(i => (cx + size * p.R * Math.Cos(i * Math.PI / 8), cy + size * p.R * Math.Sin(i * Math.PI / 8))).ToList();
                        h.Hatch(rng, L, "SOLID", 1, color);
                    }
                    else h.Add(new Circle(new(cx, cy, 0), Vector3d.ZAxis, size * p.R), L, color);
                    break;
                case SymPrimKind.Poly:
                    if (p.Pts == null) break;
                    h.Poly(p.Pts.Select(q => M(q.Item1, q.Item2)), L, p.Closed, color); break;
                case SymPrimKind.Fill:
                    if (p.Pts == null) break;
                    h.Hatch(p.Pts.Select(q => M(q.Item1, q.Item2)).ToList(), L, "SOLID", 1, color); break;
                case SymPrimKind.Text:
                    var (tx, ty) = M(p.X1, p.Y1);
                    // The text height is size times R, and the text angle follows the symbol
                    // rotation.
                    h.Text(p.Text, tx, ty, size * p.R, L, Autodesk.AutoCAD.DatabaseServices.TextHorizontalMode.TextLeft,
                        Autodesk.AutoCAD.DatabaseServices.TextVerticalMode.TextBase, Angle.ToRad(rotationDeg), color); break;
            }
            n++;
        }
        return n;
    }
}
