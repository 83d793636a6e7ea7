using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using DraneVik.Plugin.Features.OpenPit;
using DraneVik.Plugin.Features.Survey;
using DraneVik.Plugin.Features.Survey.Logic;
using Xunit;
using static DraneVik.Plugin.Host.Tests.SlipJoinTests;

namespace DraneVik.Plugin.Host.Tests;

/// <summary>The survey point and contour tools of the map-editing panel, run as commands on the stand-in drawing.</summary>
public class PointToolJoinTests
{
    public PointToolJoinTests() => Profile.Use();

    private static void Answer(Document doc, params string[] answers)
    {
        foreach (var a in answers) doc.Editor.Answers.Enqueue(a);
    }

    private static string H(ObjectId id) => "#" + id.Handle;

    private static T Read<T>(Database db, ObjectId id) where T : DBObject
    {
        using var tr = db.TransactionManager.StartTransaction();
        return (T)tr.GetObject(id, OpenMode.ForRead, true);
    }

    private static ObjectId Point(Database db, double x, double y, double z, string layer = "0") =>
        Append(db, new DBPoint(new Point3d(x, y, z)) { Layer = layer });

    private static ObjectId Text(Database db, double x, double y, string text, string layer = "0") =>
        Append(db, new DBText { Position = new Point3d(x, y, 0), Height = 1, TextString = text, Layer = layer });

    private static ObjectId Layer(Database db, string name)
    {
        using var tr = db.TransactionManager.StartTransaction();
        var lt = (LayerTable)tr.GetObject(db.LayerTableId, OpenMode.ForWrite);
        var id = lt.Add(new LayerTableRecord { Name = name });
        tr.Commit();
        return id;
    }

    [Fact]
    public void FenceGivesContoursTheirHeightsInOrder()
    {
        var doc = Drawing();
        var lines = new[] { 30.0, 10.0, 20.0 }.Select(y => Append(doc.Database, Pline(false, (0, y), (50, y)))).ToList();
        Answer(doc, "5,5", "5,35", "100", "-5");
        new MapEditCommands().AssignByFence();
        Assert.Equal(new[] { 90.0, 100.0, 95.0 }, lines.Select(id => Read<Polyline>(doc.Database, id).Elevation));
    }

    [Fact]
    public void NumbersOnContoursGiveTheirHeightsAndLeaveTheRestPicked()
    {
        var doc = Drawing();
        var db = doc.Database;
        Layer(db, "SO");
        var lines = new[] { 10.0, 20.0, 40.0 }.Select(y => Append(db, Pline(false, (0, y), (100, y)))).ToList();
        var sample = Text(db, 50, 9.6, "120", "SO");
        Text(db, 30, 19.6, "125", "SO");
        Answer(doc, H(sample), "all", "");
        new MapEditCommands().AssignByLabels();
        Assert.Equal(new[] { 120.0, 125.0, 0.0 }, lines.Select(id => Read<Polyline>(db, id).Elevation));
        Assert.Equal(new[] { lines[2] }, doc.Editor.SelectImplied().Value.GetObjectIds());
    }

    [Fact]
    public void TwoContourPiecesJoinAtTheirNearestEnds()
    {
        var doc = Drawing();
        var a = Append(doc.Database, Pline(false, (10, 0), (0, 0)));
        var b = Append(doc.Database, Pline(false, (10.5, 0), (20, 0)));
        Answer(doc, H(a), H(b));
        new MapEditCommands().JoinContours();
        var joined = Read<Polyline>(doc.Database, a);
        Assert.Equal(new[] { 0.0, 10, 10.5, 20 }, Enumerable.Range(0, joined.NumberOfVertices).Select(i => joined.GetPoint2dAt(i).X));
        Assert.True(b.IsErased);
    }

    [Fact]
    public void HeightShiftMovesPointsAndRewritesTheirLabels()
    {
        var doc = Drawing();
        var db = doc.Database;
        var p = Point(db, 10, 10, 100);
        var label = Text(db, 10.5, 10, "100.00");
        var alone = Text(db, 50, 50, "H=87,5");
        Answer(doc, "", "2.5");
        new PointEditCommands().ShiftHeights();
        Assert.Equal(102.5, Read<DBPoint>(db, p).Position.Z, 9);
        Assert.Equal(("102.50", "H=90,0"), (Read<DBText>(db, label).TextString, Read<DBText>(db, alone).TextString));
    }

    [Fact]
    public void PointsAreErasedInsideOrOutsideAClosedPolyline()
    {
        var doc = Drawing();
        var db = doc.Database;
        var area = Append(db, Pline(true, (0, 0), (20, 0), (20, 20), (0, 20)));
        var inside = Point(db, 5, 5, 101);
        var outside = Point(db, 30, 5, 102);
        Answer(doc, H(area), "", "Yes");
        new PointEditCommands().EraseInside();
        Assert.True(inside.IsErased);
        Assert.False(outside.IsErased);
        var inside2 = Point(db, 6, 6, 103);
        Answer(doc, H(area), "Yes");
        new PointEditCommands().EraseOutside();
        Assert.True(outside.IsErased);
        Assert.False(inside2.IsErased);
    }

    [Fact]
    public void ThinnedPointsHideOnLocLayersShowAgainAndComeBack()
    {
        var doc = Drawing();
        var db = doc.Database;
        var row = Enumerable.Range(0, 10).Select(i => Point(db, i, 0, 100 + i * 0.1)).ToList();
        Answer(doc, "", "5");
        new PointEditCommands().Thin();
        var hidden = row.Where(id => Read<DBPoint>(db, id).Layer == "0_LOC").ToList();
        Assert.InRange(hidden.Count, 6, 8);
        Assert.True(ThinService.HiddenLayers(db).Values.Single());

        new PointEditCommands().ToggleHidden();
        Assert.False(ThinService.HiddenLayers(db).Values.Single());

        Answer(doc, "");
        new PointEditCommands().RestoreHidden();
        Assert.All(row, id => Assert.Equal("0", Read<DBPoint>(db, id).Layer));
        Assert.Empty(ThinService.HiddenLayers(db));
    }

    [Fact]
    public void GridThinningKeepsOnePointACell()
    {
        var doc = Drawing();
        var db = doc.Database;
        foreach (var x in new[] { 1.0, 3, 5, 7, 12, 14, 16, 18 }) Point(db, x, 5, 100 + x);
        Answer(doc, "", "10");
        new PointEditCommands().ThinGrid();
        using var tr = db.TransactionManager.StartTransaction();
        var ms = (BlockTableRecord)tr.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(db), OpenMode.ForRead);
        Assert.Equal(2, ms.Cast<ObjectId>().Count(id => ((Entity)tr.GetObject(id, OpenMode.ForRead)).Layer == "0"));
    }

    [Fact]
    public void CosPointsAreHiddenByCode()
    {
        var doc = Drawing();
        var db = doc.Database;
        var ids = new List<ObjectId>();
        using (var tr = db.TransactionManager.StartTransaction())
        {
            var ms = (BlockTableRecord)tr.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(db), OpenMode.ForWrite);
            var def = CosPointBlock.Ensure(db, tr);
            foreach (var (x, code) in new[] { (0.0, "CAY"), (10.0, "NHA"), (20.0, "CAY") })
                ids.Add(CosPointBlock.Insert(db, tr, ms, def, db.Clayer, x, 0, 100, "1", code, 1).ObjectId);
            tr.Commit();
        }
        Answer(doc, "", "cay", "An");
        new PointEditCommands().HideByCode();
        Assert.Equal(new[] { "0_LOC", "0", "0_LOC" }, ids.Select(id => Read<BlockReference>(db, id).Layer));
    }

    [Fact]
    public void PointsAreExportedNorthFirstWithNamesForTheUnnamed()
    {
        var doc = Drawing();
        Point(doc.Database, 2000.5, 1000.25, 100.125);
        Point(doc.Database, 2010, 1010, 101);
        var file = Path.Combine(Profile.Folder, "diem.txt");
        var n = PointEditCommands.ExportPoints(doc.Database, null, new PointExportSettings { Order = ExportOrder.NorthEast, Decimals = 2 }, file);
        Assert.Equal(2, n);
        Assert.Equal(new[] { "D1,1010.00,2010.00,101.00,", "D2,1000.25,2000.50,100.13," }, File.ReadAllLines(file));
    }

    [Fact]
    public void OverlappingLabelsMoveAroundTheirPoints()
    {
        var doc = Drawing();
        var db = doc.Database;
        Point(db, 0, 0, 100);
        Point(db, 0.3, 0, 101);
        var first = Text(db, 0.2, 0.2, "100");
        var second = Text(db, 0.5, 0.2, "101");
        Answer(doc, "");
        new PointEditCommands().SpreadLabels();
        Assert.Equal(0.2, Read<DBText>(db, first).Position.X, 9);
        Assert.NotEqual(0.5, Read<DBText>(db, second).Position.X, 3);
    }
}
