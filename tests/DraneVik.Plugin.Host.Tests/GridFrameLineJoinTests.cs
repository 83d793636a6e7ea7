using DraneVik.Plugin.Features.Survey;
using DraneVik.Plugin.Features.Survey.Logic;
using Xunit;
using static DraneVik.Plugin.Host.Tests.SlipJoinTests;

namespace DraneVik.Plugin.Host.Tests;

/// <summary>The command-line forms (for scripts) of the grid-and-frame and coordinate-grid windows.</summary>
public class GridFrameLineJoinTests
{
    public GridFrameLineJoinTests() => Profile.Use();

    [Fact]
    public void CoordinateGridIsDrawnFromTheCommandLine()
    {
        var doc = Drawing("1000", "100", "Duong", "Mep", "Haigoc", "0,0", "500,400");
        new MapFrameWindowCommands().CoordGridLine();
        var grid = Assert.Single(AreaFrameService.ListGrids(doc.Database)).Spec;
        Assert.Equal((100.0, 1000, GridKind.Lines), (grid.Step, grid.Scale, grid.Kind));
        Assert.Equal((0.0, 0.0, 400.0, 500.0), (grid.N0, grid.E0, grid.N1, grid.E1));
    }

    [Fact]
    public void AreaFrameIsMadeFromTheCommandLine()
    {
        var doc = Drawing("1000", "Haigoc", "To 1", "0,0", "400,300");
        new MapFrameWindowCommands().AreaFrameLine();
        var frame = Assert.Single(AreaFrameService.ListFrames(doc.Database));
        Assert.Equal(("To 1", 1000, true), (frame.Name, frame.Scale, frame.HasLayout));
    }
}
