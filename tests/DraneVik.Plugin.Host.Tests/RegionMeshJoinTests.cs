using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using DraneVik.Plugin.Features.OpenPit;
using DraneVik.Plugin.Features.OpenPit.Logic;
using Xunit;
using static DraneVik.Plugin.Host.Tests.SlipJoinTests;

namespace DraneVik.Plugin.Host.Tests;

/// <summary>ZALDELIA_LT_MAT3DVUNG: the 3D mesh of a surface drawn only inside a closed polyline or a window.</summary>
public class RegionMeshJoinTests
{
    public RegionMeshJoinTests() => Profile.Use();

    [Fact]
    public void MeshIsDrawnOnlyInTheRegionAsTrianglesOrAGridAndReplacesTheOldOne()
    {
        var doc = Drawing();
        var db = doc.Database;
        for (int x = 0; x <= 100; x += 10)
            for (int y = 0; y <= 100; y += 10)
                Append(db, new DBPoint(new Point3d(x, y, 100 + x * 0.1 + y * 0.05)));
        SurfaceStore.Save(db, new SurfaceDefinition { Name = "Địa hình", PointLayers = { "0" } });
        var region = Append(db, Pline(true, (20, 20), (60, 20), (60, 60), (20, 60)));
        var layer = SurfaceDrawer.RegionMeshLayer(SurfaceStore.List(db)[0]);

        List<PolyFaceMesh> Meshes()
        {
            using var tr = db.TransactionManager.StartTransaction();
            var ms = (BlockTableRecord)tr.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(db), OpenMode.ForRead);
            return ms.Cast<ObjectId>().Select(id => tr.GetObject(id, OpenMode.ForRead)).OfType<PolyFaceMesh>().Where(m => m.Layer == layer).ToList();
        }

        OpenPitController.Instance.RegionStep = 0;
        foreach (var a in new[] { "#" + region.Handle }) doc.Editor.Answers.Enqueue(a);
        new OpenPitCommands().RegionMesh();
        Assert.Equal(32, Meshes().Sum(m => m.NumFaces)); // 4 × 4 cells of 2 triangles
        Assert.All(Meshes(), m => Assert.InRange(m.GeometricExtents.MinPoint.X, 20 - 1e-9, 60));

        foreach (var a in new[] { "Kieu", "Luoi", "5", "Cuaso", "20,20", "40,30" }) doc.Editor.Answers.Enqueue(a);
        new OpenPitCommands().RegionMesh();
        Assert.Equal(8, Meshes().Sum(m => m.NumFaces)); // 4 × 2 squares of 5 m
    }
}

/// <summary>-ZALDELIA_LT_HAO: the planned trench asked on the command line.</summary>
public class TrenchLineJoinTests
{
    public TrenchLineJoinTests() => Profile.Use();

    [Fact]
    public void TrenchIsDesignedFromTheCommandLine()
    {
        var doc = Drawing();
        var db = doc.Database;
        for (int x = -20; x <= 120; x += 20)
            for (int y = 0; y <= 120; y += 20)
                Append(db, new DBPoint(new Point3d(x, y, 100)));
        SurfaceStore.Save(db, new SurfaceDefinition { Name = "Địa hình", PointLayers = { "0" } });
        var toe = Append(db, Pline(false, (0, 50), (100, 50)));
        foreach (var a in new[] { "#" + toe.Handle, "50,70", "Haidau", "95", "95", "8", "60", "y26" }) doc.Editor.Answers.Enqueue(a);

        new TrenchCommands().TrenchLine();

        using var tr = db.TransactionManager.StartTransaction();
        var ms = (BlockTableRecord)tr.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(db), OpenMode.ForRead);
        var toes = ms.Cast<ObjectId>().Select(id => tr.GetObject(id, OpenMode.ForRead)).OfType<Polyline3d>().Where(p => p.Layer == TrenchCommands.ToeLayer("y26")).ToList();
        Assert.Equal(2, toes.Count);
        Assert.All(toes, p => Assert.Equal(95, p.StartPoint.Z, 6));
        Assert.Contains(SurfaceStore.List(db), d => d.Name == TrenchOptions.SurfaceName("y26"));
    }
}
