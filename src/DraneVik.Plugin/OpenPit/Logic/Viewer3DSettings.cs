/*
 * Keeps the 3D viewer's display mode and palette index under one named settings entry, clamping
 * the index whenever it is read or written. It picks a colour for each surface by offsetting from
 * the chosen palette entry, and turns a triangle mesh's heights into per-vertex cavity shades.
 */
using System;
using System.Collections.Generic;
using DraneVik.Plugin.Core;

namespace DraneVik.Plugin.Features.OpenPit.Logic;

public sealed class Viewer3DSettings
{
    /// <summary>"Solid" | "ToMau".</summary>
    public string Kieu { get; set; } = "Solid";

    /// <summary>
    /// Mau holds an index into Viewer3DStyle.Colors; Load and Save reset any out-of-range value to
    /// 0.
    /// </summary>
    public int Mau { get; set; }
}

/// <summary>A named solid colour for the 3D viewer.</summary>
public sealed record SolidColor(string Name, byte R, byte G, byte B);

public static class Viewer3DStyle
{
    public const string SettingsName = "xem3d";
    /// <summary>Cavity shading parameters: deviations below the dead zone read flat, the scale
    /// sets how quickly the shade saturates.</summary>
    public const double CavityDeadZone = 0.15;
    public const double CavityScale = 1.5;

    /// <summary>Palette order matters: the settings store this index, not a colour.</summary>
    public static readonly IReadOnlyList<SolidColor> Colors = new[]
    {
        new SolidColor("Đồng bóng", 176, 122, 78), new SolidColor("Xám đá", 154, 154, 150),
        new SolidColor("Vàng đất", 200, 176, 122), new SolidColor("Xanh thép", 110, 143, 168),
    };

    /// <summary>
    /// Example: chosen 2 and surfaceIndex 3 give (2 + 3) % 4 = 1. A negative surfaceIndex is
    /// treated as 0.
    /// </summary>
    public static int ColorFor(int chosen, int surfaceIndex) =>
        ((Clamp(chosen) + Math.Max(surfaceIndex, 0)) % Colors.Count + Colors.Count) % Colors.Count;

    public static int Clamp(int color) => color < 0 || color >= Colors.Count ? 0 : color;

    /// <summary>
    /// Null or any other text falls back to Solid. Save writes mode.ToString(), so the round trip
    /// depends on the enum member being named ToMau.
    /// </summary>
    public static Viewer3DMode ParseMode(string? text) =>
        string.Equals(text, "ToMau", StringComparison.OrdinalIgnoreCase) ? Viewer3DMode.ToMau : Viewer3DMode.Solid;

    /// <summary>Per-vertex shade in [0, 1]: each vertex's height against the mean of its edge
    /// neighbours, less a dead zone, squashed by tanh around 0.5.</summary>
    public static double[] Cavity(IReadOnlyList<double> z, IReadOnlyList<int> tris)
    {
        var n = z.Count;
        var sum = new double[n]; var cnt = new int[n];
        // Each triangle edge adds each endpoint's height to the other's sum, so an edge shared by
        // two triangles counts twice. A trailing incomplete triangle is ignored.
        for (var k = 0; k + 2 < tris.Count; k += 3)
            for (var i = 0; i < 3; i++)
            {
                var a = tris[k + i]; var b = tris[k + (i + 1) % 3];
                sum[a] += z[b]; cnt[a]++;
                sum[b] += z[a]; cnt[b]++;
            }
        var shade = new double[n];
        for (var v = 0; v < n; v++)
        {
            // Example: z 1 with a neighbour mean of 0.5 gives raw 0.5, which becomes 0.35 after
            // the dead zone and a shade of about 0.615. A vertex with no neighbours stays at 0.5.
            var raw = cnt[v] > 0 ? z[v] - sum[v] / cnt[v] : 0;
            var across = Math.Max(Math.Abs(raw) - CavityDeadZone, 0) * Math.Sign(raw);
            shade[v] = 0.5 + 0.5 * Math.Tanh(across / CavityScale);
        }
        return shade;
    }

    public static (Viewer3DMode Mode, int Color) Load()
    {
        var s = SettingsStore.Load<Viewer3DSettings>(SettingsName);
        return (ParseMode(s.Kieu), Clamp(s.Mau));
    }

    public static void Save(Viewer3DMode mode, int color) =>
        SettingsStore.Save(SettingsName, new Viewer3DSettings { Kieu = mode.ToString(), Mau = Clamp(color) });
}
