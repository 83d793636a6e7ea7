using DraneVik.Plugin.Features.Blasting.Logic;
using Xunit;

namespace DraneVik.Plugin.Tests;

public class BlastingTests
{
    static BlastHoleRec Hole(string n, double x, double y, int row, double? depth = null) =>
        new() { Name = n, X = x, Y = y, Row = row, DepthDesign = depth };

    static BlastLink Link(string a, string b, string delay) => new() { From = a, To = b, Delay = delay };

    [Fact]
    public void DelayTimingTakesTheFastestPath()
    {
        var s = new BlastSite
        {
            Holes = { Hole("L1", 0, 0, 1), Hole("L2", 5, 0, 1), Hole("L3", 10, 0, 1), Hole("L4", 0, 5, 2), Hole("L5", 30, 30, 2) },
            Links = { Link("L1", "L2", "25 ms"), Link("L2", "L3", "25 ms"), Link("L1", "L3", "65 ms"), Link("L1", "L4", "17 ms"), Link("L3", "L5", "99 ms") },
            Starts = { "L1" },
        };
        var t = BlastTiming.Compute(s);
        // Surface times 0, 25, 50 (two 25 ms links beat one 65 ms link), 17, plus 400 ms in the hole.
        Assert.Equal([400d, 425d, 450d, 417d], t.Holes.Take(4).Select(h => h.Fire!.Value));
        Assert.Equal("L2", t.Of("L3")!.From);
        // L5 hangs on an unknown delay, so it never fires and both faults are noted.
        Assert.Null(t.Of("L5")!.Fire);
        Assert.Equal(1, t.Unreached);
        Assert.Contains(t.Notes, n => n.Contains("99 ms"));
        Assert.Contains(t.Notes, n => n.Contains("L5"));
        // L2 and L4 are 7.1 m apart and fire 8 ms apart: at the 8 ms limit, not under it.
        Assert.Empty(t.Near);
        s.MinGapMs = 9;
        Assert.Equal(("L2", "L4"), BlastTiming.Compute(s).Near.Select(n => (n.A.Name, n.B.Name)).Single());
    }

    [Fact]
    public void ChargePerHoleWithStemmingLimit()
    {
        // q 0.5 kg/m³, a = b = 4, H = 10, W = 3, ANFO 0.85 g/cm³ in ⌀105: p = π/4 · 105² · 0.85 / 1000.
        var s = new BlastSite
        {
            Q = 0.5, A = 4, B = 4, H = 10, W = 3, D = 105, StemMin = 3,
            Holes = { Hole("L1", 0, 0, 1, 15), Hole("L2", 0, 4, 2, 15), Hole("L3", 4, 4, 2, 12), Hole("L4", 8, 4, 2) },
        };
        double p = Math.PI / 4 * 105 * 105 * 0.85 / 1000;
        var r = BlastCharge.Compute(s);
        var h = r.Holes;
        // Front row: a·W·H = 120 m³ → 60 kg; inner rows 160 m³ → 80 kg.
        Assert.Equal(60, h[0].QReq, 9);
        Assert.Equal(80, h[1].QReq, 9);
        Assert.True(h[1].Fits);
        Assert.Equal(15 - 80 / p, h[1].Stem!.Value, 9);
        // 12 m leaves 80/p ≈ 10.87 m of charge only 1.13 m of stemming: capped at p · (12 − 3).
        Assert.False(h[2].Fits);
        Assert.Equal(p * 9, h[2].QLoad, 9);
        // No depth: nothing loaded, and the hole is named as such.
        Assert.Equal(0, h[3].QLoad);
        Assert.Equal("Thiếu chiều sâu lỗ", h[3].Verdict);
        Assert.Equal(60 + 80 + p * 9, r.TotalLoad, 9);
        Assert.Equal(120 + 3 * 160, r.TotalVolume, 9);
        Assert.Contains(r.Notes, n => n.StartsWith("1 lỗ không đủ chỗ"));
    }

    [Fact]
    public void PastedSheetRowsAddHolesWithTheirGroupedNumbers()
    {
        // Excel in the Vietnamese locale: semicolons, dot thousands and a decimal comma (N, E, Z).
        var r = BlastPaste.Parse("L7;2.345.678,25;456.789,5;12,5");
        var s = new BlastSite();
        Assert.Equal(1, BlastPaste.Merge(s, r).added);
        var h = s.Holes.Single();
        Assert.Equal(("L7", 2345678.25, 456789.5, 12.5), (h.Name, h.Y, h.X, h.Z!.Value));
    }
}
