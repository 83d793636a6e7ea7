/*
 * Collects breakline and survey points, shifts them to an origin at the floored minimum X and Y,
 * and merges points that fall in the same tolerance cell, with breakline points first so they take
 * the lowest indices. Triangulate runs a constrained triangulation and falls back to LocalSearch
 * and then GlobalSearch to drop breaklines that make it fail. Build then gives heights to added
 * vertices, peels long edge triangles, clips to the boundary, removes holes, and applies flips and
 * exclusions. The result is wrapped in a TinModel with warnings. Stored coordinates stay shifted
 * by ox and oy until points are reported back.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using DraneVik.Plugin.Core.Geometry;
using CDT;

namespace DraneVik.Plugin.Features.OpenPit.Logic;

/// <summary>Bề mặt dựng từ điểm + breakline, triangulate bằng CDT.</summary>
public static class TinBuilder
{
	/// <summary>
	/// Timing summary of the latest Build call. It is shared static state, overwritten on each
	/// call, and set only when Build returns normally.
	/// </summary>
	public static string LastTiming { get; private set; } = "";

	public static TinBuildResult Build(SurfaceData data, TinBuildOptions? options = null)
	{
		Stopwatch stopwatch = Stopwatch.StartNew();
		// Defaults used when the caller passes no options.
		if ((object)options == null)
		{
			options = new TinBuildOptions(0.0, 0.001, EdgeMode.KeepPoints);
		}
		// Copied, so new warnings are appended without changing data.Warnings.
		List<string> list = new List<string>(data.Warnings);
		// Counts every input point before merging, in the same order used for insertion below:
		// breakline points first, then survey points.
		List<P3> list2 = data.Breaklines.SelectMany((Breakline b) => b.Points)
			.Concat(data.Points).ToList();
		if (list2.Count < 3)
		{
			throw new InvalidOperationException("Cần ít nhất 3 điểm để dựng bề mặt.");
		}
		// The origin is floored so that shifted coordinates are small and non-negative. For
		// example, a minimum X of 512345.7 gives ox 512345, and that point becomes X 0.7.
		double ox = Math.Floor(list2.Min((P3 p) => p.X));
		double oy = Math.Floor(list2.Min((P3 p) => p.Y));
		List<double> xs = new List<double>();
		List<double> ys = new List<double>();
		List<double> zs = new List<double>();
		Dictionary<(long, long), int> index = new Dictionary<(long, long), int>();
		// The tolerance is kept at 1e-6 or more, so the key division below never divides by zero.
		double tol = Math.Max(options.DuplicateTolerance, 1E-06);
		int merged = 0;
		int conflict = 0;
		P3? conflictAt = null;
		// Each entry is (kept point, incoming point, whether the incoming point came from a
		// breakline), capped at 20000 entries.
		List<(P3, P3, bool)> conflicts = new List<(P3, P3, bool)>();
		bool addingLine = true;
		int lineVertCount = 0;
		// Snaps a point to a grid key of size tol. The first point for a key wins, and later
		// points return its index and so keep the first height. With tol 0.001, offsets 10.0004
		// and 10.0002 both round to key 10000 and merge, while 10.0004 and 10.0006 land on keys
		// 10000 and 10001 and stay apart.
		int AddVertex(P3 p)
		{
			double num = p.X - ox;
			double num2 = p.Y - oy;
			(long, long) key = ((long)Math.Round(num / tol), (long)Math.Round(num2 / tol));
			if (index.TryGetValue(key, out var value))
			{
				merged++;
				// A height difference above 0.01 counts as a conflict; smaller differences merge
				// silently.
				if (Math.Abs(zs[value] - p.Z) > 0.01)
				{
					conflict++;
					// conflictAt ends up holding the first conflicting incoming point, which the
					// warning uses as the location.
					P3 p2 = conflictAt ?? p;
					if (!conflictAt.HasValue)
					{
						conflictAt = p2;
					}
					// A conflict is listed only when the incoming point is on a breakline or hits
					// a breakline vertex. Survey point against survey point conflicts are counted
					// but not listed.
					if (addingLine || value < lineVertCount)
					{
						if (conflicts.Count < 20000)
						{
							conflicts.Add((new P3(xs[value] + ox, ys[value] + oy, zs[value]), p, addingLine));
						}
					}
				}
				return value;
			}
			index[key] = xs.Count;
			xs.Add(num);
			ys.Add(num2);
			zs.Add(p.Z);
			return xs.Count - 1;
		}
		// One entry per breakline that yields at least one edge: its index in data.Breaklines, and
		// its edges in merged vertex indices.
		List<(int, List<Edge>)> list3 = new List<(int, List<Edge>)>();
		for (int k = 0; k < data.Breaklines.Count; k++)
		{
			Breakline breakline = data.Breaklines[k];
			List<int> list4 = breakline.Points.Select(AddVertex).ToList();
			List<Edge> list5 = new List<Edge>();
			for (int l = 0; l + 1 < list4.Count; l++)
			{
				// Consecutive points that merged into one vertex would form a zero-length edge, so
				// they are skipped.
				if (list4[l] != list4[l + 1])
				{
					list5.Add(new Edge(list4[l], list4[l + 1]));
				}
			}
			// The closing edge is added only for three or more points whose ends differ, so a ring
			// that already returns to its start is not doubled.
			if (breakline.Closed && list4.Count > 2 && list4[0] != list4[list4.Count - 1])
			{
				list5.Add(new Edge(list4[list4.Count - 1], list4[0]));
			}
			if (list5.Count > 0)
			{
				list3.Add((k, list5));
			}
		}
		// Indices below lineVerts are breakline vertices, and lineVerts up to original are
		// survey-only points. The edge modes, the peeling guard and the outside report all rely on
		// this split.
		int lineVerts = xs.Count;
		addingLine = false;
		lineVertCount = lineVerts;
		foreach (P3 point in data.Points)
		{
			AddVertex(point);
		}
		int original = xs.Count;
		if (original < 3)
		{
			throw new InvalidOperationException("Sau khi gộp điểm trùng còn ít hơn 3 điểm.");
		}
		if (conflict > 0 && conflictAt.HasValue)
		{
			P3 value2 = conflictAt.Value;
			list.Add($"{conflict} điểm trùng vị trí (≤ {tol * 1000.0:0.#} mm) mà khác cao độ — bề mặt chỉ giữ một (gần X {value2.X:0.##} Y {value2.Y:0.##}). Xem Kiểm tra số liệu → Trùng vị trí.");
		}
		long elapsedMilliseconds = stopwatch.ElapsedMilliseconds;
		// Mesh vertices below original are read below as the inserted vertices, in the same order.
		CDT.Triangulation triangulation = Triangulate(xs, ys, list3, out var rejected);
		long num3 = stopwatch.ElapsedMilliseconds - elapsedMilliseconds;
		if (rejected.Count > 0)
		{
			// Names up to three rejected breaklines by their unshifted first point.
			string arg = string.Join("; ", from p in rejected.Take(3).Select((int k) => data.Breaklines[k].Points[0])
				select $"X {p.X:0.##} Y {p.Y:0.##}");
			list.Add(string.Format("{0}/{1} đường gãy chồng chéo không xử lý được (gần {2}{3}) — ", rejected.Count, list3.Count, arg, (rejected.Count > 3) ? "; …" : "") + "các đường này chỉ dùng đỉnh làm điểm cao độ, không làm cạnh bắt buộc. Sửa chỗ chồng / trùng nhau rồi Cập nhật.");
		}
		ReadOnlySpan<V2d> readOnlySpan = triangulation.Vertices.Span;
		int num4 = readOnlySpan.Length;
		double[] x = new double[num4];
		double[] y = new double[num4];
		double[] z = new double[num4];
		bool[] known = new bool[num4];
		for (int i = 0; i < num4; i++)
		{
			V2d v2d = readOnlySpan[i];
			x[i] = v2d.X;
			y[i] = v2d.Y;
			// Only inserted vertices have a known height here; vertices the triangulation added
			// start at 0 and unknown.
			if (i < original)
			{
				z[i] = zs[i];
				known[i] = true;
			}
		}
		ReadOnlySpan<Triangle> readOnlySpan2 = triangulation.Triangles.Span;
		List<int> list6 = new List<int>(readOnlySpan2.Length * 3);
		ReadOnlySpan<Triangle> readOnlySpan3 = readOnlySpan2;
		for (int i = 0; i < readOnlySpan3.Length; i++)
		{
			Triangle triangle = readOnlySpan3[i];
			list6.Add(triangle.V0);
			list6.Add(triangle.V1);
			list6.Add(triangle.V2);
		}
		// Vertices past original were added by the triangulation. Each one takes the mean height
		// interpolated along every constraint edge it lies on. For example, a vertex at t 0.25 on
		// an edge from Z 10 to Z 20 gets 12.5.
		if (num4 > original)
		{
			List<Edge> list7 = list3.SelectMany(((int, List<Edge>) l) => l.Item2).ToList();
			for (int num5 = original; num5 < num4; num5++)
			{
				double num6 = 0.0;
				int num7 = 0;
				foreach (Edge item in list7)
				{
					int v = item.V1;
					int num8 = item.V2;
					double num9 = xs[v];
					double num10 = ys[v];
					double num11 = xs[num8];
					double num12 = ys[num8];
					double num13 = num11 - num9;
					double num14 = num12 - num10;
					double num15 = num13 * num13 + num14 * num14;
					// Skips degenerate edges and edges whose bounding box, widened by 1e-6, does
					// not contain the vertex.
					if (!(num15 < 1E-12) && !(x[num5] < Math.Min(num9, num11) - 1E-06) && !(x[num5] > Math.Max(num9, num11) + 1E-06) && !(y[num5] < Math.Min(num10, num12) - 1E-06) && !(y[num5] > Math.Max(num10, num12) + 1E-06))
					{
						// num16 is the projection parameter along the edge, and (num17, num18) is
						// the offset from the projected point to the vertex. The vertex must lie
						// within t 0 to 1 and within a distance of 1e-4, whose square is 1e-8.
						double num16 = ((x[num5] - num9) * num13 + (y[num5] - num10) * num14) / num15;
						double num17 = num9 + num16 * num13 - x[num5];
						double num18 = num10 + num16 * num14 - y[num5];
						if (!(num16 < -1E-09) && !(num16 > 1.000000001) && !(num17 * num17 + num18 * num18 > 1E-08))
						{
							num6 += zs[v] + num16 * (zs[num8] - zs[v]);
							num7++;
						}
					}
				}
				if (num7 != 0)
				{
					z[num5] = num6 / (double)num7;
					known[num5] = true;
				}
			}
			// Added vertices that lie on no edge borrow their height from mesh neighbours.
			FillUnknownZ(num4, list6, z, known);
		}
		bool flag = options.MaxEdgeLength <= 0.0;
		// With EdgeMode.ByPoints, the belt median covers edges that touch survey-only points. In
		// the other modes the range lineVerts to lineVerts is empty, so only the overall median
		// counts.
		double maxEdge = ((!flag) ? options.MaxEdgeLength : AutoMaxEdge(x, y, list6, lineVerts, (options.Edge == EdgeMode.ByPoints) ? original : lineVerts));
		int num19 = list6.Count / 3;
		Func<int, bool> func = null;
		// In automatic KeepPoints mode, peeling never takes the last triangle from a survey-only
		// point.
		if (flag && options.Edge == EdgeMode.KeepPoints)
		{
			func = (int v) => v >= lineVerts && v < original;
		}
		list6 = PeelLongBoundaryTriangles(x, y, list6, maxEdge, func);
		List<P3> list8 = new List<P3>();
		// Marks the vertices still used after peeling. Survey-only points left unused are reported
		// in unshifted coordinates.
		bool[] array = new bool[num4];
		foreach (int item2 in list6)
		{
			array[item2] = true;
		}
		for (int j = lineVerts; j < original; j++)
		{
			if (!array[j])
			{
				list8.Add(new P3(x[j] + ox, y[j] + oy, z[j]));
			}
		}
		IReadOnlyList<(double, double)>? boundary = data.Boundary;
		// list8 is in unshifted coordinates, which match the unshifted boundary, so only unused
		// points inside the boundary are reported.
		if (boundary != null && boundary.Count >= 3)
		{
			list8 = (from p in list8
				where PointInPolygon(p.X, p.Y, boundary)
				select p).ToList();
		}
		if (list8.Count > 0)
		{
			list.Add(string.Concat($"{list8.Count} điểm đo nằm ngoài bề mặt: tam giác nối tới chúng có cạnh mép dài hơn cạnh tối đa {maxEdge:0.#} m nên bị bóc ", "(điểm thưa ở rìa / vùng lõm). Muốn đưa vào: tăng \"Cạnh tối đa\" trong Sửa bề mặt hoặc đặt Ranh giới; Kiểm tra số liệu khoanh vị trí các điểm này."));
		}
		IReadOnlyList<(double, double)>? boundary2 = data.Boundary;
		if (boundary2 != null && boundary2.Count >= 3)
		{
			// The boundary is shifted into mesh coordinates, and a triangle is kept when its
			// centroid lies inside it.
			PolygonIndex poly = new PolygonIndex(data.Boundary.Select(((double X, double Y) p) => (p.X - ox, p.Y - oy)).ToList());
			List<int> list9 = new List<int>(list6.Count);
			for (int m = 0; m < list6.Count; m += 3)
			{
				double x2 = (x[list6[m]] + x[list6[m + 1]] + x[list6[m + 2]]) / 3.0;
				double y2 = (y[list6[m]] + y[list6[m + 1]] + y[list6[m + 2]]) / 3.0;
				if (poly.Contains(x2, y2))
				{
					list9.AddRange(new int[3] { list6[m], list6[m + 1], list6[m + 2] });
				}
			}
			list6 = list9;
		}
		if (data.Holes.Count > 0)
		{
			// Hole rings are shifted into mesh coordinates before removal.
			List<IReadOnlyList<(double, double)>> holes = data.Holes.Select((IReadOnlyList<(double X, double Y)> h) => (IReadOnlyList<(double, double)>)h.Select(((double X, double Y) p) => (p.X - ox, p.Y - oy)).ToList()).ToList();
			list6 = TinEdit.RemoveHoles(x, y, list6, holes);
		}
		// Counts the triangles dropped by peeling, the boundary and holes. It is taken before
		// flips and exclusions.
		int num20 = num19 - list6.Count / 3;
		if (data.Flips.Count > 0)
		{
			// Each flip is a pair of edge endpoint coordinates, shifted into mesh coordinates.
			// missing counts the flips that matched no edge.
			int ok2 = TinEdit.ApplyFlips(x, y, list6, data.Flips.Select(f => ((f.Item1.Item1 - ox, f.Item1.Item2 - oy), (f.Item2.Item1 - ox, f.Item2.Item2 - oy))).ToList(), out var missing);
			if (missing > 0)
			{
				list.Add($"{missing} cạnh lật bằng tay không còn khớp tam giác (số liệu đã đổi) — bỏ qua; {ok2} cạnh lật được.");
			}
		}
		if (data.Excluded.Count > 0)
		{
			// Excluded triangles are given by corner coordinates and shifted the same way.
			List<(double, double)[]> tris = data.Excluded.Select(((double X, double Y)[] t) => t.Select(((double X, double Y) p) => (p.X - ox, p.Y - oy)).ToArray()).ToList();
			int num21 = TinEdit.RemoveTriangles(x, y, list6, tris, out var missing2);
			if (missing2 > 0)
			{
				list.Add($"{missing2} tam giác loại bằng tay không còn khớp (số liệu đã đổi) — bỏ qua; {num21} tam giác loại được.");
			}
		}
		if (list6.Count == 0)
		{
			throw new InvalidOperationException("Không còn tam giác nào sau khi cắt mép/ranh giới. Kiểm tra lại ranh giới hoặc cạnh tối đa.");
		}
		TinModel tin = new TinModel(ox, oy, x, y, z, list6.ToArray());
		// The stray-point threshold is the larger of StrayPoints.Threshold(tin, 200.0) and twice
		// the max edge. When maxEdge is at least a quarter of double.MaxValue, such as the value
		// AutoMaxEdge returns for an edgeless mesh, the doubled term is 0, so it never becomes
		// infinity.
		string text = StrayPoints.Message(StrayPoints.Find(tin, Math.Max(StrayPoints.Threshold(tin, 200.0), (maxEdge < double.MaxValue / 4.0) ? (2.0 * maxEdge) : 0.0)), "");
		// A null message adds no warning.
		if (text != null)
		{
			list.Add(text);
		}
		LastTiming = $"CDT {num3} ({list3.Count} đường, bỏ {rejected.Count}) · cả {stopwatch.ElapsedMilliseconds}";
		return new TinBuildResult(tin, merged, num20, maxEdge, list)
		{
			Outside = list8,
			Conflicts = conflicts,
			RejectedBreaklines = rejected
		};
	}

	/// <summary>
	/// Tries all breakline edges at once, deduplicated. If that fails, LocalSearch isolates the
	/// failing lines region by region. If LocalSearch gives up or its final mesh fails,
	/// GlobalSearch bisects against the full vertex set. rejected holds indices into
	/// data.Breaklines.
	/// </summary>
	private static CDT.Triangulation Triangulate(List<double> xs, List<double> ys, List<(int, List<Edge>)> lines, out List<int> rejected)
	{
		List<V2d> verts = xs.Select((double x, int i) => new V2d(x, ys[i])).ToList();
		rejected = new List<int>();
		CDT.Triangulation? triangulation = TryCdt(verts, lines.SelectMany(((int, List<Edge>) l) => l.Item2).Distinct().ToList());
		if (triangulation != null)
		{
			return triangulation;
		}
		Func<List<Edge>, CDT.Triangulation?> tryCdt = edges => TryCdt(verts, edges);
		(CDT.Triangulation Mesh, List<int> Rejected)? local = LocalSearch(xs, ys, lines, tryCdt);
		if (local.HasValue)
		{
			rejected = local.Value.Rejected;
			return local.Value.Mesh;
		}
		return GlobalSearch(lines, tryCdt, out rejected);
	}

	/// <summary>
	/// Returns null only when a call throws while constraint edges are given. A failure with no
	/// edges propagates, so the empty-edge call at the end of GlobalSearch either succeeds or
	/// throws to the caller. TryResolve lets crossing constraints be resolved, which may add
	/// vertices; Build handles those vertices.
	/// </summary>
	private static CDT.Triangulation? TryCdt(List<V2d> verts, List<Edge> edges)
	{
		try
		{
			CDT.Triangulation triangulation = new CDT.Triangulation(VertexInsertionOrder.Auto, IntersectingConstraintEdges.TryResolve, 0.0);
			triangulation.InsertVertices(verts);
			if (edges.Count > 0)
			{
				triangulation.InsertEdges(edges);
			}
			triangulation.EraseSuperTriangle();
			return triangulation;
		}
		catch (Exception) when (edges.Count > 0)
		{
			return null;
		}
	}

	/// <summary>
	/// Bisects the line list. A group is kept when the accepted edges plus its own edges
	/// triangulate; otherwise it is split in halves until single lines fail and are rejected. With
	/// 8 lines and one bad line: 8 fails, the good half of 4 joins, and the other 4 splits into 2
	/// and 2, then into 1 and 1. Every test triangulates all vertices.
	/// </summary>
	private static CDT.Triangulation GlobalSearch(List<(int, List<Edge>)> lines, Func<List<Edge>, CDT.Triangulation?> tryCdt, out List<int> rejected)
	{
		List<int> bad = new List<int>();
		rejected = bad;
		List<Edge> accepted = new List<Edge>();
		int attempts = 0;

		void Add(List<(int, List<Edge>)> group)
		{
			// Only nonempty groups count as attempts. Past 400 attempts, every later group is
			// rejected whole without testing.
			if (group.Count == 0 || ++attempts > 400)
			{
				if (attempts > 400)
				{
					bad.AddRange(group.Select(((int, List<Edge>) g) => g.Item1));
				}
				return;
			}
			List<Edge> accepted2 = accepted.Concat(group.SelectMany(((int, List<Edge>) g) => g.Item2)).Distinct().ToList();
			if (tryCdt(accepted2) != null)
			{
				accepted = accepted2;
			}
			else if (group.Count == 1)
			{
				bad.Add(group[0].Item1);
			}
			else
			{
				int count = group.Count / 2;
				Add(group.GetRange(0, count));
				Add(group.GetRange(count, group.Count - count));
			}
		}
		Add(lines);
		bad.Sort();
		// The final mesh is rebuilt from the accepted edges, falling back to a mesh with no
		// constraints.
		return tryCdt(accepted) ?? tryCdt(new List<Edge>());
	}

	/// <summary>
	/// Orders lines by the Morton code of their box centres, so neighbouring lines are tested
	/// together. Each group is tested on a small mesh built only from vertices near the group plus
	/// nearby accepted edges. Returns null past 800 attempts, or when the full mesh with all
	/// accepted lines fails, so Triangulate falls back.
	/// </summary>
	private static (CDT.Triangulation Mesh, List<int> Rejected)? LocalSearch(List<double> xs, List<double> ys, List<(int Index, List<Edge> Edges)> lines, Func<List<Edge>, CDT.Triangulation?> tryCdt)
	{
		int count = lines.Count;
		// Each line gets the bounding box of its edge vertices.
		var box = new (double X0, double Y0, double X1, double Y1)[count];
		for (int i = 0; i < count; i++)
		{
			double num = double.MaxValue;
			double num2 = double.MaxValue;
			double num3 = double.MinValue;
			double num4 = double.MinValue;
			foreach (Edge item in lines[i].Edges)
			{
				foreach (int index in new int[2] { item.V1, item.V2 })
				{
					num = Math.Min(num, xs[index]);
					num3 = Math.Max(num3, xs[index]);
					num2 = Math.Min(num2, ys[index]);
					num4 = Math.Max(num4, ys[index]);
				}
			}
			box[i] = (num, num2, num3, num4);
		}
		double gx0 = box.Min(((double X0, double Y0, double X1, double Y1) b) => b.X0);
		double gy0 = box.Min(((double X0, double Y0, double X1, double Y1) b) => b.Y0);
		// span is kept at 1e-9 or more, so Morton never divides by zero.
		double span = Math.Max(Math.Max(box.Max(((double X0, double Y0, double X1, double Y1) b) => b.X1) - gx0, box.Max(((double X0, double Y0, double X1, double Y1) b) => b.Y1) - gy0), 1E-09);
		int[] items = (from k in Enumerable.Range(0, count)
			orderby Morton((box[k].X0 + box[k].X1) / 2.0 - gx0, (box[k].Y0 + box[k].Y1) / 2.0 - gy0, span)
			select k).ToArray();
		double vx0 = xs.Min();
		double vy0 = ys.Min();
		// Sets the grid extent. With 50 or more vertices, if the full extent exceeds 4 times the
		// extent between ranks n/50 and n-1-n/50, the trimmed extent is used; for 1000 vertices
		// those are sorted positions 20 and 979. This stops a few far outliers from making the
		// cells huge.
		double num5 = Math.Max(Math.Max(xs.Max() - vx0, ys.Max() - vy0), 1E-09);
		if (xs.Count >= 50)
		{
			List<double> list = xs.OrderBy((double v) => v).ToList();
			List<double> list2 = ys.OrderBy((double v) => v).ToList();
			int num6 = xs.Count / 50;
			double num7 = Math.Max(Math.Max(list[xs.Count - 1 - num6] - list[num6], list2[xs.Count - 1 - num6] - list2[num6]), 1E-09);
			if (num5 > 4.0 * num7)
			{
				num5 = num7;
			}
		}
		// Aims for about 8 vertices per cell over num8 by num8 cells. For example, 8000 vertices
		// give num8 31, and cell is the extent divided by 31. Outliers simply get keys outside
		// that range.
		int num8 = Math.Max(1, (int)Math.Sqrt((double)xs.Count / 8.0));
		double cell = num5 / (double)num8;
		Dictionary<(long, long), List<int>> grid = new Dictionary<(long, long), List<int>>();
		for (int j = 0; j < xs.Count; j++)
		{
			(long, long) key = ((long)Math.Floor((xs[j] - vx0) / cell), (long)Math.Floor((ys[j] - vy0) / cell));
			if (!grid.TryGetValue(key, out var value))
			{
				grid[key] = (value = new List<int>());
			}
			value.Add(j);
		}
		List<int> accepted = new List<int>();
		List<int> bad = new List<int>();
		int attempts = 0;
		bool gaveUp = false;
		// Runs the same bisection as GlobalSearch, but over Morton-ordered line positions. A
		// single line that fails locally is retried against the full vertex set with all accepted
		// lines before it is rejected. accepted stores positions in lines, while bad stores
		// breakline indices.
		void Add(int[] group)
		{
			if (group.Length == 0 || gaveUp)
			{
				return;
			}
			int num9 = attempts + 1;
			attempts = num9;
			// Past 800 attempts, gaveUp stops all further work.
			if (num9 > 800)
			{
				gaveUp = true;
			}
			else if (TryGroup(group))
			{
				accepted.AddRange(group);
			}
			else if (group.Length == 1)
			{
				if (tryCdt(accepted.Append(group[0]).OrderBy((int k) => k).SelectMany((int k) => lines[k].Item2).Distinct().ToList()) != null)
				{
					accepted.Add(group[0]);
				}
				else
				{
					bad.Add(lines[group[0]].Index);
				}
			}
			else
			{
				int num10 = group.Length / 2;
				Add(group.Take(num10).ToArray());
				Add(group.Skip(num10).ToArray());
			}
		}
		// The window is the union of the group's boxes, padded by the larger of 5% of its longer
		// side and one cell. Boxes spanning 200 with a cell of 12 get a pad of 12.
		bool TryGroup(int[] group)
		{
			double x0 = group.Min<int>((int k) => box[k].X0);
			double y0 = group.Min<int>((int k) => box[k].Y0);
			double x1 = group.Max<int>((int k) => box[k].X1);
			double y2 = group.Max<int>((int k) => box[k].Y1);
			double num10 = Math.Max(Math.Max(x1 - x0, y2 - y0) * 0.05, cell);
			x0 -= num10;
			y0 -= num10;
			x1 += num10;
			y2 += num10;
			Dictionary<int, int> local = new Dictionary<int, int>();
			List<V2d> lv = new List<V2d>();
			// Assigns local indices in first-use order, so each global vertex maps to exactly one
			// local vertex.
			int Map(int v)
			{
				if (!local.TryGetValue(v, out var value))
				{
					local[v] = (value = lv.Count);
					lv.Add(new V2d(xs[v], ys[v]));
				}
				return value;
			}
			bool Inside(int v)
			{
				return xs[v] >= x0 && xs[v] <= x1 && ys[v] >= y0 && ys[v] <= y2;
			}
			var (cx, cy) = ((long)Math.Floor((x0 - vx0) / cell), (long)Math.Floor((y0 - vy0) / cell));
			var (cx2, cy2) = ((long)Math.Floor((x1 - vx0) / cell), (long)Math.Floor((y2 - vy0) / cell));
			// When the window covers more cells than the grid holds, the stored cells are scanned
			// instead. They are sorted by key so that the local vertex order is the same on each
			// run.
			if ((double)(cx2 - cx + 1) * (double)(cy2 - cy + 1) > grid.Count)
			{
				foreach (var item in grid.Where<KeyValuePair<(long, long), List<int>>>(kv => kv.Key.Item1 >= cx && kv.Key.Item1 <= cx2 && kv.Key.Item2 >= cy && kv.Key.Item2 <= cy2).OrderBy<KeyValuePair<(long, long), List<int>>, long>((KeyValuePair<(long, long), List<int>> kv) => kv.Key.Item1).ThenBy<KeyValuePair<(long, long), List<int>>, long>((KeyValuePair<(long, long), List<int>> kv) => kv.Key.Item2))
				{
					foreach (int item2 in item.Value)
					{
						if (Inside(item2))
						{
							Map(item2);
						}
					}
				}
			}
			else
			{
				for (long num11 = cx; num11 <= cx2; num11++)
				{
					for (long num12 = cy; num12 <= cy2; num12++)
					{
						if (!grid.TryGetValue((num11, num12), out var value))
						{
							continue;
						}
						foreach (int item3 in value)
						{
							if (Inside(item3))
							{
								Map(item3);
							}
						}
					}
				}
			}
			List<Edge> list3 = new List<Edge>();
			// Group edges are mapped whole, including endpoints outside the window.
			foreach (int num13 in group)
			{
				foreach (Edge edge in lines[num13].Item2)
				{
					list3.Add(new Edge(Map(edge.V1), Map(edge.V2)));
				}
			}
			// Accepted lines whose box overlaps the window add their edges that touch the window,
			// so the group is tested against constraints already kept.
			foreach (int num14 in accepted)
			{
				(double, double, double, double) tuple = box[num14];
				if (!(tuple.Item3 < x0) && !(tuple.Item1 > x1) && !(tuple.Item4 < y0) && !(tuple.Item2 > y2))
				{
					foreach (Edge edge2 in lines[num14].Item2)
					{
						if (Inside(edge2.V1) || Inside(edge2.V2))
						{
							list3.Add(new Edge(Map(edge2.V1), Map(edge2.V2)));
						}
					}
				}
			}
			// Fewer than three local vertices cannot form a triangulation, so the group passes.
			if (lv.Count < 3)
			{
				return true;
			}
			return TryCdt(lv, list3.Distinct().ToList()) != null;
		}
		Add(items);
		if (gaveUp)
		{
			return null;
		}
		// Full check with every accepted line, in line order.
		CDT.Triangulation triangulation = tryCdt(accepted.OrderBy((int k) => k).SelectMany((int k) => lines[k].Item2).Distinct()
			.ToList());
		if (triangulation == null)
		{
			return null;
		}
		bad.Sort();
		return (Mesh: triangulation, Rejected: bad);
	}

	/// <summary>
	/// Scales each coordinate to 0 to 65535 by span and interleaves their bits, x in even positions
	/// and y in odd positions, giving a Z-order key. For example, x 1 and y 2 give binary 1001,
	/// which is 9.
	/// </summary>
	private static ulong Morton(double x, double y, double span)
	{
		uint num = (uint)Math.Max(0.0, Math.Min(65535.0, x / span * 65535.0));
		uint num2 = (uint)Math.Max(0.0, Math.Min(65535.0, y / span * 65535.0));
		ulong num3 = 0uL;
		for (int i = 0; i < 16; i++)
		{
			num3 |= (ulong)((num >> i) & 1) << 2 * i;
			num3 |= (ulong)((num2 >> i) & 1) << 2 * i + 1;
		}
		return num3;
	}

	/// <summary>
	/// Each triangle adds both of its other corners to a vertex's list, so a neighbour shared by
	/// two triangles counts twice in the average. Runs four passes in index order; a vertex filled
	/// earlier in a pass can feed later ones in the same pass. Vertices with no known neighbour
	/// after all passes keep height 0.
	/// </summary>
	private static void FillUnknownZ(int n, List<int> tris, double[] z, bool[] known)
	{
		List<int>[] adj = new List<int>[n];
		for (int ti = 0; ti < tris.Count; ti += 3)
		{
			for (int e = 0; e < 3; e++)
			{
				int idx = tris[ti + e];
				List<int> list = adj[idx] ?? (adj[idx] = new List<int>());
				list.Add(tris[ti + (e + 1) % 3]);
				adj[idx].Add(tris[ti + (e + 2) % 3]);
			}
		}
		for (int pass = 0; pass < 4; pass++)
		{
			for (int i = 0; i < n; i++)
			{
				if (!known[i] && adj[i] != null)
				{
					List<int> list2 = adj[i].Where((int u) => known[u]).ToList();
					if (list2.Count != 0)
					{
						z[i] = list2.Average<int>((int u) => z[u]);
						known[i] = true;
					}
				}
			}
		}
	}

	/// <summary>
	/// Edges are counted only from the lower to the higher index, so a shared edge listed in
	/// opposite directions by its two triangles is taken once. The result is 8 times the larger of
	/// the overall median and the median of edges that touch a vertex in pointFrom to pointTo;
	/// medians 5 and 7 give 56. Median sorts its list in place and takes the upper middle. With no
	/// edges the result is double.MaxValue, so nothing is peeled.
	/// </summary>
	internal static double AutoMaxEdge(double[] x, double[] y, List<int> tris, int pointFrom = 0, int pointTo = 0)
	{
		List<double> all = new List<double>();
		List<double> belt = new List<double>();
		for (int i = 0; i < tris.Count; i += 3)
		{
			for (int e = 0; e < 3; e++)
			{
				int num = tris[i + e];
				int num2 = tris[i + (e + 1) % 3];
				if (num < num2)
				{
					double num3 = Math.Sqrt((x[num] - x[num2]) * (x[num] - x[num2]) + (y[num] - y[num2]) * (y[num] - y[num2]));
					all.Add(num3);
					if ((num >= pointFrom && num < pointTo) || (num2 >= pointFrom && num2 < pointTo))
					{
						belt.Add(num3);
					}
				}
			}
		}
		if (all.Count == 0)
		{
			return double.MaxValue;
		}
		return Math.Max(Median(all), (belt.Count > 0) ? Median(belt) : 0.0) * 8.0;
		static double Median(List<double> l)
		{
			l.Sort();
			return l[l.Count / 2];
		}
	}

	/// <summary>
	/// Removes a triangle when one of its edges is used by no other live triangle and is longer
	/// than maxEdge. Each removal queues its neighbours, so long edges erode inward from the
	/// outside, and a long inner edge is removed only once it is reached from the edge.
	/// </summary>
	internal static List<int> PeelLongBoundaryTriangles(double[] x, double[] y, List<int> tris, double maxEdge, Func<int, bool>? keep = null)
	{
		int num = tris.Count / 3;
		Dictionary<(int, int), List<int>> edges = new Dictionary<(int, int), List<int>>();
		// For each kept vertex, counts how many live triangles use it.
		Dictionary<int, int> alive = ((keep != null) ? new Dictionary<int, int>() : null);
		for (int i = 0; i < num; i++)
		{
			for (int j = 0; j < 3; j++)
			{
				var key = Key(tris[3 * i + j], tris[3 * i + (j + 1) % 3]);
				if (!edges.TryGetValue(key, out var value))
				{
					edges[key] = (value = new List<int>());
				}
				value.Add(i);
				if (alive != null && keep(tris[3 * i + j]))
				{
					alive[tris[3 * i + j]] = (alive.TryGetValue(tris[3 * i + j], out var value2) ? (value2 + 1) : 1);
				}
			}
		}
		bool[] removed = new bool[num];
		Queue<int> queue = new Queue<int>(Enumerable.Range(0, num));
		while (queue.Count > 0)
		{
			int t = queue.Dequeue();
			if (removed[t])
			{
				continue;
			}
			for (int k = 0; k < 3; k++)
			{
				int u = tris[3 * t + k];
				int v = tris[3 * t + (k + 1) % 3];
				var key2 = Key(u, v);
				bool flag = edges[key2].All((int o) => o == t || removed[o]);
				double num2 = Math.Sqrt((x[u] - x[v]) * (x[u] - x[v]) + (y[u] - y[v]) * (y[u] - y[v]));
				if (!flag || num2 <= maxEdge)
				{
					continue;
				}
				// A triangle whose removal would leave a kept vertex with no triangle stays, and
				// its other edges are not checked.
				if (alive != null && Enumerable.Range(0, 3).Any((int b) => alive.TryGetValue(tris[3 * t + b], out var value) && value <= 1))
				{
					break;
				}
				removed[t] = true;
				if (alive != null)
				{
					for (int l = 0; l < 3; l++)
					{
						if (alive.ContainsKey(tris[3 * t + l]))
						{
							alive[tris[3 * t + l]]--;
						}
					}
				}
				// Re-queues the live triangles across all three edges, since any of them may now
				// lie on the boundary.
				for (int m = 0; m < 3; m++)
				{
					foreach (int item in edges[Key(tris[3 * t + m], tris[3 * t + (m + 1) % 3])])
					{
						if (!removed[item])
						{
							queue.Enqueue(item);
						}
					}
				}
				break;
			}
		}
		List<int> list = new List<int>(tris.Count);
		for (int n = 0; n < num; n++)
		{
			if (!removed[n])
			{
				list.AddRange(new int[3]
				{
					tris[3 * n],
					tris[3 * n + 1],
					tris[3 * n + 2]
				});
			}
		}
		return list;
	}

	/// <summary>
	/// Orders the pair so that both directions of an edge give the same key.
	/// </summary>
	private static (int, int) Key(int a, int b)
	{
		if (a >= b)
		{
			return (b, a);
		}
		return (a, b);
	}

	/// <summary>
	/// The coordinates must be in the same frame as poly.
	/// </summary>
	internal static bool PointInPolygon(double x, double y, IReadOnlyList<(double X, double Y)> poly)
	{
		return Polygon2D.Contains(poly, x, y);
	}
}
