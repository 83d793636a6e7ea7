/*
 * Keeps the last rock code, label and quality seam across sessions through SettingsStore under a
 * fixed key, so a dialog can open with them already filled in.
 */
using System.Text.Json.Serialization;
using DraneVik.Plugin.Core;

namespace DraneVik.Plugin.Features.Geology;

/// <summary>Tô đá — lần dùng trước, để mở dialog là thấy sẵn số hiệu đã nhớ.</summary>
public sealed class GeoRecent
{
    private const string FileName = "dia-chat-gan-nhat";

    public static GeoRecent Load() => SettingsStore.Load<GeoRecent>(FileName);
    public void Save() => SettingsStore.Save(FileName, this);

    /// <summary>
    /// These initial values apply until Load or a caller replaces them.
    /// </summary>
    public int RockCode { get; set; } = 10;
    public string RockLabel { get; set; } = "";
    public string QualitySeam { get; set; } = "";
}
