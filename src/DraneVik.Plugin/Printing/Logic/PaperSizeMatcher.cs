/*
 * Picks the paper size of a frame from its proportions. A frame read in millimetres of paper (a
 * layout, or a title block's own size) is matched by size as well; a frame in drawing units is
 * matched by its long-to-short ratio, and among sizes of the same ratio the one reached through a
 * round drawing scale wins.
 */
using System;
using System.Linq;

namespace DraneVik.Plugin.Features.Printing.Logic;

/// <summary>Chốt khổ giấy cho khung theo tỉ lệ cạnh (và theo kích thước khi khung đo bằng mm giấy).</summary>
public static class PaperSizeMatcher
{
    /// <summary>Lệch tỉ lệ cạnh cho phép: 1,5%; 4,5% khi nới (khổ giấy của bố cục có lề).</summary>
    public const double RatioTolerance = 0.015, WideRatioTolerance = 0.045;
    /// <summary>Lệch kích thước cho phép khi khung đo bằng mm giấy.</summary>
    public const double SizeTolerance = 0.02;

    public static PaperMatch Match(double width, double height, bool frameIsNative = false, bool tolerate45 = false)
    {
        double shortSide = Math.Min(width, height), longSide = Math.Max(width, height);
        PaperSize a3 = PaperSizes.Find("A3")!;
        if (shortSide <= 0) return new PaperMatch(a3, 1, true);
        double ratio = longSide / shortSide;
        double tol = tolerate45 ? WideRatioTolerance : RatioTolerance;
        var sameRatio = PaperSizes.All.Where(p => Math.Abs(p.Ratio - ratio) <= tol * p.Ratio).ToList();
        if (sameRatio.Count == 0)
        {
            // Nothing has these proportions: the nearest ratio, flagged uncertain.
            PaperSize near = PaperSizes.All.OrderBy(p => Math.Abs(p.Ratio - ratio)).First();
            return new PaperMatch(near, shortSide / near.ShortMm, true);
        }
        if (frameIsNative)
        {
            PaperSize best = sameRatio.OrderBy(p => Math.Abs(p.ShortMm - shortSide)).First();
            bool sized = Math.Abs(best.ShortMm - shortSide) <= SizeTolerance * best.ShortMm;
            return new PaperMatch(best, shortSide / best.ShortMm, !sized);
        }
        // Drawing units: the size whose scale factor is the roundest (10^k first, then 2·10^k,
        // 2.5·10^k and 5·10^k); none round leaves the ratio's first size, uncertain.
        var ranked = sameRatio.Select(p => (Paper: p, Factor: shortSide / p.ShortMm, Rank: Roundness(shortSide / p.ShortMm)))
            .OrderBy(t => t.Rank).ThenBy(t => Math.Abs(t.Paper.ShortMm - a3.ShortMm)).First();
        return new PaperMatch(ranked.Paper, ranked.Factor, ranked.Rank == int.MaxValue);
    }

    /// <summary>0 for a power of ten, 1 for 2 or 5 times one, 2 for 2.5 times one; MaxValue otherwise.</summary>
    private static int Roundness(double factor)
    {
        double exp = Math.Floor(Math.Log10(factor));
        double mantissa = factor / Math.Pow(10, exp);
        foreach (var (m, rank) in new[] { (1.0, 0), (10.0, 0), (2.0, 1), (5.0, 1), (2.5, 2) })
            if (Math.Abs(mantissa - m) <= 0.01 * m) return rank;
        return int.MaxValue;
    }
}
