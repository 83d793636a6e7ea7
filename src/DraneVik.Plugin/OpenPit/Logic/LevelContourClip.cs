/*
 * Clips contour polylines to a polygonal region and keeps each line's level and its other record
 * fields. Lines whose bounding box misses the region's box are dropped early. The rest are lifted
 * to 3D points at their level and passed to SurfaceComposite.ClipPolyline with the region's
 * containment test and a sampling step. Every piece that comes back becomes its own contour. When
 * no step is given, AutoStep derives one from the region's size.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace DraneVik.Plugin.Features.OpenPit.Logic
{
    /// <summary>Cắt đường đồng mức về vùng giới hạn khối lượng.</summary>
    public static class LevelContourClip
    {
        /// <summary>Cắt các đồng mức về đa giác vùng. Giữ nguyên cao độ của từng đường
        /// (xem <see cref="ContourLine.Level"/>).</summary>
        public static List<ContourLine> Clip(IEnumerable<ContourLine> lines,
            IReadOnlyList<(double, double)> region, double step = 0)
        {
            // Fewer than three vertices cannot enclose an area, so the region is rejected before
            // any work is done.
            if (region.Count < 3)
                throw new ArgumentException("Vùng giới hạn phải có ít nhất 3 đỉnh.");
            var inside = new PolygonIndex(region);
            // A zero or negative step means an automatic step. For example, a 300 × 400 region has
            // a 500 diagonal, which gives 500 / 2000 = 0.25.
            if (step <= 0) step = AutoStep(region);
            // The region's bounding box is computed once and reused as a quick reject test for
            // every line.
            double minX = region.Min(p => p.Item1), maxX = region.Max(p => p.Item1);
            double minY = region.Min(p => p.Item2), maxY = region.Max(p => p.Item2);

            var result = new List<ContourLine>();
            foreach (var c in lines)
            {
                // Empty lines are skipped because Max/Min on an empty sequence would throw.
                if (c.Points.Count == 0) continue;
                // A line whose box lies wholly beyond the region's box on any side cannot cross
                // it. A line whose box only touches the region's box is still clipped.
                if (c.Points.Max(p => p.Item1) < minX || c.Points.Min(p => p.Item1) > maxX
                    || c.Points.Max(p => p.Item2) < minY || c.Points.Min(p => p.Item2) > maxY) continue;
                // một đường cắt có thể tách thành nhiều đoạn (vùng lõm) — mỗi đoạn là một đường đồng mức
                foreach (var sub in SurfaceComposite.ClipPolyline(
                    c.Points.Select(p => new P3(p.Item1, p.Item2, c.Level)).ToList(),
                    c.Closed, inside.Contains, step))
                    result.Add(c with
                    {
                        Points = sub.Points.Select(p => (p.X, p.Y)).ToList(),
                        Closed = sub.Closed
                    });
            }
            return result;
        }

        /// <summary>Bước lưới cắt theo kích thước vùng — đường chéo chia 2000, trong khoảng
        /// 0,05 – 2 m.</summary>
        public static double AutoStep(IReadOnlyList<(double, double)> region)
        {
            // AutoStep clamps diagonal / 2000 into 0.05–2. A 20 × 15 region (diagonal 25) gives
            // 0.0125, which is raised to 0.05. An 8000 × 6000 region (diagonal 10000) gives 5,
            // which is cut to 2.
            double dx = region.Max(p => p.Item1) - region.Min(p => p.Item1);
            double dy = region.Max(p => p.Item2) - region.Min(p => p.Item2);
            return Math.Max(0.05, Math.Min(2, Math.Sqrt(dx * dx + dy * dy) / 2000));
        }
    }
}
