/*
 * Computes the geometry of a drift's design axis and turns it into set-out data and face checks.
 * Chainages are rebuilt from the vertex positions on every call. PointAt, AzimuthAt, GradeAt and
 * FloorAt all use SegmentAt to find the leg that holds a chainage, so a chainage past either end
 * is extended along the first or last leg. Project finds the nearest leg to a point and returns
 * its chainage and signed offset. Setup and CheckFace both start from that projection; Setup then
 * places direction points and grade marks, and CheckFace compares a surveyed face with the design.
 */
using System;
using System.Collections.Generic;
using Polyfills;

namespace DraneVik.Plugin.Features.Survey.Logic;

/// <summary>
/// Định hướng đào lò/đường hầm — TCVN 10673:2015: chọn đỉnh trục thiết kế, bố trí hướng đào
/// (dây dọi / la-ze / toàn đạc), xác định độ dốc và cao độ nền lò, rồi kiểm tra từng gương lệch so với thiết kế.
/// </summary>
public static class TunnelDrive
{
    public const string T = "TCVN 10673:2015";

    /// <summary>Độ dốc (tang) ứng với góc nghiêng 10° và 8°.</summary>
    public static readonly double Grade10 = Math.Tan(Math.PI * 10.0 / 180.0), Grade8 = Math.Tan(Math.PI * 8.0 / 180.0);

    // ───────────────── Trục thiết kế ─────────────────

    /// <summary>Trục 2 đỉnh: gương khai đào hay cuối lò (h0 = null nếu chưa biết) → [start, end]. <paramref name="gradePermille"/> theo chiều đi.</summary>
    public static List<AxisVertex> FromStartEnd(NE start, double? h0, NE end, double? gradePermille)
    {
        double L = SurveyMath.Distance(start, end);
        // The end height is known only when both the start height and the grade are given; the
        // grade is in per mille, so h0 = 100, grade 5 ‰ and L = 200 m give h1 = 100 + 0.005 × 200
        // = 101.
        double? h1 = h0 is { } z && gradePermille is { } g ? z + g / 1000.0 * L : null;
        return new()
        {
            new AxisVertex { N = start.N, E = start.E, H = h0 },
            new AxisVertex { N = end.N, E = end.E, H = h1 },
        };
    }

    /// <summary>Trục theo chiều đào: từ gương <paramref name="start"/> theo <paramref name="azimuth"/> trên <paramref name="length"/> m.</summary>
    public static List<AxisVertex> FromAzimuth(NE start, double? h0, double azimuth, double length, double? gradePermille) =>
        FromStartEnd(start, h0, SurveyMath.Forward(start, azimuth, length), gradePermille);

    /// <summary>Lý trình (m) tại từng đỉnh.</summary>
    public static double[] Chainages(IReadOnlyList<AxisVertex> axis)
    {
        var s = new double[axis.Count];
        // The first entry stays 0 and each later entry adds one leg length, so legs of 30 m and 40
        // m give [0, 30, 70]; an axis with one vertex gives [0].
        for (int i = 1; i < axis.Count; i++) s[i] = s[i - 1] + SurveyMath.Distance(axis[i - 1].Pos, axis[i].Pos);
        return s;
    }

    /// <summary>
    /// The guard is needed because an empty axis gives an empty chainage array, which has no last
    /// element.
    /// </summary>
    public static double Length(IReadOnlyList<AxisVertex> axis) => axis.Count < 2 ? 0 : Chainages(axis)[^1];

    /// <summary>Đoạn chứa lý trình <paramref name="s"/>: đoạn đầu tiên có lý trình cuối không nhỏ hơn <paramref name="s"/>; vượt cuối trục thì lấy đoạn cuối.</summary>
    private static int SegmentAt(IReadOnlyList<AxisVertex> axis, double[] c, double s)
    {
        // The 1e-9 tolerance makes a chainage that falls exactly on a vertex belong to the earlier
        // leg. A negative chainage returns leg 0. With fewer than two vertices the result is -1,
        // and callers would then index outside the axis.
        for (int i = 0; i + 1 < axis.Count; i++) if (s <= c[i + 1] + 1e-9) return i;
        return axis.Count - 2;
    }

    /// <summary>Tọa độ tại lý trình <paramref name="s"/>.</summary>
    public static NE PointAt(IReadOnlyList<AxisVertex> axis, double s)
    {
        var c = Chainages(axis);
        int i = SegmentAt(axis, c, s);
        double a = SurveyMath.Azimuth(axis[i].Pos, axis[i + 1].Pos);
        // The point is reached by walking from the leg's start vertex along the leg azimuth for s
        // − c[i]. With c = [0, 30, 70] and s = 50, that is leg 1, 20 m past the second vertex.
        // Past the end of the axis the walk simply continues along the last leg.
        return SurveyMath.Forward(axis[i].Pos, a, s - c[i]);
    }

    /// <summary>Phương vị đào tại lý trình <paramref name="s"/>.</summary>
    public static double AzimuthAt(IReadOnlyList<AxisVertex> axis, double s)
    {
        var c = Chainages(axis);
        int i = SegmentAt(axis, c, s);
        return SurveyMath.Azimuth(axis[i].Pos, axis[i + 1].Pos);
    }

    /// <summary>Độ dốc theo thiết kế (tỷ số) trên đoạn chứa <paramref name="s"/>; null nếu các đỉnh thiếu cao độ.</summary>
    public static double? GradeAt(IReadOnlyList<AxisVertex> axis, double s)
    {
        var c = Chainages(axis);
        int i = SegmentAt(axis, c, s);
        double dl = c[i + 1] - c[i];
        // A leg of zero length, or a leg whose end vertices lack a height, gives null rather than
        // a division.
        return axis[i].H is { } h0 && axis[i + 1].H is { } h1 && dl > 1e-9 ? (h1 - h0) / dl : null;
    }

    /// <summary>Cao độ thiết kế của nền lò tại lý trình <paramref name="s"/>.</summary>
    public static double? FloorAt(IReadOnlyList<AxisVertex> axis, double s)
    {
        var c = Chainages(axis);
        int i = SegmentAt(axis, c, s);
        // The floor is interpolated linearly from the height at the leg's start: h0 = 100, grade
        // 0.005 and 20 m into the leg give 100.10.
        return axis[i].H is { } h0 && GradeAt(axis, s) is { } g ? h0 + g * (s - c[i]) : null;
    }

    /// <summary>Lý trình + lệch của điểm so với trục (dương = bên phải chiều trục).</summary>
    public static AxisProjection Project(IReadOnlyList<AxisVertex> axis, NE p)
    {
        if (axis.Count < 2) throw new ArgumentException("Trục thiết kế cần ít nhất 2 đỉnh.");
        var c = Chainages(axis);
        AxisProjection? best = null;
        double bestD = double.MaxValue;
        for (int i = 0; i + 1 < axis.Count; i++)
        {
            var a = axis[i].Pos; var b = axis[i + 1].Pos;
            NE d = b - a;
            double len2 = d.N * d.N + d.E * d.E;
            // Legs of zero length are skipped; if every leg is skipped, best stays null and the
            // exception below is thrown.
            if (len2 < 1e-12) continue;
            // f0 is the position of the perpendicular foot along the leg, where 0 is vertex a and
            // 1 is vertex b.
            double f0 = ((p.N - a.N) * d.N + (p.E - a.E) * d.E) / len2;
            // Chỉ đoạn đầu và đoạn cuối được kéo dài ra ngoài trục; các phía còn lại bị chặn trong [0; 1].
            double fClamped = Polyfill.Clamp(f0,
                i == 0 ? double.NegativeInfinity : 0,
                i + 2 == axis.Count ? double.PositiveInfinity : 1);
            NE foot = a + d * fClamped;
            double dist = SurveyMath.Distance(foot, p);
            // Because a new leg must be strictly closer, an equal distance keeps the earlier leg.
            if (dist < bestD - 1e-12)
            {
                bestD = dist;
                double len = Math.Sqrt(len2);
                // The cross product divided by the leg length gives the signed perpendicular
                // distance. For a leg heading north with p lying east of it, the offset is
                // positive, which means right of the axis direction.
                double off = (d.N * (p.E - a.E) - d.E * (p.N - a.N)) / len;
                // The chainage uses the clamped fraction, so a point beyond the extended first or
                // last leg gets a negative chainage or one greater than the axis length. Inside is
                // false only when the unclamped fraction of an end leg falls beyond that end of the axis.
                best = new AxisProjection(c[i] + fClamped * len, off, i, foot, SurveyMath.Azimuth(a, b), !(i == 0 && f0 < -1e-9 || i + 2 == axis.Count && f0 > 1 + 1e-9));
            }
        }
        return best ?? throw new ArgumentException("Trục thiết kế suy biến (các đỉnh trùng nhau).");
    }

    // ───────────────── Hướng đào ─────────────────

    /// <summary>
    /// Xác lập hướng đào từ trạm A ngắm điểm B: trạm lệch trục thì đặt điểm L trên trục
    /// (ghi nhận trong <see cref="DirectionResult.L"/>).
    /// </summary>
    public static DirectionResult Setup(IReadOnlyList<AxisVertex> axis, NE a, NE b, DirectionOptions o)
    {
        if (axis.Count < 2) throw new ArgumentException("Chưa có trục thiết kế (ít nhất 2 đỉnh).");
        if (SurveyMath.Distance(a, b) < 0.01) throw new ArgumentException("Trạm máy A trùng điểm định hướng B.");
        var pj = Project(axis, a);
        // A station within 5 mm of the axis is treated as lying on it, and L is then A itself.
        bool onAxis = Math.Abs(pj.Offset) < 0.005;
        NE L = onAxis ? a : pj.Foot;
        double s = pj.S;
        // Adding 1e-6 moves a station that sits on a vertex onto the outgoing leg, because
        // SegmentAt would otherwise pick the incoming one.
        double alpha0 = AzimuthAt(axis, s + 1e-6);
        double ab = SurveyMath.Azimuth(a, b);
        double ba = Angle.Norm360(ab + 180);
        double? alphaAL = onAxis ? null : SurveyMath.Azimuth(a, L);
        double? betaA = alphaAL is { } aa ? Angle.Norm360(aa - ab) : null;
        // At L the backsight is B when A lies on the axis. Otherwise it is A, taken as the reverse
        // of azimuth A→L; βL is the angle turned from that backsight to the design azimuth.
        double backAtL = onAxis ? ab : Angle.Norm360(alphaAL!.Value + 180);
        double betaL = Angle.Norm360(alpha0 - backAtL);
        double? grade = GradeAt(axis, s + 1e-6);
        double length = Length(axis);
        double? face = o.FaceChainage;

        // Laser cycles switch to the steep range only when the grade exceeds Grade10, while the
        // other methods switch at or above it. Remaining uses the face chainage when one is given,
        // and the station chainage otherwise.
        var r = new DirectionResult
        {
            Method = o.Method, A = a, B = b, L = L, ChainageL = s, OffsetA = pj.Offset,
            AlphaAB = ab, AlphaBA = ba, AlphaAL = alphaAL, BetaA = betaA,
            DistAL = SurveyMath.Distance(a, L), Alpha0 = alpha0, BetaL = betaL,
            BacksightAtL = onAxis ? "B" : "A",
            Grade = grade,
            LaserVertical = o.Method == DirectionMethod.Laser && grade is { } g ? Angle.ToDeg(Math.Atan(g)) : null,
            FloorAtL = FloorAt(axis, s),
            GradeMethod = grade is { } g2 && Math.Abs(g2) > Grade8
                ? "kinh vĩ / toàn đạc điện tử (lò dốc > 8°)"
                : "thủy chuẩn hình học (lò dốc < 8°)",
            NextCycle = o.Method == DirectionMethod.Laser
                ? (grade is { } g3 && Math.Abs(g3) > Grade10 ? (50.0, 100.0) : (100.0, 200.0))
                : (grade is { } g4 && Math.Abs(g4) >= Grade10 ? (20.0, 25.0) : (30.0, 50.0)),
            Remaining = length - (face ?? s),
        };

        if (!pj.Inside)
            r.Warnings.Add($"Trạm A chiếu ra ngoài trục thiết kế (lý trình {s:0.00} m, trục dài {length:0.00} m) — kiểm lại trục hoặc trạm.");
        if (!onAxis)
            r.Warnings.Add($"Trạm A lệch trục {Math.Abs(pj.Offset):0.000} m về bên {(pj.Offset > 0 ? "phải" : "trái")}: đặt điểm L trên trục bằng góc β_A và cạnh S_AL rồi chuyển máy sang L.");

        // Điểm hướng. Với dây dọi, quả cuối được lùi lại để cách gương đủ khoảng quy định.
        double pointY = o.Rock ? 6 : 3; // khoảng cách tối thiểu đến gương (đá 6 m, than 3 m)
        int n = Math.Max(1, o.Count);
        double spacing = Math.Max(0.5, o.Spacing);
        double placeUpTo = s + n * spacing;
        // With plumb lines and a known face, the last point is pulled back to stay pointY short of
        // the face. For example, s = 10, n = 3, spacing = 4, face = 25 and rock give 22 capped to
        // 19, so the points fall at 11, 15 and 19.
        if (o.Method == DirectionMethod.Plumb && o.FaceChainage is { } face2 && placeUpTo > face2 - pointY)
            placeUpTo = face2 - pointY;
        for (int i = 1; i <= n; i++)
        {
            // Plumb points are laid out backwards from placeUpTo; all other methods step forwards
            // from L.
            double ck = o.Method == DirectionMethod.Plumb ? placeUpTo - (n - i) * spacing : s + i * spacing;
            var pt = PointAt(axis, ck);
            // The laser height is the floor plus LaserAboveFloor; it is null for other methods or
            // when the axis has no heights.
            r.Points.Add(new AxisMark($"K{i}", ck, pt, FloorAt(axis, ck), ck - s, o.Method == DirectionMethod.Laser && FloorAt(axis, ck) is { } f ? f + o.LaserAboveFloor : null));
        }
        // If the pull-back pushed the first point behind L, not all the plumb lines fit between L
        // and the face.
        if (o.Method == DirectionMethod.Plumb && r.Points[0].S < s - 1e-6)
            r.Warnings.Add($"Không đủ chỗ treo {n} quả dọi cách {spacing:0.#} m giữa L và gương (quả cuối phải cách gương ≥ {pointY:0} m) — giảm số quả / khoảng cách hoặc chọn trạm lùi xa hơn.");
        // When L and the last point project onto different legs, the points span a vertex where
        // the axis changes direction.
        bool crossesKink = Project(axis, L).Segment != Project(axis, r.Points[^1].Pos).Segment;
        if (crossesKink)
            r.Warnings.Add("Các điểm hướng vượt qua đỉnh gãy của trục — lò cong: cho hướng theo từng dây cung (7.2.9).");

        // At least two pairs of grade marks are always placed. Nullable addition leaves the mark
        // height null when the floor is unknown.
        for (int i = 1; i <= Math.Max(2, o.GradePairs); i++)
        {
            double ck = s + i * Math.Max(0.5, o.GradeStep);
            double? f = FloorAt(axis, ck);
            r.GradeMarks.Add(new AxisMark($"M{i}", ck, PointAt(axis, ck), f, ck - s, f + o.MarkAboveFloor));
        }

        // For methods other than plumb the result is null, meaning the check does not apply; the
        // spacing shown is the value after clamping.
        r.Checks.Add(new("Khoảng cách các quả dọi", $"{spacing:0.##} m", "3 – 5 m",
            o.Method == DirectionMethod.Plumb ? spacing >= 3 - 1e-9 && spacing <= 5 + 1e-9 : null, "TCVN 10673:2015 7.2.5"));
        if (o.Method == DirectionMethod.Plumb)
            r.Checks.Add(new("Số quả dọi cố định", n.ToString(), "≥ 3", n >= 3, "TCVN 10673:2015 7.2.5"));
        if (o.FaceChainage is { } fc)
        {
            if (o.Method == DirectionMethod.Plumb)
                r.Checks.Add(new("Quả dọi cuối cách gương", $"{fc - r.Points[^1].S:0.00} m", $"≥ {pointY:0} m ({(o.Rock ? "đá" : "than")})",
                    fc - r.Points[^1].S >= pointY - 1e-6, "TCVN 10673:2015 7.2.5"));
            else
            {
                double rem = fc - s;
                // The allowed laser-to-face distance is 100 m on grades steeper than Grade10 and
                // 200 m otherwise.
                double maxL = grade is { } g5 && Math.Abs(g5) > Grade10 ? 100 : 200;
                r.Checks.Add(new("Khoảng cách máy la-ze → gương", $"{rem:0.0} m", $"≤ {maxL:0} m ({(maxL == 100 ? "lò nghiêng > 10°: 50 – 100 m" : "lò bằng: 100 – 200 m")})", rem <= maxL, "TCVN 10673:2015 7.2.10"));
            }
        }
        r.Checks.Add(new("Mốc độ dốc trên hông lò", $"{r.GradeMarks.Count} cặp, cách {o.GradeStep:0.##} m", "≥ 2 cặp, cách 2 – 5 m",
            r.GradeMarks.Count >= 2 && o.GradeStep >= 2 - 1e-9 && o.GradeStep <= 5 + 1e-9, "TCVN 10673:2015 7.3.2"));
        if (grade is null) r.Warnings.Add("Trục thiết kế chưa có cao độ — chưa tính được độ dốc, cao độ nền, góc đứng la-ze.");
        return r;
    }

    // ───────────────── Kiểm tra từng gương ─────────────────

    /// <summary>Kiểm tra gương khai đào: thiết kế so với thực tế theo TCVN 10673:2015 7.5.1.</summary>
    /// <param name="width">Chiều rộng lò (kiểm chồng cạnh mép).</param>
    /// <param name="track">Lò đặt đường goòng/băng tải → kiểm thêm 7.3.3 (lệch tim ≤ 5 cm, độ dốc ±2 ‰ / sân giếng ±1 ‰).</param>
    public static FaceDeviation CheckFace(IReadOnlyList<AxisVertex> axis, DateTime date, NE face, double? h, NE? prev, double? prevH,
        double width, bool track, bool shaftYard)
    {
        var pj = Project(axis, face);
        double? designH = FloorAt(axis, pj.S);
        // Headroom is the measured height minus the design floor at the face's projected chainage.
        double? headroom = designH is { } d && h is { } v ? v - d : null;
        double? grade = GradeAt(axis, pj.S);
        double? actual = null;
        if (prev is { } p && prevH is { } ph && h is { } v1)
        {
            double dL = pj.S - Project(axis, p).S;
            // A grade is measured only when the two faces are more than 0.5 m apart along the
            // axis. A previous face at chainage 40 m and height 100.00 with this face at 50 m and
            // 100.03 gives 0.003, or 3 ‰.
            if (Math.Abs(dL) > 0.5) actual = (v1 - ph) / dL;
        }
        var checks = new List<DirectionCheck>
        {
            new("Lệch ngang so với trục thiết kế (mặt bằng)", $"{Math.Abs(pj.Offset):0.000} m {(pj.Offset >= 0 ? "phải" : "trái")}",
                $"< {width / 2:0.00} m (nửa thân lò)", Math.Abs(pj.Offset) < width / 2, "TCVN 10673:2015 7.5.1"),
        };
        if (actual is { } a && grade is { } g)
            checks.Add(new("Độ dốc thực tế so với thiết kế", $"{a * 1000:0.0} ‰ / {g * 1000:0.0} ‰ (lệch {(a - g) * 1000:+0.0;-0.0} ‰)", "< 2 ‰ (0,2 %)",
                Math.Abs(a - g) < 0.002, "TCVN 10673:2015 7.5.1"));
        if (track)
        {
            checks.Add(new("Trục lò đặt đường goòng / băng tải", $"{Math.Abs(pj.Offset) * 100:0.0} cm", "≤ ±5 cm", Math.Abs(pj.Offset) <= 0.05, "TCVN 10673:2015 7.3.3"));
            if (actual is { } a2 && grade is { } g2)
            {
                // The track grade tolerance is 1 ‰ in a shaft yard and 2 ‰ elsewhere.
                double tol = shaftYard ? 0.001 : 0.002;
                checks.Add(new("Độ dốc đặt đường goòng", $"lệch {(a2 - g2) * 1000:+0.0;-0.0} ‰", $"≤ ±{tol * 1000:0} ‰{(shaftYard ? " (sân giếng)" : "")}", Math.Abs(a2 - g2) <= tol, "TCVN 10673:2015 7.3.3"));
            }
        }
        return new FaceDeviation(date, pj.S, pj.Offset, h, FloorAt(axis, pj.S), headroom, actual, grade, checks);
    }

    /// <summary>Kiểm tra hàng loạt theo thời gian (sắp theo ngày trước khi gọi).</summary>
    public static List<FaceDeviation> CheckFaces(Drift d)
    {
        var list = new List<FaceDeviation>();
        // An axis with fewer than two vertices returns an empty list instead of letting Project
        // throw.
        if (d.DesignAxis.Count < 2) return list;
        NE p = d.Start; double? ph = d.StartH;
        // Each face's grade is measured from the previous face, or from the drift start for the
        // first one. Faces must therefore arrive in date order.
        foreach (var f in d.Faces) { list.Add(CheckFace(d.DesignAxis, f.Date, f.Pos, f.H, p, ph, d.Width, d.Track, d.ShaftYard)); p = f.Pos; ph = f.H; }
        return list;
    }

    /// <summary>7.2.4: chênh góc cũ – mới của mốc cho hướng không quá 60" (1').</summary>
    public static DirectionCheck CheckMarkStability(double oldAngle, double newAngle)
    {
        // Norm180 wraps the difference, so readings of 359.99° and 0.01° differ by 0.02°.
        // Multiplying by 3600 converts degrees to seconds of arc.
        double arc = Math.Abs(Angle.Norm180(newAngle - oldAngle)) * 3600;
        return new DirectionCheck("Mốc cho hướng: chênh góc cũ – mới", $"{arc:0.0}\"", "≤ 60\" (1')", arc <= 60, "TCVN 10673:2015 7.2.4");
    }
}
