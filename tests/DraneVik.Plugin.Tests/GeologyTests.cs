using DraneVik.Plugin.Features.Geology.Logic;
using DraneVik.Plugin.Features.Geology.Reserve.Logic;
using Xunit;

namespace DraneVik.Plugin.Tests;

public class GeologyTests
{
    static BoreRow Row(double depth, int code, string seam = "", double dev = 0, double az = 0) =>
        new() { Depth = depth, Code = code, Seam = seam, Deviation = dev, Azimuth = az };

    static readonly RockTable Rocks = new() { Codes = { new() { Code = 1, Name = "Sét kết" }, new() { Code = 2, Name = "Than", Coal = true } } };

    // LK1 leans 30° from vertical towards the east (X = north, Y = east): at depth d it lies
    // d/2 east of the collar and d·cos 30° below it. Seam V1 runs 10–12 m with a 0.5 m parting.
    // LK2 is vertical with 3 m of V1 at 20–23 m. Both record a 30° seam dip.
    static GeoProject Project() => new()
    {
        Holes =
        {
            new Borehole
            {
                Name = "LK1", X = 2000, Y = 1000, Z = 100,
                Rows = { Row(0, 1, dev: 30, az: 90), Row(10, 2, "V1", 30, 90), Row(11, 1, "V1", 30, 90), Row(11.5, 2, "V1", 30, 90), Row(12, 1, "", 30, 90), Row(20, 1, "", 30, 90) },
                Dips = { new() { Dip = 30, Depth = 11 } },
            },
            new Borehole
            {
                Name = "LK2", X = 2000, Y = 1050, Z = 100,
                Rows = { Row(0, 1), Row(20, 2, "V1"), Row(23, 1), Row(30, 1) },
                Dips = { new() { Dip = 30, Depth = 21 } },
            },
        },
        Samples =
        {
            new() { Hole = "LK1", From = 10, To = 12, Ash = 20 },
            new() { Hole = "LK2", From = 20, To = 23, Ash = 30 },
            new() { Hole = "LK9", From = 1, To = 2, Ash = 10 },
        },
    };

    [Fact]
    public void DeviatedHoleProjectsOntoSection()
    {
        var p = Project();
        var seam = p.SeamsOf(p.Holes[0], Rocks).Single();
        Assert.Equal((10d, 12d, 1.5, 1), (seam.Roof, seam.Floor, seam.CoalLength, seam.PartingCount));

        // Section along N = 2000 from E 900 eastwards: chainage = E − 900, offset 0.
        var holes = GeoSection.Holes(p, Rocks, [(900, 2000), (1100, 2000)], maxOffset: 50);
        var lk1 = holes.Single(h => h.Hole.Name == "LK1");
        var roof = lk1.Seams.Single().Roof;
        Assert.Equal(105, roof.S, 9);
        Assert.Equal(0, roof.Offset, 9);
        Assert.Equal(100 - 10 * Math.Cos(Math.PI / 6), roof.Z, 9);
        Assert.Equal(100 - 20 * Math.Cos(Math.PI / 6), lk1.Trace.Last().Z, 9);
        // A line 60 m north of both holes keeps neither.
        Assert.Empty(GeoSection.Holes(p, Rocks, [(900, 2060), (1100, 2060)], maxOffset: 50));
    }

    [Fact]
    public void BlockReserveFromSeamQuality()
    {
        var (rows, problems) = SeamQuality.Compute(Project(), Rocks);
        Assert.Equal([20d, 30d], rows.Select(r => r.Ash!.Value));
        Assert.Contains(problems, x => x.Message.Contains("LK9"));

        var s = new ReserveSettings { DipSource = ReserveDipSource.Core, DefaultDensity = 1.4 };
        // 150 m × 100 m block; thickness (1.5 + 3)/2 · cos 30°, area 15000 / cos 30°:
        // volume 15000 · 2.25 = 33750 m³, 47250 t; ash (1.5·20 + 3·30) / 4.5.
        (double, double)[] poly = [(950, 1950), (1100, 1950), (1100, 2050), (950, 2050)];
        var r = ReserveCalc.Compute(new ReserveBlock { Name = "K1", Seam = "V1", Category = "122" }, poly, rows, s, null, new HashSet<string>(), 0);
        Assert.Equal(30, r.DipUsed!.Value, 9);
        Assert.Equal(33750, r.Volume!.Value, 6);
        Assert.Equal(47250, r.Tonnes!.Value, 6);
        Assert.Equal(120 / 4.5, r.AshUsed!.Value, 9);
        Assert.Empty(r.Problems);

        // A block with no outline has no tonnage and stays out of the totals.
        var bad = ReserveCalc.Compute(new ReserveBlock { Name = "K2", Seam = "V1", Category = "122" }, [], rows, s, null, new HashSet<string>(), 0);
        Assert.Null(bad.Tonnes);
        Assert.NotEmpty(bad.Problems);
        var totals = ReserveCalc.Totals([r, bad]);
        Assert.Equal(47250, totals.Single(t => t.Seam == "Tổng").Tonnes, 6);
        Assert.Equal(1, totals.Single(t => t.Seam == "Tổng").Blocks);
    }

    [Fact]
    public void SectionScaleIsReadFromTheShortLabel()
    {
        // "TL 1:…" is the short form of "TỶ LỆ 1:…" on drawn sections.
        Assert.Equal(2000, ExistingSection.Scale("TL 1:2000"));
    }
}
