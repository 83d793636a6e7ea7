/*
 * Grades and automates one open-pit lesson by reading the drawing each time rather than keeping
 * state between calls. `Read` gathers the saved surfaces, the lesson's terrain, the bench rings on
 * the lesson layer, the recorded bench run and its planned surface into one `State` snapshot.
 * `Check`, `Help`, `Summary` and `Verify` all start from that snapshot. The steps depend on one
 * another in order: terrain, bench run, taluy ticks, section set, drawn sections, volume tables.
 * `Help` throws `UserException` when an earlier step is missing. `DrawExtras` seeds the demo
 * drawing with the rings and the section axis that the later steps read back.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.DatabaseServices;
using DraneVik.Plugin.Core;
using DraneVik.Plugin.Core.Geometry;
using DraneVik.Plugin.Features.Learning.Logic;
using DraneVik.Plugin.Features.OpenPit;
using DraneVik.Plugin.Features.OpenPit.Logic;
using AcBr = Autodesk.AutoCAD.Geometry;

namespace DraneVik.Plugin.Features.Learning.Lessons
{
    /// <summary>
    /// Bài TK3 — Dựng bờ tầng kế hoạch + vẽ mặt cắt qua moong + đối chiếu hiện trạng/kế hoạch.
    /// </summary>
    public sealed class BenchEdgeLesson : ILessonRuntime, ILessonDemo, ILessonVerify
    {
        /// <summary>
        /// Step list and titles come from the shared lesson definition, so the step keys used in
        /// the switches below must match its keys.
        /// </summary>
        public LessonDef Lesson => BenchEdgeLessonDef.Lesson;

        /// <summary>
        /// `Help` deletes and recreates every section set with exactly this name, so repeated help
        /// never leaves duplicates behind for `PitSet` to pick up.
        /// </summary>
        private const string SetName = "Hệ tuyến KH moong";

        /// <summary>
        /// Snapshot of the drawing built by `Read`. `Plan` is null whenever `Run` is null, and
        /// `Rings` pairs each curve's ObjectId with its handle string.
        /// </summary>
        private sealed class State
        {
            public SurfaceDefinition? Terrain;
            public BenchRunRecord? Run;
            public SurfaceDefinition? Plan;
            public List<SurfaceDefinition> Defs = new List<SurfaceDefinition>();
            public List<(Autodesk.AutoCAD.DatabaseServices.ObjectId Id, string Handle)> Rings = new List<(Autodesk.AutoCAD.DatabaseServices.ObjectId, string)>();
        }

        /// <summary>
        /// `Plan` is the stored surface whose name equals the run's `EffectiveSurfaceName`. It
        /// stays null if no run was found or no surface has that name. Ring handles are compared
        /// case-insensitively when the run lookup matches them.
        /// </summary>
        private static State Read(Database db)
        {
            State s = new State();
            s.Defs = SurfaceStore.List(db);
            s.Terrain = BenchLessonKit.Terrain(s.Defs, "DEMO-TK3-MEP");
            s.Rings = BenchLessonKit.CurvesOnLayer(db, "DEMO-TK3-MEP");
            HashSet<string> handles = new HashSet<string>(s.Rings.Select(r => r.Handle), StringComparer.OrdinalIgnoreCase);
            s.Run = BenchLessonKit.RunWith(db, s.Defs, handles, 4, "DEMO-TK3-MEP");
            s.Plan = s.Run == null ? null : s.Defs.FirstOrDefault(d => d.Name == s.Run.Options.EffectiveSurfaceName);
            return s;
        }

        /// <summary>
        /// Returns one flag per step key. Every step after the first needs both `Run` and `Plan`,
        /// except `hetuyen`, which only asks for any section set crossing the pit.
        /// </summary>
        public Dictionary<string, bool> Check(Autodesk.AutoCAD.ApplicationServices.Document doc)
        {
            Database db = doc.Database;
            State s = Read(db);
            bool both = s.Run != null && s.Plan != null;
            return new Dictionary<string, bool>
            {
                ["bemat"] = s.Terrain != null,
                ["botang"] = both,
                ["taluy"] = both && s.Run!.Options.Taluy && Math.Abs(s.Run.Taluy.Step - 3) < 0.05 && TickCount(db, s.Run.Period) > 0,
                ["hetuyen"] = PitSet(db, null) != null,
                ["matcat"] = both && PitSet(db, s) != null,
                ["khoiluong"] = both && BenchLessonKit.HasTable(db, s.Run!.Options.Terrain, s.Plan!.Name),
            };
        }

        /// <summary>
        /// Counts every curve in model space on the taluy layer for the given period, compared
        /// case-insensitively. It uses a read-only open-close transaction and changes nothing.
        /// </summary>
        private static int TickCount(Database db, string? period)
        {
            string layer = BenchEdgeCommands.TaluyLayer(period);
            int n = 0;
            using (Transaction tr = db.TransactionManager.StartOpenCloseTransaction())
            {
                foreach (Autodesk.AutoCAD.DatabaseServices.ObjectId id in (BlockTableRecord)tr.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(db), OpenMode.ForRead))
                {
                    if (!(tr.GetObject(id, OpenMode.ForRead) is Curve c)) continue;
                    if (c.Layer.Equals(layer, StringComparison.OrdinalIgnoreCase)) n++;
                }
                tr.Commit();
            }
            return n;
        }

        /// <summary>Bộ tuyến cắt qua moong đào kế hoạch: ≥5 tuyến có cắt qua phần giữa moong.</summary>
        private static SectionSet? PitSet(Database db, State? drawn)
        {
            // The last ring in the level list is the innermost one, so a line only counts if it
            // reaches the pit floor area, not merely the outer benches.
            List<(double x, double y)> inner = BenchEdgeLessonDef.Ring(BenchEdgeLessonDef.Levels.Count - 1); // moong (lớp trong)
            foreach (SectionSet set in SectionService.ListRaw(db))
            {
                // When a drawn state is given, a set qualifies only if it has sections drawn for
                // both the run's terrain and the planned surface.
                if (drawn != null && (!set.DrawnSurfaces().Contains(drawn.Run!.Options.Terrain) || !set.DrawnSurfaces().Contains(drawn.Plan!.Name))) continue;
                // In the drawn case only lines that already have a `Frame` are counted, so a set
                // whose sections were never drawn fails.
                int n = set.Lines.Count(l => (drawn == null || l.Frame != null) && CrossesPit(l, inner));
                // The first qualifying set in `ListRaw` order wins. Fewer than five crossing lines
                // rejects the set.
                if (n >= 5) return set;
            }
            return null;
        }

        /// <summary>
        /// Tests each polyline segment by sampling points along it and checking whether any sample
        /// falls inside the inner ring. No exact intersection is computed.
        /// </summary>
        private static bool CrossesPit(SectionLine l, List<(double x, double y)> inner)
        {
            for (int i = 1; i < l.Points.Count; i++)
            {
                double x1 = l.Points[i - 1][0], y1 = l.Points[i - 1][1], x2 = l.Points[i][0], y2 = l.Points[i][1];
                double len = Math.Sqrt((x2 - x1) * (x2 - x1) + (y2 - y1) * (y2 - y1));
                // Samples are about 5 drawing units apart. A 23-unit segment gives steps = 4, so
                // both ends and three inner points are tested 5.75 apart. A 3-unit segment gives
                // steps = 1, so only its two ends are tested.
                int steps = Math.Max(1, (int)(len / 5));
                for (int k = 0; k <= steps; k++)
                    if (DemoTerrain.PointInPolygon(x1 + (x2 - x1) * k / steps, y1 + (y2 - y1) * k / steps, inner)) return true;
            }
            return false;
        }

        /// <summary>
        /// Reorders draw order so the curves the learner must pick next are on top: the bench rings
        /// for `botang` and `taluy`, the axis and extraction-boundary layers for `hetuyen`.
        /// </summary>
        public void Entered(Autodesk.AutoCAD.ApplicationServices.Document doc, LessonStep step)
        {
            switch (step.Key)
            {
                case "botang":
                case "taluy": BenchLessonKit.MoveToTop(doc, l => l.Equals("DEMO-TK3-MEP", StringComparison.OrdinalIgnoreCase)); break;
                case "hetuyen": BenchLessonKit.MoveToTop(doc, l => l.Equals("DEMO-TK3-TRUC", StringComparison.OrdinalIgnoreCase) || l.StartsWith("KH-BIEN_KHAI_THAC", StringComparison.OrdinalIgnoreCase)); break;
            }
        }

        /// <summary>
        /// Performs a step for the learner. The document lock covers both the state read and every
        /// write, because each case adds or deletes entities.
        /// </summary>
        public void Help(Autodesk.AutoCAD.ApplicationServices.Document doc, LessonStep step)
        {
            Database db = doc.Database;
            using (doc.LockDocument())
            {
                State s = Read(db);
                switch (step.Key)
                {
                    case "bemat": BenchLessonKit.BuildTerrain(doc, "DEMO-TK3-MEP"); break;
                    case "botang":
                    {
                        SurfaceDefinition terrain = s.Terrain ?? throw new UserException("Chưa có bề mặt hiện trạng — làm bước 1 trước.");
                        // Fewer than four rings on the lesson layer means the demo geometry is
                        // missing, so the bench build is refused rather than run on a partial set.
                        if (s.Rings.Count < 4) throw new UserException("Không thấy các mép tầng trên layer DEMO-TK3-MEP — tạo lại tệp demo của bài.");
                        List<BenchLineInput> lines = BenchEdgeCommands.ReadLines(db, s.Rings.Select(r => r.Id));
                        BenchEdgeOptions opt = new BenchEdgeOptions
                        {
                            Terrain = terrain.Name, Kind = BenchEdgeKind.Crest, Height = 10, FaceAngle = 65,
                            Side = BenchSide.Auto, Mode = ComposeMode.Cut, Period = "2027", ExtendToTerrain = true, Taluy = true, Labels = true,
                        };
                        TaluyOptions taluy = new TaluyOptions();
                        // `SaveRun` must follow `Execute`, because the saved run is what `Read`
                        // finds later as `Run`. Without it every later step would report that step
                        // 2 was not done.
                        BenchEdgeCommands.Execute(doc, lines, opt, taluy);
                        BenchEdgeCommands.SaveRun(doc, opt, taluy, lines, null);
                        break;
                    }
                    case "taluy":
                    {
                        BenchRunRecord run = s.Run ?? throw new UserException("Chưa có Bờ tầng KH — làm bước 2 trước.");
                        // Source curves are re-resolved from their stored handles, and handles
                        // that no longer resolve to an object are dropped silently.
                        List<Autodesk.AutoCAD.DatabaseServices.ObjectId> ids = run.Sources.Select(x => DesignCommands.IdOf(db, x.Handle)).Where(id => !id.IsNull).ToList();
                        List<BenchLineInput> lines = BenchEdgeCommands.ReadLines(db, ids);
                        BenchEdgeOptions opt = run.Options; opt.Taluy = true;
                        // The recorded taluy settings are reused when `Validate` returns null.
                        // Otherwise a fresh `TaluyOptions` is used.
                        TaluyOptions taluy = run.Taluy.Validate() == null ? run.Taluy : new TaluyOptions();
                        // The step is forced to 3 because `Check` and `Verify` accept only a taluy
                        // step within 0.05 of 3.
                        taluy.Step = 3;
                        BenchEdgeCommands.Execute(doc, lines, opt, taluy);
                        BenchEdgeCommands.SaveRun(doc, opt, taluy, lines, null);
                        break;
                    }
                    case "hetuyen":
                    {
                        if (s.Run == null || s.Plan == null) throw new UserException("Chưa có bề mặt kế hoạch — làm bước 2 trước.");
                        // Deletes every set with this name, not only the first, before a new one
                        // is made.
                        foreach (SectionSet old in SectionService.ListRaw(db).Where(x => x.Name == SetName))
                            SectionService.DeleteSet(doc, old);
                        (Autodesk.AutoCAD.DatabaseServices.ObjectId Id, string Handle) axis = BenchLessonKit.CurvesOnLayer(db, "DEMO-TK3-TRUC").FirstOrDefault();
                        // Bài có bản trục vẽ sẵn (an toàn nếu thiếu layer): dùng nó.
                        List<(double x, double y)> poly = axis.Id.IsNull
                            ? BenchEdgeLessonDef.Axis.ToList()
                            : BenchLessonKit.Vertices(db, axis.Id).Select(p => (p.Item1, p.Item2)).ToList();
                        // When the axis layer has no curve, the default tuple has a null `Id` and
                        // a null `Handle`. The poly then comes from the lesson's `Axis`
                        // coordinates, and an empty handle is passed on.
                        SectionSet set = new SectionSet
                        {
                            Name = SetName, Spacing = 20, LeftWidth = 360, RightWidth = 360,
                            Before = s.Run.Options.Terrain, After = s.Plan.Name,
                        };
                        // A closed extraction boundary around the pit, if one exists, becomes the
                        // set's calculation boundary with `EdgeSplit` off. `Verify` later requires
                        // `HasBoundary` on the set.
                        var edge = OuterDaylight(db, s.Run.Period);
                        if (edge != null) { set.BoundaryHandle = edge.Value.Handle; set.Boundary = edge.Value.Pts.Select(p => new[] { p.x, p.y }).ToList(); set.EdgeSplit = false; }
                        SectionService.CreateFromAxis(doc, set, poly, axis.Handle ?? "");
                        break;
                    }
                    case "matcat":
                    {
                        if (s.Run == null || s.Plan == null) throw new UserException("Chưa có bề mặt kế hoạch — làm bước 2 trước.");
                        // Uses any set with at least five lines crossing the pit, not necessarily
                        // the one named `SetName`.
                        SectionSet set = PitSet(db, null) ?? throw new UserException("Chưa có hệ tuyến cắt qua moong — làm bước 4 trước.");
                        BenchLessonKit.DrawSections(doc, set, s.Run.Options.Terrain, s.Plan.Name);
                        break;
                    }
                    case "khoiluong":
                    {
                        if (s.Run == null || s.Plan == null) throw new UserException("Chưa có bề mặt kế hoạch — làm bước 2 trước.");
                        // When no qualifying set exists, an empty name is passed.
                        BenchLessonKit.InsertVolume(doc, s.Run.Options.Terrain, s.Plan.Name, PitSet(db, null)?.Name ?? "");
                        break;
                    }
                    // Any step key not handled above has no automatic action and reports that to
                    // the learner.
                    default: throw new UserException($"Bước \"{step.Title}\" chưa có làm giúp.");
                }
            }
        }

        /// <summary>Vòng kín lớn nhất trên layer biên khai thác của kỳ, bao tâm moong — handle + toạ độ. null nếu không có.</summary>
        private static (string Handle, List<(double x, double y)> Pts)? OuterDaylight(Database db, string? period)
        {
            // Among closed curves on the period's extraction-boundary layer, keeps the one with
            // the largest area that has at least three vertices and contains the lesson's pit
            // center.
            string layer2027 = BenchEdgeCommands.DaylightLayer(period);
            (string Handle, List<(double x, double y)> Pts)? outer = null;
            // The best area starts at 0 and a ring must strictly exceed it, so a ring whose
            // computed area is not positive never becomes the result.
            double bestA = 0;
            using (Transaction tr = db.TransactionManager.StartOpenCloseTransaction())
            {
                foreach (Autodesk.AutoCAD.DatabaseServices.ObjectId id in (BlockTableRecord)tr.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(db), OpenMode.ForRead))
                {
                    if (!(tr.GetObject(id, OpenMode.ForRead) is Curve c)) continue;
                    if (!(c.Layer.Equals(layer2027, StringComparison.OrdinalIgnoreCase) && c.Closed)) continue;
                    var pts = DrawHelper.Xy(c, tr);
                    if (pts == null || pts.Count < 3 || !DemoTerrain.PointInPolygon(BenchEdgeLessonDef.Center.x, BenchEdgeLessonDef.Center.y, pts)) continue;
                    double a = Polygon2D.Area(pts);
                    if (a > bestA) { bestA = a; outer = (c.Handle.ToString(), pts); }
                }
                tr.Commit();
            }
            return outer;
        }

        /// <summary>
        /// Estimator passed to the volume helper. It hands the surface lookup function to the
        /// lesson's `EstimateCut` with both extra arguments at 0.5.
        /// </summary>
        private static double Estimate(Func<double, double, double?> t) => BenchEdgeLessonDef.EstimateCut(t, 0.5, 0.5);

        /// <summary>
        /// Builds readable summary lines. Any exception is logged and whatever lines were already
        /// added are still returned.
        /// </summary>
        public List<string> Summary(Autodesk.AutoCAD.ApplicationServices.Document doc)
        {
            List<string> L = new List<string>();
            try
            {
                Database db = doc.Database;
                State s = Read(db);
                L.Add(string.Format("Đáp án: 5 mép tầng −100 … −140, chân tầng lùi {0} m (H / tan α), đáy moong kế hoạch {1:0}.",
                    BenchEdgeLessonDef.Run.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture), BenchEdgeLessonDef.Floor));
                L.Add(string.Format("Anh/chị dựng Bờ tầng KH với {0} mép tầng; vạch taluy cách {1} m.",
                    s.Run?.Sources.Count ?? 0, (s.Run?.Taluy.Step ?? 0).ToString("0.##", System.Globalization.CultureInfo.InvariantCulture)));
                var est = BenchLessonKit.Volumes(doc, s.Run, s.Plan, Estimate);
                if (est != null)
                {
                    (double cut, double fill) = est.Value;
                    // The difference is a percentage of the estimate. For example, cut 110000 and
                    // estimate 100000 give +10.0 %. An estimate of zero or less gives 0 instead of
                    // dividing by it.
                    double err = fill > 0 ? (cut - fill) / fill * 100 : 0;
                    L.Add("Khối lượng đào kế hoạch (TIN chồng TIN): " + VolumeService.N(cut) + " m³ — đáp số ước tính của bài ≈ " + VolumeService.N(fill) + " m³ (chênh " + err.ToString("+0.0;-0.0", System.Globalization.CultureInfo.InvariantCulture) + " %).");
                    // The 15 % limit here matches the ±0.15 limit in `Verify`, so the summary's
                    // verdict agrees with the graded check.
                    L.Add(Math.Abs(err) <= 15 ? "→ Sát đáp số: mép tầng, H, α và bề mặt gốc đúng. Bảng khối lượng theo mặt cắt nên chênh với TIN ít (TT 34 Điều 12.1 — mặt cắt cách ≤ 20 m)." : "→ Lệch nhiều: xem lại đã chọn đủ 5 mép chưa, H / α, kiểu Đào, bề mặt địa hình gốc (chỉ kỳ 1).");
                }
            }
            catch (Exception ex) { Log.Error("Tổng kết bài TK3", ex); }
            return L;
        }

        /// <summary>
        /// Produces one pass/fail line per graded item, in the same order as the lesson steps.
        /// Items stay independent, so a missing run fails several lines without throwing.
        /// </summary>
        public List<(bool ok, string message)> Verify(Autodesk.AutoCAD.ApplicationServices.Document doc)
        {
            Database db = doc.Database;
            State s = Read(db);
            List<(bool, string)> R = new List<(bool, string)>();

            // Source curve elevations are rounded to two decimals and sorted from high to low. The
            // comparison below is order-sensitive, so it passes only when `Levels` is stored in
            // that same descending order with no missing or extra rings.
            List<double> levels = s.Run == null
                ? new List<double>()
                : BenchEdgeCommands.ReadLines(db, s.Run.Sources.Select(x => DesignCommands.IdOf(db, x.Handle)).Where(id => !id.IsNull)).Select(l => Math.Round(l.Z, 2)).OrderByDescending(z => z).ToList();
            R.Add((levels.SequenceEqual(BenchEdgeLessonDef.Levels.Select(z => Math.Round(z, 2))), $"Bờ tầng KH: {levels.Count} mép tầng, cos {string.Join(" / ", levels.Select(z => z.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture)))} (chờ −100 … −140)"));

            // NaN stays when there is no plan, the TIN has no Z at the center, or the surface
            // build throws `UserException`. Any comparison with NaN is false, so the check fails
            // and the message shows NaN.
            double floorZ = double.NaN;
            if (s.Plan != null) try { if (SurfaceService.GetOrBuild(doc, s.Plan).Tin.TryGetZ(BenchEdgeLessonDef.Center.x, BenchEdgeLessonDef.Center.y, out double z)) floorZ = z; } catch (UserException) { }
            R.Add((Math.Abs(floorZ - BenchEdgeLessonDef.Floor) < 0.05, FormattableString.Invariant($"cos đáy moong kế hoạch tại tâm {floorZ:0.00} (chờ {BenchEdgeLessonDef.Floor:0.00})")));

            // Uses the same tick count as `Check`, so an unrun taluy step yields 0 ticks and
            // fails.
            int ticks = s.Run == null ? 0 : TickCount(db, s.Run.Period);
            R.Add((s.Run != null && Math.Abs(s.Run.Taluy.Step - 3) < 0.05 && ticks > 0, FormattableString.Invariant($"taluy: khoảng cách vạch {s.Run?.Taluy.Step:0.##} m (chờ 3), {ticks} vạch")));

            // Counts every curve on the boundary layer, open or closed. The check also needs a
            // closed ring around the pit center from `OuterDaylight`.
            int daylight = 0;
            if (s.Run != null)
            {
                string layer2027 = BenchEdgeCommands.DaylightLayer(s.Run.Period);
                using (Transaction tr = db.TransactionManager.StartOpenCloseTransaction())
                {
                    foreach (Autodesk.AutoCAD.DatabaseServices.ObjectId id in (BlockTableRecord)tr.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(db), OpenMode.ForRead))
                    {
                        if (!(tr.GetObject(id, OpenMode.ForRead) is Curve c)) continue;
                        if (c.Layer.Equals(layer2027, StringComparison.OrdinalIgnoreCase)) daylight++;
                    }
                    tr.Commit();
                }
            }
            // Requires a run, because without one the boundary layer name is not resolved.
            bool daylightOuter = s.Run != null && OuterDaylight(db, s.Run.Period) != null;
            R.Add((daylight > 0 && daylightOuter, $"biên khai thác: {daylight} đường, có vòng kín bao moong: {(daylightOuter ? "có" : "KHÔNG")}"));

            // `PitSet` is called without drawn state here, so this item grades the section set
            // itself, including whether a calculation boundary was attached.
            SectionSet? set = PitSet(db, null);
            R.Add((set != null && set.HasBoundary, $"hệ tuyến \"{set?.Name}\": {set?.Lines.Count ?? 0} tuyến, tới biên tính: {(set?.HasBoundary == true ? "có" : "không")}"));
            // The drawn-state variant only accepts a set whose pit-crossing lines have frames for
            // both surfaces.
            R.Add((s.Run != null && s.Plan != null && PitSet(db, s) != null, "mặt cắt hiện trạng ↔ kế hoạch đã vẽ"));
            {
                var est = BenchLessonKit.Volumes(doc, s.Run, s.Plan, Estimate);
                if (est != null)
                {
                    (double cut, double fill) = est.Value;
                    // A fraction here rather than the percentage used in `Summary`. For example,
                    // cut 90000 against estimate 100000 gives −0.10, inside the ±0.15 band.
                    double err = fill > 0 ? (cut - fill) / fill : 0;
                    R.Add((Math.Abs(err) <= 0.15, FormattableString.Invariant($"khối lượng đào KH {cut:0} m³, ước tính {fill:0} m³, chênh {err * 100:+0.0;-0.0} % (cho phép ±15 %)")));
                }
                else R.Add((false, "không tính được khối lượng kế hoạch"));
                R.Add((s.Run != null && s.Plan != null && BenchLessonKit.HasTable(db, s.Run.Options.Terrain, s.Plan.Name), "bộ bảng khối lượng hiện trạng → kế hoạch đã chèn"));
                return R;
            }
        }

        /// <summary>
        /// Adds the lesson's demo geometry in a single transaction, so either everything is
        /// committed or nothing is. Layers are ensured with fixed color indexes before any entity
        /// is placed on them.
        /// </summary>
        public void DrawExtras(Database db, DemoData data)
        {
            using (Transaction tr = db.TransactionManager.StartTransaction())
            {
                Autodesk.AutoCAD.DatabaseServices.ObjectId layerMep = DemoDrawingBuilder.EnsureLayer(db, tr, "DEMO-TK3-MEP", 5);
                Autodesk.AutoCAD.DatabaseServices.ObjectId layerTruc = DemoDrawingBuilder.EnsureLayer(db, tr, "DEMO-TK3-TRUC", 6);
                Autodesk.AutoCAD.DatabaseServices.ObjectId layerText = DemoDrawingBuilder.EnsureLayer(db, tr, "DEMO-GHICHU", 2);
                Autodesk.AutoCAD.DatabaseServices.ObjectId ts = DrawHelper.EnsureTextStyle(db, tr);
                BlockTableRecord ms = (BlockTableRecord)tr.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(db), OpenMode.ForWrite);
                // `SetDatabaseDefaults` runs before `LayerId` is assigned. In the opposite order
                // the defaults would reset the layer to the current one.
                void Add(Entity n, Autodesk.AutoCAD.DatabaseServices.ObjectId layer) { n.SetDatabaseDefaults(db); n.LayerId = layer; ms.AppendEntity(n); tr.AddNewlyCreatedDBObject(n, true); }
                for (int i = 0; i < BenchEdgeLessonDef.Levels.Count; i++)
                {
                    // One closed ring per planned level, drawn from outermost to innermost in
                    // `Levels` order. The last ring is the inner ring that `PitSet` tests against.
                    List<(double x, double y)> pts = BenchEdgeLessonDef.Ring(i);
                    Polyline pl = new Polyline();
                    for (int k = 0; k < pts.Count; k++) pl.AddVertexAt(k, new AcBr.Point2d(pts[k].x, pts[k].y), 0, 0, 0);
                    pl.Closed = true;
                    // The level is stored as the polyline's elevation. `Verify` reads it back as
                    // each source line's Z.
                    pl.Elevation = BenchEdgeLessonDef.Levels[i];
                    Add(pl, layerMep);
                    // The label is anchored at the vertex a quarter of the way through the ring's
                    // list and offset by (+2, −5), so labels follow the rings' shapes.
                    var lab = pts[pts.Count / 4];
                    Add(new DBText { Position = new AcBr.Point3d(lab.x + 2, lab.y - 5, 0), Height = 2.5, TextStyleId = ts, TextString = "mép KH " + BenchRows.Level(BenchEdgeLessonDef.Levels[i]) }, layerText);
                }
                // The axis is drawn on its own layer, which the `hetuyen` help step reads back as
                // the section axis before falling back to the stored coordinates.
                Polyline axis = new Polyline();
                for (int i = 0; i < BenchEdgeLessonDef.Axis.Count; i++) axis.AddVertexAt(i, new AcBr.Point2d(BenchEdgeLessonDef.Axis[i].x, BenchEdgeLessonDef.Axis[i].y), 0, 0, 0);
                axis.ConstantWidth = 1;
                Add(axis, layerTruc);
                var an = BenchEdgeLessonDef.Axis[0];
                Add(new DBText { Position = new AcBr.Point3d(an.x + 3, an.y + 2, 0), Height = 3, TextStyleId = ts, TextString = "Trục mặt cắt TK3" }, layerText);
                tr.Commit();
            }
        }

        /// <summary>
        /// This lesson writes no companion files and always returns an empty list.
        /// </summary>
        public IReadOnlyList<string> WriteFiles(string folder, string baseName, DemoData data) => Array.Empty<string>();
    }
}
