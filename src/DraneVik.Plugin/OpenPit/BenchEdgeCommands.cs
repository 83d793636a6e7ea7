/*
 * Builds planned open-pit benches from picked crest or toe polylines. Each line is offset by the
 * slope run to get its other edge, and the outermost slope and the far floor can be extended until
 * they meet the base terrain. The edges go to a period design layer as 3D breaklines, and a
 * composite surface that joins design and base is saved and rebuilt. Clipped plan lines, taluy
 * ticks and daylight lines are then drawn with xdata tags, and cut and fill are reported. Execute
 * is always followed by SaveRun, which stores the parameters and source signatures per period. The
 * update command later compares those signatures and the xdata with the current geometry to detect
 * hand edits before running Execute again.
 */
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;
using DraneVik.Plugin.Core;
using DraneVik.Plugin.Features.Layers.Logic;
using DraneVik.Plugin.Features.OpenPit.Logic;
using DraneVik.Plugin.Features.OpenPit.UI;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;

namespace DraneVik.Plugin.Features.OpenPit
{
    /// <summary>
    /// Holds two command entry points as instance methods; everything else is static so other
    /// features can call RunFor, Execute, Update and RedrawBenchTicks directly.
    /// </summary>
    public class BenchEdgeCommands
    {
        public const string Command = "ZALDELIA_LT_BOTANG";

        /// <summary>
        /// Settings key for BenchEdgeOptions; taluy options are stored separately under the literal
        /// key "taluy".
        /// </summary>
        public const string SettingsName = "bo-tang";
        /// <summary>
        /// Raised both by Run, before any selection prompt, and by RunFor, which can be reached
        /// without Run.
        /// </summary>
        private const string NoSurfaceMessage =
            "Bản vẽ chưa có bề mặt nào. Tạo bề mặt địa hình gốc (đầu kỳ) trước: " +
            "ZALDELIA Bản đồ → Bản đồ → Bề mặt & đồng mức → Tạo bề mặt (ZALDELIA_LT_TAO).";
        private const double X0 = 436000, Y0 = 2324000;
        private const string TestTerrain = "Thử bờ tầng - địa hình";
        private const string TestSurface = "Thử bờ tầng 2099";
        private const string TestPeriod = "2099";

        public const string UpdateCommand = "ZALDELIA_LT_CAPNHATKH";
        /// <summary>
        /// Drawing dictionary that holds one JSON BenchRunRecord per period, keyed by the period
        /// string.
        /// </summary>
        internal const string RunDict = "ZALDELIA_BOTANG_KY";
        /// <summary>
        /// Prefix of the xdata tag on plan lines and ticks; PeriodOfTag strips it to recover the
        /// period.
        /// </summary>
        private const string PlanPrefix = "KH_BOTANG|";

        /// <summary>
        /// Layer names are per period, so runs for different periods never overwrite each other's
        /// layers.
        /// </summary>
        public static string DesignLayer(string period) => "KH-BO_TANG_3D-" + period;
        public static string CrestLayer(string period) => "KH-MEP_TANG-" + period;
        public static string ToeLayer(string period) => "KH-CHAN_TANG-" + period;
        public static string TaluyLayer(string period) => "KH-TALUY-" + period;
        public static string DaylightLayer(string period) => "KH-BIEN_KHAI_THAC-" + period;
        /// <summary>
        /// The plan tag marks 2D plan lines and ticks, and the design tag marks the 3D breaklines.
        /// DrawHelper.Collect finds the previous outputs of a period through these tags so a rerun
        /// can replace them.
        /// </summary>
        private static string PlanTag(string period) => PlanPrefix + period;
        private static string DesignTag(string period) => "KH_BOTANG3D|" + period;

        /// <summary>Bờ tầng kế hoạch: chọn các polyline mép (hoặc chân) tầng → hộp thoại →
        /// dựng bờ tầng, bề mặt kế hoạch và khối lượng.</summary>
        [CommandMethod(Command)]
        public void Run() => CommandGuard.Run(Command, ed =>
        {
            var doc = Application.DocumentManager.MdiActiveDocument;
            // Checked before the selection prompt so the user is not asked to pick lines that
            // cannot be used.
            if (SurfaceStore.List(doc.Database).Count == 0)
                throw new UserException(NoSurfaceMessage);   // trước cả khi chọn đường

            var sel = new PromptSelectionOptions { MessageForAdding = "\nChọn các polyline MÉP tầng (hoặc CHÂN tầng) kế hoạch — hở hoặc kín: " };
            // The POLYLINE filter matches both old-style 2D and 3D polylines; ReadLines then sorts
            // them by type.
            var r = ed.GetSelection(sel, new SelectionFilter(
                new[] { new TypedValue((int)DxfCode.Start, "LWPOLYLINE,POLYLINE") }));
            // A cancelled or empty selection ends the command without a message.
            if (r.Status != PromptStatus.OK) return;

            // A null preset means the stored settings are used as loaded.
            RunFor(doc, ed, r.Value.GetObjectIds(), null);
        });

        /// <summary>Chạy bờ tầng trên các đường đã cho.
        /// <paramref name="preset"/> chỉnh tham số trước khi mở hộp thoại.</summary>
        internal static void RunFor(Document doc, Editor ed, IReadOnlyList<ObjectId> ids,
            Action<BenchEdgeOptions> preset)
        {
            var db = doc.Database;
            var surfaces = SurfaceStore.List(db).Select(d => d.Name).ToList();
            if (surfaces.Count == 0)
                throw new UserException(NoSurfaceMessage);

            // ReadLines silently drops anything that is not a polyline with at least two distinct
            // XY vertices, so an empty list means nothing usable was picked.
            var lines = ReadLines(db, ids);
            if (lines.Count == 0)
                throw new UserException("Không có polyline hợp lệ trong các đối tượng đã chọn " +
                    "(cần LWPOLYLINE / polyline 2D / 3D có ít nhất 2 đỉnh).");

            var o = SettingsStore.Load<BenchEdgeOptions>(SettingsName);
            // Stored settings that no longer validate are replaced wholesale by defaults rather
            // than partly repaired.
            if (o.Validate() != null) o = new BenchEdgeOptions();
            // The preset runs after loading but before the terrain fallback, so a preset terrain
            // name that does not exist is still replaced below.
            preset?.Invoke(o);
            // Fallback order for the base terrain: the Before surface of the last volume request
            // if it still exists, then the first surface whose name does not start with "KH ",
            // then the first surface in the list.
            if (!surfaces.Contains(o.Terrain))
                o.Terrain = VolumeService.LoadLast(db).Before is var b && surfaces.Contains(b) ? b
                          : (surfaces.FirstOrDefault(n => !n.StartsWith("KH ", StringComparison.Ordinal)) ?? surfaces[0]);
            var taluy = SettingsStore.Load<TaluyOptions>("taluy");
            if (taluy.Validate() != null) taluy = new TaluyOptions();

            // Lines whose elevation is within 1e-9 of zero have no level of their own and need the
            // dialog's default level.
            int zeros = lines.Count(l => Math.Abs(l.Z) < 1e-9);
            // A default is suggested only when some line lacks a level. It is rounded to 0.1 m, so
            // an average of 123.46 shows as 123.5, and it falls back to 0 when SuggestZ finds no
            // terrain under those lines.
            o.DefaultZ = zeros > 0 ? SuggestZ(doc, o.Terrain, lines) is double z ? Math.Round(z, 1) : 0 : 0;
            var pick = BenchEdgeDialog.Show(o, taluy, surfaces, zeros, lines.Count);
            // A null result means the dialog was cancelled; nothing is saved or drawn.
            if (pick == null) return;
            (o, taluy) = pick.Value;
            // cao độ mặc định là việc của LẦN NÀY — không ghi cao độ đó vào tuỳ chọn nhớ:
            // lần sau phải bắt đầu lại từ 0
            var defaultZ = o.DefaultZ;
            o.DefaultZ = 0;
            SettingsStore.Save(SettingsName, o);
            o.DefaultZ = defaultZ;
            // Taluy settings are saved before Execute, so the user's dialog choices persist even
            // if building fails.
            SettingsStore.Save("taluy", taluy);

            // Execute runs first, so a failed build throws before SaveRun and leaves the previous
            // run record of the period untouched.
            var rep = Execute(doc, lines, o, taluy);
            SaveRun(doc, o, taluy, lines);
            // Warnings are printed before the summary so the summary stays the last line in the
            // command history.
            foreach (var w in rep.Warnings) ed.WriteMessage("\n[ZALDELIA] ⚠ " + w);
            ed.WriteMessage("\n[ZALDELIA] " + rep.Message + "\n");
        }

        /// <summary>Cao độ mép tầng gợi ý = TB cao độ nội suy trên bề mặt gốc dưới các đỉnh
        /// của những đường có cao độ 0; không tính được (nằm ngoài bề mặt) → null.</summary>
        private static double? SuggestZ(Document doc, string terrain, List<BenchLineInput> lines)
        {
            // The surface is looked up by exact name; an unknown name gives no suggestion.
            var def = SurfaceStore.List(doc.Database).FirstOrDefault(d => d.Name == terrain);
            if (def == null) return null;
            try
            {
                // GetOrBuild may throw UserException when the surface cannot be built; that is
                // treated as having no suggestion.
                var tin = SurfaceService.GetOrBuild(doc, def).Tin;
                // Only vertices of zero-level lines are sampled, and vertices outside the TIN are
                // dropped. For example, three vertices with one outside and the others at 100 and
                // 102 give 101.
                var zs = lines.Where(l => Math.Abs(l.Z) < 1e-9).SelectMany(l => l.Xy)
                              .Select(p => tin.TryGetZ(p.Item1, p.Item2, out var z) ? (double?)z : null)
                              .OfType<double>().ToList();
                // When every sampled vertex is outside the TIN, the result is null and RunFor uses
                // 0.
                return zs.Count > 0 ? zs.Average() : null;
            }
            catch (UserException) { return null; }
        }

        /// <summary>Đọc các polyline (LW / 2D / 3D) có ít nhất 2 đỉnh; polyline 3D có cao độ đỉnh
        /// khác nhau thì giữ cao độ theo đỉnh (Slope).</summary>
        internal static List<BenchLineInput> ReadLines(Database db, IEnumerable<ObjectId> ids)
        {
            var list = new List<BenchLineInput>();
            // The transaction only reads; committing it just ends it cleanly.
            using (var tr = db.TransactionManager.StartTransaction())
            {
                foreach (var id in ids)
                {
                    // Ids that do not open as entities are skipped rather than failing the whole
                    // selection.
                    if (!(tr.GetObject(id, OpenMode.ForRead) is Entity ent)) continue;
                    if (!(ent is Polyline || ent is Polyline2d || ent is Polyline3d)) continue;
                    var xy = DrawHelper.Xy(ent, tr);
                    if (xy == null || xy.Count < 2) continue;

                    bool closed = ent is Polyline lwClosed && lwClosed.Closed
                        || ent is Polyline2d p2Closed && p2Closed.Closed
                        || ent is Polyline3d p3Closed && p3Closed.Closed;
                    // A line with more than two vertices whose last vertex repeats the first
                    // within 1e-6 is treated as a closed ring. The duplicate is dropped so ring
                    // code does not see a zero-length closing segment.
                    if (xy.Count > 2 && Math.Abs(xy[0].Item1 - xy[xy.Count - 1].Item1) < 1e-6
                        && Math.Abs(xy[0].Item2 - xy[xy.Count - 1].Item2) < 1e-6)
                    {
                        xy.RemoveAt(xy.Count - 1);
                        closed = true;
                    }

                    // Only 3D polylines carry per-vertex Z. Control vertices are skipped so the Z
                    // list follows the same vertices as the XY list.
                    var zs = ent is Polyline3d p3d
                        ? p3d.Cast<ObjectId>()
                             .Select(v => (PolylineVertex3d)tr.GetObject(v, OpenMode.ForRead))
                             .Where(v => v.VertexType != Vertex3dType.ControlVertex)
                             .Select(v => v.Position.Z).ToList()
                        : null;
                    // LW and 2D polylines use their single elevation. A 3D polyline uses the mean
                    // of its non-zero vertex Z values, so Z values of 100, 0 and 104 give 102, and
                    // it is 0 when every vertex is at 0.
                    double z = ent switch
                    {
                        Polyline lw => lw.Elevation,
                        Polyline2d p2d => p2d.Elevation,
                        Polyline3d _ => zs.Where(v => Math.Abs(v) > 1e-9).DefaultIfEmpty(0).Average(),
                        _ => 0
                    };
                    // A closed flag needs at least three vertices; two points cannot form a ring.
                    if (closed && xy.Count < 3) closed = false;
                    // When the closing duplicate was removed from XY above, its Z value is dropped
                    // too, so both lists stay index-aligned.
                    if (zs != null && zs.Count == xy.Count + 1) zs.RemoveAt(zs.Count - 1);
                    // Per-vertex levels are kept only when Z and XY counts match; when they do
                    // not, or SlopedLevels returns null, the line is treated as having one level.
                    var levels = zs != null && zs.Count == xy.Count ? BenchEdge.SlopedLevels(zs, 0.01) : null;

                    // The handle string is the line's identity throughout: in warnings, in xdata
                    // on outputs and in the run record.
                    list.Add(new BenchLineInput(ent.Handle.ToString(), xy, closed, z)
                    {
                        Slope = levels != null ? (xy.ToList(), closed, levels) : null
                    });
                }
                tr.Commit();
                return list;
            }
        }

        /// <summary>
        /// One bench: the source line plus its derived other edge, each with its own XY and closed
        /// flag. For a sloped source, CrestAt and ToeAt take the source's interpolated Z and shift
        /// it by the constant gap between the edge level and SrcZ. With SrcZ 100, CrestZ 100 and
        /// ToeZ 90, a point where the source reads 101 gives crest 101 and toe 91.
        /// </summary>
        private sealed class Bench
        {
            public BenchLineInput Src { get; init; } = null!;
            public List<(double x, double y)> Crest { get; init; } = new();   // mép tầng
            public List<(double x, double y)> Toe { get; init; } = new();     // chân tầng
            public bool CrestClosed { get; init; }
            public bool ToeClosed { get; init; }
            public double CrestZ { get; init; }
            public double ToeZ { get; init; }
            public bool Sloped => Src.Slope.HasValue;
            public double CrestAt(double x, double y) => Sloped ? Src.ZAt(x, y, 0) + (CrestZ - SrcZ) : CrestZ;
            public double ToeAt(double x, double y) => Sloped ? Src.ZAt(x, y, 0) + (ToeZ - SrcZ) : ToeZ;
            public double SrcZ { get; init; }
        }

        /// <summary>Dựng toàn bộ theo các đường đã chọn: mép + chân mỗi tầng, kéo sườn ngoài cùng
        /// tới địa hình (nếu chọn), bề mặt kế hoạch ghép với bề mặt gốc, đường mép / chân,
        /// vạch taluy, biên khai thác và khối lượng.</summary>
        internal static BenchEdgeReport Execute(Document doc, IReadOnlyList<BenchLineInput> lines,
            BenchEdgeOptions o, TaluyOptions taluy)
        {
            var db = doc.Database;
            var v = o.Validate();
            if (v != null) throw new UserException(v);
            if (!LayerStandard.IsPeriod(o.Period))
                throw new UserException($"Kỳ \"{o.Period}\" không hợp lệ (vd 2027, 2026Q4, 2027T03).");

            // The base surface must still exist under the stored name; Update reaches this without
            // the dialog, so a renamed surface fails here.
            var baseDef = SurfaceStore.List(db).FirstOrDefault(d => d.Name == o.Terrain)
                ?? throw new UserException($"Không có bề mặt \"{o.Terrain}\" — chọn bề mặt địa hình gốc trong hộp thoại.");
            string name = o.EffectiveSurfaceName;
            // The planned surface is composed with the base, so sharing a name would overwrite the
            // base definition.
            if (name == baseDef.Name)
                throw new UserException("Tên bề mặt kế hoạch trùng bề mặt địa hình gốc — đặt tên khác.");

            string designLayer = DesignLayer(o.Period);
            // An existing surface with the planned name is reused only if it looks like this
            // period's bench surface: composite, only this period's design breakline layer, no
            // point layers. Any other surface is refused rather than overwritten.
            var keepDef = SurfaceStore.List(db).FirstOrDefault(d => d.Name == name);
            if (keepDef != null && (!keepDef.IsComposite
                || keepDef.BreaklineLayers.Count != 1 || keepDef.BreaklineLayers[0] != designLayer
                || keepDef.PointLayers.Count > 0))
                throw new UserException($"Đã có bề mặt \"{name}\" không phải bề mặt bờ tầng của kỳ {o.Period} — đặt tên bề mặt kế hoạch khác.");

            var terrain = SurfaceService.GetOrBuild(doc, baseDef).Tin;   // bề mặt gốc mới nhất
            // run is the horizontal distance between crest and toe; it is the offset distance for
            // every bench, used for floor extension and tick length.
            double run = BenchEdge.Run(o.Height, o.FaceAngle);
            // The side-choosing threshold is the run clamped to between 2 and 10 m. A run of 15
            // gives 10, and a run of 1 gives 2.
            double maxDh = Math.Max(2, Math.Min(run, 10));
            var warnings = new List<string>();
            var benches = new List<Bench>();

            // Wraps TryGetZ as a nullable so BenchEdge helpers can treat "outside the terrain" as
            // null.
            double? TerrainZ(double x, double y) => terrain.TryGetZ(x, y, out var t) ? t : (double?)null;

            foreach (var l in lines)
            {
                // Lines wholly off the terrain are skipped; lines partly off are kept with a
                // warning, because the planned surface only covers terrain.
                int inside = l.Xy.Count(p => terrain.TryGetZ(p.Item1, p.Item2, out _));
                if (inside == 0) { warnings.Add($"Đường {l.Handle} nằm ngoài bề mặt \"{baseDef.Name}\" — bỏ qua."); continue; }
                if (inside < l.Xy.Count)
                    warnings.Add($"Đường {l.Handle}: {l.Xy.Count - inside}/{l.Xy.Count} đỉnh ngoài bề mặt địa hình — " +
                        "phần đó không có trên bề mặt kế hoạch.");
                // LineZ combines the line's own level with the dialog default; a result of zero
                // means neither gave a level, so the line is skipped.
                double z = BenchEdge.LineZ(l.Z, o.DefaultZ);
                if (Math.Abs(z) < 1e-9)
                {
                    warnings.Add($"Đường {l.Handle} ở cao độ 0 và chưa nhập cao độ trong hộp thoại — bỏ qua.");
                    continue;
                }
                (List<(double, double)> xy, bool closed) other;
                // A preset other edge comes from Update when the user hand-edited it; it is used
                // as drawn instead of being recomputed.
                if (l.Other.HasValue)
                    other = l.Other.Value;
                else
                {
                    // ChooseSide picks the side of the drawn line where the other edge belongs.
                    // When it is not sure, the fallback side is reported so the user can force
                    // Left or Right.
                    var (side, sure) = BenchEdge.ChooseSide(l.Xy, l.Closed, TerrainZ, o.Kind, o.Mode, o.Side, maxDh);
                    if (!sure)
                        warnings.Add($"Đường {l.Handle}: địa hình hai bên chênh không rõ — đặt " +
                            $"{(o.Kind == BenchEdgeKind.Crest ? "chân" : "mép")} tầng bên TRÁI chiều vẽ; " +
                            "sai thì chọn Trái / Phải trong hộp thoại.");
                    // An offset can split into several pieces at narrow spots; only the longest
                    // piece becomes the other edge.
                    other = OffsetSide(l.Xy, l.Closed, run, side)
                        .OrderByDescending(c => BenchEdge.Length(c.xy, c.closed)).FirstOrDefault();
                }
                // A default tuple with null XY means no offset on the wanted side was possible.
                if (other.xy == null) { warnings.Add($"Không offset được đường {l.Handle} một đoạn {run:0.##} m " +
                    "(đường tự cắt / quá hẹp) — bỏ qua; sửa đường rồi chạy lại."); continue; }
                var (crestZ, toeZ) = BenchEdge.Levels(o.Kind, z, o.Height);
                bool lineIsCrest = o.Kind == BenchEdgeKind.Crest;
                // The drawn line is the crest or the toe depending on Kind; the offset fills the
                // other role.
                benches.Add(new Bench { Src = l,
                    Crest = lineIsCrest ? l.Xy : other.xy,
                    CrestClosed = lineIsCrest ? l.Closed : other.closed,
                    Toe = lineIsCrest ? other.xy : l.Xy,
                    ToeClosed = lineIsCrest ? other.closed : l.Closed,
                    CrestZ = crestZ, ToeZ = toeZ, SrcZ = z });
            }
            // All per-line warnings are appended to the error so the user sees why every line was
            // skipped.
            if (benches.Count == 0)
                throw new UserException("Không dựng được bờ tầng nào." +
                    (warnings.Count > 0 ? " " + string.Join(" ", warnings) : ""));

            // đường gãy 3D của bề mặt thiết kế: mép + chân mỗi tầng
            var breaklines = new List<(List<(double, double)> xy, bool closed, Func<double, double, double> z)>();
            foreach (var b in benches)
            {
                breaklines.Add((b.Crest, b.CrestClosed, b.CrestAt));
                breaklines.Add((b.Toe, b.ToeClosed, b.ToeAt));
            }
            // Counts successful extensions, for the summary only.
            int extended = 0;
            // Receives intermediate floor offsets that lay on terrain, so the floor between the
            // bench and the final offset is not left without breaklines.
            var tried = new List<(List<(double, double)> xy, bool closed, Func<double, double, double> z)>();

            // offset dần ra phía ngoài (kích thước tăng gấp đôi, tối đa 6 lần thử) tới khi gặp địa hình
            (List<(double, double)> xy, bool closed, Func<double, double, double> z)? ExtendToTerrain(
                List<(double, double)> src, bool closed, List<(double, double)> otherLine,
                Func<int, double> size, Func<double, double> distOf, Func<double, Func<double, double, double>> zOf,
                bool cut, bool flat, out bool reached, out double dh,
                List<(List<(double, double)> xy, bool closed, Func<double, double, double> z)> triedOut = null)
            {
                // Cleared on every call, so the caller only sees entries from this extension.
                triedOut?.Clear();
                // Early returns below report reached as true, so no "not reached" warning is
                // raised for lines that are not extended.
                reached = true;
                dh = 0;
                // The side is the opposite of where otherLine lies, so the extension grows outward
                // from the bench; zero means the side cannot be told.
                int side = -BenchEdge.MajoritySide(src, closed, otherLine);
                if (side == 0) return null;
                // A closed floor ring is not extended when the outward side matches the sign of
                // its signed area.
                if (closed && flat && side == (BenchEdge.SignedArea(src) > 0 ? 1 : -1)) return null;
                reached = false;
                (List<(double, double)> xy, bool closed, Func<double, double, double> z)? best = null;
                for (int k = 0; k <= 5; k++)
                {
                    double h = size(k);
                    var zAt = zOf(h);
                    var off = OffsetSide(src, closed, distOf(h), side)
                        .OrderByDescending(c => BenchEdge.Length(c.xy, c.closed)).FirstOrDefault();
                    // If an offset fails, the search stops and keeps the previous best.
                    if (off.xy == null) break;
                    // Before a larger attempt replaces best, the previous attempt is kept in
                    // triedOut if any of its vertices lies on terrain.
                    if (best.HasValue && triedOut != null
                        && best.Value.xy.Any(p => TerrainZ(p.Item1, p.Item2).HasValue))
                        triedOut.Add(best.Value);
                    best = (off.xy, off.closed, zAt);
                    // The floor extension is horizontal, so it adds no height; the slope extension
                    // reports how far it had to rise or sink.
                    dh = flat ? 0 : h;
                    if (BenchEdge.Reached(off.xy, zAt, TerrainZ, cut))
                    {
                        reached = true;
                        return best;
                    }
                }
                return best;
            }

            // Extension is skipped in Both mode; in Cut mode the slope grows upward and the floor
            // outward at the lowest level, and in Fill mode the reverse.
            if (o.ExtendToTerrain && o.Mode != ComposeMode.Both)
            {
                // Only benches whose crest is within 0.01 m of the highest crest (cut), or whose
                // toe is within 0.01 m of the lowest toe (fill), are outermost and get extended.
                double top = benches.Max(b => b.CrestZ), bottom = benches.Min(b => b.ToeZ);
                bool cut = o.Mode == ComposeMode.Cut;
                foreach (var b in benches)
                {
                    // sườn ngoài cùng: kéo cao thêm (đào) / sâu thêm (đắp) theo góc α
                    if (cut ? b.CrestZ >= top - 0.01 : b.ToeZ <= bottom + 0.01)
                    {
                        var (src, srcClosed, otherLine, zAt) = cut
                            ? (b.Crest, b.CrestClosed, b.Toe, (Func<double, double, double>)b.CrestAt)
                            : (b.Toe, b.ToeClosed, b.Crest, (Func<double, double, double>)b.ToeAt);
                        // Rises double each try: with H 10 they are 10, 20, 40, 80, 160 and 320 m.
                        // Each rise h is set back by h / tan α, so h 10 at α 60° gives about 5.77
                        // m, and the edge level moves up by h in cut and down by h in fill.
                        var ext = ExtendToTerrain(src, srcClosed, otherLine,
                            k => o.Height * Math.Pow(2, k),
                            h => h / Math.Tan(o.FaceAngle * Math.PI / 180),
                            h => (x, y) => cut ? zAt(x, y) + h : zAt(x, y) - h,
                            cut, false, out bool reached, out double dh);
                        if (ext.HasValue)
                        {
                            breaklines.Add(ext.Value);
                            extended++;
                            // A reached extension that needed more than three bench heights gets a
                            // warning, because it forms one tall continuous face.
                            if (reached && dh > 3 * o.Height + 1e-6)
                                warnings.Add(cut
                                    ? FormattableString.Invariant($"Đường {b.Src.Handle}: sườn trên cùng phải kéo cao thêm {dh:0} m (lùi {dh / Math.Tan(o.FaceAngle * Math.PI / 180):0} m) mới lên tới địa hình — bờ moong phía đó thành một sườn liền rất cao ở góc α = {o.FaceAngle:0.#}°. Nên vẽ thêm các mép tầng phía trên (đủ tới mặt địa hình) rồi chạy lại.")
                                    : FormattableString.Invariant($"Đường {b.Src.Handle}: sườn dưới cùng phải kéo sâu thêm {dh:0} m (lùi {dh / Math.Tan(o.FaceAngle * Math.PI / 180):0} m) mới gặp hết địa hình — có phía địa hình dốc hơn sườn α = {o.FaceAngle:0.#}°, khối lượng tăng mạnh. Cân nhắc thêm tầng, đổi vị trí / α, hoặc bỏ tick \"Kéo sườn tầng … tới gặp địa hình\"."));
                        }
                        // H·32 is the size of the last try, k = 5; with H 10 the message says 320
                        // m.
                        if (!reached)
                            warnings.Add(string.Format("Đường {0}: sườn kéo dài chưa gặp hết địa hình (đã thử cao thêm tới {1:0} m) — bề mặt kế hoạch có bậc ở mép.",
                                b.Src.Handle, o.Height * 32));
                    }
                    // phía bên kia: mặt bằng ngang tới gặp địa hình
                    if (cut ? b.ToeZ <= bottom + 0.01 : b.CrestZ >= top - 0.01)
                    {
                        var (src, srcClosed, otherLine, zAt) = cut
                            ? (b.Toe, b.ToeClosed, b.Crest, (Func<double, double, double>)b.ToeAt)
                            : (b.Crest, b.CrestClosed, b.Toe, (Func<double, double, double>)b.CrestAt);
                        // Floor widths start at the larger of run and H and double each try; the
                        // offset distance is the width itself and Z stays at the edge level.
                        var ext = ExtendToTerrain(src, srcClosed, otherLine,
                            k => Math.Max(run, o.Height) * Math.Pow(2, k),
                            h => h,
                            _ => zAt,
                            cut, true, out _, out _, tried);
                        if (ext.HasValue)
                        {
                            breaklines.Add(ext.Value);
                            // Intermediate floor offsets are added only when the extension
                            // produced a line.
                            breaklines.AddRange(tried);
                            extended++;
                        }
                    }
                }
            }

            using (doc.LockDocument())
            {
                // Previous design entities are collected before drawing and erased only after the
                // new ones are committed, so a failure while drawing leaves the old breaklines in
                // place.
                var oldDesign = DrawHelper.Collect(db, t => t == DesignTag(o.Period));
                bool hadLayer = HasLayer(db, designLayer);
                using (var draw = new DrawHelper(db, DesignTag(o.Period)))
                {
                    // Each breakline becomes a 3D polyline whose vertex Z comes from its level
                    // function, so sloped benches keep their varying levels.
                    foreach (var (xy, closed, zAt) in breaklines)
                        draw.Add(new Polyline3d(Poly3dType.SimplePoly, new Point3dCollection(
                            xy.Select(p => new Point3d(p.Item1, p.Item2, zAt(p.Item1, p.Item2))).ToArray()), closed),
                            designLayer, null);
                    // layer thiết kế mới tạo thì tắt đi (trừ khi là layer hiện hành)
                    if (!hadLayer)
                    {
                        var lt = (LayerTable)draw.Tr.GetObject(db.LayerTableId, OpenMode.ForRead);
                        if (lt.Has(designLayer) && db.Clayer != lt[designLayer])
                            ((LayerTableRecord)draw.Tr.GetObject(lt[designLayer], OpenMode.ForWrite)).IsOff = true;
                    }
                    draw.Commit();
                }
                DrawHelper.Erase(db, oldDesign);
            }

            // Reusing the existing definition keeps user changes to contour and label settings; a
            // new one copies them from the base surface.
            var def = keepDef?.Clone() ?? new SurfaceDefinition
            {
                Name = name,
                ContourInterval = baseDef.ContourInterval,
                MajorEvery = baseDef.MajorEvery,
                TextHeight = baseDef.TextHeight,
                MapScale = baseDef.MapScale,
                ContourSmoothing = baseDef.ContourSmoothing,
            };
            // These fields are always overwritten, so a reused definition is forced back to a
            // single design layer composed onto the current base with the current mode.
            def.PointLayers = new List<string>();
            def.BreaklineLayers = [designLayer];
            def.ComposeBase = baseDef.Name;
            def.ComposeMode = o.Mode;
            def.Note = FormattableString.Invariant($"ZALDELIA_LT_BOTANG: H = {o.Height:0.##} m, α = {o.FaceAngle:0.#}°, {SurfaceComposite.ModeText(o.Mode)}");
            def.Updated = DateTime.Now;
            using (doc.LockDocument())
                SurfaceStore.Save(db, def, null);
            // The cached TIN of this name is dropped before Build, so the rebuild uses the
            // breaklines just drawn and not a stale cache.
            SurfaceService.Forget(doc, name);
            var built = SurfaceService.Build(doc, def);
            var tin = built.Tin;
            warnings.AddRange(built.Result.Warnings);

            // Sampling step for clipping edges against terrain: a quarter of the terrain index
            // cell, at least 0.25 m. A cell of 4 m gives 1 m, and a cell of 0.5 m gives 0.25 m.
            double step = Math.Max(0.25, terrain.IndexCell / 4.0);
            int ticks = 0, edges = 0;
            string plan2d = PlanTag(o.Period);
            using (doc.LockDocument())
            {
                // Old plan entities are erased only after the new ones are committed, as with the
                // design layer above.
                var oldPlan = DrawHelper.Collect(db, t => t == plan2d);
                using (var draw = new DrawHelper(db, plan2d))
                {
                    double textH = o.TextHeight;
                    foreach (var b in benches)
                    {
                        var parts = new (List<(double, double)> xy, bool closed, double z, Func<double, double, double> zAt, string layer, BenchOutputRole role)[]
                        {
                            (b.Crest, b.CrestClosed, b.CrestZ, b.CrestAt, CrestLayer(o.Period), BenchOutputRole.Crest),
                            (b.Toe, b.ToeClosed, b.ToeZ, b.ToeAt, ToeLayer(o.Period), BenchOutputRole.Toe),
                        };
                        foreach (var (xy, closed, z, zAt, layer, role) in parts)
                        {
                            // Edges are clipped by terrain under the compose mode, so only the
                            // parts that change the terrain are drawn. A sloped bench uses its
                            // level function, a flat one its constant level.
                            var pieces = (b.Sloped
                                ? BenchEdge.ClipByTerrain(xy, closed, zAt, TerrainZ, o.Mode, step, 0.01)
                                : BenchEdge.ClipByTerrain(xy, closed, z, TerrainZ, o.Mode, step, 0.01)).ToList();
                            foreach (var piece in pieces)
                            {
                                List<(double, double)> pts = piece.Points.Select(p => (p.X, p.Y)).ToList();
                                Entity ent;
                                List<(double, double)> sigXy;
                                // Sloped edges are drawn as 3D polylines with per-vertex Z; flat
                                // edges become LW polylines at a fixed elevation.
                                if (b.Sloped)
                                {
                                    ent = draw.Add(new Polyline3d(Poly3dType.SimplePoly, new Point3dCollection(
                                        piece.Points.Select(p => new Point3d(p.X, p.Y, p.Z)).ToArray()), piece.Closed), layer, null);
                                    sigXy = pts;
                                }
                                else
                                {
                                    var pl = draw.Poly(pts, layer, piece.Closed, null, 0);
                                    pl.Elevation = z;
                                    ent = pl;
                                    // The signature is computed from the vertices of the drawn
                                    // polyline, so OutputPieces later reads back a matching
                                    // signature unless the user edits the line.
                                    sigXy = DrawHelper.PolyXy(pl);
                                }
                                // The xdata records the source handle, the role, the drawn
                                // signature and the number of pieces; Update uses these to tell
                                // hand-edited outputs from untouched ones.
                                SetInfo(ent, plan2d, new BenchOutputInfo(b.Src.Handle, role,
                                    BenchUpdate.Signature(sigXy, piece.Closed), pieces.Count));
                                edges++;
                                // Labels go only on pieces longer than six text heights; with text
                                // height 2 a piece must exceed 12 m.
                                if (o.Labels && BenchEdge.Length(pts, piece.Closed) > 6 * textH)
                                    Label(draw, pts, b.Sloped ? (double?)null : z, zAt, textH, layer);
                            }
                        }
                        if (o.Taluy)
                        {
                            // Closed rings get their first point repeated so ticks also cover the
                            // closing segment.
                            List<(double, double)> crest = b.CrestClosed ? [.. b.Crest, b.Crest[0]] : b.Crest;
                            List<(double, double)> toe = b.ToeClosed ? [.. b.Toe, b.Toe[0]] : b.Toe;
                            // Tick length is capped at 1.5 × run + 1; a run of 5.77 m gives about
                            // 9.66 m. Ticks are kept only where the planned TIN differs from the
                            // terrain by more than 5 mm, so ticks do not fall on unchanged ground.
                            foreach (var (p1, p2) in BenchEdge.ClipTicks(
                                TaluyPattern.Ticks(crest, toe, taluy, run * 1.5 + 1),
                                (x, y) => terrain.TryGetZ(x, y, out var tz) && tin.TryGetZ(x, y, out var pz) && Math.Abs(pz - tz) > 0.005,
                                0.15, 16))
                            {
                                // Ticks carry the source handle with the Tick role and an empty
                                // signature; Update ignores them, and RedrawBenchTicks finds them
                                // by source.
                                SetInfo(draw.Poly([p1, p2], TaluyLayer(o.Period), false, null, 0), plan2d,
                                    new BenchOutputInfo(b.Src.Handle, BenchOutputRole.Tick, "", 0));
                                ticks++;
                            }
                        }
                    }
                    // Daylight lines get only the DrawHelper tag, with no per-source xdata,
                    // because they belong to the whole surface.
                    foreach (var dl in built.Daylight)
                        draw.Add(new Polyline3d(Poly3dType.SimplePoly, new Point3dCollection(
                            dl.Points.Select(p => new Point3d(p.X, p.Y, p.Z)).ToArray()), dl.Closed),
                            DaylightLayer(o.Period), null);
                    draw.Commit();
                }
                DrawHelper.Erase(db, oldPlan);
            }
            // Runs after the plan outputs change, so taluy auto-updating does not act on the
            // entities just replaced.
            TaluyAutoUpdater.Invalidate(db);

            var designTin = built.DesignTin;
            // The exact composite volume is used when the build returned a design TIN; otherwise
            // the base and planned TINs are compared directly.
            var vol = designTin != null
                ? SurfaceComposite.ExactVolume(terrain, designTin, o.Mode, null)
                : TinTinVolume.Compute(terrain, tin, null);
            double area = PlanArea(tin, terrain);
            using (doc.LockDocument())
            {
                // The last volume request is repointed so the volume command opens with base and
                // plan preselected.
                var req = VolumeService.LoadLast(db);
                req.Before = baseDef.Name;
                req.After = name;
                VolumeService.SaveLast(db, req);
            }
            OpenPitController.Instance.Refresh(doc);

            // Bench levels are counted as distinct crest levels rounded to 0.01 m, so 100.004 and
            // 100.001 count once.
            int levels = benches.Select(b => Math.Round(b.CrestZ, 2)).Distinct().Count();
            string msg = string.Format("Bờ tầng kế hoạch kỳ {0}: {1} đường ({2} mức mép tầng), H = {3:0.##} m, α = {4:0.#}° (sườn rộng {5:0.##} m)",
                    o.Period, benches.Count, levels, o.Height, o.FaceAngle, run)
                + (extended > 0 ? string.Format(", {0} đường kéo tới địa hình", extended) : "")
                + ". Bề mặt kế hoạch \"" + name + "\" = thiết kế ghép với \"" + baseDef.Name + "\" ("
                + SurfaceComposite.ModeText(o.Mode) + "), " + VolumeService.N(tin.TriangleCount) + " tam giác; "
                + string.Format("biên khai thác {0} đường (layer {1}); {2} đường mép / chân, {3} vạch taluy.",
                    built.Daylight.Count, DaylightLayer(o.Period), edges, ticks)
                + "\n[ZALDELIA] Khối lượng kế hoạch (TIN chồng TIN): đào " + VolumeService.N(vol.Cut) + " m³, đắp "
                + VolumeService.N(vol.Fill) + " m³; diện tích kế hoạch " + VolumeService.N(area)
                + " m².\n[ZALDELIA] Bảng khối lượng / theo mức / mặt cắt: Khối lượng (ZALDELIA_LT_KHOILUONG) đã chọn sẵn Trước = \""
                + baseDef.Name + "\", Sau = \"" + name + "\". Nghiệm thu thì dùng bề mặt đo cuối kỳ thay cho bề mặt kế hoạch.";
            Log.Info("ZALDELIA_LT_BOTANG " + msg);
            return new BenchEdgeReport(name, baseDef.Name, benches.Count, levels, ticks, built.Daylight.Count,
                vol.Cut, vol.Fill, area, warnings, msg);
        }

        /// <summary>Ghi cao độ ở đầu đường, chữ xoay theo hướng đường (không lộn ngược).</summary>
        private static void Label(DrawHelper d, List<(double, double)> pts, double? z0,
            Func<double, double, double> zAt, double h, string layer)
        {
            // Only the first station is used, so the label sits at the start of the piece and
            // follows its direction.
            var stations = BenchEdge.Stations(pts, false, 1);
            if (stations.Count == 0) return;
            var (p, dir) = stations[0];
            // Sloped pieces have no single level, so the label reads the level at the label point.
            double z = z0 ?? zAt(p.Item1, p.Item2);
            double ang = Math.Atan2(dir.Item2, dir.Item1);
            // Directions pointing left are turned by 180° so text never reads upside down; a
            // direction of 135° becomes 315°.
            if (ang > Math.PI / 2 || ang < -Math.PI / 2) ang += Math.PI;
            // The text is set 0.4 text heights off the line, perpendicular to the turned
            // direction.
            d.AsNumber(d.Text(SectionService.FormatLevel(z),
                p.Item1 - Math.Sin(ang) * h * 0.4, p.Item2 + Math.Cos(ang) * h * 0.4, h, layer,
                TextHorizontalMode.TextCenter, TextVerticalMode.TextBottom, ang, null));
        }

        /// <summary>Diện tích (mặt bằng) các tam giác kế hoạch khác bề mặt gốc.</summary>
        private static double PlanArea(TinModel plan, TinModel terrain)
        {
            // Sums the plan area of planned triangles whose centroid differs from the terrain by
            // at least 5 mm; centroids off the terrain are not counted.
            double area = 0;
            for (int t = 0; t < plan.TriangleCount; t++)
            {
                var (a, b, c) = plan.Triangle(t);
                // TIN vertex coordinates are local, so OffsetX and OffsetY are added back before
                // sampling the terrain.
                double cx = (plan.X[a] + plan.X[b] + plan.X[c]) / 3;
                double cy = (plan.Y[a] + plan.Y[b] + plan.Y[c]) / 3;
                double cz = (plan.Z[a] + plan.Z[b] + plan.Z[c]) / 3;
                // Half the absolute cross product is the triangle's plan area: (0,0), (10,0),
                // (0,10) gives 50.
                if (terrain.TryGetZ(cx + plan.OffsetX, cy + plan.OffsetY, out var tz) && !(Math.Abs(cz - tz) < 0.005))
                    area += Math.Abs((plan.X[b] - plan.X[a]) * (plan.Y[c] - plan.Y[a])
                                   - (plan.X[c] - plan.X[a]) * (plan.Y[b] - plan.Y[a])) / 2;
            }
            return area;
        }

        /// <summary>Offset đường một đoạn <paramref name="dist"/> về phía <paramref name="sign"/>.</summary>
        internal static List<(List<(double, double)> xy, bool closed)> OffsetSide(
            List<(double, double)> xy, bool closed, double dist, int sign)
        {
            // Offsets through a temporary polyline that is never added to the database and is
            // disposed afterwards. +dist is tried first, then -dist, and only curves lying on the
            // wanted side of the source are kept. The result is empty when neither distance gives
            // one, and callers then get a default tuple with null XY.
            var result = new List<(List<(double, double)> xy, bool closed)>();
            using (var pl = new Polyline())
            {
                for (int i = 0; i < xy.Count; i++)
                    pl.AddVertexAt(i, new Point2d(xy[i].Item1, xy[i].Item2), 0, 0, 0);
                pl.Closed = closed;
                foreach (double d in new[] { dist, -dist })
                {
                    DBObjectCollection curves;
                    // A failed offset for one distance only skips that distance.
                    try { curves = pl.GetOffsetCurves(d); }
                    catch (Autodesk.AutoCAD.Runtime.Exception) { continue; }
                    foreach (DBObject obj in curves)
                    {
                        // Every returned curve is disposed, kept or not, because only its vertex
                        // list is used.
                        using (obj)
                        {
                            if (!(obj is Polyline off) || off.NumberOfVertices < 2) continue;
                            var pts = DrawHelper.PolyXy(off);
                            if (pts.Count >= 2 && BenchEdge.MajoritySide(xy, closed, pts) == sign)
                                result.Add((pts, off.Closed));
                        }
                    }
                    // Curves from the first distance that gives any match are used; the opposite
                    // distance is not tried.
                    if (result.Count > 0) break;
                }
                return result;
            }
        }

        private static bool HasLayer(Database db, string name)
        {
            // Only reads the layer table; used to decide whether the design layer is new before
            // drawing creates it.
            using (var tr = db.TransactionManager.StartOpenCloseTransaction())
            {
                bool has = ((LayerTable)tr.GetObject(db.LayerTableId, OpenMode.ForRead)).Has(name);
                tr.Commit();
                return has;
            }
        }

        private static void SetInfo(Entity e, string tag, BenchOutputInfo info)
        {
            // The xdata is the application name followed by two strings, tag then info; TagAndInfo
            // reads them back in that order.
            using (var rb = new ResultBuffer(
                new TypedValue((int)DxfCode.ExtendedDataRegAppName, "ZALDELIA"),
                new TypedValue((int)DxfCode.ExtendedDataAsciiString, tag),
                new TypedValue((int)DxfCode.ExtendedDataAsciiString, info.ToString())))
            {
                e.XData = rb;
            }
        }

        /// <summary>
        /// Returns the first xdata string as the tag and the second as the info; both are null when
        /// the entity has no xdata for the application.
        /// </summary>
        internal static (string tag, string info) TagAndInfo(Entity e)
        {
            using (var rb = e.GetXDataForApplication("ZALDELIA"))
            {
                if (rb == null) return (null, null);
                string tag = null, info = null;
                foreach (TypedValue tv in rb)
                {
                    if (tv.TypeCode != (int)DxfCode.ExtendedDataAsciiString) continue;
                    if (tag == null) tag = (string)tv.Value;
                    else { info = (string)tv.Value; break; }
                }
                return (tag, info);
            }
        }

        /// <summary>
        /// Turns a plan tag like "KH_BOTANG|2027" back into "2027"; any other tag gives null.
        /// </summary>
        internal static string PeriodOfTag(string tag) =>
            tag.StartsWith(PlanPrefix, StringComparison.Ordinal) ? tag.Substring(PlanPrefix.Length) : null;

        /// <summary>
        /// Copies through JSON serialization so the stored record does not share objects with
        /// options that are changed later; only what serializes survives the copy.
        /// </summary>
        private static T CloneJson<T>(T o) =>
            JsonSerializer.Deserialize<T>(JsonSerializer.Serialize(o, (JsonSerializerOptions)null), (JsonSerializerOptions)null);

        internal static List<BenchRunRecord> Runs(Database db) => DwgJsonStore.List<BenchRunRecord>(db, RunDict);

        /// <summary>Lưu bản ghi lần chạy của kỳ (tham số + đường nguồn) để Cập nhật KH dựng lại.</summary>
        internal static void SaveRun(Document doc, BenchEdgeOptions opt, TaluyOptions taluy,
            IReadOnlyList<BenchLineInput> lines, IReadOnlyDictionary<string, BenchSourceRecord> keep = null)
        {
            var db = doc.Database;
            var sources = new List<BenchSourceRecord>();
            foreach (var l in lines)
            {
                // Sources whose handle no longer resolves are left out of the record, so the next
                // update does not look for them.
                var id = DesignCommands.IdOf(db, l.Handle);
                if (id.IsNull) continue;
                // The signature is taken from the source entity as it is now, not from l.Xy. When
                // Update replaced l.Xy with a hand-edited shape, the next update still compares
                // against the real source line.
                var current = ReadLines(db, [id]).FirstOrDefault();
                // Update passes its records so their Self shape and flags carry over; a first run
                // starts from empty records.
                var src = keep != null && keep.TryGetValue(l.Handle, out var kept) ? kept : new BenchSourceRecord();
                src.Handle = l.Handle;
                src.SourceSig = current == null ? "" : BenchUpdate.Signature(current.Xy, current.Closed);
                // A pinned other edge is kept only while the input line carries one; otherwise any
                // earlier pin is cleared.
                if (l.Other.HasValue)
                {
                    src.Other = BenchSourceRecord.Pack(l.Other.Value.Item1);
                    src.OtherClosed = l.Other.Value.Item2;
                }
                else
                    src.Other = null;
                sources.Add(src);
            }
            var run = new BenchRunRecord
            {
                Period = opt.Period,
                Options = CloneJson(opt),
                Taluy = CloneJson(taluy),
                Sources = sources,
                Updated = DateTime.Now,
            };
            using (doc.LockDocument())
                DwgJsonStore.Save(db, RunDict, run.Period, run, null);
        }

        /// <summary>Cập nhật KH: dựng lại bờ tầng các kỳ đã chạy theo đường nguồn hiện tại.</summary>
        [CommandMethod(UpdateCommand)]
        public void UpdateRun() => CommandGuard.Run(UpdateCommand, ed =>
        {
            var doc = Application.DocumentManager.MdiActiveDocument;
            // Newest first, so the default period in the prompt is the most recently run one.
            var runs = Runs(doc.Database).OrderByDescending(r => r.Updated).ToList();
            if (runs.Count == 0)
                throw new UserException("Bản vẽ chưa có bản ghi Bờ tầng KH nào (bờ tầng vẽ bằng bản trước 2.17.1, hoặc chưa vẽ). " +
                    "Chạy Bờ tầng KH (ZALDELIA_LT_BOTANG) một lần, từ đó sửa đường rồi bấm Cập nhật KH là đủ.");

            List<BenchRunRecord> todo;
            // A single stored period is updated without asking.
            if (runs.Count == 1)
                todo = runs;
            else
            {
                string periods = string.Join(", ", runs.Select(r => r.Period));
                var opt = new PromptStringOptions("\nKỳ cần cập nhật (" + periods + "; T = tất cả) <" + runs[0].Period + ">: ")
                {
                    AllowSpaces = false,
                    DefaultValue = runs[0].Period,
                    UseDefaultValue = true,
                };
                var res = ed.GetString(opt);
                if (res.Status != PromptStatus.OK) return;
                string answer = res.StringResult.Trim();
                // "T" or "Tatca", in any case, updates every stored period.
                if (answer.Equals("T", StringComparison.OrdinalIgnoreCase) || answer.Equals("Tatca", StringComparison.OrdinalIgnoreCase))
                    todo = runs;
                else
                {
                    // Periods are matched case-insensitively; an unknown answer lists the valid
                    // periods in the error.
                    var one = runs.FirstOrDefault(x => string.Equals(x.Period, answer, StringComparison.OrdinalIgnoreCase))
                        ?? throw new UserException("Không có kỳ \"" + answer + "\" — các kỳ đã chạy Bờ tầng KH: " + periods + ".");
                    todo = [one];
                }
            }
            // Periods are rebuilt in ordinal order of their names, whatever order the user typed
            // or chose.
            foreach (var rec in todo.OrderBy(r => r.Period, StringComparer.Ordinal))
            {
                var (rep, notes) = Update(doc, rec);
                foreach (var n in notes) ed.WriteMessage("\n[ZALDELIA] " + n);
                foreach (var w in rep.Warnings) ed.WriteMessage("\n[ZALDELIA] ⚠ " + w);
                ed.WriteMessage("\n[ZALDELIA] Cập nhật KH — " + rep.Message + "\n");
            }
        });

        /// <summary>
        /// Rebuilds one period from its record and reports what happened to each source. A Self
        /// shape is used only while the source is unchanged. A hand-edited self edge is written
        /// back into the source when it is an LW polyline and kept as Self otherwise. A hand-edited
        /// other edge is pinned as Other and unpinned when deleted. Execute then runs with the
        /// stored options and the record is saved again.
        /// </summary>
        internal static (BenchEdgeReport report, List<string> notes) Update(Document doc, BenchRunRecord rec)
        {
            var db = doc.Database;
            var notes = new List<string>();
            // Kind tells which role the source line drew, crest or toe; the names are only for the
            // notes.
            var role = rec.Options.Kind == BenchEdgeKind.Crest ? BenchOutputRole.Crest : BenchOutputRole.Toe;
            string selfName = role == BenchOutputRole.Crest ? "mép" : "chân";
            string otherName = role == BenchOutputRole.Crest ? "chân" : "mép";
            var outputs = OutputPieces(db, rec.Period);
            var lines = new List<BenchLineInput>();
            // Case-insensitive keys match the comparer OutputPieces uses for handles.
            var keep = new Dictionary<string, BenchSourceRecord>(StringComparer.OrdinalIgnoreCase);

            foreach (var src in rec.Sources)
            {
                var id = DesignCommands.IdOf(db, src.Handle);
                // A deleted or unreadable source drops that bench and is reported.
                var line = id.IsNull ? null : ReadLines(db, [id]).FirstOrDefault();
                if (line == null)
                {
                    notes.Add("Đường nguồn " + src.Handle + " không còn (đã xoá / không đọc được) — bỏ tầng đó.");
                    continue;
                }
                if (src.Self != null)
                {
                    // The source is unchanged since the last save, so the hand-edited shape stored
                    // earlier stands in for it.
                    if (BenchUpdate.Signature(line.Xy, line.Closed) == src.SourceSig)
                        line = line with { Xy = BenchSourceRecord.Unpack(src.Self), Closed = src.SelfClosed };
                    else
                    {
                        src.Self = null;
                        notes.Add("Đường nguồn " + src.Handle + " vừa được sửa — bỏ hình " + selfName +
                            " sửa tay lần trước, dựng theo đường nguồn.");
                    }
                }

                // A source with no drawn outputs gets a default pair whose null lists become empty
                // lists below.
                outputs.TryGetValue(src.Handle, out var pieces);
                // Decide compares each output's stored signature with its current geometry to find
                // hand edits and deleted pieces.
                var decision = BenchUpdate.Decide(role, pieces.Item1 ?? new List<BenchPiece>(),
                    pieces.Item2 ?? new List<BenchPiece>(), src.Other != null, src.Handle);
                if (decision.Warning != null) notes.Add("⚠ " + decision.Warning);

                if (decision.NewSelf.HasValue)
                {
                    var (selfXy, selfClosed) = decision.NewSelf.Value;
                    // Only LW polylines can be written back; WriteBack returns false for 2D and 3D
                    // polylines, and the shape is kept as Self instead.
                    if (WriteBack(db, id, selfXy, selfClosed))
                    {
                        src.Self = null;
                        notes.Add("Đường " + selfName + " tầng của nguồn " + src.Handle + " đã sửa tay — đã chép hình sửa vào đường nguồn.");
                    }
                    else
                    {
                        src.Self = BenchSourceRecord.Pack(selfXy);
                        src.SelfClosed = selfClosed;
                        notes.Add("Đường " + selfName + " tầng của nguồn " + src.Handle +
                            " đã sửa tay — dùng hình đã sửa (đường nguồn là polyline 2D / 3D nên giữ nguyên).");
                    }
                    // The edited shape drives this rebuild either way.
                    line = line with { Xy = selfXy.ToList(), Closed = selfClosed };
                }

                if (decision.NewOther.HasValue)
                {
                    var (otherXy, otherClosed) = decision.NewOther.Value;
                    src.Other = BenchSourceRecord.Pack(otherXy);
                    src.OtherClosed = otherClosed;
                    notes.Add("Đường " + otherName + " tầng của nguồn " + src.Handle +
                        " đã sửa tay — giữ cố định theo đường sửa (xoá đường đó rồi Cập nhật KH để tính lùi lại).");
                }
                else if (decision.DropOther && src.Other != null)
                {
                    src.Other = null;
                    notes.Add("Đường " + otherName + " sửa tay của nguồn " + src.Handle + " đã bị xoá — tính lùi H / tan α lại như cũ.");
                }
                else if (src.Other != null)
                    notes.Add("Đường " + otherName + " tầng của nguồn " + src.Handle + " đang theo đường anh / chị sửa tay.");

                // A pinned other edge goes into Execute through Other, which skips side choice and
                // offsetting for this line.
                if (src.Other != null)
                    line = line with { Other = (BenchSourceRecord.Unpack(src.Other), src.OtherClosed) };
                lines.Add(line);
                keep[src.Handle] = src;
            }
            if (lines.Count == 0)
                throw new UserException("Kỳ " + rec.Period + ": không còn đường nguồn nào — chạy lại Bờ tầng KH (ZALDELIA_LT_BOTANG) với các đường mép / chân mới.");

            // Execute works on a copy, so the stored record's options stay as loaded.
            var opt = CloneJson(rec.Options);
            var rep = Execute(doc, lines, opt, rec.Taluy);
            // SaveRun gets the updated records so Self and Other changes made above persist, and
            // it signs the source as it now stands.
            SaveRun(doc, opt, rec.Taluy, lines, keep);
            Log.Info("ZALDELIA_LT_CAPNHATKH kỳ " + rec.Period + ": " + string.Join(" | ", notes));
            return (rep, notes);
        }

        /// <summary>Các đường mép / chân đã vẽ của kỳ, theo handle đường nguồn.</summary>
        private static Dictionary<string, (List<BenchPiece> crest, List<BenchPiece> toe)> OutputPieces(Database db, string period)
        {
            // Groups the period's drawn crest and toe pieces by source handle. Each piece holds
            // the signature and piece count from its xdata and the signature of its current
            // geometry; a mismatch marks a hand edit.
            var result = new Dictionary<string, (List<BenchPiece> crest, List<BenchPiece> toe)>(StringComparer.OrdinalIgnoreCase);
            string tag = PlanTag(period);
            using (var tr = db.TransactionManager.StartOpenCloseTransaction())
            {
                var ms = (BlockTableRecord)tr.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(db), OpenMode.ForRead);
                foreach (ObjectId id in ms)
                {
                    // Entities on locked layers are still opened; only LW and 3D polylines can be
                    // plan edges.
                    if (!(tr.GetObject(id, OpenMode.ForRead, false, true) is Curve c) || !(c is Polyline || c is Polyline3d))
                        continue;
                    var (t, infoText) = TagAndInfo(c);
                    if (t != tag) continue;
                    var parsed = BenchOutputInfo.Parse(infoText);
                    // Ticks and untagged or unparseable entities are skipped; only crest and toe
                    // pieces take part in edit detection.
                    if (!parsed.HasValue
                        || (parsed.Value.Role != BenchOutputRole.Crest && parsed.Value.Role != BenchOutputRole.Toe))
                        continue;
                    var info = parsed.Value;
                    var xy = DrawHelper.Xy(c, tr);
                    if (xy == null || xy.Count < 2) continue;
                    var piece = new BenchPiece(info.Sig, info.Count, BenchUpdate.Signature(xy, c.Closed), xy, c.Closed);
                    // The value tuple is copied out of the dictionary, so it must be stored back
                    // after a list is created or extended.
                    result.TryGetValue(info.Source, out var pair);
                    if (info.Role == BenchOutputRole.Crest)
                        (pair.crest ??= new List<BenchPiece>()).Add(piece);
                    else
                        (pair.toe ??= new List<BenchPiece>()).Add(piece);
                    result[info.Source] = pair;
                }
                tr.Commit();
                return result;
            }
        }

        /// <summary>Chép hình đã sửa vào đường nguồn (chỉ LWPOLYLINE); không phải → false.</summary>
        private static bool WriteBack(Database db, ObjectId id, List<(double, double)> xy, bool closed)
        {
            // Opens even on a locked layer. A non-LW polyline is left untouched and false is
            // returned; the transaction is still committed to end it.
            using (var tr = db.TransactionManager.StartTransaction())
            {
                if (!(tr.GetObject(id, OpenMode.ForWrite, false, true) is Polyline pl))
                {
                    tr.Commit();
                    return false;
                }
                int old = pl.NumberOfVertices;
                // New vertices are appended after the old ones, and the old ones are then removed
                // from the highest index down. The polyline never becomes empty, and lower indices
                // stay valid while removing. Bulges and widths are set to 0, so arcs become
                // straight segments.
                for (int i = 0; i < xy.Count; i++)
                    pl.AddVertexAt(old + i, new Point2d(xy[i].Item1, xy[i].Item2), 0, 0, 0);
                for (int i = old - 1; i >= 0; i--)
                    pl.RemoveVertexAt(i);
                pl.Closed = closed;
                tr.Commit();
                return true;
            }
        }

        /// <summary>Vẽ lại vạch taluy của một đường nguồn theo mép / chân hiện có; kỳ không bật
        /// taluy → null.</summary>
        internal static List<ObjectId> RedrawBenchTicks(Document doc, string period, string source,
            IReadOnlyList<ObjectId> oldIds)
        {
            // Rebuilds the ticks of one source from its current crest and toe pieces and returns
            // the new ids; the old ids are erased only after the new ticks are committed.
            var db = doc.Database;
            var rec = DwgJsonStore.Get<BenchRunRecord>(db, RunDict, period);
            // With no run record, or taluy off for the period, nothing is drawn and null tells the
            // caller to leave ticks alone.
            if (rec == null || !rec.Options.Taluy) return null;

            var pair = OutputPieces(db, period).TryGetValue(source, out var found) ? found : default;
            var crests = pair.crest ?? new List<BenchPiece>();
            var toes = pair.toe ?? new List<BenchPiece>();

            // Terrain is optional here; when it is missing or fails to build, ticks are drawn
            // unclipped.
            TinModel terrain = null;
            var def = SurfaceStore.List(db).FirstOrDefault(s => s.Name == rec.Options.Terrain);
            if (def != null)
            {
                try { terrain = SurfaceService.GetOrBuild(doc, def).Tin; }
                catch (UserException) { terrain = null; }
            }
            double run = BenchEdge.Run(rec.Options.Height, rec.Options.FaceAngle);
            // A stored taluy setting that no longer validates falls back to defaults instead of
            // failing the redraw.
            var taluy = rec.Taluy.Validate() == null ? rec.Taluy : new TaluyOptions();

            var ticks = new List<((double, double), (double, double))>();
            // Ticks start from crest pieces only, so a source with toes but no crests gets none.
            foreach (var c in crests)
            {
                List<(double, double)> crest = c.Closed ? [.. c.Xy, c.Xy[0]] : c.Xy;
                // Each crest piece is paired with the toe piece nearest on average; with no toes,
                // a null toe goes to TaluyPattern.Ticks.
                var toe = toes.OrderBy(t => MeanDistance(c.Xy, t.Xy)).FirstOrDefault();
                List<(double, double)> toeXy = toe == null ? null : toe.Closed ? [.. toe.Xy, toe.Xy[0]] : toe.Xy;
                var q = TaluyPattern.Ticks(crest, toeXy, taluy, run * 1.5 + 1);
                // Unlike Execute, clipping here only checks that a tick lies on the terrain, not
                // that the plan differs from it.
                ticks.AddRange(terrain == null ? q : BenchEdge.ClipTicks(q, (x, y) => terrain.TryGetZ(x, y, out _), 0.15, 16));
            }

            var ids = new List<ObjectId>();
            string tag = PlanTag(period);
            using (var draw = new DrawHelper(db, tag))
            {
                foreach (var (p1, p2) in ticks)
                {
                    var pl = draw.Poly([p1, p2], TaluyLayer(period), false, null, 0);
                    SetInfo(pl, tag, new BenchOutputInfo(source, BenchOutputRole.Tick, "", 0));
                    ids.Add(pl.ObjectId);
                }
                draw.Commit();
            }
            // Ids already erased or null are skipped so the erase does not touch dead objects.
            DrawHelper.Erase(db, oldIds.Where(id => !id.IsNull && !id.IsErased));
            return ids;
        }

        private static double MeanDistance(List<(double, double)> a, List<(double, double)> b)
        {
            // An empty first line, or a second line with fewer than two points, gives MaxValue, so
            // that candidate sorts last.
            if (a.Count == 0 || b.Count < 2) return double.MaxValue;
            double sum = 0;
            foreach (var p in a)
                sum += TaluyStretch.Project(b, p).Item3;
            return sum / a.Count;
        }
    }
}
