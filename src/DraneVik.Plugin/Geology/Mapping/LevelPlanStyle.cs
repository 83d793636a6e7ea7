/*
 * Holds the settings for drawing level plans: the From–To depth range, the step, which seam sides
 * to draw, text height, and the label, table and Excel switches.
 */
namespace DraneVik.Plugin.Features.Geology.Mapping;

using System.Collections.Generic;
using DraneVik.Plugin.Features.Geology.Logic;

public sealed class LevelPlanStyle {
    public double To { get; set; }
    public bool Excel { get; set; }
    public int Sides { get; set; } = 2;
    /// <summary>
    /// 0 gives roof only, 1 gives floor only, and any other value, including the default 2, gives
    /// roof then floor.
    /// </summary>
    public IEnumerable<SeamSide> SideList() => Sides switch {
        0 => new[] { SeamSide.Roof },
        1 => new[] { SeamSide.Floor },
        _ => new[] { SeamSide.Roof, SeamSide.Floor }
    };
    public string Seam { get; set; } = "";
    public double From { get; set; } = -200;
    public double Step { get; set; } = 10;
    public double TextHeight { get; set; } = 2.5;
    public bool Labels { get; set; } = true;
    public bool Table { get; set; } = true;
}
