/*
 * Builds flat water meshes from lake outlines. Each outline is cleaned and checked, then its bank
 * is densified every BankStep metres. The lowest TIN height found along that bank, minus
 * Freeboard, sets the water level, and the triangulated ring becomes one SceneMesh at that level
 * in local coordinates. Outlines that are broken or lie wholly off the TIN are counted and
 * reported as warnings instead of stopping the build.
 */
using System;
using System.Collections.Generic;
using DraneVik.Plugin.Core.Geometry;
using DraneVik.Plugin.Features.OpenPit.Logic;

namespace DraneVik.Plugin.Features.Scene3D.Logic
{
    /// <summary>
    /// Dựng mặt nước phẳng từ các vùng nước. Mức nước lấy theo cao độ TIN thấp nhất trên bờ,
    /// hạ thêm Freeboard. Vùng nằm ngoài bề mặt TIN hoặc đường bao hỏng thì bỏ qua và cảnh báo.
    /// </summary>
    public static class WaterSurface
    {
        /// <summary>Hạ cao độ của mặt nước (m).</summary>
        public const double Freeboard = 0.05;

        /// <summary>Bước chia đỉnh dọc bờ khi dò cao độ và tam giác hoá mặt nước (m).</summary>
        public const double BankStep = 5d;

        /// <summary>
        /// Overload for outlines that have no handles; each one is given an empty handle.
        /// </summary>
        public static List<SceneMesh> Build(IEnumerable<IReadOnlyList<(double X, double Y)>?> lakes,
            TinModel tin, SceneOrigin origin, List<string> warnings, Dictionary<string, int>? stats)
            => Build(System.Linq.Enumerable.Select(lakes, r => (r, "")), tin, origin, warnings, stats);

        /// <summary>Dựng mặt nước, kèm handle nguồn từng vùng (ghi vào thông tin phụ của mặt nước).</summary>
        public static List<SceneMesh> Build(IEnumerable<(IReadOnlyList<(double X, double Y)>? Ring, string Handle)> lakesWithHandle,
            TinModel tin, SceneOrigin origin, List<string> warnings, Dictionary<string, int>? stats)
        {
            var metas = new List<SceneMesh>();
            int outside = 0, degenerate = 0;
            (double X, double Y)? outsideWhere = null;

            foreach (var (Ring, srcHandle) in lakesWithHandle)
            {
                var ring = Ring == null ? new List<(double X, double Y)>() : TerrainImprint.CleanRing(Ring);
                // A null ring, fewer than 3 cleaned points, near-zero area or self-intersection
                // all count as degenerate.
                if (ring.Count < 3 || Polygon2D.Area(ring) < 1e-6 || !RegionClip.IsSimple(ring))
                {
                    degenerate++;
                    continue;
                }

                // Chia bờ thành các đỉnh cách đều; mức nước = cao độ TIN thấp nhất trên bờ, hạ thêm Freeboard.
                var net = RingTriangulator.Densify(RingTriangulator.Ccw(ring), BankStep);
                double? rimZ = null; // độ cao thấp nhất trên bờ — đại diện cả hồ
                foreach (var (px, py) in net)
                {
                    // Bank points off the TIN are ignored, and a lake counts as outside only when
                    // no bank point has a height. For example, bank heights 12.40, 12.10 and 12.35
                    // give a rimZ of 12.10 and a water level of 12.05.
                    if (tin.TryGetZ(px, py, out double tz) && (rimZ == null || tz < rimZ.Value)) rimZ = tz;
                }
                if (rimZ == null)
                {
                    outside++;
                    // Only the first outside lake's position is kept, for use in the warning.
                    outsideWhere ??= ring[0];
                    continue;
                }
                // A failed triangulation is counted as degenerate, the same as a bad outline.
                var tri = RingTriangulator.Triangulate(net);
                if (tri == null)
                {
                    degenerate++;
                    continue;
                }
                double zLocal = rimZ.Value - Freeboard;
                // Names number only the meshes that were built, so skipped outlines leave no gaps
                // in the numbering.
                var m = new SceneMesh { Name = $"Mặt nước {metas.Count + 1}", Role = SceneRole.Water, Material = "ZALDELIA_nuoc" };
                foreach (var (x, y) in tri.Points)
                {
                    var (lx, ly) = origin.Local(x, y);
                    BuildingMesher.V(m, lx, ly, zLocal, lx, ly);
                }
                m.Indices.AddRange(tri.Triangles);
                // The level is rounded to three decimals and the area to two, in the extras only;
                // the vertices keep the unrounded level.
                m.Extras["water_level"] = Math.Round(zLocal, 3);
                m.Extras["area"] = Math.Round(Polygon2D.Area(ring), 2);
                m.Extras["handle"] = srcHandle ?? "";
                metas.Add(m);
            }

            TerrainImprint.AddStat(stats, "water_bodies", metas.Count);
            if (outside > 0)
                warnings.Add($"{outside} vùng nước nằm ngoài bề mặt địa hình — không dựng mặt nước" +
                             (outsideWhere == null ? "" : $" (gần X {outsideWhere.Value.X:0.##} Y {outsideWhere.Value.Y:0.##})") + ".");
            if (degenerate > 0)
                warnings.Add($"{degenerate} vùng nước có đường bao hỏng (tự cắt / dưới 3 đỉnh) — không dựng mặt nước.");

            return metas;
        }
    }
}
