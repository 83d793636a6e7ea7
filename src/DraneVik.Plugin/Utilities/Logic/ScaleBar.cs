/*
 * Converts paper millimetres to model metres and lays out a scale bar as alternating cells and
 * text labels, all in model units. Build checks the scale, clamps the segment count and falls back
 * to AutoSegment and default paper sizes for anything not positive. It then fills a ScaleBarLayout
 * whose Left and Right bound the bar. BlockName reads both the settings and the finished layout,
 * so it runs after Build. Num formats every number, both for labels and for name tokens.
 */
using System;
using System.Globalization;

namespace DraneVik.Plugin.Features.Utilities.Logic;

/// <summary>Geometry of a scale bar. Millimetres on paper map to metres on the model by the drawing scale,
/// <c>m = mm·scale / 1000</c>.</summary>
public static class ScaleBar
{
    /// <summary>Millimetre measured on paper → metres on the plan.</summary>
    public static double PaperToModel(double mm, int scale) => mm * scale / 1000.0;

    /// <summary>Next "nice" value (of the form 1/2/2.5/5 × 10^k) that is >= <paramref name="raw"/>.</summary>
    public static double Nice(double raw)
    {
        // Zero, negative values, NaN (which fails raw > 0) and infinity all give 1.
        if (!(raw > 0) || double.IsInfinity(raw)) return 1;
        // The power of ten at or below raw, e.g. raw 19 gives 10.
        double magnitude = Math.Pow(10, Math.Floor(Math.Log10(raw)));
        foreach (double m in new[] { 1.0, 2.0, 2.5, 5.0, 10.0 })
        {
            // The tiny tolerance lets a product that rounding puts a hair below raw still count;
            // e.g. raw 19: 1×10 is too small, 2×10 = 20 is returned.
            if (m * magnitude >= raw * (1 - 1e-9)) return m * magnitude;
        }
        return 10 * magnitude;
    }

    /// <summary>Default segment length – a "nice" value of roughly 20 mm on paper
    /// (e.g. scale 1000 → 20 m, scale 2000 → 50 m, scale 500 → 10 m).</summary>
    public static double AutoSegment(int scale) =>
        Nice(PaperToModel(20, scale) * 0.95); // smallest "nice" value not below 95 % of 20 mm

    /// <summary>Text in metres (unit added separately).</summary>
    public static string Num(double v) =>
        Math.Round(v, 6).ToString("0.##", CultureInfo.InvariantCulture);

    /// <summary>
    /// Throws ArgumentException for a scale of zero or less; every other out-of-range setting falls
    /// back to a default instead.
    /// </summary>
    public static ScaleBarLayout Build(ScaleBarSettings s)
    {
        if (s.Scale <= 0) throw new ArgumentException("Tỷ lệ phải dương.");
        // Segment count is clamped to 1..20, e.g. 0 becomes 1 and 50 becomes 20.
        int n = Math.Max(1, Math.Min(20, s.Segments));
        // A SegmentLength of zero or less takes the automatic value, e.g. scale 1000 gives
        // Nice(19) = 20 m.
        double len = s.SegmentLength > 0 ? s.SegmentLength : AutoSegment(s.Scale);
        // Bar height defaults to 2 mm on paper, which is 2 m at 1:1000.
        double barH = PaperToModel(s.BarMm > 0 ? s.BarMm : 2, s.Scale);
        double textH = PaperToModel(s.TextMm > 0 ? s.TextMm : 2.5, s.Scale);
        // With Subdivide the bar starts one whole segment left of zero.
        double left = s.Subdivide ? -len : 0;
        var lay = new ScaleBarLayout
        {
            BarHeight = barH, TextHeight = textH,
            SegmentLength = len, Left = left, Right = n * len,
        };
        if (s.Subdivide) // extra segment left of zero, split into 5 small cells for finer reading
        {
            // Five cells of len/5 each; odd k gets a true flag, e.g. len 20: -20..-16, -16..-12
            // (true), and so on.
            for (int k = 0; k < 5; k++)
                lay.Cells.Add(new ScaleCell(-len + k * len / 5, -len + (k + 1) * len / 5, k % 2 == 1));
            // The left-end label shows len without a minus sign.
            lay.Texts.Add(new ScaleText(Num(len), -len, -textH * 0.5, textH, ScaleTextAlign.TopCenter));
        }
        // Even i is flagged true, so cell 0 (true) follows subdivision cell 4 (false) and the
        // alternation carries on across zero.
        for (int i = 0; i < n; i++)
            lay.Cells.Add(new ScaleCell(i * len, (i + 1) * len, i % 2 == 0));
        // n+1 labels at 0, len … n·len, hanging half a text height below the bar's base.
        for (int i = 0; i <= n; i++) // numbers under every dividing point
            lay.Texts.Add(new ScaleText(Num(i * len), i * len, -textH * 0.5, textH, ScaleTextAlign.TopCenter));
        // The unit sits 0.8 text heights past the right end, centred on the bar's height.
        lay.Texts.Add(new ScaleText("m", n * len + textH * 0.8, barH / 2, textH, ScaleTextAlign.MiddleLeft));
        // The title is centred over the whole extent, subdivided part included, at 1.2 times the
        // text height.
        lay.Texts.Add(new ScaleText("Tỷ lệ 1:" + s.Scale.ToString(CultureInfo.InvariantCulture),
            (left + n * len) / 2, barH + textH * 0.6, textH * 1.2, ScaleTextAlign.BottomCenter));
        return lay;
    }

    /// <summary>Name of the block definition; it encodes scale, segment length, cell count and sizes.</summary>
    public static string BlockName(ScaleBarSettings s, ScaleBarLayout lay) =>
        $"ZALDELIA_THUOC_TL_{s.Scale}_{Tok(lay.SegmentLength)}x{lay.Cells.Count}"
        + (lay.Left < 0 ? "S" : "") + $"_C{Tok(s.TextMm)}_H{Tok(s.BarMm)}";

    /// <summary>Number token for the block name, with '.' replaced by '_'.</summary>
    private static string Tok(double v) => Num(v).Replace('.', '_');
}
