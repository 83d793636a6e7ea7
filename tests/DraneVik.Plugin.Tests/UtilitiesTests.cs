using DraneVik.Plugin.Features.Utilities.Logic;
using Xunit;

namespace DraneVik.Plugin.Tests;

public class UtilitiesTests
{
    [Fact]
    public void PatternTakesNearlyLevelStrokesAndOffsetsPastRepeatedPoints()
    {
        // Strokes across a 10 × 10 cell, off level by rounding noise: one to the right, one to the left.
        var built = PatternMaker.FromTile(10, 10, [(0, 5, 10, 5 + 1e-9), (10, 5 - 1e-9, 0, 5)]);
        Assert.Equal(0, built.Skipped);
        Assert.Equal([0d, 180d], built.Lines.Select(l => Math.Round(l.Angle, 6)));

        // A repeated corner point: the corner moves the asked 1, not 2.
        var off = PatternMaker.OffsetOpen([(0, 0), (10, 0), (10, 0), (10, 10)], 1);
        Assert.Equal((10d, 1d), off[1]);
    }
}
