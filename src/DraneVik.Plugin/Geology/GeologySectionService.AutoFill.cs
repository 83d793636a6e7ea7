/*
 * Two helpers of the geological section drawing: the area a chain of curves encloses (sampled
 * along each curve, shoelace formula), used to order traced islands; and the automatic rock fill
 * between neighbouring boreholes, where the rock columns of two holes are matched layer by layer
 * (SectionInterp) and every band between them is hatched with its rock, coal seams already drawn
 * as bands and bands crossing a fault left out.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.DatabaseServices;
using DraneVik.Plugin.Features.Geology.Logic;
using DraneVik.Plugin.Features.OpenPit;
using DraneVik.Plugin.Features.OpenPit.Logic;

namespace DraneVik.Plugin.Features.Geology
{
    public static partial class GeologySectionService
    {
        /// <summary>Diện tích (tuyệt đối) vùng khép bởi chuỗi đường, lấy mẫu dọc từng đường theo thứ tự.</summary>
        static double CurvesArea(IEnumerable<Curve> curves)
        {
            var pts = new List<(double X, double Y)>();
            foreach (Curve c in curves)
            {
                try
                {
                    double p0 = c.StartParam, p1 = c.EndParam;
                    int n = c is Line ? 1 : 32;
                    for (int i = 0; i <= n; i++)
                    {
                        var p = c.GetPointAtParameter(p0 + (p1 - p0) * i / n);
                        pts.Add((p.X, p.Y));
                    }
                }
                catch (Autodesk.AutoCAD.Runtime.Exception) { }
            }
            return Math.Abs(DraneVik.Plugin.Core.Geometry.Polygon2D.Area(pts));
        }

        /// <summary>
        /// Tô đá tự động giữa các lỗ khoan kề nhau trên mặt cắt: các lớp đá của hai lỗ được ghép theo
        /// mã (SectionInterp), mỗi dải nối được tô theo mã đá. Bỏ qua vỉa than đã vẽ thành dải và dải
        /// cắt qua đứt gãy.
        /// </summary>
        static void AutoFill(DrawHelper d, GeoSectionFrame frame, IReadOnlyList<SectionHole> holes, GeoProject p, RockTable rocks,
            double scale, double columnWidth, IReadOnlyList<IReadOnlyList<(double, double)>> cuts, ISet<string> missingFill,
            ISet<string> drawnSeams)
        {
            var ordered = holes.Where(h => h.Strips.Count > 0).OrderBy(h => h.Collar.S).ToList();
            for (int i = 0; i + 1 < ordered.Count; i++)
            {
                var a = Layers(ordered[i], rocks, drawnSeams);
                var b = Layers(ordered[i + 1], rocks, drawnSeams);
                if (a.Count == 0 || b.Count == 0) continue;
                foreach (InterpPolygon poly in SectionInterp.Connect(a, b))
                {
                    if (cuts.Any(cut => Crosses(poly.Ring, cut))) continue;
                    RockCode? rock = rocks.Find(poly.Code);
                    if (rock == null) continue;
                    var ring = poly.Ring.Select(q => frame.ToXy(q.S, q.Z)).Select(q => (q.X, q.Y)).ToList();
                    HatchRing(d, ring, RockLayer, rock, scale, missingFill);
                }
            }
        }

        /// <summary>The rock column of a hole, adjacent repeats merged, without the seams drawn as bands.</summary>
        private static List<InterpLayer> Layers(SectionHole h, RockTable rocks, ISet<string> drawnSeams) =>
            SectionInterp.Merge(h.Strips
                .Where(s => !(rocks.IsCoal(s.Interval.Code) && drawnSeams.Contains(s.Interval.Seam ?? "")))
                .Select(s => new InterpLayer(s.Interval.Code, s.Interval.Seam ?? "", s.Top.S, s.Top.Z, s.Bottom.S, s.Bottom.Z)));

        /// <summary>True when an edge of the ring crosses the polyline.</summary>
        private static bool Crosses(IReadOnlyList<(double S, double Z)> ring, IReadOnlyList<(double, double)> line)
        {
            for (int i = 0; i < ring.Count; i++)
                for (int j = 0; j + 1 < line.Count; j++)
                    if (MapTools.SegIntersect(ring[i], ring[(i + 1) % ring.Count], line[j], line[j + 1], out _)) return true;
            return false;
        }
    }
}
