/*
 * Builds the seam column and the parameter text drawn beside a longwall profile from seam
 * structure data. Column stacks structure layers upward from a base elevation, scaling thicknesses
 * into drawing units, and ParamLines formats seam name, structure formula, thicknesses, ratio and
 * optional ash and measured height as text lines. LongwallSeamColumn carries the station, seam,
 * work, factor and parameter switch chosen for this column.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using DraneVik.Plugin.Features.Geology.Reserve.Logic;

namespace DraneVik.Plugin.Features.Survey.Logic;

/// <summary>Tùy chọn cột vỉa chi tiết trên trắc dọc lò chợ.</summary>
public sealed class LongwallSeamColumn
{
    public string Station { get; set; } = "";
    public string Seam { get; set; } = "";
    public string Work { get; set; } = "";
    public double Factor { get; set; } = 1;
    public bool Params { get; set; } = true;
}

/// <summary>
/// Trắc dọc chi tiết vỉa than — cột vỉa lấy theo bảng kết cấu vỉa và dòng tham số vỉa.
/// </summary>
public static class LongwallSeam
{
    private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

    /// <summary>Cột vỉa (mã, đáy, đỉnh, bề dày) từ DƯỚI LÊN — lớp trải tuần tự đáy lên đỉnh.</summary>
    public static List<(int Code, double Bottom, double Top, double Thickness)> Column(
        IReadOnlyList<StructLayer> roofFirst, double bottom, double unit)
    {
        var list = new List<(int, double, double, double)>();
        double y = bottom;
        // Layers arrive roof first and are reversed to stack from the floor; layers with thickness
        // zero or below are left out. Roof-first thicknesses 1.0, 0, 2.0 with bottom 100 and unit
        // 10 give 100–120 then 120–130, with Thickness kept unscaled.
        foreach (StructLayer l in roofFirst.Where(l => l.Thickness > 0).Reverse())
        {
            double h = l.Thickness * unit;
            list.Add((l.Code, y, y + h, l.Thickness));
            y += h;
        }
        return list;
    }

    /// <summary>
    /// Dòng tham số vỉa: tên vỉa, công thức kết cấu, bề dày, hệ số.
    /// <paramref name="measuredHeight"/> = chiều cao khấu đo từ gương.
    /// </summary>
    public static List<string> ParamLines(string seam, StructWork w, StructSummary s, double? measuredHeight)
    {
        var lines = new List<string>
        {
            ("Vỉa " + seam.Trim() + " — " + w.Name.Trim()).Trim(),
            s.Formula,
            $"m_c = {F(s.Total)} m · m_t = {F(s.Coal)} m · m_k = {F(s.Parting)} m",
            "K = " + s.Ratio.ToString("0.00", Inv) +
                (s.Ash is { } a ? " · Ak = " + a.ToString("0.0", Inv) + " %" : ""),
        };
        if (measuredHeight is double mh)
            lines.Add($"Chiều cao khấu đo {F(mh)} m (chênh {(mh - s.Total).ToString("+0.00;-0.00;0.00", Inv)} m so m_c)");
        return lines;
    }

    private static string F(double v) => v.ToString("0.00", Inv);
}
