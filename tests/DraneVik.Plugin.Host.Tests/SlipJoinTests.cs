using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using DraneVik.Plugin.Features.Layers;
using DraneVik.Plugin.Features.OpenPit;
using DraneVik.Plugin.Features.OpenPit.Logic;
using DraneVik.Plugin.Features.Printing;
using DraneVik.Plugin.Features.Survey;
using Xunit;
using CoreApp = Autodesk.AutoCAD.ApplicationServices.Core.Application;

namespace DraneVik.Plugin.Host.Tests;

/// <summary>Commands whose first-commit slips were mended: each runs its job on the stand-in drawing.</summary>
public class SlipJoinTests
{
    public SlipJoinTests() => Profile.Use();

    /// <summary>A new drawing made current, with the answers its command will be given.</summary>
    internal static Document Drawing(params string[] answers)
    {
        var doc = CoreApp.DocumentManager.Add("");
        doc.Editor.Answers.Clear();
        foreach (var a in answers) doc.Editor.Answers.Enqueue(a);
        return doc;
    }

    internal static ObjectId Append(Database db, Entity e)
    {
        using var tr = db.TransactionManager.StartTransaction();
        var id = ((BlockTableRecord)tr.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(db), OpenMode.ForWrite)).AppendEntity(e);
        tr.AddNewlyCreatedDBObject(e, true);
        tr.Commit();
        return id;
    }

    internal static Polyline Pline(bool closed, params (double X, double Y)[] pts)
    {
        var pl = new Polyline { Closed = closed };
        for (int i = 0; i < pts.Length; i++) pl.AddVertexAt(i, new Point2d(pts[i].X, pts[i].Y), 0, 0, 0);
        return pl;
    }

    [Fact]
    public void NumberFontSwitchesToTheChosenKeyword()
    {
        Drawing("Romans", "0.8");
        new LayerCommands().NumberFontCmd();
        var saved = NumberFont.Load();
        Assert.Equal(("romans.shx", 0.8), (saved.Font, saved.Width));
    }

    [Fact]
    public void SlopeClassesRunOnTheDefaultClasses()
    {
        // A plane rising 10 m in 100 m (10 %): every triangle falls in the 5 – 15 % class.
        var data = new SurfaceData();
        foreach (var (x, y) in new[] { (0.0, 0.0), (100.0, 0.0), (100.0, 100.0), (0.0, 100.0), (50.0, 50.0) })
            data.Points.Add(new P3(x, y, 100 + x / 10));
        var settings = new SlopeClassSettings();
        Assert.Null(settings.Validate());
        var r = TinRegions.SlopeClasses(TinBuilder.Build(data).Tin, settings);
        Assert.Equal(new[] { 0.0, 10000.0, 0.0, 0.0 }, r.ClassArea.Select(a => Math.Round(a, 3)));
    }

    [Fact]
    public void RotatedSheetFramesAreClosedAndFoundForPrinting()
    {
        // 1:1000 A3 sheets are 400 × 277 m on the ground: a 700 × 200 m area takes two.
        var doc = Drawing();
        var area = Append(doc.Database, Pline(true, (0, 0), (700, 0), (700, 200), (0, 200)));
        foreach (var a in new[] { "1000", "A3", "", "#" + area.Handle, "0", "No" }) doc.Editor.Answers.Enqueue(a);
        new MapLayoutCommands().RotatedFrames();

        var frames = DrawHelper.Collect(doc.Database, t => t == "TD_KHUNGXIEN");
        using (var tr = doc.Database.TransactionManager.StartTransaction())
            Assert.Equal(2, frames.Select(id => tr.GetObject(id, OpenMode.ForRead)).OfType<Polyline>().Count(p => p.Closed));
        Assert.Equal(2, FrameScanner.DetectFromSelection(doc.Database, frames, "Model").Count);
    }
}
