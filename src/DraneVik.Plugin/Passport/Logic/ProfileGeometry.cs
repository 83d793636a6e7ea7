/*
 * Checks a support profile, solves its single-arc or two-arc vault, and builds the inner outline
 * from straight and bulge segments that are mirrored about x = 0. Height lookup, area, the
 * excavation search and the joint point all start from that outline or from the vault solution.
 * Validate runs the same vault solution that Inner and JointRight use, so a profile should pass
 * Validate first. Inner throws on an unsolvable vault, and JointRight expects a solvable one.
 * ExcavationOffset calls AreaAbove many times, so each search step builds the contour again.
 */
using System;
using System.Collections.Generic;

namespace DraneVik.Plugin.Features.Passport.Logic;

/// <summary>
/// Hình học tiết diện vì — phần lõi, không phụ thuộc AutoCAD hay WPF.
///
/// <para>Mọi đường ranh đi theo hệ bản vẽ: <c>x</c> từ trái sang phải, <c>y</c> từ dưới lên.
/// Tiết diện <b>đối xứng trái–phải</b> qua trục <c>x = 0</c>.</para>
/// </summary>
public static partial class ProfileGeometry
{
    /// <summary>Kích thước danh nghĩa nhỏ nhất của một vì.</summary>
    public const double MinSize = 500;

    /// <summary>
    /// Lý do một vì không dựng được — <c>null</c> khi hợp lệ.
    /// </summary>
    public static string? Validate(SupportProfile p)
    {
        // Checks run in order and the first failure is returned, so a blank code is reported
        // before any dimension. The 500 mm floor catches sizes typed in metres, such as 4.5.
        if (p.Code.Trim().Length == 0) return "Chưa đặt mã vì";
        if (p.Width <= 0 || p.Height <= 0) return $"{p.Code}: rộng / cao phải > 0";
        if (p.Width < MinSize || p.Height < MinSize)
            return $"{p.Code}: rộng {p.Width:0.###} / cao {p.Height:0.###} quá nhỏ — "
                 + "kích thước tính bằng mm, có phải anh nhập mét?";
        if (p.SteelHeight <= 0) return $"{p.Code}: chiều cao thép phải > 0";
        if (p.Embed < 0) return $"{p.Code}: chân cột sâu không được âm";
        // JointGongs must lie in 0..6 inclusive.
        if (p.JointGongs is < 0 or > 6) return $"{p.Code}: số gông mỗi mối nối phải từ 0 đến 6";

        // A trapezoid only needs a top width in (0, Width]. The radius and vault checks below
        // apply to arches only.
        if (p.Kind == ProfileKind.HinhThang)
        {
            if (p.TopWidth <= 0 || p.TopWidth > p.Width)
                return $"{p.Code}: rộng xà phải > 0 và không lớn hơn rộng chân";
            return null;
        }

        if (p.CrownRadius <= 0 || p.ShoulderRadius <= 0)
            return $"{p.Code}: bán kính nóc / vai phải > 0";
        if (p.CrownRadius > p.Height)
            return $"{p.Code}: bán kính nóc lớn hơn chiều cao";

        // Solving the vault here lets Validate report an arch that cannot close, instead of Inner
        // throwing later.
        var v = Vault(p);
        if (v is null)
            return $"{p.Code}: R nóc {p.CrownRadius:0} – R vai {p.ShoulderRadius:0} – rộng {p.Width:0} "
                 + "không khép được thành vòm";
        // WallTop is the height of an arc centre, so a negative value puts that centre below the
        // floor and gives the side wall a negative height.
        if (v.WallTop < 0)
            return $"{p.Code}: vòm cao hơn chiều cao cho phép (tường âm)";
        return null;
    }

    /// <summary>
    /// Tâm hai cung, điểm tiếp tuyến và độ cao tường của vòm.
    ///
    /// <para>Tâm cung nóc nằm trên trục tại <c>(0, cao − R nóc)</c>; tâm cung vai phải nằm ở
    /// <c>X = ½rộng − R vai</c>, cách tâm nóc đúng <c>|R nóc − R vai|</c>. Trả về <c>null</c>
    /// khi không có vị trí như vậy.</para>
    ///
    /// <para>Khi hai R bằng nhau (sai lệch dưới 0,5 mm) vòm là một cung, chỉ khép khi
    /// R nóc bằng nửa bề rộng.</para>
    /// </summary>
    public static VaultData? Vault(SupportProfile p)
    {
        double half = p.Width / 2, cr = p.CrownRadius, prr = p.ShoulderRadius;
        var crownCenter = new V2(0, p.Height - cr);
        const double eps = 0.5;

        // Radii within 0.5 mm count as one circle. The tangent is then the side point at the crown
        // centre's height, and the wall top equals that height.
        if (Math.Abs(cr - prr) < eps)
        {
            if (Math.Abs(cr - half) > eps) return null;
            return new VaultData(crownCenter, crownCenter,
                new V2(half, crownCenter.Y), crownCenter.Y, SingleArc: true);
        }

        double delta = Math.Abs(cr - prr);
        double d = half - prr;
        // The shoulder centre must lie delta away from the crown centre at x = d, which needs |d|
        // < delta. Example: Width 4000, Height 3000, crown R 2200 and shoulder R 1500 give crown
        // centre (0, 800), delta 700, d 500, h2 ≈ 489.9 and shoulder centre (500, ≈1289.9), which
        // is also the wall top.
        if (Math.Abs(d) >= delta) return null;
        double h2 = Math.Sqrt(delta * delta - d * d);
        // For a smaller shoulder the offset direction runs from the crown centre to the shoulder
        // centre, and otherwise the reverse. The tangent point lies prr along that direction from
        // the shoulder centre.
        var shoulderCenter = new V2(d, prr < cr ? crownCenter.Y + h2 : crownCenter.Y - h2);
        var toShoulderDir = prr < cr ? (shoulderCenter - crownCenter).Unit
                                     : (crownCenter - shoulderCenter).Unit;
        var tangent = shoulderCenter + toShoulderDir * prr;
        return new VaultData(crownCenter, shoulderCenter, tangent, shoulderCenter.Y, false);
    }

    /// <summary>Kéo đầu (hoặc cuối) của một đoạn theo phương của nó tới độ cao <paramref name="y"/>.</summary>
    static PathSeg Extend(PathSeg s, double y, bool atStart)
    {
        var a = s.A;
        var b = s.B;
        // A horizontal segment cannot reach another height, so it is returned unchanged. Otherwise
        // the chosen end is moved along the segment's line by linear interpolation.
        if (Math.Abs(b.Y - a.Y) < 1e-9) return s;
        if (atStart)
            return s with { A = b + (a - b) * ((y - b.Y) / (a.Y - b.Y)) };
        return s with { B = a + (b - a) * ((y - a.Y) / (b.Y - a.Y)) };
    }

    /// <summary>
    /// Đường ranh trong của tiết diện, từ chân trái qua nóc tới chân phải.
    /// </summary>
    public static List<PathSeg> Inner(SupportProfile p)
    {
        var half = p.Width / 2;
        // The trapezoid runs from the left floor corner up to the left top corner, across the top
        // and down to the right floor corner, all straight (bulge 0).
        if (p.Kind == ProfileKind.HinhThang)
        {
            var th2 = p.TopWidth / 2;
            var triTopLeft = new V2(-half, 0);
            var triShL = new V2(-th2, p.Height);
            var triShR = new V2(th2, p.Height);
            var triTopRight = new V2(half, 0);
            return
            [
                new PathSeg(triTopLeft, triShL, 0),
                new PathSeg(triShL, triShR, 0),
                new PathSeg(triShR, triTopRight, 0),
            ];
        }

        // Throws with Validate's message when the vault has no solution.
        var v = Vault(p) ?? throw new InvalidOperationException(Validate(p) ?? "Vòm không hợp lệ");

        var segs = new List<PathSeg>();
        var bottomLeft = new V2(-half, 0);
        if (v.SingleArc)
        {
            var c = p.CrownRadius;
            var wl = new V2(-c, v.WallTop);
            var wr = new V2(c, v.WallTop);
            // Walls shorter than 1e-6 mm are skipped, so the arc then starts on the floor.
            if (v.WallTop > 1e-6) segs.Add(new PathSeg(bottomLeft, wl, 0));
            // Bulge −1 is a clockwise half circle from (−R, WallTop) to (R, WallTop).
            segs.Add(new PathSeg(wl, wr, -1));
            if (v.WallTop > 1e-6) segs.Add(new PathSeg(wr, new V2(half, 0), 0));
            return segs;
        }

        var wallLeft = new V2(-half, v.WallTop);
        var wallRight = new V2(half, v.WallTop);
        var mirrorTangent = Mirror(v.Tangent);
        var tangent = v.Tangent;

        if (v.WallTop > 1e-6) segs.Add(new PathSeg(bottomLeft, wallLeft, 0));
        // The left shoulder uses the mirrored shoulder centre. The three arcs chain wall top, left
        // tangent, right tangent and wall top, each clockwise, so the path keeps running left to
        // right over the crown.
        segs.Add(ArcCw(Mirror(v.ShoulderCenter), wallLeft, mirrorTangent));
        segs.Add(ArcCw(v.CrownCenter, mirrorTangent, tangent));
        segs.Add(ArcCw(v.ShoulderCenter, tangent, wallRight));
        if (v.WallTop > 1e-6) segs.Add(new PathSeg(wallRight, new V2(half, 0), 0));
        return segs;
    }

    /// <summary>
    /// Reflects a point across the symmetry axis x = 0.
    /// </summary>
    static V2 Mirror(V2 v) => new(-v.X, v.Y);

    /// Cung chiều kim đồng hồ (<c>bulge &lt; 0</c>) — đúng hệ DXF.
    static PathSeg ArcCw(V2 c, V2 a, V2 b)
    {
        var start = (a - c).Angle;
        // The sweep is forced into (−2π, 0] so the arc turns clockwise, and the bulge is
        // tan(sweep/4). A quarter turn of −π/2 gives ≈ −0.414, and equal angles give sweep 0,
        // which is bulge 0, a straight segment.
        var sweep = (b - c).Angle - start;
        while (sweep > 0) sweep -= 2 * Math.PI;
        while (sweep <= -2 * Math.PI) sweep += 2 * Math.PI;
        return new PathSeg(a, b, Math.Tan(sweep / 4));
    }

    /// <summary>Độ cao Y của đường ranh trong tại hoành độ X.</summary>
    public static double InnerHeightAt(SupportProfile p, double x)
    {
        // Starts at 0, so an x outside the outline returns 0. Where segments overlap, the highest
        // Y wins.
        double best = 0;
        foreach (var s in Inner(p))
        {
            if (!s.IsArc)
            {
                if (Math.Abs(s.B.X - s.A.X) < 1e-9)
                {
                    // A vertical wall only counts when x lies on it, and then it gives its upper
                    // end.
                    if (Math.Abs(x - s.A.X) < 1e-6) best = Math.Max(best, Math.Max(s.A.Y, s.B.Y));
                    continue;
                }
                var t = (x - s.A.X) / (s.B.X - s.A.X);
                if (t < -1e-9 || t > 1 + 1e-9) continue;
                best = Math.Max(best, s.A.Y + (s.B.Y - s.A.Y) * t);
            }
            else
            {
                var c = s.Center;
                var dx = x - c.X;
                if (Math.Abs(dx) > s.Radius) continue;
                // Takes the upper half of the circle. The range check against the arc's end X
                // values then drops hits outside the arc's span.
                var y = c.Y + Math.Sqrt(s.Radius * s.Radius - dx * dx);
                if (x < Math.Min(s.A.X, s.B.X) - 1e-6 || x > Math.Max(s.A.X, s.B.X) + 1e-6) continue;
                best = Math.Max(best, y);
            }
        }
        return best;
    }

    /// <summary>
    /// Diện tích mặt cắt theo đường bao ở độ bóc <paramref name="d"/> — m².
    /// </summary>
    public static double AreaAbove(SupportProfile p, double d) =>
        PathOps.Area(Contour(p, d, 0)) / 1e6;


    /// <summary>Diện tích khuôn vì ở độ bóc 0 — m².</summary>
    public static double UsableArea(SupportProfile p) => AreaAbove(p, 0);

    /// <summary>
    /// Độ bóc hiệu lực.
    ///
    /// <para>Ưu tiên số ghi sẵn (<c>Excavation</c>); không thì tìm độ bóc cho diện tích đạt
    /// <c>NominalArea</c>, bắt đầu từ <c>SteelHeight</c>. Chưa có <c>NominalArea</c>, hoặc ngay
    /// mức <c>SteelHeight</c> đã đủ, thì lấy <c>SteelHeight + 50</c>.</para>
    /// </summary>
    public static double ExcavationOffset(SupportProfile p)
    {
        // A stored Excavation overrides any search.
        if (p.Excavation > 0) return p.Excavation;
        var lo = p.SteelHeight;
        // Example: SteelHeight 200 with no NominalArea gives 250.
        if (p.NominalArea <= 0 || AreaAbove(p, lo) >= p.NominalArea) return lo + 50;
        // The search window is SteelHeight to SteelHeight + 2000 mm, and the bisection assumes
        // that area grows with depth.
        var hi = lo + 2000;
        // Không đạt diện tích danh nghĩa trong 2 m bóc: trả mốc trên.
        if (AreaAbove(p, hi) < p.NominalArea) return hi;
        // Sixty halvings shrink the 2000 mm window far below 1 mm, and the result is then rounded
        // to whole mm.
        for (var i = 0; i < 60; i++)
        {
            var mid = (lo + hi) / 2;
            if (AreaAbove(p, mid) < p.NominalArea) lo = mid; else hi = mid;
        }
        return Math.Round((lo + hi) / 2);
    }

    /// <summary>Diện tích ở độ bóc hiệu lực — m².</summary>
    public static double ExcavatedArea(SupportProfile p) => AreaAbove(p, ExcavationOffset(p));

    /// <summary>
    /// Điểm mối nối nửa phải, dịch ra ngoài đường ranh trong nửa chiều cao thép.
    /// </summary>
    public static V2 JointRight(SupportProfile p)
    {
        var hs = p.SteelHeight / 2;
        if (p.Kind == ProfileKind.HinhThang)
        {
            // The trapezoid joint is the right top corner pushed outward by hs, both sideways and
            // upward.
            return new V2(p.TopWidth / 2 + hs, p.Height + hs);
        }
        var v = Vault(p)!;
        // Góc nóc ghi sẵn thì dùng; không ghi: 100° cho vòm một cung,
        // vòm hai cung lấy điểm tiếp tuyến.
        double angle = p.CrownAngle > 0 ? p.CrownAngle : v.SingleArc ? 100 : 0;
        // With no stored angle on a two-arc vault, the tangent point is offset by hs along the
        // direction from the shoulder centre to the tangent.
        if (angle <= 0) return v.Tangent + (v.Tangent - v.ShoulderCenter).Unit * hs;
        // Điểm trên cung nóc (dịch ra hs) ở nửa góc nóc lệch khỏi trục thẳng đứng.
        var th = Math.PI / 2 - angle / 2 * Math.PI / 180;
        // th is 90° minus half the crown angle, in radians. The default 100° gives 40° above the
        // horizontal, that is 50° from the vertical axis, taken at distance CrownRadius + hs from
        // the crown centre.
        return V2.Polar(v.CrownCenter, p.CrownRadius + hs, th);
    }

    /// <summary>
    /// Lời giải hình học của vòm: tâm cung nóc, tâm cung vai phải, điểm tiếp tuyến nửa phải,
    /// độ cao đỉnh tường và cờ vòm một cung.
    /// </summary>
    public sealed record VaultData(
        V2 CrownCenter,
        V2 ShoulderCenter,
        V2 Tangent,
        double WallTop,
        bool SingleArc);
}
