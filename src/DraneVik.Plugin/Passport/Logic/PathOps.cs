/*
 * Geometry on chains of straight and arc segments: length, point at a station, parallel offset,
 * crossings with a horizontal line, trimming, enclosed area and bounding box. Segments are used
 * only through their endpoints, arc centre, radius, start angle and sweep. Area and Offset treat
 * consecutive segments as joined end to start. TrimStartAtHorizontal builds on CrossHorizontal and
 * Sub, and Offset builds on LineLine.
 */
namespace DraneVik.Plugin.Features.Passport.Logic;

using Polyfills;

/// <summary>Thuật toán trên chuỗi đoạn (thẳng/cung): chiều dài, điểm theo STA, offset, giao,
/// diện tích và khung bao.</summary>
public static class PathOps
{
    /// <summary>Chiều dài của CẢ chuỗi.</summary>
    public static double Length(IReadOnlyList<PathSeg> path) => path.Sum(s => s.Length);

    /// <summary>Điểm, tiếp tuyến và chỉ số thanh STA s dọc chuỗi. s tính từ đầu thanh 1.</summary>
    public static (V2 P, V2 T, int SegIdx) At(IReadOnlyList<PathSeg> path, double s)
    {
        // Walks the cumulative length until s falls inside segment i; the last segment takes any s
        // past the end. Example: lengths 3 and 5 with s = 4: segment 0 fails because 4 > 3, acc
        // becomes 3, and segment 1 gives t = (4 − 3)/5 = 0.2.
        double acc = 0;
        for (int i = 0; i < path.Count; i++)
        {
            var l = path[i].Length;
            if (s <= acc + l || i == path.Count - 1)
            {
                // A zero-length segment reports its start instead of dividing by zero, and the
                // clamp pins an out-of-range s to the chain's ends.
                var t = l < 1e-9 ? 0 : ((s - acc) / l).Clamp(0, 1);
                return (path[i].PointAt(t), path[i].TangentAt(t), i);
            }
            acc += l;
        }
        return (path[0].A, path[0].TangentAt(0), 0);
    }

    /// <summary>Offset cả chuỗi một khoảng d rồi nối tại giao hai đoạn thẳng liền nhau. null nếu
    /// có đoạn không offset được.</summary>
    public static List<PathSeg>? Offset(IReadOnlyList<PathSeg> path, double d)
    {
        var raw = new List<PathSeg>();
        // If any one segment cannot be offset, the whole result is null rather than a partial
        // chain.
        foreach (var s in path) { if (s.Offset(d) is not PathSeg o) return null; raw.Add(o); }
        var r = new List<PathSeg>();
        for (int i = 0; i < raw.Count; i++)
        {
            var s = raw[i];
            if (r.Count > 0)
            {
                var p = r[^1];
                if ((p.B - s.A).Len > 1e-6)                 // hở ra mới cần nối
                {
                    // Only two straight pieces are met at their intersection. An arc on either
                    // side, or parallel lines, gets a straight connector from the previous end to
                    // the current start.
                    if (!p.IsArc && !s.IsArc && LineLine(p.A, p.B, s.A, s.B) is V2 x)
                    {   // hai đoạn thẳng: kéo đến giao nhau
                        // The previous segment is already in r, so its moved end is written back;
                        // s takes the same point before it is appended below.
                        p = p with { B = x }; s = s with { A = x }; r[^1] = p;
                    }
                    else r.Add(new PathSeg(p.B, s.A));       // còn lại: nối bằng đoạn thẳng
                }
            }
            r.Add(s);
        }
        return r;
    }

    /// <summary>Giao hai thẳng vô hạn — null nếu song song.</summary>
    public static V2? LineLine(V2 a1, V2 a2, V2 b1, V2 b2)
    {
        var d1 = a2 - a1;
        var d2 = b2 - b1;
        var den = d1.Cross(d2);
        if (Math.Abs(den) < 1e-12) return null;
        // Example: a runs (0,0)→(1,0) and b runs (2,−1)→(2,1). Then den = 2 and te = 4/2 = 2,
        // giving (2,0), which lies beyond segment a.
        var te = (b1 - a1).Cross(d2) / den;
        return a1 + d1 * te;
    }

    /// <summary>Giao đoạn s với đường nằm ngang y=y0 — có thể hai điểm (cong), tính theo góc quét
    /// để đoạn vòng ngược xét đúng phía. Trả theo thứ tự đi dọc thanh.</summary>
    public static IEnumerable<(V2 P, double T)> CrossHorizontal(PathSeg s, double y0)
    {
        if (!s.IsArc)
        {
            var dy = s.B.Y - s.A.Y;
            // A horizontal straight segment yields no crossing, even when it lies on y0.
            if (Math.Abs(dy) < 1e-12) yield break;
            var t = (y0 - s.A.Y) / dy;
            if (t >= -1e-9 && t <= 1 + 1e-9) yield return (s.A + (s.B - s.A) * t, t.Clamp(0, 1));
            yield break;
        }
        var o = s.Center;
        var r = s.Radius;
        var dy2 = y0 - o.Y;
        if (Math.Abs(dy2) > r) yield break;
        var dx = Math.Sqrt(r * r - dy2 * dy2);
        var pts = new List<(V2 P, double T)>();
        foreach (var x in new[] { o.X - dx, o.X + dx })
        {
            var p = new V2(x, y0);
            // The angle is measured from the arc start and wrapped in the sweep's direction, so t
            // = a / sweep is the fraction of the arc reached. Example: with sweep π/2, a point at
            // start + π/4 gives t = 0.5, while a point at start + π gives t = 2 and is rejected.
            var a = (p - o).Angle - s.StartAngle;
            var sw = s.Sweep;
            if (sw > 0)
            { // quét dương — đưa góc về [0, 2π]
                while (a < 0) a += 2 * Math.PI;
                while (a > 2 * Math.PI) a -= 2 * Math.PI;
            }
            else while (a > 0) a -= 2 * Math.PI;
            while (a < -2 * Math.PI) a += 2 * Math.PI;
            var t = a / sw;
            if (t >= -1e-9 && t <= 1 + 1e-9) pts.Add((p, t.Clamp(0, 1)));
        }
        // Sắp theo thứ tự đi dọc thanh.
        foreach (var x in pts.OrderBy(h => h.T)) yield return x;
    }

    /// <summary>Cắt đầu chuỗi tại giao đầu tiên với đường ngang y0; giao đúng điểm nối thì cắt ở
    /// đoạn sau. null nếu chuỗi không cắt đường ngang.</summary>
    public static List<PathSeg>? TrimStartAtHorizontal(IReadOnlyList<PathSeg> path, double y0)
    {
        for (int i = 0; i < path.Count; i++)
        {
            foreach (var (_, t) in CrossHorizontal(path[i], y0))
            {
                // A crossing at the very end of a non-last segment is left to the next segment,
                // where it appears at t ≈ 0, so no zero-length piece is produced.
                if (t >= 1 - 1e-9 && i < path.Count - 1) continue;   // giao đúng điểm nối: chận ở đoạn sau
                var r = new List<PathSeg> { Sub(path[i], t, 1) };
                for (int j = i + 1; j < path.Count; j++) r.Add(path[j]);
                return r;
            }
        }
        return null;
    }

    /// <summary>Đoạn s từ tham số t0 đến t1 — cong thì tu lại độ cong cho khớp đoạn ngắn hơn.</summary>
    public static PathSeg Sub(PathSeg s, double t0, double t1)
    {
        var a = s.PointAt(t0);
        var b = s.PointAt(t1);
        if (!s.IsArc) return new PathSeg(a, b);
        var sw = s.Sweep * (t1 - t0);
        // The sweep is scaled by the parameter span and passed as tan(sweep/4). Example: sweep π
        // cut from t = 0 to 0.5 gives tan(π/8).
        return new PathSeg(a, b, Math.Tan(sw / 4));
    }

    /// <summary>Diện tích vùng chuỗi bao — cộng thêm phần viên phân cho đoạn cong.</summary>
    public static double Area(IReadOnlyList<PathSeg> path)
    {
        double a = 0;
        foreach (var s in path)
        {
            a += 0.5 * s.A.Cross(s.B);
            if (s.IsArc)
            { // diện tích hình quạt trừ diện tích tam giác cạnh gốc — dương với cung thuận
                var th = s.Sweep;
                var r = s.Radius;
                // Adds the circular segment between chord and arc, ½r²(θ − sin θ). It carries the
                // sweep's sign, like the shoelace term above. Example: r = 1 and θ = π add π/2.
                a += 0.5 * r * r * (th - Math.Sin(th));
            }
        }
        // Khép vùng: dây từ điểm cuối về điểm đầu chuỗi.
        if (path.Count > 0) a += 0.5 * path[^1].B.Cross(path[0].A);
        // The absolute value makes the direction of travel irrelevant.
        return Math.Abs(a);
    }

    /// <summary>Kích thước bounding của cụm đoạn, tính theo đỉnh và các điểm trên cung.</summary>
    public static (V2 Min, V2 Max) Bounds(IEnumerable<PathSeg> segs)
    {
        double x0 = double.MaxValue;
        double y0 = double.MaxValue;
        double x1 = double.MinValue;
        double y1 = double.MinValue;
        void Add(V2 p)
        {
            x0 = Math.Min(x0, p.X);
            y0 = Math.Min(y0, p.Y);
            x1 = Math.Max(x1, p.X);
            y1 = Math.Max(y1, p.Y);
        }
        foreach (var s in segs)
        {
            Add(s.A);
            Add(s.B);
            if (s.IsArc)
                for (int k = 1; k < 16; k++) Add(s.PointAt((double)k / 16));
        }
        return (new V2(x0, y0), new V2(x1, y1));
    }
}
