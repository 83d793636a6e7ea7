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
		if (options == null)
		{
			options = new TinBuildOptions(0.0, 0.001, EdgeMode.KeepPoints);
		}
		// Copied, so new warnings are appended without changing data.Warnings.
		List<string> warnings = new List<string>(data.Warnings);
		// Counts every input point before merging, in the same order used for insertion below:
		// breakline points first, then survey points.
		List<P3> inputPoints = data.Breaklines.SelectMany((Breakline b) => b.Points)
			.Concat(data.Points).ToList();
		if (inputPoints.Count < 3)
		{
			throw new InvalidOperationException("Cần ít nhất 3 điểm để dựng bề mặt.");
		}
		// The origin is floored so that shifted coordinates are small and non-negative. For
		// example, a minimum X of 512345.7 gives ox 512345, and that point becomes X 0.7.
		double ox = Math.Floor(inputPoints.Min((P3 p) => p.X));
		double oy = Math.Floor(inputPoints.Min((P3 p) => p.Y));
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
			double sx = p.X - ox;
			double sy = p.Y - oy;
			(long, long) key = ((long)Math.Round(sx / tol), (long)Math.Round(sy / tol));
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
					P3 firstConflict = conflictAt ?? p;
					if (!conflictAt.HasValue)
					{
						conflictAt = firstConflict;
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
			xs.Add(sx);
			ys.Add(sy);
			zs.Add(p.Z);
			return xs.Count - 1;
		}
		// One entry per breakline that yields at least one edge: its index in data.Breaklines, and
		// its edges in merged vertex indices.
		List<(int, List<Edge>)> lineEdges = new List<(int, List<Edge>)>();
		for (int k = 0; k < data.Breaklines.Count; k++)
		{
			Breakline breakline = data.Breaklines[k];
			List<int> vertexIds = breakline.Points.Select(AddVertex).ToList();
			List<Edge> edges = new List<Edge>();
			for (int l = 0; l + 1 < vertexIds.Count; l++)
			{
				// Consecutive points that merged into one vertex would form a zero-length edge, so
				// they are skipped.
				if (vertexIds[l] != vertexIds[l + 1])
				{
					edges.Add(new Edge(vertexIds[l], vertexIds[l + 1]));
				}
			}
			// The closing edge is added only for three or more points whose ends differ, so a ring
			// that already returns to its start is not doubled.
			if (breakline.Closed && vertexIds.Count > 2 && vertexIds[0] != vertexIds[vertexIds.Count - 1])
			{
				edges.Add(new Edge(vertexIds[vertexIds.Count - 1], vertexIds[0]));
			}
			if (edges.Count > 0)
			{
				lineEdges.Add((k, edges));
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
			P3 conflictPoint = conflictAt.Value;
			warnings.Add($"{conflict} điểm trùng vị trí (≤ {tol * 1000.0:0.#} mm) mà khác cao độ — bề mặt chỉ giữ một (gần X {conflictPoint.X:0.##} Y {conflictPoint.Y:0.##}). Xem Kiểm tra số liệu → Trùng vị trí.");
		}
		long elapsedMilliseconds = stopwatch.ElapsedMilliseconds;
		// Mesh vertices below original are read below as the inserted vertices, in the same order.
		CDT.Triangulation triangulation = Triangulate(xs, ys, lineEdges, out var rejected);
		long cdtMs = stopwatch.ElapsedMilliseconds - elapsedMilliseconds;
		if (rejected.Count > 0)
		{
			// Names up to three rejected breaklines by their unshifted first point.
			string arg = string.Join("; ", from p in rejected.Take(3).Select((int k) => data.Breaklines[k].Points[0])
				select $"X {p.X:0.##} Y {p.Y:0.##}");
			warnings.Add(string.Format("{0}/{1} đường gãy chồng chéo không xử lý được (gần {2}{3}) — ", rejected.Count, lineEdges.Count, arg, (rejected.Count > 3) ? "; …" : "") + "các đường này chỉ dùng đỉnh làm điểm cao độ, không làm cạnh bắt buộc. Sửa chỗ chồng / trùng nhau rồi Cập nhật.");
		}
		ReadOnlySpan<V2d> vertices = triangulation.Vertices.Span;
		int vertexCount = vertices.Length;
		double[] x = new double[vertexCount];
		double[] y = new double[vertexCount];
		double[] z = new double[vertexCount];
		bool[] known = new bool[vertexCount];
		for (int i = 0; i < vertexCount; i++)
		{
			V2d v2d = vertices[i];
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
		ReadOnlySpan<Triangle> cdtTriangles = triangulation.Triangles.Span;
		List<int> triangles = new List<int>(cdtTriangles.Length * 3);
		for (int i = 0; i < cdtTriangles.Length; i++)
		{
			Triangle triangle = cdtTriangles[i];
			triangles.Add(triangle.V0);
			triangles.Add(triangle.V1);
			triangles.Add(triangle.V2);
		}
		// Vertices past original were added by the triangulation. Each one takes the mean height
		// interpolated along every constraint edge it lies on. For example, a vertex at t 0.25 on
		// an edge from Z 10 to Z 20 gets 12.5.
		if (vertexCount > original)
		{
			List<Edge> constraintEdges = lineEdges.SelectMany(((int, List<Edge>) l) => l.Item2).ToList();
			for (int vertex = original; vertex < vertexCount; vertex++)
			{
				double zSum = 0.0;
				int hits = 0;
				foreach (Edge edge in constraintEdges)
				{
					int a = edge.V1;
					int b = edge.V2;
					double ax = xs[a];
					double ay = ys[a];
					double bx = xs[b];
					double by = ys[b];
					double dx = bx - ax;
					double dy = by - ay;
					double lengthSq = dx * dx + dy * dy;
					// Skips degenerate edges and edges whose bounding box, widened by 1e-6, does
					// not contain the vertex.
					if (!(lengthSq < 1E-12) && !(x[vertex] < Math.Min(ax, bx) - 1E-06) && !(x[vertex] > Math.Max(ax, bx) + 1E-06) && !(y[vertex] < Math.Min(ay, by) - 1E-06) && !(y[vertex] > Math.Max(ay, by) + 1E-06))
					{
						// t is the projection parameter along the edge, and (offX, offY) is
						// the offset from the projected point to the vertex. The vertex must lie
						// within t 0 to 1 and within a distance of 1e-4, whose square is 1e-8.
						double t = ((x[vertex] - ax) * dx + (y[vertex] - ay) * dy) / lengthSq;
						double offX = ax + t * dx - x[vertex];
						double offY = ay + t * dy - y[vertex];
						if (!(t < -1E-09) && !(t > 1.000000001) && !(offX * offX + offY * offY > 1E-08))
						{
							zSum += zs[a] + t * (zs[b] - zs[a]);
							hits++;
						}
					}
				}
				if (hits != 0)
				{
					z[vertex] = zSum / hits;
					known[vertex] = true;
				}
			}
			// Added vertices that lie on no edge borrow their height from mesh neighbours.
			FillUnknownZ(vertexCount, triangles, z, known);
		}
		bool autoEdge = options.MaxEdgeLength <= 0.0;
		// With EdgeMode.ByPoints, the belt median covers edges that touch survey-only points. In
		// the other modes the range lineVerts to lineVerts is empty, so only the overall median
		// counts.
		double maxEdge = ((!autoEdge) ? options.MaxEdgeLength : AutoMaxEdge(x, y, triangles, lineVerts, (options.Edge == EdgeMode.ByPoints) ? original : lineVerts));
		int trianglesBefore = triangles.Count / 3;
		Func<int, bool> keepPoint = null;
		// In automatic KeepPoints mode, peeling never takes the last triangle from a survey-only
		// point.
		if (autoEdge && options.Edge == EdgeMode.KeepPoints)
		{
			keepPoint = (int v) => v >= lineVerts && v < original;
		}
		triangles = PeelLongBoundaryTriangles(x, y, triangles, maxEdge, keepPoint);
		List<P3> outside = new List<P3>();
		// Marks the vertices still used after peeling. Survey-only points left unused are reported
		// in unshifted coordinates.
		bool[] used = new bool[vertexCount];
		foreach (int corner in triangles)
		{
			used[corner] = true;
		}
		for (int j = lineVerts; j < original; j++)
		{
			if (!used[j])
			{
				outside.Add(new P3(x[j] + ox, y[j] + oy, z[j]));
			}
		}
		IReadOnlyList<(double, double)>? boundary = data.Boundary;
		// outside is in unshifted coordinates, which match the unshifted boundary, so only unused
		// points inside the boundary are reported.
		if (boundary != null && boundary.Count >= 3)
		{
			outside = (from p in outside
				where PointInPolygon(p.X, p.Y, boundary)
				select p).ToList();
		}
		if (outside.Count > 0)
		{
			warnings.Add(string.Concat($"{outside.Count} điểm đo nằm ngoài bề mặt: tam giác nối tới chúng có cạnh mép dài hơn cạnh tối đa {maxEdge:0.#} m nên bị bóc ", "(điểm thưa ở rìa / vùng lõm). Muốn đưa vào: tăng \"Cạnh tối đa\" trong Sửa bề mặt hoặc đặt Ranh giới; Kiểm tra số liệu khoanh vị trí các điểm này."));
		}
		if (boundary != null && boundary.Count >= 3)
		{
			// The boundary is shifted into mesh coordinates, and a triangle is kept when its
			// centroid lies inside it.
			PolygonIndex poly = new PolygonIndex(data.Boundary.Select(((double X, double Y) p) => (p.X - ox, p.Y - oy)).ToList());
			List<int> inside = new List<int>(triangles.Count);
			for (int m = 0; m < triangles.Count; m += 3)
			{
				double cx = (x[triangles[m]] + x[triangles[m + 1]] + x[triangles[m + 2]]) / 3.0;
				double cy = (y[triangles[m]] + y[triangles[m + 1]] + y[triangles[m + 2]]) / 3.0;
				if (poly.Contains(cx, cy))
				{
					inside.AddRange(new int[3] { triangles[m], triangles[m + 1], triangles[m + 2] });
				}
			}
			triangles = inside;
		}
		if (data.Holes.Count > 0)
		{
			// Hole rings are shifted into mesh coordinates before removal.
			List<IReadOnlyList<(double, double)>> holes = data.Holes.Select((IReadOnlyList<(double X, double Y)> h) => (IReadOnlyList<(double, double)>)h.Select(((double X, double Y) p) => (p.X - ox, p.Y - oy)).ToList()).ToList();
			triangles = TinEdit.RemoveHoles(x, y, triangles, holes);
		}
		// Counts the triangles dropped by peeling, the boundary and holes. It is taken before
		// flips and exclusions.
		int clipped = trianglesBefore - triangles.Count / 3;
		if (data.Flips.Count > 0)
		{
			// Each flip is a pair of edge endpoint coordinates, shifted into mesh coordinates.
			// missing counts the flips that matched no edge.
			int flipped = TinEdit.ApplyFlips(x, y, triangles, data.Flips.Select(f => ((f.Item1.Item1 - ox, f.Item1.Item2 - oy), (f.Item2.Item1 - ox, f.Item2.Item2 - oy))).ToList(), out var missing);
			if (missing > 0)
			{
				warnings.Add($"{missing} cạnh lật bằng tay không còn khớp tam giác (số liệu đã đổi) — bỏ qua; {flipped} cạnh lật được.");
			}
		}
		if (data.Excluded.Count > 0)
		{
			// Excluded triangles are given by corner coordinates and shifted the same way.
			List<(double, double)[]> tris = data.Excluded.Select(((double X, double Y)[] t) => t.Select(((double X, double Y) p) => (p.X - ox, p.Y - oy)).ToArray()).ToList();
			int removed = TinEdit.RemoveTriangles(x, y, triangles, tris, out var missing2);
			if (missing2 > 0)
			{
				warnings.Add($"{missing2} tam giác loại bằng tay không còn khớp (số liệu đã đổi) — bỏ qua; {removed} tam giác loại được.");
			}
		}
		if (triangles.Count == 0)
		{
			throw new InvalidOperationException("Không còn tam giác nào sau khi cắt mép/ranh giới. Kiểm tra lại ranh giới hoặc cạnh tối đa.");
		}
		TinModel tin = new TinModel(ox, oy, x, y, z, triangles.ToArray());
		// The stray-point threshold is the larger of StrayPoints.Threshold(tin, 200.0) and twice
		// the max edge. When maxEdge is at least a quarter of double.MaxValue, such as the value
		// AutoMaxEdge returns for an edgeless mesh, the doubled term is 0, so it never becomes
		// infinity.
		string strayWarning = StrayPoints.Message(StrayPoints.Find(tin, Math.Max(StrayPoints.Threshold(tin, 200.0), (maxEdge < double.MaxValue / 4.0) ? (2.0 * maxEdge) : 0.0)), "");
		// A null message adds no warning.
		if (strayWarning != null)
		{
			warnings.Add(strayWarning);
		}
		LastTiming = $"CDT {cdtMs} ({lineEdges.Count} đường, bỏ {rejected.Count}) · cả {stopwatch.ElapsedMilliseconds}";
		return new TinBuildResult(tin, merged, clipped, maxEdge, warnings)
		{
			Outside = outside,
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
			List<Edge> candidate = accepted.Concat(group.SelectMany(((int, List<Edge>) g) => g.Item2)).Distinct().ToList();
			if (tryCdt(candidate) != null)
			{
				accepted = candidate;
			}
			else if (group.Count == 1)
			{
				bad.Add(group[0].Item1);
			}
			else
			{
				int half = group.Count / 2;
				Add(group.GetRange(0, half));
				Add(group.GetRange(half, group.Count - half));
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
			double minX = double.MaxValue;
			double minY = double.MaxValue;
			double maxX = double.MinValue;
			double maxY = double.MinValue;
			foreach (Edge edge in lines[i].Edges)
			{
				foreach (int index in new int[2] { edge.V1, edge.V2 })
				{
					minX = Math.Min(minX, xs[index]);
					maxX = Math.Max(maxX, xs[index]);
					minY = Math.Min(minY, ys[index]);
					maxY = Math.Max(maxY, ys[index]);
				}
			}
			box[i] = (minX, minY, maxX, maxY);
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
		double extent = Math.Max(Math.Max(xs.Max() - vx0, ys.Max() - vy0), 1E-09);
		if (xs.Count >= 50)
		{
			List<double> sortedX = xs.OrderBy((double v) => v).ToList();
			List<double> sortedY = ys.OrderBy((double v) => v).ToList();
			int trim = xs.Count / 50;
			double trimmedExtent = Math.Max(Math.Max(sortedX[xs.Count - 1 - trim] - sortedX[trim], sortedY[xs.Count - 1 - trim] - sortedY[trim]), 1E-09);
			if (extent > 4.0 * trimmedExtent)
			{
				extent = trimmedExtent;
			}
		}
		// Aims for about 8 vertices per cell over cellsPerSide by cellsPerSide cells. For example,
		// 8000 vertices give cellsPerSide 31, and cell is the extent divided by 31. Outliers simply
		// get keys outside that range.
		int cellsPerSide = Math.Max(1, (int)Math.Sqrt(xs.Count / 8.0));
		double cell = extent / cellsPerSide;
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
			// Past 800 attempts, gaveUp stops all further work.
			if (++attempts > 800)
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
				int half = group.Length / 2;
				Add(group.Take(half).ToArray());
				Add(group.Skip(half).ToArray());
			}
		}
		// The window is the union of the group's boxes, padded by the larger of 5% of its longer
		// side and one cell. Boxes spanning 200 with a cell of 12 get a pad of 12.
		bool TryGroup(int[] group)
		{
			double x0 = group.Min<int>((int k) => box[k].X0);
			double y0 = group.Min<int>((int k) => box[k].Y0);
			double x1 = group.Max<int>((int k) => box[k].X1);
			double y1 = group.Max<int>((int k) => box[k].Y1);
			double pad = Math.Max(Math.Max(x1 - x0, y1 - y0) * 0.05, cell);
			x0 -= pad;
			y0 -= pad;
			x1 += pad;
			y1 += pad;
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
				return xs[v] >= x0 && xs[v] <= x1 && ys[v] >= y0 && ys[v] <= y1;
			}
			var (cx, cy) = ((long)Math.Floor((x0 - vx0) / cell), (long)Math.Floor((y0 - vy0) / cell));
			var (cx2, cy2) = ((long)Math.Floor((x1 - vx0) / cell), (long)Math.Floor((y1 - vy0) / cell));
			// When the window covers more cells than the grid holds, the stored cells are scanned
			// instead. They are sorted by key so that the local vertex order is the same on each
			// run.
			if ((double)(cx2 - cx + 1) * (double)(cy2 - cy + 1) > grid.Count)
			{
				foreach (var cellEntry in grid.Where<KeyValuePair<(long, long), List<int>>>(kv => kv.Key.Item1 >= cx && kv.Key.Item1 <= cx2 && kv.Key.Item2 >= cy && kv.Key.Item2 <= cy2).OrderBy<KeyValuePair<(long, long), List<int>>, long>((KeyValuePair<(long, long), List<int>> kv) => kv.Key.Item1).ThenBy<KeyValuePair<(long, long), List<int>>, long>((KeyValuePair<(long, long), List<int>> kv) => kv.Key.Item2))
				{
					foreach (int vertex in cellEntry.Value)
					{
						if (Inside(vertex))
						{
							Map(vertex);
						}
					}
				}
			}
			else
			{
				for (long gx = cx; gx <= cx2; gx++)
				{
					for (long gy = cy; gy <= cy2; gy++)
					{
						if (!grid.TryGetValue((gx, gy), out var value))
						{
							continue;
						}
						foreach (int vertex in value)
						{
							if (Inside(vertex))
							{
								Map(vertex);
							}
						}
					}
				}
			}
			List<Edge> edges = new List<Edge>();
			// Group edges are mapped whole, including endpoints outside the window.
			foreach (int line in group)
			{
				foreach (Edge edge in lines[line].Item2)
				{
					edges.Add(new Edge(Map(edge.V1), Map(edge.V2)));
				}
			}
			// Accepted lines whose box overlaps the window add their edges that touch the window,
			// so the group is tested against constraints already kept.
			foreach (int line in accepted)
			{
				(double, double, double, double) lineBox = box[line];
				if (!(lineBox.Item3 < x0) && !(lineBox.Item1 > x1) && !(lineBox.Item4 < y0) && !(lineBox.Item2 > y1))
				{
					foreach (Edge edge2 in lines[line].Item2)
					{
						if (Inside(edge2.V1) || Inside(edge2.V2))
						{
							edges.Add(new Edge(Map(edge2.V1), Map(edge2.V2)));
						}
					}
				}
			}
			// Fewer than three local vertices cannot form a triangulation, so the group passes.
			if (lv.Count < 3)
			{
				return true;
			}
			return TryCdt(lv, edges.Distinct().ToList()) != null;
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
		uint ix = (uint)Math.Max(0.0, Math.Min(65535.0, x / span * 65535.0));
		uint iy = (uint)Math.Max(0.0, Math.Min(65535.0, y / span * 65535.0));
		ulong key = 0uL;
		for (int i = 0; i < 16; i++)
		{
			key |= (ulong)((ix >> i) & 1) << 2 * i;
			key |= (ulong)((iy >> i) & 1) << 2 * i + 1;
		}
		return key;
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
				List<int> neighbours = adj[idx] ?? (adj[idx] = new List<int>());
				neighbours.Add(tris[ti + (e + 1) % 3]);
				adj[idx].Add(tris[ti + (e + 2) % 3]);
			}
		}
		for (int pass = 0; pass < 4; pass++)
		{
			for (int i = 0; i < n; i++)
			{
				if (!known[i] && adj[i] != null)
				{
					List<int> knownNeighbours = adj[i].Where((int u) => known[u]).ToList();
					if (knownNeighbours.Count != 0)
					{
						z[i] = knownNeighbours.Average<int>((int u) => z[u]);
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
				int a = tris[i + e];
				int b = tris[i + (e + 1) % 3];
				if (a < b)
				{
					double length = Math.Sqrt((x[a] - x[b]) * (x[a] - x[b]) + (y[a] - y[b]) * (y[a] - y[b]));
					all.Add(length);
					if ((a >= pointFrom && a < pointTo) || (b >= pointFrom && b < pointTo))
					{
						belt.Add(length);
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
		int triangleCount = tris.Count / 3;
		Dictionary<(int, int), List<int>> edges = new Dictionary<(int, int), List<int>>();
		// For each kept vertex, counts how many live triangles use it.
		Dictionary<int, int> alive = ((keep != null) ? new Dictionary<int, int>() : null);
		for (int i = 0; i < triangleCount; i++)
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
					alive[tris[3 * i + j]] = (alive.TryGetValue(tris[3 * i + j], out var uses) ? (uses + 1) : 1);
				}
			}
		}
		bool[] removed = new bool[triangleCount];
		Queue<int> queue = new Queue<int>(Enumerable.Range(0, triangleCount));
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
				bool onBoundary = edges[key2].All((int o) => o == t || removed[o]);
				double length = Math.Sqrt((x[u] - x[v]) * (x[u] - x[v]) + (y[u] - y[v]) * (y[u] - y[v]));
				if (!onBoundary || length <= maxEdge)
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
					foreach (int neighbour in edges[Key(tris[3 * t + m], tris[3 * t + (m + 1) % 3])])
					{
						if (!removed[neighbour])
						{
							queue.Enqueue(neighbour);
						}
					}
				}
				break;
			}
		}
		List<int> kept = new List<int>(tris.Count);
		for (int n = 0; n < triangleCount; n++)
		{
			if (!removed[n])
			{
				kept.AddRange(new int[3]
				{
					tris[3 * n],
					tris[3 * n + 1],
					tris[3 * n + 2]
				});
			}
		}
		return kept;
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
