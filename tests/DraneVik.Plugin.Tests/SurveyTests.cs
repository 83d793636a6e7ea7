using DraneVik.Plugin.Features.Survey.Logic;
using Xunit;

namespace DraneVik.Plugin.Tests;

/// <summary>Traverse, levelling and 3D adjustment, VN-2000 and intersections.</summary>
public class SurveyTests
{
    static AdjPoint Pt(string n, double? N = null, double? E = null, double? H = null) => new() { Name = n, N = N, E = E, H = H };

    // A(−100,0) → B(0,0) → P1 → C(100,100) → D(100,200): legs north then east, angles 180°, 270°, 180°.
    // The angle at P1 carries +12", so 4" comes off each of the three angles (legs at −4" and
    // 90°00'04"); the east leg is 3 cm long. The coordinate misclosure is shared by leg length.
    static AdjProject Traverse() => new()
    {
        Points = { Pt("A", -100, 0), Pt("B", 0, 0), Pt("C", 100, 100), Pt("D", 100, 200), Pt("P1") },
        Angles =
        {
            new() { Back = "A", At = "B", Fore = "P1", Deg = 180 },
            new() { Back = "B", At = "P1", Fore = "C", Deg = 270 + 12 / 3600.0 },
            new() { Back = "P1", At = "C", Fore = "D", Deg = 180 },
        },
        Distances = { new() { From = "B", To = "P1", Dist = 100 }, new() { From = "P1", To = "C", Dist = 100.03 } },
    };

    [Fact]
    public void TraverseSharesAngleAndCoordinateMisclosure()
    {
        var r = TraverseApprox.Run(Traverse());
        Assert.Equal(TraverseType.ThuanNghich, r.Type);
        Assert.Equal(12, r.FBeta, 6);
        Assert.Equal(0.0280607, r.FE, 7);
        Assert.Equal(-0.0019399, r.FN, 7);
        var p1 = r.Rows.Single(x => x.Name == "P1");
        Assert.Equal(270 + 8 / 3600.0, p1.BetaAdj!.Value, 9);
        Assert.Equal(100.000970, p1.Pos.N, 6);
        Assert.Equal(-0.015968, p1.Pos.E, 6);
        Assert.Equal(7111.5, r.RelT, 1);
    }

    [Fact]
    public void TraverseRejectsJunctionsAndMissingLegs()
    {
        var p = Traverse();
        p.Angles.Add(new() { Back = "B", At = "P1", Fore = "D", Deg = 10 });
        Assert.Null(TraverseApprox.TryRun(p, out var why));
        Assert.Contains("nhiều góc", why);

        p = Traverse();
        p.Distances.RemoveAt(1);
        Assert.Null(TraverseApprox.TryRun(p, out why));
        Assert.Contains("Thiếu cạnh", why);
    }

    [Fact]
    public void LevellingAveragesTwoEqualLinesAndReportsClosure()
    {
        var p = new AdjProject
        {
            Points = { Pt("A", H: 10), Pt("B", H: 12) },
            Heights = { new() { From = "A", To = "P", Dh = 1.010, Length = 1 }, new() { From = "P", To = "B", Dh = 0.980, Length = 1 } },
        };
        var r = LevelAdjust.Run(p);
        Assert.Equal(11.015, r.Points.Single(x => x.Name == "P").H, 9);
        // One redundant line: v = ±5 mm, μ = √(25 + 25) mm.
        Assert.Equal(Math.Sqrt(50), r.Mu, 6);
        Assert.Equal(-10, r.Routes.Single().Fh, 6);

        p.Points.Clear();
        Assert.Throws<ArgumentException>(() => LevelAdjust.Run(p));
        p.Points.Add(Pt("Z", H: 5));
        Assert.Throws<ArgumentException>(() => LevelAdjust.Run(p));
    }

    [Fact]
    public void Adjust3DSolvesPlanAndHeightFromSlopesAndZeniths()
    {
        // P(100, 100, 110) from A(0, 0, 100) and B(0, 200, 100); the zenith 85.955859° takes the
        // curvature and refraction term (1 − 0.13)·d²/2R off the 10 m rise.
        var p = new AdjProject
        {
            Points = { Pt("A", 0, 0, 100), Pt("B", 0, 200, 100), Pt("P") },
            Angles = { new() { Back = "B", At = "A", Fore = "P", Deg = 315 } },
            Slopes =
            {
                new() { From = "A", To = "P", SD = 141.77437247, Zenith = 85.95585926 },
                new() { From = "B", To = "P", SD = 141.77437247, Zenith = 85.95585926 },
            },
        };
        var (plan, height) = Adjust3D.Run(p);
        var pos = plan.Points.Single(x => x.Name == "P").Pos;
        Assert.Equal(100, pos.N, 3);
        Assert.Equal(100, pos.E, 3);
        Assert.Equal(110, height.Points.Single(x => x.Name == "P").H, 3);
    }

    [Fact]
    public void Vn2000ProjectionAndDatumShift()
    {
        var cs = new CoordSystem { CentralMeridian = 105, ZoneWidth = 3 };
        // On the central meridian N = k0 · meridian arc (WGS-84 ellipsoid, 21°), E = 500 000.
        var p = cs.Projection.Forward(21, 105);
        Assert.Equal(2322844.5614, p.N, 3);
        Assert.Equal(500_000, p.E, 6);
        // Off the meridian the inverse returns the geographic point.
        var (lat, lon) = cs.Projection.Inverse(cs.Projection.Forward(22.5, 106.4));
        Assert.Equal(22.5, lat, 9);
        Assert.Equal(106.4, lon, 9);

        // Geographic → ECEF, seven parameters (position vector), → geographic, worked separately.
        var g = cs.ToWgs84(p, 0);
        Assert.Equal(20.99902122649, g.B, 8);
        Assert.Equal(105.00187723984, g.L, 8);
        Assert.Equal(-27.397, g.H, 2);
        var (back, h) = cs.FromWgs84(g);
        Assert.Equal(p.N, back.N, 3);
        Assert.Equal(p.E, back.E, 3);
        Assert.Equal(0, h, 3);
    }

    [Fact]
    public void IntersectionFromTwoStations()
    {
        // Both stations sight north; 45° and 315° meet at (50, 50); 225° and 135° point away
        // from it, so their lines meet at the same place behind both stations.
        var f = BatchIntersection.ParseAll("""
            A, 0, 0, 10
            RA, 100, 0, 10
            B, 0, 100, 10
            RB, 100, 100, 10
            P1, 45.00.00, 315.00.00, 12.5
            P2, 225.00.00, 135.00.00
            P3, x, 1
            """).Single();
        Assert.Single(f.Errors);
        var r = BatchIntersection.Solve(f, IntersectionColumn4.Height);
        Assert.Equal(50, r[0].P.N, 9);
        Assert.Equal(50, r[0].P.E, 9);
        Assert.Equal(90, r[0].Gamma, 9);
        Assert.Equal(Math.Sqrt(5000), r[0].DistA, 9);
        Assert.Equal(12.5, r[0].H);
        Assert.Equal("", r[0].Warning);
        Assert.Equal(50, r[1].P.N, 9);
        Assert.Contains("phía sau", r[1].Warning);

        Assert.Throws<ArgumentException>(() => BatchIntersection.ParseAll("A, 0, 0\nP1, 1, 2"));
    }

    [Fact]
    public void MalformedFirstRowAfterTheHeadingIsReported()
    {
        var r = ControlPointFile.Parse("Ten\tX\tY\nM1\t2324000,5x\t434000\nM2\t2324100\t434100");
        Assert.Equal("M2", Assert.Single(r.Points).Name);
        Assert.StartsWith("Dòng 2: không đọc được toạ độ", Assert.Single(r.Errors));
    }

    [Fact]
    public void TrigLegTableShowsTheHeightReachedOnEachLeg()
    {
        // A → B → C → B, each leg 50 m up: B's second row shows 250, not the 150 of its first pass.
        TrigLeg Leg(string from, string to) => new() { From = from, To = to, SlopeF = 100, VertF = 30 };
        var r = HeightTransfer.Trigonometric([Leg("A", "B"), Leg("B", "C"), Leg("C", "B")], false, 100, null, [], null, new ShaftLimits());
        Assert.Equal(["150.000", "200.000", "250.000"], HeightTransfer.TrigSheet(r)[1].Rows.Select(x => x[6]));
    }

    [Fact]
    public void StationBesideTheFirstBendProjectsInsideTheAxis()
    {
        // Axis 100 m north, then east; A lies 10 m past the bend and 10 m west, beside the axis.
        AxisVertex V(double n, double e) => new() { N = n, E = e };
        var axis = new[] { V(0, 0), V(100, 0), V(100, 100) };
        var r = TunnelDrive.Setup(axis, new NE(110, -10), new NE(110, 50), new DirectionOptions());
        Assert.DoesNotContain(r.Warnings, w => w.Contains("ngoài trục"));
        r = TunnelDrive.Setup(axis, new NE(-10, 5), new NE(50, 5), new DirectionOptions());
        Assert.Contains(r.Warnings, w => w.Contains("ngoài trục"));
    }

    [Fact]
    public void SpaceSeparatedRowsReadDecimalCommas()
    {
        var err = new List<string>();
        var pegs = RailProfile.Parse("C1 12,5 20 101,25\nC2,30,5,102", err);
        Assert.Empty(err);
        Assert.Equal(new double?[] { 12.5, 20, 101.25, 30, 5, 102 }, pegs.SelectMany(p => new[] { p.Chain, p.Step, p.Rail }));
        Assert.Equal(["P1", "2324000,5", "434000,2"], Longwall.SplitLine("P1 2324000,5 434000,2"));
    }

    [Fact]
    public void BookMarksAreNotTakenForABookWhoseNameTheyStart()
    {
        Assert.Equal(["M1"], SourceRecalc.Produced("1", [("M1", "Sổ đo 1"), ("M12", "Sổ đo 12")]));
    }
}
