/*
 * Runs the bench-planning lesson inside an open drawing. DrawExtras marks the two fixed points A
 * and B, and Help performs any step for the learner. Entered brings the entities a step needs to
 * the top of the draw order, and Check, Verify and Summary judge the result. Every check finds the
 * learner's work again from the drawing: the open 3D polyline whose ends match A and B, the bench
 * record stored under that polyline's handle, and the surfaces named after the record's period.
 * The expected answer comes from demo data generated once and cached in a static field, so every
 * instance in the process shares it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using DraneVik.Plugin.Core;
using DraneVik.Plugin.Features.Learning.Logic;
using DraneVik.Plugin.Features.OpenPit;
using DraneVik.Plugin.Features.OpenPit.Logic;

namespace DraneVik.Plugin.Features.Learning.Lessons;

/// <summary>Bài TK1: thiết kế tầng đào + đắp theo đường A → B trên bề mặt hiện trạng kỳ 1.</summary>
public sealed class BenchPlanLesson : ILessonRuntime, ILessonDemo, ILessonVerify
{
    /// <summary>
    /// Filled lazily by Data on first use and kept for the life of the process; nothing here resets
    /// it.
    /// </summary>
    private static DemoData? _data;
    public LessonDef Lesson => BenchPlanLessonDef.Lesson;
    private static DemoData Data => _data ??= DemoTerrain.Generate();
    private static (double X, double Y, double Z) A => BenchPlanLessonDef.A;
    private static (double X, double Y, double Z) B => BenchPlanLessonDef.B;

    /// <summary>
    /// Opens one transaction, inserts a marker block and a label for each of A and B, then a note
    /// near A, all on the lesson's point layer, and commits once at the end. The data argument is
    /// not read because the point coordinates come from the lesson definition.
    /// </summary>
    public void DrawExtras(Database db, DemoData data)
    {
        using var tr = db.TransactionManager.StartTransaction();
        // Terrain excludes this same layer name and Entered lifts it, so the markers are never
        // taken as ground survey points.
        var layer = DemoDrawingBuilder.EnsureLayer(db, tr, "DEMO-TK1-DIEM", 1); // đỏ = cần bài
        var style = DrawHelper.EnsureTextStyle(db, tr);
        var ms = (BlockTableRecord)tr.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(db), OpenMode.ForWrite);
        var cosBlock = CosPointBlock.Ensure(db, tr, 2);
        foreach (var (name, p) in new[] { ("A", A), ("B", B) })
        {
            CosPointBlock.Insert(db, tr, ms, cosBlock, layer, p.X, p.Y, p.Z, name, "", 1.5, 2, false, false);
            // Each label sits 2 units west and 4 units north of its point, with text height 5.
            AddText(name, p.X - 2, p.Y + 4, 5);
        }
        AddText("Tầng KH (bài TK1): nối A → B — mép mặt tầng, núi phía nam", A.X + 20, A.Y + 12, 3);
        tr.Commit();
        return;

        // Local function that captures db, tr, ms, layer and style, so it is only valid while the
        // transaction above is open.
        void AddText(string s, double x, double y, double h)
        {
            var t = new DBText();
            t.SetDatabaseDefaults(db);
            t.Position = new Point3d(x, y, 0);
            t.Height = h;
            t.TextString = s;
            t.TextStyleId = style;
            t.LayerId = layer;
            ms.AppendEntity(t);
            tr.AddNewlyCreatedDBObject(t, true);
        }
    }

    /// <summary>
    /// The lesson needs no exported files, so an empty list is returned.
    /// </summary>
    public IReadOnlyList<string> WriteFiles(string folder, string baseName, DemoData data) => Array.Empty<string>();

    // ---------------- Kiểm tra ----------------

    public Dictionary<string, bool> Check(Document doc)
    {
        var db = doc.Database;
        var surfaces = SurfaceStore.List(db);
        var records = BenchPlanCommands.Records(db);

        // Bề mặt thiết kế tầng = bề mặt lưu theo kỳ của các tầng đã thiết kế.
        var planNames = new HashSet<string>(records.Select(r => BenchPlanOptions.SurfaceName(r.Options.Period)));
        // A stored surface counts as a plan only if its name equals the period-derived name of
        // some bench record; surfaces from other commands are ignored.
        var plans = surfaces.Where(s => planNames.Contains(s.Name)).ToList();

        // Keys match the step keys, so each step is marked done on its own. "dap" needs a plan
        // whose compose mode is Fill, and "khoiluong" needs a volume table whose after-surface is
        // one of those plans.
        var map = new Dictionary<string, bool>();
        map["bemat"] = Terrain(surfaces, "DEMO-TK1-DIEM") != null;
        map["duong"] = !LessonLine(db).IsNull;
        map["dao"] = plans.Count > 0;
        map["dap"] = plans.Any(s => s.ComposeMode == ComposeMode.Fill);
        // KH tầng = khối lượng hiện trạng → thiết kế.
        map["khoiluong"] = VolumeTables.List(db)
            .Any(g => plans.Any(s => s.Name == g.Request.After));
        return map;
    }

    /// <summary>
    /// Only steps "duong", "dao" and "dap" change anything; other keys return without touching the
    /// drawing.
    /// </summary>
    public void Entered(Document doc, LessonStep step)
    {
        // Bước vẽ đường: đẩy điểm A, B lên trên; bước đào / đắp: đẩy đường A → B
        // lên trên để dễ chọn.
        if (step.Key == "duong")
            MoveToTop(doc, e => e.Layer.Equals("DEMO-TK1-DIEM", StringComparison.OrdinalIgnoreCase));
        else if (step.Key is "dao" or "dap")
        {
            var line = LessonLine(doc.Database);
            if (!line.IsNull)
                MoveToTop(doc, e => e.ObjectId == line);
        }
    }

    public void Help(Document doc, LessonStep step)
    {
        var db = doc.Database;
        // The lock is held for the whole switch, so every drawing change a step makes happens
        // under it.
        using var l = doc.LockDocument();
        switch (step.Key)
        {
            case "bemat":
                BuildTerrain(doc, "DEMO-TK1-DIEM");
                return;
            case "duong":
                // Returns silently when a matching line already exists, so repeating the help
                // never draws a duplicate.
                if (!LessonLine(db).IsNull) return;
                using (var tr = db.TransactionManager.StartTransaction())
                {
                    var ms = (BlockTableRecord)tr.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(db), OpenMode.ForWrite);
                    // A straight, open, two-vertex polyline from A to B at their elevations;
                    // LessonLine accepts it because its ends coincide with A and B exactly.
                    var path = new Polyline3d(Poly3dType.SimplePoly, new Point3dCollection(new[]
                    {
                        new Point3d(A.X, A.Y, A.Z), new Point3d(B.X, B.Y, B.Z),
                    }), false);
                    path.SetDatabaseDefaults(db);
                    ms.AppendEntity(path);
                    tr.AddNewlyCreatedDBObject(path, true);
                    tr.Commit();
                }
                return;
            case "dao" or "dap":
            {
                var terrain = Terrain(SurfaceStore.List(db), "DEMO-TK1-DIEM")
                    ?? throw new UserException("Chưa có bề mặt hiện trạng kỳ 1 — làm bước 1 trước.");
                var line = LessonLine(db);
                if (line.IsNull) throw new UserException("Chưa có polyline 3D nối A → B — làm bước 2 trước.");
                var handle = line.Handle.ToString();
                // Looks up an existing bench on the same line, so a repeated help, or the "dap"
                // step after "dao", reuses its period instead of starting another one.
                var existing = BenchPlanCommands.Records(db).FirstOrDefault(r => r.Handle == handle);
                var period = existing?.Options.Period ?? BenchEdgeOptions.NextYear;
                // Step "dao" applies a cut-only bench, while "dap" applies the combined kind,
                // which Verify later requires.
                BenchPlanCommands.Apply(doc, handle,
                    BenchPlanLessonDef.Options(terrain.Name, period,
                        step.Key == "dao" ? BenchPlanKind.Cut : BenchPlanKind.Both),
                    new TaluyOptions());
                return;
            }
            case "khoiluong":
            {
                // Prefers the bench on the A–B line, otherwise any bench in the drawing. Volumes
                // run from the record's terrain to its period surface.
                var record = LessonRecord(db) ?? BenchPlanCommands.Records(db).FirstOrDefault()
                    ?? throw new UserException("Chưa thiết kế tầng — làm bước 3, 4 trước.");
                InsertVolumeTables(doc, record.Options.Terrain, BenchPlanOptions.SurfaceName(record.Options.Period));
                return;
            }
            default:
                throw new UserException($"Bước \"{step.Title}\" chưa có làm giúp.");
        }
    }

    public List<string> Summary(Document doc)
    {
        // The first two summary lines always come from the expected answer; measured lines are
        // appended only when Measure returns a result.
        var answer = BenchPlanLessonDef.Expected(Data);
        var lines = new List<string>
        {
            FormattableString.Invariant($"Tầng A → B dài {BenchPlanLessonDef.Length:0} m, cos {A.Z:0.00} → {B.Z:0.00}, dốc i = {BenchPlanLessonDef.Grade:0} ‰; ")
            + $"{N(answer.CutLength)} m mép tầng thấp hơn địa hình (đào), {N(answer.FillLength)} m cao hơn (đắp).",

            $"Đáp số (B = 10 m, đào H 15 · α 60° · đai 10, đắp H 15 · α 35°, kiểu Đào + đắp): đào {N(answer.Cut)} m³, đắp {N(answer.Fill)} m³.",
        };

        // Vòng kín: tính lại khối lượng từ CHÍNH tầng vừa dựng, so đáp số.
        try
        {
            var measured = Measure(doc);
            if (measured != null)
            {
                // Relative deviation in percent, with a zero expected value giving 0. For example,
                // measured 10 500 against expected 10 000 gives +5.0.
                var dCut = answer.Cut > 0 ? (measured.Cut - answer.Cut) / answer.Cut * 100 : 0;
                var dFill = answer.Fill > 0 ? (measured.Fill - answer.Fill) / answer.Fill * 100 : 0;
                // The format "+0.0;-0.0;0.0" prints an explicit sign for positive and negative
                // values and plain 0.0 for zero.
                lines.Add(string.Format(
                    "Anh/chị dựng được (\"{0}\" so với \"{1}\"): đào {2} m³, đắp {3} m³ — chênh đào {4:+0.0;-0.0;0.0} %, đắp {5:+0.0;-0.0;0.0} %.",
                    measured.Plan, measured.Terrain, N(measured.Cut), N(measured.Fill), Math.Round(dCut, 1), Math.Round(dFill, 1)));
                // Cut tolerance is 5 % and fill tolerance is 8 %, the same limits Verify applies.
                lines.Add(
                    Math.Abs(dCut) <= 5 && Math.Abs(dFill) <= 8
                        ? "→ Sát đáp số: đường, cos và thông số tầng đúng."
                        : "→ Lệch nhiều: xem lại cos 2 đầu đường (22 / 26), bề rộng B, H · α · đai hai phía, kiểu Đào + đắp và bề mặt địa hình (chỉ điểm đo kỳ 1).");
            }
            lines.Add("Xem tầng trong 3D: ZALDELIA Bản đồ → Xem 3D, tick địa hình và \"KH tầng <kỳ>\" để so.");
        }
        catch (Exception ex)
        {
            // Any failure is only logged and the lines gathered so far are still returned; the 3D
            // viewing hint sits inside the try and is skipped as well.
            Log.Error("Tổng kết bài TK1: không tính lại được khối lượng", ex);
        }
        return lines;
    }

    public List<(bool Pass, string Text)> Verify(Document doc)
    {
        var list = new List<(bool, string)>();
        var db = doc.Database;
        var answer = BenchPlanLessonDef.Expected(Data);

        var record = LessonRecord(db);
        // Each entry pairs a pass flag with a description. Without a record the later checks
        // cannot find their surfaces, so the list stops after this entry.
        list.Add((record != null && record.Options.Kind == BenchPlanKind.Both,
            $"tầng của đường A → B lưu trong bản vẽ, kiểu Đào + đắp ({record?.Options.Kind.ToString() ?? "không có"})"));
        if (record == null) return list;

        var period = record.Options.Period;
        var surfaces = SurfaceStore.List(db);
        var planDef = surfaces.FirstOrDefault(d => d.Name == BenchPlanOptions.SurfaceName(period));
        var terrainDef = surfaces.FirstOrDefault(d => d.Name == record.Options.Terrain);

        // The plan must be a composite Fill surface, and the period's cut surface must exist
        // alongside it.
        list.Add((planDef != null && planDef.IsComposite && planDef.ComposeMode == ComposeMode.Fill
            && surfaces.Any(d => d.Name == BenchPlanOptions.CutSurfaceName(period)),
            $"2 bề mặt \"{BenchPlanOptions.CutSurfaceName(period)}\" (Đào) → \"{BenchPlanOptions.SurfaceName(period)}\" (Đắp)"));

        // Another early return, because the elevation and volume checks need both TINs.
        if (planDef == null || terrainDef == null) return list;
        var plan = SurfaceService.GetOrBuild(doc, planDef).Tin;
        var terrain = SurfaceService.GetOrBuild(doc, terrainDef).Tin;

        // Cos mặt tầng giữa tuyến, lệch 5 m về phía núi: phải bằng cos trung bình
        // hai đầu A, B.
        var length = BenchPlanLessonDef.Length;
        // Unit direction of A→B when Length equals the planar A–B distance; the normal is that
        // direction turned 90° counter-clockwise. With A=(0,0), B=(100,0) and Length 100, the
        // normal is (0,1) and the probe is (50, 5·HillSide).
        var tx = (B.X - A.X) / length;
        var ty = (B.Y - A.Y) / length;
        var normalX = -ty;
        var normalY = tx;
        // HillSide picks the side of the line for the probe, moving it 5 m onto the bench face
        // rather than onto the line itself.
        var px = (A.X + B.X) / 2 + normalX * 5 * answer.HillSide;
        var py = (A.Y + B.Y) / 2 + normalY * 5 * answer.HillSide;
        var expectZ = (A.Z + B.Z) / 2;
        // If the probe falls outside the plan TIN, hasZ is false, the check fails and a dash is
        // shown instead of a value.
        var hasZ = plan.TryGetZ(px, py, out var planZ);
        list.Add((hasZ && Math.Abs(planZ - expectZ) <= 0.05,
            FormattableString.Invariant($"cos mặt tầng giữa tuyến {(hasZ ? planZ.ToString("0.000") : "—")} (đúng {expectZ:0.00})")));

        // Khối lượng đào / đắp so với đáp số.
        var r = TinTinVolume.Compute(terrain, plan, null);
        // Positive means more volume than expected. With expected 20 000 and computed 21 000 the
        // deviation is +5.0, and the cut check still passes.
        var dCut = (r.Cut - answer.Cut) / answer.Cut * 100;
        var dFill = (r.Fill - answer.Fill) / answer.Fill * 100;
        list.Add((Math.Abs(dCut) <= 5, $"khối lượng đào {N(r.Cut)} / đáp số {N(answer.Cut)} m³ (chênh {Math.Round(dCut, 1):+0.0;-0.0;0.0} %, ≤ 5 %)"));
        list.Add((Math.Abs(dFill) <= 8, $"khối lượng đắp {N(r.Fill)} / đáp số {N(answer.Fill)} m³ (chênh {Math.Round(dFill, 1):+0.0;-0.0;0.0} %, ≤ 8 %)"));

        // Biên trên (đào) và biên dưới (đắp) của tầng.
        var crest = BenchEdgeCommands.DaylightLayer(period);
        // Both boundary layer names are derived from the period, so only lines of this bench's
        // period are counted.
        var toe = BenchPlanCommands.FillDaylightLayer(period);
        var crestLines = CountOnLayers(db, l => l.Equals(crest, StringComparison.OrdinalIgnoreCase));
        var toeLines = CountOnLayers(db, l => l.Equals(toe, StringComparison.OrdinalIgnoreCase));
        list.Add((crestLines >= 1 && toeLines >= 1, $"biên trên {crestLines} đường ({crest}), biên dưới {toeLines} đường ({toe})"));

        // The table must run from exactly this terrain to this plan; a table with the two surfaces
        // swapped does not count.
        list.Add((VolumeTables.List(db).Any(g => g.Request.After == planDef.Name && g.Request.Before == terrainDef.Name),
            "có bộ bảng khối lượng địa hình → KH tầng"));
        return list;
    }

    /// <summary>Tính lại khối lượng địa hình → KH tầng của tầng trong bài (hoặc tầng đầu tiên).</summary>
    private static Measured? Measure(Document doc)
    {
        var db = doc.Database;
        // Same fallback as Help's volume step, so the summary measures the bench the learner most
        // likely built.
        var record = LessonRecord(db) ?? BenchPlanCommands.Records(db).FirstOrDefault();
        if (record == null) return null;
        var surfaces = SurfaceStore.List(db);
        // Returns null when either surface definition is missing by name, which Summary treats as
        // nothing measured.
        var plan = surfaces.FirstOrDefault(d => d.Name == BenchPlanOptions.SurfaceName(record.Options.Period));
        if (plan == null) return null;
        var terrain = surfaces.FirstOrDefault(d => d.Name == record.Options.Terrain);
        if (terrain == null) return null;
        // Terrain is passed before plan, the same order Verify uses, so cut and fill keep the same
        // meaning in both places.
        var volume = TinTinVolume.Compute(
            SurfaceService.GetOrBuild(doc, terrain).Tin,
            SurfaceService.GetOrBuild(doc, plan).Tin,
            null);
        return new Measured(terrain.Name, plan.Name, volume.Cut, volume.Fill);
    }

    private sealed record Measured(string Terrain, string Plan, double Cut, double Fill);
    private static string N(double v) => VolumeService.N(v);

    /// <summary>Tầng lưu cho đường A → B, nếu có.</summary>
    private static BenchPlanRecord? LessonRecord(Database db)
    {
        var line = LessonLine(db);
        if (line.IsNull) return null;
        var handle = line.Handle.ToString();
        return BenchPlanCommands.Records(db).FirstOrDefault(r => r.Handle == handle);
    }

    /// <summary>Polyline 3D hở nối A → B (chiều bất kỳ).</summary>
    internal static ObjectId LessonLine(Database db)
    {
        // Comparing runtime classes first avoids opening every model-space entity.
        var poly3d = Autodesk.AutoCAD.Runtime.RXObject.GetClass(typeof(Polyline3d));
        using var tr = db.TransactionManager.StartTransaction();
        var ms = (BlockTableRecord)tr.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(db), OpenMode.ForRead);
        var found = ObjectId.Null;
        foreach (ObjectId id in ms)
        {
            if (id.ObjectClass != poly3d) continue;
            // Closed polylines are skipped. An open one qualifies when its ends match A and B in
            // either direction, and the first match in model-space order wins.
            if (tr.GetObject(id, OpenMode.ForRead) is not Polyline3d line || line.Closed) continue;
            var start = line.StartPoint;
            var end = line.EndPoint;
            // With the tolerances of Near, an end at planar offset (0.6, 0.8) is exactly 1 m away
            // and matches, but a 0.4 m elevation difference does not.
            if ((Near(start, A) && Near(end, B)) || (Near(start, B) && Near(end, A)))
            {
                found = id;
                break;
            }
        }
        tr.Commit();
        return found;
    }

    /// <summary>Điểm gần điểm mẫu: ≤ 1 m trên mặt bằng, ≤ 0,3 m cao độ.</summary>
    internal static bool Near(Point3d p, (double X, double Y, double Z) q)
        => Math.Sqrt((p.X - q.X) * (p.X - q.X) + (p.Y - q.Y) * (p.Y - q.Y)) <= 1
           && Math.Abs(p.Z - q.Z) <= 0.3;

    /// <summary>Bề mặt hiện trạng kỳ 1: có điểm đo kỳ 1, không có điểm cos, không dùng lớp bị loại trừ.</summary>
    internal static SurfaceDefinition? Terrain(List<SurfaceDefinition> list, params string[] excluded)
        => list.FirstOrDefault(d =>
            !d.IsComposite
            && Has(d.PointLayers, "DEMO-KY1-DIEM") && !Has(d.PointLayers, "TD-DIEM_COS")
            && !excluded.Any(x => Has(d.PointLayers, x) || Has(d.BreaklineLayers, x)));

    /// <summary>
    /// Layer comparison ignores case, like all layer matching in these helpers.
    /// </summary>
    private static bool Has(List<string> layers, string layer)
        => layers.Any(l => l.Equals(layer, StringComparison.OrdinalIgnoreCase));

    /// <summary>Dựng bề mặt hiện trạng kỳ 1 (điểm + mép kỳ 1) nếu chưa có, vẽ đường đồng mức.</summary>
    internal static SurfaceDefinition BuildTerrain(Document doc, params string[] excluded)
    {
        var db = doc.Database;
        var existing = SurfaceStore.List(db);
        // Returns the first qualifying surface unchanged, so calling help again neither rebuilds
        // nor renames it.
        var have = Terrain(existing, excluded);
        if (have != null) return have;
        // Tên mặc định trùng một bề mặt sẵn có → thêm hậu tố "(làm giúp)", tránh ghi đè.
        const string preferred = "T8-2026";
        var name = existing.Any(d => d.Name == preferred) ? preferred + " (làm giúp)" : preferred;
        var default_ = new SurfaceDefinition
        {
            Name = name,
            PointLayers = new List<string> { "DEMO-KY1-DIEM" },
            BreaklineLayers = new List<string> { "DEMO-KY1-MEP" },
            ContourInterval = 5,
            MajorEvery = 5,
            MapScale = 1000,
        };
        // Saved before building, so the definition is stored first and the TIN and contours are
        // produced from it afterwards.
        SurfaceStore.Save(db, default_);
        var built = SurfaceService.Build(doc, default_);
        SurfaceDrawer.DrawContours(db, default_, built.Tin, built.Data.Breaklines);
        return default_;
    }

    /// <summary>Tính khối lượng giữa hai bề mặt, chèn bảng bên phải vùng địa hình mẫu.</summary>
    internal static void InsertVolumeTables(Document doc, string before, string after)
    {
        // Starts from the last saved request so table settings such as text height carry over.
        // Clearing the boundary and section set makes the computation cover the whole pair of
        // surfaces.
        var request = VolumeService.LoadLast(doc.Database);
        request.Before = before;
        request.After = after;
        request.BoundaryHandle = "";
        request.SectionSet = "";
        var report = VolumeService.Compute(doc, request, true);
        var extents = Data.Extents;
        // Tables go 400 drawing units east of the demo data's largest easting, level with its
        // largest northing, clear of the sample terrain.
        SectionCommands.InsertTables(doc, report, new Point3d(extents.MaxE + 400, extents.MaxN, 0),
            request.TableTextHeight);
    }

    /// <summary>Bao nhiêu thực thể trên các lớp khớp tên.</summary>
    internal static int CountOnLayers(Database db, Func<string, bool> layer)
    {
        using var tr = db.TransactionManager.StartTransaction();
        var layerTable = (LayerTable)tr.GetObject(db.LayerTableId, OpenMode.ForRead);
        // Matching layers are collected first as ids, so each entity is tested by LayerId without
        // comparing names. With no matching layer, model space is not scanned and 0 is returned.
        var ids = new HashSet<ObjectId>();
        foreach (ObjectId id in layerTable)
            if (layer(((LayerTableRecord)tr.GetObject(id, OpenMode.ForRead)).Name)) ids.Add(id);
        var count = 0;
        if (ids.Count > 0)
        {
            var space = (BlockTableRecord)tr.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(db), OpenMode.ForRead);
            foreach (ObjectId id in space)
                if (tr.GetObject(id, OpenMode.ForRead) is Entity e && ids.Contains(e.LayerId)) count++;
        }
        tr.Commit();
        return count;
    }

    /// <summary>Đẩy entity lên trên cùng để luôn chạm được nó.</summary>
    internal static void MoveToTop(Document doc, Func<Entity, bool> pick)
    {
        var db = doc.Database;
        using var l = doc.LockDocument();
        using var tr = db.TransactionManager.StartTransaction();
        var space = (BlockTableRecord)tr.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(db), OpenMode.ForRead);
        // Every model-space entity is opened to test the predicate; nothing changes when none
        // matches.
        var ids = new ObjectIdCollection();
        foreach (ObjectId id in space)
            if (tr.GetObject(id, OpenMode.ForRead) is Entity e && pick(e)) ids.Add(id);
        if (ids.Count > 0)
        {
            // The draw order table is opened for write only when there is something to move.
            var order = (DrawOrderTable)tr.GetObject(space.DrawOrderTableId, OpenMode.ForWrite);
            order.MoveToTop(ids);
        }
        tr.Commit();
    }
}
