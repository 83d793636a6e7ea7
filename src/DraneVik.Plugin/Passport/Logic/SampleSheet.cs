/*
 * Rewrites one text from a template sheet for a new tunnel. A text that is a bare number becomes a
 * renumbered section or the new sheet number. Any other text has its section labels, title, old
 * and new tunnel names and sheet codes replaced, in that order. Each SampleSheet record supplies
 * the strings to look for, and Thuong and Ngam are the two built-in templates.
 */
using System.Collections.Generic;

namespace DraneVik.Plugin.Features.Passport.Logic;

/// <summary>
/// Mẫu tờ nhân bản: các chữ cần thay trên tờ mẫu.
/// </summary>
/// <param name="Block">Tên block.</param>
/// <param name="SampleOld">Chữ trên tờ mẫu thay bằng tên cũ.</param>
/// <param name="SampleNew">Chữ trên tờ mẫu thay bằng tên mới.</param>
/// <param name="SampleTitleTail">Chữ tiêu đề cần thay.</param>
/// <param name="SampleSheetNo">Số tờ gốc.</param>
/// <param name="Sections">Đổi số mặt cắt cũ → mới.</param>
/// <param name="Description">Mô tả mẫu.</param>
/// <param name="TitleIsOld">Tiêu đề lấy tên cũ thay vì tên mới.</param>
/// <param name="SectionTag">Dấu bắt buộc có trong chữ để đổi số mặt cắt; <c>null</c> là không đòi.</param>
public sealed record SampleSheet(
    string Block,
    string[] SampleOld,
    string[] SampleNew,
    string SampleTitleTail,
    string SampleSheetNo,
    IReadOnlyDictionary<int, int> Sections,
    string Description,
    bool TitleIsOld,
    string? SectionTag = null);

/// <summary>Thay chữ trên các tờ mẫu nhân bản.</summary>
public static class ThuongSheetTexts
{
    /// <summary>
    /// First old-name sample of the Thuong template.
    /// </summary>
    public static string SampleOld => Thuong.SampleOld[0];

    /// <summary>
    /// Shortcut that applies the Thuong template.
    /// </summary>
    public static string Apply(string contents, string oldName, string newName,
                               string setCode, string sheetNo) =>
        Apply(Thuong, contents, oldName, newName, setCode, sheetNo);

    public static string Apply(SampleSheet sh, string contents, string oldName,
                               string newName, string setCode, string sheetNo)
    {
        // Every branch returns decoded text, so the caller gets decoded contents even when nothing
        // matched. Plain is the text that is compared and parsed.
        var decoded = SequenceTexts.Decode(contents);
        var plain = SequenceTexts.Plain(decoded);

        // Chữ chỉ là một số: số mặt cắt hoặc số tờ.
        if (int.TryParse(plain, System.Globalization.NumberStyles.Integer,
                         System.Globalization.CultureInfo.InvariantCulture, out var n))
        {
            // With a SectionTag set, only texts that carry the tag are renumbered. A section-map
            // hit takes priority over the sheet-number check.
            if ((sh.SectionTag is null || decoded.Contains(sh.SectionTag))
                && sh.Sections.TryGetValue(n, out var newNo))
                return SequenceTexts.ReplaceNumber(decoded, plain,
                    newNo.ToString(System.Globalization.CultureInfo.InvariantCulture));

            // The template sheet number is replaced only when a new one is given.
            if (plain == sh.SampleSheetNo && sheetNo.Trim().Length > 0)
                return SequenceTexts.ReplaceNumber(decoded, plain, sheetNo.Trim());

            // Numeric texts never get name or code replacement.
            return decoded;
        }

        decoded = System.Text.RegularExpressions.Regex.Replace(
            decoded, @"MẶT CẮT\s*(\d+)\s*-\s*(\d+)", m =>
        {
            var a = int.Parse(m.Groups[1].Value,
                System.Globalization.CultureInfo.InvariantCulture);
            // Only the first number is looked up and written twice: with Thuong, "MẶT CẮT 21 - 21"
            // becomes "MẶT CẮT 1 - 1". An unmapped number keeps the original match.
            return sh.Sections.TryGetValue(a, out var b) ? $"MẶT CẮT {b} - {b}" : m.Value;
        });

        var old = oldName.Trim();
        var @new = newName.Trim();

        var title = sh.TitleIsOld ? old : @new;
        // Blank names skip their replacements. The title is upper-cased with the Vietnamese
        // culture to match the capitalised title on the sheet.
        if (title.Length > 0)
            decoded = decoded.Replace(sh.SampleTitleTail, title.ToUpper(Vi));

        if (old.Length > 0)
            foreach (var s in sh.SampleOld) decoded = decoded.Replace(s, old);
        if (@new.Length > 0)
            foreach (var s in sh.SampleNew) decoded = decoded.Replace(s, @new);

        // Trailing dots are removed so the patterns add exactly one. For example, code "ABC." with
        // sheet "5" turns "HC-X.19" into "ABC.5", with no sheet it becomes "ABC.19", and an empty
        // code leaves "19".
        var code = setCode.Trim().TrimEnd('.');
        // Mã tờ "HC-….số": thay bằng mã bộ, số tờ mới nếu có.
        decoded = System.Text.RegularExpressions.Regex.Replace(
            decoded, @"HC-[^\s{}\\;]*?\.(\d+)(?=$|[}\s])",
            m => (code.Length == 0 ? "" : code + ".")
               + (sheetNo.Trim().Length > 0 ? sheetNo.Trim() : m.Groups[1].Value));
        // Mã dạng "HC-…/số." thay bằng mã bộ.
        decoded = System.Text.RegularExpressions.Regex.Replace(
            decoded, @"HC-[A-Z0-9\-]+[0-9A-Z\.]*/\d+\.(?=$|[}\s])",
            code.Length == 0 ? "" : code + ".");

        return decoded;
    }

    /// <summary>Mẫu ngã ba mở từ lò thượng.</summary>
    public static readonly SampleSheet Thuong = new(
        Block: "ZALDELIA_MAU_NB_THUONG",
        SampleOld: ["Lò thượng TGVT mức -160/-130"],
        SampleNew: [
            "Lò dọc vỉa vách mức -145 block 1",
            "Lò xuyên vỉa mức -145",
        ],
        SampleTitleTail: "LÒ THƯỢNG TGTN MỨC -160/-130 VỈA 11",
        SampleSheetNo: "19",
        Sections: new Dictionary<int, int> { [21] = 1, [22] = 2, [20] = 3 },
        Description: "Chép nguyên tờ mẫu ngã ba nối thông lò thượng TGVT (lò bằng mở từ lò thượng)",
        TitleIsOld: true);

    /// <summary>Mẫu ngã ba lò ngầm mở từ lò bằng.</summary>
    public static readonly SampleSheet Ngam = new(
        Block: "ZALDELIA_MAU_NB_NGAM",
        SampleOld: ["Lò xuyên vỉa mức -120"],
        SampleNew: [
            "Lò ngầm VT mức -120/-130",
            "Lò ngầm TGVT mức -120/-130",
            "Lò ngầm TGVT mức -120/-100",
        ],
        SampleTitleTail: "LÒ NGẦM VẬN TẢI MỨC -120/-130",
        SampleSheetNo: "",
        Sections: new Dictionary<int, int> { [2] = 1, [3] = 2, [1] = 3 },
        Description: "Chép nguyên tờ mẫu ngã ba bục lò ngầm vận tải (lò ngầm mở từ lò bằng)",
        TitleIsOld: false,
        SectionTag: @"\T1.1;");

    /// <summary>
    /// Vietnamese culture used to upper-case titles.
    /// </summary>
    static readonly System.Globalization.CultureInfo Vi =
        System.Globalization.CultureInfo.GetCultureInfo("vi-VN");
}
