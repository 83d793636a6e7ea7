/*
 * Implements the cleanup commands. Each one runs inside CommandGuard.Run, loads its remembered
 * options from SettingsStore under one of the key constants, shows a dialog or prompts, hands the
 * drawing work to a service class and reports counts on the command line. Numbering branches into
 * click or batch numbering; both append NumberMark entries that OfferCoordinateTable later
 * resolves into coordinate-table rows. Table export and the material schedule share AskSavePath to
 * choose the .xlsx file. Options are saved before the drawing is touched, so choices survive a
 * later cancel, and Numbering saves again after a run to carry the start number forward.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using DraneVik.Plugin.Core;
using DraneVik.Plugin.Features.OpenPit;
using DraneVik.Plugin.Features.Survey;
using DraneVik.Plugin.Features.Survey.Logic;
using DraneVik.Plugin.Features.Utilities.Logic;
using DraneVik.Plugin.Features.Utilities.UI;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;

namespace DraneVik.Plugin.Features.Utilities
{
    /// <summary>
    /// Cleanup tools: auto-numbering of points (TEXT near the picked point, edited
    /// TEXT / MTEXT, or an attribute on a chosen block), the scale bar block, contour
    /// labels, AutoCAD table export to Excel and the block material schedule.
    /// </summary>
    public class UtilitiesCommands
    {
        /// <summary>
        /// Keys under which SettingsStore keeps each command's last options. A command loads and
        /// saves with the same key, so changing one makes Load look under a different key.
        /// </summary>
        public const string NumberingSettingsName = "cc-danhso";
        public const string ScaleBarSettingsName = "cc-thuoctl";
        public const string LineLabelSettingsName = "cc-nhanduong";
        public const string TableExportSettingsName = "cc-bangexcel";
        public const string MaterialSettingsName = "cc-vattu";

        [CommandMethod("ZALDELIA_CC_DANHSO")]
        public void Numbering()
        {
            CommandGuard.Run("ZALDELIA_CC_DANHSO", (doc, ed) =>
            {
                var db = doc.Database;
                // Loading first makes the dialog open with the last choices. The tag list it
                // offers is read from the current database. A null return means the dialog was
                // dismissed, and nothing is saved or numbered.
                var saved = SettingsStore.Load<NumberingSettings>(NumberingSettingsName);
                var s = NumberingDialog.Show(saved, NumberingService.AttributeTags(db));
                if (s == null) return;
                RunNumbering(doc, ed, s);
            });
        }

        /// <summary>
        /// Saves the chosen settings first, so they persist even if the first prompt is cancelled.
        /// It then dispatches on Order to click or batch numbering. Both return how many labels
        /// were placed and fill marks along the way.
        /// </summary>
        internal static void RunNumbering(Document doc, Editor ed, NumberingSettings s)
        {
            SettingsStore.Save(NumberingSettingsName, s);

            // Marks for the optional coordinate table (Survey's point source). Only used
            // when "Xuất bảng toạ độ" is on / after, but collecting is cheap either way.
            var marks = new List<NumberingService.NumberMark>();

            // How many were numbered — so a follow-up question knows whether there is a
            // batch to build a coordinate table from. 0 = cancelled / nothing numbered.
            var made = s.Order == NumberOrder.Click
                ? ClickNumbering(doc, ed, s, marks)
                : BatchNumbering(doc, ed, s, marks);
            if (made <= 0) return;

            // last must be formatted before Start is advanced, because Format works from s. With
            // three numbers made, last is the label at index 2 of this run.
            var last = AutoNumber.Format(s, made - 1);
            // Advance the starting number past this run.
            if (s.Continue)
            {
                // ValueAt(Start, Step, made) becomes the new Start, and the message below shows it
                // through Format(s, 0).
                s.Start = AutoNumber.ValueAt(s.Start, s.Step, made);
                SettingsStore.Save(NumberingSettingsName, s);
            }
            ed.WriteMessage($"\n[ZALDELIA] Đã đánh {made} số, đến {last}." +
                (s.Continue ? " Lần sau bắt đầu từ " + AutoNumber.Format(s, 0) + "." : "") + " Hoàn tác: U.\n");

            // Asked after the summary; OfferCoordinateTable returns at once when no marks were
            // collected.
            OfferCoordinateTable(doc, ed, s, marks);
        }

        /// <summary>
        /// If any number has a point / block behind it, ask whether to build a coordinate
        /// table from these numbers and their points, then hand the rows to
        /// <see cref="SurveyTools.InsertCoordinateTable"/>.
        /// </summary>
        internal static void OfferCoordinateTable(Document doc, Editor ed, NumberingSettings s,
            IReadOnlyList<NumberingService.NumberMark> marks)
        {
            // With no marks there is nothing to tabulate, so the question is not even asked.
            if (marks.Count == 0) return;

            // The default keyword mirrors ExportCoordinates, so pressing Enter repeats the last
            // answer.
            var def = s.ExportCoordinates ? "Co" : "Khong";
            var pko = new PromptKeywordOptions(
                $"\nXuất bảng toạ độ {marks.Count} điểm vừa đánh số? [Co/Khong] <{def}>: ")
            { AllowNone = true };
            // Off because the message text already shows [Co/Khong] and the default.
            pko.AppendKeywordsToMessage = false;
            pko.Keywords.Add("Co");
            pko.Keywords.Add("Khong");
            var kw = ed.GetKeywords(pko);
            if (kw.Status == PromptStatus.Cancel) return;          // Esc = do not make one

            // Enter yields a non-OK status (AllowNone is set) or an empty result, and both fall
            // back to def. For example, with ExportCoordinates true, Enter gives "Co" and want is
            // true, while typing Khong gives false.
            var want = (kw.Status == PromptStatus.OK && kw.StringResult.Length > 0
                ? kw.StringResult
                : def) == "Co";
            // Only a changed answer is saved, and it becomes the default next time.
            if (want != s.ExportCoordinates)
            {
                s.ExportCoordinates = want;
                SettingsStore.Save(NumberingSettingsName, s);
            }
            if (!want) return;

            var survey = SurveySettings.Load();        // POINT-search radius comes from the survey settings
            // Resolve splits marks into spots that carry a position and the labels left without
            // one inside MatchRadius.
            var (spots, missing) = NumberingService.Resolve(doc.Database, marks, survey.MatchRadius);

            // A point with no POINT / block behind it would vanish from the table without
            // a word — say which numbers were missed instead.
            if (missing.Count > 0)
                ed.WriteMessage(
                    $"\n[ZALDELIA] {missing.Count} số không có POINT / block trong bán kính {survey.MatchRadius:0.##} m quanh chữ, không đưa vào bảng: {NumberedCoordinates.Brief(missing, 10)}.");

            // Every mark may end up in missing; an empty table is never inserted.
            if (spots.Count == 0)
            {
                ed.WriteMessage("\n[ZALDELIA] Không có điểm nào để lập bảng toạ độ.\n");
                return;
            }

            // SameSpot with tolerance 0.001 flags labels that share a coordinate. They are only
            // warned about and still go into the table.
            var sameSpot = NumberedCoordinates.SameSpot(spots, 0.001);
            if (sameSpot.Count > 0)
                ed.WriteMessage("\n[ZALDELIA] Lưu ý: các số cùng một toạ độ, kiểm lại: " +
                    NumberedCoordinates.Brief(sameSpot, 10) + ".");

            // Each row is the label, an NE built from Y first and then X, and Z.
            var rows = spots.Select(p => (p.Label, new NE(p.Y, p.X), p.Z)).ToList();
            // The confirmation prints only when InsertTable returns true.
            if (SurveyTools.InsertCoordinateTable(doc, rows, survey))
                ed.WriteMessage($"\n[ZALDELIA] Đã chèn bảng toạ độ {rows.Count} điểm (layer GC-TOA_DO).\n");
        }

        /// <summary>
        /// Numbers one object per prompt until Enter or Esc, and offers the keyword Lui to step
        /// back. done and marks grow together, one entry per placed label, so Back can drop the
        /// last of each. The next label is always formatted from done.Count.
        /// </summary>
        private static int ClickNumbering(Document doc, Editor ed, NumberingSettings s,
            List<NumberingService.NumberMark> marks)
        {
            var db = doc.Database;
            var done = new List<NumberingService.Done>();

            // Reverts the last label in the drawing through NumberingService.Undo and drops its
            // entries. Because the next label comes from done.Count, the same number is offered
            // again: after three labels, a Lui makes the next prompt ask for index 2 again.
            void Back()
            {
                if (done.Count == 0) { ed.WriteMessage("\n[ZALDELIA] Chưa có số nào để lùi."); return; }
                NumberingService.Undo(db, done[done.Count - 1]);
                done.RemoveAt(done.Count - 1);
                marks.RemoveAt(marks.Count - 1);
            }

            // Anchor angle comes from the current UCS so points line up in the drawing.
            var angle = UtilDraw.UcsAngle(ed);

            // Any status other than OK or a keyword, such as Enter (allowed by AllowNone) or Esc,
            // ends the loop. Numbers already placed stay and are counted.
            while (true)
            {
                var next = AutoNumber.Format(s, done.Count);
                if (s.Target == NumberTarget.NewText)
                {
                    var popt = new PromptPointOptions($"\nĐiểm đặt số {next}")
                    { AllowNone = true };
                    popt.Keywords.Add("Lui");
                    var pr = ed.GetPoint(popt);
                    if (pr.Status == PromptStatus.Keyword) { Back(); continue; }
                    if (pr.Status != PromptStatus.OK) break;
                    // The picked point is in UCS and is converted to WCS before placing; the same
                    // WCS point is kept as the mark's position.
                    var pt = UtilDraw.ToWcs(ed, pr.Value);
                    done.Add(NumberingService.PlaceText(db, pt, next, s, angle));
                    marks.Add(new NumberingService.NumberMark(next, pt, done[done.Count - 1].Id));
                }
                else
                {
                    var isAttr = s.Target == NumberTarget.Attribute;
                    var popt = new PromptEntityOptions(isAttr
                        ? $"\nChọn block để ghi {next} vào thuộc tính {s.AttributeTag}"
                        : $"\nChọn chữ để ghi {next}")
                    { AllowNone = true };
                    popt.SetRejectMessage(isAttr ? "\nPhải chọn block." : "\nPhải chọn TEXT / MTEXT.");
                    // BlockReference is allowed with exactMatch false, so derived block types are
                    // accepted too. DBText and MText use exact matches, which keeps types derived
                    // from DBText, such as attribute references, out.
                    if (isAttr)
                        popt.AddAllowedClass(typeof(BlockReference), false);
                    else
                    {
                        popt.AddAllowedClass(typeof(DBText), true);
                        popt.AddAllowedClass(typeof(MText), true);
                    }
                    popt.Keywords.Add("Lui");
                    var er = ed.GetEntity(popt);
                    if (er.Status == PromptStatus.Keyword) { Back(); continue; }
                    if (er.Status != PromptStatus.OK) break;

                    // Starts false because only the EditText call sets it; the attribute branch
                    // never reports a locked layer.
                    var skippedLocked = false;
                    var made = isAttr
                        ? NumberingService.SetAttribute(db, er.ObjectId, s.AttributeTag, next)
                        : NumberingService.EditText(db, er.ObjectId, next, s.ReplaceNumberOnly,
                            out skippedLocked);
                    // A locked or null result adds nothing to done or marks, so the loop asks for
                    // the same label again.
                    if (skippedLocked)
                        ed.WriteMessage("\n[ZALDELIA] Chữ này nằm trên layer khóa — bỏ qua, chọn chữ khác (hoặc mở khóa layer).");
                    else if (made == null)
                        ed.WriteMessage($"\n[ZALDELIA] Block này không có thuộc tính {s.AttributeTag} — chọn block khác.");
                    else
                    {
                        done.Add(made);
                        // Attribute marks take the block's position. Text marks carry a null point
                        // and only the id, which leaves Resolve to look for a POINT or block near
                        // the text.
                        marks.Add(new NumberingService.NumberMark(next,
                            isAttr ? NumberingService.BlockPosition(db, er.ObjectId) : null, er.ObjectId));
                    }
                }
            }
            // The count of labels still in place after any step-backs.
            return done.Count;
        }

        /// <summary>
        /// Numbers a whole selection in one call. The selection filter follows the target, an
        /// optional polyline gives the order, and NumberingService.Batch places the labels and
        /// fills marks. Returns the number placed, or 0 if either prompt is cancelled.
        /// </summary>
        private static int BatchNumbering(Document doc, Editor ed, NumberingSettings s,
            List<NumberingService.NumberMark> marks)
        {
            var db = doc.Database;
            var what = s.Target switch
            {
                NumberTarget.EditText => "chữ TEXT / MTEXT cần đánh số",
                NumberTarget.Attribute => "block (thuộc tính " + s.AttributeTag + ")",
                _ => "đối tượng cần ghi số bên cạnh (điểm, block, vòng tròn...)",
            };
            // NewText gets no filter because the label is written beside any kind of object; the
            // other targets restrict the selection by DXF start name.
            SelectionFilter? filter = s.Target switch
            {
                NumberTarget.EditText => new SelectionFilter(new[] { new TypedValue((int)DxfCode.Start, "TEXT,MTEXT") }),
                NumberTarget.Attribute => new SelectionFilter(new[] { new TypedValue((int)DxfCode.Start, "INSERT") }),
                _ => null,
            };
            var pso = new PromptSelectionOptions { MessageForAdding = $"\nChọn {what}: " };
            var psr = filter == null ? ed.GetSelection(pso) : ed.GetSelection(pso, filter);
            // Cancel or an empty selection returns 0, which RunNumbering treats as nothing
            // numbered.
            if (psr.Status != PromptStatus.OK) return 0;

            // Reading order: along a chosen polyline, from its start.
            List<(double X, double Y)>? path = null;
            // Only AlongPolyline asks for a guide line; for other orders path stays null when
            // passed to Batch.
            if (s.Order == NumberOrder.AlongPolyline)
            {
                var ppo = new PromptEntityOptions("\nChọn polyline chỉ thứ tự (đánh từ đầu polyline): ");
                ppo.SetRejectMessage("\nPhải chọn polyline / line.");
                // exactMatch true on each class, so only these four curve kinds are accepted.
                ppo.AddAllowedClass(typeof(Polyline), true);
                ppo.AddAllowedClass(typeof(Polyline2d), true);
                ppo.AddAllowedClass(typeof(Polyline3d), true);
                ppo.AddAllowedClass(typeof(Line), true);
                var per = ed.GetEntity(ppo);
                if (per.Status != PromptStatus.OK) return 0;
                // The transaction is only read from and ends with this if block; path is a list of
                // XY pairs that is used after it ends.
                using var tr = db.TransactionManager.StartTransaction();
                path = DraneVik.Plugin.Features.OpenPit.DrawHelper.Xy(tr.GetObject(per.ObjectId, OpenMode.ForRead) as Entity, tr);
                tr.Commit();
                // A null path, as when the picked entity gives no vertices, or one with a single
                // vertex gives no direction to follow, so the command stops with a UserException.
                if (path == null || path.Count < 2) throw new UserException("Polyline chỉ thứ tự phải có ít nhất 2 đỉnh.");
            }

            // Batch reports placed, skipped and locked counts separately. Only ok is returned; the
            // other two are only reported.
            var (ok, skipped, locked) = NumberingService.Batch(
                db, psr.Value.GetObjectIds(), s, path, UtilDraw.UcsAngle(ed), marks);

            if (skipped > 0)
                ed.WriteMessage($"\n[ZALDELIA] Bỏ qua {skipped} đối tượng" +
                    (s.Target == NumberTarget.Attribute
                        ? $" không có thuộc tính {s.AttributeTag}"
                        : " không ghi được") + ".");
            // Locked-layer texts are counted apart from other skips, and the message states that
            // they do not shift the numbering.
            if (locked > 0)
                ed.WriteMessage($"\n[ZALDELIA] Bỏ qua {locked} chữ trên layer khóa (không đánh số, không làm lệch số) — mở khóa layer rồi chạy lại nếu cần.");
            return ok;
        }

        // --- Thước tỷ lệ ------------------------------------------------------------

        [CommandMethod("ZALDELIA_CC_THUOCTL")]
        public void ScaleBarCmd()
        {
            CommandGuard.Run("ZALDELIA_CC_THUOCTL", (doc, ed) =>
            {
                // Settings are saved as soon as the dialog closes, before the insertion point is
                // asked, so Esc at the point still keeps the new options. The point is converted
                // from UCS to WCS and the bar is placed at the UCS angle. Insert returns the block
                // name and the layout whose SegmentLength is printed.
                var saved = SettingsStore.Load<ScaleBarSettings>(ScaleBarSettingsName);
                var s = ScaleBarDialog.Show(saved);
                if (s == null) return;
                SettingsStore.Save(ScaleBarSettingsName, s);

                var ppo = new PromptPointOptions("\nĐiểm đặt thước (vạch 0, mép dưới thước): ");
                var ppr = ed.GetPoint(ppo);
                if (ppr.Status != PromptStatus.OK) return;
                var (_, blockName, layout) = ScaleBarService.Insert(doc.Database,
                    UtilDraw.ToWcs(ed, ppr.Value), s, UtilDraw.UcsAngle(ed));
                ed.WriteMessage(
                    $"\n[ZALDELIA] Đã đặt thước tỷ lệ 1:{s.Scale} ({s.Segments} đoạn × {ScaleBar.Num(layout.SegmentLength)} m, block {blockName}, layer KC-CHU_GIAI).\n");
            });
        }

        // --- Cao độ đường (nhãn elevation theo đường đồng mức) --------------------

        [CommandMethod("ZALDELIA_CC_NHANDUONG")]
        public void LineLabels()
        {
            CommandGuard.Run("ZALDELIA_CC_NHANDUONG", (doc, ed) =>
            {
                var db = doc.Database;
                var s = LineLabelDialog.Show(SettingsStore.Load<LineLabelSettings>(LineLabelSettingsName));
                if (s == null) return;
                SettingsStore.Save(LineLabelSettingsName, s);

                // ---- Sweep mode: label every bội-số contour in a selection ----------
                if (s.Spacing > 0)
                {
                    // Spacing above zero selects the sweep mode. The filter admits only these
                    // curve types, and each of the result's counters (Removed, NotMajor, NoValue,
                    // Sloped) is printed only when it is non-zero.
                    var filter = new SelectionFilter(new[] { new TypedValue(
                        (int)DxfCode.Start, "LWPOLYLINE,POLYLINE,SPLINE,LINE,ARC") });
                    var pso = new PromptSelectionOptions
                    {
                        MessageForAdding = "\nChọn các đường đồng mức / đồng đẳng (polyline, 3DPOLY, spline, line): "
                    };
                    var psr = ed.GetSelection(pso, filter);
                    if (psr.Status != PromptStatus.OK) return;

                    var res = LineLabelService.LabelAlong(db, psr.Value.GetObjectIds(), s);
                    ed.WriteMessage($"\n[ZALDELIA] Đã ghi {res.Labels} nhãn trên {res.Lines} đường (layer {s.Layer}).");
                    if (res.Removed > 0) ed.WriteMessage($" Xóa {res.Removed} nhãn cũ.");
                    if (res.NotMajor > 0) ed.WriteMessage($" Bỏ {res.NotMajor} đường không phải bội số {ScaleBar.Num(s.MajorInterval)}.");
                    if (res.NoValue > 0) ed.WriteMessage($" {res.NoValue} đường không có giá trị (thử nguồn khác).");
                    if (res.Sloped > 0) ed.WriteMessage($" Lưu ý: {res.Sloped} đường 3D không cùng cao độ — nhãn ghi trung vị Z.");
                    ed.WriteMessage("\n");
                    return;
                }

                // ---- Click mode: ghi từng đường, bấm từng đường một -----------------
                int made = 0;
                // Enter (AllowNone) or Esc ends the loop; made counts only picks that produced a
                // label.
                while (true)
                {
                    var peo = new PromptEntityOptions("\nBấm lên đường tại chỗ đặt nhãn (Enter để dừng): ")
                    { AllowNone = true };
                    peo.SetRejectMessage("\nPhải chọn polyline / 3DPOLY / spline / line.");
                    // Curve with exactMatch false admits every curve subclass, a wider set than
                    // the sweep filter.
                    peo.AddAllowedClass(typeof(Curve), false);
                    var per = ed.GetEntity(peo);
                    if (per.Status != PromptStatus.OK) break;

                    // LabelAt reads Elevation, then the "number in the attribute" fallback.
                    // A line carrying no value at all is reported now, not silently skipped.
                    var txt = LineLabelService.LabelAt(db, per.ObjectId,
                        UtilDraw.ToWcs(ed, per.PickedPoint), s);
                    if (txt == null) ed.WriteMessage(
                        "\n[ZALDELIA] Đường này không có giá trị (Elevation / Z = 0 và không có thuộc tính số).");
                    else made++;
                }
                if (made > 0) ed.WriteMessage($"\n[ZALDELIA] Đã ghi {made} nhãn (layer {s.Layer}).\n");
            });
        }

        // --- Bảng AutoCAD ↔ Excel --------------------------------------------------

        [CommandMethod("ZALDELIA_CC_BANGEXCEL")]
        public void TableToExcel()
        {
            CommandGuard.Run("ZALDELIA_CC_BANGEXCEL", (doc, ed) =>
            {
                var s = SettingsStore.Load<TableExportSettings>(TableExportSettingsName);

                // Keyword toggles flip the export options; they are remembered on the next run.
                var pso = new PromptSelectionOptions();
                // The two keywords toggle OpenAfter and ConvertNumbers while the selection prompt
                // is open; the handler only flips fields on s and echoes them. The prompt text is
                // built once, so it shows the values from the start of the run, while the echo
                // shows the current ones.
                pso.Keywords.Add("MoExcel");
                pso.Keywords.Add("DoiSo");
                pso.MessageForAdding = "\nChọn bảng AutoCAD (mở Excel sau khi xuất: " + (s.OpenAfter ? "Có" : "Không") +
                    ", đổi chữ số thành số: " + (s.ConvertNumbers ? "Có" : "Không") + ") " +
                    pso.Keywords.GetDisplayString(true) + ": ";
                pso.KeywordInput += (_, e) =>
                {
                    if (e.Input == "MoExcel") s.OpenAfter = !s.OpenAfter;
                    else if (e.Input == "DoiSo") s.ConvertNumbers = !s.ConvertNumbers;
                    ed.WriteMessage("\n  Mở Excel sau khi xuất: " + (s.OpenAfter ? "Có" : "Không") +
                        " · đổi chữ số thành số: " + (s.ConvertNumbers ? "Có" : "Không"));
                };
                var filter = new SelectionFilter(new[] { new TypedValue((int)DxfCode.Start, "ACAD_TABLE") });
                var psr = ed.GetSelection(pso, filter);
                // Saving before the status check keeps any toggles made even when the selection is
                // then cancelled.
                SettingsStore.Save(TableExportSettingsName, s);
                if (psr.Status != PromptStatus.OK) return;

                var tables = TableExcelService.Read(doc.Database, psr.Value.GetObjectIds());
                // Read may return fewer tables than ids; when none are found the command ends.
                if (tables.Count == 0) throw new UserException("Không có bảng AutoCAD (ACAD_TABLE) nào trong vùng chọn.");

                var path = AskSavePath(doc, s.LastFolder,
                    TableText.SuggestFileName(Path.GetFileName(doc.Name), "bang"), "Xuất bảng AutoCAD ra Excel");
                if (path == null) return;

                TableExcelService.Write(path, tables, s.ConvertNumbers);
                // LastFolder is updated only after Write returns, so a failed write leaves the
                // previous folder remembered.
                s.LastFolder = Path.GetDirectoryName(path) ?? "";
                SettingsStore.Save(TableExportSettingsName, s);
                ed.WriteMessage($"\n[ZALDELIA] Đã xuất {tables.Count} bảng ({tables.Sum(t => t.Rows)} dòng) ra {path}\n");
                if (s.OpenAfter) TableExcelService.Open(path);
            });
        }

        /// <summary>
        /// Save dialog defaulting to the drawing's own folder (table export and material
        /// schedule both write a file next to the drawing far more often than anywhere else).
        /// </summary>
        internal static string? AskSavePath(Document doc, string lastFolder, string fileName, string title)
        {
            // Folder choice falls back in order: the drawing's folder when the drawing is named
            // and that folder exists, then lastFolder if it exists, then the user's Personal
            // folder. An empty lastFolder fails Directory.Exists and skips straight to the last
            // choice.
            var folder = "";
            // Any exception while reading Filename just means there is no drawing folder.
            try
            {
                var fn = doc.Database.Filename;
                if (doc.IsNamedDrawing && !string.IsNullOrEmpty(fn))
                    folder = Path.GetDirectoryName(fn) ?? "";
            }
            catch (System.Exception) { folder = ""; }
            if (folder.Length == 0 || !Directory.Exists(folder))
                folder = Directory.Exists(lastFolder) ? lastFolder
                    : Environment.GetFolderPath(Environment.SpecialFolder.Personal);

            var dlg = new Microsoft.Win32.SaveFileDialog
            {
                Title = title,
                Filter = "Excel (*.xlsx)|*.xlsx",
                FileName = fileName,
                InitialDirectory = folder,
                AddExtension = true,
                DefaultExt = ".xlsx",
            };
            // ShowDialog returns bool?, so comparing with true treats both false and null as a
            // cancel, which returns null.
            return dlg.ShowDialog() == true ? dlg.FileName : null;
        }

        // --- Thống kê vật tư -------------------------------------------------------

        [CommandMethod("ZALDELIA_CC_VATTU")]
        public void Materials()
        {
            CommandGuard.Run("ZALDELIA_CC_VATTU", (doc, ed) =>
            {
                var db = doc.Database;
                var pso = new PromptSelectionOptions
                {
                    MessageForAdding = "\nChọn vùng có block cần thống kê (Enter = cả bản vẽ / không gian đang mở): "
                };
                var psr = ed.GetSelection(pso, new SelectionFilter(new[]
                {
                    new TypedValue((int)DxfCode.Start, "INSERT"),
                }));
                // Esc ends the command. Any other non-OK status, such as Enter on an empty
                // selection, means counting every block in the current space.
                if (psr.Status == PromptStatus.Cancel) return;

                var wholeDrawing = psr.Status != PromptStatus.OK;
                var ids = wholeDrawing
                    ? MaterialService.AllInCurrentSpace(db)
                    : psr.Value.GetObjectIds().ToList();

                var found = MaterialService.Collect(db, ids);
                if (found.Count == 0)
                    throw new UserException(wholeDrawing
                        ? "Bản vẽ không có block nào để thống kê."
                        : "Vùng chọn không có block nào để thống kê.");

                // Types are counted case-insensitively by upper-casing names, so "Pump" and "PUMP"
                // count as one type.
                ed.WriteMessage($"\n[ZALDELIA] {found.Count} block" +
                    (wholeDrawing ? " (cả không gian đang mở)" : "") +
                    $", {found.Select(i => i.Name.ToUpperInvariant()).Distinct().Count()} loại.");

                // The dialog gets the collected blocks and returns the settings together with the
                // rows to schedule, or null when it is closed.
                var result = MaterialDialog.Show(found, SettingsStore.Load<MaterialSettings>(MaterialSettingsName));
                if (result == null) return;
                var (s, rows) = result.Value;
                SettingsStore.Save(MaterialSettingsName, s);

                // table is built once and feeds both the drawing table and the Excel file, so both
                // show the same rows.
                var table = BlockCount.TableRows(rows);

                if (s.InsertTable)
                {
                    var ptr = ed.GetPoint("\nGóc trái trên của bảng: ");
                    // A non-OK point skips only the drawing table; the Excel export still follows.
                    if (ptr.Status == PromptStatus.OK)
                    {
                        MaterialService.InsertTable(db, UtilDraw.ToWcs(ed, ptr.Value),
                            s.Title, table, s.TextHeight);
                        ed.WriteMessage($"\n[ZALDELIA] Đã chèn bảng vật tư {table.Count} dòng (layer KC-KHUNG_TEN).");
                    }
                }

                if (s.ExportExcel)
                {
                    // An empty lastFolder is passed, so the dialog opens in the drawing's folder
                    // or in the Personal folder.
                    var path = AskSavePath(doc, "", TableText.SuggestFileName(Path.GetFileName(doc.Name), "vat tu"), "Xuất bảng vật tư ra Excel");
                    if (path != null)
                    {
                        MaterialService.WriteExcel(path, s.Title,
                            $"Bản vẽ: {Path.GetFileName(doc.Name)} · {DateTime.Now:dd/MM/yyyy}", table);
                        ed.WriteMessage($"\n[ZALDELIA] Đã xuất Excel: {path}");
                        if (s.OpenExcel) TableExcelService.Open(path);
                    }
                }
                ed.WriteMessage("\n");
            });
        }

    }
}
