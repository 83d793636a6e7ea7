using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using DraneVik.Plugin.Features.OpenPit;
using DraneVik.Plugin.Features.OpenPit.Logic;
using Xunit;

namespace DraneVik.Plugin.Host.Tests;

/// <summary>The open-pit commands, run with answers to their prompts on hand-made stand-in drawings.</summary>
public class OpenPitJobTests
{
    public OpenPitJobTests() => Profile.Use();

    private static double Plane(double x, double y) => 100 + 0.1 * x + 0.05 * y;

    /// <summary>A drawing with one surface "BM" from survey POINTs every 25 m over 100 × 100 m, on the plane z = 100 + 0.1x + 0.05y.</summary>
    private static Document Surveyed()
    {
        var doc = Job.New();
        for (int x = 0; x <= 100; x += 25)
            for (int y = 0; y <= 100; y += 25)
                Job.Add(doc.Database, new DBPoint(new Point3d(x, y, Plane(x, y))), "DIEM");
        using (doc.LockDocument()) SurfaceStore.Save(doc.Database, new SurfaceDefinition { Name = "BM", PointLayers = ["DIEM"] });
        return doc;
    }

    [Fact]
    public void HeightIsReadOnTheSurfaceAndLinesAreDrapedOntoIt()
    {
        var doc = Surveyed();
        var db = doc.Database;
        var line = Job.Run(doc, new SurfaceToolCommands().QueryHeight, "Ghi", "50,50", "500,500", "");
        Assert.Contains("X = 50.000  Y = 50.000  →  H = 107.50 m · dốc 11.2 % (6.4°) · hướng xuống dốc 243°", line);
        Assert.Contains("Điểm nằm ngoài bề mặt.", line);
        Assert.Contains("Đã tra 1 điểm.", line);
        Assert.Equal(107.5, Job.All<DBPoint>(db).Single(p => p.Layer == SurfaceToolCommands.LabelLayer).Position.Z, 9);

        var road = Job.Add(db, new Line(new Point3d(10, 10, 0), new Point3d(50, 10, 0)));
        var edge = Job.Poly(db, "0", false, (90, 50), (130, 50));
        line = Job.Run(doc, new SurfaceToolCommands().DrapeLines, $"{Job.Pick(road)},{Job.Pick(edge)}", "", "20", "Yes");
        Assert.Contains("Đã tạo 2 polyline 3D theo bề mặt \"BM\"; 2 đỉnh nằm ngoài bề mặt giữ cao độ cũ; đã xóa đường gốc.", line);
        Assert.True(road.IsErased && edge.IsErased);
        var draped = Job.All<Polyline3d>(db).First();
        var z = draped.Cast<ObjectId>().Select(v => Job.Read<PolylineVertex3d>(v).Position).ToList();
        Assert.Equal([Plane(10, 10), Plane(30, 10), Plane(50, 10)], z.Select(p => Math.Round(p.Z, 9)));
    }

    [Fact]
    public void RebuildRedrawsTheOutlineAndTheSlopeFillThatAreDrawn()
    {
        var doc = Surveyed();
        foreach (var tag in new[] { SurfaceStyleCommands.OutlineTag("BM"), SurfaceStyleCommands.SlopeTag("BM") })
            using (var d = new DrawHelper(doc.Database, tag)) { d.Add(new Line(Point3d.Origin, new Point3d(1, 1, 0)), "0"); d.Commit(); }
        var stale = DrawHelper.Collect(doc.Database, _ => true);
        var line = Job.Run(doc, new OpenPitCommands().Rebuild);
        Assert.Contains("32 tam giác · đã vẽ lại đường bao (1 vòng) · đã tô lại cấp dốc (1 vùng).", line);
        Assert.All(stale, id => Assert.True(id.IsErased));
    }

    [Fact]
    public void SurfaceCheckComparesPointsWithTheSurfaceAndLeavesOutThoseOffIt()
    {
        // The command's file dialog needs WPF, which the test host lacks: its steps run here as it joins them.
        var doc = Surveyed();
        var tin = SurfaceService.GetOrBuild(doc, Assert.Single(SurfaceStore.List(doc.Database))).Tin;
        var acc = new[] { ("K1", 40.0, 40.0, 0.1), ("K2", 60.0, 20.0, -0.5), ("K3", 300.0, 20.0, 0.0) }
            .Select(k => new AccuracyPoint(k.Item1, k.Item2, k.Item3, Plane(k.Item2, k.Item3) + k.Item4,
                tin.TryGetZ(k.Item2, k.Item3, out double z) ? z : null)).ToList();
        var report = SurfaceToolCommands.Report("BM", SurfaceAccuracy.Evaluate(acc, 0.2));
        Assert.Contains("\"BM\" — 2/3 điểm trên bề mặt (1 điểm ngoài bề mặt bỏ qua)", report);
        Assert.Contains("Sai số trung bình (lệch hệ thống) = -0.200 m", report);
        Assert.Contains("RMSEz = " + Math.Sqrt((0.01 + 0.25) / 2).ToString("0.000", System.Globalization.CultureInfo.InvariantCulture) + " m", report);
        Assert.Contains("Lớn nhất |dz| = 0.500 m (K2) · vượt 2×hạn sai: 1 điểm", report);
        Assert.Contains("KHÔNG ĐẠT", report);
    }

    [Fact]
    public void HeightBandsAndGridPointsFollowTheSurface()
    {
        var doc = Surveyed();
        var db = doc.Database;
        var line = Job.Run(doc, new MapToolCommands().ElevationBands, "5");
        Assert.Contains("Đã tô 3 dải cao độ", line);
        Assert.Equal(["100 ÷ 105", "105 ÷ 110", "110 ÷ 115"], Job.All<DBText>(db).Select(t => t.TextString).Where(t => t.Contains('÷')).OrderBy(t => t));
        Assert.Contains("quá nhiều (tối đa 60)", Job.Run(doc, new MapToolCommands().ElevationBands, "0.2"));

        line = Job.Run(doc, new MapToolCommands().GeneratePoints, "50", "");
        Assert.Contains("Đã sinh 9 điểm cách 50 m", line);
        var made = Job.All<DBPoint>(db).Where(p => p.Layer == MapToolCommands.GenLayer).ToList();
        Assert.All(made, p => Assert.Equal(Plane(p.Position.X, p.Position.Y), p.Position.Z, 9));
        Assert.Contains("quá nhiều, tăng khoảng cách", Job.Run(doc, new MapToolCommands().GeneratePoints, "0.1", ""));
    }

    [Fact]
    public void TrianglesAreExcludedAndEdgesFlippedAndKeptInTheSurface()
    {
        var doc = Surveyed();
        var line = Job.Run(doc, new TinEditCommands().ExcludeTriangles, "10,3", "10,3", "500,500", "");
        Assert.Contains("Tam giác này đã loại", line);
        Assert.Contains("Điểm bấm nằm ngoài bề mặt.", line);
        Assert.Contains("Đã loại 1 tam giác — bề mặt lưu 1 tam giác loại tay (giữ khi dựng lại). Bề mặt \"BM\": 31 tam giác", line);
        Assert.Single(Assert.Single(SurfaceStore.List(doc.Database)).ExcludedTriangles);

        var before = TinEdit.Nearest(SurfaceService.Get(doc, "BM")!.Tin, 62.5, 62.5)!;
        line = Job.Run(doc, new TinEditCommands().FlipEdges, "62.5,62.5", "12.5,0", "");
        Assert.Contains("Cạnh ở mép bề mặt", line);
        Assert.Contains("Đã lật 1 cạnh", line);
        var after = TinEdit.Nearest(SurfaceService.Get(doc, "BM")!.Tin, 62.5, 62.5)!;
        Assert.NotEqual((before.A, before.B), (after.A, after.B));
        Assert.Single(Assert.Single(SurfaceStore.List(doc.Database)).Flips);
    }

    [Fact]
    public void OldPointsBecomeCosPointsAndPointsTakeTheHeightOfTheNearbyText()
    {
        var doc = Job.New();
        var db = doc.Database;
        Job.Add(db, new DBPoint(new Point3d(10, 10, 45.2)));
        Job.Add(db, new DBPoint(new Point3d(20, 20, 50)));
        var line = Job.Run(doc, new CosCommands().Convert, "all", "", "", "");
        Assert.Contains("Đã tạo 2 điểm cos (từ 2 POINT, 0 điểm đo proxy, 0 cặp chữ cao độ rời); xóa 2 đối tượng cũ.", line);
        Assert.Equal([45.2, 50.0], Job.All<BlockReference>(db).Select(b => b.Position.Z));
        Assert.Empty(Job.All<DBPoint>(db));

        var bare = Job.Add(db, new DBPoint(new Point3d(100, 100, 0)));
        Job.Add(db, new DBText { TextString = "45.20", Position = new Point3d(101, 100, 0), Height = 1 });
        var right = Job.Add(db, new DBPoint(new Point3d(130, 130, 12)));
        Job.Add(db, new DBText { TextString = "12.00", Position = new Point3d(131, 130, 0), Height = 1 });
        Job.Add(db, new DBPoint(new Point3d(160, 100, 0)));
        line = Job.Run(doc, new CosTextCommands().ByText, "all", "", "");
        Assert.Contains("Đã gán cao độ theo chữ cho 1 điểm (1 POINT, 0 điểm cos) · 1 điểm khớp chữ sẵn · 1 điểm cao độ 0 không có chữ", line);
        Assert.Equal(45.2, Job.Read<DBPoint>(bare).Position.Z, 9);
    }

    [Fact]
    public void SlopeTicksRunFromCrestToToeOnThePeriodLayerAndReplaceTheOldOnes()
    {
        // The command's settings dialog needs WPF, which the test host lacks: its drawing step runs here.
        var doc = Job.New();
        var crest = new List<(double X, double Y)> { (0, 10), (100, 10) };
        var toe = new List<(double X, double Y)> { (0, 0), (100, 0) };
        var opt = new TaluyOptions { Step = 10 };
        var (count, layer, replaced) = DesignCommands.DrawTaluy(doc, "1C", "1D", "KH-MEP-2025", crest, false, toe, opt);
        Assert.Equal(("KH-TALUY-2025", 0), (layer, replaced));
        var ticks = Job.All<Polyline>(doc.Database).Where(p => p.Layer == layer).ToList();
        Assert.Equal(count, ticks.Count);
        Assert.All(ticks, t => Assert.Equal(10, t.StartPoint.Y, 9));
        Assert.Equal(10, ticks.Max(t => t.Length), 9); // long ticks reach the toe
        Assert.Equal(count, DesignCommands.DrawTaluy(doc, "1C", "1D", "MEP", crest, false, toe, opt).Replaced);
        Assert.Equal(count, Job.All<Polyline>(doc.Database).Count(p => p.Layer == "TD-TALUY"));
    }

    [Fact]
    public void SectionLinesAreLaidAcrossTheAxisAtTheStep()
    {
        var doc = Job.New();
        var axis = Job.Poly(doc.Database, "0", false, (0, 0), (100, 0));
        var line = Job.Run(doc, new SectionCommands().CreateSet, Job.Pick(axis), "25", "50", "");
        Assert.Contains("Đã tạo \"Hệ tuyến 1\": 5 tuyến cách 25 m", line);
        var set = Assert.Single(SectionService.ListRaw(doc.Database));
        Assert.Equal([0.0, 25.0, 50.0, 75.0, 100.0], set.Lines.Select(l => l.Station));
        Assert.All(set.Lines, l => Assert.Equal(100, Math.Abs(l.Points[0][1] - l.Points.Last()[1]), 9));
        var dot = new Polyline();
        dot.AddVertexAt(0, new Point2d(50, 50), 0, 0, 0);
        Assert.Contains("Trục không hợp lệ.", Job.Run(doc, new SectionCommands().CreateSet, Job.Pick(Job.Add(doc.Database, dot))));
    }

    [Fact]
    public void SectionsAreDrawnWithABandTickAtEveryStation()
    {
        var doc = Surveyed();
        var axis = Job.Poly(doc.Database, "0", false, (0, 50), (100, 50));
        Job.Run(doc, new SectionCommands().CreateSet, Job.Pick(axis), "50", "40", "");
        var set = Assert.Single(SectionService.ListRaw(doc.Database));
        set.Before = "BM"; set.Origin = [0, -300];
        var tin = SurfaceService.GetOrBuild(doc, Assert.Single(SurfaceStore.List(doc.Database))).Tin;
        var res = SectionService.Draw(doc, set, new Dictionary<string, TinModel> { ["BM"] = tin }, null);
        Assert.Equal(3, res.Count(r => r.Line.Frame != null));
        // The first section's stations run from −8.4 to 88.4 m, below its frame's heights (90 … 120 m):
        // each one past the frame's start still gets its tick under the data band.
        var g = SectionService.Measure(set, res[0]);
        var ticks = Job.All<Polyline>(doc.Database).Where(p => p.Layer == SectionService.GridLayer && p.NumberOfVertices == 2
            && p.GetPoint2dAt(0).X == p.GetPoint2dAt(1).X && Math.Abs(p.Length - set.TextHeight * 0.5) < 1e-9).Select(p => p.GetPoint2dAt(0).X);
        Assert.All(g.Stations.Where(t => t > g.Span.S0), t => Assert.Contains(ticks, x => Math.Abs(x - res[0].Line.Frame!.Ox - t) < 1e-6));
    }
}
