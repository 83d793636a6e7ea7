/*
 * Rebuilds one planning period's bench design from every open polyline stored for that period. Run
 * reads the picked line and offers pre-filled parameters from Prepare in a dialog. Apply then
 * saves the parameters in a drawing dictionary keyed by period and line handle. Execute builds
 * each stored bench against the base terrain TIN and merges all cut slopes and all fill slopes
 * into two envelopes. It draws their 3D points and breaklines, then saves and rebuilds composite
 * surfaces chained onto the terrain. Last it draws crest, toe, tick, label and daylight lines
 * clipped to cut or fill zones, and computes volumes. Each drawing pass collects its old tagged
 * entities first and erases them only after the new ones are committed.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;
using DraneVik.Plugin.Core;
using DraneVik.Plugin.Features.Layers.Logic;
using DraneVik.Plugin.Features.OpenPit.Logic;
using DraneVik.Plugin.Features.OpenPit.UI;
using DraneVik.Plugin.Core.Geometry;

namespace DraneVik.Plugin.Features.OpenPit
{
    /// <summary>
    /// ZALDELIA_LT_TANGKH — THIẾT KẾ TẦNG: chọn polyline MẶT TẦNG thiết kế (mép / tim mặt tầng — hở)
    /// → hộp thoại tham số → lưu theo kỳ kế hoạch rồi dựng lại cả kỳ: sườn đào / sườn đắp các
    /// tầng, bề mặt kế hoạch ghép trên nền, đường mép / chân taluy, vạch taluy, biên đào / đắp,
    /// nhãn cos và khối lượng so với nền. Đối tượng vẽ của kỳ được xóa sau khi vẽ lại.
    /// </summary>
    public sealed class BenchPlanCommands
    {
        /// <summary>
        /// Command name; it also prefixes the log line written at the end of Execute.
        /// </summary>
        public const string Command = "ZALDELIA_LT_TANGKH";
        /// <summary>
        /// Settings key for the last confirmed bench options; Run saves under it and Prepare reads
        /// it back.
        /// </summary>
        public const string SettingsName = "thiet-ke-tang";
        /// <summary>
        /// Drawing dictionary holding one BenchPlanRecord per line and period, under keys built by
        /// Key.
        /// </summary>
        public const string Dict = "ZALDELIA_TANG_KH";
        private const string NoSurfaceMessage =
            "Bản vẽ chưa có bề mặt nào. Tạo bề mặt địa hình đầu kỳ trước: ZALDELIA Bản đồ → Bản đồ → Bề mặt & đồng mức → Tạo bề mặt (ZALDELIA_LT_TAO).";

        /// <summary>
        /// Per-period layer for the merged cut-slope points and breaklines; the composite surface
        /// reads them as its point and breakline source.
        /// </summary>
        public static string CutLayer(string period) => "KH-TANG_DAO_3D-" + period;
        /// <summary>
        /// Fill-slope counterpart of CutLayer; the conflict check in Execute accepts a composite
        /// whose only breakline layer is either of the two.
        /// </summary>
        public static string FillLayer(string period) => "KH-TANG_DAP_3D-" + period;
        /// <summary>
        /// Layer for daylight lines where the plan surface rises above terrain; the cut daylight
        /// layer comes from BenchEdgeCommands.
        /// </summary>
        public static string FillDaylightLayer(string period) => "KH-BIEN_DAP-" + period;
        /// <summary>
        /// DrawHelper tag for the 3D slope geometry of a period; Execute collects entities with
        /// this tag to erase them after redrawing.
        /// </summary>
        private static string DesignTag(string period) => "KH_TANG3D|" + period;
        /// <summary>
        /// DrawHelper tag for the plan linework (edges, ticks, labels, daylight) of a period, kept
        /// apart from the 3D tag so each pass replaces only its own entities.
        /// </summary>
        private static string PlanTag(string period) => "KH_TANG|" + period;

        [CommandMethod(Command)]
        public void Run() => CommandGuard.Run(Command, ed =>
        {
            var doc = Application.DocumentManager.MdiActiveDocument;
            var db = doc.Database;
            // Surfaces whose names start with this command's prefix are left out, so a bench plan
            // can never be offered or used as its own terrain.
            var surfaces = SurfaceStore.List(db).Select(d => d.Name).Where(n => !IsOwnSurface(n)).ToList();
            if (surfaces.Count == 0) throw new UserException(NoSurfaceMessage);

            var peo = new PromptEntityOptions(
                "\nChọn đường MẶT TẦNG (mép hoặc tim mặt tầng — polyline / 3DPOLY hở, vd nối 2 điểm có cos): ");
            peo.SetRejectMessage("\nChỉ chọn polyline (LWPOLYLINE / 2D / 3D).");
            peo.AddAllowedClass(typeof(Polyline), true);
            peo.AddAllowedClass(typeof(Polyline2d), true);
            peo.AddAllowedClass(typeof(Polyline3d), true);
            var per = ed.GetEntity(peo);
            // Cancelling the pick ends the command with nothing saved.
            if (per.Status != PromptStatus.OK) return;

            // The handle string is the line's identity in the stored records; TryId parses it back
            // as hexadecimal.
            var handle = per.ObjectId.Handle.ToString();
            // ReadLine returns the vertices with their Z values plus a closed flag; a closed line
            // has no start and end to grade between.
            var (pts, closed) = TrenchCommands.ReadLine(db, per.ObjectId);
            if (closed) throw new UserException(
                "Thiết kế tầng cần đường HỞ (mép / tim mặt tầng từ đầu tới cuối tầng) — " +
                "đường đã chọn là đường kín.");
            // At least two vertices are needed for a chainage, a drawing direction and two end
            // levels.
            if (pts.Count < 2) throw new UserException("Đường đã chọn không đủ 2 đỉnh.");
            var o = Prepare(doc, handle, pts, surfaces);
            var taluy = LoadTaluy();
            // Chainage is the cumulative plan length per vertex, e.g. (0,0),(3,4),(3,10) gives 0,
            // 5, 11, so the total passed to the dialog is 11.
            var chain = TrenchDesign.Chainage(pts.Select(p => (p.X, p.Y)).ToList());
            var total = chain[^1];
            // Counts other lines already stored in the same period; this line's own record is
            // excluded so re-editing it does not count itself.
            var existing = Records(db).Count(r => r.Handle != handle && r.Options.Period == o.Period);
            var run = BenchPlanDialog.Show(o, taluy, surfaces, total, BenchPlan.HasOwnCos(pts),
                pts[0].Z, pts[^1].Z, existing);
            // A null result means the dialog was cancelled; nothing is saved or rebuilt.
            if (run == null) return;
            (o, taluy) = run.Value;
            // Settings are saved before Apply, so they are remembered even if the rebuild then
            // throws.
            SettingsStore.Save(SettingsName, o);   // nhớ tham số cuối cùng lần sau
            SettingsStore.Save("taluy", taluy);
            // Apply stores the record and rebuilds the whole period, not just this line.
            var report = Apply(doc, handle, o, taluy);
            foreach (var w in report.Warnings) ed.WriteMessage("\n[ZALDELIA] ⚠ " + w);
            ed.WriteMessage("\n[ZALDELIA] " + report.Message + "\n");
        });

        /// <summary>Lưu tham số tầng của đường vào kỳ kế hoạch rồi dựng lại cả kỳ.</summary>
        internal static BenchPlanReport Apply(Document doc, string handle,
            BenchPlanOptions o, TaluyOptions taluy)
        {
            // Validate returns an error text or null; the property pattern throws only for a
            // non-null text.
            if (o.Validate() is { } why) throw new UserException(why);
            // Normalising the period, e.g. " 2027q4" to "2027Q4", keeps dictionary keys, layer
            // names and surface names consistent across runs.
            o.Period = o.Period.Trim().ToUpperInvariant();
            if (!LayerStandard.IsPeriod(o.Period))
                throw new UserException($"Kỳ \"{o.Period}\" không hợp lệ (vd 2027, 2026Q4, 2027T03).");
            var db = doc.Database;
            // Dictionary writes happen under a document lock; the lock is released before Execute,
            // which takes its own locks per phase.
            using (doc.LockDocument())
            {
                // When a line moves to another period its old record is removed, so a line is
                // stored under only one period; only the new period is rebuilt below.
                foreach (var r in Records(db).Where(r => r.Handle == handle && r.Options.Period != o.Period))
                    DwgJsonStore.Delete(db, Dict, Key(r.Options.Period, r.Handle));   // kỳ đổi — bỏ dòng cũ
                // Saving again under the same key replaces the line's earlier record for this
                // period.
                DwgJsonStore.Save(db, Dict, Key(o.Period, handle),
                    new BenchPlanRecord { Handle = handle, Options = o.Clone() });
            }

            // The terrain chosen for this line becomes the base for every bench of the period.
            return Execute(doc, o.Period, o.Terrain, taluy);
        }

        /// <summary>
        /// Lists records of every period; callers filter by period or handle.
        /// </summary>
        internal static List<BenchPlanRecord> Records(Database db) =>
            DwgJsonStore.List<BenchPlanRecord>(db, Dict);

        /// <summary>
        /// Record key, e.g. period "2027" and handle "2A3F" give "2027|2A3F".
        /// </summary>
        private static string Key(string period, string handle) => period + "|" + handle;

        /// <summary>
        /// Ordinal prefix test on the name given to this command's own plan surfaces.
        /// </summary>
        private static bool IsOwnSurface(string name) => name.StartsWith("KH tầng ", StringComparison.Ordinal);

        private static TaluyOptions LoadTaluy()
        {
            var t = SettingsStore.Load<TaluyOptions>("taluy");
            // Stored slope-tick settings that fail validation are replaced by defaults instead of
            // being passed to the dialog.
            return t.Validate() == null ? t : new TaluyOptions();
        }

        /// <summary>
        /// Gợi ý cho hộp thoại: tham số ĐÃ LƯU của đường (ưu tiên kỳ đang nhớ); đường chưa lưu →
        /// tham số lần trước, nền là bề mặt phủ đầu / cuối đường, cos hai đầu lấy từ đường (nếu
        /// đường có cos) hoặc ước theo địa hình.
        /// </summary>
        private static BenchPlanOptions Prepare(Document doc, string handle, List<P3> pts,
            List<string> surfaces)
        {
            var db = doc.Database;
            // Ordering by a boolean descending puts the record whose period equals the last-used
            // period first; otherwise the first stored record of this line wins.
            var saved = Records(db).Where(r => r.Handle == handle)
                           .OrderByDescending(r => r.Options.Period == SettingsStore.Load<BenchPlanOptions>(SettingsName).Period)
                           .FirstOrDefault();
            // A line with no stored record starts from the last confirmed options.
            var o = saved?.Options.Clone() ?? SettingsStore.Load<BenchPlanOptions>(SettingsName);
            // Invalid options, from either source, fall back to defaults.
            if (o.Validate() != null) o = new BenchPlanOptions();
            // A stored record whose terrain still exists is returned untouched; the choices below
            // run only when the terrain is missing or nothing was stored.
            if (saved != null && surfaces.Contains(o.Terrain)) return o;   // đã lưu: giữ nguyên

            var p0 = pts[0];
            var p1 = pts[^1];
            var defs = SurfaceStore.List(db);
            // Ưu tiên bề mặt phủ đầu / cuối đường: nền đang nhớ → nền bờ tầng → bề mặt "Trước"
            // của khối lượng → bề mặt không ghép → mọi bề mặt.
            var candidates = new List<string>
            {
                o.Terrain,
                SettingsStore.Load<BenchEdgeOptions>("bo-tang").Terrain,
                VolumeService.LoadLast(db).Before,
            };
            // Candidates are tried in list order: the remembered terrain, the bench-edge terrain,
            // the volume "Before" surface, then non-composite surfaces and finally all surfaces.
            candidates.AddRange(defs.Where(d => !d.IsComposite).Select(d => d.Name));
            candidates.AddRange(surfaces);
            // Distinct and the membership test drop duplicates, blanks and own surfaces; Covers
            // builds each TIN, so FirstOrDefault stops at the first surface that covers either
            // end.
            var covering = candidates.Where(surfaces.Contains).Distinct()
                .FirstOrDefault(n => Covers(doc, defs.First(d => d.Name == n), p0, p1));
            if (covering != null) o.Terrain = covering;
            else if (!surfaces.Contains(o.Terrain))
                o.Terrain = surfaces.FirstOrDefault(n => !n.StartsWith("KH ", StringComparison.Ordinal)) ?? surfaces[0];
            // For a stored record only the terrain is re-chosen; its level settings stay as saved.
            if (saved != null) return o;

            var own = BenchPlan.HasOwnCos(pts);
            // New lines start in drawn direction; Execute reverses the vertices when this flag is
            // set.
            o.Reverse = false;   // hướng vẽ gốc; đổi được trong hộp thoại
            if (own)
            {
                // A line carrying its own elevations defaults to using them, and its end levels
                // are shown rounded to 2 decimals.
                o.CosMode = BenchCosMode.Existing;
                o.StartZ = Math.Round(p0.Z, 2);   // hiện sẵn; "cos sẵn của đường" luôn dùng
                o.EndZ = Math.Round(p1.Z, 2);     // cos thực của hai đầu đường
            }
            else
            {
                // Without own elevations the mixed mode has nothing to read from the line, so it
                // becomes Fixed.
                if (o.CosMode == BenchCosMode.ExistingOrGround) o.CosMode = BenchCosMode.Fixed;
                var ground = defs.FirstOrDefault(d => d.Name == o.Terrain);
                if (ground != null)
                {
                    try
                    {
                        // End levels are sampled from the terrain TIN and rounded to 0.1; an end
                        // outside the TIN keeps the previous value.
                        var tin = SurfaceService.GetOrBuild(doc, ground).Tin;
                        if (tin.TryGetZ(p0.X, p0.Y, out var g0)) o.StartZ = Math.Round(g0, 1);
                        if (tin.TryGetZ(p1.X, p1.Y, out var g1)) o.EndZ = Math.Round(g1, 1);
                    }
                    catch (UserException) { }
                }
            }

            return o;
        }

        /// <summary>
        /// A surface covers the line when either endpoint lies inside its TIN; a build failure
        /// counts as not covering.
        /// </summary>
        private static bool Covers(Document doc, SurfaceDefinition def, P3 a, P3 b)
        {
            try
            {
                var t = SurfaceService.GetOrBuild(doc, def).Tin;
                return t.TryGetZ(a.X, a.Y, out _) || t.TryGetZ(b.X, b.Y, out _);
            }
            catch (UserException) { return false; }
        }

        /// <summary>Offset đường hở về một phía, giữ mảnh dài nhất.</summary>
        private static List<(double X, double Y)> OffsetOpen(IReadOnlyList<(double X, double Y)> line,
            double dist, int sign) =>
            BenchEdgeCommands.OffsetSide(line.ToList(), false, dist, sign)
                .OrderByDescending(c => BenchEdge.Length(c.xy, c.closed)).FirstOrDefault().xy;

        /// <summary>Dựng lại cả kỳ: mọi đường tầng đã lưu của kỳ → sườn đào / đắp gộp, bề mặt kế
        /// hoạch ghép trên nền, đường mép / chân, vạch taluy, biên đào / đắp, khối lượng so với nền.</summary>
        internal static BenchPlanReport Execute(Document doc, string period, string terrainName,
            TaluyOptions taluy)
        {
            var db = doc.Database;
            var defs = SurfaceStore.List(db);
            // The base terrain must exist by name.
            var terrainDef = defs.FirstOrDefault(d => d.Name == terrainName)
                ?? throw new UserException(
                    $"Không có bề mặt \"{terrainName}\" — chọn bề mặt địa hình đầu kỳ.");
            // Composing the plan onto a bench-plan surface would stack a period on its own output,
            // so those surfaces are refused.
            if (IsOwnSurface(terrainDef.Name))
                throw new UserException(
                    $"Bề mặt \"{terrainDef.Name}\" là bề mặt Thiết kế tầng — chọn địa hình đầu kỳ khác.");
            var name = BenchPlanOptions.SurfaceName(period);
            var cutName = BenchPlanOptions.CutSurfaceName(period);
            var cutLayer = CutLayer(period);
            var fillLayer = FillLayer(period);
            // A surface that already has the plan or cut name must be a composite whose single
            // breakline layer is this period's cut or fill layer. For example, a user surface with
            // the same name but no compose settings is reported instead of being overwritten.
            var conflict = new[] { name, cutName }
                .Select(n => defs.FirstOrDefault(d => d.Name == n))
                .FirstOrDefault(d => d != null && (!d.IsComposite
                    || d.BreaklineLayers.Count != 1
                    || (d.BreaklineLayers[0] != cutLayer && d.BreaklineLayers[0] != fillLayer)));
            if (conflict != null)
                throw new UserException(
                    $"Đã có bề mặt \"{conflict.Name}\" không phải bề mặt Thiết kế tầng kỳ {period} — " +
                    "đổi tên / xóa bề mặt đó rồi chạy lại.");
            var warnings = new List<string>();
            var terrain = SurfaceService.GetOrBuild(doc, terrainDef).Tin;
            var infos = new List<Bench>();
            // Ordinal handle order makes the bench order, and so the envelopes and drawing order,
            // the same on every run.
            foreach (var rec in Records(db).Where(r => r.Options.Period == period)
                         .OrderBy(r => r.Handle, StringComparer.Ordinal))
            {
                // Đường tầng đã xóa → bỏ bản ghi; còn thì phải vẫn là đường hở.
                if (!TryId(db, rec.Handle, out var rid))
                {
                    // A record whose line has been erased is removed from the dictionary, and the
                    // bench is reported as dropped.
                    using (doc.LockDocument())
                        DwgJsonStore.Delete(db, Dict, Key(period, rec.Handle));   // đường đã xóa → bỏ dòng mồ côi
                    warnings.Add($"Đường tầng (handle {rec.Handle}) đã bị xóa — bỏ tầng đó khỏi kỳ {period}.");
                    continue;
                }

                var o = rec.Options;
                // The period's terrain overrides each record's terrain in memory; the record is
                // not written back here.
                if (o.Terrain != terrainName)
                    o.Terrain = terrainName;   // đổi nền ở hộp thoại → cả kỳ kéo theo
                var (lineRaw, lineClosed) = TrenchCommands.ReadLine(db, rid);
                var raw = lineRaw;
                // A line edited since it was stored may now be closed or too short, so it is
                // skipped rather than failing the period.
                if (lineClosed || raw.Count < 2)
                {
                    warnings.Add($"Đường tầng (handle {rec.Handle}) không còn là đường hở — bỏ qua.");
                    continue;
                }
                // Reversing swaps start and end, which also changes which side counts as left for
                // the side flag and labels.
                if (o.Reverse) raw.Reverse();   // hướng vẽ đảo
                // Densifying gives more vertices, so per-vertex levels, terrain tests and offsets
                // follow the line more closely.
                var line = TrenchDesign.Densify(raw, 5);
                var pl = line.Select(p => (p.X, p.Y)).ToList();
                var chain = TrenchDesign.Chainage(pl);
                // A bench shorter than 1 m in plan is skipped.
                if (chain[^1] < 1) { warnings.Add($"Đường tầng (handle {rec.Handle}) quá ngắn (< 1 m) — bỏ qua."); continue; }
                // Levels returns one Z per densified vertex from chainage, options and the line's
                // own Z values.
                var z = BenchPlan.Levels(chain, o, line.Select(p => p.Z).ToList());   // null ⇔ chọn cos sẵn mà đường không có đỉnh nào có cos
                if (z == null) { warnings.Add($"Đường tầng (handle {rec.Handle}) chưa có đỉnh nào có cos mà chọn \"cos sẵn của đường\" — bỏ qua; chọn lại đường, nhập cos."); continue; }
                // Only a line wholly outside the terrain is skipped; a partly covered line is
                // still built.
                if (pl.All(p => terrain.TryGetZ(p.X, p.Y, out _) == false)) { warnings.Add($"Đường tầng (handle {rec.Handle}) nằm ngoài bề mặt \"{terrainName}\" — bỏ qua."); continue; }
                var pts = pl.Select((p, i) => new P3(p.X, p.Y, z[i])).ToList();
                int side = 1;   // +1 = sườn bên trái hướng vẽ
                if (o.Role == BenchLineRole.Edge)
                {
                    // HillSide compares terrain on both sides of the line at a distance of at
                    // least 20 or the bench width, whichever is larger. A result of 0 means no
                    // clear difference, and the bench then falls back to the left side.
                    side = BenchPlan.HillSide(pl, (x, y) => terrain.TryGetZ(x, y, out var gz) ? gz : null,
                        Math.Max(o.Width, 20));
                    if (side == 0) { side = 1; warnings.Add($"Tầng (handle {rec.Handle}): địa hình hai bên đường không chênh rõ — B lấy về bên trái chiều vẽ."); }
                }
                BenchShape shape;
                try
                {
                    // Build receives the offset routine and a terrain sampler that returns null
                    // outside the TIN.
                    shape = BenchPlan.Build(pts, o, side, OffsetOpen,
                        (x, y) => terrain.TryGetZ(x, y, out var gz) ? gz : null);
                }
                catch (InvalidOperationException ex) { warnings.Add($"Tầng (handle {rec.Handle}): {ex.Message}"); continue; }
                warnings.AddRange(shape.Warnings.Select(w => $"Tầng (handle {rec.Handle}): " + w));
                // CutFillLength measures how much of the line lies below terrain (cut) or above it
                // (fill), with a 0.01 tolerance.
                var (cut, fill) = BenchPlan.CutFillLength(pts, (x, y) => terrain.TryGetZ(x, y, out var gz) ? gz : null, 0.01);
                // More than 0.5 m of the line above ground with cut-only selected is reported,
                // because no fill slope is generated there.
                if (o.Kind == BenchPlanKind.Cut && fill > 0.5)   // lộ chỗ: ta mọc từ đường, không đắp được
                    warnings.Add(FormattableString.Invariant(
                        $"Tầng (handle {rec.Handle}): {fill:0} m mặt tầng cao hơn địa hình nhưng chọn \"Chỉ đào\" — chỗ đó không đắp (mặt tầng hụt)."));
                if (o.Kind == BenchPlanKind.Fill && cut > 0.5)   // lộ chỗ: ta đổ xuống từ đường, không đào được
                    warnings.Add(FormattableString.Invariant(
                        $"Tầng (handle {rec.Handle}): {cut:0} m mặt tầng thấp hơn địa hình nhưng chọn \"Chỉ đắp\" — chỗ đó không đào (mặt tầng bị vùi)."));
                // Only benches that passed every check reach the envelopes and drawing.
                infos.Add(new Bench(rec, shape, chain[^1], z[0], z[^1]));
            }
            // With no bench left the period is not redrawn; the last warning usually explains why.
            if (infos.Count == 0) throw new UserException($"Kỳ {period} không còn tầng nào dựng được." +
                                 (warnings.Count > 0 ? " " + warnings[^1] : ""));
            // Benches without upward slope lines add nothing to the cut envelope, and likewise for
            // downward lines and fill.
            var upSurfaces = infos.Where(b => b.Shape.UpLines.Count > 0).Select(b => BenchPlan.Data(b.Shape.UpLines)).ToList();
            var downSurfaces = infos.Where(b => b.Shape.DownLines.Count > 0).Select(b => BenchPlan.Data(b.Shape.DownLines)).ToList();
            SurfaceData envUp, envDn;
            try
            {
                // Gộp sườn đào / sườn đắp của mọi tầng kỳ này
                envUp = upSurfaces.Count > 0 ? BenchPlan.Envelope(upSurfaces, true) : null;
                envDn = downSurfaces.Count > 0 ? BenchPlan.Envelope(downSurfaces, false) : null;
            }
            catch (InvalidOperationException ex) { throw new UserException($"Không gộp được sườn các tầng kỳ {period}: {ex.Message}"); }

            var tag3d = DesignTag(period);
            using (doc.LockDocument())
            {
                // Old 3D entities are collected before drawing, so the new ones with the same tag
                // are not caught in the erase.
                var oldTags = DrawHelper.Collect(db, t => t == tag3d);
                using (var d = new DrawHelper(db, tag3d))   // điểm / đường gãy 3D của bề mặt sườn
                {
                    foreach (var (env, layer) in new[] { (envUp, cutLayer), (envDn, fillLayer) })
                    {
                        if (env == null) continue;
                        // Each envelope point and breakline goes onto that envelope's layer, which
                        // the composite surface definition reads below.
                        foreach (var p in env.Points)
                            d.Add(new DBPoint(new Point3d(p.X, p.Y, p.Z)), layer);
                        foreach (var bl in env.Breaklines)
                            d.Add(new Polyline3d(Poly3dType.SimplePoly,
                                    new Point3dCollection(bl.Points.Select(p => new Point3d(p.X, p.Y, p.Z)).ToArray()), bl.Closed),
                                layer);
                        // Drawn layers are switched off to hide the 3D geometry, except the
                        // current layer, which is left on.
                        var lt = (LayerTable)d.Tr.GetObject(db.LayerTableId, OpenMode.ForRead);
                        if (lt.Has(layer) && db.Clayer != lt[layer])
                            ((LayerTableRecord)d.Tr.GetObject(lt[layer], OpenMode.ForWrite)).IsOff = true;   // 3D: tắt vẽ thường
                    }

                    d.Commit();
                }

                // Erasing after commit means a failure while drawing leaves the previous geometry
                // in place.
                DrawHelper.Erase(db, oldTags);   // vẽ xong mới xóa — đứt giữa chừng thì giữ vòng cũ
            }

            // Bề mặt kế hoạch ghép trên nền: sườn đào (bề mặt phụ khi có cả sườn đắp) rồi sườn đắp.
            var composes = new List<(string Src, string Layer, ComposeMode Mode)>();
            if (envUp != null) composes.Add((envDn != null ? cutName : name, cutLayer, ComposeMode.Cut));
            if (envDn != null) composes.Add((name, fillLayer, ComposeMode.Fill));
            var baseName = terrainDef.Name;
            var note = $"ZALDELIA_LT_TANGKH kỳ {period}: {infos.Count} tầng, nền \"{terrainDef.Name}\"";
            using (doc.LockDocument())
            {
                // Chỉ một loại sườn → bỏ bề mặt phụ sườn đào còn sót
                if (envUp == null || envDn == null)
                    if (defs.Any(a => a.Name == cutName)) SurfaceStore.Delete(db, cutName);
                foreach (var (src, cLayer, mode) in composes)
                {
                    // An existing definition is cloned so its user settings survive. A new one
                    // copies contour interval, major step, text height, scale and smoothing from
                    // the terrain.
                    var existing = defs.FirstOrDefault(x => x.Name == src)
                        ?.Clone()
                        ?? new SurfaceDefinition
                        {
                            Name = src,
                            ContourInterval = terrainDef.ContourInterval,
                            MajorEvery = terrainDef.MajorEvery,
                            TextHeight = terrainDef.TextHeight,
                            MapScale = terrainDef.MapScale,
                            ContourSmoothing = terrainDef.ContourSmoothing,
                        };   // plan mới COPY đường đồng mức địa hình (nhớ lần đầu)
                    existing.PointLayers = [cLayer];
                    existing.BreaklineLayers = [cLayer];
                    // The breakline check is switched off for these generated breaklines.
                    existing.CheckBreaklines = false;
                    existing.ComposeBase = baseName;
                    existing.ComposeMode = mode;
                    existing.Note = note + (mode == ComposeMode.Cut ? " — sườn đào" : " — sườn đắp");
                    existing.Updated = DateTime.Now;
                    SurfaceStore.Save(db, existing);
                    // The next compose in the list uses this surface as its base, chaining fill
                    // onto cut.
                    baseName = src;   // sườn đắp ghép tiếp trên sườn đào
                }
            }

            // Dựng lại các bề mặt ghép, ngoài khóa tài liệu.
            foreach (var (src, cLayer, mode) in composes) SurfaceService.Forget(doc, src);
            SurfaceService.Forget(doc, cutName);
            var built = new List<BuiltSurface>();
            foreach (var s in composes)
            {
                // The definition list is re-read because defs predates the saves above.
                var b = SurfaceService.Build(doc, SurfaceStore.List(db).First(x => x.Name == s.Src));
                built.Add(b);
                // Build warnings starting with this exact prefix are not passed to the user.
                warnings.AddRange(b.Result.Warnings.Where(w => !w.StartsWith("Mép thiết kế chưa gặp", StringComparison.Ordinal)));
            }
            // The last built surface is the finished plan: fill on cut, or the only kind present.
            var plan = built[^1].Tin;
            // Biên đào / đắp của bề mặt đã dựng.
            IReadOnlyList<Breakline> daylightCut = envUp != null ? built[0].Daylight : [];
            IReadOnlyList<Breakline> daylightFill = envDn != null ? built[^1].Daylight : [];
            // Clip step is a quarter of the terrain index cell, never below 0.25, e.g. a cell of 4
            // gives 1 and a cell of 0.5 gives 0.25.
            var step = Math.Max(0.25, terrain.IndexCell / 4);

            var planTag = PlanTag(period);
            var crestLayer = BenchEdgeCommands.CrestLayer(period);
            var toeLayer = BenchEdgeCommands.ToeLayer(period);
            var taluyLayer = BenchEdgeCommands.TaluyLayer(period);
            var edgeLines = 0;
            var taluyLines = 0;
            var xTag = 0;
            var xFill = 0;
            using (doc.LockDocument())
            {
                // Đọc HẾT đường vẽ cũ TRƯỚC khi vẽ mới, xóa SAU khi vẽ.
                var oldPlan = DrawHelper.Collect(db, t => t == planTag);
                using (var d = new DrawHelper(db, planTag))
                {
                    // Cut means the plan lies more than 5 mm below terrain, and both surfaces must
                    // cover the point; outside either surface a point is neither cut nor fill.
                    bool IsCut(double x, double y) =>
                        terrain.TryGetZ(x, y, out var dem) && plan.TryGetZ(x, y, out var planZ) && dem - planZ > 0.005;
                    bool IsFill(double x, double y) =>
                        terrain.TryGetZ(x, y, out var dem) && plan.TryGetZ(x, y, out var planZ) && planZ - dem > 0.005;
                    // DrawClipped clips a 3D line to the points where keep holds and draws pieces of
                    // at least two vertices and 0.5 m plan length, counting each one.
                    void DrawClipped(List<P3> line, Func<double, double, bool> keep, string layer)
                    {
                        foreach (var piece in SurfaceComposite.ClipPolyline(line, false, keep, step))
                        {
                            if (piece.Points.Count < 2) continue;
                            if (BenchEdge.Length(piece.Points.Select(p => (p.X, p.Y)).ToList(), false) < 0.5) continue;
                            d.Add(new Polyline3d(Poly3dType.SimplePoly,
                                    new Point3dCollection(piece.Points.Select(p => new Point3d(p.X, p.Y, p.Z)).ToArray()),
                                    false),
                                layer);
                            edgeLines++;
                        }
                    }
                    foreach (var b in infos)
                    {
                        // Mép / chân taluy: cắt theo vùng đào (mặt kế hoạch dưới địa hình) và vùng
                        // đắp (mặt kế hoạch trên địa hình).
                        var shape = b.Shape;
                        // Each bench edge is drawn twice: as toe where the plan is in cut and as
                        // crest where it is in fill, so one edge can switch layers along its
                        // length.
                        foreach (var eone in new[] { shape.LeftEdge, shape.RightEdge })
                        {
                            DrawClipped(eone, IsCut, toeLayer);      // vùng đào: chân taluy
                            DrawClipped(eone, IsFill, crestLayer);   // vùng đắp: mép taluy
                        }
                        // Inner rings are never drawn; upward rings show only inside cut zones and
                        // downward rings only inside fill zones, on crest or toe layer by role.
                        foreach (var r in shape.UpRings.Where(r => r.Role != BenchRingRole.Inner))
                            DrawClipped(r.Pts, IsCut,
                                r.Role == BenchRingRole.Crest ? crestLayer : toeLayer);
                        foreach (var r in shape.DownRings.Where(r => r.Role != BenchRingRole.Inner))
                            DrawClipped(r.Pts, IsFill,
                                r.Role == BenchRingRole.Crest ? crestLayer : toeLayer);
                        // Vạch taluy mỗi băng sườn, chỉ phần nằm trong vùng đào (băng lên) / đắp (băng xuống)
                        if (b.Record.Options.Taluy)
                            foreach (var tb in shape.Bands)
                            {
                                var top = tb.Top.Select(p => (p.X, p.Y)).ToList();
                                var bot = tb.Bottom.Select(p => (p.X, p.Y)).ToList();
                                // Tick lines are generated between the band's top and bottom lines
                                // with a length parameter of Run × 1.5 + 1 (a run of 10 gives 16).
                                // They are then clipped to the cut zone for upward bands or the
                                // fill zone for downward bands.
                                foreach (var (q0, q1) in BenchEdge.ClipTicks(
                                             TaluyPattern.Ticks(top, bot, taluy, tb.Run * 1.5 + 1),
                                             tb.Up ? IsCut : IsFill,
                                             0.15, 16))
                                {
                                    d.Poly([q0, q1], taluyLayer, false, null, 0);
                                    taluyLines++;
                                }
                            }

                        // Nhãn cos hai đầu và độ dốc mặt tầng, vẽ trên layer mép.
                        if (b.Record.Options.Labels)
                            Labels(d, shape.Base, b.Record.Options.TextHeight, crestLayer);
                    }

                    // Biên đào / đắp: bỏ phần nằm trên mặt tầng của kỳ này.
                    var floors = infos.Select(b => b.Shape.LeftEdge.Select(p => (p.X, p.Y))
                            .Concat(Enumerable.Reverse(b.Shape.RightEdge).Select(p => (p.X, p.Y))).ToList())
                        .ToList();
                    // The flag only chooses which counter a drawn daylight piece adds to.
                    foreach (var (breaklines, layer, needKeep) in new[]
                        {
                            (daylightCut, BenchEdgeCommands.DaylightLayer(period), true),
                            (daylightFill, FillDaylightLayer(period), false),
                        })
                    {
                        foreach (var bl in breaklines)
                            foreach (var p in SurfaceComposite.ClipPolyline(bl.Points, bl.Closed,
                                         (x, y) => !floors.Any(f => Polygon2D.Contains(f, x, y)), step))
                            {
                                if (p.Points.Count < 2 ||
                                    BenchEdge.Length(p.Points.Select(x => (x.X, x.Y)).ToList(), p.Closed) < .5) continue;
                                d.Add(new Polyline3d(Poly3dType.SimplePoly,
                                        new Point3dCollection(p.Points.Select(x =>
                                            new Point3d(x.X, x.Y, x.Z)).ToArray()), p.Closed), layer);
                                if (needKeep) xTag++;
                                else xFill++;
                            }
                    }

                    d.Commit();
                }

                DrawHelper.Erase(db, oldPlan);
            }

            // Khối lượng bề mặt kế hoạch so với nền.
            var check = TinTinVolume.Compute(terrain, plan);
            using (doc.LockDocument())
            {
                // The volume command's remembered Before and After surfaces are set to terrain and
                // plan, ready for sections and tables.
                var last = VolumeService.LoadLast(db);
                last.Before = terrainDef.Name; last.After = name;
                VolumeService.SaveLast(db, last);
            }

            // The controller is refreshed after all surfaces and drawings are updated.
            OpenPitController.Instance.Refresh(doc);
            var msg = $"Thiết kế tầng kỳ {period}: {infos.Count} tầng — bề mặt kế hoạch \"{name}\" " +
                      $"({VolumeService.N(plan.TriangleCount)} tam giác, ghép trên \"{terrainDef.Name}\"); " +
                      $"biên trên (đào) {xTag} đường — layer {BenchEdgeCommands.DaylightLayer(period)}, " +
                      $"biên dưới (đắp) {xFill} đường — layer {FillDaylightLayer(period)}; " +
                      $"{edgeLines} đường mép / chân, {taluyLines} vạch taluy." +
                      $"\n[ZALDELIA] Khối lượng so với \"{terrainDef.Name}\": đào {VolumeService.N(check.Cut)} m³, đắp {VolumeService.N(check.Fill)} m³." +
                      "\n[ZALDELIA] Mặt cắt / bảng khối lượng: Khối lượng (ZALDELIA_LT_KHOILUONG) đã chọn sẵn Trước = \"" +
                      terrainDef.Name + "\", Sau = \"" + name + "\".";
            Log.Info($"{Command} " + msg);
            return new BenchPlanReport(name, infos.Count, xTag, xFill, edgeLines, taluyLines,
                check.Cut, check.Fill, warnings, msg);
        }

        /// <summary>
        /// The stored handle is hexadecimal text, e.g. "2A3F" parses to 10815. Unparsable text, an
        /// unknown handle or an erased object all return false with a null id.
        /// </summary>
        private static bool TryId(Database db, string handle, out ObjectId id)
        {
            id = ObjectId.Null;
            if (!long.TryParse(handle, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out var h)) return false;
            if (!db.TryGetObjectId(new Handle(h), out id) || id.IsErased) return false;
            return true;
        }

        /// <summary>Nhãn cos: đầu/cuối đường + giữa đường có độ dốc (‰, chữ theo hướng vẽ).</summary>
        private static void Labels(DrawHelper d, List<P3> line, double h, string layer)
        {
            var pl = line.Select(p => (p.X, p.Y)).ToList();
            // Chainage gives the plan length that GradeOf uses, with the end levels, to get the
            // grade shown in per mille.
            var chain = TrenchDesign.Chainage(pl);
            var total = chain[^1];
            var grade = TrenchDesign.GradeOf(line[0].Z, line[^1].Z, total);
            // The start label sits at the smaller of 5% of length and three text heights, and the
            // end label at the larger of 95% and length minus three heights. For length 100 and
            // height 2 that gives 5 and 95; for length 20 it gives 1 and 19.
            var pins = new List<(double S, string Text, bool Num)>
            {
                (Math.Min(total * 0.05, 3 * h), SectionService.FormatLevel(Math.Round(line[0].Z, 2)), true),
                (Math.Max(total * 0.95, total - 3 * h), SectionService.FormatLevel(Math.Round(line[^1].Z, 2)), true),
            };
            // A grade label is added at mid-length only when the grade is at least 0.05 per mille
            // either way.
            if (Math.Abs(grade) >= 0.05)
                pins.Add((total / 2, FormattableString.Invariant($"i = {grade:0.#} ‰"), false));
            foreach (var (s, text, num) in pins)
            {
                // FindIndex gives the first vertex at or beyond s; its -1 for "none" and the 0 at
                // the start are both raised to 1. For chainage 0, 5, 11 and s = 5.5 it picks
                // segment 1–2 with t = 0.5 / 6.
                int i = Math.Max(1, Array.FindIndex(chain, c => c >= s));
                if (i >= pl.Count) i = pl.Count - 1;
                var (x0, y0) = pl[i - 1];
                var (x1, y1) = pl[i];
                var seg = Math.Max(1e-9, chain[i] - chain[i - 1]);
                // t is clamped so a station beyond the ends still lands on the segment.
                var t = Math.Max(0, Math.Min(1, (s - chain[i - 1]) / seg));
                var px = x0 + (x1 - x0) * t;
                var py = y0 + (y1 - y0) * t;
                // Dividing by the segment length gives a unit direction used for both text angle
                // and offset.
                var dx = (x1 - x0) / seg;
                var dy = (y1 - y0) / seg;
                var ang = Math.Atan2(dy, dx);
                // Angles pointing leftward are turned by 180° so the text reads upright.
                if (ang > Math.PI / 2 || ang < -Math.PI / 2) ang += Math.PI;   // chữ không lộn ngược
                // Đẩy nhãn ra theo pháp tuyến bên TRÁI hướng vẽ.
                var txt = d.Text(text, px - dy * h * .6, py + dx * h * .6, h, layer,
                    TextHorizontalMode.TextCenter, TextVerticalMode.TextVerticalMid, ang);
                // Only the level labels are marked as numbers; the grade label is left as plain
                // text.
                if (num) d.AsNumber(txt);
            }
        }

        /// <summary>
        /// One built bench: its stored record, built shape, plan length and start and end levels.
        /// </summary>
        private sealed record Bench(BenchPlanRecord Record, BenchShape Shape, double Length, double Z0, double Z1);
    }
}
