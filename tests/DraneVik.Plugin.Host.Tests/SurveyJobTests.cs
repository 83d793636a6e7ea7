using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using DraneVik.Plugin.Features.OpenPit;
using DraneVik.Plugin.Features.Survey;
using DraneVik.Plugin.Features.Survey.Logic;
using Xunit;

namespace DraneVik.Plugin.Host.Tests;

/// <summary>The survey commands, run with answers to their prompts on hand-made stand-in drawings.</summary>
public class SurveyJobTests
{
    public SurveyJobTests() => Profile.Use();

    private static Document WithMark()
    {
        var doc = Job.New();
        using (doc.LockDocument()) SurveyStore.SavePoint(doc.Database, new ControlPoint { Name = "T1", N = 1000, E = 2000, H = 100 });
        return doc;
    }

    [Fact]
    public void InverseGivesAzimuthDistanceAndHeightDifferenceAndForwardDrawsTheNewPoint()
    {
        var doc = WithMark();
        var cmd = new SurveyCommands();
        var line = Job.Run(doc, cmd.Inverse, "0,0,10", "30,40,15", "Co", "");
        Assert.Contains("phương vị α = 36°52'11.6\"   cạnh S = 50.000 m   Δh = 5.000 m   độ dốc i = 10.00%   cạnh nghiêng = 50.249 m", line);
        Assert.Contains("ngược: 216°52'11.6\"", line);
        Assert.Equal("36°52'12\"  S = 50.00 m", Assert.Single(Job.All<MText>(doc.Database)).Contents);

        // From mark T1, azimuth 90°, 100 m east and 2.5 m up; an unreadable angle is asked again.
        line = Job.Run(doc, cmd.Forward, "T1", "abc", "90", "100", "2.5", "", "");
        Assert.Contains("Không đọc được góc", line);
        Assert.Contains("Điểm mới: X = 1000.000  Y = 2100.000  H = 102.500", line);
        var p = Assert.Single(Job.All<DBPoint>(doc.Database));
        Assert.Equal(new Point3d(2100, 1000, 102.5), p.Position);
    }

    [Fact]
    public void CoordinateLabelOfAMarkNamedByHandAndAnUnknownMarkIsAskedAgain()
    {
        var doc = WithMark();
        var line = Job.Run(doc, new SurveyCommands().Label, "T1", "", "T9", "");
        Assert.Contains("Không có mốc \"T9\"", line);
        var label = Assert.Single(Job.All<MText>(doc.Database));
        Assert.Equal("T1\\PX = 1000.000\\PY = 2000.000\\PH = 100.000", label.Contents);
        Assert.Equal(SurveyTools.NoteLayer, label.Layer);
        Assert.Equal(2, Job.All<Line>(doc.Database).Count); // leader and underline
    }

    [Fact]
    public void SpotHeightsAtVerticesAreNumberedSkipFlatLinesAndRepeatsAndAreJoinedBySerial()
    {
        var doc = Job.New();
        var db = doc.Database;
        var edge = Job.Poly3d(db, "0", (0, 0, 10), (10, 0, 12), (10, 10, 14));
        var repeat = Job.Add(db, new Line(new Point3d(10, 10, 14), new Point3d(20, 10, 16)));
        var flat = Job.Poly(db, "0", false, (0, 50), (50, 50));
        var line = Job.Run(doc, new PointToolCommands().CosAtVertices, $"{Job.Pick(edge)},{Job.Pick(repeat)},{Job.Pick(flat)}", "", "D");
        Assert.Contains("tạo 4 điểm (layer TD-DIEM_COS) từ 2 đường; bỏ 1 đỉnh trùng / đã có điểm cos; bỏ 1 đường không có cao độ", line);
        using (var tr = db.TransactionManager.StartOpenCloseTransaction())
        {
            var cos = Job.All<BlockReference>(db).Select(b => (CosPointBlock.Attr(b, tr, "STT"), b.Position.Z)).ToList();
            Assert.Equal([("D1", 10.0), ("D2", 12.0), ("D3", 14.0), ("D4", 16.0)], cos);
        }

        // Joined by serial into one 3D polyline through the cos points, open, on the join layer.
        line = Job.Run(doc, new PointToolCommands().PolyFromCos, "STT", "all", "", "Ho", "");
        Assert.Contains("qua 4 điểm cos (theo STT, layer " + PointToolCommands.JoinLayer + ")", line);
        var pl = Job.All<Polyline3d>(db).Single(p => p.Layer == PointToolCommands.JoinLayer);
        Assert.Equal(new Point3d(20, 10, 16), pl.EndPoint);
        Assert.Equal(Math.Sqrt(104) + Math.Sqrt(104) + Math.Sqrt(104), pl.Length, 6);
        Assert.Contains("Cần ít nhất 2 điểm cos", Job.Run(doc, new PointToolCommands().PolyFromCos, "STT", Job.Pick(Job.All<BlockReference>(db)[0].ObjectId), "", "Ho", ""));
    }

    [Fact]
    public void MapCleanupErasesRepeatsAndZeroLengthsAndDropsRepeatedVertices()
    {
        var doc = Job.New();
        var db = doc.Database;
        var a = Job.Add(db, new Line(new Point3d(0, 0, 0), new Point3d(10, 0, 0)));
        Job.Add(db, new Line(new Point3d(0, 0, 0), new Point3d(10, 0, 0)));
        Job.Add(db, new Line(new Point3d(5, 5, 0), new Point3d(5, 5, 0)));
        var pl = Job.Poly(db, "0", false, (0, 20), (10, 20), (10, 20), (20, 30));
        var line = Job.Run(doc, new MapLayoutCommands().CleanMap, "all", "", "", "Yes");
        Assert.Contains("Kiểm 4 đối tượng: 1 đối tượng trùng, 1 đối tượng độ dài 0 / 1 đỉnh, 1 đỉnh trùng liên tiếp trong 1 polyline.", line);
        Assert.Contains("Đã sửa 3 chỗ", line);
        Assert.Single(Job.All<Line>(db));
        Assert.False(a.IsErased);
        Assert.Equal(3, Job.Read<Polyline>(pl).NumberOfVertices);
        Assert.Contains("Bản đồ sạch", Job.Run(doc, new MapLayoutCommands().CleanMap, "all", "", ""));
    }

    [Fact]
    public void LinesMeetingEndToEndAreJoinedInto3dPolylinesAndOffsetAside()
    {
        var doc = Job.New();
        var db = doc.Database;
        var first = Job.Poly3d(db, "BO", (0, 0, 1), (10, 0, 2));
        var next = Job.Add(db, new Line(new Point3d(10, 0, 2), new Point3d(20, 5, 3)));
        var apart = Job.Poly3d(db, "0", (100, 100, 0), (110, 100, 0));
        var line = Job.Run(doc, new MapLayoutCommands().Join3D, "all", "", "");
        Assert.Contains("3 đường → 2 polyline 3D", line);
        Assert.True(first.IsErased && next.IsErased && !apart.IsErased);
        var joined = Job.All<Polyline3d>(db).Single(p => p.ObjectId != apart);
        Assert.Equal("BO", joined.Layer);
        Assert.Equal((new Point3d(0, 0, 1), new Point3d(20, 5, 3)), (joined.StartPoint, joined.EndPoint));

        // 2 m to the north side of the straight line, 1 m lower; a one-vertex polyline can't be offset.
        var single = new Polyline();
        single.AddVertexAt(0, new Point2d(50, 50), 0, 0, 0);
        var dot = Job.Add(db, single);
        line = Job.Run(doc, new MapLayoutCommands().Offset3D, "2", "-1", Job.Pick(apart), "105,103", Job.Pick(dot), "50,51");
        Assert.Contains("Đường cần ít nhất 2 đỉnh", line);
        var copy = Job.All<Polyline3d>(db).Last();
        Assert.Equal((new Point3d(100, 102, -1), new Point3d(110, 102, -1)), (copy.StartPoint, copy.EndPoint));
    }

    [Fact]
    public void MapCleanupKeepsAVerticalPolylineAndOffsetTakesTheSideOfTheNearestSegment()
    {
        var doc = Job.New();
        var db = doc.Database;
        Job.Poly3d(db, "0", (0, 0, 0), (0, 0, 5));
        Assert.Contains("Bản đồ sạch", Job.Run(doc, new MapLayoutCommands().CleanMap, "all", "", ""));

        // A click south of the long leg's far end, nearer the short leg's midpoint than the long one's.
        var pl = Job.Poly(db, "0", false, (0, 0), (100, 0), (100, 2));
        Job.Run(doc, new MapLayoutCommands().Offset3D, "2", "0", Job.Pick(pl), "95,-1");
        Assert.Equal(new Point3d(0, -2, 0), Job.All<Polyline3d>(db).Last().StartPoint);
    }

    [Fact]
    public void PointsReadFromTheDrawingGetNamesNotRepeatedInTheRead()
    {
        SurveyTools.Found F(string name) => new(name, 0, 0, null, false, "0");
        var (add, renamed, kept) = SurveyTools.ToCatalog(WithMark().Database, [F("A1"), F("A1_2"), F("A1"), F("T1")], null);
        Assert.Equal(["A1", "A1_2", "A1_3"], add.Select(p => p.Name));
        Assert.Equal((1, 1), (renamed, kept));
    }

    [Fact]
    public void SlopeLineRisesByTheSlopeOfEachSegmentAndAnUnreadableSlopeIsAskedAgain()
    {
        var doc = Job.New();
        var line = Job.Run(doc, new SlopeCommands().SlopeLineCmd, "0,0", "100", "abc", "2%", "30,40", "Doc", "-5‰", "100,40", "", "Co");
        Assert.Contains("Không đọc được độ dốc \"abc\"", line);
        Assert.Contains("Đã vẽ polyline 3D 3 đỉnh, dài ngang 120.00 m, cao độ 100.000 → 100.650, 2 nhãn độ dốc.", line);
        var pl = Assert.Single(Job.All<Polyline3d>(doc.Database));
        Assert.Equal(new Point3d(30, 40, 101), pl.Cast<ObjectId>().Select(v => Job.Read<PolylineVertex3d>(v).Position).ElementAt(1));
    }

    [Fact]
    public void TerrainSectionIsCutFromContoursAndNeedsTwoCuts()
    {
        var doc = Job.New();
        var db = doc.Database;
        foreach (var (x, z) in new[] { (10.0, 100.0), (30.0, 105.0), (50.0, 110.0), (40.0, 0.0) })
            Job.Level(db, "DM", z, (x, -20), (x, 20));
        var line = Job.Run(doc, new MapExtraCommands().SectionFromLines, "0,0", "60,0", "", "0,-200", "", "");
        Assert.Contains("Mặt cắt từ đường: 3 giao điểm, dài 60 m, cao độ 100 … 110 m; bỏ 1 đường cao độ 0", line);
        var ground = Job.All<Polyline>(db).Single(p => p.Layer == MapExtraCommands.LineSectionLine);
        Assert.Equal(3, ground.NumberOfVertices);
        Assert.Equal(20, ground.GetPoint2dAt(1).X - ground.GetPoint2dAt(0).X, 9);

        line = Job.Run(doc, new MapExtraCommands().SectionFromLines, "0,0", "20,0", "");
        Assert.Contains("Tuyến chỉ cắt 1 đường có cao độ — cần ít nhất 2.", line);
    }

    [Fact]
    public void DriftCentreLineRunsMidwayBetweenItsWalls()
    {
        var doc = Job.New();
        var db = doc.Database;
        var left = Job.Poly(db, "0", false, (0, 0), (50, 0));
        var right = Job.Poly(db, "0", false, (0, 4), (50, 4));
        var line = Job.Run(doc, new MapExtraCommands().AxisFromWalls, Job.Pick(left), Job.Pick(right));
        Assert.Contains("Tim lò dài 50 m", line);
        Assert.Contains("bề rộng lò 4 … 4 m", line);
        var axis = Job.All<Polyline>(db).Single(p => p.Layer == MapExtraCommands.AxisLayer);
        Assert.All(Enumerable.Range(0, axis.NumberOfVertices), i => Assert.Equal(2, axis.GetPoint2dAt(i).Y, 6));
        Assert.Contains("Chọn 2 đường thành lò khác nhau.", Job.Run(doc, new MapExtraCommands().AxisFromWalls, Job.Pick(left), Job.Pick(left)));
    }

    [Fact]
    public void ChainageStakesRunFromTheChosenEndOfTheAxisWithInterpolatedHeights()
    {
        // The command's file dialog needs WPF, which the test host lacks: its steps run here as it joins them.
        var db = new Database(true, true);
        var axis = Job.Poly3d(db, "0", (0, 0, 100), (45, 0, 109));
        var o = new DriftStakeOptions { Step = 20, MapScale = 500 };
        DriftStakeResult res;
        using (var tr = db.TransactionManager.StartTransaction())
        {
            var (pts, bulges, hasZ) = DriftStakeService.ReadAxis(tr, (Entity)tr.GetObject(axis, OpenMode.ForRead), true);
            res = DriftStakes.Build(pts, bulges, o, hasZ);
        }
        Assert.Equal([0.0, 20.0, 40.0, 45.0], res.Stakes.Select(s => s.Station));
        Assert.Equal([45.0, 25.0, 5.0, 0.0], res.Stakes.Select(s => Math.Round(s.E, 6)));
        Assert.Equal([109.0, 105.0, 101.0, 100.0], res.Stakes.Select(s => Math.Round(s.Z!.Value, 6)));
        int drawn = DriftStakeService.Draw(db, "A", res, o);
        Assert.Equal(8, drawn); // a tick and a label each
        Assert.Equal(drawn, DriftStakeService.Draw(db, "A", res, o));
        Assert.Equal(drawn, DrawHelper.Collect(db, t => t == DriftStakeService.Tag + "A").Count);
        var e = Assert.Throws<ArgumentException>(() => DriftStakes.Build([(0, 0, 0)], [0], o, false));
        Assert.Equal("Tim lò cần ít nhất 2 đỉnh.", e.Message);
    }

    [Fact]
    public void HeightsOfLinesAreSetOnLevelLinesOnlyAndShiftedOnAll()
    {
        var doc = Job.New();
        var db = doc.Database;
        var low = Job.Poly(db, "0", false, (0, 0), (10, 0));
        var high = Job.Level(db, "0", 100, (0, 5), (10, 5));
        var sloped = Job.Poly3d(db, "0", (0, 10, 90), (10, 10, 95));
        var all = $"{Job.Pick(low)},{Job.Pick(high)},{Job.Pick(sloped)}";
        var line = Job.Run(doc, new PolylineCosCommands().LineCosCommand, all, "", "105");
        Assert.Contains("Đã đổi cos 2 đường (cos 105", line);
        Assert.Contains("Bỏ qua 1 đường dốc", line);
        Assert.Equal((105.0, 105.0), (Job.Read<Polyline>(low).Elevation, Job.Read<Polyline>(high).Elevation));

        line = Job.Run(doc, new PolylineCosCommands().LineCosCommand, all, "", "Congthem", "-2");
        Assert.Contains("Đã đổi cos 3 đường", line);
        Assert.Equal(103.0, Job.Read<Polyline>(low).Elevation);
        Assert.Equal((88.0, 93.0), (Job.Read<Polyline3d>(sloped).StartPoint.Z, Job.Read<Polyline3d>(sloped).EndPoint.Z));
    }

    [Fact]
    public void SheetFramesCoverTheAreaAtTheScaleAndGetOneLayoutEach()
    {
        var doc = Job.New();
        var db = doc.Database;
        var area = Job.Poly(db, "0", true, (0, 0), (700, 0), (700, 250), (0, 250));
        // Two points picked right to left give the same unrotated frames.
        var line = Job.Run(doc, new MapLayoutCommands().RotatedFrames, "", "", "100,0", "0,0", Job.Pick(area), "", "Yes");
        Assert.Contains("2 tờ A3 tỷ lệ 1:1000 (khung 400 × 277 m, xoay 0°) trên layer TD-KHUNG_IN", line);
        Assert.Contains("Đã tạo 2 Layout", line);
        var frames = Job.All<Polyline>(db).Where(p => p.Layer == MapLayoutCommands.FrameLayer).ToList();
        Assert.Equal(2, frames.Count);
        Assert.All(frames, f => Assert.Equal(400 * 277, f.Area, 6));
        Assert.Equal(2, Job.All<DBText>(db).Count(t => t.TextString.EndsWith("· 1:1000 · A3")));
        var views = db.AllObjects.OfType<Viewport>().Where(v => v.CustomScale == 1).ToList();
        Assert.Equal(2, views.Count);
        Assert.All(views, v => Assert.Equal((400.0, 277.0), (v.Width, v.Height)));

        var two = Job.Poly(db, "0", false, (0, 0), (10, 0));
        Assert.Contains("Vùng cần ít nhất 3 đỉnh.", Job.Run(doc, new MapLayoutCommands().RotatedFrames, "", "", "", Job.Pick(two)));
    }
}
