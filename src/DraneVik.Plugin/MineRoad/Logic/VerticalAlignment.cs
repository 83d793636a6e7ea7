/*
 * Models a road's vertical profile from PVI points. The constructor sorts the points and drops
 * duplicates, computes each segment's grade, and builds a parabolic curve at each interior PVI
 * with a positive radius, recording overlaps in Issues. Tangent, Elevation and Grade read these
 * lists for any station. The static helpers turn 3D points into stations, thin them into PVIs, or
 * give a two-point default.
 */
namespace DraneVik.Plugin.Features.MineRoad.Logic;

/// <summary>Cong đứng parabol tại đỉnh đường đỏ.</summary>
public sealed record VerticalCurve(int Index, double Station, double Elevation,
    double Radius, double GradeIn, double GradeOut, double T, double P)
{
    /// <summary>
    /// Grades 0.02 in and −0.01 out give Delta = −3.
    /// </summary>
    public double Delta => (GradeOut - GradeIn) * 100.0;     // ±%
    public bool Crest => GradeOut < GradeIn;
    public double Start => Station - T;
    public double End => Station + T;
}

/// <summary>
/// Đường đỏ đa đỉnh: dốc từng đoạn + cong đứng parabol tại đỉnh có R &gt; 0
/// (T = R·|Δi|/2, P = T²/2R).
/// </summary>
public sealed class VerticalAlignment
{
    /// <summary>
    /// Serves as both the zero-elevation test in FromPoints and the smallest grade change that gets
    /// a curve.
    /// </summary>
    public const double NoZ = 1e-9;

    public IReadOnlyList<RoadPvi> Pvis { get; }
    public IReadOnlyList<double> Grades { get; }
    public IReadOnlyList<VerticalCurve> Curves { get; }
    public List<string> Issues { get; } = new();

    public VerticalAlignment(IEnumerable<RoadPvi> pvis)
    {
        var p = pvis.OrderBy(x => x.Station).ToList();
        // Iterates backwards so removals leave earlier indices valid; of two coincident PVIs, the
        // earlier one in order is kept.
        for (int i = p.Count - 1; i >= 1; i--)
            if (p[i].Station - p[i - 1].Station < 1e-6) p.RemoveAt(i); // bỏ đỉnh trùng lý trình
        if (p.Count < 2) throw new ArgumentException("Đường đỏ cần ít nhất 2 đỉnh khác lý trình.");
        Pvis = p;

        var g = new List<double>();
        // Grades[k] is the segment from Pvis[k] to Pvis[k+1], so there is one fewer grade than
        // PVIs.
        for (int k = 0; k + 1 < p.Count; k++)
            g.Add((p[k + 1].Elevation - p[k].Elevation) / (p[k + 1].Station - p[k].Station));
        Grades = g;

        // Cong đứng tại từng đỉnh trong (idx 1..n-2)
        var curves = new List<VerticalCurve>();
        for (int i = 1; i + 1 < p.Count; i++)
        {
            double r = p[i].Radius;
            if (r <= 0) continue;
            double alg = Math.Abs(g[i] - g[i - 1]);
            if (alg < NoZ) continue;
            // For R = 2000 and grades 0.03 and −0.01, alg = 0.04, T = 40 and P = 0.4.
            double t = r * alg / 2.0;
            curves.Add(new VerticalCurve(i, p[i].Station, p[i].Elevation,
                r, g[i - 1], g[i], t, t * t / (2 * r)));
        }
        // Kiểm tra: cong kề nhau và tiếp tuyến dài ≥ cong
        for (int k = 0; k < curves.Count; k++)
        {
            var c = curves[k];
            // The curve may run back to the previous PVI, or only to the end of the previous curve
            // when that curve sits on the adjacent PVI.
            double min = k > 0 && curves[k - 1].Index == c.Index - 1 ? curves[k - 1].End : p[c.Index - 1].Station;
            double max = k + 1 < curves.Count && curves[k + 1].Index == c.Index + 1 ? curves[k + 1].Start : p[c.Index + 1].Station;
            if (c.Start < min - 1e-6 || c.End > max + 1e-6)
                Issues.Add($"Đỉnh đường đỏ {Stationing.Format(c.Station)}: cong đứng R = {c.Radius:0} m dài {2 * c.T:0.0} m chồng lên cong kề bên / vượt đoạn dốc — giảm R hoặc dời đỉnh.");
        }
        Curves = curves;
    }

    /// <summary>Cao độ tiếp tuyến (bỏ cong đứng).</summary>
    public double Tangent(double s)
    {
        int i = 0;
        while (i + 2 < Pvis.Count && s > Pvis[i + 1].Station) i++;
        return Pvis[i].Elevation + Grades[i] * (s - Pvis[i].Station);
    }

    /// <summary>Cao độ tại lý trình s — có bóp cong đứng parabol.</summary>
    public double Elevation(double s)
    {
        double z0 = Tangent(s);
        VerticalCurve? cv = null;
        foreach (var c in Curves)
            if (s > c.Start && s < c.End && (cv == null || Math.Abs(s - c.Station) < Math.Abs(s - cv.Station))) cv = c;
        if (cv == null) return z0;
        double x = s - cv.Start;
        // At x = 0 this gives the tangent elevation at Start. At x = T its offset from the PVI is
        // (gOut − gIn)·T/4, which equals ±P.
        return cv.Elevation - cv.GradeIn * cv.T + cv.GradeIn * x + (cv.GradeOut - cv.GradeIn) / (4 * cv.T) * x * x;
    }

    /// <summary>Độ dốc dọc tại lý trình s (tỷ lệ, dương lên).</summary>
    public double Grade(double s)
    {
        foreach (var c in Curves)
            if (s > c.Start && s < c.End)
                return c.GradeIn + (c.GradeOut - c.GradeIn) * (s - c.Start) / (2 * c.T);
        int i = 0;
        while (i + 2 < Pvis.Count && s > Pvis[i + 1].Station) i++;
        return Grades[i];
    }

    /// <summary>Mặc định: 2 đỉnh đầu–cuối cao độ thiết kế.</summary>
    public static List<RoadPvi> Default(double s0, double s1, double z0, double z1) => new()
    {
        new RoadPvi { Station = s0, Elevation = Math.Round(z0, 2) },
        new RoadPvi { Station = s1, Elevation = Math.Round(z1, 2) },
    };

    /// <summary>
    /// Đỉnh đường đỏ tự động từ (lý trình, cao độ). Bỏ điểm cao độ 0 hoặc NaN, gộp điểm
    /// trùng lý trình (≤1 mm), bỏ đỉnh có độ dốc đổi &lt; <paramref name="minGradeChange"/>.
    /// </summary>
    public static List<RoadPvi> FromPoints(IReadOnlyList<(double Station, double Z)> pts,
        double minGradeChange = 0.001)
    {
        // A Z within NoZ of zero counts as no reading, and such points are dropped together with
        // NaN points.
        var q = pts.Where(q => Math.Abs(q.Z) > NoZ && !double.IsNaN(q.Station) && !double.IsNaN(q.Z))
                   .OrderBy(q => q.Station).ToList();
        var dedup = new List<(double, double)>();
        foreach (var d in q)
            if (dedup.Count == 0 || d.Item1 - dedup[^1].Item1 > 1e-3) dedup.Add(d);
        if (dedup.Count < 2) return new();

        var kept = new List<(double, double)> { dedup[0] };
        for (int i = 1; i + 1 < dedup.Count; i++)
        {
            var a = kept[^1];
            // gIn is measured from the last kept point, so a slow drift in grade builds up until
            // it reaches minGradeChange.
            double gIn = (dedup[i].Item2 - a.Item2) / (dedup[i].Item1 - a.Item1);
            double gOut = (dedup[i + 1].Item2 - dedup[i].Item2) / (dedup[i + 1].Item1 - dedup[i].Item1);
            if (Math.Abs(gOut - gIn) >= minGradeChange) kept.Add(dedup[i]);
        }
        kept.Add(dedup[^1]);
        // Results are rounded to 3 decimals; both end points are always kept.
        return kept.Select(q => new RoadPvi { Station = Math.Round(q.Item1, 3), Elevation = Math.Round(q.Item2, 3) }).ToList();
    }

    /// <summary>(X,Y,Z) các điểm → (lý trình tích lũy theo mặt bằng, Z), bắt đầu từ <paramref name="startStation"/>.</summary>
    public static List<(double Station, double Z)> Stations(
        IReadOnlyList<(double X, double Y, double Z)> pts, double startStation)
    {
        var r = new List<(double, double)>(pts.Count);
        double s = startStation;
        for (int i = 0; i < pts.Count; i++)
        {
            // Only the plan distance is added; Z does not lengthen the station.
            if (i > 0) s += Math.Sqrt((pts[i].X - pts[i - 1].X) * (pts[i].X - pts[i - 1].X)
                                + (pts[i].Y - pts[i - 1].Y) * (pts[i].Y - pts[i - 1].Y));
            r.Add((s, pts[i].Z));
        }
        return r;
    }
}
