/*
 * Formats one surface registry entry for display. While built is null, every column shows a
 * placeholder; otherwise counts use thousands separators and the elevation range uses one decimal.
 */
#nullable enable
using System.Runtime.CompilerServices;
using DraneVik.Plugin.Features.OpenPit.Logic;

namespace DraneVik.Plugin.Features.OpenPit;

/// <summary>
/// A row of the surface registry: the surface definition plus, once built,
/// its point, breakline and triangle counts, plan area and elevation range.
/// </summary>
public sealed class SurfaceRow(SurfaceDefinition def, BuiltSurface? built)
{
    public SurfaceDefinition Definition { get; } = def;

    public string Name => Definition.Name;
    public string Points => built is null ? "—" : built.Data.Points.Count.ToString("N0");
    public string Lines => built is null ? "—" : built.Data.Breaklines.Count.ToString("N0");
    public string Triangles => built is null ? "chưa dựng" : built.Tin.TriangleCount.ToString("N0");
    /// <summary>
    /// PlanArea is divided by 10,000 to give hectares, so 25,000 shows as 2.5 ha.
    /// </summary>
    public string Area => built is null ? "" : $"{built.Tin.PlanArea() / 10_000:0.##} ha";
    public string ZRange => built is null ? "" : $"{built.Tin.MinZ:0.#} … {built.Tin.MaxZ:0.#}";

    /// <summary>
    /// The tooltip reuses the already formatted Points, Triangles, Area and ZRange strings.
    /// </summary>
    public string Tip => built is null
        ? $"{Name} — chưa dựng (bấm Cập nhật)"
        : $"{Name}\n{Points} điểm · {Triangles} tam giác · {Area} · cao độ {ZRange}";
}
