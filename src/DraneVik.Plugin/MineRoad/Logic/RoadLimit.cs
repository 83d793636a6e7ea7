namespace DraneVik.Plugin.Features.MineRoad.Logic;

/// <summary>
/// Một trị số giới hạn theo tiêu chuẩn, kèm trích dẫn và ghi chú.
/// </summary>
public sealed record RoadLimit(double Value, string Cite, string Note = "")
{
    /// <summary>"6.4 %" / "26.5 km/h".</summary>
    public string Text(string unit, int dec = 2) =>
        Value.ToString("0." + new string('#', dec), System.Globalization.CultureInfo.InvariantCulture) + unit;
}
