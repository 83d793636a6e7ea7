/*
 * Gathers four drafting commands: building closed regions, managing hatch patterns, replacing
 * block references, and measuring areas into labels, a table and a spreadsheet file. Each follows
 * the same order: load saved settings under its key, show its dialog, treat a null answer as
 * cancel, save the answer, collect entities or points, pass them to RegionToolService,
 * PatternLibrary or DraftToolService, then print a summary. The command code itself only reads
 * entities, in short open-close transactions, and leaves all writing to the service calls. Regions
 * and the area table share the helpers Report and Num, and every selection goes through Filter
 * from another part of the class.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Text;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;
using DraneVik.Plugin.Core;
using DraneVik.Plugin.Features.Tables;
using DraneVik.Plugin.Features.Tables.Logic;
using DraneVik.Plugin.Features.Utilities.Logic;
using DraneVik.Plugin.Features.Utilities.UI;
using UE = DraneVik.Plugin.Core.UserException;

namespace DraneVik.Plugin.Features.Utilities
{
    public partial class ToolCommands
    {
        /// <summary>
        /// Keys under which each command's dialog settings are loaded and saved.
        /// </summary>
        public const string RegionSettingsName = "cc-vungkin";
        public const string PatternSettingsName = "cc-mauto";
        public const string SwapSettingsName = "cc-thayblock";
        public const string AreaSettingsName = "cc-dientich";

        // ---- Tạo vùng kín -------------------------------------------------------

        [CommandMethod("ZALDELIA_CC_VUNGKIN", CommandFlags.Modal)]
        public void Regions()
        {
            CommandGuard.Run("ZALDELIA_CC_VUNGKIN", (doc, ed) =>
            {
                var db = doc.Database;
                var saved = SettingsStore.Load<RegionSettings>(RegionSettingsName);
                RegionSettings s = RegionDialog.Show(saved);
                if (s == null) return;
                SettingsStore.Save(RegionSettingsName, s);

                // Crossing-lines mode builds every region from one selection of curves in a single
                // service call and reports its totals directly.
                if (s.Mode == RegionMode.CrossingLines)
                {
                    PromptSelectionResult sel = ed.GetSelection(
                        new PromptSelectionOptions { MessageForAdding = "\nChọn các đường tạo vùng (line, polyline, cung, tròn, spline): " },
                        Filter("LINE,LWPOLYLINE,POLYLINE,ARC,CIRCLE,SPLINE,ELLIPSE"));
                    if (sel.Status != PromptStatus.OK) return;
                    RegionToolService.RegionResult r = RegionToolService.FromLines(db, sel.Value.GetObjectIds(), s);
                    Report(ed, r);
                    return;
                }

                // Bấm điểm trong từng vùng.
                int regions = 0, boundaries = 0, hatches = 0, failed = 0;
                // In point-pick mode each click traces one face. The counters above sum the
                // per-face results for a single final report.
                while (true)
                {
                    var opt = new PromptPointOptions($"\nBấm điểm bên trong vùng thứ {regions + 1} (Enter để dừng): ")
                    { AllowNone = true };
                    PromptPointResult pr = ed.GetPoint(opt);
                    // Enter, Escape or any other non-OK status ends picking, and regions already
                    // drawn remain.
                    if (pr.Status != PromptStatus.OK) break;
                    // TraceAt receives the click in WCS and also returns a snap value, which is
                    // passed on unchanged to DrawFaces.
                    PlanarFace f = RegionToolService.TraceAt(
                        ed, UtilDraw.ToWcs(ed, pr.Value), s.Islands, out double snap);
                    // A face that could not be traced, or whose area is below MinArea, is skipped
                    // with a message. The loop then asks again for the same region number, since
                    // regions counts only drawn faces.
                    if (f == null || f.Area < s.MinArea)
                    {
                        ed.WriteMessage("\n[ZALDELIA] Không dò được vùng kín quanh điểm này (vùng hở / nằm ngoài màn hình / nhỏ hơn giới hạn).");
                        continue;
                    }
                    // Each face is drawn as soon as it is traced, with an empty note, and its
                    // counts are added to the running totals.
                    RegionToolService.RegionResult r = RegionToolService.DrawFaces(
                        db, new[] { f }, s, snap, "");
                    regions++; boundaries += r.Boundaries; hatches += r.Hatches; failed += r.Failed;
                    ed.WriteMessage($"\n[ZALDELIA] Vùng {regions}: diện tích {f.Area:0.###}{(f.Holes.Count > 0 ? $", {f.Holes.Count} đảo" : "")}.");
                }
                // The summary is printed only if at least one region was drawn. Its region figure
                // is the number of successful clicks, not a count from the service.
                if (regions > 0) Report(ed, new RegionToolService.RegionResult(regions, boundaries, hatches, failed, ""));
            });
        }

        /// <summary>
        /// Prints a one-line summary; the failure count and the note are appended only when
        /// non-zero or non-empty.
        /// </summary>
        private static void Report(Editor ed, RegionToolService.RegionResult r)
        {
            ed.WriteMessage($"\n[ZALDELIA] Đã tạo {r.Regions} vùng kín: {r.Boundaries} polyline biên, {r.Hatches} mảng tô.");
            if (r.Failed > 0) ed.WriteMessage($" {r.Failed} vùng không tô được (mẫu không có / vùng tự cắt) — xem nhật ký.");
            if (r.Note.Length > 0) ed.WriteMessage(" " + r.Note);
            ed.WriteMessage(" Hoàn tác: U.\n");
        }

        // ---- Mẫu tô: tạo từ ô mẫu, lấy từ hatch, tô dải -------------------------

        [CommandMethod("ZALDELIA_CC_MAUTO", CommandFlags.Modal)]
        public void Patterns()
        {
            CommandGuard.Run("ZALDELIA_CC_MAUTO", (doc, ed) =>
            {
                Database db = doc.Database;
                // Called on every run before the dialog, whatever action follows.
                PatternLibrary.EnsureSupportPath();

                var saved = SettingsStore.Load<PatternToolSettings>(PatternSettingsName);
                var pick = PatternDialog.Show(saved);
                // The dialog returns an action together with its settings, or no value when
                // dismissed.
                if (!pick.HasValue) return;
                PatternAction action = pick.Value.Item1;
                PatternToolSettings s = pick.Value.Item2;
                SettingsStore.Save(PatternSettingsName, s);

                switch (action)
                {
                    case PatternAction.CreateFromDrawing: CreatePattern(db, ed); break;
                    case PatternAction.CaptureHatch: CaptureHatch(db, ed); break;
                    // Each selected curve is passed to Strip with the settings' pattern, width and
                    // layer. The service returns how many strips were drawn and how many curves
                    // failed.
                    case PatternAction.Strip:
                    {
                        PromptSelectionResult sel = ed.GetSelection(
                            new PromptSelectionOptions { MessageForAdding = $"\nChọn các đường cần tô dải {s.Pattern} rộng {s.Width:0.###}: " },
                            Filter("LINE,LWPOLYLINE,POLYLINE,ARC,SPLINE"));
                        if (sel.Status != PromptStatus.OK) return;
                        (int strips, int failed) = RegionToolService.Strip(db, sel.Value.GetObjectIds(), s);
                        ed.WriteMessage($"\n[ZALDELIA] Đã tô {strips} dải mẫu {s.Pattern} (layer {s.Layer}).{(failed > 0 ? $" {failed} đường không tô được (đường tự cắt / góc quá gắt) — thử giảm bề rộng." : "")} Hoàn tác: U.\n");
                        break;
                    }
                }
            });
        }

        /// <summary>
        /// Builds a new pattern from a cell rectangle and the strokes drawn inside it. The cell's
        /// extents become the repeat size, and PatternLibrary.FromDrawing turns the selected
        /// strokes into pattern lines. The result is saved under a name the user confirms.
        /// </summary>
        private static void CreatePattern(Database db, Editor ed)
        {
            var prect = new PromptEntityOptions("\nChọn ô mẫu (polyline kín hình chữ nhật, cạnh song song trục X / Y): ");
            prect.SetRejectMessage("\nPhải chọn polyline.");
            prect.AddAllowedClass(typeof(Polyline), true);
            PromptEntityResult pr = ed.GetEntity(prect);
            if (pr.Status != PromptStatus.OK) return;

            (double Ox0, double Oy0, double Ox1, double Oy1) cell;
            using (Transaction tr = db.TransactionManager.StartOpenCloseTransaction())
            {
                var pl = (Polyline)tr.GetObject(pr.ObjectId, OpenMode.ForRead);
                var pts = Enumerable.Range(0, pl.NumberOfVertices).Select(i => pl.GetPoint2dAt(i)).ToList();
                // An outline drawn with its first vertex repeated at the end has five vertices;
                // the duplicate is dropped so it can still pass as four. Input with four or fewer
                // vertices is never trimmed.
                if (pts.Count > 4 && pts[0].GetDistanceTo(pts[pts.Count - 1]) < 1e-9) pts.RemoveAt(pts.Count - 1);
                double x0 = pts.Min(p => p.X), x1 = pts.Max(p => p.X), y0 = pts.Min(p => p.Y), y1 = pts.Max(p => p.Y);
                // Every vertex must lie, within 1e-6, on the min or max X and on the min or max Y.
                // E.g. (0,0), (2,0), (2,1), (0,1) passes with cell 0..2 by 0..1. A diamond (1,0),
                // (2,1), (1,2), (0,1) fails because (1,0) has an X that is neither 0 nor 2.
                bool rect = pts.Count == 4 && pts.All(p =>
                    (Math.Abs(p.X - x0) < 1e-6 || Math.Abs(p.X - x1) < 1e-6) &&
                    (Math.Abs(p.Y - y0) < 1e-6 || Math.Abs(p.Y - y1) < 1e-6));
                tr.Commit();
                // A non-rectangle ends the command with a UE carrying the message.
                if (!rect) throw new UE("Ô mẫu phải là polyline 4 đỉnh hình chữ nhật, cạnh song song trục X / Y (UCS gốc).");
                cell = (x0, y0, x1, y1);
            }

            PromptSelectionResult ps = ed.GetSelection(
                new PromptSelectionOptions { MessageForAdding = "\nChọn các nét mẫu trong ô (line, polyline, cung, tròn, POINT): " },
                Filter("LINE,LWPOLYLINE,ARC,CIRCLE,POINT,POLYLINE"));
            if (ps.Status != PromptStatus.OK) return;

            // The cell outline's id is passed along with the stroke selection. Warnings are shown
            // either inside the error when no line came out, or as notes after saving.
            PatternBuild built = PatternLibrary.FromDrawing(db, cell, ps.Value.GetObjectIds(), pr.ObjectId);
            if (built.Lines.Count == 0)
                throw new UE("Không có nét nào nằm trong ô mẫu." + (built.Warnings.Count > 0 ? " " + string.Join(" ", built.Warnings) : ""));

            // Asks until a usable name is confirmed. SafeName may reduce the input to empty, which
            // asks again. An existing name asks again unless the answer is exactly Co, and Enter
            // or Escape on the overwrite prompt also counts as not Co. Escape on the name prompt
            // itself leaves without saving.
            string name = "";
            while (name.Length == 0)
            {
                PromptResult pn = ed.GetString(new PromptStringOptions("\nTên mẫu (chữ không dấu, số, _ -; tối đa 31 ký tự): ") { AllowSpaces = false });
                if (pn.Status != PromptStatus.OK) return;
                name = PatternMaker.SafeName(pn.StringResult);
                if (name.Length == 0) { ed.WriteMessage("\n[ZALDELIA] Tên không hợp lệ."); continue; }
                if (PatternLibrary.Exists(name))
                {
                    var ow = new PromptKeywordOptions($"\nĐã có mẫu {name}. Ghi đè? [Co/Khong] <Khong>: ") { AllowNone = true };
                    ow.Keywords.Add("Co"); ow.Keywords.Add("Khong");
                    PromptResult pk = ed.GetKeywords(ow);
                    if (pk.Status != PromptStatus.OK || pk.StringResult != "Co") name = "";
                }
            }

            // Width and height come from the cell extents and go into the pattern description.
            // E.g. a 2 by 1 cell gives text ending in 2 x 1, and pattern scale 1 repeats that same
            // cell size in drawing units.
            double w = cell.Ox1 - cell.Ox0, h = cell.Oy1 - cell.Oy0;
            string file = PatternLibrary.Save(new PatDefinition(name, "ZALDELIA CAD - o mau " + w.ToString("0.###") + " x " + h.ToString("0.###"), built.Lines));
            ed.WriteMessage($"\n[ZALDELIA] Đã lưu mẫu tô {name} ({built.Lines.Count} dòng) vào {file}. Tỷ lệ mẫu 1 = lặp đúng ô {w:0.###} × {h:0.###} đơn vị bản vẽ.");
            foreach (string wa in built.Warnings) ed.WriteMessage("\n[ZALDELIA]   Lưu ý: " + wa);
            ed.WriteMessage("\n");
        }

        /// <summary>
        /// Copies the pattern of an existing hatch into the library under a chosen name. The
        /// hatch's pattern name is only the default answer, which Enter keeps.
        /// </summary>
        private static void CaptureHatch(Database db, Editor ed)
        {
            var peh = new PromptEntityOptions("\nChọn hatch có mẫu tô cần lấy: ");
            peh.SetRejectMessage("\nChỉ chọn hatch.");
            peh.AddAllowedClass(typeof(Hatch), true);
            PromptEntityResult pr = ed.GetEntity(peh);
            if (pr.Status != PromptStatus.OK) return;

            string def;
            using (Transaction tr = db.TransactionManager.StartOpenCloseTransaction())
            {
                def = ((Hatch)tr.GetObject(pr.ObjectId, OpenMode.ForRead)).PatternName;
                tr.Commit();
            }
            PromptResult pn = ed.GetString(new PromptStringOptions($"\nTên mẫu lưu (Enter = {def}): ") { DefaultValue = def, UseDefaultValue = true });
            if (pn.Status != PromptStatus.OK) return;
            string name = PatternMaker.SafeName(pn.StringResult);
            // A name that SafeName reduces to empty stops the command with a UE.
            if (name.Length == 0) throw new UE("Tên mẫu không hợp lệ.");

            string file; int lines;
            // SaveFromHatch returns a file path and a line count. That file is read back and
            // parsed, and only its first definition is saved to the library, so nothing is added
            // if parsing yields none.
            using (Transaction tr = db.TransactionManager.StartOpenCloseTransaction())
            {
                (file, lines) = Geology.RockPatternInstaller.SaveFromHatch((Hatch)tr.GetObject(pr.ObjectId, OpenMode.ForRead), name);
                tr.Commit();
            }
            List<PatDefinition> defs = PatternMaker.Parse(File.ReadAllText(file));
            if (defs.Count > 0) PatternLibrary.Save(defs[0]);
            ed.WriteMessage($"\n[ZALDELIA] Đã lấy mẫu {name} ({lines} dòng) vào thư viện mẫu tô.\n");
        }

        // ---- Thay block ---------------------------------------------------------

        [CommandMethod("ZALDELIA_CC_THAYBLOCK", CommandFlags.Modal | CommandFlags.UsePickSet)]
        public void SwapBlocks()
        {
            CommandGuard.Run("ZALDELIA_CC_THAYBLOCK", (doc, ed) =>
            {
                Database db = doc.Database;
                PromptSelectionResult pre = ed.SelectImplied();
                // Block names with their counts feed the dialog, and a drawing without blocks
                // stops before the dialog opens.
                List<(string Name, int Count)> names = DraftToolService.BlockNames(db);
                if (names.Count == 0) throw new UE("Bản vẽ chưa có block nào.");

                BlockSwapSettings saved = SettingsStore.Load<BlockSwapSettings>(SwapSettingsName);
                if (pre.Status == PromptStatus.OK) saved.Scope = BlockSwapScope.Selection; // có chọn trước thì mặc định xử lý phần chọn
                var asked = BlockSwapDialog.Show(saved, names);
                if (asked == null) return;
                BlockSwapSettings s = asked.Value.Item1;
                string import = asked.Value.Item2;

                // When the dialog also returns a file to import, the imported block name replaces
                // NewBlock before the settings are saved. Both the saved settings and the swap
                // then use it.
                if (import != null)
                {
                    s.NewBlock = DraftToolService.ImportBlock(db, import);
                    ed.WriteMessage($"\n[ZALDELIA] Đã nạp block {s.NewBlock} từ {import}.");
                }
                SettingsStore.Save(SwapSettingsName, s);

                // Scope stays null unless Selection was chosen, and the null is passed to Swap
                // as-is. With Selection, a preselection is used directly; otherwise the user picks
                // INSERT entities.
                IEnumerable<ObjectId> scope = null;
                if (s.Scope == BlockSwapScope.Selection)
                {
                    if (pre.Status == PromptStatus.OK) scope = pre.Value.GetObjectIds();
                    else
                    {
                        PromptSelectionResult sel = ed.GetSelection(
                            new PromptSelectionOptions { MessageForAdding = "\nChọn vùng có block cần thay: " }, Filter("INSERT"));
                        if (sel.Status != PromptStatus.OK) return;
                        scope = sel.Value.GetObjectIds();
                    }
                }

                DraftToolService.SwapResult r = DraftToolService.Swap(db, scope, s);
                // Zero swaps is reported with the target text and ends without a regen.
                if (r.Swapped == 0) { ed.WriteMessage($"\n[ZALDELIA] Không có block nào khớp \"{s.Targets}\" trong phạm vi đã chọn.\n"); return; }

                ed.WriteMessage($"\n[ZALDELIA] Đã thay {r.Swapped} block → {s.NewBlock}; chép {r.AttributesCopied} giá trị thuộc tính.");
                // At most ten lost tags are listed.
                if (r.LostTags.Count > 0) ed.WriteMessage(" Tag cũ không có trong block mới (giá trị không chép): " + string.Join(", ", r.LostTags.Take(10)) + ".");
                ed.WriteMessage(" Hoàn tác: U.\n");
                // Regenerates the display after the swap so the replaced blocks are redrawn.
                ed.Regen();
            });
        }

        // ---- Bảng diện tích -----------------------------------------------------

        [CommandMethod("ZALDELIA_CC_DIENTICH", CommandFlags.Modal | CommandFlags.UsePickSet)]
        public void AreaTable()
        {
            CommandGuard.Run("ZALDELIA_CC_DIENTICH", (doc, ed) =>
            {
                Database db = doc.Database;
                // The selection is taken before the dialog opens, because the dialog is given the
                // number of selected objects.
                PromptSelectionResult pre = ed.SelectImplied();
                if (pre.Status != PromptStatus.OK)
                {
                    pre = ed.GetSelection(
                        new PromptSelectionOptions { MessageForAdding = "\nChọn các vùng (polyline kín, hatch, region, tròn): " },
                        Filter("LWPOLYLINE,POLYLINE,CIRCLE,ELLIPSE,SPLINE,HATCH,REGION"));
                    if (pre.Status != PromptStatus.OK) return;
                }
                ObjectId[] ids = pre.Value.GetObjectIds();

                var saved = SettingsStore.Load<AreaTableSettings>(AreaSettingsName);
                AreaTableSettings s = AreaTableDialog.Show(saved, ids.Length);
                if (s == null) return;
                SettingsStore.Save(AreaSettingsName, s);

                (List<AreaItem> items, int open) = RegionToolService.Measure(db, ids, s);
                // Measure returns the measured items and a count of open or unmeasurable curves.
                // An empty item list throws, and the message names the layer filter when one is
                // set.
                if (items.Count == 0) throw new UE("Không có vùng kín nào đo được" + (s.LayerFilter.Length > 0 ? " trên layer " + s.LayerFilter : "") + ".");

                // Only the first factor is used here: raw areas are summed, then scaled. E.g. raw
                // areas 120 and 80 with a factor of 0.5 give a total of 100, printed with
                // s.Decimals places through Num.
                double m2 = AreaMath.Factors(s).Item1;
                double total = items.Sum(i => i.Area) * m2;
                ed.WriteMessage($"\n[ZALDELIA] {items.Count} vùng, tổng diện tích {Num(total, s.Decimals)} {AreaMath.UnitText(s.Unit)}.{(open > 0 ? $" Bỏ {open} đường hở / không đo được." : "")}");

                // Label returns how many labels it wrote, and that number is printed directly.
                if (s.Label) ed.WriteMessage($"\n[ZALDELIA] Đã ghi {RegionToolService.Label(db, items, s)} nhãn diện tích (layer {s.LabelLayer}).");

                if (s.InsertTable)
                {
                    // Escape at the table corner skips the table but still continues to the export
                    // step.
                    PromptPointResult pr = ed.GetPoint(new PromptPointOptions("\nGóc trái trên của bảng: "));
                    if (pr.Status == PromptStatus.OK)
                    {
                        Document d0 = doc;
                        // The corner is converted from UCS to WCS. The table rows and the preset
                        // both come from RegionToolService, and the last argument is passed as
                        // null.
                        TableBuilder.Insert(d0, UtilDraw.ToWcs(ed, pr.Value),
                            RegionToolService.BuildTable(items, s), RegionToolService.Preset(s), null);
                        ed.WriteMessage($"\n[ZALDELIA] Đã chèn bảng diện tích {items.Count} dòng + tổng (layer KC-KHUNG_TEN; dòng tổng có công thức SUM — ZALDELIA_CC_TINHBANG tính lại).");
                    }
                }
                if (s.ExportExcel)
                {
                    // A null path means the save dialog was cancelled, and the export is skipped.
                    string path = UtilitiesCommands.AskSavePath(doc, "",
                        TableText.SuggestFileName(System.IO.Path.GetFileName(doc.Name), "dien tich"), "Xuất bảng diện tích ra Excel");
                    if (path != null)
                    {
                        // The meta line holds the drawing's file name and the current date in
                        // day/month/year form.
                        string meta = "Bản vẽ: " + System.IO.Path.GetFileName(doc.Name) + " · " + DateTime.Now.ToString("dd/MM/yyyy");
                        RegionToolService.WriteExcel(path, items, s, meta);
                        ed.WriteMessage("\n[ZALDELIA] Đã xuất Excel: " + path);
                        // The file is opened only after it has been written, and only if the
                        // settings ask for it.
                        if (s.OpenExcel) TableExcelService.Open(path);
                    }
                }
                ed.WriteMessage("\n");
            });
        }

        /// <summary>
        /// Formats with a fixed number of decimals through TableFormula.Fixed, passing ',' and then
        /// '.' as separators. The one-argument Num in another part of the class is a separate
        /// overload.
        /// </summary>
        private static string Num(double v, int dec)
        {
            return TableFormula.Fixed(v, dec, ',', '.');
        }
    }
}
