/*
 * The drawing side of the 3D scene export. Scan tallies what each model-space layer holds, Roles
 * gives every layer its scene role (the role saved for it in the drawing, else the role its
 * ZALDELIA3D_ name states, else the guess from its name and tallies), Extract reads the drawing
 * into a SceneInput (lines, blocks, texts and elevation points with their layer's role), Prepare
 * adds the terrain of the chosen surface and the export region, and Export builds the scene and
 * writes the .zaldelia3d package. Preview draws the areas the export recognises on a
 * non-plotting layer instead.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.Colors;
using Autodesk.AutoCAD.DatabaseServices;
using DraneVik.Plugin.Core;
using DraneVik.Plugin.Features.OpenPit;
using DraneVik.Plugin.Features.OpenPit.Logic;
using DraneVik.Plugin.Features.Text.Logic;

namespace DraneVik.Plugin.Features.Scene3D.Logic;

public static class Scene3DService
{
    /// <summary>Layer of the preview: the areas recognised, not plotted, erased by the next preview or export.</summary>
    public const string PreviewLayer = "ZALDELIA-XUAT3D-XEMTRUOC";
    /// <summary>Lines shorter than this are marks (crosses, dashes) rather than edges.</summary>
    private const double ShortLine = 1.0;

    private static IEnumerable<Entity> Model(Database db, Transaction tr) =>
        ((BlockTableRecord)tr.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(db), OpenMode.ForRead))
            .Cast<ObjectId>().Select(id => tr.GetObject(id, OpenMode.ForRead)).OfType<Entity>();

    private static bool IsElevationBlock(BlockReference br, Transaction tr) => CosPointBlock.IsCos(br, tr) || BlockCos.TryPair(br, tr, out _);

    /// <summary>What each layer of model space holds (#1243 thẻ Layer).</summary>
    public static Dictionary<string, LayerScan> Scan(Database db)
    {
        var scan = new Dictionary<string, LayerScan>(StringComparer.OrdinalIgnoreCase);
        using var tr = db.TransactionManager.StartTransaction();
        foreach (var e in Model(db, tr))
        {
            if (!scan.TryGetValue(e.Layer, out var s)) scan[e.Layer] = s = new LayerScan { Layer = e.Layer };
            switch (e)
            {
                case DBPoint: s.Points++; break;
                case Polyline3d: s.Lines3d++; break;
                case Curve c when c is Polyline or Polyline2d or Line or Arc or Circle:
                    if (c.Closed || c is Circle) s.ClosedLines++; else s.OpenLines++;
                    if (Length(c) < ShortLine) s.ShortLines++;
                    break;
                case BlockReference br:
                    s.Blocks++;
                    if (IsElevationBlock(br, tr)) s.ElevationBlocks++;
                    var name = FrameScannerName(br, tr);
                    s.BlockNames[name] = s.BlockNames.TryGetValue(name, out var n) ? n + 1 : 1;
                    break;
                case DBText or MText:
                    s.Texts++;
                    if (ElevationText.TryParse(PlainText(e), out _)) s.ElevationTexts++;
                    break;
                case Hatch: s.Hatches++; break;
            }
        }
        tr.Commit();
        return scan;
    }

    private static double Length(Curve c)
    {
        try { return c.GetDistanceAtParameter(c.EndParam) - c.GetDistanceAtParameter(c.StartParam); }
        catch (Autodesk.AutoCAD.Runtime.Exception) { return double.MaxValue; }
    }

    private static string FrameScannerName(BlockReference br, Transaction tr) => Printing.FrameScanner.EffectiveName(br, tr);

    private static string PlainText(Entity e) => e is DBText t ? t.TextString : e is MText m ? m.Text : "";

    /// <summary>The role of every layer with objects: saved in the drawing, else named by a ZALDELIA3D_ layer, else guessed.</summary>
    public static Dictionary<string, SceneRole> Roles(Scene3DState s, IReadOnlyDictionary<string, LayerScan> scan) =>
        scan.ToDictionary(kv => kv.Key, kv => Role(s, kv.Key, kv.Value.Counts()), StringComparer.OrdinalIgnoreCase);

    public static SceneRole Role(Scene3DState s, string layer, LayerCounts counts) =>
        s.LayerRoles.TryGetValue(layer, out var key) && SceneRoles.TryParse(key, out var saved) ? saved
            : SceneLayers.RoleOf(layer) ?? LayerRoleGuess.Guess(layer, counts);

    /// <summary>The objects of model space, each with its layer's role (Ignore left out, or sent as reference lines when asked).</summary>
    public static SceneInput Extract(Database db, IReadOnlyDictionary<string, SceneRole> roles, Scene3DOptions o)
    {
        var input = new SceneInput();
        using var tr = db.TransactionManager.StartTransaction();
        foreach (var e in Model(db, tr))
        {
            var role = roles.TryGetValue(e.Layer, out var r) ? r : SceneRole.Ignore;
            if (role == SceneRole.Ignore)
            {
                if (!o.ExportReferenceLines || LayerRoleGuess.IsJunk(e.Layer) || e is not Curve) continue;
                role = SceneRole.Reference;
            }
            string handle = e.Handle.ToString();
            switch (e)
            {
                case Curve c when Vertices(c, tr) is { Count: >= 2 } pts:
                    input.Lines.Add(new RawLine(e.Layer, role, pts, c.Closed, pts.Any(p => Math.Abs(p.Z) > 1e-9), handle));
                    break;
                case Hatch h:
                    for (int i = 0; i < h.NumberOfLoops; i++)
                        if (h.GetLoopAt(i) is { IsPolyline: true } loop)
                            input.Lines.Add(new RawLine(e.Layer, role, loop.Polyline.Cast<BulgeVertex>().Select(v => new P3(v.Vertex.X, v.Vertex.Y, h.Elevation)).ToList(), true, false, handle));
                    break;
                case BlockReference br when IsElevationBlock(br, tr):
                    if (role == SceneRole.TerrainPoint)
                        input.Points.Add(new P3(br.Position.X, br.Position.Y, CosPointBlock.IsCos(br, tr) || !BlockCos.TryPair(br, tr, out var v) ? br.Position.Z : v.Z));
                    break;
                case BlockReference br:
                    var size = br.Bounds is Extents3d b ? Math.Max(b.MaxPoint.X - b.MinPoint.X, b.MaxPoint.Y - b.MinPoint.Y) : 0;
                    input.Instances.Add(new RawInstance(e.Layer, role, FrameScannerName(br, tr), br.Position.X, br.Position.Y, br.Position.Z,
                        br.Rotation, br.ScaleFactors.X, size, handle));
                    break;
                case DBPoint p when role == SceneRole.TerrainPoint && Math.Abs(p.Position.Z) > 1e-9:
                    input.Points.Add(new P3(p.Position.X, p.Position.Y, p.Position.Z));
                    break;
                case DBText or MText:
                    var text = PlainText(e);
                    if (VnText.LooksTcvn3(text)) text = VnText.Tcvn3ToUnicode(text, false);
                    var (x, y, height, rotation) = e is DBText t ? (t.Position.X, t.Position.Y, t.Height, t.Rotation)
                        : (((MText)e).Location.X, ((MText)e).Location.Y, ((MText)e).TextHeight, ((MText)e).Rotation);
                    if (role == SceneRole.TerrainPoint && ElevationText.TryParse(text, out var z)) input.Points.Add(new P3(x, y, z));
                    input.Texts.Add(new RawText(e.Layer, role, text, x, y, height, rotation, handle));
                    break;
            }
        }
        tr.Commit();
        return input;
    }

    /// <summary>Vertices with their heights: a plan polyline at its elevation, a 3D polyline or line at its own.</summary>
    private static List<P3>? Vertices(Curve c, Transaction tr)
    {
        if (c is Polyline3d p3)
            return p3.Cast<ObjectId>().Select(v => (PolylineVertex3d)tr.GetObject(v, OpenMode.ForRead))
                .Where(v => v.VertexType != Vertex3dType.ControlVertex).Select(v => new P3(v.Position.X, v.Position.Y, v.Position.Z)).ToList();
        if (c is Line l) return [new P3(l.StartPoint.X, l.StartPoint.Y, l.StartPoint.Z), new P3(l.EndPoint.X, l.EndPoint.Y, l.EndPoint.Z)];
        var z = DrawHelper.ElevationWcs(c) ?? 0;
        return DrawHelper.Xy(c, tr)?.Select(p => new P3(p.X, p.Y, z)).ToList();
    }

    /// <summary>The surface the export uses: the saved one, else the first; with none, a quick one from the layers of elevation points (saved in the drawing).</summary>
    public static SurfaceDefinition Surface(Document doc, Scene3DState s)
    {
        var defs = SurfaceStore.List(doc.Database);
        var def = defs.FirstOrDefault(d => d.Name == s.Surface) ?? defs.FirstOrDefault();
        if (def != null) return def;
        var layers = PointCollector.Suggest(PointCollector.Summarize(doc.Database)).Item1;
        if (layers.Count == 0) throw new UserException("Bản vẽ chưa có bề mặt và không có layer điểm cos — tạo bề mặt trước (ZALDELIA_LT_TAO).");
        def = new SurfaceDefinition { Name = "Địa hình 3D", PointLayers = layers };
        using (doc.LockDocument()) SurfaceStore.Save(doc.Database, def);
        return def;
    }

    /// <summary>The drawing, the terrain of the surface and the region (closed polyline, window, else the default region).</summary>
    public static SceneInput Prepare(Document doc, Scene3DState s, out string regionText)
    {
        var db = doc.Database;
        var def = Surface(doc, s);
        var input = Extract(db, Roles(s, Scan(db)), s.Options);
        input.Terrain = SurfaceService.GetOrBuild(doc, def).Tin;
        input.SurfaceName = def.Name;
        input.SourceName = Path.GetFileName(db.Filename ?? "");
        IReadOnlyList<(double X, double Y)>? region = null;
        regionText = "";
        if (s.RegionHandle.Length > 0 && DrawHelper.XyByHandle(db, s.RegionHandle) is { Count: >= 3 } ring)
            (region, regionText) = (ring, $"polyline kín {s.RegionHandle}");
        else if (s.Window.Length == 4)
            (region, regionText) = (RegionMesh.Rectangle((s.Window[0], s.Window[1]), (s.Window[2], s.Window[3])), "cửa sổ đã chọn");
        input.Region = region ?? SceneRegion.Default(db, def.Name, out regionText) ?? throw new UserException(regionText);
        return input;
    }

    /// <summary>Builds the scene and writes &lt;Folder&gt;/&lt;Name&gt;.zaldelia3d; returns the files, the scene and a one-line report.</summary>
    public static (Scene3DFiles Files, SceneDoc Scene, string Report) Export(Document doc, Scene3DState s)
    {
        ClearPreview(doc);
        var input = Prepare(doc, s, out var regionText);
        var warnings = new List<string>();
        SceneDoc scene;
        try { scene = SceneBuilder.Build(input, s.Options, "ZALDELIA CAD " + PluginCommands.Version, warnings); }
        catch (InvalidOperationException ex) { throw new UserException(ex.Message); }
        var files = Scene3DExporter.Write(scene, Scene3DExporter.FolderFor(Folder(doc, s), Name(doc, s)));
        int Stat(string key) => scene.Stats.TryGetValue(key, out var n) ? n : 0;
        var report = $"Đã xuất {files.Folder} (vùng: {regionText}; bề mặt \"{input.SurfaceName}\"): {Stat("terrain_triangles")} tam giác địa hình, "
            + $"{Stat("buildings")} nhà, {Stat("trees")} cây, {scene.Labels.Count} nhãn; bỏ {Stat(RegionClip.StatDuplicates)} trùng, "
            + $"{Stat(RegionClip.StatOutside)} ngoài vùng, {Stat(RegionClip.StatInvalid)} lỗi.";
        return (files, scene, report);
    }

    /// <summary>Saved folder, else the drawing's, else the user's documents.</summary>
    public static string Folder(Document doc, Scene3DState s) =>
        s.Folder.Length > 0 ? s.Folder
            : doc.Database.Filename is { Length: > 0 } file && Path.GetDirectoryName(file) is { Length: > 0 } dir && Directory.Exists(dir) ? dir
            : Environment.GetFolderPath(Environment.SpecialFolder.Personal);

    public static string Name(Document doc, Scene3DState s) =>
        s.Name.Length > 0 ? s.Name : Path.GetFileNameWithoutExtension(doc.Name);

    /// <summary>Draws the recognised areas (buildings blue, heavy when closed by the export; roads yellow; water cyan; ditches grey) and the region red.</summary>
    public static string Preview(Document doc, Scene3DState s)
    {
        ClearPreview(doc);
        var input = Prepare(doc, s, out var regionText);
        var warnings = new List<string>();
        var areas = SceneBuilder.Preview(input, s.Options, warnings, new Dictionary<string, int>());
        var db = doc.Database;
        using (doc.LockDocument())
        using (var d = new DrawHelper(db, PreviewLayer))
        {
            d.Layer(PreviewLayer, 1, LineWeight.ByLineWeightDefault);
            foreach (var (rings, color) in new[] { (areas.Buildings, (short)5), (areas.Roads, (short)2), (areas.Lakes, (short)4), (areas.Streams, (short)4), (areas.Ditches, (short)8) })
                foreach (var a in rings) d.Poly(a.Ring, PreviewLayer, true, color, a.Source == "khep" ? 0.5 : 0);
            d.Poly(input.Region, PreviewLayer, true, 1);
            d.Commit();
            using var tr = db.TransactionManager.StartTransaction();
            var layer = (LayerTableRecord)tr.GetObject(((LayerTable)tr.GetObject(db.LayerTableId, OpenMode.ForRead))[PreviewLayer], OpenMode.ForWrite);
            layer.IsPlottable = false;
            tr.Commit();
        }
        return $"Xem trước (layer {PreviewLayer}, vùng: {regionText}): {areas.Buildings.Count} nhà, {areas.Roads.Count} vùng đường, "
            + $"{areas.Lakes.Count + areas.Streams.Count} vùng nước, {areas.Ditches.Count} rãnh." + (warnings.Count > 0 ? " " + string.Join(" ", warnings.Take(3)) : "");
    }

    public static int ClearPreview(Document doc)
    {
        using (doc.LockDocument()) return DrawHelper.Clear(doc.Database, PreviewLayer);
    }
}
