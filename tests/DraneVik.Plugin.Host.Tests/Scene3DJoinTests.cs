using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using DraneVik.Plugin.Features.OpenPit;
using DraneVik.Plugin.Features.OpenPit.Logic;
using DraneVik.Plugin.Features.Scene3D;
using DraneVik.Plugin.Features.Scene3D.Logic;
using Xunit;
using static DraneVik.Plugin.Host.Tests.SlipJoinTests;

namespace DraneVik.Plugin.Host.Tests;

/// <summary>The 3D scene export from the command line and the layers drawn for it.</summary>
public class Scene3DJoinTests
{
    public Scene3DJoinTests() => Profile.Use();

    [Fact]
    public void SceneIsExportedFromTheCommandLineWithTheBuildingsOfItsLayers()
    {
        var doc = Drawing();
        var db = doc.Database;
        for (int x = 0; x <= 200; x += 20)
            for (int y = 0; y <= 200; y += 20)
                Append(db, new DBPoint(new Point3d(x, y, 100 + x * 0.02)));
        SurfaceStore.Save(db, new SurfaceDefinition { Name = "Địa hình", PointLayers = { "0" } });
        Scene3DCommands.UseLayer(doc, SceneLayers.Kinds.Single(k => k.Keyword == "Nha"), new[] { Append(db, Pline(true, (50, 50), (70, 50), (70, 65), (50, 65))) });
        Scene3DCommands.UseLayer(doc, SceneLayers.Kinds.Single(k => k.Keyword == "Diadanh"), new[] { Append(db, new DBText { Position = new Point3d(55, 55, 0), Height = 2, TextString = "Nhà ăn" }) });
        var folder = Path.Combine(Profile.Folder, "phoi-canh");
        foreach (var a in new[] { "", "", "", folder, "Mỏ" }) doc.Editor.Answers.Enqueue(a);

        new Scene3DCommands().ExportLine();

        var json = SceneJsonWriter.Read(Path.Combine(folder, "Mỏ" + Scene3DExporter.FolderExtension, Scene3DExporter.JsonName));
        Assert.Equal(1, json.Stats["buildings"]);
        Assert.True(json.Stats["terrain_triangles"] > 0);
        Assert.True(new FileInfo(Path.Combine(folder, "Mỏ" + Scene3DExporter.FolderExtension, Scene3DExporter.GlbName)).Length > 0);
        Assert.Equal(folder, Scene3DState.Load(db).Folder);
    }

    [Fact]
    public void LayerForThe3DSceneBecomesCurrentAndTakesThePickedObjects()
    {
        var doc = Drawing("Vung", "Than");
        var line = Append(doc.Database, new Line(new Point3d(0, 0, 0), new Point3d(10, 0, 0)));
        doc.Editor.SetImpliedSelection(new[] { line });
        new Scene3DCommands().Layer3D();
        using var tr = doc.Database.TransactionManager.StartTransaction();
        Assert.Equal("ZALDELIA3D_VUNG_than", ((LayerTableRecord)tr.GetObject(doc.Database.Clayer, OpenMode.ForRead)).Name);
        Assert.Equal("ZALDELIA3D_VUNG_than", ((Entity)tr.GetObject(line, OpenMode.ForRead)).Layer);
        Assert.Equal(SceneRole.TerrainOverlay, SceneLayers.RoleOf("ZALDELIA3D_VUNG_than"));
    }
}
