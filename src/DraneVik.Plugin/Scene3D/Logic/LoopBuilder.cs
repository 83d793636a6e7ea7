/*
 * Splits the drawing lines by role. Closed lines become "kin" rings with positive signed area.
 * Open lines, plus any closed rings whose padded bounds reach an open segment, go to
 * PlanarFaces.Extract. The resulting faces are filtered by area, mean width, containment in a kept
 * ring and simplicity, then tagged with a layer and a representative handle. Every index li refers
 * to the filtered list `all`, so rings, graph paths, face sources and warnings all map back to
 * their source line through it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DraneVik.Plugin.Core.Geometry;
using DraneVik.Plugin.Features.OpenPit.Logic;

namespace DraneVik.Plugin.Features.Scene3D.Logic
{
    /// <summary>Dựng các vòng khép từ danh sách nét <see cref="RawLine"/>, xử lý riêng theo từng vai trò.
    /// <para>
    /// Nét khép (IsClosed, hoặc hai đầu trùng nhau trong <see cref="ClosedEps"/>) được giữ
    /// nguyên thành vùng "kin". Nét hở, cùng các nét khép nằm gần chúng (trong <c>LoopSnap</c>),
    /// được đưa vào đồ thị phẳng; mỗi mặt của đồ thị đủ lớn (<see cref="MinArea"/>), đủ rộng
    /// (<see cref="MinWidth"/>), không nằm trong một nét khép và không tự cắt thành vùng "khep".
    /// Nét hở không góp vào vùng nào được báo trong danh sách cảnh báo, gom theo layer.
    /// </para>
    /// </summary>
    public static class LoopBuilder
    {
        /// <summary>
        /// These are keys into the caller's stats dictionary; each role passes its own counts to
        /// PlanarFaces.Bump under them.
        /// </summary>
        public const string StatClosed = "loops_closed";
        public const string StatBuilt = "loops_built";
        public const string StatDangles = "loop_dangles";

        /// <summary>Mặt có diện tích nhỏ hơn ngưỡng này (m²) bị bỏ.</summary>
        public const double MinArea = 1.0;

        /// <summary>Mặt có bề rộng trung bình (2 × diện tích / chu vi) nhỏ hơn ngưỡng này (m) bị bỏ.</summary>
        public const double MinWidth = 0.25;

        /// <summary>Nét hở có hai đầu cách nhau không quá ε được coi là nét khép.</summary>
        public const double ClosedEps = 1e-4;

        /// <summary>Dựng các vòng khép từ nét thô. Khoảng bắt dính lấy từ
        /// <c>LoopSnap</c> của <paramref name="o"/> (mặc định 0,2).</summary>
        public static List<AreaRing> Close(IEnumerable<RawLine> lines, Scene3DOptions o,
                                           List<string> warnings, Dictionary<string, int> stats)
        {
            var rings = new List<AreaRing>();
            if (lines == null) return rings;
            // Null lines and lines without points are dropped here, so all[li] recovers the source
            // line for every later index.
            var all = lines.Where(l => l?.Points != null).ToList();
            // Missing options give 0.2, and a NaN or negative snap is forced to 0.
            var snap = o?.LoopSnap ?? 0.2;
            if (double.IsNaN(snap) || snap < 0) snap = 0;

            // Xử lý riêng từng vai trò, theo thứ tự nét đầu tiên của vai trò đó.
            foreach (var g in all.Select((l, i) => (l, i)).GroupBy(t => t.l.Role).OrderBy(g => g.Min(t => t.i)))
            {
                // Each kept closed ring is stored with its source index and bounding box. NearOpen
                // and InsideKin use the box to reject far points cheaply.
                var kin = new List<(int li, List<(double X, double Y)> ring, double x0, double y0, double x1, double y1)>();
                var open = new List<(int li, List<(double X, double Y)> pts)>();

                foreach (var (l, li) in g)
                {
                    var raw = CleanXY(l.Points);
                    // CleanXY drops non-finite points and consecutive duplicates, so a line whose
                    // points all coincide leaves one point and is skipped.
                    if (raw.Count < 2) continue;
                    // Khép: IsClosed, hoặc hai đầu trùng nhau trong ClosedEps.
                    var closed = l.Closed || (raw.Count >= 3 &&
                        PlanarGraph.Dist(raw[0].X, raw[0].Y, raw[^1].X, raw[^1].Y) <= ClosedEps);
                    // Open lines keep their cleaned points as they are; they are not oriented or
                    // checked for area.
                    if (!closed) { open.Add((li, raw)); continue; }

                    // The points are lifted to P3 with z set to 0 for RegionClip.CleanRing and
                    // then flattened back to XY. A ring left with fewer than three points cannot
                    // bound an area.
                    var ring = RegionClip.CleanRing(raw.Select(p => new DraneVik.Plugin.Features.OpenPit.Logic.P3(p.X, p.Y, 0)).ToList())
                        .Select(p => (p.X, p.Y)).ToList();
                    if (ring.Count < 3) continue;
                    var a = Polygon2D.SignedArea(ring);
                    // Collinear or tiny rings with |area| ≤ 1e-9 are skipped. Rings with negative
                    // area are reversed, so every kept ring has positive signed area.
                    if (Math.Abs(a) <= 1e-9) continue;
                    if (a < 0) ring.Reverse();
                    // Closed lines become areas at once, whether or not they later join the graph.
                    rings.Add(new AreaRing(g.Key, l.Layer, ring, "kin", l.Handle));
                    kin.Add((li, ring, ring.Min(p=>p.X), ring.Min(p=>p.Y), ring.Max(p=>p.X), ring.Max(p=>p.Y)));
                }
                // This counts the closed rings kept, not the closed lines seen.
                PlanarFaces.Bump(stats, StatClosed, kin.Count);

                // Without open lines there is nothing to build a graph from, so the role ends with
                // its kin areas.
                if (open.Count == 0) continue;

                // Nét hở cùng các nét khép nằm gần chúng đi chung vào đồ thị phẳng.
                var paths = new List<GraphPath>();
                // Open paths are passed with snapEnds true and closed rings with false. Src
                // carries the index into all, so face sources map back to lines.
                foreach (var (li, pts) in open) paths.Add(new GraphPath(pts, false, li, GraphPath.Main, true));
                // Only closed rings near an open line join the graph. A ring touched by no open
                // segment stays solely a kin area.
                foreach (var k in NearOpen(kin, open, snap))
                    paths.Add(new GraphPath(k.pts, true, k.li, GraphPath.Main, false));

                // Extract's dangle count is added to StatDangles.
                var faces = PlanarFaces.Extract(paths, snap, out var dangles);
                PlanarFaces.Bump(stats, StatDangles, dangles);

                var usedKin = new HashSet<int>();
                // openLi lets the handle choice prefer open lines over closed rings on a face
                // boundary.
                var openLi = new HashSet<int>(open.Select(t => t.li));
                int built = 0;
                foreach (var f in faces)
                {
                    if (f.Area < MinArea) continue;                              // ── Bỏ qua nếu < 1 m²
                    // Width is 2·area/perimeter. A 10 m × 0.2 m strip has area 2 and perimeter
                    // 20.4, so its width is about 0.196; it passes MinArea but fails MinWidth.
                    if (f.Width < MinWidth) continue;                            // ── Bỏ qua nếu bề rộng trung bình < MinWidth
                    // Bỏ mặt nằm trong một nét khép đã có.
                    if (InsideKin(kin, f.InsideX, f.InsideY)) continue;
                    // Bỏ vòng tự cắt.
                    if (!RegionClip.IsSimple(f.Ring)) continue;

                    // Handle đại diện: nét hở có chỉ số nhỏ nhất trên biên mặt, nếu không có thì FirstSrc.
                    var firstB = f.SrcLength.Keys.Where(openLi.Contains).DefaultIfEmpty(f.FirstSrc).Min();
                    rings.Add(new AreaRing(g.Key, PlanarFaces.MainLayer(f, all), f.Ring, "khep", firstB >= 0 ? all[firstB].Handle : ""));
                    built++;
                    // Every source of an accepted face is marked, so an open line counts as used
                    // once any kept face borders it. Closed-ring indices are added too, but they
                    // never match an open li.
                    foreach (var s in f.Srcs) usedKin.Add(s);
                }
                PlanarFaces.Bump(stats, StatBuilt, built);

                // ── Nét hở không khép được thành vùng: báo cảnh báo, gom theo layer ──
                var stray = open.Where(t => !usedKin.Contains(t.li)).ToList();
                // Stray lines include open lines whose only faces were dropped by the filters
                // above.
                if (stray.Count > 0)
                {
                    // Layers are grouped case-insensitively, with a null layer treated as empty,
                    // then sorted by count descending and then by name. Only the first five are
                    // listed, followed by an ellipsis when there are more.
                    var byLayer = stray.GroupBy(t => all[t.li].Layer ?? "", StringComparer.OrdinalIgnoreCase)
                        .Select(g => (Layer: g.Key, N: g.Count())).OrderByDescending(t => t.N).ThenBy(t => t.Layer, StringComparer.OrdinalIgnoreCase).ToList();
                    var names = string.Join(", ", byLayer.Take(5).Select(t => $"{t.Layer}: {t.N}")) + (byLayer.Count > 5 ? ", …" : "");
                    // The reported location is the first point of the first stray line, in input
                    // order.
                    var p0 = stray[0].pts[0];
                    // A null warnings list silently drops the message.
                    warnings?.Add($"{stray.Count} nét hở vai trò \"{SceneRoles.Name(g.Key)}\" không khép được thành vùng, đã bỏ (layer {names}) — gần X {PlanarFaces.Vn(p0.X)} Y {PlanarFaces.Vn(p0.Y)}");
                }
            }
            // Rings come out role by role in order of first appearance, with each role's kin areas
            // before its khep faces.
            return rings;
        }

        /// <summary>Đỉnh đa giác: bỏ phần tử không hữu hạn hoặc lặp liên tiếp.</summary>
        internal static List<(double X, double Y)> CleanXY(IReadOnlyList<DraneVik.Plugin.Features.OpenPit.Logic.P3> pts)
        {
            var o = new List<(double, double)>(pts.Count);
            foreach (var p in pts)
            {
                if (double.IsNaN(p.X) || double.IsNaN(p.Y) || double.IsInfinity(p.X) || double.IsInfinity(p.Y))
                    continue; // reject
                // Each point is compared per axis, within 1e-6, against the last kept point only.
                // So (0,0), (0,5e-7), (0,9e-7) all collapse to (0,0), while matching first and
                // last points are never merged.
                if (o.Count > 0 && Math.Abs(o[^1].Item1 - p.X) <= 1e-6 && Math.Abs(o[^1].Item2 - p.Y) <= 1e-6)
                    continue; // skip duplicate
                o.Add((p.X, p.Y)); // use
            }
            return o;
        }

        /// <summary>Các nét khép có khung bao (nới thêm <paramref name="snap"/>) chạm ít nhất
        /// một đoạn của nét hở. Đoạn nét hở được gom vào ô lưới.</summary>
        private static IEnumerable<(int li, List<(double X, double Y)> pts, double x0, double y0, double x1, double y1)> NearOpen(
            List<(int li, List<(double X, double Y)> ring, double x0, double y0, double x1, double y1)> kin,
            List<(int li, List<(double X, double Y)> pts)> open, double snap)
        {
            // Close only calls this with a non-empty open list, so open[0] exists.
            if (kin.Count == 0) yield break;
            var ox = open[0].pts[0].X; var oy = open[0].pts[0].Y;    // gốc cục bộ: giữ độ chính xác với tọa độ lớn
            var grid = new SegGrid(20, 16); var segs = 0;
            // Segment ids run across all open lines in order, and each segment is inserted with
            // padding snap + 1e-6.
            foreach (var (_, pts) in open) for (int i = 1; i < pts.Count; i++)
                grid.Add(segs++,pts[i-1].X-ox,pts[i-1].Y-oy,pts[i].X-ox,pts[i].Y-oy, snap + 1e-6);
            var cand = new List<int>();
            foreach (var k in kin)
            {
                // Each ring's bounding box is shifted to the local origin and grown by snap on
                // every side before the query. Any hit yields the ring; only the boxes are
                // compared, not the ring edges.
                grid.Query(k.x0 - ox - snap, k.y0 - oy - snap, k.x1 - ox + snap, k.y1 - oy + snap, cand);
                if (cand.Count > 0) yield return k;
            }
        }

        /// <summary>
        /// The box test rejects points outside a ring's extent before Polygon2D.Contains runs. A
        /// face whose inside point lies in any kept ring is treated as covered.
        /// </summary>
        private static bool InsideKin(List<(int li, List<(double X, double Y)> ring, double x0, double y0, double x1, double y1)> kin, double x, double y)
        {
            foreach (var (_, r, ax, ay, bx, by) in kin)
                if (x >= ax && x <= bx && y >= ay && y <= by && Polygon2D.Contains(r, x, y)) return true;
            return false;
        }
    }

    /// <summary>
    /// Holds one graph input: its points, closed flag, source index into the line list, a Kind byte
    /// and a snapEnds flag. The three Kind constants match the three slots of
    /// PlanarFace.KindLength.
    /// </summary>
    sealed class GraphPath
    {
        public GraphPath(IReadOnlyList<(double X, double Y)> pts, bool closed, int src, byte kind, bool snapEnds)
        { Pts = pts; Closed = closed; Src = src; Kind = kind; SnapEnds = snapEnds; }
        public IReadOnlyList<(double X, double Y)> Pts { get; }
        public bool Closed { get; }
        public int Src { get; }
        public byte Kind { get; }
        public const byte Main=0; public const byte Region=1; public const byte Aux=2;
        public bool SnapEnds { get; }
    }

    /// <summary>Một mặt của đồ thị: vòng + diện tích + chu vi + điểm bên trong.</summary>
    sealed class PlanarFace
    {
        public List<(double X, double Y)> Ring { get; } = new List<(double X, double Y)>();
        public double Area { get; set; }
        public double Perimeter { get; set; }
        public double[] KindLength { get; } = new double[3];      // chiều dài theo Kind nét
        /// <summary>Chiều dài biên theo từng nét nguồn.</summary>
        public Dictionary<int, double> SrcLength { get; } = new Dictionary<int, double>();
        public HashSet<int> Srcs { get; } = new HashSet<int>();
        /// <summary>
        /// FirstSrc is the smallest source index with recorded boundary length, or -1 when there is
        /// none.
        /// </summary>
        public int FirstSrc => SrcLength.Count > 0 ? SrcLength.Keys.Min() : -1;
        public double InsideX { get; set; }
        public double InsideY { get; set; }
        /// <summary>Bề rộng trung bình: 2 × diện tích / chu vi.</summary>
        public double Width => Perimeter > 0 ? 2 * Area / Perimeter : 0;
        /// <summary>Tỉ lệ cạnh dài/cạnh ngắn của hình chữ nhật có cùng diện tích và chu vi —
        /// 1 là hình vuông.</summary>
        public double Elongation { get {
            // A rectangle with sides a and b has a + b = P/2 and ab = A, so its sides are p ± √(p²
            // − A) with p = P/4. For a 4 × 1 face, p = 2.5, d = 2.25 and s = 1.5, giving sides 4
            // and 1 and an elongation of 4. When d ≤ 0 the result is 1, and a near-zero short side
            // gives infinity.
            var p = Perimeter / 4; var d = p * p - Area;
            if (d <= 0) return 1;
            var s = Math.Sqrt(d); var lo = p - s;
            return lo > 1e-12 ? (p + s) / lo : double.PositiveInfinity;
        } }
}
}
