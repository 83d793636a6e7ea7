using DraneVik.Plugin.Features.OpenPit.Logic;
using Xunit;

namespace DraneVik.Plugin.Tests;

/// <summary>Surfaces, volumes, contours, sections and benches.</summary>
public class OpenPitTests
{
    static TinModel Tin(IEnumerable<P3> pts, params Breakline[] lines)
    {
        var d = new SurfaceData();
        d.Points.AddRange(pts);
        d.Breaklines.AddRange(lines);
        return TinBuilder.Build(d).Tin;
    }

    static P3[] Square(double size, Func<double, double, double> z) =>
        [new(0, 0, z(0, 0)), new(size, 0, z(size, 0)), new(size, size, z(size, size)), new(0, size, z(0, size))];

    [Fact]
    public void TinKeepsBreaklineAcrossTheDelaunayDiagonal()
    {
        // Kite A(0,0) B(10,−3) C(20,0) D(10,3): Delaunay joins B–D, so the middle (10,0) lies on
        // that low edge; a breakline A–C (height 10) makes the middle lie on it instead.
        P3[] kite = [new(1000, 500, 10), new(1010, 497, 0), new(1020, 500, 10), new(1010, 503, 0)];
        Assert.True(Tin(kite).TryGetZ(1010, 500, out var z));
        Assert.Equal(0, z, 9);

        var t = Tin(kite, new Breakline([kite[0], kite[2]]));
        Assert.Equal(2, t.TriangleCount);
        Assert.True(t.TryGetZ(1010, 500, out z));
        Assert.Equal(10, z, 9);
        Assert.True(t.TryGetZ(1010, 501.5, out z));
        Assert.Equal(5, z, 9);
        Assert.False(t.TryGetZ(1030, 500, out _));

        // Crossing breaklines meet at a new vertex whose height is the mean of both lines there:
        // (5 + 20) / 2.
        t = Tin([], new Breakline([new(0, 0, 0), new(10, 10, 10)]), new Breakline([new(0, 10, 20), new(10, 0, 20)]));
        Assert.Equal((5, 4), (t.VertexCount, t.TriangleCount));
        Assert.True(t.TryGetZ(5, 5, out z));
        Assert.Equal(12.5, z, 9);

        Assert.Throws<InvalidOperationException>(() => Tin(kite.Take(2)));
        // Points on one line leave no triangle.
        Assert.Throws<InvalidOperationException>(() => Tin([new(0, 0, 0), new(1, 1, 1), new(2, 2, 2), new(3, 3, 3)]));
        // Two points 0.4 mm apart merge (the first height stays), with a warning.
        var d = new SurfaceData();
        d.Points.AddRange([new(0, 0, 0), new(10, 0, 2), new(0, 10, 3), new(0.0004, 0, 1)]);
        var r = TinBuilder.Build(d);
        Assert.Equal((1, 1), (r.Tin.TriangleCount, r.MergedDuplicates));
        Assert.Single(r.Warnings);
        Assert.True(r.Tin.TryGetZ(0.0001, 0.0001, out z));
        Assert.Equal(0, z, 3);
    }

    [Fact]
    public void PointFileFeedsTheSurface()
    {
        // Named north/east columns are swapped to X = east; decimal commas are read; the bad row
        // is reported by its line (the comment line does not count).
        var r = PointFileParser.Parse("# đo ngày 1/9\nTên\tBắc\tĐông\tCao độ\tMã\nP1\t2315495,5\t432605\t-120,5\tDC\n"
            + "P2\t2315495,5\t432615\t-121\t\nP3\tabc\t1\t2\nP4\t2315505,5\t432605\t-119\tDC");
        Assert.Equal(["P1", "P2", "P4"], r.Points.Select(p => p.Name));
        Assert.Equal((432605, 2315495.5, -120.5, "DC"), (r.Points[0].X, r.Points[0].Y, r.Points[0].Z, r.Points[0].Code));
        Assert.StartsWith("Dòng 4:", r.Errors.Single());

        var tin = Tin(r.Points.Select(p => new P3(p.X, p.Y, p.Z)));
        // The plane through the three points: z = −120.5 − 0.05·dE + 0.15·dN.
        Assert.True(tin.TryGetZ(432607, 2315497.5, out var z));
        Assert.Equal(-120.5 - 0.1 + 0.3, z, 9);
    }

    [Fact]
    public void VolumeBetweenTwoSurfaces()
    {
        // z = x over 10 × 10 above z = 0: ∫∫ x dA = 10 · 50 = 500 m³ of cut.
        var slope = Tin(Square(10, (x, _) => x));
        var flat = Tin(Square(10, (_, _) => 0));
        var r = TinTinVolume.Compute(slope, flat);
        Assert.Equal(500, r.Cut, 6);
        Assert.Equal(0, r.Fill, 6);
        Assert.Equal(100, r.Area, 6);
        // Swapped, the same volume is fill; a boundary over half the square (x ≤ 5) keeps ∫ x = 125.
        Assert.Equal(500, TinTinVolume.Compute(flat, slope).Fill, 6);
        Assert.Equal(125, TinTinVolume.Compute(slope, flat, [(0, 0), (5, 0), (5, 10), (0, 10)]).Cut, 6);
    }

    [Fact]
    public void ContoursOfAPyramidAreClosedSquares()
    {
        // Base 20 × 20 at 0, apex (10, 10, 10): the level h cuts a square of half side 10 − h.
        var tin = Tin(Square(20, (_, _) => 0).Append(new P3(10, 10, 10)));
        var lines = ContourBuilder.BuildAt(tin, [2.5, 5]);
        Assert.Equal(2, lines.Count);
        foreach (var l in lines)
        {
            double half = 10 - l.Level;
            Assert.True(l.Closed);
            Assert.All(l.Points, p => Assert.Equal(half, Math.Max(Math.Abs(p.X - 10), Math.Abs(p.Y - 10)), 9));
            Assert.Contains(l.Points, p => Math.Abs(p.X - (10 + half)) < 1e-9 && Math.Abs(p.Y - (10 + half)) < 1e-9);
        }
        Assert.Throws<ArgumentException>(() => ContourBuilder.Build(tin, 0));
    }

    [Fact]
    public void SectionVolumesByCircular34()
    {
        var s = new List<DrawnArea>
        {
            new("MC1", 40, 0, 20, new Dictionary<string, double> { ["Than"] = 10 }),
            new("MC2", 100, 0, 20, new Dictionary<string, double> { ["Than"] = 10 }),
            new("MC3", 80, 0, 0, new Dictionary<string, double>()),
        };
        var steps = DrawnVolume.Steps(s, SectionVolumeMethod.Auto, edgeHead: 6);
        Assert.Equal(3, steps.Count);
        // Edge: h'/3 · S = 6/3 · 40.
        Assert.Equal(80, steps[0].Cut, 9);
        Assert.True(steps[0].Edge);
        // 40/100 ≤ 2/3: frustum 20/3 · (140 + √4000); 80/100 > 2/3: mean 90 · 20.
        Assert.Equal(20.0 / 3 * (140 + Math.Sqrt(4000)), steps[1].Cut, 9);
        Assert.Equal(1800, steps[2].Cut, 9);
        // Coal 10 → 10 by the mean, 10 → 0 as a cone L/3 · 10.
        Assert.Equal(200, steps[1].LayerVolumes["Than"], 9);
        Assert.Equal(20.0 / 3 * 10, steps[2].LayerVolumes["Than"], 9);
        Assert.Equal(1400, SectionVolume.Between(40, 100, 20, SectionVolumeMethod.Average), 9);
        Assert.Equal(0, SectionVolume.Between(40, 100, 0, SectionVolumeMethod.Frustum));
    }

    [Fact]
    public void BenchSequenceBermsAndOverallSlope()
    {
        var p = new BenchParams { BottomZ = 100, Height = 10, FaceAngle = 45, Berm = 5, MaxBenches = 2 };
        var seq = BenchDesign.Sequence(p);
        Assert.Equal([(100d, 0d), (110d, 10d), (110d, 15d), (120d, 25d)], seq.Select(l => (l.Z, Math.Round(l.Offset, 9))));
        // Two benches: rise 20 over 10 + 5 + 10.
        Assert.Equal(Math.Atan2(20, 25) * 180 / Math.PI, BenchDesign.OverallAngle(seq, 2), 9);

        // A 3 m bund with 1:1 sides, 1 m high, on the crest side of the 5 m berm: flat top 1 m.
        p.BundSide = BermSide.High; p.BundWidth = 3;
        var (f, narrow) = BenchDesign.BermFeatures(seq, p);
        Assert.Equal(0, narrow);
        Assert.Equal([10d, 13d], f.Where(x => x.Kind == BenchLineKind.BundBase).Select(x => Math.Round(x.Offset, 9)));
        Assert.Equal([(111d, 11d), (111d, 12d)], f.Where(x => x.Kind == BenchLineKind.BundTop).Select(x => (x.Z, Math.Round(x.Offset, 9))));
        p.BundWidth = 6;
        Assert.Equal(1, BenchDesign.BermFeatures(seq, p).NarrowCount);

        p.FaceAngle = 90;
        Assert.Throws<ArgumentException>(() => BenchDesign.Sequence(p));

        // Down from crest 100, with a 3 m step 4 m wide whose platform falls 5 % (0.2 m) toward
        // the wall, as in Up: the step crest stays above the step toe.
        var down = BenchDesign.Sequence(new BenchParams { BottomZ = 100, Height = 10, FaceAngle = 45, MaxBenches = 1,
            Direction = BenchDirection.Down, StepHeight = 3, StepWidth = 4, StepSlope = 5 });
        Assert.Equal([(BenchLineKind.Crest, 100d, 0d), (BenchLineKind.StepToe, 93d, -7d), (BenchLineKind.StepCrest, 93.2, -11d), (BenchLineKind.Toe, 90d, -14.2)],
            down.Select(l => (l.Kind, Math.Round(l.Z, 9), Math.Round(l.Offset, 9))));
    }

    [Fact]
    public void VolumeRowsRoundToTheirTotalWithNoNegativeRemainder()
    {
        // Cut 1.45 + 1.45 rounds to 2 + 1 and coal 1.44 + 1.46 to 1 + 2 on their own; the coal
        // unit above the second row's cut moves to the first row.
        var (total, coal, rest) = VolumeRounding.RoundCutCoal([1.45, 1.45], [1.44, 1.46]);
        Assert.Equal([2L, 1L], total);
        Assert.Equal([2L, 1L], coal);
        Assert.Equal([0L, 0L], rest);
    }

    [Fact]
    public void HaulRunsThroughAJunctionAndCountsEachBlockOnce()
    {
        // Road B ends 1.9 m off road A, 1.5 m along it from A's start: B's end joins A there,
        // though the foot on A lies within tolerance of A's start and B's end does not.
        var net = RoadNetwork.Build([[new(0, 0, 0), new(100, 0, 0)], [new(1.5, 1.9, 0), new(1.5, 50, 0)]]);
        var blocks = new BlockAccumulator(0, 0, 10, 2);
        blocks.Add(1.5, 50, 30, 0, 0);
        blocks.Add(1.5, 50, 70, 0, 1);
        var s = HaulCalculator.Compute(net, [new DumpPoint { Name = "Bãi", X = 100, Y = 0 }], blocks.Blocks.Values,
            [0, 0], [], false, out var legs);
        // Both materials of the one block go to the dump along B and then A.
        Assert.Equal(("Bãi", 100d, 1), (s.Single().Dump, s[0].Volume, s[0].Blocks));
        Assert.Equal(48.1 + Math.Sqrt(98.5 * 98.5 + 1.9 * 1.9), s[0].AvgActual, 9);
        Assert.Equal(2, legs.Count);
    }

    [Fact]
    public void LinesAreOffsetAndSectionsPickedByName()
    {
        // A repeated vertex moves by the offset, not by four times it.
        var off = MapTools.Offset3D([new(0, 0, 0), new(10, 0, 0), new(10, 0, 0), new(20, 0, 0)], 1);
        Assert.All(off, q => Assert.Equal(1, q.Y, 9));

        var lines = new[] { "S1", "S2", "S3", "S4" }.Select((n, i) => new SectionLine { Name = n, Station = 10 * i }).ToList();
        Assert.Equal(["S2", "S3"], SectionPick.Filter(lines, "s2-s3").Select(l => l.Name));
    }
}
