/*
 * Builds the cut/fill section legend. Items turns a section set and style into ordered entries.
 * Box turns those entries plus one text height into the box size and layout metrics. Both methods
 * are pure and share no state, so Items runs first and its list feeds Box.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace DraneVik.Plugin.Features.OpenPit.Logic;

/// <summary>
/// The 'CHÚ GIẢI' (legend) of a cut/fill section drawing: computes the list of entries to stamp and a framed-box
/// geometry (box size, title, row height) from one text size, so the legend always fits.
/// </summary>
public static class SectionLegend
{
    /// <summary>The box title (Vietnamese, matching the rest of the drawing).</summary>
    public const string Title = "CHÚ GIẢI";

    /// <summary>Build the ordered list of legend entries for a section surface plan. Cut/Fill rows only appear when
    /// <paramref name="look"/>'s Fill is on and the matching flag is set.</summary>
    public static List<LegendItem> Items(SectionSet set, SectionStyle look, bool hasCut = true, bool hasFill = true)
    {
        var items = new List<LegendItem>();
        // A surface whose name is blank after trimming adds no row. A style colour of zero or less
        // falls back to 7 for the before surface or 1 for the after surface.
        if (set.Before.Trim().Length > 0) items.Add(new LegendItem(LegendKind.Before, $"Bề mặt trước {set.Before.Trim()}", look.BeforeColor > 0 ? look.BeforeColor : (short)7));
        if (set.After.Trim().Length > 0) items.Add(new LegendItem(LegendKind.After, $"Bề mặt sau {set.After.Trim()}", look.AfterColor > 0 ? look.AfterColor : (short)1));
        // Fill mode None hides the cut/fill rows whatever hasCut and hasFill say.
        if (look.Fill != SectionFillMode.None)
        {
            if (hasCut) items.Add(new LegendItem(LegendKind.Cut, "Đào", look.CutColor));
            if (hasFill) items.Add(new LegendItem(LegendKind.Fill, "Đắp", look.FillColor));
        }
        if (set.PlanSurface.Trim().Length > 0) items.Add(new LegendItem(LegendKind.PlanLimit, "Giới hạn KH năm", null));
        if (set.DesignSurface.Trim().Length > 0) items.Add(new LegendItem(LegendKind.DesignLimit, "Giới hạn thiết kế", null));
        if (set.LevelStep > 0) items.Add(new LegendItem(LegendKind.Level, "Mức tầng", null));
        return items;
    }

    /// <summary>Box metrics derived from one text height so the whole legend scales with the drawing. Row pitch = 1.8×h,
    /// swatch = 4×h wide, inset = 0.6×h; width = the wider of swatch + longest label and the title, plus insets;
    /// height = 2×inset + title row + rows×row pitch.</summary>
    public static LegendBox Box(IReadOnlyList<LegendItem> items, double h)
    {
        var pad = h * 0.6;            // box inset
        var titleH = h * 2;           // the 'CHÚ GIẢI' title row
        var rowH = h * 1.8;
        var swatchW = h * 4;          // colour block
        var gap = h * 1.2;
        var charW = h * 1.2;          // per-character width estimate for the title (no text-measurement API available)
        // With no items the box has zero width and height, though the other metrics are still
        // returned.
        if (items.Count == 0) return new LegendBox(0, 0, pad, titleH, rowH, swatchW, gap, h, charW);
        // Labels are estimated at 0.75×h per character. With h = 2 and a 10-character longest
        // label this gives 15, so the row side of the width is 1.2 + 8 + 1.2 + 15 + 1.2 = 26.6.
        var longest = items.Max(i => i.Label.Length) * h * 0.75;
        var width = Math.Max(pad + swatchW + pad + longest + pad, pad * 2 + Title.Length * charW * 0.85);
        // Three items at h = 2 give 2.4 + 4 + 10.8 = 17.2.
        var height = pad * 2 + titleH + rowH * items.Count;
        return new LegendBox(width, height, pad, titleH, rowH, swatchW, gap, h, charW);
    }
}
