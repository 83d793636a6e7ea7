/*
 * Keeps a fixed table of trough (SVP) and I-beam profiles and turns each one into a closed
 * cross-section outline in millimetres that can be measured, placed and described. The table gives
 * no wall thickness for troughs, so SvpThickness searches for the thickness whose outline area
 * matches the area implied by the tabulated mass per metre, and Outline passes it to Trough.
 * I-beams use their tabulated web and flange directly. Place rotates, scales and moves any outline
 * into drawing coordinates, and Describe joins area and dimensions into a one-line summary.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using DraneVik.Plugin.Core.Geometry;

namespace DraneVik.Plugin.Features.Passport.Logic;

/// <summary>Tra nhanh diện tích / hình dáng của thép.</summary>
public static class SteelSections
{
    /// <summary>
    /// Makes Describe always print a dot as the decimal separator, whatever the machine culture.
    /// </summary>
    private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

    /// <summary>Khối lượng riêng của thép (kg/m³).</summary>
    public const double Density = 7850;

    /// <summary>Diện tích mặt cắt ngang (mm²) = <paramref name="kgPerM"/> kg/m → mm².</summary>
    public static double AreaFromMass(double kgPerM) => kgPerM / Density * 1e6;

    /// <summary>
    /// Takes H and B from the ProfileCatalog.Steels entry for the steel name; web and flange stay 0
    /// because the wall thickness is derived later from the mass.
    /// </summary>
    private static SteelSection Svp(string code, string steel, double mass)
    {
        var (h, b) = ProfileCatalog.Steels[steel];
        return new SteelSection(code, "SVP", h, b, 0, 0, mass, $"Thép lòng máng {code} ({steel}) — dáng gần đúng, H × B theo bảng thép Hộ chiếu");
    }

    /// <summary>Thư viện mặc định: thép lòng máng SVP và thép I theo GOST 8239 (mm, kg/m).</summary>
    public static readonly IReadOnlyList<SteelSection> Catalog =
    [
        Svp("SVP17", "CBII-17", 17.1),
        Svp("SVP22", "CBII-22", 22.0),
        Svp("SVP27", "CBII-27", 27.0),
        Svp("SVP33", "CBII-33", 33.0),
        new SteelSection("I10", "I", 100, 55, 4.5, 7.2, 9.46, "Thép I 10 (GOST 8239)"),
        new SteelSection("I12", "I", 120, 64, 4.8, 7.3, 11.5, "Thép I 12 (GOST 8239)"),
        new SteelSection("I14", "I", 140, 73, 4.9, 7.5, 13.7, "Thép I 14 (GOST 8239)"),
        new SteelSection("I16", "I", 160, 81, 5.0, 7.8, 15.9, "Thép I 16 (GOST 8239)"),
        new SteelSection("I18", "I", 180, 90, 5.1, 8.1, 18.4, "Thép I 18 (GOST 8239)"),
        new SteelSection("I20", "I", 200, 100, 5.2, 8.4, 21.0, "Thép I 20 (GOST 8239)"),
        new SteelSection("I22", "I", 220, 110, 5.4, 8.7, 24.0, "Thép I 22 (GOST 8239)"),
    ];

    /// <summary>
    /// Compares codes case-insensitively after trimming the input and removing its spaces and
    /// hyphens, so "svp-17" finds SVP17; returns null when nothing matches.
    /// </summary>
    public static SteelSection? Find(string code) =>
        Catalog.FirstOrDefault(s => string.Equals(s.Code, code.Trim().Replace(" ", "").Replace("-", ""), System.StringComparison.OrdinalIgnoreCase));

    /// <summary>Thép I nhập tay (đơn vị mm).</summary>
    public static SteelSection CustomI(double h, double b, double web, double flange) =>
        new(System.FormattableString.Invariant($"I{h:0}x{b:0}"), "I", h, b, web, flange, 0, "Thép I nhập tay");

    /// <summary>Diện tích đa giác đã đóng (mm²).</summary>
    public static double Area(IReadOnlyList<(double X, double Y)> poly) => Polygon2D.Area(poly);

    /// <summary>
    /// Biên cắt khép kín cho một thanh thép (mm).
    /// Thép SVP: dáng tiết diện ngang lòng máng; thép I: dáng chữ I.
    /// </summary>
    public static List<(double X, double Y)> Outline(SteelSection s) =>
        s.Kind == "I" ? IBeam(s) : Trough(s.H, s.B, SvpThickness(s));

    /// <summary>Độ dày thành SVP sao cho diện tích mặt cắt ngang khớp khối lượng theo mét trong bảng (tìm theo nhị phân).</summary>
    public static double SvpThickness(SteelSection s)
    {
        // This is the area the wall must reach: for SVP17, 17.1 kg/m / 7850 kg/m³ × 1e6 ≈ 2178
        // mm².
        var target = AreaFromMass(s.MassPerM);
        // The search runs from 1 mm to a fifth of the width and never leaves this bracket, so a
        // target the range cannot reach ends at one of the bounds.
        double lo = 1, hi = s.B * 0.2;
        // Forty halvings shrink the bracket by a factor of 2^40. Each step assumes the outline
        // area grows with t.
        for (var i = 0; i < 40; i++)
        {
            var t = (lo + hi) / 2;
            if (Area(Trough(s.H, s.B, t)) < target) lo = t; else hi = t;
        }

        return (lo + hi) / 2;
    }

    /// <summary>Mặt cắt ngang lòng máng (nửa phải, trái tạo đối xứng), thành dày t.</summary>
    public static List<(double X, double Y)> Trough(double h, double b, double t)
    {
        var flange = 0.55 * b / 2;        // chân đuôi sườn (mép đáy, nửa rộng)
        var knee = 0.76 * b / 2;          // chân thân nghiêng (nửa rộng)
        var edge = b / 2;                 // mép trên đỉnh lòng máng
        var knee2 = 1.2 * t;              // chiều cao chân thân nghiêng
        var bulb = 1.4 * t;               // phình mũi đuôi
        var right = new List<(double X, double Y)>
        {
            (flange, 0), (knee, h - knee2), (edge, h - knee2), (edge, h), (knee - t, h), (flange - t, bulb),
        };
        var poly = new List<(double X, double Y)>(right);
        // The mirrored points are appended in reverse order, so the 12 vertices go round the
        // section without crossing. This closes the outline symmetrically about the Y axis.
        for (var i = right.Count - 1; i >= 0; i--) poly.Add((-right[i].X, right[i].Y));
        return poly;
    }

    /// <summary>Biên chữ I, tâm tại gốc (mm).</summary>
    public static List<(double X, double Y)> IBeam(SteelSection s)
    {
        var half = s.H / 2;
        var hf = s.B / 2;
        var hw = s.Web / 2;
        var t = s.Flange;
        // Twelve vertices run counterclockwise from the bottom-left corner: the bottom flange, the
        // right side of the web, the top flange, then back down the left side. The flanges are t
        // thick and the web is Web wide.
        return new List<(double X, double Y)>
        {
            (-hf, -half), (hf, -half), (hf, -half + t), (hw, -half + t),
            (hw, half - t), (hf, half - t), (hf, half), (-hf, half), (-hf, half - t), (-hw, half - t), (-hw, -half + t), (-hf, -half + t),
        };
    }

    /// <summary>Biên thép đặt vào mặt phẳng: xoay <paramref name="angleDeg"/>° CCW, ×<paramref name="scale"/>, dời tới (<paramref name="x0"/>, <paramref name="y0"/>).</summary>
    public static List<(double X, double Y)> Place(IReadOnlyList<(double X, double Y)> poly, double x0, double y0, double scale, double angleDeg)
    {
        var a = angleDeg * System.Math.PI / 180;
        var c = System.Math.Cos(a);
        var sn = System.Math.Sin(a);
        // Rotates about the outline origin, then scales, then adds the offset; for example, point
        // (1, 0) with 90°, scale 2 and origin (10, 0) ends at (10, 2).
        return poly.Select(p => (x0 + scale * (p.X * c - p.Y * sn), y0 + scale * (p.X * sn + p.Y * c))).ToList();
    }

    public static string Describe(SteelSection s)
    {
        // Dividing the outline area in mm² by 100 gives cm², printed with one decimal.
        var area = (Area(Outline(s)) / 100).ToString("0.0", Inv);
        return s.Kind == "I"
            ? System.FormattableString.Invariant($"{s.Code}: h = {s.H:0} · b = {s.B:0} · s = {s.Web:0.0} · t = {s.Flange:0.0} mm · F ≈ {area} cm²")
            : System.FormattableString.Invariant($"{s.Code}: H = {s.H:0} · B = {s.B:0} mm · t ≈ {SvpThickness(s):0.0} mm · F ≈ {area} cm² ({s.MassPerM:0.#} kg/m)");
    }
}
