using DraneVik.Plugin.Features.MineRoad.Logic;
using Xunit;

namespace DraneVik.Plugin.Tests;

public class MineRoadTests
{
    // (0,0) → (100,0) → (100,100): a 90° left turn, R 50 with 20 m clothoids. By hand:
    // τ = 0.2, spiral end (19.92015, 1.32953), p = 0.33286, xT = 9.98668,
    // T = (R + p)·tan 45° + xT = 60.31954, curve 50·(π/2 − 0.4) + 40 = 98.53982.
    static readonly (double X, double Y)[] Route = [(0, 0), (100, 0), (100, 100)];

    [Fact]
    public void ClothoidCurveGeometryAndStakes()
    {
        var al = Alignment.Build(Route, [0, 50, 0], 0, [0, 20, 0]);
        var c = al.Curves.Single();
        Assert.Equal(90, c.AlphaDeg, 9);
        Assert.Equal(60.31954, c.T, 5);
        Assert.Equal(98.53982, c.K, 5);
        Assert.Equal(2 * (100 - 60.31954) + 98.53982, al.Length, 5);

        var sc = al.At(c.StationTd + 20);
        Assert.Equal(100 - 60.31954 + 19.92015, sc.X, 5);
        Assert.Equal(1.32953, sc.Y, 5);
        var end = al.At(al.EndStation);
        Assert.Equal(100, end.X, 6);
        Assert.Equal(100, end.Y, 6);

        var stakes = Stationing.Generate(al, 0, hundred: true);
        // Km0 outranks the start stake at station 0.
        Assert.Equal(["Km0", "NĐ1", "TĐ1", "P1", "H1", "TC1", "NC1", "Cuối"], stakes.Select(s => s.Name));
        Assert.Equal(39.68046, stakes[1].Station, 5);
        Assert.Equal("Km0+177.90", Stationing.Format(al.EndStation));
    }

    [Fact]
    public void BareArcAndBadRoutes()
    {
        // No spiral: T = R, arc R·π/2, its middle 45° round the centre (50, 50).
        var al = Alignment.Build(Route, [0, 50, 0], 1000);
        Assert.Equal(200 - 100 + 25 * Math.PI, al.Length, 9);
        var mid = al.At(al.Curves[0].StationP);
        Assert.Equal(50 + 50 * Math.Sqrt(0.5), mid.X, 9);
        Assert.Equal(50 - 50 * Math.Sqrt(0.5), mid.Y, 9);
        Assert.Equal("Km1+050.00", Stationing.Format(al.Curves[0].StationTd));

        Assert.Throws<ArgumentException>(() => Alignment.Build([(5, 5), (5, 5)], [0, 0], 0));
    }
}
