/*
 * Provides stateless planar and 3D polyline geometry for map drawing. It orders and joins lines,
 * smooths and simplifies them while keeping pinned vertices, cuts gaps for labels, clips triangles
 * to a height band, moves overlapping text boxes, offsets polylines and lays out print frames.
 * Points are value tuples or P3 values, and every routine returns new lists except
 * RemoveDuplicateVertices, which edits its argument. Shared private helpers do the arithmetic: D
 * measures planar distance, SegIntersect serves FenceOrder and RectTouches, and At and Sub turn a
 * distance along a line into positions using a cumulative-length table.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Polyfills;

namespace DraneVik.Plugin.Features.OpenPit.Logic
{
	public static class MapTools
	{
		/// <summary>
		/// Scale denominator that ContourTolerance uses when the caller's scale is zero or
		/// negative.
		/// </summary>
		public const int DefaultMapScale = 1000;

		/// <summary>
		/// Các đường cắt đoạn <paramref name="p0"/>–<paramref name="p1"/>, sắp theo tham số t (0..1) của giao điểm
		/// gần <paramref name="p0"/> nhất trên mỗi đường. Đường không cắt đoạn thì bỏ qua.
		/// </summary>
		public static List<(int index, double t)> FenceOrder((double x, double y) p0, (double x, double y) p1,
			IReadOnlyList<IReadOnlyList<(double x, double y)>> lines)
		{
			List<(int index, double t)> hits = new List<(int index, double t)>();
			for (int i = 0; i < lines.Count; i++)
			{
				// Only the smallest t per line is kept, so a line that crosses the fence several
				// times is ranked by its crossing nearest p0; lines with fewer than two points
				// never produce a hit.
				double best = double.MaxValue;
				IReadOnlyList<(double x, double y)> line = lines[i];
				for (int k = 0; k + 1 < line.Count; k++)
				{
					if (SegIntersect(p0, p1, line[k], line[k + 1], out double t) && t < best)
						best = t;
				}
				if (best < double.MaxValue)
					hits.Add((i, best));
			}
			// LINQ OrderBy is stable, so lines with equal t keep their input index order.
			return hits.OrderBy(h => h.t).ToList();
		}

		/// <summary>
		/// Joins two polylines at their closest pair of endpoints, reversing either one as needed,
		/// and returns the gap that was bridged as cut; an empty input returns a copy of the other
		/// with cut 0.
		/// </summary>
		public static (List<(double x, double y)> pts, double cut) Join(IReadOnlyList<(double x, double y)> a, IReadOnlyList<(double x, double y)> b)
		{
			if (a.Count == 0)
				return (b.ToList(), 0);
			if (b.Count == 0)
				return (a.ToList(), 0);
			(bool revA, bool revB, double d) = new[]
			{
				(revA: false, revB: false, d: D(a[^1], b[0])),
				(revA: false, revB: true, d: D(a[^1], b[^1])),
				(revA: true, revB: false, d: D(a[0], b[0])),
				(revA: true, revB: true, d: D(a[0], b[^1]))
			}.MinBy(x => x.d);
			// Example: a=[(0,0),(5,0)], b=[(0,1),(0,9)]; the a[0]–b[0] gap of 1 is smallest, so a
			// is reversed and the result is (5,0),(0,0),(0,1),(0,9) with cut 1.
			List<(double, double)> r = revA ? a.Reverse().ToList() : a.ToList();
			List<(double, double)> rb = revB ? b.Reverse().ToList() : b.ToList();
			// Endpoints closer than 1e-6 are treated as the same vertex, so b's first point is
			// dropped to avoid a duplicate.
			if (d < 1e-6)
				rb.RemoveAt(0);
			r.AddRange(rb);
			return (r, d);
		}

		/// <summary>Dung sai ghép chuỗi đường rời: 0,1 mm trên giấy theo tỷ lệ bản đồ
		/// (tỷ lệ không hợp lệ thì dùng <see cref="DefaultMapScale"/>).</summary>
		public static double ContourTolerance(int scale) =>
			(scale > 0 ? scale : DefaultMapScale) * 0.1 / 1000;

		/// <summary>Làm trơn đường bằng Chaikin.</summary>
		/// <param name="closed">Đường khép kín.</param>
		/// <param name="iterations">Số vòng Chaikin.</param>
		public static List<(double x, double y)> Smooth(IReadOnlyList<(double x, double y)> pts, bool closed, int iterations = 2)
		{
			List<(double, double)> cur = pts.ToList();
			// Input with fewer than three points is returned unchanged as a copy.
			for (int it = 0; it < iterations && cur.Count >= 3; it++)
			{
				List<(double, double)> nxt = new List<(double x, double y)>(cur.Count * 2);
				int n = cur.Count;
				// Open lines keep their exact endpoints. Each edge is replaced by its 1/4 and 3/4
				// points, so n points become 2n per pass for both open and closed lines.
				if (!closed)
					nxt.Add(cur[0]);
				// Closed lines also cut the wrap-around edge from the last vertex back to the
				// first, through the modulo index.
				for (int i = 0; i < (closed ? n : n - 1); i++)
				{
					((double x, double y) p0, (double x, double y) p1) = (cur[i], cur[(i + 1) % n]);
					// Example: p0=(0,0), p1=(4,0) adds (1,0) and then (3,0).
					nxt.Add((0.75 * p0.x + 0.25 * p1.x, 0.75 * p0.y + 0.25 * p1.y));
					nxt.Add((0.25 * p0.x + 0.75 * p1.x, 0.25 * p0.y + 0.75 * p1.y));
				}
				if (!closed)
					nxt.Add(cur[^1]);
				cur = nxt;
			}
			return cur;
		}

		/// <summary>Làm trơn đường bằng Chaikin nhưng giữ nguyên các đỉnh ghim: đường được cắt tại các đỉnh ghim
		/// và mỗi đoạn được làm trơn riêng.</summary>
		/// <param name="pinned">Cờ ghim cho từng đỉnh.</param>
		public static List<(double x, double y)> Smooth(IReadOnlyList<(double x, double y)> pts, bool closed, int iterations, IReadOnlyList<bool> pinned)
		{
			// Too few points or no iterations returns a copy.
			if (iterations <= 0 || pts.Count < 3)
				return pts.ToList();
			// pinned is indexed for every vertex, so it needs at least pts.Count entries.
			List<int> pins = Enumerable.Range(0, pts.Count).Where(i => pinned[i]).ToList();
			if (pins.Count == 0)
				return Smooth(pts, closed, iterations);
			// A closed line is rotated to start at the first pin and closed by repeating that pin
			// at the end, so every run starts and ends on a pinned vertex.
			List<(double x, double y)> chain = closed ? pts.Skip(pins[0]).Concat(pts.Take(pins[0])).Append(pts[pins[0]]).ToList() : pts.ToList();
			// Example: 6 closed points pinned at 2 and 4 give chain pts[2..5],pts[0],pts[1],pts[2]
			// (7 points) and cuts {0,2,6}, so the runs are 0–2 and 2–6.
			SortedSet<int> cuts = new SortedSet<int>(closed ? pins.Select(i => (i - pins[0] + pts.Count) % pts.Count).Append(pts.Count).ToList() : pins) { 0, chain.Count - 1 };
			List<(double, double)> outPts = new List<(double x, double y)> { chain[0] };
			int start = 0;
			foreach (int c in cuts.Where(c => c > 0))
			{
				// Each run includes both of its cut vertices, and open smoothing keeps endpoints,
				// so pins stay exactly in place. A run of only two points stays straight. Skip(1)
				// drops the start point that has already been added.
				List<(double, double)> sub = chain.GetRange(start, c - start + 1);
				outPts.AddRange(Smooth(sub, false, iterations).Skip(1));
				start = c;
			}
			// Removes the repeated closing pin so a closed result does not list its first vertex
			// twice.
			if (closed) outPts.RemoveAt(outPts.Count - 1);
			return outPts;
		}

		/// <summary>Rút gọn đường theo Douglas–Peucker với dung sai <paramref name="tolerance"/>;
		/// các đỉnh ghim luôn được giữ.</summary>
		public static List<(double x, double y)> Simplify(IReadOnlyList<(double x, double y)> pts, bool closed, double tolerance, IReadOnlyList<bool> pinned = null)
		{
			int n = pts.Count;
			// Fewer than four points or a non-positive tolerance returns a copy.
			if (n < 4 || tolerance <= 0) return pts.ToList();
			bool[] keep = new bool[n];
			keep[0] = true;
			// A closed ring has no natural end, so vertex n/2 is kept as a second anchor next to
			// vertex 0.
			if (closed) keep[n / 2] = true;
			else keep[n - 1] = true;
			if (pinned != null)
			{
				for (int i = 0; i < n; i++) keep[i] |= pinned[i];
			}
			// Kept vertices become span anchors. For a closed line, index n stands for vertex 0
			// again, so the last span wraps round, and indices are read modulo n.
			List<int> hull = Enumerable.Range(0, n).Where(i => keep[i]).ToList();
			if (closed) hull.Add(n);
			double tol2 = tolerance * tolerance;
			// An explicit stack replaces recursion; each span keeps its farthest vertex when that
			// vertex lies beyond tolerance, then splits there.
			Stack<(int a, int b)> work = new Stack<(int, int)>();
			for (int i = 0; i + 1 < hull.Count; i++) work.Push((hull[i], hull[i + 1]));
			while (work.Count > 0)
			{
				var (a, b) = work.Pop();
				if (b - a < 2) continue;
				var A = pts[a % n];
				var B = pts[b % n];
				int worst = -1;
				// Distances are squared, and a vertex must be strictly beyond tol² to be kept.
				double worstD = tol2;
				for (int i = a + 1; i < b; i++)
				{
					double d = SegDist2(pts[i % n], A, B);
					if (d > worstD) { worstD = d; worst = i; }
				}
				if (worst >= 0) { keep[worst % n] = true; work.Push((a, worst)); work.Push((worst, b)); }
			}
			// Output keeps the original vertex order, and closed results do not repeat the first
			// vertex.
			return Enumerable.Range(0, n).Where(i => keep[i]).Select(i => pts[i]).ToList();
		}

		/// <summary>Khoảng cách bình phương từ P tới đoạn AB.</summary>
		private static double SegDist2((double x, double y) p, (double x, double y) a, (double x, double y) b)
		{
			double dx = b.x - a.x, dy = b.y - a.y;
			double len2 = dx * dx + dy * dy;
			// t is clamped to 0..1 so the nearest point stays on the segment, and a zero-length
			// segment uses A. Example: P=(2,3), A=(0,0), B=(4,0) gives t=0.5, nearest point (2,0),
			// result 9.
			double t = len2 < 1e-18 ? 0 : Math.Max(0, Math.Min(1, ((p.x - a.x) * dx + (p.y - a.y) * dy) / len2));
			double ex = a.x + t * dx - p.x, ey = a.y + t * dy - p.y;
			return ex * ex + ey * ey;
		}

		/// <summary>Đặt nhãn dọc đường cách nhau <paramref name="spacing"/> và chừa khe rộng <paramref name="gap"/>
		/// quanh mỗi nhãn. Trả về (các đoạn đường còn lại, nhãn có toạ độ + góc; góc được lật để chữ không ngược).</summary>
		public static (List<List<(double x, double y)>> segments, List<LineLabel> labels) LabelGaps(IReadOnlyList<(double x, double y)> pts, double spacing, double gap)
		{
			// cum[i] is the length along the line up to vertex i; At and Sub rely on it.
			List<double> cum = new List<double> { 0 };
			for (int i = 1; i < pts.Count; i++) cum.Add(cum[^1] + D(pts[i - 1], pts[i]));
			double total = cum[^1];
			List<LineLabel> labels = new List<LineLabel>();
			List<(double a, double b)> carve = new List<(double a, double b)>();
			// With non-positive spacing, or a line no longer than two gaps, no labels are placed
			// and the whole line comes back as one segment.
			if (spacing > 0 && total > 2 * gap)
			{
				// The first label sits half a spacing in, or at mid-length on short lines.
				// Example: total 100, spacing 40, gap 10 gives labels at 20 and 60; 100 exceeds
				// 95, so the loop stops.
				for (double s = Math.Min(spacing / 2, total / 2); s <= total - gap / 2; s += spacing)
				{
					(double x, double y, double a) at = At(pts, cum, s);
					(double x, double y, double a) = at;
					// Atan2 gives (−π, π]; adding π to angles outside ±90° keeps text upright, so
					// a result may exceed π.
					if (a > Math.PI / 2 || a < -Math.PI / 2)
						a += Math.PI;
					labels.Add(new LineLabel(x, y, a));
					// Gaps are clamped to 0..total and come in increasing order because s only
					// grows.
					carve.Add((Math.Max(0, s - gap / 2), Math.Min(total, s + gap / 2)));
				}
			}
			List<List<(double x, double y)>> segments = new List<List<(double, double)>>();
			double cur = 0;
			(double a, double b) last = (total, total);
			// A zero-width sentinel at total makes the loop emit the tail after the last label.
			foreach ((double a, double b) c in carve.Append(last))
			{
				double a = c.a;
				double b = c.b;
				// Pieces of 1e-9 or less are skipped, so gaps that overlap when spacing is below
				// gap leave no empty segment.
				if (a - cur > 1e-9)
					segments.Add(Sub(pts, cum, cur, a));
				cur = b;
			}
			return (segments, labels);
		}

		// ── Cắt theo dải cao độ ───────────────────────────────────────────────────

		/// <summary>
		/// Cắt một tam giác theo dải <paramref name="lo"/> ≤ z ≤ <paramref name="hi"/>
		/// (Sutherland–Hodgman hai lần) — trả về đa giác trên mặt XY, rỗng nếu nằm ngoài dải.
		/// </summary>
		public static List<(double x, double y)> ClipBand(P3 a, P3 b, P3 c, double lo, double hi)
		{
			// The first pass keeps z ≥ lo and the second keeps z ≤ hi; each pass adds at most one
			// vertex, so the result has up to five points.
			List<P3> poly = new List<P3> { a, b, c };
			poly = ClipZ(poly, lo, true);
			poly = ClipZ(poly, hi, false);
			// Fewer than three points means no area inside the band, for example a triangle wholly
			// below lo or a band where lo exceeds hi.
			if (poly.Count < 3)
				return new List<(double x, double y)>();
			return poly.Select(p => (p.X, p.Y)).ToList();
		}

		private static List<P3> ClipZ(List<P3> poly, double level, bool keepAbove)
		{
			List<P3> output = new List<P3>();
			for (int i = 0; i < poly.Count; i++)
			{
				P3 cur = poly[i], nxt = poly[(i + 1) % poly.Count];
				// Vertices exactly on the level count as inside in both passes.
				bool curIn = keepAbove ? cur.Z >= level : cur.Z <= level;
				bool nxtIn = keepAbove ? nxt.Z >= level : nxt.Z <= level;
				if (curIn)
					output.Add(cur);
				// A crossing edge gets the point where z equals level; for example, z from 0 to 10
				// with level 4 gives f=0.4. The 1e-12 check keeps the division away from zero.
				if (curIn != nxtIn && Math.Abs(nxt.Z - cur.Z) > 1e-12)
				{
					double f = (level - cur.Z) / (nxt.Z - cur.Z);
					output.Add(new P3(cur.X + f * (nxt.X - cur.X), cur.Y + f * (nxt.Y - cur.Y), level));
				}
			}
			return output;
		}

		// ── Khử chồng nhãn ──────────────────────────────────────────────────────

		/// <summary>
		/// Hộp chữ chồng lên hộp đã đặt thì được dời sang chỗ trống quanh điểm neo (8 hướng, tối đa 3 vòng).
		/// Trả về toạ độ cuối + cờ hộp đã bị dời hay chưa.</summary>
		public static List<(double x, double y, bool off)> Deconflict(IReadOnlyList<TextBox2> boxes)
		{
			// Boxes are placed in input order, so earlier boxes keep their spot and later ones
			// move around them.
			List<(double x, double y, double hw, double hh)> placed = new List<(double x, double y, double hw, double hh)>();
			// Overlap test on centre distance against summed half-sizes; boxes that only share an
			// edge count as free.
			bool Free(double cx, double cy, double hw, double hh)
			{
				for (int k = 0; k < placed.Count; k++)
				{
					(double x, double y, double hw, double hh) r = placed[k];
					if (Math.Abs(r.x - cx) < r.hw + hw && Math.Abs(r.y - cy) < r.hh + hh)
						return false;
				}
				return true;
			}
			List<(double x, double y, bool off)> result = new List<(double x, double y, bool off)>();
			(double x, double y)[] ring = { (1, 0), (1, 1), (0, 1), (-1, 1), (-1, 0), (-1, -1), (0, -1), (1, -1) };
			foreach (TextBox2 b in boxes)
			{
				double cx = b.Cx, cy = b.Cy;
				bool off = false;
				// If every candidate is taken, the box stays at its own centre, overlapping, and
				// off stays false.
				if (!Free(cx, cy, b.HalfW, b.HalfH))
				{
					bool done = false;
					for (int lvl = 1; lvl <= 3 && !done; lvl++)
					{
						foreach ((double x, double y) in ring)
						{
							// Candidates centre on the anchor, not on the box, and widen each
							// level. At level 1 with HalfW 5 and HalfH 1 they are (6,0), (6,2),
							// (0,2) and so on around the anchor.
							double nx = b.AnchorX + x * (b.HalfW + b.HalfH * lvl);
							double ny = b.AnchorY + y * (b.HalfH * (1 + lvl));
							if (Free(nx, ny, b.HalfW, b.HalfH))
							{
								cx = nx;
								cy = ny;
								done = off = true;
								break;
							}
						}
					}
				}
				// Every box, moved or not, is recorded so later boxes avoid it; the result follows
				// input order.
				placed.Add((cx, cy, b.HalfW, b.HalfH));
				result.Add((cx, cy, off));
			}
			return result;
		}

		// ── Xử lý đường ──────────────────────────────────────────────────────────

		/// <summary>Dời đường song song sang trái một khoảng <paramref name="dist"/> (âm là sang phải) và nâng z thêm
		/// <paramref name="dz"/>; hệ số dời tại đỉnh góc nhọn được kẹp.</summary>
		public static List<P3> Offset3D(IReadOnlyList<P3> pts, double dist, double dz = 0, bool closed = false)
		{
			int n = pts.Count;
			List<P3> result = new List<P3>(n);
			(double x, double y) en(int i, int j)
			{
				double dx = pts[j].X - pts[i].X;
				double dy = pts[j].Y - pts[i].Y;
				double length = Math.Sqrt(dx * dx + dy * dy);
				// A zero-length edge has no normal and contributes nothing to the corner.
				if (length < 1e-12)
					return (0, 0);
				return (-dy / length, dx / length); // pháp tuyến trái
			}
			for (int i = 0; i < n; i++)
			{
				// Open ends have only one edge, so both normals equal that edge's normal and the
				// end moves straight out.
				bool hasPrev = closed || i > 0, hasNext = closed || i < n - 1;
				(double x, double y) prev = hasPrev ? en((i - 1 + n) % n, i) : en(i, (i + 1) % n);
				(double x, double y) next = hasNext ? en(i, (i + 1) % n) : prev;
				// The sum of the two unit normals points along the corner bisector.
				double x = prev.x + next.x, y = prev.y + next.y;
				double mag = Math.Sqrt(x * x + y * y);
				double ox, oy;
				// Opposite normals cancel at a 180° turn, leaving no bisector.
				if (mag < 1e-9)
				{
					(ox, oy) = (prev.x * dist, prev.y * dist); // quay ngược 180° — dùng pháp tuyến cạnh trước
				}
				else
				{
					x /= mag;
					y /= mag;
					// cosHalf is the cosine of half the turn, and dividing by it keeps both edges
					// at distance dist. The 0.25 floor caps the shift at 4·dist; a right angle
					// gives cosHalf≈0.707 and a shift of about 1.41·dist.
					double cosHalf = prev.x == 0 && prev.y == 0 ? x * next.x + y * next.y : x * prev.x + y * prev.y;
					double scale = dist / Math.Max(cosHalf, 0.25);
					(ox, oy) = (x * scale, y * scale);
				}
				// dz only raises Z; the result has one point per input point.
				result.Add(new P3(pts[i].X + ox, pts[i].Y + oy, pts[i].Z + dz));
			}
			return result;
		}

		/// <summary>Ghép các mảnh đường rời (đầu mút cách nhau trong <paramref name="tol"/> thì coi là khớp) thành chuỗi dài nhất có thể.</summary>
		public static List<List<P3>> Chain(IReadOnlyList<IReadOnlyList<P3>> lines, double tol)
		{
			// Pieces with fewer than two points are dropped, and each piece is copied so the
			// chains never change the input.
			List<List<P3>> pieces = lines
				.Where(l => l.Count >= 2)
				.Select(l => l.ToList())
				.ToList();
			// The per-axis checks reject far points before the square root is taken.
			bool Close(P3 a, P3 j) =>
				Math.Abs(a.X - j.X) <= tol &&
				Math.Abs(a.Y - j.Y) <= tol &&
				Math.Sqrt((a.X - j.X) * (a.X - j.X) + (a.Y - j.Y) * (a.Y - j.Y)) <= tol;
			bool[] used = new bool[pieces.Count];
			List<List<P3>> chains = new List<List<P3>>();
			// Each unused piece seeds a chain that takes in any piece touching either end.
			for (int s = 0; s < pieces.Count; s++)
			{
				if (used[s]) continue;
				used[s] = true;
				List<P3> chain = pieces[s].ToList();
				bool grew = true;
				// Passes repeat until one adds nothing, because a piece skipped earlier may touch
				// an end extended later.
				while (grew)
				{
					grew = false;
					for (int k = 0; k < pieces.Count; k++)
					{
						if (used[k]) continue;
						List<P3> p = pieces[k];
						// The shared endpoint is skipped so the join vertex appears once, and
						// pieces added at either end are reversed as needed so the chain keeps one
						// direction.
						if (Close(chain[^1], p[0])) chain.AddRange(p.Skip(1));
						else if (Close(chain[^1], p[^1])) chain.AddRange(p.AsEnumerable().Reverse().Skip(1));
						else if (Close(chain[0], p[^1])) chain.InsertRange(0, p.Take(p.Count - 1));
						else if (Close(chain[0], p[0])) chain.InsertRange(0, p.Skip(1).Reverse());
						else continue;
						used[k] = true;
						grew = true;
					}
				}
				chains.Add(chain);
			}
			return chains;
		}

		/// <summary>Xoá các đỉnh trùng với đỉnh liền trước (lệch X, Y, Z đều trong <paramref name="tol"/>); trả về số đỉnh đã xoá.</summary>
		public static int RemoveDuplicateVertices(List<P3> pts, double tol)
		{
			int removed = 0;
			// Walking backwards keeps indices valid after RemoveAt; a run of vertices, each within
			// tol of the next, collapses to its first vertex.
			for (int i = pts.Count - 1; i > 0; i--)
			{
				if (Math.Abs(pts[i].X - pts[i - 1].X) <= tol &&
					Math.Abs(pts[i].Y - pts[i - 1].Y) <= tol &&
					Math.Abs(pts[i].Z - pts[i - 1].Z) <= tol)
				{
					pts.RemoveAt(i);
					removed++;
				}
			}
			return removed;
		}

		/// <summary>In liên tục theo đường tâm — chia thành các khung xoay <paramref name="w"/>×<paramref name="h"/>
		/// đặt nối tiếp dọc đường, hai khung liền kề chồng mép <paramref name="overlap"/> mét (0 là liền mép).
		/// Số khung = <c>ceil((length − overlap)/(w − overlap))</c>; góc khung được chuẩn hoá để chữ không lộn ngược.
		/// <paramref name="outside"/> đếm số khung có đỉnh đường tâm lệch quá nửa chiều cao khung.</summary>
		public static List<RotatedFrame> AlongLine(
			IReadOnlyList<(double x, double y)> axis, double w, double h, double overlap,
			out int outside)
		{
			if (w <= 0 || h <= 0)
				throw new ArgumentException("Khung phải có kích thước dương.");
			// overlap below w/2 keeps the step w − overlap above w/2.
			if (overlap < 0 || overlap >= w / 2)
				throw new ArgumentException("Chồng mép phải nhỏ hơn nửa chiều dài khung.");
			List<double> cum = new List<double> { 0 };
			for (int i = 1; i < axis.Count; i++)
				cum.Add(cum[^1] + D(axis[i - 1], axis[i]));
			double total = cum[^1];
			(double x, double y) PointAt(double s)
			{
				// Finds the first vertex whose cumulative length reaches s, never going past the
				// last segment; a zero-length segment gives its start point.
				int j = 1;
				while (j < cum.Count - 1 && cum[j] < s)
					j++;
				double seg = cum[j] - cum[j - 1];
				double frac = seg < 1e-12 ? 0 : (s - cum[j - 1]) / seg;
				return (axis[j - 1].x + frac * (axis[j].x - axis[j - 1].x), axis[j - 1].y + frac * (axis[j].y - axis[j - 1].y));
			}
			// An axis with fewer than two vertices or zero length is rejected before any point is
			// looked up.
			if (axis.Count < 2 || total < 1e-9)
				throw new ArgumentException("Đường tâm cần ít nhất 2 đỉnh khác nhau.");
			// Frames step by w − overlap. Example: length 250, w 100, overlap 10 gives
			// ceil(240/90)=3 frames starting at 0, 90 and 180. The 1e-9 stops an exact fit from
			// adding a frame.
			int n = Math.Max(1, (int)Math.Ceiling((total - overlap) / (w - overlap) - 1e-9));
			if (n > 2000)
				throw new ArgumentException($"Đường tâm cần {n} khung — quá nhiều (tỷ lệ / khổ giấy quá nhỏ so với chiều dài).");
			List<RotatedFrame> frames = new List<RotatedFrame>();
			outside = 0;
			for (int k = 0; k < n; k++)
			{
				double s0 = k * (w - overlap);
				// s1 is capped at the axis end, so the last frame's direction comes from the
				// remaining stretch.
				double s1 = Math.Min(s0 + w, total);
				(double x0, double y0) = PointAt(s0);
				(double x1, double y1) = PointAt(s1);
				// Each frame follows the chord from s0 to s1, not the bends between them.
				double angle = s1 - s0 < 1e-9 ? 0 : Math.Atan2(y1 - y0, x1 - x0);
				double cos = Math.Cos(angle), sin = Math.Sin(angle);
				// The centre lies half a frame length along that chord and is computed before the
				// angle flip, so the flip turns the frame without moving it.
				double mx = x0 + cos * w / 2, my = y0 + sin * w / 2;
				// Chuẩn hoá góc về (−90°, 90°] để khung không lộn ngược
				if (angle > Math.PI / 2) angle -= Math.PI;
				if (angle <= -Math.PI / 2) angle += Math.PI;
				// Strip frames use row 1 and their 1-based order as column, matching the
				// row/column order Cover passes.
				RotatedFrame frame = new RotatedFrame(mx, my, angle, w, h, 1, k + 1);
				frames.Add(frame);
				// Đỉnh đường tâm trong quãng của khung mà lệch quá nửa chiều cao thì khung không phủ hết đường
				bool out_ = false;
				for (int i = 0; i < axis.Count && !out_; i++)
				{
					// Only vertices strictly inside the frame's stretch are tested, by their
					// perpendicular distance from the chord through the centre.
					if (cum[i] > s0 && cum[i] < s1)
						out_ = Math.Abs(-(axis[i].x - mx) * sin + (axis[i].y - my) * cos) > h / 2;
				}
				if (out_) outside++;
			}
			return frames;
		}

		/// <summary>
		/// In hết một vùng — phủ đa giác <paramref name="poly"/> bằng lưới khung xoay <paramref name="w"/>×<paramref name="h"/>
		/// theo góc <paramref name="angle"/>, chồng mép <paramref name="overlap"/> mét hai chiều; lưới căn giữa theo
		/// hộp bao của vùng và chỉ giữ các khung chạm vùng. Mỗi khung mang số hàng và cột của nó.
		/// </summary>
		public static List<RotatedFrame> Cover(IReadOnlyList<(double x, double y)> poly, double angle, double w, double h, double overlap = 0)
		{
			if (w <= 0 || h <= 0)
				throw new ArgumentException("Khung phải có kích thước dương.");
			if (overlap < 0 || overlap >= Math.Min(w, h) / 2)
				throw new ArgumentException("Chồng mép phải nhỏ hơn nửa khung.");
			// Points are rotated by −angle into frame axes so the grid can be laid out
			// axis-aligned.
			double cos = Math.Cos(angle), sin = Math.Sin(angle);
			List<(double x, double y)> fpoly = poly.Select(p => (p.x * cos + p.y * sin, -p.x * sin + p.y * cos)).ToList();
			// An empty polygon makes Min throw.
			double minX = fpoly.Min(p => p.x), maxX = fpoly.Max(p => p.x);
			double minY = fpoly.Min(p => p.y), maxY = fpoly.Max(p => p.y);
			double sx = w - overlap, sy = h - overlap;
			// Counts follow the rule used in AlongLine; for example, width 250, w 100 and overlap
			// 10 give 3 columns.
			int n = Math.Max(1, (int)Math.Ceiling((maxX - minX - overlap) / sx - 1e-9));
			int rows = Math.Max(1, (int)Math.Ceiling((maxY - minY - overlap) / sy - 1e-9));
			// The product is taken as long so a huge grid cannot overflow before the check.
			if ((long)n * rows > 2000)
				throw new ArgumentException($"Vùng cần {n} × {rows} khung — quá nhiều (tỷ lệ / khổ giấy quá nhỏ so với vùng).");
			// The grid span n·sx + overlap is centred on the bounding box; y0 is the top edge and
			// rows count downward.
			double x0 = (minX + maxX) / 2 - (n * sx + overlap) / 2;
			double y0 = (minY + maxY) / 2 + (rows * sy + overlap) / 2;
			List<RotatedFrame> frames = new List<RotatedFrame>();
			for (int row = 0; row < rows; row++)
			{
				for (int col = 0; col < n; col++)
				{
					double fx = x0 + col * sx + w / 2;
					double fy = y0 - row * sy - h / 2;
					// Only frames touching the polygon are kept, so row and column numbers may
					// skip.
					if (RectTouches(fpoly, fx - w / 2, fy - h / 2, fx + w / 2, fy + h / 2))
					{
						// Centres are rotated back by +angle into drawing coordinates.
						double unrotX = fx * cos - fy * sin;
						double unrotY = fx * sin + fy * cos;
						frames.Add(new RotatedFrame(unrotX, unrotY, angle, w, h, row + 1, col + 1));
					}
				}
			}
			return frames;
		}

		/// <summary>Hình chữ nhật có chạm đa giác không (có đỉnh nằm trong khung, tâm khung nằm trong đa giác, hoặc cạnh cắt nhau)?</summary>
		private static bool RectTouches(IReadOnlyList<(double x, double y)> poly, double a0, double b0, double a1, double b1)
		{
			// Tests any polygon vertex inside the rectangle first, bounds included.
			if (poly.Any(p => p.x >= a0 && p.x <= a1 && p.y >= b0 && p.y <= b1))
				return true;
			List<(double x, double y)> npoly = poly.Select(p => (p.x, p.y)).ToList();
			// Catches a rectangle lying wholly inside the polygon, where neither the vertex test
			// nor the edge test fires.
			if (TinBuilder.PointInPolygon((a0 + a1) / 2, (b0 + b1) / 2, npoly))
				return true;
			(double x, double y)[] corners = { (a0, b0), (a1, b0), (a1, b1), (a0, b1) };
			// Tests every polygon edge, including the closing one, against every rectangle side.
			for (int i = 0; i < npoly.Count; i++)
				for (int j = 0; j < 4; j++)
					if (SegIntersect(npoly[i], npoly[(i + 1) % npoly.Count], corners[j], corners[(j + 1) % 4], out _))
						return true;
			return false;
		}

		// ── tiện ích ───────────────────────────────────────────────────

		private static double D((double x, double y) a, (double x, double y) b) =>
			Math.Sqrt((a.x - b.x) * (a.x - b.x) + (a.y - b.y) * (a.y - b.y));

		/// <summary>Giao đoạn AB × CD — t là tham số trên AB (0..1), false nếu song song/không cắt.</summary>
		internal static bool SegIntersect((double x, double y) a, (double x, double y) b, (double x, double y) c, (double x, double y) d, out double t)
		{
			t = 0;
			double r1x = b.x - a.x, r1y = b.y - a.y;
			double r2x = d.x - c.x, r2y = d.y - c.y;
			// den is the cross product of the two directions; when it is near zero the segments
			// are treated as parallel and get no hit, even if they overlap.
			double den = r1x * r2y - r1y * r2x;
			if (Math.Abs(den) < 1e-15)
				return false;
			double qx = c.x - a.x, qy = c.y - a.y;
			// Cramer's rule for a + t·r1 = c + s·r2. Example: a=(0,0), b=(2,0), c=(1,−1), d=(1,1)
			// gives den 4, t 0.5, s 0.5.
			t = (qx * r2y - qy * r2x) / den;
			double s = (qx * r1y - qy * r1x) / den;
			// The slack lets a crossing right at an endpoint count.
			return t >= -1e-12 && t <= 1 + 1e-12 && s >= -1e-12 && s <= 1 + 1e-12;
		}

		/// <summary>Điểm tại quãng dài <paramref name="s"/> kể từ đầu + góc tiếp tuyến của đoạn chứa nó, có kẹp đoạn.</summary>
		private static (double x, double y, double angle) At(IReadOnlyList<(double x, double y)> pts, List<double> cum, double s)
		{
			// Takes the segment starting at the last vertex with cum ≤ s, clamped to the final
			// segment so s=total still has one; the line needs at least two points.
			int i = Math.Max(0, cum.FindLastIndex(c => c <= s));
			if (i >= pts.Count - 1)
				i = pts.Count - 2;
			double seg = cum[i + 1] - cum[i];
			// A zero-length segment returns its start point.
			double f = seg < 1e-12 ? 0 : (s - cum[i]) / seg;
			(double x, double y) p0 = pts[i], p1 = pts[i + 1];
			return (p0.x + f * (p1.x - p0.x), p0.y + f * (p1.y - p0.y), Math.Atan2(p1.y - p0.y, p1.x - p0.x));
		}

		/// <summary>Đoạn đường từ quãng dài <paramref name="a"/> tới <paramref name="b"/> (nội suy + đỉnh giữa).</summary>
		private static List<(double x, double y)> Sub(IReadOnlyList<(double x, double y)> pts, List<double> cum, double a, double b)
		{
			List<(double, double)> pl = new List<(double x, double y)>();
			(double x, double y, _) = At(pts, cum, a);
			pl.Add((x, y));
			// Vertices strictly between a and b are copied so the piece follows the line's bends,
			// while its two ends are interpolated.
			for (int i = 0; i < pts.Count; i++)
				if (cum[i] > a + 1e-9 && cum[i] < b - 1e-9)
					pl.Add(pts[i]);
			(x, y, _) = At(pts, cum, b);
			pl.Add((x, y));
			return pl;
		}
	}
}
