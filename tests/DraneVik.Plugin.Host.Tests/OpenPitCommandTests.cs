using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using DraneVik.Plugin.Core;
using DraneVik.Plugin.Features.Blasting;
using DraneVik.Plugin.Features.Blasting.Logic;
using DraneVik.Plugin.Features.OpenPit;
using DraneVik.Plugin.Features.OpenPit.Logic;
using Xunit;
using CoreApp = Autodesk.AutoCAD.ApplicationServices.Core.Application;

namespace DraneVik.Plugin.Host.Tests;

/// <summary>The jobs behind the blasting commands, the drawn-section volume and the burden check, on the stand-in drawing.</summary>
public class OpenPitCommandTests
{
    public OpenPitCommandTests() => Profile.Use();

    private static ObjectId Polyline(Database db, string layer, params (double X, double Y)[] pts)
    {
        var pl = new Polyline { Layer = layer };
        for (int i = 0; i < pts.Length; i++) pl.AddVertexAt(i, new Point2d(pts[i].X, pts[i].Y), 0, 0, 0);
        return Append(db, pl);
    }

    private static ObjectId Append(Database db, Entity e)
    {
        using var tr = db.TransactionManager.StartTransaction();
        var id = ((BlockTableRecord)tr.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(db), OpenMode.ForWrite)).AppendEntity(e);
        tr.AddNewlyCreatedDBObject(e, true);
        tr.Commit();
        return id;
    }

    private static int Tagged(Database db, string tag) => DrawHelper.Collect(db, t => t == tag).Count;

    /// <summary>Two rows of two holes, free face to the south, L2 wet, linked row by row from L1.</summary>
    private static BlastSite Site()
    {
        var s = new BlastSite { Name = "B1", FreeFaceAngle = -90, Starts = { "L1" } };
        foreach (var (name, x, y) in new[] { ("L1", 0.0, 0.0), ("L2", 5.0, 0.0), ("L3", 0.0, 5.0), ("L4", 5.0, 5.0) })
            s.Holes.Add(new BlastHoleRec { Name = name, X = x, Y = y, Z = 100, DepthDesign = 11 });
        s.Holes[0].DepthActual = 10.5;
        s.Holes[1].Water = 2;
        BlastLayout.AssignRows(s, false);
        s.Links = BlastLayout.AutoLink(s, AutoLinkMode.ByRow, s.AutoInRow, s.AutoBetween);
        return s;
    }

    [Fact]
    public void HoleLabelsAreRedrawnInPlace()
    {
        var db = new Database(true, true);
        var s = Site();
        var first = BlastDrawer.DrawLabels(db, s);
        int drawn = Tagged(db, BlastDrawer.LabelTag(s));
        Assert.Equal(BlastDrawer.DrawLabels(db, s), first);
        Assert.Equal((4, 9), (first.Holes, first.Texts)); // 4 names, 4 depths, 1 water column
        Assert.Equal(drawn, Tagged(db, BlastDrawer.LabelTag(s)));
    }

    [Fact]
    public void DelayNetworkIsDrawnWithEveryLink()
    {
        var db = new Database(true, true);
        var s = Site();
        var t = BlastTiming.Compute(s);
        var n = BlastDrawer.DrawTiming(db, s, t);
        Assert.Equal((4, 3), (n.Holes, n.Links));
        Assert.All(t.Holes, h => Assert.NotNull(h.Fire));
    }

    [Fact]
    public void DiagramIsDrawnWithTheChosenPartsAndReplacesTheOldOne()
    {
        var db = new Database(true, true);
        var s = Site();
        var all = new DiagramOptions();
        var first = BlastDrawer.DrawDiagram(db, s, all, new Point3d(0, 100, 0), BlastTiming.Compute(s), BlastCharge.Compute(s));
        int drawn = Tagged(db, BlastDrawer.DiagramTag(s));
        var again = BlastDrawer.DrawDiagram(db, s, all, new Point3d(0, 100, 0), BlastTiming.Compute(s), BlastCharge.Compute(s));
        Assert.Equal((4, 3), (first.Holes, first.Links));
        Assert.True(first.Dims > 0);
        Assert.Equal(drawn, Tagged(db, BlastDrawer.DiagramTag(s)));
        var bare = BlastDrawer.DrawDiagram(db, s, new DiagramOptions { Timing = false, Dims = false }, new Point3d(0, 100, 0), null, BlastCharge.Compute(s));
        Assert.Equal((0, 0), (bare.Links, bare.Dims));
        Assert.Equal(first, again);
    }

    [Fact]
    public void ChargeAndDepthTablesReplaceTheirEarlierInsert()
    {
        var doc = CoreApp.DocumentManager.Add("");
        var s = Site();
        var charge = BlastTables.Charge(s, BlastCharge.Compute(s));
        Assert.Equal(2, BlastDrawer.InsertTables(doc, s, "THUOC", new Point3d(0, 0, 0), charge));
        int drawn = Tagged(doc.Database, BlastDrawer.TableTag(s, "THUOC"));
        Assert.Equal(2, BlastDrawer.InsertTables(doc, s, "THUOC", new Point3d(50, 0, 0), charge));
        Assert.Equal(drawn, Tagged(doc.Database, BlastDrawer.TableTag(s, "THUOC")));
        // depth table and the water-hole table (L2)
        Assert.Equal(2, BlastDrawer.InsertTables(doc, s, "TKTH", new Point3d(0, -100, 0), BlastTables.Depth(s)));
    }

    [Fact]
    public void DrawnSectionsGiveTheVolumeBetweenThem()
    {
        var db = new Database(true, true);
        var s = new DrawnSettings { Step = 10 };
        foreach (var (x0, name) in new[] { (0.0, "MC 1"), (40.0, "MC 2") })
        {
            Polyline(db, s.BeforeLayer, (x0, 10), (x0 + 20, 10));
            Polyline(db, s.AfterLayer, (x0, 10), (x0 + 5, 10), (x0 + 10, 6), (x0 + 15, 10), (x0 + 20, 10));
            Append(db, new DBText { TextString = name, Position = new Point3d(x0, 3, 0) });
        }

        var rep = DrawnSectionService.Compute(db, null, s);

        Assert.Equal(new[] { "MC 1", "MC 2" }, rep.Rows.Select(r => r.Name));
        Assert.All(rep.Rows, r => Assert.Equal(20, r.Cut, 6));
        Assert.Equal(200, rep.Cut, 6);
        Assert.Equal(0, rep.Fill, 6);
        Assert.Throws<UserException>(() => DrawnSectionService.Compute(db, null, new DrawnSettings { BeforeLayer = "KHAC" }));
    }

    [Fact]
    public void BurdenCheckReadsTheBenchFromTheDrawingAndDrawsTheFrontRow()
    {
        var doc = CoreApp.DocumentManager.Add("");
        var db = doc.Database;
        string Handle(ObjectId id) => id.Handle.ToString();
        var crest = Polyline(db, "0", (-20, 8), (30, 8));
        var toe = Polyline(db, "0", (-20, 12), (30, 12));
        using (var tr = db.TransactionManager.StartTransaction())
        {
            ((Polyline)tr.GetObject(crest, OpenMode.ForWrite)).Elevation = 100;
            ((Polyline)tr.GetObject(toe, OpenMode.ForWrite)).Elevation = 90;
            tr.Commit();
        }
        var p = new BurdenProject
        {
            Holes = { new BurdenHoleData { Name = "L1", X = 0, Y = 5, Z = 100 }, new BurdenHoleData { Name = "L2", X = 5, Y = 5, Z = 100 },
                      new BurdenHoleData { Name = "L3", X = 0, Y = -10, Z = 100 } },
            Crest = { Handle(crest) }, Toe = { Handle(toe) }, WMax = 6,
        };

        var input = BurdenService.Read(doc, p);
        var res = BlastBurden.Evaluate(input.Holes, input.Crest, input.Toe, p.Limits, input.Surface);

        Assert.Empty(input.Notes);
        Assert.Equal(new[] { "L1", "L2" }, res.Where(r => r.Front).Select(r => r.Hole.Name));
        Assert.All(res.Where(r => r.Front), r => Assert.Equal(3, r.C!.Value, 6));
        Assert.Equal(2, BurdenService.Draw(db, p, res));
    }
}
