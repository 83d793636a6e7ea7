/*
 * Holds the axis-grid, parallel-offset, duplicate-removal and vertex-densify commands, plus
 * helpers shared by every part of the class. Filter turns a comma-separated DXF name list into the
 * selection filter used by all commands, and Num and Tol format numbers with a comma decimal
 * separator for messages. Each command loads its saved settings, gathers input, saves the
 * settings, then hands the work to DraftToolService, CurveToolService, DuplicateService or
 * VertexDensifyService. The densify command estimates the new vertex count before running, asks
 * for confirmation above a fixed limit, and builds its report with DensifyReport.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Text;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;
using DraneVik.Plugin.Core;
using DraneVik.Plugin.Features.Utilities.Logic;
using DraneVik.Plugin.Features.Utilities.UI;

namespace DraneVik.Plugin.Features.Utilities
{
    public partial class ToolCommands
    {
        public const string AxisSettingsName = "cc-truc";
        public const string OffsetSettingsName = "cc-raiduong";
        public const string DuplicateSettingsName = "cc-xoatrung";

        /// <summary>
        /// Matches entity type (DXF code 0) against the list, which AutoCAD reads as any of the
        /// comma-separated names: LINE,ARC accepts both lines and arcs.
        /// </summary>
        private static SelectionFilter Filter(string dxf)
        {
            return new SelectionFilter(new[] { new TypedValue((int)DxfCode.Start, dxf) });
        }

        // ---- Lưới trục ----------------------------------------------------------

        [CommandMethod("ZALDELIA_CC_TRUC", CommandFlags.Modal)]
        public void AxisGridCmd()
        {
            CommandGuard.Run("ZALDELIA_CC_TRUC", (doc, ed) =>
            {
                AxisGridSettings s = AxisGridDialog.Show(SettingsStore.Load<AxisGridSettings>(AxisSettingsName));
                if (s == null) return;
                SettingsStore.Save(AxisSettingsName, s);

                // The clicked origin is converted to WCS for drawing, while the angle prompt uses
                // the raw UCS point as its rubber-band base.
                PromptPointResult pr = ed.GetPoint(new PromptPointOptions("\nĐiểm gốc lưới (giao trục dọc đầu và trục ngang đầu): "));
                if (pr.Status != PromptStatus.OK) return;
                Point3d origin = UtilDraw.ToWcs(ed, pr.Value);

                var pa = new PromptAngleOptions("\nGóc xoay lưới <theo UCS>: ")
                { AllowNone = true, BasePoint = pr.Value, UseBasePoint = true };
                PromptDoubleResult ar = ed.GetAngle(pa);
                // Only Escape aborts. Enter leaves the added angle at zero, so the grid follows
                // the UCS rotation alone. E.g. a UCS angle of 0.5 rad plus an entered 0.25 gives
                // 0.75.
                if (ar.Status == PromptStatus.Cancel) return;
                double angle = UtilDraw.UcsAngle(ed) + (ar.Status == PromptStatus.OK ? ar.Value : 0.0);

                // The result carries the laid-out vertical and horizontal axes with their labels,
                // plus the counts of bubbles and dimensions, all echoed in the message.
                DraftToolService.AxisResult r = DraftToolService.DrawAxes(doc.Database, origin, angle, s);
                ed.WriteMessage($"\n[ZALDELIA] Đã vẽ lưới trục: {r.Layout.Vertical.Count} trục dọc ({string.Join(" ", r.Layout.Vertical.Select(a => a.Label))}), " +
                                $"{r.Layout.Horizontal.Count} trục ngang ({string.Join(" ", r.Layout.Horizontal.Select(a => a.Label))}); {r.Bubbles} bóng trục, {r.Dims} kích thước. Hoàn tác: U.\n");
            });
        }

        // ---- Rải đường song song ------------------------------------------------

        [CommandMethod("ZALDELIA_CC_RAIDUONG", CommandFlags.Modal | CommandFlags.UsePickSet)]
        public void OffsetMany()
        {
            CommandGuard.Run("ZALDELIA_CC_RAIDUONG", (doc, ed) =>
            {
                PromptSelectionResult preselect = ed.SelectImplied();

                // The dialog returns the settings and the chosen preset together, or no value when
                // dismissed; only the settings are saved under the key.
                var asked = OffsetDialog.Show(SettingsStore.Load<OffsetSettings>(OffsetSettingsName));
                if (!asked.HasValue) return;
                (OffsetSettings s, OffsetPreset preset) = asked.Value;
                SettingsStore.Save(OffsetSettingsName, s);

                ObjectId[] ids;
                if (preselect.Status == PromptStatus.OK) ids = preselect.Value.GetObjectIds();
                else
                {
                    var sel = ed.GetSelection(
                        new PromptSelectionOptions { MessageForAdding = "\nChọn đường gốc để rải bộ \"" + preset.Name + "\": " },
                        Filter("LINE,LWPOLYLINE,POLYLINE,ARC,CIRCLE,SPLINE,ELLIPSE"));
                    if (sel.Status != PromptStatus.OK) return;
                    ids = sel.Value.GetObjectIds();
                }

                // DeleteSource comes from the settings and the offsets from the preset. The
                // message lists each expanded preset row through OffsetPlan.Describe, followed by
                // at most eight notes.
                CurveToolService.OffsetResult r = CurveToolService.Offset(doc.Database, ids, preset, s.DeleteSource);
                ed.WriteMessage($"\n[ZALDELIA] Đã rải {r.Created} đường từ {r.Sources} đường gốc theo bộ \"{preset.Name}\" " +
                                $"({string.Join(", ", OffsetPlan.Expand(preset.Rows).Select(x => OffsetPlan.Describe(x.Item1)))}). Hoàn tác: U.");
                foreach (string n in r.Notes.Take(8)) ed.WriteMessage("\n[ZALDELIA]   " + n);
                ed.WriteMessage("\n");
            });
        }

        // ---- Xóa đối tượng trùng ------------------------------------------------

        [CommandMethod("ZALDELIA_XOATRUNG", CommandFlags.Modal | CommandFlags.UsePickSet)]
        public void DeleteDuplicates()
        {
            CommandGuard.Run("ZALDELIA_XOATRUNG", (doc, ed) =>
            {
                var s = SettingsStore.Load<DuplicateSettings>(DuplicateSettingsName);
                // A tolerance that is zero, negative or NaN falls back to 0.001; the negated
                // comparison is what catches NaN.
                if (!(s.Tol > 0)) s.Tol = 0.001;

                ObjectId[] ids;
                PromptSelectionResult preselect = ed.SelectImplied();
                if (preselect.Status == PromptStatus.OK)
                    ids = preselect.Value.GetObjectIds();
                else
                {
                    var opt = new PromptSelectionOptions();
                    // The keyword only steps the tolerance. Each use replaces it with
                    // DuplicateKeys.NextTol of the current value, saves and prints it at once, and
                    // the selection prompt continues.
                    opt.Keywords.Add("Dungsai");
                    opt.MessageForAdding = "\nChọn vùng cần xóa đối tượng trùng (Enter = cả bản vẽ đang mở, dung sai " + Tol(s)
                        + ") " + opt.Keywords.GetDisplayString(true) + ": ";
                    opt.KeywordInput += (sender, e) =>
                    {
                        if (e.Input != "Dungsai") return;
                        s.Tol = DuplicateKeys.NextTol(s.Tol);
                        SettingsStore.Save(DuplicateSettingsName, s);
                        ed.WriteMessage("\n  Dung sai trùng: " + Tol(s) + " (lệch không quá chừng này coi là trùng).");
                    };
                    PromptSelectionResult sel = ed.GetSelection(opt);
                    // An OK selection is used. An Error status falls back to every object in the
                    // current space, as the prompt offers for Enter, and any other status cancels.
                    if (sel.Status == PromptStatus.OK) ids = sel.Value.GetObjectIds();
                    else if (sel.Status == PromptStatus.Error) ids = CurrentSpace(doc.Database);
                    else return;
                }

                // Stops when no ids were gathered, e.g. an empty current space.
                if (ids.Length == 0) { ed.WriteMessage("\n[ZALDELIA] Không có đối tượng nào.\n"); return; }

                // Find sorts the ids into those to erase, those on locked layers and those of
                // types it does not check. The locked and unchecked notes are appended to either
                // outcome.
                DuplicateFind found = DuplicateService.Find(doc.Database, ids, s.Tol);
                string lockedNote = found.Locked > 0 ? " " + found.Locked + " đối tượng trên layer khóa không đụng tới." : "";
                string uncheckedNote = found.Unchecked > 0
                    ? " Không kiểm " + found.Unchecked + " đối tượng loại khác (" + found.UncheckedSummary() + ")." : "";
                if (found.ToDelete.Count == 0)
                {
                    ed.WriteMessage("\n[ZALDELIA] Kiểm " + found.Checked + " đối tượng: không có đối tượng trùng." + lockedNote + uncheckedNote + "\n");
                    return;
                }
                // Only the first item of each ToDelete entry goes to Erase, and the count Erase
                // returns is printed rather than ToDelete.Count.
                int erased = DuplicateService.Erase(doc, found.ToDelete.Select(d => d.Item1));
                ed.WriteMessage("\n[ZALDELIA] Đã xóa " + erased + " đối tượng trùng (" + found.KindSummary() + "), mỗi chỗ giữ lại 1 — kiểm "
                    + found.Checked + " đối tượng, dung sai " + Tol(s) + ". U để hoàn tác." + lockedNote + uncheckedNote + "\n");
            });
        }

        // ---- Thêm đỉnh (densify) theo khoảng cách giữa 2 đỉnh hoặc số đoạn ------

        public const string DensifySettingsName = "cc-themdinh";

        [CommandMethod("ZALDELIA_THEMDINH", CommandFlags.Modal | CommandFlags.UsePickSet)]
        public void AddVertices()
        {
            CommandGuard.Run("ZALDELIA_THEMDINH", (doc, ed) =>
            {
                DensifySettings s = SettingsStore.Load<DensifySettings>(DensifySettingsName);
                // Normalize runs on the loaded settings before they become the prompt defaults.
                s.Normalize();

                ObjectId[] ids;
                PromptSelectionResult pre = ed.SelectImplied();
                if (pre.Status == PromptStatus.OK)
                    ids = pre.Value.GetObjectIds();
                else
                {
                    PromptSelectionResult sel = ed.GetSelection(new PromptSelectionOptions
                    { MessageForAdding = "\nChọn polyline / 3DPOLY / line cần thêm đỉnh: " }, Filter("LWPOLYLINE,POLYLINE,LINE"));
                    if (sel.Status != PromptStatus.OK) return;
                    ids = sel.Value.GetObjectIds();
                }
                // An empty id list ends the command before any prompt is shown.
                if (ids.Length == 0) return;

                // AskDensify changes s in place, and the settings are saved only when it returns
                // true.
                if (!AskDensify(ed, s)) return;
                SettingsStore.Save(DensifySettingsName, s);
                // The per-segment value is the maximum sub-segment length in Distance mode and the
                // division count otherwise. It is passed as one double to both service calls.
                double perSegment = s.Mode == DensifyMode.Distance ? s.Distance : s.Count;
                // Kiểm tổng TRƯỚC khi dựng — vài polyline to cũng tra hàng trăm nghìn đỉnh, tràn bộ nhớ.
                (long total, int affected) est = VertexDensifyService.Estimate(doc.Database, ids, s.Mode, perSegment);
                // Above 200000 estimated new vertices the user must answer exactly Co; Enter,
                // Khong or Escape stops before anything is built.
                if (est.total > 200000)
                {
                    // The count is grouped with invariant commas, then the commas become dots,
                    // e.g. 250000 prints as 250.000.
                    string n = est.total.ToString("#,##0", System.Globalization.CultureInfo.InvariantCulture).Replace(',', '.');
                    var go = new PromptKeywordOptions("\nSẽ thêm khoảng " + n + " đỉnh vào " + est.affected
                        + " đường — rất nhiều, bản vẽ có thể nặng / chậm. Vẫn làm? [Co/Khong] <Khong>: ")
                    { AllowNone = true, AppendKeywordsToMessage = false };
                    go.Keywords.Add("Co"); go.Keywords.Add("Khong");
                    PromptResult kw = ed.GetKeywords(go);
                    if (kw.Status != PromptStatus.OK || kw.StringResult != "Co")
                    { ed.WriteMessage("\n[ZALDELIA] Không thêm đỉnh. Chạy lại ZALDELIA_THEMDINH với khoảng cách lớn hơn / số đoạn nhỏ hơn.\n"); return; }
                }
                // The estimated total is passed into Run as well, and at most ten notes are
                // printed after the report.
                VertexDensifyService.Result r = VertexDensifyService.Run(
                    doc.Database, ids, s.Mode, perSegment, est.total);
                ed.WriteMessage("\n" + DensifyReport(r, s) + "\n");
                foreach (string m in r.Notes.Take(10)) ed.WriteMessage("[ZALDELIA]   " + m + "\n");
            });
        }

        /// <summary>
        /// Uses up to three decimals with invariant formatting, then turns the point into a comma:
        /// 2.5 prints 2,5 and 1.23456 prints 1,235. Trailing zeros are dropped, so 3.0 prints 3.
        /// </summary>
        private static string Num(double v)
        {
            return v.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture).Replace('.', ',');
        }

        // Hỏi khoảng cách hoặc số đoạn (Enter → giữ giá trị hiện tại; Sodoan / Khoangcach → đổi kiểu).
        private static bool AskDensify(Editor ed, DensifySettings s)
        {
            // The loop repeats only when a keyword switches the mode, so the prompt for the other
            // mode follows at once. A typed value is written into s and true is returned, Enter
            // keeps the shown default and returns true, and Escape returns false with any mode
            // switch left in s.
            while (true)
            {
                if (s.Mode == DensifyMode.Distance)
                {
                    var pd = new PromptDoubleOptions("\nKhoảng cách giữa 2 đỉnh (chia đều từng đoạn giữa 2 đỉnh cũ, đoạn con dài không quá giá trị này)")
                    { AllowNegative = false, AllowZero = false, AllowNone = true, DefaultValue = s.Distance, UseDefaultValue = true };
                    pd.Keywords.Add("Sodoan");
                    PromptDoubleResult r = ed.GetDouble(pd);
                    if (r.Status == PromptStatus.Keyword) { s.Mode = DensifyMode.Count; continue; }
                    if (r.Status == PromptStatus.None) return true;          // Enter — giữ khoảng cách hiện tại
                    if (r.Status != PromptStatus.OK) return false;
                    s.Distance = r.Value;
                }
                else
                {
                    var pi = new PromptIntegerOptions("\nSố đoạn chia mỗi đoạn giữa 2 đỉnh cũ")
                    { AllowNegative = false, AllowZero = false, AllowNone = true, DefaultValue = s.Count, UseDefaultValue = true, LowerLimit = 1, UpperLimit = 10000 };
                    pi.Keywords.Add("Khoangcach");
                    PromptIntegerResult r = ed.GetInteger(pi);
                    if (r.Status == PromptStatus.Keyword) { s.Mode = DensifyMode.Distance; continue; }
                    if (r.Status == PromptStatus.None) return true;          // Enter — giữ số đoạn hiện tại
                    if (r.Status != PromptStatus.OK) return false;
                    s.Count = r.Value;
                }
                return true;
            }
        }

        /// <summary>
        /// Builds the one-line summary of a densify run from the result counts. Candidates counts
        /// entities either changed or left alone, and that count decides between a nothing-added
        /// message and a nothing-processable one.
        /// </summary>
        internal static string DensifyReport(VertexDensifyService.Result r, DensifySettings s)
        {
            string desc = s.Mode == DensifyMode.Distance ? ("chia đều từng đoạn giữa 2 đỉnh cũ, đoạn con ≤ " + Num(s.Distance)) : string.Format("chia mỗi đoạn giữa 2 đỉnh cũ thành {0} phần", s.Count);
            var sb = new StringBuilder("[ZALDELIA] ");
            int candidates = r.Changed + r.Unchanged;
            if (r.Changed > 0)
            {
                sb.Append(string.Format("Đã thêm {0} đỉnh vào {1} đường ({2}).", r.Added, r.Changed, desc));
                if (r.Replaced.Count > 0) sb.Append(" " + r.Replaced.Count + " LINE đã đổi thành polyline.");
            }
            else
            {
                sb.Append(candidates > 0
                    ? ("Không thêm đỉnh nào (" + desc + ").")
                    : "Không có polyline / line nào xử lý được."); // chỉ bỏ qua (kiểu lạ/quá dài) — đừng nói "giữ nguyên"
            }
            // In Distance mode unchanged lines are explained by the length limit; in Count mode
            // they are only counted.
            if (r.Unchanged > 0)
                sb.Append(s.Mode == DensifyMode.Distance ? " " + r.Unchanged + " đường có mọi đoạn đã ngắn hơn " + Num(s.Distance) + " — giữ nguyên."
                    : string.Format(" {0} đường giữ nguyên.", r.Unchanged));
            if (r.Locked > 0) sb.Append(string.Format(" Bỏ qua {0} đường trên layer khóa.", r.Locked));
            if (r.Skipped > 0) sb.Append(string.Format(" Bỏ qua {0} đối tượng không phải polyline / line hoặc không chia được.", r.Skipped));
            // Capped means some segment reached the division cap, written here as the literal
            // 10000.
            if (r.Capped) sb.Append(string.Format(" Có đoạn quá dài so với khoảng cách: mỗi đoạn chia tối đa {0} phần.", 10000));
            // The undo hint appears only when something changed.
            if (r.Changed > 0) sb.Append(" U để hoàn tác.");
            return sb.ToString();
        }

        /// <summary>
        /// Formats the duplicate tolerance the same way as Num, so 0.001 prints as 0,001.
        /// </summary>
        private static string Tol(DuplicateSettings s)
        {
            return s.Tol.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture).Replace('.', ',');
        }

        /// <summary>
        /// Returns the ids of every object in the current space's block table record, read in a
        /// regular transaction regardless of type or layer. Sorting out what to check is left to
        /// DuplicateService.Find.
        /// </summary>
        private static ObjectId[] CurrentSpace(Database db)
        {
            using (Transaction tr = db.TransactionManager.StartTransaction())
            {
                var blk = (BlockTableRecord)tr.GetObject(db.CurrentSpaceId, OpenMode.ForRead);
                ObjectId[] ids = blk.Cast<ObjectId>().ToArray();
                tr.Commit();
                return ids;
            }
        }
    }
}
