/*
 * Implements three drawing commands and their helpers: reading heights on one or more built
 * surfaces, draping lines and polylines onto a surface as new 3D polylines, and checking surveyed
 * points against a surface with an accuracy report. Each command runs inside CommandGuard.Run. It
 * first picks surfaces through ChooseSurface or ChooseSurfaces, which build or reuse a surface via
 * SurfaceService.GetOrBuild, and then queries that surface's Tin. Heights come only from TryGetZ
 * or TryGetSlope, so a miss is reported or counted rather than replaced by another value. Every
 * write locks the document, opens model space in one transaction and commits once, so an exception
 * before the commit leaves the drawing unchanged.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;
using Microsoft.Win32;
using CmdFlags = Autodesk.AutoCAD.Runtime.CommandFlags;
using DraneVik.Plugin.Core;
using DraneVik.Plugin.Features.OpenPit.Logic;

namespace DraneVik.Plugin.Features.OpenPit
{
    /// <summary>
    /// Command probes: lookups against an existing bề mặt, writing only labels + optional
    /// checking points. A point OUTSIDE the surface is reported as such; never a made-up height.
    /// </summary>
    public class SurfaceToolCommands
    {
        /// <summary>Layer of a «Tra cao do» label.</summary>
        public const string LabelLayer = "ZALDELIA-LT-TRA_CAO";
        /// <summary>Layer of KIEM labels.</summary>
        public const string CheckLayer = "ZALDELIA-LT-KIEM_BEMAT";

        /// <summary>
        /// Parse one pick from an S1…Sn prompt: «S3», «s3» or «3» → 2. 0-based, null if it isn't a
        /// number inside 1..count.
        /// </summary>
        internal static int? PickIndex(string s, int count)
        {
            // A null input is treated as empty, which fails the parse and yields null. Examples
            // with count 5: «S3» gives 2, « 3 » gives 2 after trimming, and «S0» or «S6» gives
            // null.
            s = (s ?? "").Trim();
            // Only one leading S is removed, so «SS3» leaves «S3» and fails to parse.
            if (s.StartsWith("S", StringComparison.OrdinalIgnoreCase)) s = s.Substring(1);
            // The range test runs on the 1-based number before it is shifted to 0-based.
            return int.TryParse(s, out int n) && n >= 1 && n <= count ? n - 1 : (int?)null;
        }

        /// <summary>
        /// Returns one built surface, or null when the user cancels the prompt, and throws a
        /// UserException when the drawing holds no surface definition. With a single definition no
        /// prompt is shown and the default index is used directly.
        /// </summary>
        internal static BuiltSurface ChooseSurface(Document doc, Editor ed, string prompt)
        {
            var defs = SurfaceStore.List(doc.Database);
            if (defs.Count == 0)
                throw new UserException("Bản vẽ chưa có bề mặt Lộ thiên. Tạo bề mặt trước (ZALDELIA_LT_TAO).");
            var names = defs.Select(d => d.Name).ToList();
            // A negative result from DefaultIndex is clamped to 0, so the first definition is then
            // the default.
            int def = Math.Max(0, OpenPitController.Instance.DefaultIndex(doc, names));
            if (defs.Count > 1)
            {
                // The prompt starts on the default index. Its answer replaces def, and a null
                // answer makes the method return null so the command can stop.
                var pick = OpenPitController.PromptSurface(ed, prompt, names, SurfaceService.LastStale(doc), def);
                if (pick == null) return null;
                def = pick.Value;
            }
            // GetOrBuild returns the built surface for the chosen definition, and callers query
            // its Tin.
            return SurfaceService.GetOrBuild(doc, defs[def]);
        }

        /// <summary>
        /// Như <see cref="ChooseSurface"/> nhưng có «Tất cả» — tra cao độ đồng thời qua TẤT CẢ
        /// bề mặt trong bản vẽ, cùng một toạ độ. Trả null nếu người dùng huỷ.
        /// </summary>
        internal static List<BuiltSurface> ChooseSurfaces(Document doc, Editor ed)
        {
            // Applies the same empty-drawing check as ChooseSurface, but returns a list whose
            // first element is the baseline that the multi-surface output in QueryHeight compares
            // ΔH against.
            var defs = SurfaceStore.List(doc.Database);
            if (defs.Count == 0)
                throw new UserException("Bản vẽ chưa có bề mặt Lộ thiên. Tạo bề mặt trước (ZALDELIA_LT_TAO).");
            var names = defs.Select(d => d.Name).ToList();
            int def = Math.Max(0, OpenPitController.Instance.DefaultIndex(doc, names));
            // With one definition the list holds only the default index, so a single surface is
            // returned without prompting.
            var one = new List<int> { def };
            var chosen = one;
            if (defs.Count > 1)
            {
                // Besides the surface numbers, the prompt offers two keywords: Tatca selects every
                // surface and Chon asks for an index list. A plain surface pick comes back in
                // pick.Value.index.
                var pick = OpenPitController.PromptSurface(ed, "\nTra theo bề mặt", names,
                    SurfaceService.LastStale(doc), def,
                    new[] { ("Tatca", "Tất cả"), ("Chon", "Chọn nhiều") },
                    "Tatca = tra mọi bề mặt (so ΔH với S1) · Chon = gõ số thứ tự các bề mặt (bề mặt gõ đầu làm gốc so sánh)");
                if (pick == null) return null;
                // Tatca takes all surfaces in stored order, so S1 becomes the baseline.
                if (pick.Value.keyword == "Tatca")
                    chosen = Enumerable.Range(0, defs.Count).ToList();
                else if (pick.Value.keyword == "Chon")
                {
                    // Hỏi lại cho đến khi đọc được danh sách số thứ tự.
                    List<int> parsed;
                    // The loop repeats until ParseIndexList accepts the text. Any prompt status
                    // other than OK returns null and ends the command instead of falling back to a
                    // default.
                    for (;;)
                    {
                        // AllowSpaces lets the user type a list separated by spaces without the
                        // space bar ending the input.
                        var ps = new PromptStringOptions("\nSố thứ tự bề mặt, cách nhau bằng dấu phẩy / dấu cách, vd 1,3 hoặc 2-4 (bề mặt đầu làm gốc so sánh ΔH)")
                        { AllowSpaces = true };
                        var psr = ed.GetString(ps);
                        if (psr.Status != PromptStatus.OK) return null;
                        if ((parsed = SurfaceQuery.ParseIndexList(psr.StringResult, defs.Count)) != null) break;
                        ed.WriteMessage($"\n  Không đọc được \"{psr.StringResult}\" — gõ số từ 1 đến {defs.Count}.");
                    }
                    chosen = parsed;
                }
                else chosen = new List<int> { pick.Value.index };
            }
            // Indices map back to definitions in the order held by chosen, which keeps the
            // baseline first.
            return chosen.Select(i => SurfaceService.GetOrBuild(doc, defs[i])).ToList();
        }

        /// <summary>
        /// TryGetSlope supplies height, slope and azimuth in one lookup. A point outside the TIN
        /// becomes an Outside hit that carries only the surface name, so callers can still tell
        /// which surface missed.
        /// </summary>
        internal static SurfaceHit Hit(BuiltSurface s, double x, double y)
        {
            if (!s.Tin.TryGetSlope(x, y, out double z, out double slope, out double az))
                return SurfaceHit.Outside(s.Definition.Name);
            return new SurfaceHit(s.Definition.Name, true, z, slope, az);
        }

        /// <summary>
        /// Each end is looked up separately, so either Z can be null when that end lies outside the
        /// TIN. SurfaceQuery.TwoPoint receives both nullable heights.
        /// </summary>
        internal static TwoPointResult TwoPoint(TinModel tin, double ax, double ay, double bx, double by)
        {
            double? az = tin.TryGetZ(ax, ay, out double za) ? za : (double?)null;
            double? bz = tin.TryGetZ(bx, by, out double zb) ? zb : (double?)null;
            return SurfaceQuery.TwoPoint(ax, ay, az, bx, by, bz);
        }

        /// <summary>
        /// Samples the straight A–B line through ProfileSampler and passes the samples to
        /// SurfaceQuery.Grades with 0.5 as its second argument.
        /// </summary>
        internal static ProfileGrades AlongGrades(TinModel tin, double ax, double ay, double bx, double by)
            => SurfaceQuery.Grades(ProfileSampler.Sample(tin, new[] { (ax, ay), (bx, by) }), 0.5);

        private static string YesNo(bool b) => b ? "Có" : "Không";

        /// <summary>
        /// ZALDELIA_LT_TRACAO — tra toạ độ X/Y điểm kiểm tra xem cao độ trên 1 hoặc nhiều bề mặt.
        /// </summary>
        [CommandMethod("ZALDELIA_LT_TRACAO")]
        public void QueryHeight()
        {
            // Runs an interactive loop with two modes selected by pair. Single-point mode reads
            // heights at each pick on every chosen surface, and two-point mode reads A then B on
            // the primary surface only. The flags label, pair and along persist across iterations
            // and are toggled by keywords, while pts and pairs count completed reads for the
            // closing summary.
            CommandGuard.Run("ZALDELIA_LT_TRACAO", (doc, ed) =>
            {
                var surfaces = ChooseSurfaces(doc, ed);
                if (surfaces == null || surfaces.Count == 0) return;
                var primary = surfaces[0];
                // Labels start off and profile grades start on, until the Ghi and Tracdoc keywords
                // toggle them.
                bool label = false;
                bool pair = false;
                bool along = true;
                int pts = 0, pairs = 0;
                // With several surfaces the baseline name is printed once before the loop, since
                // every later ΔH line is relative to it.
                if (surfaces.Count > 1)
                    ed.WriteMessage($"\nTra {surfaces.Count} bề mặt: {string.Join(", ", surfaces.Select(s => s.Definition.Name))} — ΔH so với \"{primary.Definition.Name}\" (âm = đào, dương = đắp).");
                while (true)
                {
                    if (!pair)
                    {
                        string scope = surfaces.Count == 1 ? $"trên \"{primary.Definition.Name}\"" : $"trên {surfaces.Count} bề mặt";
                        // AppendKeywordsToMessage is false because the keyword list is already
                        // written inside the message text, and AllowNone lets Enter end the loop.
                        var opt = new PromptPointOptions($"\nBấm điểm tra cao độ {scope} — ghi nhãn: {YesNo(label)} [Ghi/Haidiem] <Enter = xong>: ")
                        { AllowNone = true, AppendKeywordsToMessage = false };
                        opt.Keywords.Add("Ghi"); opt.Keywords.Add("Haidiem", "Haidiem", "Hai điểm");
                        var r = ed.GetPoint(opt);
                        // A keyword never counts as a read. Haidiem switches to two-point mode,
                        // the only other keyword (Ghi) flips labelling, and the loop then prompts
                        // again.
                        if (r.Status == PromptStatus.Keyword)
                        {
                            if (r.StringResult == "Haidiem") pair = true;
                            else label = !label;
                            continue;
                        }
                        // Enter, Escape or any other non-OK status leaves the loop and goes to the
                        // summary.
                        if (r.Status != PromptStatus.OK) break;
                        // GetPoint returns UCS coordinates, and transforming by the current UCS
                        // matrix gives the world X/Y that the TIN and the labels use.
                        var w = r.Value.TransformBy(ed.CurrentUserCoordinateSystem);
                        if (surfaces.Count == 1)
                        {
                            var hit = Hit(primary, w.X, w.Y);
                            // A miss is reported but not counted in pts, and no label is drawn.
                            if (!hit.Inside) { ed.WriteMessage("\n  Điểm nằm ngoài bề mặt."); continue; }
                            // The X label prints the world Y and the Y label prints the world X.
                            ed.WriteMessage($"\n  X = {w.Y:0.000}  Y = {w.X:0.000}  →  {Format(hit.Z, hit.Slope, hit.DownAzimuth)}");
                            if (label) PutLabel(doc, w, hit.Z, hit.Slope);
                        }
                        else
                        {
                            // Every surface is queried at the same X/Y, and misses stay in the
                            // list passed to MultiLines and PutMultiLabel.
                            var hits = surfaces.Select(s => Hit(s, w.X, w.Y)).ToList();
                            ed.WriteMessage(FormattableString.Invariant($"\n  X = {w.Y:0.000}  Y = {w.X:0.000}"));
                            foreach (var line in SurfaceQuery.MultiLines(hits)) ed.WriteMessage($"\n    {line}");
                            if (label) PutMultiLabel(doc, w, hits);
                        }
                        // In multi-surface mode the pick is counted even when every surface
                        // misses, unlike the single-surface branch.
                        pts++;
                        continue;
                    }
                    // Two-point mode always measures on the primary, that is the first chosen,
                    // surface.
                    var opt2 = new PromptPointOptions($"\nHai điểm trên \"{primary.Definition.Name}\" — điểm đầu A · trắc dọc: {YesNo(along)} · ghi nhãn: {YesNo(label)} [Tracdoc/Ghi/Motdiem] <Enter = xong>: ")
                    { AllowNone = true, AppendKeywordsToMessage = false };
                    opt2.Keywords.Add("Tracdoc", "Tracdoc", "Trắc dọc");
                    opt2.Keywords.Add("Ghi"); opt2.Keywords.Add("Motdiem", "Motdiem", "Một điểm");
                    var ra = ed.GetPoint(opt2);
                    // Motdiem returns to single-point mode, Tracdoc flips the profile-grade
                    // output, and the remaining keyword, Ghi, flips labelling.
                    if (ra.Status == PromptStatus.Keyword)
                    {
                        if (ra.StringResult == "Motdiem") pair = false;
                        else if (ra.StringResult == "Tracdoc") along = !along;
                        else label = !label;
                        continue;
                    }
                    if (ra.Status != PromptStatus.OK) break;
                    var opt3 = new PromptPointOptions("\nĐiểm cuối B: ")
                    { UseBasePoint = true, BasePoint = ra.Value, UseDashedLine = true };
                    var rb = ed.GetPoint(opt3);
                    // Cancelling at B discards A and returns to the A prompt instead of ending the
                    // command.
                    if (rb.Status != PromptStatus.OK) continue;
                    var a = ra.Value.TransformBy(ed.CurrentUserCoordinateSystem);
                    var b = rb.Value.TransformBy(ed.CurrentUserCoordinateSystem);
                    var res = TwoPoint(primary.Tin, a.X, a.Y, b.X, b.Y);
                    // The horizontal distance is checked after TwoPoint. Below 1e-6 the picks are
                    // taken as the same point, so nothing is printed or counted and the user picks
                    // again.
                    if (res.Horizontal < 1e-6) { ed.WriteMessage("\n  A trùng B — bấm lại."); continue; }
                    foreach (var line in SurfaceQuery.TwoPointLines(res)) ed.WriteMessage($"\n  {line}");
                    // Grades are sampled along A–B only when along is on, and the primary
                    // surface's name is passed to GradesLines together with them.
                    if (along)
                        foreach (var line in SurfaceQuery.GradesLines(AlongGrades(primary.Tin, a.X, a.Y, b.X, b.Y), primary.Definition.Name))
                            ed.WriteMessage($"\n  {line}");
                    // The pair is counted whether or not a label was drawn.
                    if (label) PutTwoPointLabel(doc, res);
                    pairs++;
                }
                // The summary appears only if something was read. Empty parts are dropped before
                // joining, so with 3 points and no pairs only the point count is shown, without a
                // dangling separator.
                if (pts > 0 || pairs > 0)
                    ed.WriteMessage("\n[ZALDELIA] Đã tra " + string.Join(", ", new[]
                    {
                        pts > 0 ? $"{pts} điểm" : "", pairs > 0 ? $"{pairs} cặp hai điểm" : "",
                    }.Where(x => x.Length > 0)) + ".\n");
            });
        }

        /// <summary>
        /// Public pass-through, so single-surface output uses the same text format as SurfaceQuery.
        /// </summary>
        public static string Format(double z, double slope, double az) => SurfaceQuery.Format(z, slope, az);

        /// <summary>
        /// Writes a DBPoint at the surface height and a two-line MText beside it on LabelLayer, all
        /// in one committed transaction under a document lock.
        /// </summary>
        private static void PutLabel(Document doc, Point3d w, double z, double slope)
        {
            using (doc.LockDocument())
            {
                var db = doc.Database;
                using (var tr = db.TransactionManager.StartTransaction())
                {
                    var lid = SurfaceDrawer.EnsureLayer(db, tr, LabelLayer);
                    var ms = (BlockTableRecord)tr.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(db), OpenMode.ForWrite);
                    // Text height follows the drawing's TEXTSIZE but never drops below 0.5. For
                    // example, TEXTSIZE 0.2 gives 0.5, and TEXTSIZE 2.5 stays 2.5.
                    double h = Math.Max(db.Textsize, 0.5);
                    // The point carries the surface Z, while the text is placed at Z 0, offset
                    // half a text height up and right of the pick.
                    var pt = new DBPoint(new Point3d(w.X, w.Y, z)) { LayerId = lid };
                    ms.AppendEntity(pt);
                    tr.AddNewlyCreatedDBObject(pt, true);
                    // Contents shows the height to two decimals, then a \P paragraph break, then
                    // slope×100 as a percent. For example, z 125.437 and slope 0.0834 give 125.44
                    // and 8.3%. Invariant formatting keeps a dot as the decimal separator whatever
                    // the system culture is.
                    var txt = new MText
                    {
                        Location = new Point3d(w.X + h * 0.5, w.Y + h * 0.5, 0),
                        TextHeight = h,
                        LayerId = lid,
                        Contents = FormattableString.Invariant($"{z:0.00}\\P{slope * 100:0.0}%"),
                        Attachment = AttachmentPoint.BottomLeft,
                        TextStyleId = NumberFont.Style(db, tr),
                    };
                    ms.AppendEntity(txt);
                    tr.AddNewlyCreatedDBObject(txt, true);
                    tr.Commit();
                }
            }
        }

        /// <summary>Điểm kiểm cắm tại điểm bấm (cao độ bề mặt đầu tiên chứa điểm) + nhãn liệt kê cao độ trên từng bề mặt.</summary>
        internal static ObjectId PutMultiLabel(Document doc, Point3d w, IReadOnlyList<SurfaceHit> hits)
        {
            // Uses the same layout as PutLabel, but the text lists every surface through
            // SurfaceQuery.LabelLines, and the new MText id is returned to the caller.
            using (doc.LockDocument())
            {
                var db = doc.Database;
                using (var tr = db.TransactionManager.StartTransaction())
                {
                    var lid = SurfaceDrawer.EnsureLayer(db, tr, LabelLayer);
                    var ms = (BlockTableRecord)tr.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(db), OpenMode.ForWrite);
                    double h = Math.Max(db.Textsize, 0.5);
                    // The point takes the Z of the first surface that contains the pick. When none
                    // does it is placed at Z 0, and the extra Inside test also rejects a default
                    // value returned by FirstOrDefault.
                    double z0 = hits.FirstOrDefault(x => x.Inside) is SurfaceHit first && first.Inside ? first.Z : 0;
                    var pt = new DBPoint(new Point3d(w.X, w.Y, z0)) { LayerId = lid };
                    ms.AppendEntity(pt);
                    tr.AddNewlyCreatedDBObject(pt, true);
                    var txt = new MText
                    {
                        Location = new Point3d(w.X + h * 0.5, w.Y + h * 0.5, 0),
                        TextHeight = h,
                        LayerId = lid,
                        Contents = SurfaceQuery.MText(SurfaceQuery.LabelLines(hits), "Arial"),
                        Attachment = AttachmentPoint.BottomLeft,
                        TextStyleId = NumberFont.Style(db, tr),
                    };
                    // The id comes from AppendEntity before the commit and is returned after it.
                    var id = ms.AppendEntity(txt);
                    tr.AddNewlyCreatedDBObject(txt, true);
                    tr.Commit();
                    return id;
                }
            }
        }

        /// <summary>Vẽ đoạn A–B + nhãn kết quả hai điểm dọc theo đoạn.</summary>
        internal static ObjectId PutTwoPointLabel(Document doc, TwoPointResult r)
        {
            // Draws the A–B segment and one rotated MText line with the two-point result, then
            // returns the text's id.
            using (doc.LockDocument())
            {
                var db = doc.Database;
                using (var tr = db.TransactionManager.StartTransaction())
                {
                    var lid = SurfaceDrawer.EnsureLayer(db, tr, LabelLayer);
                    var ms = (BlockTableRecord)tr.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(db), OpenMode.ForWrite);
                    double h = Math.Max(db.Textsize, 0.5);
                    // The segment is drawn flat at Z 0 from the result's stored A and B, with the
                    // thinnest lineweight.
                    var line = new Line(new Point3d(r.Ax, r.Ay, 0), new Point3d(r.Bx, r.By, 0))
                    {
                        LayerId = lid, LineWeight = LineWeight.LineWeight000,
                    };
                    ms.AppendEntity(line);
                    tr.AddNewlyCreatedDBObject(line, true);
                    // TextAngle gives the rotation for text along A–B and sets a flipped flag,
                    // which is passed on to TwoPointLabel.
                    double angle = SurfaceQuery.TextAngle(r.Ax, r.Ay, r.Bx, r.By, out bool flipped);
                    // The label sits at the segment midpoint, pushed 0.4 text heights along the
                    // normal (−sin, cos) of the rotation. With h = 2 and angle 0 it lands 0.8
                    // above the midpoint, and BottomCenter attachment keeps the text on that side
                    // of the line.
                    double off = h * 0.4;
                    double tx = (r.Ax + r.Bx) / 2 - Math.Sin(angle) * off;
                    double ty = (r.Ay + r.By) / 2 + Math.Cos(angle) * off;
                    var txt = new MText
                    {
                        Location = new Point3d(tx, ty, 0),
                        TextHeight = h,
                        LayerId = lid,
                        Rotation = angle,
                        Contents = SurfaceQuery.MText(new[] { SurfaceQuery.TwoPointLabel(r, flipped) }, "Arial"),
                        Attachment = AttachmentPoint.BottomCenter,
                        TextStyleId = NumberFont.Style(db, tr),
                    };
                    var tid = ms.AppendEntity(txt);
                    tr.AddNewlyCreatedDBObject(txt, true);
                    tr.Commit();
                    return tid;
                }
            }
        }

        /// <summary>
        /// ZALDELIA_LT_GANCAO — copy polyline/line onto the surface: every vertex gets the
        /// surface Z. Optional densification: segments longer than the step gain a vertex.
        /// Optionally erases the originals.
        /// </summary>
        [CommandMethod("ZALDELIA_LT_GANCAO", CmdFlags.UsePickSet)]
        public void DrapeLines()
        {
            // Gathers lines and polylines, one surface, a densifying step and an erase choice,
            // then hands everything to DrapeEntities and prints counts of made polylines, outside
            // vertices, skipped entities and originals kept on locked layers.
            CommandGuard.Run("ZALDELIA_LT_GANCAO", (doc, ed) =>
            {
                // Dùng tập chọn sẵn nếu có, không thì hỏi chọn.
                var implied = ed.SelectImplied();
                // A pre-selected set is used as is, without the type filter, so other entity types
                // may arrive. Vertices returns no points for them, and DrapeEntities counts them
                // as skipped.
                if (implied.Status != PromptStatus.OK)
                {
                    var filter = new SelectionFilter(new[] { new TypedValue((int)DxfCode.Start, "LWPOLYLINE,POLYLINE,LINE") });
                    var prs = ed.GetSelection(new PromptSelectionOptions { MessageForAdding = "\nChọn polyline / line cần gán cao độ theo bề mặt: " }, filter);
                    implied = prs;
                    if (implied.Status != PromptStatus.OK) return;
                }
                var ids = implied.Value.GetObjectIds();
                var built = ChooseSurface(doc, ed, "\nGán cao độ theo bề mặt");
                if (built == null) return;
                // The step cannot be negative, and Enter takes 0, meaning only the existing
                // vertices are draped.
                var pdlg = new PromptDoubleOptions("\nChèn thêm đỉnh mỗi bao nhiêu mét (0 = chỉ đỉnh có sẵn)")
                {
                    AllowNegative = false, AllowNone = true, DefaultValue = 0, UseDefaultValue = true,
                };
                var stepR = ed.GetDouble(pdlg);
                // Only OK and None continue, so Escape ends the command before anything is
                // written.
                if (stepR.Status != PromptStatus.OK && stepR.Status != PromptStatus.None) return;
                double step = stepR.Status == PromptStatus.OK ? stepR.Value : 0;
                var erq = new PromptKeywordOptions("\nXóa đường gốc?") { AllowNone = true };
                erq.Keywords.Add("Yes", "Co", "Có"); erq.Keywords.Add("No", "Khong", "Không");
                erq.Keywords.Default = "No";
                var erR = ed.GetKeywords(erq);
                if (erR.Status == PromptStatus.Cancel) return;
                // Only an explicit Yes erases. Enter or No keeps the originals, and Escape returns
                // earlier.
                bool erase = erR.Status == PromptStatus.OK && erR.StringResult == "Yes";
                // The locked count comes back through the out parameter so the message can say how
                // many originals stayed in place.
                var (made, outside, skipped) = DrapeEntities(doc, ids, built.Tin, step, erase, null, out int locked);
                // Each optional part of the message is appended only when its count is non-zero,
                // and the erase part has three wordings depending on erase and locked.
                ed.WriteMessage($"\n[ZALDELIA] Đã tạo {made} polyline 3D theo bề mặt \"{built.Definition.Name}\"" +
                                (outside > 0 ? $"; {outside} đỉnh nằm ngoài bề mặt giữ cao độ cũ" : "") +
                                (skipped > 0 ? $"; bỏ qua {skipped} đối tượng không đủ đỉnh" : "") +
                                (!erase ? "; đường gốc giữ nguyên."
                                        : locked > 0 ? $"; đã xóa đường gốc, trừ {locked} đường trên layer đang khóa (giữ nguyên)."
                                                     : "; đã xóa đường gốc.") + "\n");
            });
        }

        /// <summary>Wrapper ghi nhận id mới. Layer đã khóa thì GIỮ nguyên, không xóa.</summary>
        internal static (int made, int outside, int skipped) DrapeEntities(
            Document doc, IEnumerable<ObjectId> ids,
            TinModel tin, double step, bool erase, List<ObjectId> created = null)
            => DrapeEntities(doc, ids, tin, step, erase, created, out _);

        /// <summary>
        /// Copy polyline/line lên bề mặt: gán cao độ mọi đỉnh + chèn đỉnh theo <paramref name="step"/>.
        /// Xoá bản gốc by erase (id mới đưa vào created). <paramref name="lockedKept"/> = số đường KHÔNG xoá vì
        /// nằm trên layer khoá.
        /// </summary>
        internal static (int made, int outside, int skipped) DrapeEntities(
            Document doc, IEnumerable<ObjectId> ids,
            TinModel tin, double step, bool erase, List<ObjectId> created, out int lockedKept)
        {
            // All entities are processed in one transaction on model space. Each one is turned
            // into vertices, draped through Drape.Run, appended as a new Polyline3d and then
            // optionally erased. made counts new polylines, outside sums the vertices Drape.Run
            // reports as outside, and skipped counts entities with fewer than two vertices.
            int made = 0, outside = 0, skipped = 0;
            int locked = 0;
            using (doc.LockDocument())
            {
                using (var tr = doc.Database.TransactionManager.StartTransaction())
                {
                    var ms = (BlockTableRecord)tr.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(doc.Database), OpenMode.ForWrite);
                    foreach (var id in ids)
                    {
                        // The entity is opened for read and is upgraded to write only just before
                        // erasing.
                        var ent = (Entity)tr.GetObject(id, OpenMode.ForRead);
                        var (raw, closed) = Vertices(tr, ent);
                        // Fewer than two vertices cannot form a polyline, and this test also
                        // catches unsupported types, which return an empty list.
                        if (raw.Count < 2) { skipped++; continue; }
                        // The callback returns null for an X/Y outside the TIN, so Drape.Run can
                        // count that vertex instead of receiving a height. The step is passed
                        // through unchanged, including 0.
                        var r = Drape.Run(raw, step, (x, y) => tin.TryGetZ(x, y, out double z) ? (double?)z : null);
                        outside += r.Outside;

                        // SimplePoly gives straight segments between the draped points, and the
                        // source's closed flag is kept.
                        var p3 = new Polyline3d(Poly3dType.SimplePoly,
                            new Point3dCollection(r.Points.Select(p => new Point3d(p.X, p.Y, p.Z)).ToArray()), closed);
                        p3.SetPropertiesFrom(ent);           // grade goes with the drawing, not a floating layer
                        var newId = ms.AppendEntity(p3);
                        // The new id is added to created when a list was supplied, and is ignored
                        // when created is null.
                        created?.Add(newId);
                        tr.AddNewlyCreatedDBObject(p3, true);
                        // Erasing happens after the copy is appended, so an erased source always
                        // has its replacement in the same transaction.
                        if (erase)
                        {
                            // Layer khoá thì không xoá, chỉ đếm.
                            var layer = tr.GetObject(ent.LayerId, OpenMode.ForRead) as LayerTableRecord;
                            // The new polyline is still kept and counted in made even when its
                            // source stays on a locked layer.
                            if (layer != null && layer.IsLocked) { locked++; }
                            else { ent.UpgradeOpen(); ent.Erase(); }
                        }
                        made++;
                    }
                    tr.Commit();
                }
            }
            lockedKept = locked;
            return (made, outside, skipped);
        }

        /// <summary>
        /// ZALDELIA_LT_KIEMBEMAT — compare a point set against the surface (TCVN 10673:2015):
        /// dz per point, systematic bias, RMSEz and |dz| vs the allowed tolerance;
        /// ≥20 points recommended.
        /// </summary>
        [CommandMethod("ZALDELIA_LT_KIEMBEMAT")]
        public void CheckSurface()
        {
            // Chooses one surface, collects check points from picked POINT entities or a text
            // file, asks for the tolerance, compares each point's Z with the TIN, then prints the
            // report and outliers and draws dz labels.
            CommandGuard.Run("ZALDELIA_LT_KIEMBEMAT", (doc, ed) =>
            {
                var built = ChooseSurface(doc, ed, "\nKiểm bề mặt");
                if (built == null) return;

                var pts = new List<(string name, double x, double y, double z)>();
                var src = new PromptKeywordOptions("\nĐiểm kiểm tra lấy từ") { AllowNone = true };
                src.Keywords.Add("Pick", "Chon", "Chọn"); src.Keywords.Add("File", "Tep", "Tệp");
                src.Keywords.Default = "Pick";
                var srcR = ed.GetKeywords(src);
                if (srcR.Status == PromptStatus.Cancel) return;

                // Only an explicit File keyword opens the file dialog. Enter takes the default
                // Pick, and every non-cancel result other than File falls into the selection
                // branch.
                if (srcR.Status == PromptStatus.OK && srcR.StringResult == "File")
                {
                    var dlg = new OpenFileDialog
                    {
                        Title = "Chọn tệp điểm kiểm tra (Tên, X, Y, Z)",
                        Filter = "File điểm (*.txt;*.csv;*.dat;*.xyz)|*.txt;*.csv;*.dat;*.xyz|Tất cả (*.*)|*.*"
                    };
                    // ShowDialog returns a nullable bool, so anything other than true ends the
                    // command.
                    if (dlg.ShowDialog() != true) return;
                    var parsed = PointFileParser.ParseFile(dlg.FileName);
                    pts.AddRange(parsed.Points.Select(p => (p.Name, p.X, p.Y, p.Z)));
                    // Swapped reports that the parser exchanged the X and Y columns, and the user
                    // is told so.
                    if (parsed.Swapped) ed.WriteMessage("\nĐã đổi X/Y (tệp theo VN-2000: X = Bắc).");
                }
                else
                {
                    var psr = ed.GetSelection(
                        new PromptSelectionOptions { MessageForAdding = "\nChọn POINT điểm kiểm tra (có cao độ): " },
                        new SelectionFilter(new[] { new TypedValue((int)DxfCode.Start, "POINT") }));
                    if (psr.Status != PromptStatus.OK) return;
                    // Points are named K1, K2 and so on in selection order. The filter admits only
                    // POINT, and the type test skips anything else. The transaction only reads.
                    using (var tr = doc.Database.TransactionManager.StartTransaction())
                    {
                        int n = 0;
                        foreach (ObjectId id in psr.Value.GetObjectIds())
                        {
                            if (tr.GetObject(id, OpenMode.ForRead) is DBPoint dp)
                                pts.Add(($"K{++n}", dp.Position.X, dp.Position.Y, dp.Position.Z));
                        }
                        tr.Commit();
                    }
                }
                // An empty set stops here, so Evaluate never receives zero points from this
                // command.
                if (pts.Count == 0) throw new UserException("Không có điểm kiểm tra nào.");

                // The tolerance must be positive, and Enter accepts 0.2 m.
                var tdlg = new PromptDoubleOptions("\nSai số trung phương cho phép độ cao (m) — TCVN 10673:2015 5.2.2.2")
                {
                    AllowNegative = false, AllowZero = false, AllowNone = true, DefaultValue = 0.2, UseDefaultValue = true,
                };
                var tolR = ed.GetDouble(tdlg);
                if (tolR.Status != PromptStatus.OK && tolR.Status != PromptStatus.None) return;
                double tol = tolR.Status == PromptStatus.OK ? tolR.Value : 0.2;

                // Points outside the surface are reported, never given a fake height.
                var acc = pts.Select(p =>
                    new AccuracyPoint(p.name, p.x, p.y, p.z,
                        built.Tin.TryGetZ(p.x, p.y, out double z) ? (double?)z : null)).ToList();
                // Points whose surface lookup failed carry a null surface height into
                // AccuracyPoint, and Evaluate receives them together with the rest.
                var st = SurfaceAccuracy.Evaluate(acc, tol);

                ed.WriteMessage("\n" + Report(built.Definition.Name, st));
                // Outliers use the same 2×tolerance limit as the red labels, and the test is
                // strictly greater than. With tol 0.2, a dz of −0.45 m is listed as −0.450, but
                // −0.40 is not.
                foreach (var a in acc.Where(a => a.Dz is double d && Math.Abs(d) > 2 * tol))
                    ed.WriteMessage(FormattableString.Invariant($"\n  Vượt 2×hạn sai: {a.Name}  dz = {a.Dz:+0.000;-0.000} m"));
                DrawLabels(doc, acc, tol);
                ed.WriteMessage($"\n[ZALDELIA] Nhãn dz vẽ trên layer {CheckLayer} (đỏ = vượt 2 lần hạn sai).\n");
            });
        }

        /// <summary>
        /// Builds the multi-line text report from AccuracyStats: point counts, mean, RMSE, sigma,
        /// 95 % value, worst point, pass or fail, and up to two notes.
        /// </summary>
        public static string Report(string surface, AccuracyStats st)
        {
            var sb = new StringBuilder();
            sb.Append(FormattableString.Invariant($"KIỂM ĐỘ CHÍNH XÁC BỀ MẶT \"{surface}\" — {st.Used}/{st.Total} điểm trên bề mặt"));
            if (st.Outside > 0) sb.Append(FormattableString.Invariant($" ({st.Outside} điểm ngoài bề mặt bỏ qua)"));
            sb.Append(FormattableString.Invariant($"\n  Sai số trung bình (lệch hệ thống) = {st.Mean:+0.000;-0.000} m"));
            sb.Append(FormattableString.Invariant($"\n  RMSEz = {st.Rmse:0.000} m · độ lệch chuẩn = {st.Sigma:0.000} m · độ chính xác 95 % = {st.Rmse95:0.000} m"));
            sb.Append(FormattableString.Invariant($"\n  Lớn nhất |dz| = {st.MaxAbs:0.000} m ({st.MaxName}) · vượt 2×hạn sai: {st.Exceed} điểm"));
            sb.Append(FormattableString.Invariant($"\n  Hạn sai {st.Tolerance:0.00} m (RMSE ≤ hạn sai, |dz| ≤ 2×hạn sai) → {(st.Pass ? "ĐẠT" : "KHÔNG ĐẠT")}"));
            // A note is added when fewer than 20 points were used, and only points on the surface
            // count toward that.
            if (st.Used < 20) sb.Append(FormattableString.Invariant($"\n  Lưu ý: nên có ≥ {20} điểm kiểm tra phân bố đều."));
            // A bias note needs at least two points, |Mean| above 2·Sigma/√Used, and |Mean| above
            // 0.05. For example, with Used 25 and Sigma 0.10 the first limit is 0.04, so a mean of
            // 0.06 adds the note while 0.045 does not.
            if (st.Used > 1 && Math.Abs(st.Mean) > 2 * st.Sigma / Math.Sqrt(st.Used) && Math.Abs(st.Mean) > 0.05)
                sb.Append("\n  Lưu ý: có lệch hệ thống — kiểm lại mốc gốc / chiều cao máy, gương.");
            return sb.ToString();
        }

        /// <summary>
        /// Writes one DBText for each point that has a Dz, at Z 0, offset 0.4 text heights right
        /// and half a height below the point. Points with a null Dz get no label.
        /// </summary>
        private static void DrawLabels(Document doc, List<AccuracyPoint> acc, double tol)
        {
            using (doc.LockDocument())
            {
                var db = doc.Database;
                using (var tr = db.TransactionManager.StartTransaction())
                {
                    var lid = SurfaceDrawer.EnsureLayer(db, tr, CheckLayer);
                    var ms = (BlockTableRecord)tr.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(db), OpenMode.ForWrite);
                    double h = Math.Max(db.Textsize, 0.5);
                    foreach (var a in acc)
                    {
                        if (a.Dz == null) continue;
                        // dz is shown in whole centimetres with an explicit sign. For example,
                        // 0.034 m gives +3 cm and −0.127 m gives −13 cm.
                        var t = new DBText
                        {
                            Position = new Point3d(a.X + h * 0.4, a.Y - h * 0.5, 0),
                            Height = h,
                            LayerId = lid,
                            TextString = FormattableString.Invariant($"{a.Dz.Value * 100:+0;-0} cm"),
                        };
                        // ColorIndex 1 marks the label only when |dz| exceeds twice the tolerance.
                        if (Math.Abs(a.Dz.Value) > 2 * tol) t.ColorIndex = 1;
                        ms.AppendEntity(t);
                        tr.AddNewlyCreatedDBObject(t, true);
                        // The font is applied after the text has been added to model space and the
                        // transaction.
                        NumberFont.Apply(t, db, tr);   // dz — số, font số
                    }
                    tr.Commit();
                }
            }
        }

        /// <summary>
        /// Flatten a polyline/line to its vertices: (X, Y, Z). The Bool is whether the
        /// shape is closed. Lwpolyline/2D/3D keep their real vertex Z; a Line uses its ends.
        /// </summary>
        internal static (List<P3> Points, bool Closed) Vertices(Transaction tr, Entity ent)
        {
            // Only Line and the three polyline kinds yield points. Any other entity returns an
            // empty, open list, which DrapeEntities treats as too few vertices.
            var pts = new List<P3>();
            switch (ent)
            {
                case Line ln:
                    pts.Add(new P3(ln.StartPoint.X, ln.StartPoint.Y, ln.StartPoint.Z));
                    pts.Add(new P3(ln.EndPoint.X, ln.EndPoint.Y, ln.EndPoint.Z));
                    return (pts, false);
                case Polyline pl:
                    // GetPoint3dAt returns each vertex with the polyline's elevation as Z.
                    for (int i = 0; i < pl.NumberOfVertices; i++)
                    {
                        var v = pl.GetPoint3dAt(i);
                        pts.Add(new P3(v.X, v.Y, v.Z));
                    }
                    return (pts, pl.Closed);
                case Polyline2d p2:
                    // Spline control vertices are skipped, and VertexPosition gives each remaining
                    // vertex's position in world coordinates.
                    foreach (ObjectId id in p2)
                    {
                        var v = (Vertex2d)tr.GetObject(id, OpenMode.ForRead);
                        if (v.VertexType != Vertex2dType.SplineControlVertex)
                        {
                            var pt = p2.VertexPosition(v);
                            pts.Add(new P3(pt.X, pt.Y, pt.Z));
                        }
                    }
                    return (pts, p2.Closed);
                case Polyline3d p3:
                    // Control vertices are skipped in the same way, and each remaining vertex is
                    // opened for read through the caller's transaction.
                    foreach (ObjectId id in p3)
                    {
                        var v = (PolylineVertex3d)tr.GetObject(id, OpenMode.ForRead);
                        if (v.VertexType != Vertex3dType.ControlVertex)
                            pts.Add(new P3(v.Position.X, v.Position.Y, v.Position.Z));
                    }
                    return (pts, p3.Closed);
                default:
                    return (pts, false);
            }
        }
    }
}
