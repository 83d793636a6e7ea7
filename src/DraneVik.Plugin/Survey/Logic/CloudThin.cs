/*
 * Reduces a stream of cloud points to at most one point per square grid cell in a single pass.
 * Each surviving point updates an accumulator for its cell. Each cell then yields its lowest, mean
 * or nearest-to-centre point according to the mode. An optional spike pass runs last over the
 * finished grid. Counters for read, kept, occupied cells and spikes return with the points.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DraneVik.Plugin.Core.Geometry;

namespace DraneVik.Plugin.Features.Survey.Logic {
    /// <summary>
    /// A null ZMin, ZMax or SpikeThreshold turns that step off. A Boundary with fewer than three
    /// vertices turns clipping off.
    /// </summary>
    public sealed record ThinOptions
    {
        public double Cell { get; init; } = 1.0;
        public ThinMode Mode { get; init; }
        public double? ZMin { get; init; }
        public double? ZMax { get; init; }
        public bool GroundClassOnly { get; init; } = false;
        public double? SpikeThreshold { get; init; }
        public IReadOnlyList<(double X, double Y)> Boundary { get; init; } = Array.Empty<(double, double)>();
    }

    /// <summary>Kết quả sau rút gọn: điểm còn lại + thống kê.</summary>
    public sealed record ThinResult
    (
        List<CloudPoint> Points,
        long Read,
        // Số điểm sống tới bước rút gọn — đã lọc Z/Class/Boundary, không phải số đã đọc.
        long Kept,
        int Cells,
        int Spikes
    );

    /// <summary>Rút gọn đám mây theo lưới O(n) + loại điểm gai. Mỗi ô giữ điểm thấp nhất,
    /// điểm trung bình hoặc điểm gần tâm ô; lọc Boundary/Z/Class trước khi gom ô.</summary>
    public static class CloudThin
    {
        /// <summary>Point-in-polygon. Public để test; lọc Boundary dùng lại helper này.</summary>
        public static bool Inside(IReadOnlyList<(double X, double Y)> poly, double x, double y) =>
            Polygon2D.Contains(poly, x, y);

        /// <summary>
        /// Per-cell running state. The sums and N give the mean, Low tracks the minimum Z, and Near
        /// with its squared distance NearD tracks the point closest to the cell centre.
        /// </summary>
        private sealed class Acc
        {
            public double SX, SY, SZ;
            public int N;
            public CloudPoint Low = default!;
            public CloudPoint Near = default!;
            public double NearD = double.MaxValue;
        }

        public static ThinResult Thin(IEnumerable<CloudPoint> src, ThinOptions o)
        {
            if (o.Cell <= 0) throw new ArgumentException("Cỡ ô lưới phải dương.");
            var cells = new Dictionary<(long, long), Acc>();
            long read = 0, kept = 0;
            bool boundaryClip = o.Boundary.Count >= 3;
            // The boundary's bounding box is computed once so most outside points are rejected
            // before the costlier polygon test.
            double bminx = boundaryClip ? o.Boundary.Min(p => p.X) : 0, bmaxx = boundaryClip ? o.Boundary.Max(p => p.X) : 0;
            double bminy = boundaryClip ? o.Boundary.Min(p => p.Y) : 0, bmaxy = boundaryClip ? o.Boundary.Max(p => p.Y) : 0;

            foreach (var p in src)
            {
                read++;
                // Filters run in order Z, then class (only Class 2 passes when GroundClassOnly is
                // set), then boundary. Only points passing all of them count toward kept.
                if (o.ZMin is double zmin && p.Z < zmin) continue;
                if (o.ZMax is double zmax && p.Z > zmax) continue;
                if (o.GroundClassOnly && p.Class != 2) continue;
                if (boundaryClip)
                {
                    if (p.X < bminx || p.X > bmaxx || p.Y < bminy || p.Y > bmaxy) continue;
                    if (!Inside(o.Boundary, p.X, p.Y)) continue;
                }

                kept++;
                // Floor rather than truncation keeps negative coordinates in the right cell. With
                // Cell 1, x = -0.3 gives index -1, not 0.
                var key = ((long)Math.Floor(p.X / o.Cell), (long)Math.Floor(p.Y / o.Cell));
                // Low is seeded with the first point so that later Z comparisons always have a
                // real point to compare with.
                if (!cells.TryGetValue(key, out var a)) cells[key] = a = new Acc { Low = p };
                a.SX += p.X; a.SY += p.Y; a.SZ += p.Z; a.N++;
                if (p.Z < a.Low.Z) a.Low = p;
                // Cell centre: with Cell 2 and index 2, cx = (2 + 0.5) * 2 = 5.
                double cx = (key.Item1 + 0.5) * o.Cell, cy = (key.Item2 + 0.5) * o.Cell;
                double d2 = (p.X - cx) * (p.X - cx) + (p.Y - cy) * (p.Y - cy);
                if (d2 < a.NearD) { a.NearD = d2; a.Near = p; }
            }

            var pts = new Dictionary<(long, long), CloudPoint>();
            foreach (var (key, a) in cells)
            {
                // Mean builds a new point from the averaged coordinates and borrows the class of
                // the cell's lowest point. Any mode other than Mean or Nearest falls back to the
                // lowest point.
                pts[key] = o.Mode switch
                {
                    ThinMode.Mean => new CloudPoint(a.SX / a.N, a.SY / a.N, a.SZ / a.N, a.Low.Class),
                    ThinMode.Nearest => a.Near,
                    _ => a.Low
                };
            }

            int spikes = 0;
            if (o.SpikeThreshold is double thr)
            {
                // Gai = loại bỏ nếu Z > trung vị các ô xung quanh + ngưỡng
                // (mặc định null = TẮT để giữ nguyên data).
                var remove = new List<(long, long)>();
                foreach (var (key, p) in pts)
                {
                    var around = new List<double>();
                    // Neighbours are the up to 24 occupied cells in the 5 by 5 block around the
                    // cell, excluding the cell itself.
                    for (long dx = -2; dx <= 2; dx++)
                        for (long dy = -2; dy <= 2; dy++)
                        {
                            if (dx == 0 && dy == 0) continue;
                            if (pts.TryGetValue((key.Item1 + dx, key.Item2 + dy), out var q)) around.Add(q.Z);
                        }
                    if (around.Count < 3) continue;
                    around.Sort();
                    // With an even count this picks the upper of the two middle values. For
                    // example, 4 values take index 2.
                    double med = around[around.Count / 2];
                    if (p.Z - med > thr) remove.Add(key);
                }
                // Removal waits until every cell has been judged, so each median is taken from the
                // unmodified grid.
                foreach (var key in remove) pts.Remove(key);
                spikes = remove.Count;
            }

            // Cells counts occupied cells before spike removal, so the point count equals Cells
            // minus Spikes.
            return new ThinResult(pts.Values.ToList(), read, kept, cells.Count, spikes);
        }
    }
}
