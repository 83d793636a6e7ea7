/*
 * Rewrites one text string of the template drawing for a renumbering and renaming run. SectionMap
 * and SheetMap turn the chosen sheets into old-to-new number maps, which Apply then uses for each
 * text together with its height. Apply decodes \U+XXXX escapes and strips formatting codes to test
 * whether the text is only a number. It then either renumbers that number, or rewrites section
 * labels, names, the set code, the beam steel and known typos.
 */
namespace DraneVik.Plugin.Features.Passport.Logic;

using System.Globalization;
using System.Text.RegularExpressions;

/// <summary>Sửa TEXT/MTEXT của bản vẽ mẫu theo một lần đổi — thuần, không gọi AutoCAD.
/// Mã \U+XXXX được giải trước khi thay để chữ tiếng Việt so khớp được.</summary>
public static class SequenceTexts
{
    public const int SampleFirstSheet = 12;
    public const string SampleNewName = "Lò dọc vỉa vách mức -145 block 1";
    public const string SampleNewTitle = "LÒ DỌC VỈA VÁCH MỨC -145 BLOCK 1 VỈA 11";
    public const string SampleOldName = "Lò xuyên vỉa mức -145";
    public const string SampleCode = "HC-DVV-145B1.V11/26.";
    public const double SheetNoHeight = 122;
    public const double CutNoHeight = 150;

    /// <summary>Số mặt cắt trên bản mẫu → số mới, đánh liên tiếp từ first theo các tờ đã chọn (1..6).</summary>
    public static Dictionary<int, int> SectionMap(IEnumerable<int> sheets, int first)
    {
        // Example: sheets {2, 1} with first = 20 map sheet 1's sections 4, 5, 6 to 20, 21, 22 and
        // sheet 2's sections 7, 8, 9 to 23, 24, 25. Sheets outside 1..6 and repeated sheets are
        // ignored.
        var m = new Dictionary<int, int>();
        int n = first;
        foreach (var s in sheets.Where(s => s is >= 1 and <= 6).Distinct().OrderBy(s => s))
            foreach (var c in SectionsBySheet[s - 1])
                m[c] = n++;
        return m;
    }

    /// <summary>Số tờ trên bản mẫu → số mới, đánh liên tiếp từ first theo các tờ đã chọn (1..6).</summary>
    public static Dictionary<int, int> SheetMap(IEnumerable<int> sheets, int first)
    {
        // Example: sheets {1, 3} with first = 5 give 12 → 5 and 14 → 6.
        var m = new Dictionary<int, int>();
        int n = first;
        foreach (var s in sheets.Where(s => s is >= 1 and <= 6).Distinct().OrderBy(s => s))
            m[SampleFirstSheet + s - 1] = n++;                 // tờ 1 trên khung là 12
        return m;
    }

    public static string Decode(string s) => Regex.Replace(s, @"\\U\+([0-9A-Fa-f]{4})", m => ((char)int.Parse(m.Groups[1].Value, NumberStyles.HexNumber)).ToString());

    /// <summary>
    /// Removes codes ending in a semicolon, the \L \O \K \P toggles and braces. Example:
    /// "{\H2.5;12}" becomes "12".
    /// </summary>
    public static string Plain(string s) => Regex.Replace(Regex.Replace(s, @"\\[A-Za-z][^;\\{}]*;", ""), @"\\[LlOoKkP]", "").Replace("{", "").Replace("}", "").Trim();

    public static string Apply(string contents, double height, SequenceSettings st,
                               Dictionary<int, int> sections, Dictionary<int, int> sheets)
    {
        var s = Decode(contents);
        var plain = Plain(s);
        // A text that is only a number is renumbered by its height: about 122 means a sheet number
        // and about 150 a section number, within 5 units. Unmapped numbers come back unchanged but
        // decoded.
        if (int.TryParse(plain, NumberStyles.Integer, CultureInfo.InvariantCulture, out int old))
        {
            if (Math.Abs(height - SheetNoHeight) < 5 && sheets.TryGetValue(old, out int n))
                return ReplaceNumber(s, plain, n.ToString(CultureInfo.InvariantCulture));
            if (Math.Abs(height - CutNoHeight) < 5 && sections.TryGetValue(old, out int m))
                return ReplaceNumber(s, plain, m.ToString(CultureInfo.InvariantCulture));
            return s;
        }

        s = Regex.Replace(s, @"MẶT CẮT\s*(\d+)\s*-\s*(\d+)", m =>
        {
            int a = int.Parse(m.Groups[1].Value, CultureInfo.InvariantCulture);
            int b = int.Parse(m.Groups[2].Value, CultureInfo.InvariantCulture);
            // Numbers with no entry in the map stay as they are, and the spacing always becomes "a
            // - b".
            return $"MẶT CẮT {(sections.TryGetValue(a, out int x) ? x : a)} - {(sections.TryGetValue(b, out int y) ? y : b)}";
        });

        var newName = st.NewName.Trim();
        var oldName = st.OldName.Trim();
        if (newName.Length > 0)
            s = s.Replace(SampleNewTitle, newName.ToUpper(Vi)).Replace(SampleNewName.ToUpper(Vi), newName.ToUpper(Vi)).Replace(SampleNewName, newName);
        if (oldName.Length > 0) s = s.Replace(SampleOldName, oldName);

        var set = st.SetCode.Trim();
        // An empty set code deletes the sample code; otherwise trailing dots collapse to one, so
        // "ABC.." becomes "ABC.".
        s = s.Replace(SampleCode, set.Length == 0 ? "" : $"{set.TrimEnd('.')}.");

        if (st.BeamSteel.Trim().Length > 0) s = s.Replace("Thanh dầm CBII-22", $"Thanh dầm {st.BeamSteel.Trim()}");
        foreach (var (a, b) in Typos) s = s.Replace(a, b);
        return s;
    }

    /// <summary>Tiêu đề sáu tờ của bộ.</summary>
    public static readonly string[] SheetTitles =
    {
        "Vì số 1 — vì bắt mép (khi chưa dùng dầm conson)",
        "Vì số 2 (khi chưa dùng dầm conson)",
        "Có dầm conson — bước 1, 2",
        "Có dầm conson — bước 3, 4",
        "Gương lở rời — khoan nổ mìn phần hông",
        "Gương lở rời — căn cuốc thủ công cả gương",
    };
    public static readonly int[][] SectionsBySheet =
    {
        [4, 5, 6], [7, 8, 9], [10, 11], [12, 13], [14, 15, 16], [17, 18, 19],
    };

    /// <summary>Lỗi chính tả trong bản mẫu và chữ thay.</summary>
    public static readonly IReadOnlyList<(string, string)> Typos = new[]
    {
        ("XÁC TẢI", "XÚC TẢI"), ("HÀM LƯỢNG KHI,", "HÀM LƯỢNG KHÍ,"), ("CĂN TẨY HÔNG", "CĂN TỈA HÔNG"),
    };

    private static readonly CultureInfo Vi = CultureInfo.GetCultureInfo("vi-VN");

    /// <summary>Thay số hiển thị, bỏ qua các mã định dạng kết thúc bằng dấu chấm phẩy.</summary>
    internal static string ReplaceNumber(string s, string plain, string with) =>
        Regex.Replace(s, @"\\[A-Za-z][^;\\{}]*;|" + Regex.Escape(plain),
                      x => x.Value == plain ? with : x.Value);
}
