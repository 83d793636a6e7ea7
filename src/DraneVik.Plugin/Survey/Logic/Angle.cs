using System.Globalization;
using System.Text.RegularExpressions;

namespace DraneVik.Plugin.Features.Survey.Logic;

public static class Angle
{
    public const double Rho = 180.0 / Math.PI;          // 57.2957795130823 °/rad
    public const double SecPerRad = 180.0 / Math.PI * 3600.0;

    public static double ToRad(double deg) => deg / Rho;
    public static double ToDeg(double rad) => rad * Rho;

    /// <summary>Chuẩn hóa về [0, 360).</summary>
    public static double Norm360(double deg)
    {
        // C# % keeps the sign, so −30 stays −30 and is shifted to 330. The last test catches a
        // tiny negative such as −1e-14, whose sum with 360 rounds to 360.0, and returns 0 for it.
        double d = deg % 360.0;
        if (d < 0) d += 360.0;
        return d >= 360.0 ? 0.0 : d;
    }

    /// <summary>Chuẩn hóa về (-180, 180].</summary>
    public static double Norm180(double deg)
    {
        // 180 stays 180, 190 becomes −170, and −180 becomes 180.
        double d = Norm360(deg);
        return d > 180.0 ? d - 360.0 : d;
    }

    /// <summary>
    /// Group 1 is the sign, 2 the degrees (which need a °, d or º marker), 3 the minutes and 4 the
    /// seconds; the minute and second markers are optional, and IgnoreCase also accepts D, M and S.
    /// </summary>
    static readonly Regex Dms = new(@"^\s*([-+])?\s*
        (\d+(?:\.\d+)?)\s*(?:°|d|º)\s*
        (?:(\d+(?:\.\d+)?)\s*(?:'|′|m)?\s*)?
        (?:(\d+(?:\.\d+)?)\s*(?:""|″|''|s)?)?\s*$",
        RegexOptions.IgnorePatternWhitespace | RegexOptions.IgnoreCase | RegexOptions.Compiled);

    /// <summary>
    /// Đọc góc ở các dạng phổ biến:
    /// "45.30.15" (độ.phút.giây), "45°30'15\"", "45 30 15", "45°30.25'" (phút lẻ),
    /// "45.5" (độ lẻ), "50g" (grad). Trả false nếu không đọc được.
    /// Số có từ ba thành phần nối bằng dấu chấm luôn là độ.phút.giây, kể cả "0.48.00" = 0°48'00";
    /// độ lẻ viết "45.50".
    /// </summary>
    public static bool TryParse(string? text, out double degrees)
    {
        degrees = 0;
        if (string.IsNullOrWhiteSpace(text))
            return false;

        // Commas become dots first, so "45,5" and "45,30,15" follow the same rules as their dotted
        // forms.
        string s = text.Trim().Replace(',', '.');

        // Góc grad (hậu tố g) → độ: 0.9° mỗi gon.
        if (s.EndsWith('g') || s.EndsWith('G'))
        {
            // s[..^1] drops the suffix before parsing, so "50g" gives 45°.
            if (!double.TryParse(s[..^1], NumberStyles.Float, CultureInfo.InvariantCulture, out var gon))
                return false;
            degrees = gon * 0.9;
            return true;
        }

        var m = Dms.Match(s);
        // A match is accepted only if minutes or seconds were found or the text holds °, d or D;
        // otherwise parsing carries on below.
        if (m.Success && (m.Groups[3].Success || m.Groups[4].Success || s.Contains('°') || s.Contains('d') || s.Contains('D')))
        {
            return FromParts(m.Groups[1].Value == "-", m.Groups[2].Value,
                m.Groups[3].Value, m.Groups[4].Value, out degrees);
        }

        // In the remaining forms the sign is read once from the front, and FromParts applies it to
        // the whole angle, so "-45 30" gives −45.5.
        bool neg = s.StartsWith('-');
        string body = s.TrimStart('-', '+').Trim();

        // 45 30 15  hoặc  45 30.25
        var parts = body.Split([' ', '\t'], StringSplitOptions.RemoveEmptyEntries);
        if (parts.Length is 2 or 3)
        {
            return FromParts(neg, parts[0], parts[1], parts.Length == 3 ? parts[2] : "", out degrees);
        }

        // 45.30.15 / 45.50.30.5 / 0.48.00
        var dot = body.Split('.');
        // Two dot parts such as "45.50" skip this branch and are read below as decimal degrees
        // 45.5; five parts "45.30.15.5.6" give seconds "15.56".
        if (dot.Length >= 3)
        {
            // Từ thành phần thứ tư trở đi là phần lẻ của giây: "45.30.15.5" → 15.5".
            string sec = dot.Length == 3 ? dot[2] : dot[2] + "." + string.Join("", dot.Skip(3));
            return FromParts(neg, dot[0], dot[1], sec, out degrees);
        }

        // số thực thuần
        if (double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out var v))
        {
            degrees = v;
            return true;
        }
        return false;
    }

    public static double Parse(string? text)
    {
        if (!TryParse(text, out var d))
            throw new FormatException($"Không đọc được góc \"{text}\" (ví dụ: 45.30.15 hoặc 45°30'15\" hoặc 45.5)");
        return d;
    }

    static bool FromParts(bool neg, string d, string m, string s, out double degrees)
    {
        degrees = 0;
        double dd, mm = 0, ss = 0;
        if (!double.TryParse(d, NumberStyles.Float, CultureInfo.InvariantCulture, out dd)) return false;
        // Phút/giây: rỗng = 0, nhưng nếu có nội dung mà không đọc được thành số
        // ("45.WW.15") thì là lỗi, không coi là 0 âm thầm.
        if (m.Length > 0 && !double.TryParse(m, NumberStyles.Float, CultureInfo.InvariantCulture, out mm)) return false;
        if (s.Length > 0 && !double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out ss)) return false;
        // Minutes and seconds must lie in [0, 60), while degrees have no limit; 45, 30, 15 gives
        // 45 + 0.5 + 0.004167 = 45.504167.
        if (mm >= 60 || ss >= 60 || mm < 0 || ss < 0) return false;
        degrees = (dd + mm / 60.0 + ss / 3600.0) * (neg ? -1 : 1);
        return true;
    }

    /// <summary>
    /// Ghi theo dd°mm'ss.s". Giây được làm tròn trước khi tách độ/phút nên không ra 60":
    /// 44°59'59.99" → "45°00'00.0\"".
    /// </summary>
    public static string ToDms(this double degrees, int secDecimals = 1)
    {
        bool neg = degrees < 0;
        double total = Math.Abs(degrees);
        double quantum = Math.Pow(10, secDecimals);
        // With one decimal, 44°59'59.99" is 161999.99 s; scaled that is 1619999.9, which rounds to
        // 1620000, so the result is 162000 s, exactly 45°.
        double seconds = Math.Round(total * 3600.0 * quantum) / quantum;
        // The 1e-12 stops Floor from losing a whole unit when the division lands just below an
        // integer; the clamp on s guards the same rounding error in the other direction.
        long d = (long)Math.Floor(seconds / 3600.0 + 1e-12);
        double rest = seconds - d * 3600.0;
        long m = (long)Math.Floor(rest / 60.0 + 1e-12);
        double s = rest - m * 60.0;
        if (s < 0) s = 0;
        string fmt = secDecimals > 0 ? "00." + new string('0', secDecimals) : "00";
        string ss = s.ToString(fmt, CultureInfo.InvariantCulture);
        return $"{(neg ? "-" : "")}{d}°{m:00}'{ss}\"";
    }

    /// <summary>Dạng độ.phút.giây nối bằng dấu chấm, ví dụ 45.30.15.</summary>
    public static string ToDotted(double degrees, int secDecimals = 0)
    {
        return ToDms(degrees, secDecimals).Replace("°", ".").Replace("'", ".").Replace("\"", "");
    }
}
