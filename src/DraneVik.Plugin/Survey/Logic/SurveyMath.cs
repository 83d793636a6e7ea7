/*
 * Plane surveying on north/east coordinates, independent of AutoCAD. Azimuth and Distance are the
 * base: Inverse reports them, Forward reverses them, and both intersections solve a triangle and
 * then call Forward from A. Resection turns three known points and three measured directions into
 * a station by a weighted mean, with InteriorAngle, Cot and Circumcircle as helpers. Bad geometry
 * raises ArgumentException instead of returning NaN.
 */

namespace DraneVik.Plugin.Features.Survey.Logic;

/// <summary>Toán trắc địa thuần — không phụ thuộc AutoCAD. Tất cả góc/phương vị theo độ (chiều kim đồng hồ từ Bắc).</summary>
public static class SurveyMath
{
    /// <summary>Phương vị (độ, [0,360)) từ a đến b.</summary>
    public static double Azimuth(NE a, NE b) => Angle.Norm360(Angle.ToDeg(Math.Atan2(b.E - a.E, b.N - a.N)));

    /// <summary>Khoảng cách ngang a→b.</summary>
    public static double Distance(NE a, NE b) => (b - a).Length;

    /// <summary>Nghịch đảo: phương vị, khoảng ngang, chênh cao, độ dốc, khoảng nghiêng (nếu cho cao độ).</summary>
    public static InverseResult Inverse(NE a, NE b, double? ha = null, double? hb = null)
    {
        // Height values stay null unless both heights are given, and grade is also null for
        // coincident points. Example: d = 3, ha = 10, hb = 14 gives dh = 4, grade 1.333 and slope
        // distance 5.
        var d = Distance(a, b);
        double? dh = ha is { } x && hb is { } y ? y - x : null;
        double? grad = dh is { } h && d > 0 ? h / d : null;
        double? dist3 = dh is { } q ? Math.Sqrt(d * d + q * q) : null;
        return new InverseResult(Azimuth(a, b), d, dh, grad, dist3);
    }

    /// <summary>Bài toán thuận: điểm theo phương vị và khoảng cách ngang.</summary>
    public static NE Forward(NE a, double azimuthDeg, double distance)
    {
        // Uses the same convention as Azimuth (north from cosine, east from sine), so azimuth 90
        // and distance 10 move the point 10 m east.
        var t = Angle.ToRad(azimuthDeg);
        return new NE(a.N + distance * Math.Cos(t), a.E + distance * Math.Sin(t));
    }

    /// <summary>Giao hội góc thuận: (A,B) gốc, α/β đo ở A,B về phía side.</summary>
    public static NE IntersectAngles(NE a, NE b, double alphaDeg, double betaDeg, Side side)
    {
        // γ is the angle at the new point; 0.01° or less means the two rays are nearly parallel
        // and the sine rule below would blow up.
        var gamma = 180 - alphaDeg - betaDeg;
        if (alphaDeg <= 0 || betaDeg <= 0 || gamma <= 1e-2)
            throw new ArgumentException("Góc không hợp lệ: cần α > 0, β > 0 và α + β < 180°.");
        var c = Distance(a, b);
        if (c <= 0) throw new ArgumentException("Hai điểm gốc trùng nhau.");
        // Sine rule: AP is opposite β and the base c is opposite γ. Example: A at the origin, B
        // 100 m east, α = β = 60 gives AP = 100 and direction 150, so the point is at N ≈ −86.6, E
        // = 50.
        var s1 = c * Math.Sin(Angle.ToRad(betaDeg)) / Math.Sin(Angle.ToRad(gamma));
        // Side.Left adds α to the azimuth of AB and any other side subtracts it;
        // IntersectDistances follows the same rule.
        var dir = Azimuth(a, b) + (side == Side.Left ? alphaDeg : -alphaDeg);
        return Forward(a, dir, s1);
    }

    /// <summary>Giao hội khoảng (giao 2 đường tròn).</summary>
    public static NE IntersectDistances(NE a, NE b, double da, double db, Side side)
    {
        var c = Distance(a, b);
        if (c <= 0) throw new ArgumentException("Hai điểm gốc trùng nhau.");
        const double tol = 1e-9;
        // The radii must close a triangle with the base; the 1e-9 m tolerance lets touching
        // circles count as one intersection.
        if (da <= 0 || db <= 0 || da + db < c - tol || Math.Abs(da - db) > c + tol)
            throw new ArgumentException($"Không có giao điểm: cạnh {da:0.###} m và {db:0.###} m không khép được với cạnh gốc {c:0.###} m.");
        // Cosine rule for the angle at A; the clamp absorbs rounding so Acos never sees a value
        // outside [−1, 1]. Example: c = da = db = 10 gives cos α = 0.5, so α = 60°.
        var alpha = Angle.ToDeg(Math.Acos(((da * da + c * c - db * db) / (2 * da * c)).Clamp(-1, 1)));
        var dir = Azimuth(a, b) + (side == Side.Left ? alpha : -alpha);
        return Forward(a, dir, da);
    }

    /// <summary>
    /// Giao hội nghịch với 3 điểm gốc đã biết và 3 hướng đo (độ) tới chúng, dùng công thức trọng số.
    /// Trả về điểm trạm và sai số tương đối so với vòng tròn qua 3 điểm gốc (|PO − R| / R, O và R là tâm và bán kính vòng tròn đó).
    /// </summary>
    public static (NE Point, double CircleError) Resection(NE a, NE b, NE c, double dirA, double dirB, double dirC)
    {
        // Công thức yêu cầu 3 điểm gốc xếp ngược chiều kim đồng hồ — tự hoán đổi.
        var area = (b.N - a.N) * (c.E - a.E) - (b.E - a.E) * (c.N - a.N);
        // area is twice the signed triangle area: its sign gives the point order and a value near
        // zero means the points are collinear.
        if (Math.Abs(area) < 1e-9) throw new ArgumentException("Ba điểm gốc thẳng hàng — không giải được giao hội nghịch.");
        if (area < 0)
        {
            (b, c) = (c, b);
            (dirB, dirC) = (dirC, dirB);
        }

        // Angles at the station between the directions to the other two points, each normalised
        // before conversion; tAB pairs with the interior angle at A, tBC with B and tCA with C.
        var tAB = Angle.ToRad(Angle.Norm360(dirC - dirB));
        var tBC = Angle.ToRad(Angle.Norm360(dirA - dirC));
        var tCA = Angle.ToRad(Angle.Norm360(dirB - dirA));

        // Góc trong của tam giác gốc tại A, B, C.
        var pA = InteriorAngle(a, b, c);
        var pB = InteriorAngle(b, c, a);
        var pC = InteriorAngle(c, a, b);

        // Each weight pairs the triangle angle at a known point with the station angle opposite
        // it.
        var wA = 1 / (Cot(pA) - Cot(tAB));
        var wB = 1 / (Cot(pB) - Cot(tBC));
        var wC = 1 / (Cot(pC) - Cot(tCA));
        var sumW = wA + wB + wC;
        // Điểm trạm nằm trên vòng tròn qua 3 điểm gốc thì không giải được — báo lỗi rõ thay vì âm thầm trả NaN/Infinity.
        if (!DoubleCompat.IsFinite(sumW) || Math.Abs(sumW) < 1e-12)
            throw new ArgumentException("Điểm trạm nằm trên (hoặc rất gần) vòng tròn đi qua 3 điểm gốc — không giải được giao hội nghịch.");

        var p = new NE((wA * a.N + wB * b.N + wC * c.N) / sumW, (wA * a.E + wB * b.E + wC * c.E) / sumW);
        var (center, radius) = Circumcircle(a, b, c);
        // A value near 0 means the station lies close to the circle through the three points,
        // where the weights break down.
        var err = radius > 0 ? Math.Abs(Distance(p, center) - radius) / radius : 0.0;
        return (p, err);
    }

    /// <summary>Góc trong tại đỉnh P của tam giác (P, Q, R): chênh hướng đưa về (−π, π] rồi lấy trị tuyệt đối.</summary>
    private static double InteriorAngle(NE p, NE q, NE r)
    {
        var aPQ = Math.Atan2(q.E - p.E, q.N - p.N);
        // The loops wrap the direction difference into (−π, π], so the absolute value is an
        // interior angle in [0, π].
        var aPR = Math.Atan2(r.E - p.E, r.N - p.N) - aPQ;
        while (aPR <= -Math.PI) aPR += 2 * Math.PI;
        while (aPR > Math.PI) aPR -= 2 * Math.PI;
        return Math.Abs(aPR);
    }

    /// <summary>
    /// Near 0 or π this is huge or infinite, which drives the matching weight towards 0.
    /// </summary>
    private static double Cot(double x) => Math.Cos(x) / Math.Sin(x);

    /// <summary>Đường tròn qua 3 điểm: tâm và bán kính. Ba điểm thẳng hàng trả bán kính 0.</summary>
    public static (NE Center, double Radius) Circumcircle(NE a, NE b, NE c)
    {
        // Twice the signed area determinant; below 1e-12 the points count as collinear and the
        // first point is returned with radius 0.
        var d = 2 * (a.N * (b.E - c.E) + b.N * (c.E - a.E) + c.N * (a.E - b.E));
        if (Math.Abs(d) < 1e-12) return (a, 0);
        var a2 = a.N * a.N + a.E * a.E;
        var b2 = b.N * b.N + b.E * b.E;
        var c2 = c.N * c.N + c.E * c.E;
        var n = (a2 * (b.E - c.E) + b2 * (c.E - a.E) + c2 * (a.E - b.E)) / d;
        var e = (a2 * (c.N - b.N) + b2 * (a.N - c.N) + c2 * (b.N - a.N)) / d;
        var center = new NE(n, e);
        return (center, Distance(center, a));
    }
}
