/*
 * Lays out a junction opening from a plan and spec. The beams are centred on the old-support step
 * cell that holds the opening centre, and their hooks sit at supports inside each beam minus end
 * margins. The holder, its stops and an evenly spaced row of boards lie between the opening edges
 * minus gaps. Support columns are counted as removed or kept.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using static DraneVik.Plugin.Features.Passport.Logic.ProfileGeometry;

namespace DraneVik.Plugin.Features.Passport.Logic;

/// <summary>
/// Раскладка вскрытия узла: балки с крюками, держатель с упорами и доски.
/// </summary>
public sealed record OpeningLayout(
    IReadOnlyList<OpeningBeam> Beams, double BeamTop, double HolderY,
    double HolderX0, double HolderX1, IReadOnlyList<double> HolderGongs,
    IReadOnlyList<double> Boards, double BoardY0, double BoardY1,
    int RemovedColumns, int KeptColumns, OpeningOptions Options)
{
    public int HookCount => Beams.Sum(b => b.Hooks.Count);
}

public static class JunctionOpening
{
    public const string Feature = "kh53-ngaba";

    /// <summary>
    /// Шаг столбцов для касания внутренней меры.
    /// </summary>
    public static double TouchingInnerStep(SupportProfile p) =>
        Math.Round(p.SteelWidth * 166.5 / 134 + 18.5);

    public static OpeningLayout Build(JunctionPlan plan, JunctionSpec spec,
        OpeningOptions? options = null)
    {
        var o = options ?? spec.Opening;
        var po = spec.OldProfile;
        double B = plan.OldInnerHalf;
        double x0 = plan.OpeningInner.Item1, x1 = plan.OpeningInner.Item2;
        double c = (x0 + x1) / 2;
        var xs = plan.OldSupports.Select(s => s.P.X).OrderBy(x => x).ToList();
        double Step = spec.OldStep;
        // Snaps to the middle of the step cell containing c: with Step 600 and c 1000, floor gives
        // 1 and the centre is 900.
        double stormCenter = (Math.Floor(c / Step) + 0.5) * Step;
        double half = o.BeamLength / 2;
        var hookX = xs.Where(x => x >= stormCenter - half + o.HookEndMargin &&
                                  x <= stormCenter + half - o.HookEndMargin).ToList();
        double by = Math.Round(o.BeamOffsetRatio * B / 5) * 5;
        // Offsets come out as one beam on the axis, two at plus and minus by, or more spread from
        // by down to -by and rounded to 5. Hook direction alternates along a beam, and because k
        // shifts the parity, neighbouring beams start opposite.
        var beams = (o.BeamCount switch
        {
            <= 0 => Array.Empty<double>(),
            1 => new[] { 0.0 },
            2 => new[] { by, -by },
            _ => Enumerable.Range(0, o.BeamCount)
                .Select(i => Math.Round((-by + 2 * by * i / (o.BeamCount - 1)) / 5) * 5)
                .Reverse().ToArray(),
        }).Select((by, k) => new OpeningBeam(by, stormCenter - half, stormCenter + half,
            hookX.Select((x, i) => (x, (i + k) % 2 == 0 ? 1 : -1)).ToList())).ToList();
        double top = ProfileGeometry.InnerHeightAt(po, o.BeamCount == 1 ? 0.0 : Math.Abs(by));
        double holderY = -B + o.HolderInset;
        double hx0 = x0 + o.HolderEndGap, hx1 = x1 - o.HolderEndGap;
        var gongs = hx1 > hx0 ? xs.Where(x => x >= hx0 && x <= hx1).ToList() : new List<double>();
        var boards = new List<double>();
        if (hx1 - hx0 > o.BoardWidth && o.BoardStep > 0)
        {
            // Fits as many boards as the span allows: span 1000, width 200 and step 250 give
            // floor(3.2)+1 = 4 boards. The 1e-9 keeps an exact multiple from losing a board to
            // rounding.
            int nb = (int)Math.Floor((hx1 - hx0 - o.BoardWidth) / o.BoardStep + 1e-9) + 1;
            double b0 = (hx0 + hx1) / 2 - (nb - 1) * o.BoardStep / 2;
            for (int i = 0; i < nb; i++) boards.Add(b0 + i * o.BoardStep);
        }
        double Y1 = -B + o.BoardInside, Y0 = Y1 - o.BoardLength;

        int removed = plan.OldSupports.Count(s => !s.RightLeg);
        // Removed counts every support without a right leg, while kept counts right-leg supports
        // whose steel width overlaps the opening.
        int kept = plan.OldSupports.Count(s => s.RightLeg &&
            s.P.X + po.SteelWidth / 2 > x0 && s.P.X - po.SteelWidth / 2 < x1);
        return new OpeningLayout(beams, top, holderY, hx0, hx1, gongs, boards,
            Y0, Y1, removed, kept, o);
    }
}
