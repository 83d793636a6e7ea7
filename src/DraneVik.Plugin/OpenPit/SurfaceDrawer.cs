/*
 * Draws a surface into model space on its own layers (PluginLayers.Surface): the coloured 3D mesh
 * (a polyface mesh, each face coloured by its elevation band), the contours (major and minor lines
 * at their elevation, smoothed as the surface asks, with level labels on the major ones) and
 * contours at chosen levels, optionally clipped to a region, and the mesh of chosen regions only
 * (the surface's triangles there, or a square grid), one mesh per elevation band. Each draw first
 * erases what the same layer held, so a redraw replaces the old picture.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Autodesk.AutoCAD.Colors;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using DraneVik.Plugin.Features.Layers.Logic;
using DraneVik.Plugin.Features.OpenPit.Logic;

namespace DraneVik.Plugin.Features.OpenPit;

public static class SurfaceDrawer
{
    public static string MeshLayer(SurfaceDefinition def) => PluginLayers.Surface(def.Name, PluginLayers.Mesh);
    public static string MajorLayer(SurfaceDefinition def) => PluginLayers.Surface(def.Name, PluginLayers.Major);
    public static string MinorLayer(SurfaceDefinition def) => PluginLayers.Surface(def.Name, PluginLayers.Minor);
    public static string LabelLayer(SurfaceDefinition def) => PluginLayers.Surface(def.Name, PluginLayers.Label);
    public static string LevelLayer(SurfaceDefinition def) => PluginLayers.Surface(def.Name, "DONG_MUC_THEO_COS");
    public static string RegionMeshLayer(SurfaceDefinition def) => PluginLayers.Surface(def.Name, PluginLayers.Mesh + "_VUNG");

    /// <summary>Bản đồ tỷ lệ: theo bề mặt, chưa đặt thì 1:1000.</summary>
    public static int ContourScale(Database db, SurfaceDefinition def) => def.MapScale > 0 ? def.MapScale : 1000;

    /// <summary>Layer có sẵn hoặc tạo mới (màu 7).</summary>
    public static ObjectId EnsureLayer(Database db, Transaction tr, string name, short color = 7)
    {
        var lt = (LayerTable)tr.GetObject(db.LayerTableId, OpenMode.ForRead);
        if (lt.Has(name)) return lt[name];
        if (!lt.IsWriteEnabled) lt.UpgradeOpen();
        var rec = new LayerTableRecord { Name = name, Color = Color.FromColorIndex(ColorMethod.ByAci, color) };
        var id = lt.Add(rec);
        tr.AddNewlyCreatedDBObject(rec, true);
        return id;
    }

    /// <summary>Xóa mọi đối tượng trong model space nằm trên layer; trả số đã xóa.</summary>
    public static int Clear(Database db, string layer)
    {
        int n = 0;
        using var tr = db.TransactionManager.StartTransaction();
        var ms = (BlockTableRecord)tr.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(db), OpenMode.ForRead);
        foreach (ObjectId id in ms)
        {
            if (tr.GetObject(id, OpenMode.ForRead, false, true) is not Entity e || !string.Equals(e.Layer, layer, StringComparison.OrdinalIgnoreCase)) continue;
            e.UpgradeOpen();
            e.Erase();
            n++;
        }
        tr.Commit();
        return n;
    }

    public static void ClearMesh(Database db, SurfaceDefinition def) => Clear(db, MeshLayer(def));

    /// <summary>Mặt 3D: một polyface mesh, mỗi mặt tô màu theo dải cao độ; trả số tam giác.</summary>
    public static int DrawMesh(Database db, SurfaceDefinition def, TinModel tin)
    {
        var layer = MeshLayer(def);
        Clear(db, layer);
        if (tin.TriangleCount == 0) return 0;
        using var tr = db.TransactionManager.StartTransaction();
        EnsureLayer(db, tr, layer, 8);
        var ms = (BlockTableRecord)tr.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(db), OpenMode.ForWrite);
        var mesh = new PolyFaceMesh { Layer = layer };
        ms.AppendEntity(mesh);
        tr.AddNewlyCreatedDBObject(mesh, true);
        for (int i = 0; i < tin.VertexCount; i++)
        {
            var p = tin.World(i);
            var v = new PolyFaceMeshVertex(new Point3d(p.X, p.Y, p.Z));
            mesh.AppendVertex(v);
            tr.AddNewlyCreatedDBObject(v, true);
        }
        int bands = Math.Max(1, def.ColorBands);
        for (int t = 0; t < tin.TriangleCount; t++)
        {
            var (a, b, c) = tin.Triangle(t);
            var face = new FaceRecord((short)(a + 1), (short)(b + 1), (short)(c + 1), 0);
            var (r, g, bl) = ColorRamp.At((ColorRamp.Band((tin.Z[a] + tin.Z[b] + tin.Z[c]) / 3, tin.MinZ, tin.MaxZ, bands) + 0.5) / bands);
            face.Color = Color.FromRgb(r, g, bl);
            mesh.AppendFaceRecord(face);
            tr.AddNewlyCreatedDBObject(face, true);
        }
        tr.Commit();
        return tin.TriangleCount;
    }

    /// <summary>Mặt 3D chỉ trong các vùng: tam giác của bề mặt (step ≤ 0) hoặc lưới ô vuông bước step; thay mặt vùng cũ.
    /// Trả số mặt đã vẽ; lỗi của lưới (bước, quá nhiều nút) thành UserException.</summary>
    public static int DrawRegionMesh(Database db, SurfaceDefinition def, TinModel tin, IReadOnlyList<IReadOnlyList<(double X, double Y)>> regions, double step)
    {
        var layer = RegionMeshLayer(def);
        Clear(db, layer);
        List<P3> nodes;
        List<int[]> faces;
        if (step > 0)
        {
            var (gridNodes, quads, error) = RegionMesh.Grid(RegionMesh.ZOf(tin), regions, step);
            if (error != null) throw new Core.UserException(error);
            (nodes, faces) = (gridNodes, quads.Select(q => new[] { q.A, q.B, q.C, q.D }).ToList());
        }
        else
        {
            nodes = Enumerable.Range(0, tin.VertexCount).Select(tin.World).ToList();
            faces = RegionMesh.Triangles(tin, regions).Select(t => tin.Triangle(t)).Select(t => new[] { t.A, t.B, t.C }).ToList();
        }
        if (faces.Count == 0) return 0;
        int bands = Math.Max(2, def.ColorBands);
        using var tr = db.TransactionManager.StartTransaction();
        EnsureLayer(db, tr, layer, 8);
        var ms = (BlockTableRecord)tr.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(db), OpenMode.ForWrite);
        var byBand = RegionMesh.ByBand(faces.Select(f => f.Average(i => nodes[i].Z)).ToList(), tin.MinZ, tin.MaxZ, bands);
        for (int band = 0; band < byBand.Length; band++)
        {
            if (byBand[band] is not { } list) continue;
            var (r, g, b) = ColorRamp.At((band + 0.5) / byBand.Length);
            // A polyface mesh numbers its vertices with 16-bit integers: a band that needs more takes several meshes.
            for (int start = 0; start < list.Count; start += 8000)
            {
                var mesh = new PolyFaceMesh { Layer = layer, Color = Color.FromRgb(r, g, b) };
                ms.AppendEntity(mesh);
                tr.AddNewlyCreatedDBObject(mesh, true);
                var index = new Dictionary<int, short>();
                foreach (var f in list.Skip(start).Take(8000).Select(i => faces[i]))
                {
                    var v = f.Select(i =>
                    {
                        if (index.TryGetValue(i, out var k)) return k;
                        var vertex = new PolyFaceMeshVertex(new Point3d(nodes[i].X, nodes[i].Y, nodes[i].Z));
                        mesh.AppendVertex(vertex);
                        tr.AddNewlyCreatedDBObject(vertex, true);
                        return index[i] = (short)(index.Count + 1);
                    }).ToArray();
                    var face = new FaceRecord(v[0], v[1], v[2], v.Length > 3 ? v[3] : (short)0);
                    mesh.AppendFaceRecord(face);
                    tr.AddNewlyCreatedDBObject(face, true);
                }
            }
        }
        tr.Commit();
        return faces.Count;
    }

    /// <summary>Đồng mức cái / con theo khoảng cao đều của bề mặt, nhãn cao độ trên đường cái; trả số nhãn.</summary>
    public static int DrawContours(Database db, SurfaceDefinition def, TinModel tin, IReadOnlyList<Breakline>? breaklines = null)
    {
        foreach (var l in new[] { MajorLayer(def), MinorLayer(def), LabelLayer(def) }) Clear(db, l);
        if (tin.TriangleCount == 0 || !(def.ContourInterval > 0)) return 0;
        var lines = ContourBuilder.Build(tin, def.ContourInterval, Math.Max(1, def.MajorEvery));
        return Draw(db, def, lines, MajorLayer(def), MinorLayer(def), true);
    }

    /// <summary>Đồng mức tại các cao độ chọn (có thể cắt theo vùng), trên layer riêng của bề mặt.</summary>
    public static LevelContourResult DrawLevelContours(Database db, SurfaceDefinition def, TinModel tin,
        IReadOnlyList<double> levels, IReadOnlyList<(double X, double Y)>? region, IReadOnlyList<Breakline> breaklines)
    {
        var layer = LevelLayer(def);
        int removed = Clear(db, layer);
        var outside = levels.Where(z => z < tin.MinZ || z > tin.MaxZ).ToList();
        var lines = ContourBuilder.BuildAt(tin, levels.Except(outside).ToList());
        if (region != null) lines = LevelContourClip.Clip(lines, region.Select(p => (p.X, p.Y)).ToList());
        var drawn = lines.Select(l => l.Level).Distinct().OrderBy(z => z).ToList();
        var empty = levels.Except(outside).Where(z => !drawn.Contains(z)).ToList();
        int labels = Draw(db, def, lines, layer, layer, false);
        return new LevelContourResult(lines.Count, labels, removed, drawn, empty, outside);
    }

    private static int Draw(Database db, SurfaceDefinition def, List<ContourLine> lines, string majorLayer, string minorLayer, bool labelMajorOnly)
    {
        int labels = 0;
        double textHeight = def.TextHeight > 0 ? def.TextHeight : 1.5;
        using var tr = db.TransactionManager.StartTransaction();
        EnsureLayer(db, tr, majorLayer, 30);
        EnsureLayer(db, tr, minorLayer, 8);
        var labelLayer = LabelLayer(def);
        EnsureLayer(db, tr, labelLayer, 7);
        var ms = (BlockTableRecord)tr.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(db), OpenMode.ForWrite);
        foreach (var line in lines)
        {
            var pts = Smooth(line.Points, line.Closed, def.SmoothingIterations);
            if (pts.Count < 2) continue;
            var pl = new Polyline { Elevation = line.Level, Closed = line.Closed, Layer = line.Major ? majorLayer : minorLayer };
            for (int i = 0; i < pts.Count; i++) pl.AddVertexAt(i, new Point2d(pts[i].X, pts[i].Y), 0, 0, 0);
            ms.AppendEntity(pl);
            tr.AddNewlyCreatedDBObject(pl, true);
            if (labelMajorOnly && !line.Major) continue;
            // Nhãn ở giữa đường, xoay theo hướng đường.
            var mid = pts.Count / 2;
            var (a, b) = (pts[Math.Max(0, mid - 1)], pts[Math.Min(pts.Count - 1, mid)]);
            var angle = Math.Atan2(b.Y - a.Y, b.X - a.X);
            if (angle > Math.PI / 2 || angle < -Math.PI / 2) angle += Math.PI;
            var text = new DBText
            {
                TextString = line.Level.ToString("0.##", CultureInfo.InvariantCulture),
                Height = textHeight,
                Rotation = angle,
                HorizontalMode = TextHorizontalMode.TextCenter,
                VerticalMode = TextVerticalMode.TextVerticalMid,
                Layer = labelLayer,
            };
            var at = new Point3d((a.X + b.X) / 2, (a.Y + b.Y) / 2, line.Level);
            text.Position = at;
            text.AlignmentPoint = at;
            ms.AppendEntity(text);
            tr.AddNewlyCreatedDBObject(text, true);
            text.AdjustAlignment(db);
            labels++;
        }
        tr.Commit();
        return labels;
    }

    /// <summary>Làm trơn kiểu Chaikin (cắt góc), số lượt theo thiết lập bề mặt; đầu mút đường hở giữ nguyên.</summary>
    private static List<(double X, double Y)> Smooth(List<(double X, double Y)> pts, bool closed, int iterations)
    {
        var cur = pts;
        for (int it = 0; it < iterations && cur.Count > 2; it++)
        {
            var next = new List<(double X, double Y)>();
            int n = cur.Count;
            int segs = closed ? n : n - 1;
            if (!closed) next.Add(cur[0]);
            for (int i = 0; i < segs; i++)
            {
                var p = cur[i]; var q = cur[(i + 1) % n];
                next.Add((0.75 * p.X + 0.25 * q.X, 0.75 * p.Y + 0.25 * q.Y));
                next.Add((0.25 * p.X + 0.75 * q.X, 0.25 * p.Y + 0.75 * q.Y));
            }
            if (!closed) next.Add(cur[n - 1]);
            cur = next;
        }
        return cur;
    }
}
