/*
 * Reads elevation numbers from label text, writes new values back in the label's own style, and
 * gives a reference point offset from a label position. TryParse accepts an optional H= or Z=
 * prefix, a comma or dot decimal separator and an m suffix. Reformat puts the new number in place
 * of the first number found in the old text.
 */
using System.Globalization;
using System.Text.RegularExpressions;

namespace DraneVik.Plugin.Features.OpenPit.Logic;

/// <summary>
/// Đọc/ghi giá trị cao độ trong text: TryParse chấp nhận tiền tố (H/Z =)
/// và hậu tố m; Reformat ghi lại theo định dạng của text cũ.
/// </summary>
public static class ElevationText
{
    private static readonly Regex Num = new(
        @"^\s*(?:[HhZz]\s*=\s*)?([-+]?\d+(?:[.,]\d+)?)\s*(?:m)?\s*$",
        RegexOptions.Compiled);

    public static bool TryParse(string? text, out double value)
    {
        value = 0;
        if (string.IsNullOrWhiteSpace(text)) { return false; }
        var m = Num.Match(text);
        if (!m.Success) { return false; }
        // The comma is changed to a dot before invariant parsing, so "Z = -11,95 m" gives -11.95.
        return double.TryParse(m.Groups[1].Value.Replace(',', '.'),
            NumberStyles.Float, CultureInfo.InvariantCulture, out value);
    }

    // Điểm gốc từ nhãn: lùi nửa chiều cao chữ theo X, một chiều cao chữ theo Y.
    public static (double ex, double ey) ProxyPointFromDecimalLabel(
        double labelX, double labelY, double textHeight)
        => (labelX - 0.5 * textHeight, labelY - 1.0 * textHeight);

    /// <summary>Ghi giá trị mới theo số chữ số thập phân và dấu thập phân của text cũ:
    /// "-11.95m" → "-20.12m", "-1195" → "-2012".</summary>
    public static string Reformat(string old, double v)
    {
        var m = Regex.Match(old, @"([-+]?\d+)(?:([.,])(\d+))?");
        int dec = !m.Success ? 2
                : m.Groups[3].Success ? m.Groups[3].Value.Length : 0;
        string sep = m.Success && m.Groups[2].Success ? m.Groups[2].Value : ".";
        string s = v.ToString("0." + new string('0', Math.Max(dec, 0)),
            CultureInfo.InvariantCulture).Replace(".", sep);
        // When the old text has no decimals the value is rounded instead, so "-1195" with -2012.4
        // gives "-2012".
        if (dec == 0) { s = Math.Round(v).ToString(CultureInfo.InvariantCulture); }
        // Text around the matched number, such as a prefix or the m suffix, is kept; if old holds
        // no number, the bare formatted value is returned.
        return m.Success ? old[..m.Index] + s + old[(m.Index + m.Length)..] : s;
    }
}
