using System;
using System.Collections.Generic;
using System.Linq;

namespace DraneVik.Plugin.Features.Printing.Logic;

/// <summary>An axis-aligned rectangle in drawing units.</summary>
public readonly record struct Rect2(double MinX, double MinY, double MaxX, double MaxY)
{
    public double Width => MaxX - MinX;
    public double Height => MaxY - MinY;
    public double CenterX => (MinX + MaxX) / 2;
    public double CenterY => (MinY + MaxY) / 2;

    /// <summary>The rectangle spanned by two corners given in any order.</summary>
    public static Rect2 FromPoints(double x1, double y1, double x2, double y2) =>
        new(Math.Min(x1, x2), Math.Min(y1, y2), Math.Max(x1, x2), Math.Max(y1, y2));

    /// <summary>True when <paramref name="other"/> lies inside, with <paramref name="tol"/> of slack.</summary>
    public bool Contains(Rect2 other, double tol) =>
        other.MinX >= MinX - tol && other.MinY >= MinY - tol && other.MaxX <= MaxX + tol && other.MaxY <= MaxY + tol;

    /// <summary>
    /// The rectangle of four corners (a repeated closing corner is ignored) when they form an
    /// axis-aligned rectangle of non-zero size; false otherwise.
    /// </summary>
    public static bool TryFromQuad(IReadOnlyList<(double X, double Y)> pts, out Rect2 rect)
    {
        rect = default;
        var p = pts.ToList();
        if (p.Count == 5 && Math.Abs(p[0].X - p[4].X) < 1e-9 && Math.Abs(p[0].Y - p[4].Y) < 1e-9) p.RemoveAt(4);
        if (p.Count != 4) return false;
        var r = FromPoints(p.Min(q => q.X), p.Min(q => q.Y), p.Max(q => q.X), p.Max(q => q.Y));
        double tol = Math.Max(r.Width, r.Height) * 1e-6;
        if (r.Width <= tol || r.Height <= tol) return false;
        // Every corner sits on a corner of the box, and each box corner is taken once.
        bool Corner((double X, double Y) q, double x, double y) => Math.Abs(q.X - x) <= tol && Math.Abs(q.Y - y) <= tol;
        var corners = new[] { (r.MinX, r.MinY), (r.MaxX, r.MinY), (r.MaxX, r.MaxY), (r.MinX, r.MaxY) };
        if (!corners.All(c => p.Count(q => Corner(q, c.Item1, c.Item2)) == 1)) return false;
        rect = r;
        return true;
    }
}
