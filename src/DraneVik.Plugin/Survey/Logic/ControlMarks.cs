/*
 * Maps free-text point types and grades to a symbol class and draws each class as primitives
 * centred on the point. Plain strips accents and case so that accented and unaccented spellings
 * compare alike. Rank extracts a 1–4 number, and Classify runs keyword tests in a fixed order,
 * returning null rather than guessing. Short and Name label a class, and Shapes builds its strokes
 * scaled by a map-millimetre unit.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace DraneVik.Plugin.Features.Survey.Logic;

/// <summary>Một nét vẽ của ký hiệu, tương đối tâm điểm (mm trên bản đồ; trục Y dương là Bắc).</summary>
/// <param name="Kind">Loại nét: vòng kín, vòng tròn, chấm đặc hay đường hở.</param>
/// <param name="Radius">Cho vòng tròn và chấm.</param>
public sealed record MarkPrim(MarkPrimKind Kind, List<(double X, double Y)> Points, double Radius = 0);

/// <summary>
/// Ký hiệu điểm khống chế — tự vẽ theo quy ước bản đồ địa hình (Thông tư 68/2015/TT-BTNMT).
/// </summary>
public static class ControlMarks
{
    /// <summary>Nguồn quy ước của bộ ký hiệu.</summary>
    public const string Basis = "Ký hiệu ZALDELIA CAD tự vẽ theo quy ước bản đồ địa hình (TT 68/2015/TT-BTNMT)"
                              + " — kiểm lại bộ ký hiệu của phòng.";

    /// <summary>
    /// The lookarounds require the numeral to stand alone, so letters inside ordinary words are
    /// never read as numerals. The pattern expects lowercase text from Plain.
    /// </summary>
    static readonly System.Text.RegularExpressions.Regex RomanRx =
        new System.Text.RegularExpressions.Regex(@"(?<![a-z])(iv|iii|ii|i)(?![a-z])",
            System.Text.RegularExpressions.RegexOptions.CultureInvariant);

    /// <summary>
    /// Only a lone digit 1–4 counts; in "12" or "2015" no digit qualifies.
    /// </summary>
    static readonly System.Text.RegularExpressions.Regex DigitRx =
        new System.Text.RegularExpressions.Regex(@"(?<!\d)([1-4])(?!\d)",
            System.Text.RegularExpressions.RegexOptions.CultureInvariant);

    /// <summary>Chuẩn hóa bỏ dấu, chữ thường — nhận "Điểm tam giác hạng 3" lẫn "Diem tam giac hang III".</summary>
    public static string Plain(string? s)
    {
        // Null becomes an empty string. FormD splits accented letters into a base letter plus
        // combining marks, which the loop drops. Đ/đ does not decompose, so it is replaced
        // afterwards. Example: "Điểm tam giác hạng 3" gives "diem tam giac hang 3".
        string d = (s ?? "").Normalize(System.Text.NormalizationForm.FormD);
        var sb = new System.Text.StringBuilder(d.Length);
        foreach (char c in d)
            if (System.Globalization.CharUnicodeInfo.GetUnicodeCategory(c)
                != System.Globalization.UnicodeCategory.NonSpacingMark) sb.Append(c);
        return sb.ToString().Normalize(System.Text.NormalizationForm.FormC)
                 .Replace('đ', 'd').Replace('Đ', 'D').ToLowerInvariant().Trim();
    }

    /// <summary>Tên hạng → số 1–4. Nhận cả La Mã lẫn Ả Rập — La Mã thắng khi ghi cả hai
    /// ("Tam giác hạng III (cấp 3)"). 0 khi không có số.</summary>
    public static int Rank(string plain)
    {
        var m = RomanRx.Match(plain);
        // Roman numerals are tried first, so they win over digits. The fallback arm can only be
        // "iv". Example: "tam giac hang iii (cap 3)" gives 3 from "iii".
        if (m.Success) return m.Value switch { "i" => 1, "ii" => 2, "iii" => 3, _ => 4 };
        var d = DigitRx.Match(plain);
        // Subtracting '0' turns the digit character into its value. No number gives 0, which the
        // switches in Classify send to LevelTech, Analytic1 or null.
        return d.Success ? d.Value[0] - '0' : 0;
    }

    /// <summary>
    /// Tên hạng (và loại điểm) → hạng ký hiệu. NULL khi không xác định được — để trống còn tốt
    /// hơn đặt nhầm ký hiệu.
    /// </summary>
    public static MarkClass? Classify(string? kind, string? grade)
    {
        string g = Plain(grade);
        // An empty grade returns null at once. kind only adds hints for levelling and
        // state-network points.
        if (g.Length == 0) return null;
        int rk = Rank(g);

        // Thủy chuẩn kỹ thuật, rồi thủy chuẩn theo hạng.
        if (g.Contains("ky thuat") && (g.Contains("thuy chuan") || g.StartsWith("tc", StringComparison.Ordinal)
                                       || Plain(kind).Contains("thuy chuan")))
            return MarkClass.LevelTech;
        // Levelling tests run first, so "thuy chuan ky thuat" becomes LevelTech. A levelling grade
        // without a readable rank also falls to LevelTech. "tc 2" counts as levelling by its
        // prefix.
        if (g.Contains("thuy chuan") || System.Text.RegularExpressions.Regex.IsMatch(g, @"^tc\s*[1-4]"))
            return rk switch
            {
                1 => MarkClass.LevelI, 2 => MarkClass.LevelII, 3 => MarkClass.LevelIII,
                4 => MarkClass.LevelIV, _ => MarkClass.LevelTech,
            };

        // Giải tích: tách GT2 khỏi GT1 theo số cấp.
        if (g.Contains("giai tich") || System.Text.RegularExpressions.Regex.IsMatch(g, @"^gt\s*\d"))
            return rk == 2 ? MarkClass.Analytic2 : MarkClass.Analytic1;

        // Any analytic grade whose rank is not 2, including rank 0, became Analytic1 above. "suon"
        // or "do ve" marks a sideline point whatever its rank.
        if (g.Contains("duong suon") || g.Contains("do ve") || g.Contains("suon"))
            return MarkClass.Sideline;

        // Hệ điểm hạng I–IV.
        bool assy = g.Contains("hang") || g.Contains("tam giac") || Plain(kind).Contains("nha nuoc");
        // Triangulation needs rank 1–4; without it the result is null instead of falling through
        // to the traverse test. "tam giac hang iii (cap 3)" stops here as TriangleIII, because
        // "hang" is tested before "cap".
        if (assy)
            return rk switch
            {
                1 => MarkClass.TriangleI, 2 => MarkClass.TriangleII,
                3 => MarkClass.TriangleIII, 4 => MarkClass.TriangleIV, _ => null,
            };
        // Đường chuyền cấp 1/2; số cấp khác thì không đoán — để trống.
        if (g.Contains("duong chuyen") || g.Contains("cap") || g.StartsWith("dc", StringComparison.Ordinal))
            return rk switch
            {
                2 => MarkClass.Traverse2, 1 => MarkClass.Traverse1, _ => null,
            };
        return null;
    }

    /// <summary>Mã ngắn của hạng.</summary>
    public static string Short(MarkClass c) => c switch
    {
        MarkClass.TriangleI => "I", MarkClass.TriangleII => "II", MarkClass.TriangleIII => "III",
        MarkClass.TriangleIV => "IV", MarkClass.Analytic1 => "GT1", MarkClass.Analytic2 => "GT2",
        MarkClass.Traverse1 => "C1", MarkClass.Traverse2 => "C2", MarkClass.Sideline => "ĐS",
        MarkClass.LevelI => "TC.I", MarkClass.LevelII => "TC.II", MarkClass.LevelIII => "TC.III",
        MarkClass.LevelIV => "TC.IV", _ => "TC.KT",
    };

    /// <summary>Tên đầy đủ của hạng.</summary>
    public static string Name(MarkClass c) => c switch
    {
        MarkClass.TriangleI => "Điểm tam giác hạng I", MarkClass.TriangleII => "Điểm tam giác hạng II",
        MarkClass.TriangleIII => "Điểm tam giác hạng III", MarkClass.TriangleIV => "Điểm tam giác hạng IV",
        MarkClass.Analytic1 => "Điểm giải tích 1", MarkClass.Analytic2 => "Điểm giải tích 2",
        MarkClass.Traverse1 => "Điểm đường chuyền cấp 1", MarkClass.Traverse2 => "Điểm đường chuyền cấp 2",
        MarkClass.Sideline => "Điểm đường sườn (khống chế đo vẽ)",
        MarkClass.LevelI => "Mốc thủy chuẩn hạng I", MarkClass.LevelII => "Mốc thủy chuẩn hạng II",
        MarkClass.LevelIII => "Mốc thủy chuẩn hạng III", MarkClass.LevelIV => "Mốc thủy chuẩn hạng IV",
        _ => "Mốc thủy chuẩn kỹ thuật",
    };

    /// <summary>
    /// Hình của một hạng. <paramref name="s"/> = đơn vị kích thước (mm bản đồ).
    /// Mọi nét đều đồng tâm tại điểm.
    /// </summary>
    public static List<MarkPrim> Shapes(MarkClass c, double s)
    {
        // The local helpers append to res in call order. All coordinates are multiples of s.
        var res = new List<MarkPrim>();
        // An equilateral triangle with circumradius r whose first vertex is at 90°, so it points
        // north. For r = 1 the vertices are (0, 1), (−0.866, −0.5) and (0.866, −0.5).
        void Tri(double r) => res.Add(new MarkPrim(MarkPrimKind.Polygon,
            Enumerable.Range(0, 3).Select(i => (
                r * Math.Cos(Math.PI / 2 + i * 2 * Math.PI / 3),
                r * Math.Sin(Math.PI / 2 + i * 2 * Math.PI / 3))).ToList()));
        void Circ(double r) => res.Add(new MarkPrim(MarkPrimKind.Circle, new() { (0, 0) }, r));
        void Dot(double r) => res.Add(new MarkPrim(MarkPrimKind.Dot, new() { (0, 0) }, r));
        void Ln(double x1, double y1, double x2, double y2)
            => res.Add(new MarkPrim(MarkPrimKind.Line, new() { (x1, y1), (x2, y2) }));
        void Square(double a) => res.Add(new MarkPrim(MarkPrimKind.Polygon, new()
        {
            (-a / 2, -a / 2), (a / 2, -a / 2), (a / 2, a / 2), (-a / 2, a / 2),
        }));

        switch (c)
        {
            case MarkClass.TriangleI:
                Tri(1.25 * s); Tri(0.85 * s); Dot(0.14 * s); break;
            case MarkClass.TriangleII:
                Tri(1.1 * s); Tri(0.75 * s); Dot(0.12 * s); break;
            case MarkClass.TriangleIII:
                Tri(1.0 * s); Dot(0.12 * s); break;
            case MarkClass.TriangleIV:
                Tri(0.9 * s); Circ(0.12 * s); break;
            case MarkClass.Analytic1:
                Tri(0.75 * s); Circ(0.22 * s); Dot(0.08 * s); break;
            case MarkClass.Analytic2:
                Tri(0.75 * s); Dot(0.1 * s); break;
            case MarkClass.Traverse1:
                Circ(0.5 * s); Circ(0.32 * s); Dot(0.1 * s); break;
            case MarkClass.Traverse2:
                Circ(0.5 * s); Dot(0.1 * s); break;
            case MarkClass.Sideline:
                Square(0.8 * s); Dot(0.1 * s); break;
            case MarkClass.LevelI:
            case MarkClass.LevelII:
                // The cross arms reach exactly the outer radius; only LevelI adds the centre dot.
                Circ(0.6 * s); Circ(0.42 * s);
                Ln(-0.6 * s, 0, 0.6 * s, 0); Ln(0, -0.6 * s, 0, 0.6 * s);
                if (c == MarkClass.LevelI) Dot(0.1 * s);
                break;
            case MarkClass.LevelIII:
            case MarkClass.LevelIV:
                Circ(0.5 * s);
                Ln(-0.5 * s, 0, 0.5 * s, 0); Ln(0, -0.5 * s, 0, 0.5 * s);
                if (c == MarkClass.LevelIII) Dot(0.1 * s);
                break;
            // Catches LevelTech and any unlisted value, matching the fallback arms of Short and
            // Name.
            default:
                // Thủy chuẩn kỹ thuật: vòng tròn với một vạch ngang qua tâm.
                Circ(0.45 * s); Ln(-0.45 * s, 0, 0.45 * s, 0);
                break;
        }
        return res;
    }

    /// <summary>Khoảng xa nhất của hình tính từ tâm theo trục X (chưa tính bề rộng nét).</summary>
    public static double Extent(MarkClass c, double s) => Shapes(c, s)
        .SelectMany(p => p.Kind is MarkPrimKind.Circle or MarkPrimKind.Dot
            ? new List<(double X, double Y)> { (p.Points[0].X + p.Radius, 0.0) }
            : p.Points)
        .Max(p => Math.Abs(p.Item1));

    /// <summary>14 tên hạng dựng sẵn cho danh sách chọn.</summary>
    public static readonly string[] GradeNames =
    {
        "Tam giác hạng I", "Tam giác hạng II", "Tam giác hạng III", "Tam giác hạng IV",
        "Giải tích 1", "Giải tích 2",
        "Đường chuyền cấp 1", "Đường chuyền cấp 2", "Đường sườn (khống chế đo vẽ)",
        "Thủy chuẩn hạng I", "Thủy chuẩn hạng II", "Thủy chuẩn hạng III", "Thủy chuẩn hạng IV",
        "Thủy chuẩn kỹ thuật",
    };
}
