/*
 * The inputs of the coordinate-grid window, kept per user between runs.
 */
using DraneVik.Plugin.Core;
using DraneVik.Plugin.Features.Cartography.Logic;
using DraneVik.Plugin.Features.Survey.Logic;

namespace DraneVik.Plugin.Features.Survey.UI;

/// <summary>Thông số Lưới toạ độ để in (lưu theo người dùng).</summary>
public sealed class CoordGridSettings
{
    const string Key = "luoi-km";

    public int Scale { get; set; } = 1000;
    /// <summary>Grid step (m); 0 = 10 cm of paper.</summary>
    public double StepM { get; set; }
    public GridKind Kind { get; set; }
    public double CrossMm { get; set; } = 10;
    public GridLabelMode Labels { get; set; }
    public double TextMm { get; set; } = 2;
    /// <summary>0 two corners, 1 drawing extents, 2 polyline, 3 an area frame, 4 typed corners.</summary>
    public int Area { get; set; }
    public double N0 { get; set; }
    public double E0 { get; set; }
    public double N1 { get; set; }
    public double E1 { get; set; }
    public bool Round { get; set; }

    /// <summary>The step used: StepM, or Scale / 10 when StepM is 0.</summary>
    [System.Text.Json.Serialization.JsonIgnore] public double Step => StepM > 0 ? StepM : Scale / 10.0;

    public static CoordGridSettings Load() => SettingsStore.Load<CoordGridSettings>(Key);
    public void Save() => SettingsStore.Save(Key, this);
}
