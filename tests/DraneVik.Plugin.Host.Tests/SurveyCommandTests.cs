using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using DraneVik.Plugin.Features.Cartography.Logic;
using DraneVik.Plugin.Features.OpenPit;
using DraneVik.Plugin.Features.Survey;
using DraneVik.Plugin.Features.Survey.Logic;
using DraneVik.Plugin.Features.Survey.UI;
using Xunit;
using CoreApp = Autodesk.AutoCAD.ApplicationServices.Core.Application;

namespace DraneVik.Plugin.Host.Tests;

/// <summary>The jobs behind the survey commands (sources, grids and frames, rail and table profiles, field books) on the stand-in drawing.</summary>
public class SurveyCommandTests
{
    public SurveyCommandTests() => Profile.Use();

    /// <summary>One setup on T1 oriented on T2 due north; P1 lies 50 m east, P2 20 m south.</summary>
    private static FieldBook Book() => new()
    {
        Name = "S1", Format = "GSI",
        Stations =
        {
            new Station
            {
                Name = "T1", HI = 1.5, Backsight = "T2",
                Shots =
                {
                    new Shot { Target = "T2", Hz = 0, V = 90, SD = 100, TH = 1.5, Kind = ShotKind.Backsight },
                    new Shot { Target = "P1", Hz = 90, V = 90, SD = 50, TH = 1.5 },
                    new Shot { Target = "P2", Hz = 180, V = 90, SD = 20, TH = 1.5 },
                },
            },
        },
    };

    private static Document Survey()
    {
        var doc = CoreApp.DocumentManager.Add("");
        using (doc.LockDocument())
        {
            SurveyStore.SavePoint(doc.Database, new ControlPoint { Name = "T1", N = 1000, E = 2000, H = 100 });
            SurveyStore.SavePoint(doc.Database, new ControlPoint { Name = "T2", N = 1100, E = 2000, H = 100 });
        }
        return doc;
    }

    [Fact]
    public void SourcePointsAreDrawnOnceAndFollowAMovedStation()
    {
        var doc = Survey();
        var db = doc.Database;
        var first = SourceService.DrawWithPrompts(doc, Book(), out _, out var book);
        var again = SourceService.DrawWithPrompts(doc, Book(), out _, out _);
        Assert.Equal((2, 0, 2), (first.Inserted, again.Inserted, again.Updated));
        Assert.Single(SourceStore.List(db));
        var p1 = SourceService.Collect(db, null, out _, out _).Single(p => p.Stt == "P1");
        Assert.Equal((2050.0, 1000.0), (Math.Round(p1.X, 3), Math.Round(p1.Y, 3)));

        using (doc.LockDocument()) SurveyStore.SavePoint(db, new ControlPoint { Name = "T1", N = 1001, E = 2000, H = 100 }, "T1");
        var plan = SourceService.BuildPlan(db, null, SurveyStore.ListPoints(db), null);
        Assert.All(plan.Items, i => Assert.Equal(1.0, i.C.DXY, 6));
        var r = SourceService.Apply(doc, plan, false, null, "trạm T1 dời");
        Assert.Equal((2, 0), (r.Moved, r.Problems));
        p1 = SourceService.Collect(db, null, out _, out _).Single(p => p.Stt == "P1");
        Assert.Equal(1001.0, p1.Y, 6);
        Assert.Contains(SourceStore.Find(db, book!.Id)!.Log, l => l.Text.Contains("trạm T1 dời"));
    }

    [Fact]
    public void OldCosPointsAreAttachedToABookByNameAndDistance()
    {
        var doc = Survey();
        var db = doc.Database;
        var book = SourceBook.Create(Book(), DateTime.Now, "test", null);
        var ids = new List<ObjectId>();
        using (doc.LockDocument())
        {
            SourceStore.Save(db, book);
            using var tr = db.TransactionManager.StartTransaction();
            var def = CosPointBlock.Ensure(db, tr);
            var ms = (BlockTableRecord)tr.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(db), OpenMode.ForWrite);
            foreach (var (name, x, y) in new[] { ("P1", 2050.01, 1000.0), ("P2", 2001.0, 980.0), ("P9", 0.0, 0.0) })
                ids.Add(CosPointBlock.Insert(db, tr, ms, def, db.Clayer, x, y, 100, name, "", 1).ObjectId);
            tr.Commit();
        }
        int n = SourceService.Attach(doc, book, ids, SurveyStore.ListPoints(db), 0.05, out var far, out var has, out var noHeight);
        Assert.Equal((1, 0), (n, has));
        Assert.Equal(["P2"], far);
        Assert.Empty(noHeight);
        Assert.Equal("P1", Assert.Single(SourceService.Collect(db, null, out _, out var plain)).Stt);
        Assert.Equal(2, plain);
    }

    [Fact]
    public void CoordinateGridIsDrawnReplacedAndErased()
    {
        var doc = CoreApp.DocumentManager.Add("");
        var area = (1000.0, 2000.0, 1300.0, 2400.0);
        var (nodes, replaced) = MapFrameCommands.DrawGrid(doc, area, 100, 1000, GridLabelMode.Edges, 2, 10, null, GridKind.Cross);
        Assert.Equal((20, 0), (nodes, replaced));
        var grid = Assert.Single(AreaFrameService.ListGrids(doc.Database));
        Assert.Equal(40, grid.Marks);
        var (_, again) = MapFrameCommands.DrawGrid(doc, area, 50, 1000, GridLabelMode.None, 2, 10, null, GridKind.Cross);
        Assert.True(again >= 40);
        var now = Assert.Single(AreaFrameService.ListGrids(doc.Database));
        Assert.True(MapFrameCommands.EraseGrid(doc, now.Spec.Id) > 0);
        Assert.Empty(AreaFrameService.ListGrids(doc.Database));
        Assert.Throws<Core.UserException>(() => MapFrameCommands.PrepareGrid(area, 0.01, 1000, GridLabelMode.None, 2, 10, null, GridKind.Cross));
    }

    [Fact]
    public void AreaFrameGetsItsLayoutAndIsFoundAgain()
    {
        var doc = CoreApp.DocumentManager.Add("");
        var (paper, _) = MapFrameCommands.MakeAreaFrame(doc, (2324000, 434000, 2324300, 434400), 1000, "Tờ 1",
            new FrameStyle(), new MapFrameCommands.AreaFrameLayout("", false, "", ""));
        var f = Assert.Single(AreaFrameService.ListFrames(doc.Database));
        Assert.Equal(("Tờ 1", 1000, true), (f.Name, f.Scale, f.HasLayout));
        Assert.Equal((2324000.0, 434000.0, 2324300.0, 434400.0), (f.Area.Item1, f.Area.Item2, f.Area.Item3, f.Area.Item4));
        Assert.False(paper.Custom);
        // The frame polyline and the grid block that the refresh drew in Model carry the frame's tag.
        Assert.Equal(2, DrawHelper.Collect(doc.Database, t => t == MapFrameCommands.Tag("Tờ 1")).Count);
        Assert.Null(MapFrameCommands.CheckPaper((0, 0, 3000, 4000), 500, new FrameStyle(), new("A3", false, "", "")).Paper);
    }

    [Fact]
    public void AreaFramePresetIsSavedAndAnUnreadablePresetFileIsNotOverwritten()
    {
        AreaFramePresets.Put("Mỏ A", new AreaFrameSettings { Scale = 500 });
        Assert.Equal(500, AreaFramePresets.All().Single(p => p.Name == "Mỏ A").Settings.Scale);
        File.WriteAllText(AreaFramePresets.Path, "[{\"Name\": \"Mỏ A\",");
        Assert.ThrowsAny<System.Text.Json.JsonException>(() => AreaFramePresets.Put("Mỏ B", new AreaFrameSettings()));
        Assert.Equal("[{\"Name\": \"Mỏ A\",", File.ReadAllText(AreaFramePresets.Path));
    }

    [Fact]
    public void RailProfileFlagsSteepRailAndDrawsInPlace()
    {
        var db = new Database(true, true);
        var p = new RailProfileProject
        {
            Name = "Đỉnh ray 1", Insert = [0, 0], DesignStart = -150, DesignGrades = "4",
            Pegs =
            [
                new() { Name = "C1", Chain = 0, Rail = -150.000, Drain = -150.35 },
                new() { Name = "C2", Step = 20, Rail = -149.920, Drain = -150.40 },
                new() { Name = "C3", Step = 20, Rail = -149.700, Drain = -150.45 },
            ],
        };
        var err = new List<string>();
        var res = p.Compute(err);
        Assert.Empty(err);
        Assert.Equal((40.0, 1, 0), (res.Length, res.BadRail, res.BadDrain));
        Assert.Equal(0.0, res.Stations[1].Shift!.Value, 6);
        int n = RailProfileDrawer.Draw(db, p, res);
        Assert.True(n > 0);
        Assert.Equal(n, RailProfileDrawer.Draw(db, p, res));
        Assert.Equal(n, DrawHelper.Collect(db, t => t == RailProfileService.Tag + p.Name).Count);
    }

    [Fact]
    public void TableProfileFollowsDistanceGradeAndFloorCells()
    {
        var start = new ProfileTableStart("0", 0, 0, 100, 90, 3, false);
        var log = new List<string>();
        var pts = ProfileTable.Build(start, [new() { Name = "1", Distance = "10", Grade = "10%" }, new() { Name = "2", Distance = "10", Floor = "105" }], log);
        Assert.Empty(log);
        // As ZALDELIA_TD_TRACDOCBANG joins it: the axis runs through the floor rows, the names are kept.
        var p = new LongProfileProject { Points = pts, Renumber = false, Axis = AxisMode.Polyline,
            AxisPoints = pts.Where(x => x.Role == PointRole.Floor).Select(x => new[] { x.E, x.N }).ToList() };
        var r = p.Compute();
        Assert.Equal(["0", "1", "2"], r.Stations.Select(x => x.Name));
        Assert.Equal([100.0, 101.0, 105.0], r.Stations.Select(x => Math.Round(x.Floor!.Value, 6)));
        Assert.Equal([100.0, 400.0], r.Stations.Skip(1).Select(x => Math.Round(x.Grade!.Value, 6)));
        Assert.All(r.Stations, x => Assert.Equal(3.0, x.Height!.Value, 6));
        ProfileTable.Build(start, [new() { Name = "1", Distance = "-2" }], log);
        Assert.Single(log);
    }

    [Fact]
    public void FieldBookDetailsAreRedrawnWithoutDoubling()
    {
        var db = new Database(true, true);
        var known = new Dictionary<string, (double? N, double? E, double? H)> { ["T1"] = (1000, 2000, 100), ["T2"] = (1100, 2000, 100) };
        var details = FieldBookCalc.Run(Book(), known).Details;
        Assert.Equal(2, FieldBookService.DrawDetails(db, "S1", details, new SurveySettings()));
        int drawn = DrawHelper.Collect(db, t => t == FieldBookService.Tag("S1")).Count;
        FieldBookService.DrawDetails(db, "S1", details, new SurveySettings());
        Assert.Equal((6, drawn), (drawn, DrawHelper.Collect(db, t => t == FieldBookService.Tag("S1")).Count));
    }
}
