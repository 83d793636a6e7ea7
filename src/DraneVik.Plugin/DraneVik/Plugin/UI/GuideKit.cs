/*
 * Provides shorthand builders for lesson content blocks and a word search over lesson text that
 * ignores accents and letter case. A search folds the query once with Words, then tests each
 * lesson's text with Matches, which folds that text the same way.
 */
namespace DraneVik.Plugin.UI;
/// <summary>Hàm dựng nhanh các khối nội dung bài hướng dẫn.</summary>
public static class G
{
    public static GuideBlock H(string text) => new(GuideKind.Heading, text);
    public static GuideBlock P(string text) => new(GuideKind.Text, text);
    /// <summary>
    /// A Step has no command and shows "Làm ngay" unless the caller passes other values, while Cmd
    /// always sets a command and the "Chạy" label.
    /// </summary>
    public static GuideBlock Step(string text, string? command = null, string action = "Làm ngay",
        string? cmd = null, string? Cmd = null, string? button = null, string? cta = null, string? RunLabel = null,
        string? CmdLabel = null, string? btn = null) =>
        new(GuideKind.Step, text, command ?? cmd ?? Cmd, button ?? cta ?? RunLabel ?? CmdLabel ?? btn ?? action);
    public static GuideBlock Tip(string text) => new(GuideKind.Tip, text);
    public static GuideBlock Warn(string text) => new(GuideKind.Warning, text);

    /// <summary>Gợi ý lệnh thuần (khối Command, nút "Chạy").</summary>
    public static GuideBlock Cmd(string command, string text) => new(GuideKind.Command, text, command, "Chạy");
}

/// <summary>Bỏ dấu + so khớp từ rời cho ô tìm kiếm Kho bài.</summary>
public static class GuideSearch
{
    /// <summary>Bỏ dấu + đưa về chữ thường (Đ/đ → "d").</summary>
    public static string Fold(string s)
    {
        if (string.IsNullOrEmpty(s)) return "";
        var sb = new System.Text.StringBuilder(s.Length);
        // FormD splits accented letters into a base letter plus combining marks, which the loop
        // drops. Đ/đ has no decomposition, so it is mapped by hand: "Đường" becomes "duong".
        string d = s.Normalize(System.Text.NormalizationForm.FormD);
        foreach (char c in d)
            if (System.Globalization.CharUnicodeInfo.GetUnicodeCategory(c)
                != System.Globalization.UnicodeCategory.NonSpacingMark)
                sb.Append(c is 'Đ' or 'đ' ? 'd' : char.ToLowerInvariant(c));
        return sb.ToString();
    }

    /// <summary>Cắt ô tìm kiếm thành từ (dấu phẩy/chấm phẩy/khoảng trắng) ĐÃ Fold — dựng MỘT
    /// lần rồi truyền vào từng bài qua <see cref="Matches"/>.</summary>
    public static string[] Words(string query) =>
        Fold(query).Split([' ', '\t', ',', ';'],
            System.StringSplitOptions.RemoveEmptyEntries);

    /// <summary>Khớp ĐỦ mọi từ — so khớp không dấu, không phân biệt HOA/thường.</summary>
    public static bool Matches(string text, System.Collections.Generic.IReadOnlyList<string> words)
    {
        // An empty word list, as from a blank or separator-only query, matches every lesson.
        if (words.Count == 0) return true;
        string folded = Fold(text);
        if (folded.Length == 0) return false;
        foreach (string word in words)
            if (folded.IndexOf(word, System.StringComparison.Ordinal) < 0) return false;
        return true;
    }
}
