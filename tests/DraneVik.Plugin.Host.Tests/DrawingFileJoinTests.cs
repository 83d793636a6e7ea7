using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using DraneVik.Plugin.Features.OpenPit;
using DraneVik.Plugin.Features.OpenPit.Logic;
using Xunit;
using CoreApp = Autodesk.AutoCAD.ApplicationServices.Core.Application;

namespace DraneVik.Plugin.Host.Tests;

/// <summary>A drawing saved after one command carries the add-in's projects into the next session.</summary>
public class DrawingFileJoinTests
{
    public DrawingFileJoinTests() => Profile.Use();

    [Fact]
    public void ASavedDrawingKeepsItsSurfaceTheEntitiesItNamesAndTheirData()
    {
        var doc = SlipJoinTests.Drawing();
        var db = doc.Database;
        var boundary = SlipJoinTests.Append(db, SlipJoinTests.Pline(true, (0, 0), (100, 0), (100, 100), (0, 100)));
        foreach (var (x, y, z) in new[] { (10.0, 10.0, 101.0), (90.0, 10.0, 102.0), (90.0, 90.0, 103.0), (10.0, 90.0, 104.0), (50.0, 50.0, 105.0) })
            SlipJoinTests.Append(db, new DBPoint(new Point3d(x, y, z)));
        SurfaceStore.Save(db, new SurfaceDefinition { Name = "Mặt đất", PointLayers = { "0" }, BoundaryHandle = boundary.Handle.ToString() });
        string cos;
        using (var tr = db.TransactionManager.StartTransaction())
        {
            var ms = (BlockTableRecord)tr.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(db), OpenMode.ForWrite);
            var br = CosPointBlock.Insert(db, tr, ms, CosPointBlock.Ensure(db, tr), db.Clayer, 60, 40, 100.5, "1", "", 1, 2, true, false);
            CosPointBlock.SetState(br, 60, 40, CosStatus.Conflict);
            cos = br.Handle.ToString();
            tr.Commit();
        }
        var file = Path.Combine(Profile.Folder, "mat-dat.dwg");
        db.SaveAs(file, DwgVersion.Current);

        var back = CoreApp.DocumentManager.Open(file);
        var def = Assert.Single(SurfaceStore.List(back.Database));
        Assert.Equal(DrawHelper.XyByHandle(db, def.BoundaryHandle), DrawHelper.XyByHandle(back.Database, def.BoundaryHandle));
        Assert.Equal(6, SurfaceService.GetOrBuild(back, def).Data.Points.Count);
        using (var tr = back.Database.TransactionManager.StartTransaction())
        {
            back.Database.TryGetObjectId(new Handle(Convert.ToInt64(cos, 16)), out var id);
            Assert.Equal((60.0, 40.0, CosStatus.Conflict), CosPointBlock.GetState((BlockReference)tr.GetObject(id, OpenMode.ForRead)));
        }
    }

    [Fact]
    public void TagsWithSpacesComeBackWholeFromTheSavedDrawing()
    {
        var db = new Database(true, true);
        var tag = SurfaceStyleCommands.SlopeTag("Địa hình 3D");
        using (var d = new DrawHelper(db, tag)) { d.Add(new Line(Point3d.Origin, new Point3d(1, 1, 0)), "0"); d.Commit(); }
        var file = Path.Combine(Profile.Folder, "dia-hinh.dwg");
        db.SaveAs(file, DwgVersion.Current);
        Assert.Single(DrawHelper.Collect(CoreApp.DocumentManager.Open(file).Database, t => t == tag));
    }
}
