/*
 * Runs the lesson steps keyed bemat, hao, tuyen, tracdoc, duong3d and khoiluong. Check derives
 * every step's state afresh from the drawing, chaining the shared lookups so a later step passes
 * only when the objects it builds on exist. Help performs one step for the user inside a document
 * lock. When a prerequisite lookup fails, it throws a UserException naming the earlier step.
 * Entered only changes draw order, bringing the lesson line for the current step to the top. The
 * steps depend on each other in order: terrain, trench, road, profile, 3D road, then volume.
 */
namespace DraneVik.Plugin.Features.Learning.Lessons;

using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using DraneVik.Plugin.Core;
using DraneVik.Plugin.Features.Learning.Logic;
using DraneVik.Plugin.Features.OpenPit;
using DraneVik.Plugin.Features.OpenPit.Logic;
using MRC = MineRoad.RoadCommands;

public sealed partial class TrenchRoadLesson
{
    /// <summary>
    /// Nothing is cached between calls. Deleting an object in the drawing turns its step, and every
    /// step built on it, back to false.
    /// </summary>
    public Dictionary<string, bool> Check(Document doc)
    {
        var db = doc.Database;
        var defs = SurfaceStore.List(db);
        var s = ScanModel(db);
        var terrain = Terrain(defs);
        var trench = TrenchSurface(defs, s);
        var road = RoadOf(db, s);
        var follows = road is not null && RedLineFollowsAxis(road);
        // The 3D road is looked for only when the red line follows the axis. So duong3d and
        // khoiluong stay false while tuyen is false.
        var final = follows ? Road3dSurface(defs, road, trench) : null;
        var last = VolumeService.LoadLast(db);
        // khoiluong passes only when the last stored volume run compared the terrain surface
        // (Before) with the 3D road surface (After), matched by name in that direction.
        return new()
        {
            ["bemat"] = terrain is not null,
            ["hao"] = trench is not null,
            ["tuyen"] = follows,
            ["tracdoc"] = follows && road!.Placed.ContainsKey("profileFrame"),
            ["duong3d"] = final is not null,
            ["khoiluong"] = final is not null && terrain is not null && last.Before == terrain.Name && last.After == final,
        };
    }

    /// <summary>Vào bước: đưa tim đường / chân hào của bài lên trên cùng thứ tự vẽ cho dễ chọn.</summary>
    public void Entered(Document doc, LessonStep step)
    {
        // Only the trench and road-related steps map to a layer. Any other step key returns before
        // the document is locked.
        if ((step.Key switch
            {
                "hao" => "DEMO-TK5-HAO",
                "tuyen" or "tracdoc" or "duong3d" => "DEMO-TK5-TIM",
                _ => null,
            })
            is not { } layer)
            return;
        var db = doc.Database;
        using var docL = doc.LockDocument();
        using var tr = db.TransactionManager.StartTransaction();
        var ms = (BlockTableRecord)tr.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(db), OpenMode.ForRead);
        var ids = new ObjectIdCollection();
        // Every entity on the layer is moved, including the labels DrawExtras placed there, not
        // only the polyline.
        foreach (var id in ms)
            if (tr.GetObject(id, OpenMode.ForRead) is Entity e && e.Layer.Equals(layer, StringComparison.OrdinalIgnoreCase))
                ids.Add(id);
        // The draw order table is opened for write only when there is something to move.
        if (ids.Count > 0)
            ((DrawOrderTable)tr.GetObject(ms.DrawOrderTableId, OpenMode.ForWrite)).MoveToTop(ids);
        tr.Commit();
    }

    /// <summary>Làm giúp từng bước của bài.</summary>
    public void Help(Document doc, LessonStep step)
    {
        var db = doc.Database;
        // The lock is held for the whole switch, so every service call in each case runs on a
        // locked document.
        using var l = doc.LockDocument();
        switch (step.Key)
        {
            case "bemat":
                BuildTerrain(doc);
                break;
            case "hao":
            {
                var terrain = NeedTerrain(db);
                var s = ScanModel(db);
                if (s.TrenchHandle.Length == 0)
                    throw new UserException("Không thấy đường chân hào (layer DEMO-TK5-HAO) trong bản vẽ.");

                // Handles are stored as hex text, so they are parsed base 16 to recover the
                // ObjectId. The first item of ReadLine's result is the point list.
                var pts = TrenchCommands.ReadLine(db, db.GetObjectId(false, new Handle(Convert.ToInt64(s.TrenchHandle, 16)), 0)).Item1;
                // Points are densified with argument 5 before the inside side is computed, and the
                // same densified list is passed to the trench command.
                pts = TrenchDesign.Densify(pts, 5);
                // SideOf tells which side of the line TrenchInside lies on. The result travels
                // with the points so the trench is built toward that side.
                var inside = BenchEdge.SideOf([.. pts.Select(p => (p.X, p.Y))], false, TrenchRoadLessonDef.TrenchInside);
                // EndPoints mode takes the floor elevation from the two end vertices of the lesson
                // trench. Width 8 must match the constant Measure uses to locate the floor centre.
                var opts = new TrenchOptions
                {
                    Terrain = terrain.Name,
                    Period = BenchEdgeOptions.NextYear,
                    CosMode = TrenchCosMode.EndPoints,
                    StartZ = TrenchRoadLessonDef.Trench[0].Z,
                    EndZ = TrenchRoadLessonDef.Trench[^1].Z,
                    Width = 8,
                    FaceAngle = 60,
                    MergeBench = true,
                    Taluy = true,
                    Labels = true,
                    TextHeight = 2,
                };
                TrenchCommands.Execute(doc, new(s.TrenchHandle, pts, inside), opts, new());
                break;
            }
            case "tuyen":
            {
                var terrain = NeedTerrain(db);
                var s = ScanModel(db);
                if (s.RoadHandle.Length == 0)
                    throw new UserException("Không thấy tim đường (layer DEMO-TK5-TIM) trong bản vẽ.");

                // Any earlier road on the same axis is removed, together with its drawn objects
                // and 3D surface. Repeating the step therefore leaves a single road for RoadOf to
                // find.
                foreach (var old in MineRoad.RoadService.List(db).Where(r => r.AxisHandle.Equals(s.RoadHandle, StringComparison.OrdinalIgnoreCase)))
                {
                    MineRoad.RoadDrawer.ClearAll(db, old);
                    if (old.Three is { } three)
                        SurfaceStore.Delete(db, three.EffectiveName(old.Name));
                    MineRoad.RoadService.Delete(db, old.Name);
                }

                var road = MineRoad.RoadService.New(db, s.RoadHandle);
                using (var tr = db.TransactionManager.StartTransaction())
                {
                    // The red line is taken from the 3D polyline inside its own transaction, which
                    // commits before Compute reads the road.
                    var axisId = db.GetObjectId(false, new Handle(Convert.ToInt64(s.RoadHandle, 16)), 0);
                    MRC.NewRedLineFrom3d(road, (Entity)tr.GetObject(axisId, OpenMode.ForRead), tr);
                    tr.Commit();
                }

                // Ground is sampled from the terrain surface. The road is computed before saving
                // so the stored design has results.
                road.Ground = MineRoad.Logic.GroundKind.Surface;
                road.Surface = terrain.Name;
                MineRoad.RoadService.Compute(doc, road);
                MineRoad.RoadService.Save(db, road);
                break;
            }
            case "tracdoc":
            {
                var road = NeedRoad(db);
                // The computed result is needed to draw the profile. The frame position is written
                // into Placed before drawing and saved afterwards.
                var res = MineRoad.RoadService.Compute(doc, road).Result;
                // Đặt khung trắc dọc bên phải vùng địa hình mẫu.
                var env = DemoTerrain.Generate().Extents;
                // The frame goes 400 east of the sample terrain's maximum easting and 150 north of
                // its minimum northing, which keeps it east of the terrain.
                var at = new Point3d(env.MaxE + 400, env.MinN + 150, 0);
                road.Placed["profile"] = [at.X, at.Y];
                MineRoad.RoadDrawer.Profile(doc, res, at);
                MineRoad.RoadService.Save(db, road);
                break;
            }
            case "duong3d":
            {
                var road = NeedRoad(db);
                // The 3D road is composed on this trench surface. That base is exactly what
                // Road3dSurface and OnTrench check later.
                var trench = TrenchSurface(SurfaceStore.List(db), ScanModel(db))
                             ?? throw new UserException("Chưa có bề mặt hào kế hoạch — làm bước 2 trước.");
                // Đường 3D ghép lên bề mặt hào kế hoạch, bước 5 m.
                road.Three = new MineRoad.Logic.Road3dSettings { Base = trench.Name, Step = 5 };
                // Three is assigned before Compute so the result carries the 3D road that Draw3d
                // then draws.
                var r3 = MineRoad.RoadService.Compute(doc, road).Result;
                MRC.Draw3d(doc, r3, true);
                break;
            }
            case "khoiluong":
            {
                var defs = SurfaceStore.List(db);
                var terrain = NeedTerrain(db);
                // Uses the same lookup chain as Check, so this step fails until a 3D road sits on
                // the trench surface.
                var final = Road3dSurface(defs, RoadOf(db, ScanModel(db)), TrenchSurface(defs, ScanModel(db)))
                            ?? throw new UserException("Chưa có bề mặt Đường 3D ghép trên bề mặt hào — làm bước 5 trước.");
                // The last volume settings are reused and overwritten, so Check's name comparison
                // holds after this run. The boundary and section set are cleared, classification
                // is off, and levels run from 0 in steps of 10.
                var last = VolumeService.LoadLast(db);
                last.Before = terrain.Name;
                last.After = final;
                last.BoundaryHandle = "";
                last.SectionSet = "";
                last.Classify = false;
                last.LevelBase = 0;
                last.LevelStep = 10;
                // Default materials are filled in only when none are stored, so existing material
                // settings are kept.
                if (last.Materials.Count == 0)
                    last.Materials = RockMaterial.Defaults();
                VolumeService.Compute(doc, last, true);
                break;
            }
            default:
                throw new UserException("Bước \"" + step.Title + "\" chưa có làm giúp.");
        }
    }

    /// <summary>Dựng bề mặt hiện trạng từ điểm và đường mép của bài (đường đồng mức 5 m), nếu chưa có.</summary>
    private static void BuildTerrain(Document doc)
    {
        var db = doc.Database;
        var defs = SurfaceStore.List(db);
        // Returns early when a single surface already reads DEMO-KY1-DIEM, so repeating the step
        // builds nothing.
        if (Terrain(defs) is not null)
            return;

        var d = new SurfaceDefinition
        {
            Name = defs.Any(x => x.Name == "Hiện trạng") ? "Hiện trạng (làm giúp)" : "Hiện trạng",
            PointLayers = ["DEMO-KY1-DIEM"],
            BreaklineLayers = ["DEMO-KY1-MEP"],
            ContourInterval = 5,
            MajorEvery = 5,
            MapScale = 1000,
        };

        // The definition is stored first, then built. Contours are drawn from the built TIN and
        // its breaklines.
        SurfaceStore.Save(db, d);
        var b = SurfaceService.Build(doc, d);
        SurfaceDrawer.DrawContours(db, d, b.Tin, b.Data.Breaklines);
    }

    /// <summary>
    /// Shared guard for steps that need the terrain surface.
    /// </summary>
    private static SurfaceDefinition NeedTerrain(Database db) =>
        Terrain(SurfaceStore.List(db)) ?? throw new UserException("Chưa có bề mặt hiện trạng — làm bước 1 trước.");

    /// <summary>
    /// Shared guard for steps that need the road built from the lesson axis.
    /// </summary>
    private static MineRoad.Logic.RoadDesign NeedRoad(Database db) =>
        RoadOf(db, ScanModel(db)) ?? throw new UserException("Chưa có tuyến đường lập từ tim 3DPOLY của bài — làm bước 3 trước.");
}
