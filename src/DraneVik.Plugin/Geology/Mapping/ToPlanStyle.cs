/*
 * Holds the form values for projecting onto a site plan: the target level, the layer names, the
 * projection mode, and the join, region and label switches.
 */
namespace DraneVik.Plugin.Features.Geology.Mapping;

using DraneVik.Plugin.Features.Geology.Logic;

/// <summary>Skjemaverdier for "Til situasjonsplan"-dialogen.</summary>
public sealed class ToPlanStyle {
    public double Level { get; set; } = -100;
    public string Set { get; set; } = "";
    public string Layers { get; set; } = "DC-MC_VIA";
    public bool Regions { get; set; } = true;
    public string GroundLayers { get; set; } = "DC-MC_DIA_HINH;Dia hinh";
    /// <summary>
    /// With no initializer, Mode starts at the enum's zero value.
    /// </summary>
    public PlanProjectMode Mode { get; set; }
    public bool Join { get; set; } = true;
    public bool Labels { get; set; } = true;
    public double TextHeight { get; set; } = 2.0;
}
