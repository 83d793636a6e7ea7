/*
 * Provides the map-symbol commands. Each command reads the saved cartography state, shows a dialog
 * and saves the chosen parameters back. It then branches on the dialog action: draw symbols on
 * selected polylines, redraw or restyle existing ones, draw houses from clicked corners, print a
 * house table, capture drawn shapes as a user symbol, reopen a grid or frame editor, or import a
 * MapInfo file. Picked entities are mapped back to their carrier lines through the tag index from
 * CartoService.Scan, and one run passes that same index to every apply call. Per-item work goes
 * through CartoService.Batch, and Errors condenses the strings it returns into the closing
 * message.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;
using DraneVik.Plugin.Core;
using DraneVik.Plugin.Features.Cartography.Logic;
using DraneVik.Plugin.Features.Cartography.UI;
using DraneVik.Plugin.Features.OpenPit;
using DraneVik.Plugin.Features.Survey;
using DraneVik.Plugin.Features.Survey.Logic;

namespace DraneVik.Plugin.Features.Cartography
{
    /// <summary>
    /// Lệnh ký hiệu bản đồ:
    ///   • ZALDELIA_TD_KYHIEUDUONG — ký hiệu đường theo polyline / line người dùng chọn; vẽ lại
    ///     hoặc đổi kiểu ký hiệu đã có.
    ///   • ZALDELIA_TD_KYHIEUVUNG — ký hiệu vùng theo polyline kín (vùng ngoài + lỗ bên trong):
    ///     biên + rải ký hiệu / tô nét / chỉ biên.
    ///   • ZALDELIA_TD_NHA — nhà theo loại: theo polyline kín hoặc theo các góc click; đổi kiểu,
    ///     thống kê.
    ///   • ZALDELIA_TD_KYHIEUMOI — tạo ký hiệu người dùng từ hình vẽ hoặc mở thư viện.
    ///   • ZALDELIA_TD_SUALUOI — sửa lưới toạ độ / khung theo vùng đã vẽ.
    ///   • ZALDELIA_TD_NHAPMIF — nhập MapInfo.
    /// </summary>
    public class CartographyCommands
    {
        /// <summary>
        /// Each name serves both as the CommandMethod registration and as the label passed to
        /// CommandGuard.Run, so the two always stay in step.
        /// </summary>
        public const string LineCommand = "ZALDELIA_TD_KYHIEUDUONG";
        public const string AreaCommand = "ZALDELIA_TD_KYHIEUVUNG";
        public const string HouseCommand = "ZALDELIA_TD_NHA";
        public const string NewSymbolCommand = "ZALDELIA_TD_KYHIEUMOI";
        public const string GridCommand = "ZALDELIA_TD_SUALUOI";
        public const string MifCommand = "ZALDELIA_TD_NHAPMIF";
        /// <summary>
        /// Used when formatting table cells, so row numbers and counts do not depend on the
        /// machine's culture.
        /// </summary>
        static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

        /// <summary>
        /// A scale saved from an earlier run wins. Otherwise the survey map scale is rounded and
        /// clamped to at least 1. For example, a saved 0 with a survey scale of 499.6 gives 500,
        /// and a survey scale of 0 gives 1.
        /// </summary>
        static int DefaultScale(CartoState s)
            => s.Scale > 0 ? s.Scale : Math.Max(1, (int)Math.Round(SurveySettings.Load().MapScale));

        /// <summary>
        /// The filter matches DXF entity type names from a comma-separated list. Any status other
        /// than OK, including Cancel or an empty reply, returns null, which every caller treats as
        /// a quiet stop.
        /// </summary>
        static ObjectId[] Select(Editor ed, string msg, string types)
        {
            var r = ed.GetSelection(new PromptSelectionOptions { MessageForAdding = msg },
                new SelectionFilter(new[] { new TypedValue((int)DxfCode.Start, types) }));
            return r.Status == PromptStatus.OK ? r.Value.GetObjectIds() : null;
        }

        /// <summary>Phần chọn → các đường gốc: nét không thuộc ký hiệu nào giữ nguyên; nét của
        /// ký hiệu kiểu <paramref name="kind"/> → đường gốc của ký hiệu ấy; nét của ký hiệu
        /// kiểu khác bị bỏ (đếm vào <paramref name="skipped"/>).</summary>
        internal static List<ObjectId> Carriers(Database db, IEnumerable<ObjectId> ids,
            CartoKind kind, out int skipped, CartoIndex ix = null)
        {
            // The result order follows the order of the picks, with each carrier kept at its first
            // occurrence.
            var carriers = new List<ObjectId>();
            skipped = 0;
            var byTag = new Dictionary<string, ObjectId>();
            // Callers that already scanned pass their index, so the drawing is scanned once per
            // command. If two instances share a tag, the later one overwrites the earlier in this
            // map.
            foreach (var inst in (ix ?? CartoService.Scan(db)).Instances) byTag[inst.Tag] = inst.Carrier;
            using (var t = db.TransactionManager.StartOpenCloseTransaction())
            {
                foreach (var id in ids)
                {
                    var tag = DrawHelper.TagOf((Entity)t.GetObject(id, OpenMode.ForRead));
                    // An entity with no tag, or a tag CartoTag cannot parse, is treated as a plain
                    // line and becomes a carrier itself.
                    if (!CartoTag.TryParse(tag, out var k, out _)) { carriers.Add(id); continue; }
                    // A tag of the wanted kind that has no entry in the index is also counted as
                    // skipped, not just tags of other kinds.
                    if (k != kind || !byTag.TryGetValue(tag, out var carrier)) { skipped++; continue; }
                    carriers.Add(carrier);
                }
                t.Commit();
            }
            // Several picked strokes of one symbol collapse to one carrier. For example, 5 strokes
            // of one line symbol plus 1 plain polyline yield 2 carriers.
            return carriers.Distinct().ToList();
        }

        [CommandMethod(LineCommand)]
        public void LineSymbol()
        {
            CommandGuard.Run(LineCommand, (doc, ed) =>
            {
                // Settings are saved before anything is selected, so the dialog choices persist
                // even if the selection that follows is cancelled.
                var s = CartographySettings.State();
                var dlg = LineSymbolDialog.Show(s, DefaultScale(s));
                // A null dialog result or no chosen style means the user closed the dialog, and
                // the command ends without changes.
                if (dlg?.Chosen == null) return;
                var style = dlg.Chosen;
                s.LineStyle = style.Key; s.Scale = dlg.Instance.Scale;
                s.Size = dlg.Instance.Size; s.Flip = dlg.Instance.Flip; s.Keep = dlg.Instance.Keep;
                CartographySettings.Save(s);
                var db = doc.Database;
                switch (dlg.Action)
                {
                    case CartoAction.Apply:
                        {
                            var picked = Select(ed, $"\nChọn polyline / line vẽ ký hiệu \"{style.Name}\": ",
                                "LWPOLYLINE,POLYLINE,LINE");
                            if (picked == null) return;
                            // One scan serves both the carrier lookup and every ApplyLine call in
                            // this run.
                            var ix = CartoService.Scan(db);
                            var lines = Carriers(db, picked, CartoKind.Line, out int skippedPick, ix);
                            int made = 0, copied = 0, n = 0;
                            // The counters are bumped only after ApplyLine returns. An item that
                            // throws adds nothing to n, made or copied, so n can be smaller than
                            // the number of carriers.
                            var errs = CartoService.Batch(doc, lines, id =>
                            {
                                var r = CartoService.ApplyLine(doc, id, style, dlg.Instance, ix);
                                n++; made += r.Symbols; if (r.Copied) copied++;
                            });
                            ed.WriteMessage($"\n[ZALDELIA] Ký hiệu \"{style.Name}\" 1:{dlg.Instance.Scale}: {n} đường, {made} nét / ký hiệu (layer {style.Layer})"
                                + (copied > 0 ? $"; {copied} đường thuộc chức năng ZALDELIA khác được chép ra làm đường gốc" : "")
                                + (skippedPick > 0 ? $"; bỏ {skippedPick} nét của ký hiệu vùng / nhà" : "")
                                + Errors(errs) + ". Sửa đường rồi \"Vẽ lại ký hiệu đã có\". U để hoàn tác.\n");
                            break;
                        }
                    case CartoAction.Redraw:
                    case CartoAction.Restyle:
                        // Redraw passes null, which makes RedrawPicked redraw from each instance's
                        // stored parameters. Restyle passes a closure that applies the dialog's
                        // style to the instance's carrier. The cast gives the conditional a type,
                        // because neither a lambda nor null has one on its own.
                        RedrawPicked(doc, ed, CartoKind.Line,
                            dlg.Action == CartoAction.Restyle
                                ? (i, ix) => CartoService.ApplyLine(doc, i.Carrier, style, dlg.Instance, ix)
                                : (Action<CartoService.Instance, CartoIndex>)null);
                        break;
                }
            });
        }

        /// <summary>Vẽ lại / đổi kiểu ký hiệu đã có: chọn nét bất kỳ của ký hiệu hoặc Enter =
        /// mọi ký hiệu loại đó. <paramref name="restyle"/> null = vẽ lại theo tham số đã lưu.</summary>
        static void RedrawPicked(Document doc, Editor ed, CartoKind kind,
            Action<CartoService.Instance, CartoIndex> restyle)
        {
            // Picks the wording of the prompt and messages for each kind. Any kind other than Line
            // or Area is worded as a house.
            string noun = kind == CartoKind.Line ? "ký hiệu đường" : kind == CartoKind.Area ? "ký hiệu vùng" : "nhà";
            // The selection has no type filter, because any stroke of a drawn symbol identifies
            // it.
            var r = ed.GetSelection(new PromptSelectionOptions
            {
                MessageForAdding = $"\nChọn {noun} đã vẽ (bấm vào nét bất kỳ của nó) <Enter = mọi {noun} trong bản vẽ>: ",
            });
            // Only Cancel aborts. Enter or any other non-OK status falls through and targets every
            // instance in the index.
            if (r.Status == PromptStatus.Cancel) return;
            var ix = CartoService.Scan(doc.Database);
            // Picks are mapped to instances first and then filtered by kind, so strokes of other
            // symbol kinds are dropped without being counted.
            var insts = (r.Status == PromptStatus.OK
                    ? CartoService.InstancesOf(doc.Database, r.Value.GetObjectIds(), ix) : ix.Instances)
                .Where(i => i.Kind == kind).ToList();
            if (insts.Count == 0)
                throw new UserException($"Không có {noun} nào (vẽ bằng ZALDELIA) trong phần chọn.");
            int done;
            List<string> errs;
            // Plain redraw goes through RedrawAll, which returns its own count. Restyle counts an
            // item only after restyle returns, so done / insts.Count shows how many succeeded.
            if (restyle == null)
            {
                (done, errs) = CartoService.RedrawAll(doc, insts, ix);
            }
            else
            {
                done = 0;
                errs = CartoService.Batch(doc, insts, i => { restyle(i, ix); done++; });
            }
            ed.WriteMessage($"\n[ZALDELIA] {(restyle != null ? "Đổi kiểu" : "Vẽ lại")} {done} / {insts.Count} {noun}"
                + Errors(errs) + ". U để hoàn tác.\n");
        }

        /// <summary>
        /// An empty list yields an empty string, leaving the message unchanged. Otherwise the
        /// result shows the total plus up to three distinct messages, with repeats merged. For
        /// example, errors [A, A, B, C, D] give "; bỏ qua 5: A (×2) | B | C", because groups keep
        /// first-seen order.
        /// </summary>
        internal static string Errors(IReadOnlyList<string> errs) =>
            errs.Count == 0 ? "" : $"; bỏ qua {errs.Count}: " +
                string.Join(" | ", errs.GroupBy(e => e).Take(3).Select(g
                    => g.Count() > 1 ? $"{g.Key} (×{g.Count()})" : g.Key));

        [CommandMethod(AreaCommand)]
        public void AreaSymbol()
        {
            CommandGuard.Run(AreaCommand, (doc, ed) =>
            {
                var s = CartographySettings.State();
                var dlg = AreaSymbolDialog.Show(s, DefaultScale(s));
                if (dlg?.Chosen == null) return;
                var style = dlg.Chosen;
                var inst = dlg.Instance;
                s.AreaStyle = style.Key; s.Scale = inst.Scale; s.Size = inst.Size; s.Keep = inst.Keep;
                // The fill mode is stored as a short string. Any fill value other than Symbols or
                // Hatch is saved as "none".
                s.AreaFill = inst.Fill == AreaFill.Symbols ? "sym" : inst.Fill == AreaFill.Hatch ? "hatch" : "none";
                s.HatchMm = inst.HatchMm; s.HatchAngle = inst.HatchAngle; s.Cross = inst.Cross;
                s.Border = inst.Border;
                CartographySettings.Save(s);
                switch (dlg.Action)
                {
                    case CartoAction.Apply:
                        {
                            // Lines are excluded here, because an area needs closed polylines to
                            // form rings.
                            var picked = Select(ed, $"\nChọn polyline kín của vùng \"{style.Name}\" (vùng ngoài + lỗ bên trong; nhiều vùng một lần): ",
                                "LWPOLYLINE,POLYLINE");
                            if (picked == null) return;
                            var (n, sym, holes, errs) = ApplyAreas(doc, picked, style, inst);
                            ed.WriteMessage($"\n[ZALDELIA] Ký hiệu vùng \"{style.Name}\" 1:{inst.Scale}: {n} vùng"
                                + (holes > 0 ? $" ({holes} lỗ được né)" : "")
                                + (inst.Fill == AreaFill.Symbols ? $", rải {sym} ký hiệu"
                                   : inst.Fill == AreaFill.Hatch ? ", tô nét" : ", chỉ biên")
                                + $" (layer {style.Layer})" + Errors(errs) + ". Sửa biên rồi \"Vẽ lại vùng đã có\". U để hoàn tác.\n");
                            break;
                        }
                    case CartoAction.Redraw:
                    case CartoAction.Restyle:
                        // Restyle reads the hole handles saved in each instance's Params and turns
                        // them into ids through HoleIds. Unparsable params give an empty hole
                        // list, so the area is restyled without holes.
                        RedrawPicked(doc, ed, CartoKind.Area,
                            dlg.Action == CartoAction.Restyle
                                ? (i, ix) => CartoService.ApplyArea(doc, i.Carrier,
                                    CartoService.HoleIds(doc.Database,
                                        (AreaInstance.Parse(i.Params)?.Holes ?? Array.Empty<string>())),
                                    style, inst, ix)
                                : (Action<CartoService.Instance, CartoIndex>)null);
                        break;
                }
            });
        }

        /// <summary>Gán các polyline kín vừa chọn vào vùng: cha = vùng ngoài cùng,
        /// các vùng nằm trong cha trở thành lỗ. Không polyline kín nào → lỗi.</summary>
        internal static (int Areas, int Sym, int Holes, List<string> Errors) ApplyAreas(Document doc,
            IEnumerable<ObjectId> picked, AreaStyle style, AreaInstance inst)
        {
            // Scans on its own, so the method can be called without a prepared index. The count of
            // skipped picks from Carriers is discarded.
            var ix = CartoService.Scan(doc.Database);
            var carriers = Carriers(doc.Database, picked, CartoKind.Area, out _, ix);
            // rings and keep grow in step, so ring index i always belongs to keep[i]. Nest returns
            // indexes into rings, which are mapped back to ids through keep.
            var rings = new List<IReadOnlyList<(double X, double Y)>>();
            var keep = new List<ObjectId>();
            using (var t = doc.Database.TransactionManager.StartOpenCloseTransaction())
            {
                foreach (var id in carriers)
                {
                    var e = (Entity)t.GetObject(id, OpenMode.ForRead);
                    var xy = DrawHelper.Xy(e, t);
                    // Null geometry, fewer than 3 vertices or an open outline skips the entity
                    // silently, without an error entry.
                    if (xy == null || xy.Count < 3 || !CartoService.IsClosed(e, xy)) continue;
                    // The cleaned ring, not the raw vertex list, is what Nest compares for
                    // containment.
                    rings.Add(CartoGeometry.Clean(xy));
                    keep.Add(id);
                }
                t.Commit();
            }
            if (rings.Count == 0)
                throw new UserException("Không có polyline kín nào trong phần chọn (vùng cần đường biên kín).");
            int made = 0, sym = 0, holes = 0;
            // For example, picking a large A that encloses B, plus a separate C, gives two areas:
            // A with hole B, and C alone. The result is then (2, symbols, 1, errors), assuming
            // neither ApplyArea call throws.
            var errs = CartoService.Batch(doc, CartoGeometry.Nest(rings).ToList(), a =>
            {
                // Item2 of ApplyArea's result is the number of spread symbols, which is added to
                // sym.
                var s = CartoService.ApplyArea(doc, keep[a.Idx],
                    a.Holes.Select(h => keep[h]).ToList(), style, inst, ix).Item2;
                made++; sym += s; holes += a.Holes.Count;
            });
            return (made, sym, holes, errs);
        }

        [CommandMethod(HouseCommand)]
        public void House()
        {
            CommandGuard.Run(HouseCommand, (doc, ed) =>
            {
                var s = CartographySettings.State();
                // This dialog receives the house type list rather than the state. Only the scale
                // is written back to settings.
                var dlg = HouseDialog.Show(CartographySettings.Houses(), DefaultScale(s));
                if (dlg?.Type == null) return;
                var type = dlg.Type;
                s.Scale = dlg.Instance.Scale;
                CartographySettings.Save(s);
                var inst = dlg.Instance;
                switch (dlg.Action)
                {
                    case CartoAction.Apply:
                        {
                            var picked = Select(ed, $"\nChọn polyline kín của nhà \"{type.Name}\": ", "LWPOLYLINE,POLYLINE");
                            if (picked == null) return;
                            var ix = CartoService.Scan(doc.Database);
                            var polys = Carriers(doc.Database, picked, CartoKind.House, out int skippedPick, ix);
                            double area = 0; int n = 0;
                            // The total area sums what ApplyHouse returns for each house that
                            // succeeds. A house that throws adds nothing to area or n.
                            var errs = CartoService.Batch(doc, polys, id =>
                            { area += CartoService.ApplyHouse(doc, id, type, inst, ix); n++; });
                            ed.WriteMessage($"\n[ZALDELIA] {n} nhà \"{Houses.Label(type, inst.Floors)}\" ({type.Name}), tổng diện tích "
                                + $"{CartoService.F(area, 1)} m², layer {type.Layer}"
                                + (skippedPick > 0 ? $"; bỏ {skippedPick} nét của ký hiệu khác" : "") + Errors(errs) + ".\n");
                            break;
                        }
                    case CartoAction.Corners:
                        HouseByCorners(doc, ed, type, inst);
                        break;
                    // Restyle always passes a closure, so houses are never redrawn from stored
                    // parameters here. Actions not listed in this switch do nothing.
                    case CartoAction.Restyle:
                        RedrawPicked(doc, ed, CartoKind.House,
                            (i, ix) => CartoService.ApplyHouse(doc, i.Carrier, type, inst, ix));
                        break;
                    case CartoAction.Stats:
                        PrintStats(doc, ed, CartoKind.House, "THỐNG KÊ NHÀ");
                        break;
                }
            });
        }

        /// <summary>Nhà theo N góc click (kèm giá bắt điểm), Enter để xong.</summary>
        static void HouseByCorners(Document doc, Editor ed, HouseType type, HouseInstance inst)
        {
            // The UCS is read once per command. Clicked points arrive in UCS and are stored in
            // world coordinates. The rubber-band base point is the last world point transformed
            // back through the inverse.
            var ucs = ed.CurrentUserCoordinateSystem;
            int done = 0;
            // Each pass of the outer loop collects and draws one house. The loop ends only through
            // the return below.
            for (;;)
            {
                var pts = new List<(double X, double Y)>();
                bool closed = false;
                while (true)
                {
                    // AllowNone makes Enter return PromptStatus.None instead of failing, which is
                    // how a house is closed.
                    var po = new PromptPointOptions(pts.Count == 0
                            ? $"\nGóc thứ nhất của nhà \"{Houses.Label(type, inst.Floors)}\" (Enter để xong): "
                            : $"\nGóc thứ {pts.Count + 1} (Enter = khép nhà{(pts.Count < 3 ? ", cần ≥ 3 góc" : "")}): ")
                    { AllowNone = true };
                    if (pts.Count > 0)
                    {
                        po.UseBasePoint = true;
                        po.BasePoint = new Point3d(pts[pts.Count - 1].X, pts[pts.Count - 1].Y, 0).TransformBy(ucs.Inverse());
                    }
                    var r = ed.GetPoint(po);
                    if (r.Status == PromptStatus.OK)
                    {
                        var w = r.Value.TransformBy(ucs);
                        pts.Add((w.X, w.Y));
                        continue;
                    }
                    // Enter with 3 or more corners closes the house. Enter with 1 or 2 corners
                    // warns and keeps prompting. Enter with no corners, or Cancel at any point,
                    // ends the command, and Cancel discards corners already clicked.
                    if (r.Status == PromptStatus.None && pts.Count >= 3) { closed = true; break; }
                    if (r.Status == PromptStatus.None && pts.Count > 0)
                    { ed.WriteMessage("\nNhà cần ít nhất 3 góc."); continue; }
                    break;
                }
                if (!closed)
                {
                    if (done > 0) ed.WriteMessage($"\n[ZALDELIA] Đã vẽ {done} nhà.\n");
                    return;
                }

                List<(double X, double Y)> rect;
                // If FromCorners rejects the corners, the message is shown, the points are
                // discarded and the loop starts a new house.
                try { rect = Houses.FromCorners(pts); }
                catch (ArgumentException ex) { ed.WriteMessage("\n" + ex.Message); continue; }
                ObjectId id;
                // The outline is committed under a document lock before ApplyHouse runs, so
                // ApplyHouse can open the new polyline by its id.
                using (doc.LockDocument())
                using (var h = new DrawHelper(doc.Database, CartoTag.New(CartoKind.House)))
                {
                    h.Layer(type.Layer, type.Color);
                    id = h.Poly(rect, type.Layer).ObjectId;
                    h.Commit();
                }
                // A freshly constructed index is passed instead of scanning the drawing again for
                // each new house.
                CartoService.ApplyHouse(doc, id, type, inst, new CartoIndex());
                done++;
            }
        }

        /// <summary>Thống kê nhà theo loại trong bản vẽ; bảng đặt tại điểm click
        /// (layer TD-KH_BANG).</summary>
        static void PrintStats(Document doc, Editor ed, CartoKind kind, string title)
        {
            List<(string, int, string)> stats;
            using (var t = doc.Database.TransactionManager.StartOpenCloseTransaction())
            {
                // area is null and only the kind narrows the query. Each tuple carries a name, a
                // count and the text shown after the dash.
                stats = CartoService.Stats(doc.Database, t, area: null, kind);
                t.Commit();
            }
            if (stats.Count == 0)
                throw new UserException("Bản vẽ chưa có nhà nào vẽ bằng \"Nhà theo loại\".");
            ed.WriteMessage("\n[ZALDELIA] " + title + ":");
            foreach (var (name, n, total) in stats) ed.WriteMessage($"\n  {name}: {n} — {total}");
            // Enter or Cancel leaves only the command-line listing and inserts no table.
            var p = ed.GetPoint(new PromptPointOptions("\nĐiểm đặt bảng <Enter = không chèn bảng>: ") { AllowNone = true });
            if (p.Status != PromptStatus.OK) { ed.WriteMessage("\n"); return; }
            // Rows are numbered from 1 with invariant formatting. For example, a first tuple ("A",
            // 3, "x") becomes ["1", "A", "3", "x"].
            var rows = stats.Select((r, i) => new[] { (i + 1).ToString(Inv), r.Item1, r.Item2.ToString(Inv), r.Item3 }).ToList();
            // The click is converted from UCS to world coordinates. The text height comes from the
            // survey settings.
            VolumeService.InsertTable(doc, p.Value.TransformBy(ed.CurrentUserCoordinateSystem), title,
                new[] { "STT", "Loại", "Số lượng", "Ghi chú" }, rows,
                SurveySettings.Load().TextHeight,
                "TD-KH_BANG");
            ed.WriteMessage($"\n[ZALDELIA] Đã chèn bảng (layer TD-KH_BANG).\n");
        }

        [CommandMethod(NewSymbolCommand)]
        public void NewSymbol()
        {
            CommandGuard.Run(NewSymbolCommand, (doc, ed) =>
            {
                // AllowNone lets Enter return None. Only an explicit OK with ThuVien opens the
                // library, so Enter follows the same path as TaoMoi.
                var kw = new PromptKeywordOptions("\nKý hiệu người dùng") { AllowNone = true };
                kw.Keywords.Add("TaoMoi", "TaoMoi", "Tạo từ hình vẽ");
                kw.Keywords.Add("ThuVien", "ThuVien", "Thư viện");
                kw.Keywords.Default = "TaoMoi";
                var mode = ed.GetKeywords(kw);
                if (mode.Status == PromptStatus.Cancel) return;
                if (mode.Status == PromptStatus.OK && mode.StringResult == "ThuVien")
                { SymbolLibraryDialog.Open(); return; }
                var picked = Select(ed, "\nChọn hình vẽ làm ký hiệu (line, polyline, circle, arc, hatch đặc, solid, text): ",
                    "LINE,LWPOLYLINE,POLYLINE,CIRCLE,ARC,HATCH,SOLID,TEXT,MTEXT");
                if (picked == null) return;
                var prims = ReadRaw(doc.Database, picked, out int skipped);
                if (prims.Count == 0)
                    throw new UserException("Không đọc được phần tử hình nào (hatch phải là tô đặc SOLID).");
                var ex = UserSymbolLibrary.Extents(prims).Value;
                // The larger side of the bounding box is used. For example, a 4 × 10 box gives 10,
                // and a selection with no width or height is rejected.
                double extent = Math.Max(ex.MaxX - ex.MinX, ex.MaxY - ex.MinY);
                if (extent < 1e-9) throw new UserException("Hình vẽ chọn không có kích thước.");
                var p0 = ed.GetPoint(new PromptPointOptions(
                    "\nĐiểm gốc của ký hiệu (điểm chèn / điểm nằm trên đường) <Enter = tâm hình>: ")
                { AllowNone = true });
                if (p0.Status == PromptStatus.Cancel) return;
                // A clicked anchor is converted to world coordinates. Enter uses the box centre
                // instead, so X from 2 to 6 gives 4.
                var anchor = p0.Status == PromptStatus.OK
                    ? (p0.Value.TransformBy(ed.CurrentUserCoordinateSystem).X,
                       p0.Value.TransformBy(ed.CurrentUserCoordinateSystem).Y)
                    : ((ex.MinX + ex.MaxX) / 2, (ex.MinY + ex.MaxY) / 2);
                // A null result from the dialog means cancel, and nothing is saved.
                var def = NewSymbolDialog.Show(prims, anchor, extent);
                if (def == null) return;
                var path = UserSymbolLibrary.Save(def);
                ed.WriteMessage($"\n[ZALDELIA] Đã lưu ký hiệu {(def.IsLine ? "đường" : "điểm")}"
                    + $" \"{def.Name}\" ({def.Prims.Count} phần tử) → {path}"
                    + (skipped > 0 ? $"; bỏ {skipped} đối tượng không dùng được" : "")
                    + $". Dùng trong {(def.IsLine ? "\"Ký hiệu đường\" (ZALDELIA_TD_KYHIEUDUONG)" : "\"Ký hiệu\" (ZALDELIA_TD_KYHIEU)")}, nhóm \"Người dùng: {def.Group}\".\n");
            });
        }

        /// <summary>Nét chọn → phần tử hình học cho ký hiệu người dùng (đối tượng không dùng
        /// được bị bỏ, đếm để báo).</summary>
        internal static List<RawPrim> ReadRaw(Database db, IEnumerable<ObjectId> ids, out int skipped)
        {
            var prims = new List<RawPrim>();
            skipped = 0;
            using (var t = db.TransactionManager.StartOpenCloseTransaction())
            {
                foreach (var id in ids)
                {
                    var e = (Entity)t.GetObject(id, OpenMode.ForRead);
                    switch (e)
                    {
                        case Line ln:
                            // A Line becomes a two-point Line primitive. The numeric slot, both
                            // flags and the text stay empty.
                            prims.Add(new RawPrim(SymPrimKind.Line, new[]
                            {
                                (ln.StartPoint.X, ln.StartPoint.Y), (ln.EndPoint.X, ln.EndPoint.Y),
                            }, 0, false, false, ""));
                            break;
                        case Polyline _:
                        case Polyline2d _:
                        case Polyline3d _:
                            // All three polyline classes go through DrawHelper.Xy. Fewer than 2
                            // points counts as skipped, and closure comes from IsClosed.
                            var xy = DrawHelper.Xy(e, t);
                            if (xy == null || xy.Count < 2) goto default;
                            prims.Add(new RawPrim(SymPrimKind.Poly, xy, 0, false,
                                CartoService.IsClosed(e, xy), ""));
                            break;
                        case Circle c:
                            // A circle stores only its centre point, with the radius carried in
                            // the numeric slot.
                            prims.Add(new RawPrim(SymPrimKind.Circle, new[] { (c.Center.X, c.Center.Y) },
                                c.Radius, false, false, ""));
                            break;
                        case Arc a:
                        {
                            // Arcs run counterclockwise from start to end, so a non-positive
                            // difference is wrapped by 2π. For example, start 350° and end 10°
                            // give a sweep of 20°. Equal angles give a full circle. The steps k/16
                            // place the first and last vertices exactly on the two end angles.
                            double sw = a.EndAngle - a.StartAngle;
                            if (sw <= 0) sw += 2 * Math.PI;
                            // Cung → polyline 17 đỉnh.
                            var arc = Enumerable.Range(0, 17).Select(k => a.StartAngle + sw * k / 16.0)
                                .Select(ang => (a.Center.X + a.Radius * Math.Cos(ang),
                                                a.Center.Y + a.Radius * Math.Sin(ang))).ToList();
                            prims.Add(new RawPrim(SymPrimKind.Poly, arc, 0, false, false, ""));
                            break;
                        }
                        case Solid so:
                        {
                            // A SOLID stores its corners in crossed order, so swapping the third
                            // and fourth corners turns them into a ring going around the shape.
                            var pts = new[] { so.GetPointAt(0), so.GetPointAt(1), so.GetPointAt(3), so.GetPointAt(2) };
                            var ring = pts.Select(p => (p.X, p.Y)).ToList();
                            prims.Add(new RawPrim(SymPrimKind.Fill, CartoGeometry.Clean(ring), 0, false, true, ""));
                            break;
                        }
                        case Hatch h:
                            // Chỉ nhận tô đặc "SOLID"; lấy vòng đầu tiên nếu là polyline.
                            if (!h.PatternName.Equals("SOLID", StringComparison.OrdinalIgnoreCase)
                                || h.NumberOfLoops <= 0) goto default;
                            // Only the first loop is read, and any further loops of the hatch are
                            // ignored. Only vertex positions are kept, so bulged segments become
                            // straight chords.
                            var lp = h.GetLoopAt(0);
                            // Loops built from edges rather than polyline vertices are counted as
                            // skipped.
                            if (!lp.IsPolyline || lp.Polyline.Count < 3) goto default;
                            prims.Add(new RawPrim(SymPrimKind.Fill,
                                CartoGeometry.Clean(lp.Polyline.Cast<BulgeVertex>()
                                    .Select(v => (v.Vertex.X, v.Vertex.Y)).ToList()), 0, false, true, ""));
                            break;
                        case DBText tx:
                            // Whitespace-only text counts as skipped. The stored string is
                            // trimmed.
                            if (tx.TextString.Trim().Length == 0) goto default;
                            prims.Add(new RawPrim(SymPrimKind.Text,
                                new[] { (tx.Position.X, tx.Position.Y) }, tx.Height, false, false,
                                tx.TextString.Trim()));
                            break;
                        // Only the first line of the raw MText string is kept. The stored point is
                        // Location lowered by TextHeight, so Location y = 100 with height 2.5
                        // gives y = 97.5.
                        case MText mt:
                            if (mt.Text.Trim().Length > 0)
                                prims.Add(new RawPrim(SymPrimKind.Text,
                                    new[] { (mt.Location.X, mt.Location.Y - mt.TextHeight) },
                                    mt.TextHeight, false, false, mt.Text.Trim().Split('\n')[0].Trim()));
                            else goto default;
                            break;
                        default:
                            // Entities that match no case, or that fail a check above and jump
                            // here, only raise the skipped count reported to the user.
                            skipped++;
                            break;
                    }
                }
                t.Commit();
            }
            return prims;
        }

        [CommandMethod(GridCommand)]
        public void EditGrid()
        {
            CommandGuard.Run(GridCommand, (doc, ed) =>
            {
                var opts = new PromptEntityOptions("\nChọn một nét của lưới toạ độ (dấu + / chữ toạ độ) hoặc của khung theo vùng: ");
                var ent = ed.GetEntity(opts);
                if (ent.Status != PromptStatus.OK) return;
                var db = doc.Database;
                string tag, pj;
                // Only the tag and the stored parameters are read. The entity is not modified.
                using (var t = db.TransactionManager.StartOpenCloseTransaction())
                {
                    var e = (Entity)t.GetObject(ent.ObjectId, OpenMode.ForRead);
                    tag = DrawHelper.TagOf(e); pj = CartoXData.Params(e);
                    t.Commit();
                }
                // A coordinate grid is matched by exact tag. Parameters that cannot be parsed stop
                // the command with a message asking the user to redraw.
                if (tag == "TD:LUOIKM")
                {
                    var spec = GridSpec.Parse(pj) ?? throw new UserException(
                        "Lưới này vẽ bằng bản cũ, chưa lưu thông số — vẽ lại bằng \"Lưới toạ độ\" (ZALDELIA_TD_LUOIKM) trên cùng vùng (lưới cũ trong vùng tự được thay).");
                    MapFrameWindowCommands.GridLoop(doc, ed, spec.Id);
                }
                else if (tag != null && tag.StartsWith("TD:KHUNGVUNG:", StringComparison.Ordinal))
                {
                    (string Id, int Scale, (double L, double B, double R, double T) Win, FrameStyle St)? fr = null;
                    // Every entity that shares the frame's tag is collected. The first polyline
                    // that ReadFrame accepts supplies the frame data.
                    var ids = DrawHelper.Collect(db, x => x == tag);
                    using (var t = db.TransactionManager.StartOpenCloseTransaction())
                    {
                        foreach (var x in ids)
                            if (t.GetObject(x, OpenMode.ForRead) is Polyline p2
                                && AreaFrameUpdater.ReadFrame(p2) is var f && f.HasValue)
                            { fr = f; break; }
                        t.Commit();
                    }
                    if (!fr.HasValue) throw new UserException("Không tìm thấy đường khung của khung theo vùng này (đã xóa?) — vẽ lại bằng \"Lưới & khung\".");
                    // The tag prefix is cut from the frame Id, and the remainder is passed to
                    // FrameLoop.
                    MapFrameWindowCommands.FrameLoop(doc, ed, fr.Value.Id.Substring("TD:KHUNGVUNG:".Length));
                }
                else
                    throw new UserException("Đối tượng chọn không thuộc lưới toạ độ (ZALDELIA_TD_LUOIKM) hay khung theo vùng (ZALDELIA_TD_LUOIKHUNG).");
            });
        }

        [CommandMethod(MifCommand)]
        public void ImportMif()
        {
            CommandGuard.Run(MifCommand, (doc, ed) =>
            {
                var s = CartographySettings.State();
                var dlg = MifImportDialog.Show(s, DefaultScale(s));
                // A null dialog result or no parsed document means cancel, and nothing is
                // imported.
                if (dlg?.Doc == null) return;
                var r = MifImportService.Import(doc, dlg.Path, dlg.Doc, dlg.Options, dlg.Map);
                // At most six layer names are listed, followed by an ellipsis when there are more.
                ed.WriteMessage($"\n[ZALDELIA] Nhập MapInfo \"{Path.GetFileName(dlg.Path)}\" ({r.Encoding}): {r.Entities} đối tượng AutoCAD từ "
                    + string.Join(", ", r.Counts.Select(c => $"{c.Value} {c.Key}"))
                    + $"; {r.Layers.Count} layer ({string.Join(", ", r.Layers.Take(6))}{(r.Layers.Count > 6 ? "…" : "")})"
                    + (r.Hatches > 0 ? $", {r.Hatches} vùng tô" : "")
                    + (r.Labels > 0 ? $", {r.Labels} nhãn" : "")
                    + (r.Replaced > 0 ? $"; thay {r.Replaced} đối tượng lần nhập trước" : "") + ".");
                ed.WriteMessage("\n[ZALDELIA] " + (r.CoordWarn ? "⚠ " : "") + r.CoordMessage);
                // Up to ten warnings go to the command line, followed by a count of the rest.
                // Every warning is written to the log regardless.
                foreach (var w in r.Warnings.Take(10)) ed.WriteMessage("\n  · " + w);
                if (r.Warnings.Count > 10) ed.WriteMessage($"\n  · … còn {r.Warnings.Count - 10} cảnh báo (xem nhật ký).");
                foreach (var w in r.Warnings) Log.Info("NHAPMIF " + w);
                ed.WriteMessage("\n");
            });
        }
    }
}
