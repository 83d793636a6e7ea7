/*
 * Cuts every triangle of the surface at each requested height, records which two edges the level
 * crosses, and joins segments that share an edge into lines. Build uses heights k × interval and
 * marks every majorEvery-th index as major, while BuildAt uses given heights and marks all lines
 * as major. Both pass each level's segments to AddLines, which calls Stitch to order the edges,
 * Cross to turn each edge into an offset X/Y point, and DropDuplicates to clean the result. Edges
 * are keyed by vertex-index pairs with the smaller index first.
 */
namespace DraneVik.Plugin.Features.OpenPit.Logic;

/// <summary>
/// Tạo đường đồng mức bằng nội suy trên các cạnh tam giác của bề mặt, đưa ra toạ độ mét đã cộng độ dời gốc.
/// </summary>
public static class ContourBuilder
{
    /// <summary>Hai điểm liên tiếp cách nhau dưới ngưỡng này (m) được coi là trùng.</summary>
    public const double DuplicateTolerance = 0.001;

    /// <param name="interval">Khoảng cao đều (m), &gt; 0.</param>
    /// <param name="majorEvery">Cứ mấy mức thì có một đường cái.</param>
    public static List<ContourLine> Build(TinModel tin, double interval, int majorEvery = 5)
    {
        if (interval <= 0)
        {
            throw new ArgumentException("Khoảng cao đều phải lớn hơn 0.");
        }

        if (tin.TriangleCount == 0)
        {
            return new List<ContourLine>();
        }

        // Levels are whole multiples of interval counted from zero, not from MinZ; for example,
        // MinZ 103.2, MaxZ 141.7 and interval 5 give k0 = 21 and k1 = 28, which are heights 105 to
        // 140.
        long k0 = (long)System.Math.Ceiling(tin.MinZ / interval);
        long k1 = (long)System.Math.Floor(tin.MaxZ / interval);

        // This caps the work at 5001 levels.
        if (k1 - k0 > 5000)
        {
            throw new ArgumentException("Khoảng cao đều quá nhỏ so với chênh cao bề mặt.");
        }

        // Chỉ số mức → các đoạn cắt, mỗi đoạn nối hai cạnh của một tam giác.
        var byLevel = new Dictionary<long, List<((int A, int B) P, (int A, int B) Q)>>();

        for (int t = 0; t < tin.TriangleCount; t++)
        {
            (int ia, int ib, int ic) = tin.Triangle(t);

            double tMin = System.Math.Min(tin.Z[ia], System.Math.Min(tin.Z[ib], tin.Z[ic]));
            double tMax = System.Math.Max(tin.Z[ia], System.Math.Max(tin.Z[ib], tin.Z[ic]));

            // The triangle's own level range is clipped to the surface range, so only levels it
            // can touch are tested.
            long lo = System.Math.Max(k0, (long)System.Math.Ceiling(tMin / interval));
            long hi = System.Math.Min(k1, (long)System.Math.Floor(tMax / interval));

            for (long k = lo; k <= hi; k++)
            {
                double level = k * interval;
                var hits = new List<(int A, int B)>(2);

                foreach ((int a, int b) in new[] { (ia, ib), (ib, ic), (ic, ia) })
                {
                    // A vertex is either above or below, so a triangle spanning the level always
                    // has exactly two crossing edges; a triangle that lies flat on the level has
                    // none and adds nothing.
                    if (Above(tin.Z[a], level) != Above(tin.Z[b], level))
                    {
                        // Ordering the pair makes both triangles that share an edge produce the
                        // same key, and Stitch joins segments through that key.
                        hits.Add(a < b ? (a, b) : (b, a));
                    }
                }

                // Chỉ nhận tam giác có đúng hai cạnh cắt mức.
                if (hits.Count == 2)
                {
                    if (!byLevel.TryGetValue(k, out var list))
                    {
                        byLevel[k] = list = new List<((int, int), (int, int))>();
                    }

                    list.Add((hits[0], hits[1]));
                }
            }
        }

        var result = new List<ContourLine>();

        foreach ((long k, var segs) in byLevel)
        {
            // Examples of major lines, with interval 5 and majorEvery 5, are levels 0, 25 and 50;
            // negative multiples also count, and majorEvery ≤ 0 gives no major lines.
            AddLines(result, tin, k * interval, segs, majorEvery > 0 && k % majorEvery == 0);
        }

        // The dictionary order is not defined, so lines are sorted by level; the stable sort keeps
        // the stitch order within each level.
        return result.OrderBy(c => c.Level).ToList();
    }

    /// <summary>Tạo đường đồng mức tại các mức cho trước; mọi đường đều là đường cái.</summary>
    public static List<ContourLine> BuildAt(TinModel tin, IReadOnlyList<double> levels)
    {
        // The limit applies to the raw list before filtering.
        if (levels.Count > 5000)
        {
            throw new ArgumentException("Quá nhiều mức đồng mức.");
        }

        if (tin.TriangleCount == 0)
        {
            return new List<ContourLine>();
        }

        // Only finite levels inside the surface's height range are kept, and they are sorted so
        // that LowerBound works and each index matches its slot in byLevel.
        var asc = levels.Where(z => !double.IsNaN(z) && !double.IsInfinity(z)
                                    && z >= tin.MinZ && z <= tin.MaxZ)
                        .Distinct().OrderBy(z => z).ToArray();

        if (asc.Length == 0)
        {
            return new List<ContourLine>();
        }

        // There is one slot per level, and a slot stays null when no triangle crosses that level.
        var byLevel = new List<((int, int), (int, int))>?[asc.Length];

        for (int t = 0; t < tin.TriangleCount; t++)
        {
            (int ia, int ib, int ic) = tin.Triangle(t);

            double tMin = System.Math.Min(tin.Z[ia], System.Math.Min(tin.Z[ib], tin.Z[ic]));
            double tMax = System.Math.Max(tin.Z[ia], System.Math.Max(tin.Z[ib], tin.Z[ic]));

            // For asc = {100, 105, 110}, tMin 102 and tMax 108, only index 1 (105) is visited.
            for (int i = LowerBound(asc, tMin); i < asc.Length && asc[i] <= tMax; i++)
            {
                double level = asc[i];
                var hits = new List<(int A, int B)>(2);

                foreach ((int a, int b) in new[] { (ia, ib), (ib, ic), (ic, ia) })
                {
                    if (Above(tin.Z[a], level) != Above(tin.Z[b], level))
                    {
                        hits.Add(a < b ? (a, b) : (b, a));
                    }
                }

                if (hits.Count == 2)
                {
                    (byLevel[i] ??= new List<((int, int), (int, int))>()).Add((hits[0], hits[1]));
                }
            }
        }

        var result = new List<ContourLine>();

        // Walking asc keeps the output in ascending level order.
        for (int i = 0; i < asc.Length; i++)
        {
            if (byLevel[i] is List<((int, int), (int, int))> segs)
            {
                AddLines(result, tin, asc[i], segs, major: true);
            }
        }

        return result;
    }

    // Chỉ số đầu tiên có sorted[i] ≥ z.
    private static int LowerBound(double[] sorted, double z)
    {
        // The search works on the half-open range [lo, hi) and returns sorted.Length when every
        // value is below z.
        int lo = 0;
        int hi = sorted.Length;

        while (lo < hi)
        {
            int mid = (lo + hi) >> 1;

            if (sorted[mid] < z)
            {
                lo = mid + 1;
            }
            else
            {
                hi = mid;
            }
        }

        return lo;
    }

    private static void AddLines(List<ContourLine> result, TinModel tin,
        double level, List<((int A, int B) P, (int A, int B) Q)> segs, bool major)
    {
        foreach (var line in Stitch(segs))
        {
            // When a walk returns to its starting edge, Stitch repeats that edge at the end, which
            // marks the line as a loop.
            bool closed = line.Count > 2 && line[0] == line[^1];

            var pts = DropDuplicates(line.Select(e => Cross(tin, e, level)));

            // Closure is stored as a flag, so the repeated end point is removed.
            if (closed && pts.Count > 1 && Near(pts[0], pts[^1]))
            {
                pts.RemoveAt(pts.Count - 1);
            }

            // A loop with fewer than three distinct points is dropped, and an open line needs at
            // least two.
            if (closed && pts.Count < 3)
            {
                continue;
            }

            if (pts.Count >= 2)
            {
                result.Add(new ContourLine(level, pts, closed, major));
            }
        }
    }

    // Bỏ các điểm liên tiếp trùng nhau.
    internal static List<(double X, double Y)> DropDuplicates(IEnumerable<(double, double)> pts)
    {
        var list = new List<(double, double)>();

        foreach (var p in pts)
        {
            // Only consecutive points are compared, so a point that comes back later in the line
            // is kept.
            if (list.Count == 0 || !Near(list[^1], p))
            {
                list.Add(p);
            }
        }

        return list;
    }

    /// <summary>
    /// Both axes must be within 1 mm, so the test uses a square box, not a circle.
    /// </summary>
    private static bool Near((double X, double Y) a, (double X, double Y) b)
        => System.Math.Abs(a.X - b.X) < DuplicateTolerance && System.Math.Abs(a.Y - b.Y) < DuplicateTolerance;

    // Đỉnh đúng bằng mức được tính là ở trên.
    private static bool Above(double z, double level) => z >= level;

    // Giao điểm của mức với cạnh: nội suy tuyến tính, rồi cộng độ dời gốc.
    private static (double X, double Y) Cross(TinModel tin, (int A, int B) e, double level)
    {
        double za = tin.Z[e.A];
        double zb = tin.Z[e.B];

        // For za = 110, zb = 100 and level 102, t = 0.8; a flat edge falls back to its midpoint.
        double t = System.Math.Abs(zb - za) < 1e-12 ? 0.5 : (level - za) / (zb - za);

        double cx = tin.X[e.A] + t * (tin.X[e.B] - tin.X[e.A]);
        double cy = tin.Y[e.A] + t * (tin.Y[e.B] - tin.Y[e.A]);

        // The offset is added only after interpolation, so the output is in absolute metres.
        return (cx + tin.OffsetX, cy + tin.OffsetY);
    }

    // Nối các đoạn có chung cạnh thành đường; mỗi đường là dãy cạnh mà nó cắt qua.
    internal static List<List<(int A, int B)>> Stitch(List<((int A, int B) P, (int A, int B) Q)> segs)
    {
        // Each edge maps to the segments that use it: two for an interior edge and one for an edge
        // on the surface boundary.
        var byEdge = new Dictionary<(int, int), List<int>>();

        for (int s = 0; s < segs.Count; s++)
        {
            Add(segs[s].Item1, s);
            Add(segs[s].Item2, s);
        }

        void Add((int A, int B) e, int s)
        {
            if (!byEdge.TryGetValue(e, out var list))
            {
                byEdge[e] = list = new List<int>();
            }

            list.Add(s);
        }

        var used = new bool[segs.Count];
        var lines = new List<List<(int, int)>>();

        // Bắt đầu trước từ các đoạn ở đầu mút, để đường hở được đi trọn từ một đầu.
        foreach (int i in Enumerable.Range(0, segs.Count).OrderBy(s => byEdge[segs[s].Item1].Count == 1 ||
                                                                       byEdge[segs[s].Item2].Count == 1 ? 0 : 1))
        {
            if (used[i])
            {
                continue;
            }

            used[i] = true;

            // Đặt cạnh đầu mút lên trước để đi về phía còn lại.
            (var first, var second) = segs[i];

            if (byEdge[second].Count == 1 && byEdge[first].Count > 1)
            {
                (first, second) = (second, first);
            }

            var line = new List<(int, int)> { first, second };
            (int A, int B) cur = second;

            while (true)
            {
                // The result is -1 when every segment on this edge is already used, which ends the
                // line.
                int next = byEdge[cur].FirstOrDefault(o => !used[o], -1);

                if (next < 0)
                {
                    break;
                }

                used[next] = true;

                (int a, int b) = segs[next].Item1;

                // The walk moves to the next segment's other edge, the one it did not arrive
                // through.
                cur = a == cur.A && b == cur.B ? segs[next].Item2 : segs[next].Item1;
                line.Add(cur);
            }

            lines.Add(line);
        }

        return lines;
    }
}
