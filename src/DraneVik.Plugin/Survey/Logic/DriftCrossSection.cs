/*
 * Compares a measured drift cross-section against its design shape. CrossDesign builds the design
 * outline in metres from the drift centre line, with the floor at 0, going from the left foot over
 * the roof to the right foot. Compute takes one CrossStation, usually a row from ParseTable. It
 * joins the measured points, or stretches the design outline to the measured walls and height, and
 * lifts the design outline by the floor difference. It then casts Rays rays from one shared centre
 * through both outlines with Radial. Per-ray differences give the over and under areas, and Rings
 * turns runs of rays into closed patches. Input problems go into a caller-owned error list and
 * make Compute return null, so one list can collect errors for many stations.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using DraneVik.Plugin.Core;

namespace DraneVik.Plugin.Features.Survey.Logic;

/// <summary>Hình dáng tiết diện thiết kế — hình học sinh ra cũng từ các thông số này,
/// không phải nhập tay.</summary>
public enum CrossShape { Arch, Trapezoid, Rectangle }

/// <summary>Tiết diện thiết kế — tọa độ (ngang, cao) đo từ tim lò, nền = 0.
/// Lẹm / lấn tính tới đường bao này.</summary>
public sealed class CrossDesign
{
    public CrossShape Shape { get; set; } = CrossShape.Arch;   // lò vòm / lò hình thang / lò chữ nhật
    public double Width { get; set; } = 4.0;                   // bề rộng đế B, m (trong)
    public double WallHeight { get; set; } = 1.8;              // chiều cao tường đứng h, m
    /// <summary>
    /// When left at 0, or set below half the width, ArchOf raises it to half the width, which gives
    /// a semicircular crown.
    /// </summary>
    public double Radius { get; set; }                          // bán kính vòm R, m (Arch)
    /// <summary>
    /// Only the trapezoid outline reads this; Compute rejects values that are not above 0 or that
    /// exceed Width.
    /// </summary>
    public double TopWidth { get; set; } = 3.0;                // bề rộng nóc b, m (Trapezoid)
    /// <summary>
    /// When null or not above 0, Compute uses the area of the generated design outline as the
    /// denominator instead.
    /// </summary>
    public double? DigArea { get; set; }                        // S đào thiết kế, m²
    public double RailGauge { get; set; } = 0.9;               // khoảng cách tim ray, m
    public double RailOffset { get; set; }                      // tim đường ray cách tim lò, m
    public double RailHeight { get; set; } = 0.30;              // cao ray trên nền, m
    public double DrainWidth { get; set; } = 0.30;              // rộng mương, m
    public double DrainDepth { get; set; } = 0.30;              // sâu mương, m
    public int DrainSide { get; set; } = +1;                    // phía đặt mương

    public double HalfWidth => Width / 2;
    /// <summary>
    /// The radius is clamped to at least half the width so the square root stays real, and the rise
    /// is f = r − √(r² − half²). For example, Width 4 and Radius 3 give r = 3 and f = 3 − √5 ≈
    /// 0.76; Radius 0 gives r = 2 and f = 2, a semicircle.
    /// </summary>
    public (double R, double F) ArchOf()
    {
        double half = HalfWidth;
        double r = Math.Max(Radius, half);
        return (r, r - Math.Sqrt(Math.Max(0, r * r - half * half)));
    }
    /// <summary>
    /// Only the arch adds its rise; the rectangle and trapezoid end at WallHeight.
    /// </summary>
    public double TotalHeight => Shape == CrossShape.Arch ? WallHeight + ArchOf().F : WallHeight;

    /// <summary>Đường bao: đi từ chân trái theo tường / nóc về chân phải.</summary>
    public List<(double X, double Y)> Outline(int arcSteps = 48)
    {
        double half = HalfWidth;
        // The returned lists omit the floor edge; code that walks the outline as a polygon closes
        // it from the last point back to the first.
        if (Shape == CrossShape.Rectangle)
            return new List<(double X, double Y)>
                { (-half, 0), (-half, WallHeight), (half, WallHeight), (half, 0) };
        if (Shape == CrossShape.Trapezoid)
            return new List<(double X, double Y)>
                { (-half, 0), (-TopWidth / 2, WallHeight), (TopWidth / 2, WallHeight), (half, 0) };
        var (r, f) = ArchOf();
        // The arc centre sits r below the crown (WallHeight + f), so the circle passes through
        // both wall tops at ±half. With r = 2 and f = 2 the centre is at wall-top height.
        double cy = WallHeight + f - r;
        double a1Start = Math.Atan2(WallHeight - cy, -half);
        double a2End = Math.Atan2(WallHeight - cy, half);
        // The left wall-top angle lies between π/2 and π. Stepping it linearly down to the right
        // wall-top angle near 0 sweeps over the crown from left to right.
        if (a1Start < 0) a1Start += 2 * Math.PI;
        var pts = new List<(double X, double Y)> { (-half, 0) };
        for (int i = 0; i <= arcSteps; i++)
        {
            double a = a1Start + (a2End - a1Start) * i / arcSteps;
            pts.Add((r * Math.Cos(a), cy + r * Math.Sin(a)));
        }
        pts.Add((half, 0));
        return pts;
    }

    /// <summary>Nửa rộng trái / phải của tiết diện thiết kế ở cao z.</summary>
    public (double Left, double Right) HalfWidthsAt(double z) => DriftCross.HalfWidthsAt(Outline(), z);

    public string Describe()
    {
        switch (Shape)
        {
            case CrossShape.Rectangle:
                return $"chữ nhật B = {N(Width)} m, H = {N(WallHeight)} m";
            case CrossShape.Trapezoid:
                return $"hình thang B = {N(Width)} m, b = {N(TopWidth)} m, H = {N(WallHeight)} m";
            default:
                var (rr, ff) = ArchOf();
                return $"vòm B = {N(Width)} m, tường h = {N(WallHeight)} m, R = {N(rr)} m (f = {N(ff)} m)";
        }
    }
    /// <summary>
    /// The invariant culture keeps a decimal point in the text whatever the machine's regional
    /// settings are.
    /// </summary>
    static string N(double v) => v.ToString("0.00", CultureInfo.InvariantCulture);
}

/// <summary>Một mặt cắt đo — điền theo biểu của ZALDELIA.</summary>
public sealed class CrossStation
{
    /// <summary>Độ dài tuyến tới mặt cắt, m.</summary>
    public double? Chain { get; set; }
    public string Name { get; set; } = "";     // tên cắt / hàng
    /// <summary>Cos nền mặt cắt nghiệm thu, m.</summary>
    public double? Floor { get; set; }
    /// <summary>Cos nóc cùng mặt cắt.</summary>
    public double? Roof { get; set; }
    public double? Left { get; set; }          // khoảng cách tim → thành trái, m
    public double? Right { get; set; }
    /// <summary>
    /// In scaled mode a missing or non-positive value falls back to a default height; in point mode
    /// the wall points are added only when this is set.
    /// </summary>
    public double? WallAt { get; set; }        // cao đo thành so với nền, m
    /// <summary>
    /// When missing, the design floor is taken equal to the measured floor, so there is no vertical
    /// shift.
    /// </summary>
    public double? DesignFloor { get; set; }   // cos nền thiết kế
    /// <summary>
    /// Parsed by ParseExtra. Two or more valid points switch Compute from scaling the design shape
    /// to joining the measured points.
    /// </summary>
    public string Extra { get; set; } = "";    // điểm thêm (d,h);(d,h)...
    public string Note { get; set; } = "";
}

/// <summary>Kết quả một mặt cắt.</summary>
public sealed class CrossResult
{
    public CrossStation Station { get; init; } = new();
    public List<(double D, double H)> Measured { get; init; } = new();   // đường bao đo, m
    public List<(double D, double H)> Design { get; init; } = new();     // đường bao thiết kế, m
    /// <summary>
    /// True when at least two extra points were parsed and the outline joins measured points. False
    /// when it is the design shape stretched to the measurements.
    /// </summary>
    public bool FromPoints { get; init; }    // đường bao đo nối từ ≥ 2 điểm đo, hay nội suy?
    public double Height { get; init; }      // cao đo thực, m
    public double Width { get; init; }       // tổng rộng đo, m
    public double AreaMeasured { get; init; } // S đường bao đo, m²
    public double AreaDesignShape { get; init; } // S đường bao thiết kế (hình dáng), m²
    public double AreaDesign { get; init; }  // S đào thiết kế dùng làm mẫu số, m²
    /// <summary>
    /// For example, 21 m² measured against 20 m² design gives +5 %. The result is 0 when there is
    /// no positive design area.
    /// </summary>
    public double AreaDiffPercent => AreaDesign > 0 ? (AreaMeasured - AreaDesign) / AreaDesign * 100 : 0;
    public double Over { get; init; }        // lẹm, m²
    public double Under { get; init; }       // lấn, m²
    public double MaxOver { get; init; }     // lẹm sâu nhất, m
    public double MaxUnder { get; init; }
    /// <summary>
    /// Measured floor level minus design floor level. A design floor 0.20 m above the measured one
    /// gives −0.20.
    /// </summary>
    public double FloorDiff { get; init; }
    /// <summary>Vệt lẹm / lấn: mỗi vệt là một vòng kín giữa đường bao đo và đường bao thiết kế, m.</summary>
    public List<List<(double D, double H)>> OverRings { get; init; } = new();
    public List<List<(double D, double H)>> UnderRings { get; init; } = new();
    public List<string> Warnings { get; } = new();
}

/// <summary>
/// Diện tích lẹm / lấn mặt cắt ngang lò, so đường bao đo với tiết diện thiết kế
/// (vòm / hình thang / chữ nhật). Cảnh báo nhập / tính liệt kê trong <see cref="CrossResult.Warnings"/>.
/// </summary>
public static class DriftCross
{
    /// <summary>
    /// Rings recovers each ray's angle from the array length, so arrays passed to it must come from
    /// Radial with this same count.
    /// </summary>
    public const int Rays = 360;

    /// <summary>Diện tích đa giác (Gauss) — công thức chung ở
    /// <see cref="Core.Geometry.Polygon2D"/>.</summary>
    public static double Area(IReadOnlyList<(double D, double H)> poly) => Core.Geometry.Polygon2D.Area(poly);

    /// <summary>Nửa rộng trái / phải của đa giác ở cao z, đo từ tim (x = 0).</summary>
    public static (double Left, double Right) HalfWidthsAt(IReadOnlyList<(double D, double H)> poly, double z)
    {
        double leftMax = 0, rightMax = 0;
        int n = poly.Count;
        // j trails i by one, so the pairs include the closing edge from the last point back to the
        // first.
        for (int i = 0, j = n - 1; i < n; j = i++)
        {
            var (xa, ya) = poly[j];
            var (xb, yb) = poly[i];
            // A horizontal edge would divide by zero here; the edges that meet it already supply
            // the crossing at that height.
            if (Math.Abs(yb - ya) < 1e-12) continue;
            if (z < Math.Min(ya, yb) - 1e-9 || z > Math.Max(ya, yb) + 1e-9) continue;
            double x = xa + (xb - xa) * (z - ya) / (yb - ya);
            // A crossing exactly at x = 0 counts on the right. A side with no crossing at height z
            // stays 0, which Compute treats as outside the section.
            if (x < 0) leftMax = Math.Max(leftMax, -x);
            else rightMax = Math.Max(rightMax, x);
        }
        return (leftMax, rightMax);
    }

    /// <summary>Bán kính tia theo phương vị từ tâm (dc, zc): giao tia – cạnh trên các tia.</summary>
    public static double[] Radial(IReadOnlyList<(double D, double H)> poly, double dc, double zc, int rays = Rays)
    {
        var rs = new double[rays];
        for (int k = 0; k < rays; k++)
        {
            double th = 2 * Math.PI * k / rays;
            double cx = Math.Cos(th), cy = Math.Sin(th);
            double best = 0;
            int n = poly.Count;
            for (int i = 0, j = n - 1; i < n; j = i++)
            {
                double ax = poly[j].D - dc, ay = poly[j].H - zc;
                double bx = poly[i].D - dc, by = poly[i].H - zc;
                double sx = bx - ax, sy = by - ay;
                // The cross product of the ray direction with the edge is zero when they are
                // parallel, and such edges are skipped. Otherwise t is the distance along the unit
                // ray and s is the position along the edge from 0 to 1.
                double den = cx * sy - cy * sx;
                if (Math.Abs(den) < 1e-12) continue;
                double t = (ax * sy - ay * sx) / den;
                double s = (ax * cy - ay * cx) / den;
                // The farthest hit is kept, so a ray that crosses a folded outline more than once
                // takes the outer crossing. A ray that hits nothing records 0.
                if (t > 0 && s >= -1e-9 && s <= 1 + 1e-9) best = Math.Max(best, t);
            }
            rs[k] = best;
        }
        return rs;
    }

    /// <summary>Điểm thêm dạng <c>d,h</c> cách <c>;</c> hoặc <c>|</c>.</summary>
    public static List<(double D, double H)> ParseExtra(string? text, List<string>? err = null)
    {
        var pts = new List<(double, double)>();
        foreach (var raw in (text ?? "").Split(new[] { ';', '|' }, StringSplitOptions.RemoveEmptyEntries))
        {
            // "1.2,2.5; -1 2.8" yields two points. Because the comma is also a separator, a point
            // written with decimal commas splits into more than two parts and is reported as an
            // error.
            var parts = raw.Trim().Split(new[] { ',', ' ', '\t', '/' }, StringSplitOptions.RemoveEmptyEntries);
            if (parts.Length == 2 && Num(parts[0], out var d) && Num(parts[1], out var h))
                pts.Add((d, h));
            else if (raw.Trim().Length > 0)
                err?.Add($"điểm \"{raw.Trim()}\" phải dạng d,h");
        }
        return pts;
    }

    /// <summary>Đọc số — tách riêng một chỗ.</summary>
    public static bool Num(string? s, out double v) => Numbers.TryParse(s, out v);

    /// <summary>Tính một mặt cắt: đường bao đo = nền (cao h=0) + nóc tại tim lò + điểm thêm.
    /// Nếu có dưới 2 điểm thêm, sinh đường bao đo từ dáng thiết kế co giãn theo
    /// thành trái, thành phải và chiều cao đo.
    /// NULL nếu lỗi nhập; <paramref name="err"/> cộng dồn nhiều mặt cắt.</summary>
    public static CrossResult? Compute(CrossStation st, CrossDesign design, List<string> err)
    {
        string label = st.Name.Trim().Length > 0 ? st.Name.Trim() : "(chưa tên)";
        if (design.Width <= 0 || design.WallHeight <= 0)
        { err.Add("Tiết diện thiết kế: rộng / cao phải > 0."); return null; }
        if (design.Shape == CrossShape.Trapezoid && (design.TopWidth <= 0 || design.TopWidth > design.Width))
        { err.Add("Hình thang: rộng nóc phải > 0 và ≤ rộng chân."); return null; }
        // The pattern match both checks for a value and unwraps it into a local.
        if (st.Floor is not { } fl || st.Roof is not { } roof)
        { err.Add($"{label}: thiếu cos nền / cos nóc."); return null; }
        // Height is measured from the station's own floor, which becomes level 0 for the measured
        // outline.
        double height = roof - fl;
        if (height <= 0.3)
        { err.Add($"{label}: nóc ({roof:0.00}) không cao hơn nền ({fl:0.00})."); return null; }

        var extra = ParseExtra(st.Extra, err);
        var dsg = design.Outline();
        // Example: design floor 100.20 and measured floor 100.00 give dz = 0.20, so the design
        // outline is lifted 0.2 m.
        double dz = (st.DesignFloor ?? fl) - fl;
        var design2 = dsg.Select(p => (p.X, p.Y + dz)).ToList();
        double designH = design.TotalHeight;
        bool map = extra.Count >= 2;
        List<(double D, double H)> outline;
        double left, right;
        if (map)
        {
            var pts = new List<(double, double)>(extra) { (0, height) };
            if (st.Left is { } l0 && st.WallAt is { } w0) pts.Add((-l0, w0));
            if (st.Right is { } r0 && st.WallAt is { } w1) pts.Add((r0, w1));
            double cz = height / 2;
            // Points on the floor are dropped because the two floor corners are added separately.
            // The rest are sorted by angle around (0, height/2), with angles below −π/2 moved up
            // by 2π. Sorting in descending order then runs from the lower left, up over the roof,
            // to the lower right, which is the design outline's direction.
            var ring = pts.Where(p => p.Item2 > 1e-6).OrderByDescending(p =>
            {
                double th = Math.Atan2(p.Item2 - cz, p.Item1);
                return th < -Math.PI / 2 ? th + 2 * Math.PI : th;
            }).ToList();
            // Without a measured wall distance, the width comes from the farthest ring point on
            // that side, and the lower bound of 0 stops it going negative. For example, a ring
            // whose leftmost point is at −2.1 gives left = 2.1.
            left = st.Left ?? -Math.Min(0, ring.Min(p => p.Item1));
            right = st.Right ?? Math.Max(0, ring.Max(p => p.Item1));
            outline = new List<(double D, double H)>(2 + ring.Count)
            {
                (-left, 0),
            };
            outline.AddRange(ring);
            outline.Add((right, 0));
        }
        else
        {
            if (st.Left is not { } l1 || st.Right is not { } r1 || l1 <= 0 || r1 <= 0)
            { err.Add($"{label}: thiếu khoảng cách thành trái / phải (m, > 0)."); return null; }
            // For example, WallHeight 1.8 gives a default of min(1.5, 1.08) = 1.08 m. A height at
            // or above the design top is halved so it still cuts both walls.
            double wAt = st.WallAt is { } wa && wa > 0 ? wa : Math.Min(1.5, design.WallHeight * 0.6);
            if (wAt >= designH) wAt = designH * 0.5;
            var (pL, pR) = HalfWidthsAt(dsg, wAt);
            if (pL <= 0 || pR <= 0)
            { err.Add($"{label}: cao đo thành {wAt:0.00} m ngoài tiết diện thiết kế."); return null; }
            // Each half is scaled separately. For example, a design half-width of 2.0 at the wall
            // height and a measured Left of 2.2 give kl = 1.1. The unshifted design outline is
            // used, so the stretched outline keeps its floor at 0 like the measured data.
            double kl = l1 / pL, kr = r1 / pR, kz = height / designH;
            outline = dsg.Select(p => (p.X < 0 ? p.X * kl : p.X * kr, p.Y * kz)).ToList();
            left = l1;
            right = r1;
        }
        double ms = Area(outline);
        double a0 = Area(dsg);
        double ad = design.DigArea is { } v && v > 0 ? v : a0;
        // The ray centre is the middle of the height range the two outlines share, and is never
        // below 0.2. For example, dz = 0.2, height 3.5 and designH 3.8 give (0.2 + 3.5) / 2 =
        // 1.85.
        double zc = Math.Max(0.2, (Math.Max(0, dz) + Math.Min(height, designH + dz)) / 2);
        var rm = Radial(outline, 0, zc);
        var rd = Radial(design2, 0, zc);
        const double dth = 2 * Math.PI / Rays;
        double over = 0, under = 0, maxOver = 0, maxUnder = 0;
        for (int k = 0; k < Rays; k++)
        {
            // Each ray stands for a thin sector whose area difference is ½(r_measured² −
            // r_design²)·Δθ. For example, 2.1 against 2.0 at 1° gives about 0.0036 m² of
            // over-excavation. Each ray counts towards only one of the two totals.
            double dA = 0.5 * (rm[k] * rm[k] - rd[k] * rd[k]) * dth;
            if (dA > 0) over += dA; else under += -dA;
            maxOver = Math.Max(maxOver, rm[k] - rd[k]);
            maxUnder = Math.Max(maxUnder, rd[k] - rm[k]);
        }
        var r = new CrossResult
        {
            Station = st,
            Measured = outline,
            Design = design2,
            FromPoints = map,
            Height = height,
            Width = left + right,
            AreaMeasured = ms,
            AreaDesignShape = a0,
            AreaDesign = ad,
            Over = over,
            Under = under,
            MaxOver = maxOver,
            MaxUnder = maxUnder,
            FloorDiff = -dz,
            OverRings = Rings(rm, rd, zc, true),
            UnderRings = Rings(rm, rd, zc, false),
        };
        // With exactly one extra point the code fell back to scaling, so that lone point was not
        // used in the outline.
        if (!map && extra.Count == 1)
            r.Warnings.Add($"{label}: chỉ có 1 điểm đo thêm — cần ≥ 2 điểm để nối đường bao, đang nội suy theo dáng thiết kế.");
        if (Math.Abs(height - designH) > 0.5)
            r.Warnings.Add($"{label}: chiều cao đo {height:0.00} m lệch thiết kế {designH:0.00} m quá 0,5 m — kiểm lại số đo / tiết diện.");
        if (Math.Abs(left + right - design.Width) > 1.0)
            r.Warnings.Add($"{label}: rộng đo {left + right:0.00} m lệch rộng thiết kế {design.Width:0.00} m quá 1 m.");
        return r;
    }

    /// <summary>Vệt lẹm / lấn, m: các đoạn liên tục theo phương vị nơi chênh vượt <paramref name="minGap"/> —
    /// mỗi vệt là một vòng kín (cung đo, cung thiết kế ngược lại).</summary>
    public static List<List<(double D, double H)>> Rings(double[] rm, double[] rd, double zc, bool over,
                                                        double minGap = 0.005)
    {
        int n = rm.Length;
        var rings = new List<List<(double D, double H)>>();
        // A ray belongs to a patch only when the gap exceeds minGap (5 mm by default). This keeps
        // numeric noise from making tiny patches.
        bool onRing(int k) => over ? rm[k] - rd[k] > minGap : rd[k] - rm[k] > minGap;
        // When every ray qualifies there is no break to start from, so a single ring covers the
        // whole circle. When no ray qualifies, the loop below adds nothing and the list is empty.
        if (Enumerable.Range(0, n).All(onRing))
        {
            rings.Add(Arc(0, n - 1));
            return rings;
        }
        // Scanning from a ray outside any patch keeps a run that crosses angle 0 from being split
        // into two rings.
        int start = Enumerable.Range(0, n).First(k => !onRing(k));
        for (int j = 0; j < n;)
        {
            int k = (start + j) % n;
            if (!onRing(k)) { j++; continue; }
            int first = k, len = 0;
            while (j < n && onRing((start + j) % n)) { j++; len++; }
            int last = (first + len - 1) % n;
            rings.Add(Arc(first, last));
        }
        return rings;

        List<(double D, double H)> Arc(int a, int b)
        {
            var outerArc = new List<(double, double)>();
            var innerArc = new List<(double, double)>();
            // m counts the rays from a to b inclusive, going round past the end. For example, a =
            // 358 and b = 2 with n = 360 give m = 5.
            for (int t = 0, m = (b - a + n) % n + 1; t < m; t++)
            {
                int q = (a + t) % n;
                double th = 2 * Math.PI * q / n;
                double cx = Math.Cos(th), cy = Math.Sin(th);
                outerArc.Add((rm[q] * cx, zc + rm[q] * cy));
                innerArc.Add((rd[q] * cx, zc + rd[q] * cy));
            }
            // The measured arc runs forward and the design arc backward, so together they trace
            // one closed loop without crossing.
            innerArc.Reverse();
            return [.. outerArc, .. innerArc];
        }
    }

    /// <summary>Đọc bảng dán thẳng từ Excel ZALDELIA: <c>Tên / Chain / Cos nền / Cos nóc / TráiBên
    /// / PhảiBên / CaoWall / CosNềnTK / ĐiểmThêm / GhiChú</c>, cách bằng tab hoặc chấm phẩy; các hàng
    /// trước mặt cắt đầu tiên mà ô 2-3 không phải số coi là tiêu đề.</summary>
    public static List<CrossStation> ParseTable(string? text, List<string> err)
    {
        var list = new List<CrossStation>();
        var lines = (text ?? "").Replace("\r", "").Split('\n');
        for (int n = 0; n < lines.Length; n++)
        {
            var line = lines[n];
            if (line.Trim().Length == 0 || line.TrimStart().StartsWith("#", StringComparison.Ordinal)) continue;
            // Tab is preferred whenever the line contains one, because cells pasted from a
            // spreadsheet are tab-separated. Otherwise semicolons split the cells.
            var cells = line.Contains('\t') ? line.Split('\t') : line.Split(';');
            string At(int i) => i < cells.Length ? cells[i].Trim() : "";
            // Header rows are skipped only before the first accepted station, and only when cells
            // 2 and 3 are both non-numeric. Later rows like that are reported as errors.
            if (list.Count == 0 && !Num(At(2), out _) && !Num(At(3), out _)) continue;
            double? D(string s) => s.Length > 0 && Num(s, out double v) ? v : null;
            var st = new CrossStation
            {
                Name = At(0),
                Chain = D(At(1)),
                Floor = D(At(2)),
                Roof = D(At(3)),
                Left = D(At(4)),
                Right = D(At(5)),
                WallAt = D(At(6)),
                DesignFloor = D(At(7)),
                Extra = At(8),
                Note = At(9),
            };
            // n + 1 counts every physical line, including the blank and '#' lines skipped above,
            // so the number matches the pasted text.
            if (st.Floor is null || st.Roof is null) err.Add($"Dòng {n + 1}: thiếu cos nền / nóc.");
            else list.Add(st);
        }
        return list;
    }

    /// <summary>Chain hiển thị: 800.03, hoặc K{km}+{mét} (K2+200.50).
    /// <paramref name="km"/> = true thì viết dạng K-km.</summary>
    public static string ChainText(double? chain, bool km = false)
    {
        if (chain is not { } l) return "";
        if (!km) return l.ToString("0.00", Inv);
        // The small addition moves a quotient that floating error left just under a whole
        // kilometre onto that kilometre. For example, 2200.5 gives k = 2 and "K2+200.50".
        int k = (int)Math.Floor(l / 1000 + 1e-9);
        return $"K{k}+{(l - k * 1000).ToString("000.00", Inv)}";
    }

    readonly static CultureInfo Inv = CultureInfo.InvariantCulture;

    /// <summary>Căn cứ / công thức tính.</summary>
    public static readonly string[] Basis = {
        "Diện tích đường bao (Gauss): S = ½·|Σ (dᵢ·zᵢ₊₁ − dᵢ₊₁·zᵢ)|.",
        "Đường bao đo khi chỉ có 4 số đo (nền, nóc tại tim, thành trái / phải ở cao đo h): lấy dáng tiết diện thiết kế, co giãn nửa trái theo L / bₜ(h), nửa phải theo R / bₚ(h), chiều cao theo (nóc − nền) / H_tk — ước lượng; đo thêm điểm bao (d, h) thì nối đúng các điểm đo.",
        "Đào lẹm / lấn: chia 360 tia từ tâm (tim lò, giữa chiều cao), S_lẹm = Σ ½(r_đo² − r_tk²)·Δθ khi r_đo > r_tk, S_lấn ngược lại; lẹm / lấn lớn nhất = max |r_đo − r_tk| theo tia.",
        "Kích thước, ray, rãnh, diện tích thiết kế: theo hộ chiếu / thiết kế được duyệt (số mặc định trong hộp thoại chỉ là đề xuất ZALDELIA).",
        "Mặt cắt ngang tại vị trí đặc biệt: TCVN 10673:2015 điều 11.5.6 – 11.5.7.",
    };
}
