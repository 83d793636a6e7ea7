/*
 * Builds an anchored, case-insensitive regex for one drawing from a sheet naming template, then
 * filters a file listing down to PDFs that match it but were not written by the current job.
 * SheetPattern builds the pattern and Find applies it; when no pattern can be built, Find returns
 * an empty list.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace DraneVik.Plugin.Features.Printing.Logic;

/// <summary>
/// Tìm file PDF CŨ của bản vẽ hiện tại — dựa trên mẫu tên
/// ({DWG}_{SỐ TỜ}). Mẫu được giải thành regex theo DWG hiện tại, rồi lọc ra
/// các file khớp mà job hiện tại không ghi.
/// </summary>
public static class StalePdfFinder
{
    /// <summary>
    /// Matches {NAME} or {NAME:arg}; group 1 is the name and group 2 the optional argument, which
    /// SheetPattern never reads.
    /// </summary>
    private static readonly Regex Token = new(@"\{([A-Za-z]+)(?::([^}]+))?\}");

    /// <summary>
    /// Dựng regex NEO trên tên gốc (không .pdf, không path) từ mẫu. DWG thay
    /// tên gốc DWG đã sanitize; STT/Ngay thành \d; LAYOUT/Kho thành đoạn bất kỳ
    /// không chứa dấu phân cách đường dẫn; literal escape.
    /// Trả null nếu mẫu không có {STT} hoặc có token lạ.
    /// </summary>
    public static Regex? SheetPattern(string template, string dwg)
    {
        // The default template contains {STT}, so a blank template never causes a null result.
        if (string.IsNullOrWhiteSpace(template)) template = "{DWG}_{STT}";
        string dwgSan = FileNameBuilder.Sanitize(dwg);
        bool hasStt = false;
        var sb = new StringBuilder("^");
        int pos = 0;
        foreach (Match m in Token.Matches(template))
        {
            sb.Append(Regex.Escape(template.Substring(pos, m.Index - pos)));
            pos = m.Index + m.Length;
            switch (m.Groups[1].Value.ToUpperInvariant())
            {
                case "DWG":
                    sb.Append(Regex.Escape(dwgSan));
                    break;
                case "STT":
                    // Example: template {DWG}_{STT} with a drawing named A1 (if Sanitize leaves it
                    // unchanged) yields ^A1_\d{2,3}$, which matches A1_01 or A1_123 but not A1_1.
                    sb.Append(@"\d{2,3}");
                    hasStt = true;
                    break;
                case "NGAY":
                    sb.Append(@"\d{8}");
                    break;
                case "LAYOUT":
                case "KHO":
                    // Lazy run of one or more characters that excludes backslash and slash, so
                    // this segment cannot span folders.
                    sb.Append("[^\\\\/]+?");
                    break;
                default:
                    return null; // token lạ → từ chối, fail-CLOSED
            }
        }
        sb.Append(Regex.Escape(template.Substring(pos))).Append('$');
        // Without {STT} the pattern has no sheet-number part, so null is returned and Find reports
        // nothing.
        if (!hasStt) return null;
        return new Regex(sb.ToString(), RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
    }

    /// <summary>
    /// Lọc file cũ on-disk: đuôi .pdf, tên gốc khớp mẫu, KHÔNG nằm trong tập job
    /// hiện tại vừa ghi (so theo tên file, không phân biệt hoa thường).
    /// Kết quả sắp xếp tự nhiên theo tên file.
    /// </summary>
    public static List<string> Find(
        string template, string dwg,
        IEnumerable<string> existingFiles, IEnumerable<string> producedFiles)
    {
        Regex? re = SheetPattern(template, dwg);
        if (re == null) return new List<string>();
        var produced = new HashSet<string>(
            producedFiles.Select(f => System.IO.Path.GetFileName(f)),
            StringComparer.OrdinalIgnoreCase);
        return existingFiles
            .Where(f => string.Equals(System.IO.Path.GetExtension(f), ".pdf",
                StringComparison.OrdinalIgnoreCase))
            .Where(f => {
                // Only file names are compared, ignoring folder and case, so a file written by
                // this job under a different path still counts as produced.
                if (produced.Contains(System.IO.Path.GetFileName(f))) return false;
                return re.IsMatch(System.IO.Path.GetFileNameWithoutExtension(f));
            })
            .OrderBy(f => System.IO.Path.GetFileName(f), Survey.Logic.NaturalComparer.Instance)
            .ToList();
    }
}
