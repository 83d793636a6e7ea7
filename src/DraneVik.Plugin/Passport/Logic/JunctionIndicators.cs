/*
 * Builds the new roadway's indicator table as numbered rows. It mixes values computed from the
 * junction spec and opening layout with hand-entered values from IndicatorInputs.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

namespace DraneVik.Plugin.Features.Passport.Logic;

/// <summary>Đầu vào nhập tay của bảng chỉ tiêu lò mới.</summary>
public sealed record IndicatorInputs
{
    public double PlannedLength { get; init; }
    /// <summary>
    /// Hand-entered values stay strings and go into the table verbatim; the defaults use a comma
    /// decimal to match vi-VN output.
    /// </summary>
    public string TimberPerMeter { get; init; } = "0,2";
    public string MeshPerMeter { get; init; } = "24";
    public string TiesPerSupport { get; init; } = "05";
    public string DuctPerMeter { get; init; } = "1";
    public string Lagging { get; init; } = "NT theo thực tế";
    /// <summary>
    /// Rows uses this when no inputs are passed.
    /// </summary>
    public static readonly IndicatorInputs Default = new();
}

/// <summary>
/// Auto is true for values computed from the spec or layout and false for hand-entered ones.
/// </summary>
public sealed record IndicatorRow(int No, string Name, string Unit, string Value, bool Auto);

public static class JunctionIndicators
{
    private static readonly System.Globalization.CultureInfo Vi = System.Globalization.CultureInfo.GetCultureInfo("vi-VN");

    /// <summary>Bảng chỉ tiêu lò mới. Ô nhập tay lấy từ IndicatorInputs.</summary>
    public static List<IndicatorRow> Rows(JunctionSpec spec, OpeningLayout opening, IndicatorInputs? inputs = null)
    {
        var o = inputs ?? IndicatorInputs.Default;
        var np = spec.NewProfile;
        // NewStep divided by 1000: 700 becomes 0.7, which row 3 shows and row 6 inverts to 1.43.
        double snKm = spec.NewStep / 1000.0;

        int vt = opening.Beams.Count;
        return
        [
            new(1, "Chiều dài đường lò dự kiến", "m",
                o.PlannedLength > 0 ? Ni(o.PlannedLength) : "", false),
            new(2, "Tiết diện đào chống", "m²", Ni(np.NominalArea, "0.0#"), true),
            new(3, "Tiến độ chống", "m/vì", Ni(snKm, "0.##"), true),
            new(4, "Chỉ tiêu gỗ cho 1m lò", "m³/m", o.TimberPerMeter, false),
            new(5, "Chèn thép Ø6", "tấm/m", o.MeshPerMeter, false),
            new(6, "Chỉ tiêu vì chống đội cho 1m lò", "vì/m", snKm > 0 ? Ni(1.0 / snKm, "0.##") : "", true),
            new(7, "Số lượng thanh giằng", "Thanh/vì", o.TiesPerSupport, false),
            new(8, "Tiêu hao ống gió", "m/m", o.DuctPerMeter, false),
            new(9, "Dầm " + opening.Options.BeamSteel + " (" + Ni(opening.Options.BeamLength / 1000, "0.##") + "m/thanh) treo điểm mở", "thanh", vt.ToString(Vi), true),
            new(10, "Gông móc treo điểm mở", "Bộ", opening.HookCount.ToString(Vi), true),
            new(11, "Gông đầu cột", "cái/vì", (2 * Math.Max(0, np.JointGongs)).ToString(Vi), true),
            new(12, "Gỗ chèn", "m³/m", o.Lagging, false),
        ];
    }

    /// <summary>
    /// Formats with the vi-VN culture, so 0.7 prints as "0,7".
    /// </summary>
    internal static string Ni(double v, string fmt = "0.##") => v.ToString(fmt, Vi);
}
