/*
 * Collapses duplicate scene lines, block instances, texts and points into one representative each,
 * and reports how many of each kind were dropped. Lines are keyed by role and a canonical
 * quantized vertex signature, with ring start and direction factored out; they are hashed into
 * buckets and then compared exactly. Instances, texts and points are matched through a PointGrid
 * that finds the nearest earlier kept item within a radius. The optional terrainZ callback returns
 * an elevation at X,Y or null, and it is used only to choose between copies that already match.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DraneVik.Plugin.Features.OpenPit.Logic;

namespace DraneVik.Plugin.Features.Scene3D.Logic
{
    /// <summary>
    /// Коллапс дублей сцены: когда несколько DXF-проекций или чертежей перекрываются,
    /// в сцене оказываются тезки (те же полилинии, те же блоки).
    /// Дубликатом считается элемент той же роли с той же геометрией с точностью до
    /// <see cref="Scene3DOptions.DedupeTolerance"/>: квантованные координаты с допуском и нормализованная
    /// геометрия (канонический обход, разворот и сдвиг начала кольца). В группе сохраняется лучший элемент:
    /// с высотами, с ненулевой Z, ближе всех к рельефу.
    /// </summary>
    public static class GeometryDedupe
    {
        /// <summary>
        /// The four passes share no state. Lines use DedupeTolerance, while instances, texts and
        /// points use PointTolerance. When two copies tie on every test, the earlier one is kept.
        /// </summary>
        public static DedupeResult Run(IReadOnlyList<RawLine> lines,
            IReadOnlyList<RawInstance> instances, IReadOnlyList<RawText> texts,
            IReadOnlyList<P3> points, Scene3DOptions o, Func<double, double, double?> terrainZ = null)
        {
            var r = new DedupeResult();
            r.Lines.AddRange(Lines(lines, o.DedupeTolerance, terrainZ, out int dl));
            r.Instances.AddRange(Instances(instances, o.PointTolerance, terrainZ, out int di));
            r.Texts.AddRange(Texts(texts, o.PointTolerance, out int dt));
            r.Points.AddRange(Points(points, o.PointTolerance, out int dp));
            r.DroppedLines = dl; r.DroppedInstances = di; r.DroppedTexts = dt; r.DroppedPoints = dp;
            return r;
        }

        // ---------------------------------------------- линии

        public static List<RawLine> Lines(IReadOnlyList<RawLine> lines, double tolerance,
            Func<double, double, double?> terrainZ, out int dropped)
        {
            // A non-positive tolerance falls back to 0.01, so quantization never divides by zero.
            double tol = tolerance > 0 ? tolerance : 0.01;
            // Хэш по роли+сигнатуре, в бакете — точная сверка (жива на редких коллизиях).
            var buckets = new Dictionary<ulong, List<Group>>();
            // Groups are listed in order of first appearance, so the output keeps the input order
            // of each group's first member.
            var groups = new List<Group>();
            for (int i = 0; i < lines.Count; i++)
            {
                var l = lines[i];
                // Z is not part of the signature. Copies of a line that differ only in elevation
                // therefore fall into one group, and Better picks between them.
                long[] sig = Signature(l, tol, out bool ring);
                ulong h = Hash(sig, (int)l.Role, ring);
                if (!buckets.TryGetValue(h, out var list)) buckets[h] = list = new List<Group>();
                Group g = null;
                // The exact check on role, ring flag and signature keeps lines apart when
                // different signatures share a 64-bit hash.
                foreach (var c in list)
                    if (c.Role == l.Role && c.Ring == ring && Same(c.Sig, sig)) { g = c; break; }
                if (g == null)
                {
                    // The first member of a group starts as its best. Later members may replace it
                    // through Better.
                    g = new Group { Role = l.Role, Ring = ring, Sig = sig, Best = i, Order = groups.Count };
                    list.Add(g); groups.Add(g);
                }
                else if (Better(l, lines[g.Best], terrainZ)) g.Best = i;
            }
            // Every input line either opens a group or joins one. For example, 10 lines forming 7
            // groups give 3 dropped.
            dropped = lines.Count - groups.Count;
            return groups.Select(g => lines[g.Best]).ToList();
        }

        // Каноническая сигнатура линии: квантованные вершины с допуском tol,
        // для кольца — оборот с самой «левой» вершиной, дубль последней замыкающей
        // обрезается; для незамкнутой — направление, дающее меньшую последовательность.
        // Соседние вершины, совпавшие после квантования, схлопываются до одной.
        internal static long[] Signature(RawLine l, double tol, out bool ring)
        {
            var raw = new List<long>(l.Points.Count * 2);
            foreach (var p in l.Points)
            {
                // Math.Round uses round-half-to-even by default. With tol 0.01, X=12.345 gives
                // 1234.5, which rounds to 1234.
                long qx = (long)Math.Round(p.X / tol), qy = (long)Math.Round(p.Y / tol);
                int n0 = raw.Count;
                // Consecutive vertices that quantize to the same cell collapse to one. With tol
                // 0.01, X values 1.001 and 1.004 both become 100.
                if (n0 >= 2 && raw[n0 - 2] == qx && raw[n0 - 1] == qy) continue;
                raw.Add(qx); raw.Add(qy);
            }
            int n = raw.Count / 2;
            ring = l.Closed;
            // A trailing vertex equal to the first marks a ring even when Closed is false. It is
            // removed, so explicitly closed and flag-closed rings give the same signature.
            if (n >= 2 && raw[0] == raw[raw.Count - 2] && raw[1] == raw[raw.Count - 1])
            {
                // Хвост, дублирующий первую вершину: флаг Closed или замыкание «влоб».
                ring = true;
                raw.RemoveRange(raw.Count - 2, 2);
                n--;
            }
            var a = raw.ToArray();
            // Empty or single-vertex signatures are returned as they are, with no orientation to
            // normalize.
            if (n < 2) return a;
            return ring ? CanonRing(a, n) : CanonOpen(a, n);
        }

        /// <summary>
        /// Reads the sequence forward and backward in step and returns the lexicographically
        /// smaller one. A palindromic sequence stays unchanged. For example, (5,0),(0,0) reverses
        /// to (0,0),(5,0), which matches the line drawn the other way.
        /// </summary>
        private static long[] CanonOpen(long[] a, int n)
        {
            // Обход с меньшей последовательности из двух ориентаций.
            for (int k = 0; k < n; k++)
            {
                // ri mirrors k, so vertex k of the forward walk is compared with vertex k of the
                // backward walk.
                int ri = n - 1 - k;
                int s = Cmp(a[2 * ri], a[2 * ri + 1], a[2 * k], a[2 * k + 1]);
                if (s < 0) return Reverse(a, n);
                if (s > 0) break;
            }
            return a;
        }

        /// <summary>
        /// Starts from the vertex that is smallest by x then y. Every vertex equal to it is tried
        /// as a start, in both directions, and the smallest rotated sequence wins, so repeated
        /// minimal vertices are still handled deterministically.
        /// </summary>
        private static long[] CanonRing(long[] a, int n)
        {
            int mi = 0;
            for (int i = 1; i < n; i++)
                if (Cmp(a[2 * i], a[2 * i + 1], a[2 * mi], a[2 * mi + 1]) < 0) mi = i;
            long[] best = null;
            for (int start = 0; start < n; start++)
            {
                if (a[2 * start] != a[2 * mi] || a[2 * start + 1] != a[2 * mi + 1]) continue;
                for (int dir = 1; dir >= -1; dir -= 2)
                {
                    var rot = new long[2 * n];
                    for (int k = 0; k < n; k++)
                    {
                        // The double modulo keeps the index non-negative when walking backward.
                        // For n=4, start 0, dir -1 and k=1, (-1 % 4 + 4) % 4 gives 3.
                        int j = ((start + dir * k) % n + n) % n;
                        rot[2 * k] = a[2 * j]; rot[2 * k + 1] = a[2 * j + 1];
                    }
                    if (best == null || CmpSeq(rot, best) < 0) best = rot;
                }
            }
            // The vertex at mi always passes the start test, so best is set whenever n is at least
            // 2.
            return best ?? a;
        }

        /// <summary>
        /// Reverses the order of vertex pairs while keeping x before y inside each pair.
        /// </summary>
        private static long[] Reverse(long[] a, int n)
        {
            var r = new long[a.Length];
            for (int k = 0; k < n; k++)
            {
                r[2 * k] = a[2 * (n - 1 - k)]; r[2 * k + 1] = a[2 * (n - 1 - k) + 1];
            }
            return r;
        }

        private static int Cmp(long x1, long y1, long x2, long y2)
        {
            if (x1 != x2) return x1.CompareTo(x2);
            return y1.CompareTo(y2);
        }

        /// <summary>
        /// Compares element by element and then by length, which gives a total order on sequences.
        /// </summary>
        private static int CmpSeq(long[] a, long[] b)
        {
            for (int i = 0; i < a.Length && i < b.Length; i++)
                if (a[i] != b[i]) return a[i].CompareTo(b[i]);
            return a.Length.CompareTo(b.Length);
        }

        private static bool Same(long[] a, long[] b)
        {
            if (a.Length != b.Length) return false;
            for (int i = 0; i < a.Length; i++) if (a[i] != b[i]) return false;
            return true;
        }

        private static ulong Hash(long[] sig, int role, bool ring)
        {
            // These are the 64-bit FNV-1a offset basis and prime. Mix feeds each value in byte by
            // byte, low byte first, and negative coordinates contribute their two's-complement
            // bits.
            ulong h = 14695981039346656037UL;
            void Mix(ulong v)
            {
                for (int b = 0; b < 8; b++) { h ^= v & 255UL; h *= 1099511628211UL; v >>= 8; }
            }
            Mix((ulong)role); Mix(ring ? 1UL : 0UL);
            foreach (var q in sig) Mix((ulong)q);
            return h;
        }

        /// <summary>
        /// Preference order is: the HasZ flag, then any vertex with a nonzero Z, then a smaller
        /// mean terrain deviation by more than 1e-6. A copy with a measurable deviation beats one
        /// without. Deviations of 0.3 against 0.5 favour a.
        /// </summary>
        private static bool Better(RawLine a, RawLine b, Func<double, double, double?> terrainZ)
        {
            if (a.HasZ != b.HasZ) return a.HasZ;
            bool az = NonZeroZ(a.Points), bz = NonZeroZ(b.Points);
            if (az != bz) return az;
            if (terrainZ != null)
            {
                double da = TerrainDev(a.Points, terrainZ), db = TerrainDev(b.Points, terrainZ);
                if (!double.IsNaN(da) && !double.IsNaN(db)) return da < db - 1e-6;
                if (!double.IsNaN(da)) return true;
            }
            return false;
        }

        private static bool NonZeroZ(IReadOnlyList<P3> pts)
        {
            foreach (var p in pts) if (Math.Abs(p.Z) > 1e-9) return true;
            return false;
        }

        // Среднее отклонение вершин от рельефа (сэмплировано до ~16 точек).
        private static double TerrainDev(IReadOnlyList<P3> pts, Func<double, double, double?> terrainZ)
        {
            int n = pts.Count;
            if (n == 0) return double.NaN;
            // Samples every step-th vertex. For n=100, step is 6, giving indices 0 through 96,
            // which is 17 samples. Below 32 vertices, every vertex is sampled.
            int step = Math.Max(1, n / 16);
            double sum = 0; int cnt = 0;
            for (int i = 0; i < n; i += step)
            {
                var z = terrainZ(pts[i].X, pts[i].Y);
                // Vertices where the terrain is null or NaN are skipped. NaN is returned when none
                // could be measured.
                if (z.HasValue && !double.IsNaN(z.Value)) { sum += Math.Abs(pts[i].Z - z.Value); cnt++; }
            }
            return cnt > 0 ? sum / cnt : double.NaN;
        }

        /// <summary>
        /// This is the single-point form of Better. A nonzero Z wins, then the Z closer to the
        /// terrain at the instance's own X,Y.
        /// </summary>
        private static bool BetterZ(double za, double zb, double x, double y, Func<double, double, double?> terrainZ)
        {
            bool az = Math.Abs(za) > 1e-9, bz = Math.Abs(zb) > 1e-9;
            if (az != bz) return az;
            if (terrainZ != null)
            {
                var t = terrainZ(x, y);
                if (t.HasValue && !double.IsNaN(t.Value))
                    return Math.Abs(za - t.Value) < Math.Abs(zb - t.Value) - 1e-6;
            }
            return false;
        }

        // ---------------------------------------------- вхождения блоков

        /// <summary>
        /// Дубли блоков: одинаковые имя, позиция с допуском. Оставляется тот блок, у которого Z
        /// ближе всего к рельефу (исходники делят одни и те же точки с разными высотами).
        /// </summary>
        public static List<RawInstance> Instances(IReadOnlyList<RawInstance> items, double tolerance,
            Func<double, double, double?> terrainZ, out int dropped)
        {
            double tol = tolerance > 0 ? tolerance : 0.001;
            var grid = new PointGrid(tol);
            var kept = new List<RawInstance>();
            foreach (var it in items)
            {
                // Block names match case-insensitively, and a null name is treated as empty.
                string key = (it.Key ?? "").ToUpperInvariant();
                // The grid cell size equals tol, so the 3×3 search covers every point within the
                // strict radius tol.
                int f = grid.Find(key, it.X, it.Y, (_, d) => d < tol);
                if (f < 0) { grid.Add(key, it.X, it.Y, kept.Count); kept.Add(it); continue; }
                // Only the kept item is swapped. The grid entry keeps the first copy's X,Y, so
                // later matches are measured against that position.
                if (BetterZ(it.Z, kept[f].Z, it.X, it.Y, terrainZ)) kept[f] = it;
            }
            dropped = items.Count - kept.Count;
            return kept;
        }

        // ---------------------------------------------- тексты

        public static List<RawText> Texts(IReadOnlyList<RawText> items, double pointTolerance, out int dropped)
        {
            double tol = pointTolerance > 0 ? pointTolerance : 0.001;
            // Высота подписи = максимум высот по тексту; дедуп по позиции в пределах 0.5×высоты.
            var heights = new Dictionary<string, double>(StringComparer.Ordinal);
            // The first pass records the largest height for each trimmed string. It sizes that
            // string's grid cell so the cell is never smaller than any match radius used in the
            // second pass.
            foreach (var it in items)
            {
                string key = (it.Text ?? "").Trim();
                double h = Math.Max(Math.Abs(it.Height), 0);
                heights[key] = heights.TryGetValue(key, out var p) ? Math.Max(p, h) : h;
            }
            // Each text string gets its own grid, so only identical trimmed strings can ever
            // match.
            var grids = new Dictionary<string, PointGrid>(StringComparer.Ordinal);
            var kept = new List<RawText>();
            foreach (var it in items)
            {
                string key = (it.Text ?? "").Trim();
                if (!grids.TryGetValue(key, out var grid))
                    grids[key] = grid = new PointGrid(Math.Max(0.5 * heights[key], tol));
                double rad = Math.Abs(it.Height);
                // The radius is half the larger of the two heights, and at least tol. Heights 2.5
                // and 1.0 give 1.25, so labels 1.0 apart merge.
                int f = grid.Find("", it.X, it.Y, (i, d) => d < Math.Max(0.5 * Math.Max(rad, Math.Abs(kept[i].Height)), tol));
                // Among duplicate texts the first occurrence is always kept, and later copies are
                // discarded.
                if (f < 0) { grid.Add("", it.X, it.Y, kept.Count); kept.Add(it); }
            }
            dropped = items.Count - kept.Count;
            return kept;
        }

        // ---------------------------------------------- точки

        public static List<P3> Points(IReadOnlyList<P3> items, double tolerance, out int dropped)
        {
            double tol = tolerance > 0 ? tolerance : 0.001;
            var grid = new PointGrid(tol);
            var kept = new List<P3>();
            foreach (var p in items)
            {
                // Points are matched only by X,Y. Points stacked at one position with different Z
                // collapse to the first.
                if (grid.Find("", p.X, p.Y, (_, d) => d < tol) >= 0) continue;
                grid.Add("", p.X, p.Y, kept.Count); kept.Add(p);
            }
            dropped = items.Count - kept.Count;
            return kept;
        }

        /// <summary>
        /// Sig is the canonical signature compared exactly inside a bucket. Best indexes into the
        /// input list.
        /// </summary>
        private sealed class Group
        {
            public SceneRole Role;
            public bool Ring;
            public int Best;
            public int Order;
            public long[] Sig = Array.Empty<long>();
        }

        /// <summary>
        /// Сетка по квантованным координатам с ключом категории и внутренней
        /// точной сверкой расстояния на пограничных ячейках (3×3).
        /// </summary>
        private sealed class PointGrid
        {
            private readonly double _cell;
            /// <summary>
            /// Cells are keyed by category string and floored cell coordinates. Each entry stores
            /// the original coordinates and the caller's index.
            /// </summary>
            private readonly Dictionary<(string, long, long), List<(double x, double y, int idx)>> _cells;

            public PointGrid(double cell) { _cell = cell; _cells = new Dictionary<(string, long, long), List<(double x, double y, int idx)>>(); }

            /// <summary>
            /// Math.Floor keeps cells contiguous across zero. With cell 0.001, -0.0005 maps to cell
            /// -1, not 0.
            /// </summary>
            private long C(double v) { return (long)Math.Floor(v / _cell); }

            public void Add(string key, double x, double y, int index)
            {
                var k = (key, C(x), C(y));
                if (!_cells.TryGetValue(k, out var l)) _cells[k] = l = new List<(double x, double y, int idx)>();
                l.Add((x, y, index));
            }

            /// <summary>
            /// Scans the 3×3 block of cells around the query point. It returns the closest entry
            /// that accept approves, given its stored index and distance, or -1 when none is
            /// approved.
            /// </summary>
            public int Find(string key, double x, double y, Func<int, double, bool> accept)
            {
                long ix = C(x), iy = C(y);
                int best = -1; double bestD = double.MaxValue;
                for (long dx = -1; dx <= 1; dx++)
                    for (long dy = -1; dy <= 1; dy++)
                        if (_cells.TryGetValue((key, ix + dx, iy + dy), out var l))
                            foreach (var c in l)
                            {
                                // The distance is planar, in X and Y only.
                                double d = Math.Sqrt((c.x - x) * (c.x - x) + (c.y - y) * (c.y - y));
                                if (d < bestD && accept(c.idx, d)) { bestD = d; best = c.idx; }
                            }
                return best;
            }
        }

    }
}
