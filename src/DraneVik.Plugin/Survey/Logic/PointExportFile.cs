/*
 * Prepares surveyed points for export and writes them as delimited text. Prepare orders the named
 * points and names the unnamed ones. Format then writes one CRLF-ended line per point with
 * invariant-culture numbers, clamping the decimals value it is given.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace DraneVik.Plugin.Features.Survey.Logic;

/// <summary>Một điểm lúc ghi ra file.</summary>
public sealed record ExportPoint(string Name, double E, double N, double Z, string Code);

/// <summary>Thiết lập xuất điểm: thứ tự tọa độ và số chữ số thập phân.</summary>
public sealed class PointExportSettings
{
    public ExportOrder Order { get; set; }
    /// <summary>
    /// This is not clamped here; Format clamps it to 0–8.
    /// </summary>
    public int Decimals { get; set; } = PointExportFile.DefaultDecimals;
}

public static class PointExportFile
{
    /// <summary>Số chữ số thập phân mặc định.</summary>
    public const int DefaultDecimals = 3;
    /// <summary>Số chữ số thập phân tối đa.</summary>
    public const int MaxDecimals = 8;

    public static int ClampDecimals(int decimals) => Math.Min(Math.Max(decimals, 0), MaxDecimals);

    /// <summary>Điểm có tên giữ nguyên tên, xếp tên số trước theo giá trị rồi theo tên.
    /// Điểm không tên được đặt tên D1, D2… (bỏ qua tên đã dùng), xếp theo N giảm dần rồi E.</summary>
    public static List<ExportPoint> Prepare(IEnumerable<ExportPoint> points)
    {
        // Numeric names sort first by value, and other names follow by name, with ties compared
        // case-insensitively: "10", "2", "A" become 2, 10, A. Any non-empty name counts, even one
        // of only spaces.
        var result = points.Where(p => p.Name.Length > 0)
            .OrderBy(p => SortKey(p.Name)).ThenBy(p => p.Name, StringComparer.OrdinalIgnoreCase).ToList();

        var named = new HashSet<string>(result.Select(p => p.Name), StringComparer.OrdinalIgnoreCase);
        var n = 0;
        foreach (var p in points.Where(p => p.Name.Length == 0).OrderByDescending(p => p.N).ThenBy(p => p.E))
        {
            string name;
            // Generated names skip any existing name, case-insensitively, so an existing "d2"
            // makes the second unnamed point D3. The rising counter alone keeps generated names
            // apart.
            do name = "D" + (++n).ToString(CultureInfo.InvariantCulture); while (named.Contains(name));
            result.Add(p with { Name = name });
        }
        return result;
    }

    /// <summary>Tên là số thì xếp trước theo giá trị; còn lại xếp sau.</summary>
    private static (int Group, double Number) SortKey(string name)
        => double.TryParse(name, NumberStyles.Float, CultureInfo.InvariantCulture, out var n) ? (0, n) : (1, 0);

    /// <summary>Mỗi điểm một dòng: tên, 2 tọa độ ngang theo thứ tự đã chọn, Z, mã – ngăn bởi sep.</summary>
    public static string Format(IEnumerable<ExportPoint> points, ExportOrder order, char sep = ',', int decimals = DefaultDecimals)
    {
        decimals = ClampDecimals(decimals);
        // Decimals 3 gives "0.000", and 0 gives "0" with no decimal point.
        var fmt = decimals == 0 ? "0" : "0." + new string('0', decimals);
        string N(double v) => v.ToString(fmt, CultureInfo.InvariantCulture);
        var sb = new System.Text.StringBuilder();
        foreach (var p in points)
        {
            // The enum's default value writes N before E; any other value writes E first.
            var (first, second) = order != default(ExportOrder)
                ? (p.E, p.N) : (p.N, p.E);
            sb.Append(Clean(p.Name, sep)).Append(sep).Append(N(first)).Append(sep).Append(N(second)).Append(sep).Append(N(p.Z)).Append(sep).Append(Clean(p.Code, sep)).Append("\r\n");
        }
        return sb.ToString();
    }
    /// <summary>
    /// Trims the field and turns the separator, CR, LF and tab into spaces so a field cannot split
    /// a line or column. With ',', "A,1" becomes "A 1".
    /// </summary>
    private static string Clean(string s, char sep) => new(s.Trim().Select(c => c == sep || c == '\r' || c == '\n' || c == '\t' ? ' ' : c).ToArray());
}

/// <summary>Một đường nối các điểm theo tên.</summary>
public sealed record JoinLine(int Line, List<string> Names, bool Closed);
