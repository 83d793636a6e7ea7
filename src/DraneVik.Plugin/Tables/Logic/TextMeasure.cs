/*
 * Estimates how wide text will be drawn, without a font engine. Width splits the text on '\n',
 * strips diacritics from each line, sums a per-character advance factor, keeps the longest line,
 * and scales the result by text height and a bold factor.
 */
using System;
using System.Text;

namespace DraneVik.Plugin.Features.Tables.Logic;

/// <summary>
/// Ước lượng rộng text khi dựng bảng theo hệ số advance từng ký tự; ký tự ngoài
/// các nhóm đã biết dùng 0.80. Bỏ dấu trước khi đo.
/// </summary>
public static class TextMeasure
{
    /// <summary>Rộng dòng dài nhất theo chiều cao chữ; chữ đậm nhân 1.08.</summary>
    public static double Width(string text, double height, bool bold = false)
    {
        double max = 0;
        // Only '\n' separates lines; each line is measured on its own.
        foreach (var raw in text.Split('\n'))
        {
            double line = 0;
            string s = Strip(raw);
            for (int i = 0; i < s.Length; i++)
                line += Factor(s[i]);
            max = Math.Max(max, line);
        }
        // For example, "Ab" at 2.5 mm is (0.93 + 0.70) × 2.5 = 4.075 mm, or about 4.40 mm when
        // bold.
        return max * height * (bold ? 1.08 : 1.0);
    }

    /// <summary>Hệ số advance theo ký tự (tỉ lệ với chiều cao chữ).</summary>
    public static double Factor(char ch) => ch switch
    {
        >= '0' and <= '9' => 0.78,
        ' ' => 0.39,
        'i' or 'I' or 'j' or 'l' or '.' or ',' or ':' or ';' or '\'' or '|' or '!' or '`' => 0.31,
        'f' or 't' or 'r' or '(' or ')' or '[' or ']' or '-' or '/' or '\\' => 0.45,
        'm' or 'w' or 'M' or 'W' or '@' or '%' => 1.17,
        _ when char.IsUpper(ch) => 0.93,
        _ when char.IsLower(ch) => 0.70,
        _ => 0.80,
    };

    /// <summary>
    /// Bỏ dấu + đổi đ/Đ về d/D trước khi đo.
    /// </summary>
    public static string Strip(string s)
    {
        var sb = new StringBuilder(s.Length);
        // FormD splits accented letters into a base letter plus combining marks, so dropping the
        // NonSpacingMark characters leaves the base letter; "ế" becomes "e".
        string n = s.Normalize(NormalizationForm.FormD);
        for (int i = 0; i < n.Length; i++)
        {
            char ch = n[i];
            if (System.Globalization.CharUnicodeInfo.GetUnicodeCategory(ch)
                == System.Globalization.UnicodeCategory.NonSpacingMark)
                continue;
            // 'đ' has no decomposition, so it is mapped to 'd' by hand.
            sb.Append(ch == 'đ' ? 'd' : ch == 'Đ' ? 'D' : ch);
        }
        return sb.ToString();
    }
}
