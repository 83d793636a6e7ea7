/*
 * Draws the lesson's road centreline and trench top line as 3D polylines with elevation labels,
 * and supplies the lookups that the step checks, helpers and measurements all share. ScanModel
 * walks model space once to find the first 3D polyline on each lesson layer and the plan period
 * held in a tag that ends with that trench's handle. The other helpers turn that scan, plus the
 * stored surface definitions, into the terrain surface, the trench composite surface, the road
 * design on the axis and its 3D road surface. Each lookup returns null (or an empty handle) when
 * its input is missing, so callers chain them and treat null as "step not done yet".
 */
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using DraneVik.Plugin.Core;
using DraneVik.Plugin.Features.Learning.Logic;
using DraneVik.Plugin.Features.OpenPit;
using DraneVik.Plugin.Features.OpenPit.Logic;
using MRC = DraneVik.Plugin.Features.MineRoad.RoadCommands;

namespace DraneVik.Plugin.Features.Learning.Lessons;

/// <summary>Bài TK5 — HÀO THOÁT NƯỚC VÀ ĐƯỜNG VẬN CHUYỂN: hào dưới chân dương + đường phủ trùm 3DPOLY có cos; một bộ mặt hào + đường, một lần tính khối lượng.</summary>
public sealed partial class TrenchRoadLesson : ILessonRuntime, ILessonDemo, ILessonVerify
{
    public LessonDef Lesson => TrenchRoadLessonDef.Lesson;

    /// <summary>
    /// Adds all lesson geometry in one transaction. The local Add and Text helpers share the open
    /// model space and transaction, so everything is committed together at the end. Nothing is
    /// written if an exception occurs before Commit. The data parameter is not read.
    /// </summary>
    public void DrawExtras(Database db, DemoData data)
    {
        using var tr = db.TransactionManager.StartTransaction();
        var ms = (BlockTableRecord)tr.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(db), OpenMode.ForWrite);
        var lt = DemoDrawingBuilder.EnsureLayer(db, tr, "DEMO-TK5-TIM", 1); // đỏ
        var lh = DemoDrawingBuilder.EnsureLayer(db, tr, "DEMO-TK5-HAO", 30); // cam
        var style = DrawHelper.EnsureTextStyle(db, tr);
        // Database defaults are applied before the layer is set, so the chosen layer is not
        // replaced by the current one. The entity is then appended and registered with the
        // transaction.
        void Add(Entity e, ObjectId layer)
        {
            e.SetDatabaseDefaults(db);
            e.LayerId = layer;
            ms.AppendEntity(e);
            tr.AddNewlyCreatedDBObject(e, true);
        }

        void Text(string s, double x, double y, ObjectId layer) =>
            Add(new DBText { Position = new Point3d(x, y, 0), Height = TextH, TextString = s, TextStyleId = style }, layer);

        // Tim đường: 3DPOLY có cos, vẽ đỉnh + cao độ cos.
        Add(new Polyline3d(Poly3dType.SimplePoly, Pts(TrenchRoadLessonDef.Road), false), lt);
        // The caption sits 4 left and 6 above the first axis vertex. Each vertex elevation label
        // sits 2 right and 5 below its point, so labels do not cover the line.
        Text("Tim đường (3DPOLY có cos)", TrenchRoadLessonDef.Road[0].E - 4, TrenchRoadLessonDef.Road[0].N + 6, lt);
        foreach (var (e, n, z) in TrenchRoadLessonDef.Road)
            Text(Elev(z), e + 2, n - 5, lt);
        // Hào kế hoạch: đường đầu hào 3DPOLY có cos, ghi cao độ từng đỉnh.
        Add(new Polyline3d(Poly3dType.SimplePoly, Pts(TrenchRoadLessonDef.Trench), false), lh);
        // The trench caption is placed 22 to the left of the first trench vertex, and the
        // per-vertex labels 1 right and 5 below. The "Lòng hào" text marks TrenchInside, the same
        // point Help and Measure use to pick the inside side.
        Text("Đầu hào", TrenchRoadLessonDef.Trench[0].E - 22, TrenchRoadLessonDef.Trench[0].N - 1, lh);
        foreach (var (e, n, z) in TrenchRoadLessonDef.Trench)
            Text(Elev(z), e + 1, n - 5, lh);
        Text("Lòng hào", TrenchRoadLessonDef.TrenchInside.E - 6, TrenchRoadLessonDef.TrenchInside.N, lh);
        tr.Commit();
    }

    /// <summary>
    /// This lesson produces no extra files, so the result is always an empty list.
    /// </summary>
    public IReadOnlyList<string> WriteFiles(string folder, string baseName, DemoData data) => [];

    /// <summary>
    /// Uses two decimals under invariant culture, with a plus sign for zero or positive values. For
    /// example, 33 gives "+33.00" and -1.5 gives "-1.50".
    /// </summary>
    private static string Elev(double z) => (z >= 0 ? "+" : "") + z.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture);

    /// <summary>Kết quả quét model: handle tim đường (layer DEMO-TK5-TIM), handle chân hào (layer DEMO-TK5-HAO) và kỳ kế hoạch của hào đã dựng.</summary>
    private sealed record Scan(string RoadHandle, string TrenchHandle, string? TrenchPeriod);

    private const double TextH = 2.5;
    /// <summary>
    /// Tags of built trench objects start with this prefix. ScanModel takes the second
    /// pipe-separated field as the period and matches the tag's ending against the trench handle.
    /// </summary>
    private const string TrenchTagPrefix = "KH_HAO3D|";

    /// <summary>
    /// Only the first 3D polyline on each lesson layer is taken, and an empty string means none was
    /// found. Other tagged 3D polylines are collected so the trench's period can be resolved
    /// afterwards.
    /// </summary>
    private static Scan ScanModel(Database db)
    {
        string
            road = "",
            trench = "";
        var chips = new List<string>();
        using (var tr = db.TransactionManager.StartOpenCloseTransaction())
        {
            foreach (var id in (BlockTableRecord)tr.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(db), OpenMode.ForRead))
            {
                // This cheap class-name filter avoids opening unrelated entities. The DXF name
                // alone does not single out 3D polylines, so the type test below is still needed.
                if (id.ObjectClass.DxfName != "POLYLINE")
                    continue;
                if (tr.GetObject(id, OpenMode.ForRead) is not Polyline3d l)
                    continue;
                // Because of the else-if chain, a polyline already claimed for a lesson layer is
                // never read as a tagged trench piece. A second polyline on an already-found layer
                // falls through to the tag check.
                if (road.Length == 0 && l.Layer.Equals("DEMO-TK5-TIM", StringComparison.OrdinalIgnoreCase))
                    road = l.Handle.ToString();
                else if (trench.Length == 0 && l.Layer.Equals("DEMO-TK5-HAO", StringComparison.OrdinalIgnoreCase))
                    trench = l.Handle.ToString();
                else if (DrawHelper.TagOf(l) is { } t && t.StartsWith(TrenchTagPrefix, StringComparison.Ordinal))
                    chips.Add(t);
            }

            tr.Commit();
        }

        // The period is resolved only after the loop, because a tagged piece may be visited before
        // the trench line whose handle it must end with. Without a trench line the period is null.
        // For a tag "KH_HAO3D|P|…|1A2" and trench handle 1A2, the period is "P".
        var period = trench.Length > 0
            ? chips.Where(t => t.EndsWith("|" + trench, StringComparison.OrdinalIgnoreCase)).Select(t => t.Split('|')[1]).FirstOrDefault()
            : null;
        return new Scan(road, trench, period);
    }

    /// <summary>Bề mặt hiện trạng: bề mặt đơn lấy điểm từ layer DEMO-KY1-DIEM.</summary>
    private static SurfaceDefinition? Terrain(IEnumerable<SurfaceDefinition> defs) =>
        defs.FirstOrDefault(d => !d.IsComposite && d.PointLayers.Any(l => l.Equals("DEMO-KY1-DIEM", StringComparison.OrdinalIgnoreCase)));

    /// <summary>Bề mặt kế hoạch ghép của hào (tên = TrenchOptions.SurfaceName theo kỳ của hào).</summary>
    private static SurfaceDefinition? TrenchSurface(IEnumerable<SurfaceDefinition> defs, Scan s)
    {
        // With no period there is no surface name to look up, so the trench surface counts as
        // absent even if composite surfaces exist.
        var period = s.TrenchPeriod;
        return period is null
            ? null
            : defs.FirstOrDefault(d => d.IsComposite && d.Name == TrenchOptions.SurfaceName(period));
    }

    /// <summary>Tuyến đường có tim là 3DPOLY của bài.</summary>
    private static MineRoad.Logic.RoadDesign? RoadOf(Database db, Scan s) =>
        s.RoadHandle.Length == 0
            ? null
            : MineRoad.RoadService.List(db).FirstOrDefault(r => r.AxisHandle.Equals(s.RoadHandle, StringComparison.OrdinalIgnoreCase));

    /// <summary>Đường đỏ bám cos tim (lệch ≤ 0,1 m) và chạm đỉnh cao nhất của tim.</summary>
    private static bool RedLineFollowsAxis(MineRoad.Logic.RoadDesign d)
    {
        // A red line with fewer than three PVIs is rejected before any elevation is compared.
        if (d.Pvis.Count < 3)
            return false;
        var top = TrenchRoadLessonDef.Road.Max(p => p.Z);
        // Every PVI must lie within 0.1 of the axis elevation at the same chainage measured from
        // the road start, so a PVI at StartStation + 40 is compared with RoadZAt(40). At least one
        // PVI must also be within 0.05 of the highest axis elevation, so a red line that cuts
        // under the peak fails.
        return d.Pvis.All(p => Math.Abs(p.Elevation - TrenchRoadLessonDef.RoadZAt(p.Station - d.StartStation)) <= 0.1)
               && d.Pvis.Any(p => Math.Abs(p.Elevation - top) <= 0.05);
    }

    /// <summary>Bề mặt nền có nằm trên bề mặt hào không (lần theo chuỗi bề mặt ghép).</summary>
    private static bool OnTrench(IReadOnlyList<SurfaceDefinition> defs, string baseName, string trench)
    {
        // Follows ComposeBase links from baseName downward. The seen set ends the walk on a cycle,
        // and a name with no definition yields an empty base, which also ends it with false.
        var seen = new HashSet<string>();
        for (var n = baseName; n.Length > 0 && seen.Add(n); n = defs.FirstOrDefault(x => x.Name == n)?.ComposeBase ?? "")
            if (n == trench)
                return true;
        return false;
    }

    /// <summary>Tên bề mặt Đường 3D của tuyến nếu đã dựng và ghép trên bề mặt hào; ngược lại null.</summary>
    private static string? Road3dSurface(IReadOnlyList<SurfaceDefinition> defs, MineRoad.Logic.RoadDesign? road, SurfaceDefinition? trench)
    {
        var three = road?.Three;
        // All three conditions are needed. The null-forgiving use of road holds because a non-null
        // three implies road was non-null.
        if (three is null || trench is null || !road!.Placed.ContainsKey("3d"))
            return null;
        var name = three.EffectiveName(road.Name);
        // The effective 3D surface name must be among the stored definitions, and its base chain
        // must reach the trench surface. A 3D road composed directly on the terrain is therefore
        // not accepted.
        return defs.Any(x => x.Name == name) && OnTrench(defs, three.Base, trench.Name) ? name : null;
    }
}
