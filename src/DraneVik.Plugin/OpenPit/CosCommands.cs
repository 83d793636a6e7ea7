/*
 * Commands for the drawing's elevation-mark blocks, references of the block definition named
 * ZALDELIA_DIEMCOS. Each command runs inside CommandGuard.Run, prompts the user, reads the
 * drawing's settings with CosAutoUpdater.SettingsOf, applies any change to the blocks, and writes
 * the settings back with SaveSettings. ApplyHeight and ApplyLabels go through every reference of
 * the shared definition inside a locked document and one transaction, and return counts that the
 * Report helpers print. SelectPoints supplies the recompute command. SourceLayerStats gives the
 * settings dialog a per-layer count of model-space lines that have a non-zero Z.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Runtime;
using DraneVik.Plugin.Core;
using DraneVik.Plugin.Features.OpenPit.Logic;
using DraneVik.Plugin.Features.OpenPit.UI;

namespace DraneVik.Plugin.Features.OpenPit
{
    /// <summary>
    /// Holds no state: every command reads and writes the settings stored with the current drawing.
    /// </summary>
    public class CosCommands
    {
        [CommandMethod("ZALDELIA_LT_CAPNHATCOS", CommandFlags.UsePickSet)]
        public void Update()
        {
            CommandGuard.Run("ZALDELIA_LT_CAPNHATCOS", (doc, ed) =>
            {
                // A null result with cancelled false means Enter with nothing picked, so the whole
                // drawing is recomputed. A cancel leaves the command without doing anything.
                var ids = SelectPoints(ed, "\nChọn điểm cos cần tính lại cao độ (Enter = toàn bộ bản vẽ): ",
                    allowAll: true, out bool cancelled);
                if (cancelled) return;
                var sw = Stopwatch.StartNew();
                // The ids list may be null here, which passes the whole-drawing case straight
                // through to UpdatePoints.
                var r = CosAutoUpdater.UpdatePoints(doc, ids, force: true);
                // No elevation marks checked at all is raised as an error pointing to the import
                // and convert commands, not reported as an empty summary.
                if (r.Checked == 0)
                    throw new UserException("Không có điểm cos ZALDELIA CAD nào. Nhập điểm bằng ZALDELIA_LT_NHAPDIEM hoặc chuyển điểm cũ bằng ZALDELIA_LT_CHUYENCOS.");
                // none : điểm không có nguồn cao độ -> Z cũ, tô ĐỎ · conflict : nằm trên
                // nhiều nguồn khác cao độ -> lấy nguồn vẽ sau, tô CAM.
                string skipped = r.NoSource > 0 ? $", KHÔNG có nguồn {r.NoSource} (giữ cos cũ, tô đỏ)" : "";
                string conflict = r.Conflict > 0 ? $", nằm trên nhiều nguồn khác cao độ {r.Conflict} (lấy nguồn vẽ sau, tô cam)" : "";
                // The elapsed time covers mainly the UpdatePoints call, because the stopwatch
                // starts just before it.
                var msg = $"Đã tính lại {r.Checked} điểm cos ({sw.ElapsedMilliseconds} ms): có nguồn cao độ {r.Updated} (đổi cao độ {r.Changed}){skipped}{conflict}.";
                ed.WriteMessage("\n[ZALDELIA] " + msg + "\n");
                Log.Info("ZALDELIA_LT_CAPNHATCOS: " + msg);
            });
        }

        [CommandMethod("ZALDELIA_LT_TUCOS")]
        public void Toggle()
        {
            CommandGuard.Run("ZALDELIA_LT_TUCOS", (doc, ed) =>
            {
                var s = CosAutoUpdater.SettingsOf(doc);
                // The prompt shows the current state and offers the opposite keyword as default.
                var opt = new PromptKeywordOptions(
                    "\nTự cập nhật cao độ điểm cos đang " + (s.Auto ? "BẬT" : "TẮT") + ". Chọn [Bat/Tat]: ", "Bat Tat") { AllowNone = true };
                // Making the default the opposite state means Enter flips the setting. For
                // example, with Auto on, Enter takes "Tat" and turns it off.
                opt.Keywords.Default = s.Auto ? "Tat" : "Bat";
                var pr = ed.GetKeywords(opt);
                // Only Cancel aborts. Enter (None) and other non-OK statuses fall back to the
                // default keyword.
                if (pr.Status == PromptStatus.Cancel) return;
                // Any result other than "Bat" turns automatic updating off.
                s.Auto = (pr.Status == PromptStatus.OK ? pr.StringResult : opt.Keywords.Default) == "Bat";
                CosAutoUpdater.SaveSettings(doc, s);
                ed.WriteMessage("\n[ZALDELIA] Tự cập nhật cao độ điểm cos: " + (s.Auto ? "BẬT" : "TẮT") + " (lưu theo bản vẽ).\n");
            });
        }

        // ------------------------------------------------------------------
        // ZALDELIA_LT_THIETLAPCOS · hộp thoại thiết lập + nguồn cao độ + tỷ lệ.
        // ------------------------------------------------------------------

        [CommandMethod("ZALDELIA_LT_THIETLAPCOS")]
        public void Settings()
        {
            CommandGuard.Run("ZALDELIA_LT_THIETLAPCOS", (doc, ed) =>
            {
                var cur = CosAutoUpdater.SettingsOf(doc);
                // The dialog gets the current settings plus the per-layer line counts, and returns
                // null when the user dismisses it.
                var applied = CosSettingsDialog.Show(cur, SourceLayerStats(doc.Database));
                if (applied == null) return;
                // Labels are reapplied only when one of the two flags changed, because ApplyLabels
                // redefines the shared block and visits every mark.
                int? labels = (applied.ShowStt != cur.ShowStt || applied.ShowCode != cur.ShowCode)
                    ? ApplyLabels(doc, applied) : (int?)null;
                // Heights are compared with a 1e-9 tolerance so that a value saved unchanged does
                // not rescale every block.
                var resized = Math.Abs(applied.TextHeight - cur.TextHeight) > 1e-9
                    ? ApplyHeight(doc, applied.TextHeight) : (int?)null;
                // The blocks are changed first from the applied object itself, and only then is it
                // saved as the drawing's settings.
                CosAutoUpdater.SaveSettings(doc, applied);
                // LineTolerance is multiplied by 1000 for display in millimetres, so 0.002 prints
                // as 2 mm. An empty source-layer list is reported as every layer that is on.
                ed.WriteMessage($"\n[ZALDELIA] Đã lưu thiết lập điểm cos: tự cập nhật {(applied.Auto ? "BẬT" : "TẮT")}, sai số bám tuyến {applied.LineTolerance * 1000:0.###} mm, " +
                    "nguồn cao độ: " + (applied.SourceLayers.Count == 0 ? "mọi layer đang bật" : string.Join(", ", applied.SourceLayers)) + ".\n");
                if (labels.HasValue) ReportLabels(ed, applied, labels.Value);
                if (resized.HasValue) ReportHeight(ed, applied, resized.Value);
            });
        }

        // ------------------------------------------------------------------
        // ZALDELIA_LT_COCHUCOS · override nhanh: tỷ lệ 1:M (chữ trên giấy = 2 mm) hoặc cỡ tay.
        // ------------------------------------------------------------------

        [CommandMethod("ZALDELIA_LT_COCHUCOS")]
        public void TextSize()
        {
            CommandGuard.Run("ZALDELIA_LT_COCHUCOS", (doc, ed) =>
            {
                var s = CosAutoUpdater.SettingsOf(doc);
                // The default scale is the stored MapScale. When MapScale is 0 (manual size mode)
                // the default is 1000. Input is limited to 50..100000.
                var num = new PromptIntegerOptions($"\nCỡ chữ cos đang {s.TextHeight:0.###}. Tỷ lệ bản đồ 1: hoặc [Cochu]")
                {
                    DefaultValue = s.MapScale > 0 ? s.MapScale : 1000, UseDefaultValue = true,
                    AllowNegative = false, AllowZero = false, LowerLimit = 50, UpperLimit = 100000,
                };
                num.Keywords.Add("Cochu");
                var pr = ed.GetInteger(num);
                // The Cochu keyword switches to entering the drawing-unit height directly instead
                // of a scale.
                if (pr.Status == PromptStatus.Keyword)
                {
                    var dnum = new PromptDoubleOptions($"\nCỡ chữ cos (m bản vẽ)") { DefaultValue = s.TextHeight, UseDefaultValue = true, AllowNegative = false, AllowZero = false };
                    var dpr = ed.GetDouble(dnum);
                    if (dpr.Status != PromptStatus.OK) return;
                    s.MapScale = 0;          // cỡ tay -> thoát chế độ tỷ lệ (1:M)
                    s.TextHeight = dpr.Value;
                }
                else if (pr.Status == PromptStatus.OK)
                {
                    s.MapScale = pr.Value;
                    // Scale mode stores the scale and derives the height from it through
                    // CosSettings.HeightForScale.
                    s.TextHeight = CosSettings.HeightForScale(pr.Value);
                }
                else return;
                // Existing marks are resized before the settings are saved. ReportHeight then
                // prints the number actually changed.
                var count = ApplyHeight(doc, s.TextHeight);
                CosAutoUpdater.SaveSettings(doc, s);
                ReportHeight(ed, s, count);
            });
        }

        /// <summary>
        /// The scale note is added only in scale mode (MapScale &gt; 0).
        /// </summary>
        private static void ReportHeight(Editor ed, CosSettings s, int count) =>
            ed.WriteMessage($"\n[ZALDELIA] Cỡ chữ cos {s.TextHeight:0.###}" +
                $"{(s.MapScale > 0 ? $" (tỷ lệ 1:{s.MapScale}, chữ 2 mm trên giấy)" : "")} — đã đổi {count} điểm trong bản vẽ; điểm nhập / chuyển sau theo cỡ này.\n");

        /// <summary>Đổi cỡ chữ MỌI điểm cos trong bản vẽ (mọi BlockReference của
        /// ZALDELIA_DIEMCOS) về <paramref name="height"/> — chữ, khối, AttributeDefinition
        /// đều scale trong block nên đổi scale block là đủ. Trả số điểm đã đổi.</summary>
        internal static int ApplyHeight(Document doc, double height)
        {
            var db = doc.Database;
            int count = 0;
            using (doc.LockDocument())
            using (var tr = db.TransactionManager.StartTransaction())
            {
                var bt = (BlockTable)tr.GetObject(db.BlockTableId, OpenMode.ForRead);
                // Without the block definition no marks exist, so the method returns 0 and commits
                // an empty transaction.
                if (bt.Has("ZALDELIA_DIEMCOS"))
                    foreach (ObjectId refId in ((BlockTableRecord)tr.GetObject(bt["ZALDELIA_DIEMCOS"], OpenMode.ForRead)).GetBlockReferenceIds(true, false))
                        if (tr.GetObject(refId, OpenMode.ForRead) is BlockReference br &&
                            Math.Abs(br.ScaleFactors.X - height) >= 1e-9 &&
                            CosPointBlock.SetHeight((BlockReference)tr.GetObject(refId, OpenMode.ForWrite, false, true), height)) count++;
                tr.Commit();
            }
            return count;
        }

        [CommandMethod("ZALDELIA_LT_NHANCOS")]
        public void Labels()
        {
            CommandGuard.Run("ZALDELIA_LT_NHANCOS", (doc, ed) =>
            {
                var s = CosAutoUpdater.SettingsOf(doc);
                // The two flags are folded into one of four keywords, which becomes the default so
                // that Enter keeps the current choice.
                var current = s.ShowStt ? (s.ShowCode ? "Cahai" : "Stt") : (s.ShowCode ? "Ma" : "Khong");
                var opt = new PromptKeywordOptions("\nĐang hiện: " + LabelText(s) + ". Hiện trên điểm cos [Stt/Ma/Cahai/Khong]: ", "Stt Ma Cahai Khong") { AllowNone = true };
                opt.Keywords.Default = current;
                var pr = ed.GetKeywords(opt);
                if (pr.Status == PromptStatus.Cancel) return;
                var k = pr.Status == PromptStatus.OK ? pr.StringResult : current;
                // "Cahai" sets both flags, "Khong" clears both, and "Stt" or "Ma" sets only its
                // own flag.
                s.ShowStt = k == "Stt" || k == "Cahai";
                s.ShowCode = k == "Ma" || k == "Cahai";
                CosAutoUpdater.SaveSettings(doc, s);
                // The settings are saved before ApplyLabels, which takes s directly. The count it
                // returns feeds the report.
                ReportLabels(ed, s, ApplyLabels(doc, s));
            });
        }

        /// <summary>
        /// Both flags off means the mark shows only its elevation.
        /// </summary>
        private static string LabelText(CosSettings s) => s.ShowStt && s.ShowCode ? "số thứ tự + mã điểm"
            : s.ShowStt ? "số thứ tự" : s.ShowCode ? "mã điểm" : "chỉ cao độ";

        private static void ReportLabels(Editor ed, CosSettings s, int count) =>
            ed.WriteMessage($"\n[ZALDELIA] Điểm cos hiện {LabelText(s)} — đã đổi {count} điểm trong bản vẽ; điểm nhập / chuyển sau theo thiết lập này.\n");

        /// <summary>Áp nhãn (số thứ tự / mã điểm) lên MỌI điểm cos trong bản vẽ theo
        /// <paramref name="s"/> — redefine khối CHUNG rồi mỗi điểm render lại (biến
        /// SoThuTu / MaDiem). Trả số điểm đã cập nhật.</summary>
        internal static int ApplyLabels(Document doc, CosSettings s)
        {
            var db = doc.Database;
            int count = 0;
            using (doc.LockDocument())
            using (var tr = db.TransactionManager.StartTransaction())
            {
                var bt = (BlockTable)tr.GetObject(db.BlockTableId, OpenMode.ForRead);
                if (bt.Has("ZALDELIA_DIEMCOS"))
                {
                    // Ensure rebuilds the shared definition with the current decimal count, and
                    // references are listed from the id it returns. This happens only when the
                    // definition already existed, so no definition is created in a drawing without
                    // marks.
                    var btrId = CosPointBlock.Ensure(db, tr, s.Decimals); // luôn redefine
                    foreach (ObjectId refId in ((BlockTableRecord)tr.GetObject(btrId, OpenMode.ForRead)).GetBlockReferenceIds(true, false))
                        if (tr.GetObject(refId, OpenMode.ForRead) is BlockReference br)
                        {
                            // Every reference is counted, whether or not its label text changed,
                            // unlike the skip-if-equal rule in ApplyHeight.
                            CosPointBlock.ApplyLabels(br, tr, db, s.ShowStt, s.ShowCode);
                            count++;
                        }
                }
                tr.Commit();
            }
            return count;
        }

        [CommandMethod("ZALDELIA_LT_CHUYENCOS", CommandFlags.UsePickSet)]
        public void Convert()
        {
            CommandGuard.Run("ZALDELIA_LT_CHUYENCOS", (doc, ed) =>
            {
                // POINT (cao độ = Z), AcDbProxyEntity (phần mềm cũ lưu chữ cao độ dưới
                // dạng đối tượng đo proxy nhiều chữ), TEXT/MTEXT cao độ ĐƠN LẺ, CIRCLE.
                var pick = ed.GetSelection(new PromptSelectionOptions { MessageForAdding = "\nChọn vùng có điểm cũ (POINT + chữ cao độ, chữ cao độ rời \"58\" \"72\", điểm đo proxy): " },
                    new SelectionFilter(new[] { new TypedValue(0, "POINT,TEXT,MTEXT,CIRCLE,ACAD_PROXY_ENTITY,*MEASURE*") }));
                if (pick.Status != PromptStatus.OK) return;
                var mopt = new PromptKeywordOptions("\nCao độ lấy theo (Diem = cao độ của POINT, Chu = chữ cao độ gần nhất) [Diem/Chu] <Diem>: ", "Diem Chu") { AllowNone = true };
                mopt.Keywords.Default = "Diem";
                var mode = ed.GetKeywords(mopt);
                // Enter (None) keeps the "Diem" default. Any status other than OK or None aborts.
                if (mode.Status != PromptStatus.None && mode.Status != PromptStatus.OK) return;
                CosTextMode? textMode = null;
                // textMode stays null in point mode. Text mode asks CosTextCommands.AskMode for
                // details, and a null answer there cancels the whole command.
                if (mode.Status == PromptStatus.OK && mode.StringResult == "Chu")
                {
                    var tm = CosTextCommands.AskMode(ed, false);
                    if (tm == null) return;
                    textMode = tm;
                }
                var opt = new PromptKeywordOptions("\nXóa đối tượng cũ sau khi chuyển? [Co/Khong]: ", "Co Khong") { AllowNone = true };
                opt.Keywords.Default = "Co";
                var pr = ed.GetKeywords(opt);
                if (pr.Status == PromptStatus.Cancel) return;
                // Enter means yes, so the old objects are erased by default.
                var erase = (pr.Status == PromptStatus.OK ? pr.StringResult : "Co") == "Co";
                // Besides the counts, Convert returns the text-assignment summary, the issues
                // found and the measured offset. These feed the message and the report below.
                var r = CosConverter.Convert(doc, pick.Value.GetObjectIds(), erase, textMode, out var assign, out var issues, out var offsetMm);
                // The text-assignment part appears only when Convert returned an assignment
                // summary, which it does not in point mode. The mismatch clause appears only when
                // there were mismatches.
                var assignText = assign == null ? "" :
                    $"; cao độ theo chữ: gán {assign.Assign.Count} điểm, " +
                    $"{assign.AlreadyOk} khớp sẵn, " +
                    $"{assign.Count(CosTextIssueKind.NoLabel)} điểm cao độ 0 không có chữ, " +
                    $"{assign.Count(CosTextIssueKind.Ambiguous)} mơ hồ" +
                    (assign.Count(CosTextIssueKind.Mismatch) > 0 ? $", {assign.Count(CosTextIssueKind.Mismatch)} cao độ khác chữ (giữ cao độ POINT)" : "") +
                    $" ({assign.OffsetText})";
                // Each optional clause is appended only when its count is non-zero, and the erase
                // count only when erasing was chosen.
                var msg = $"Đã tạo {r.Created} điểm cos (từ {r.FromPoints} POINT, {r.FromProxy} điểm đo proxy, {r.FromPairs} cặp chữ cao độ rời)" +
                          assignText +
                          (r.Ambiguous > 0 ? $", bỏ {r.Ambiguous} cặp chữ rời mơ hồ (hai chữ phần lẻ gần như nhau — chuyển tay)" : "") +
                          (r.Skipped > 0 ? $", bỏ {r.Skipped} điểm trùng chỗ, cùng layer, cùng cao độ với điểm cos đã có" : "") +
                          (erase ? $"; xóa {r.Erased} đối tượng cũ" : "") +
                          (r.NotErased > 0 ? $"; {r.NotErased} điểm proxy KHÔNG xóa được (phần mềm cũ khóa xóa) — vẫn còn trên bản vẽ, nằm đè dưới điểm mới" : "") + ".";
                ed.WriteMessage("\n[ZALDELIA] " + msg);
                // HiddenNote may return null, and the warning line is printed only when it returns
                // text.
                var hidden = CosTextCommands.HiddenNote(doc.Database);
                if (hidden != null) ed.WriteMessage("\n      ⚠ " + hidden);
                // The detailed issue report comes after the summary line, using the issues and
                // offset returned by Convert.
                CosTextCommands.Report(doc, ed, issues, offsetMm);
                Log.Info("ZALDELIA_LT_CHUYENCOS: " + msg);
            });
        }

        /// <summary>Chọn điểm cos: pick sẵn block ZALDELIA_DIEMCOS nếu có, không thì
        /// GetSelection lọc INSERT tên ZALDELIA_DIEMCOS; Enter (allowAll) = toàn bộ.</summary>
        internal static List<ObjectId>? SelectPoints(Editor ed, string message, bool allowAll, out bool cancelled)
        {
            cancelled = false;
            // The filter keeps only INSERTs of the elevation-mark block, and is used both for the
            // pick-set check and for the prompt.
            var filter = new SelectionFilter(new[] { new TypedValue(0, "INSERT"), new TypedValue(2, "ZALDELIA_DIEMCOS") });
            var implied = ed.SelectImplied();
            // A pre-picked set is intersected with all marks in the drawing, so other entities
            // picked along with them are ignored. If no mark is in the set, the code falls through
            // to the interactive prompt.
            if (implied.Status == PromptStatus.OK && implied.Value.Count > 0)
            {
                var all = ed.SelectAll(filter);
                var pick = all.Status == PromptStatus.OK ? new HashSet<ObjectId>(all.Value.GetObjectIds()) : new HashSet<ObjectId>();
                var sel = implied.Value.GetObjectIds().Where(pick.Contains).ToList();
                if (sel.Count > 0) return sel;
            }
            var res = ed.GetSelection(new PromptSelectionOptions { MessageForAdding = message }, filter);
            if (res.Status == PromptStatus.OK) return res.Value.GetObjectIds().ToList();
            // Enter with an empty selection comes back as Error. When allowAll is set it returns
            // null with cancelled left false, which callers read as the whole drawing.
            if (res.Status == PromptStatus.Error && allowAll) return null; // toàn bộ bản vẽ
            // Every other outcome, including Esc or Error without allowAll, is treated as a
            // cancel.
            cancelled = true;
            return null;
        }

        /// <summary>Thống kê layer nguồn có thể chọn: mọi đường có Z khác 0, đếm theo layer để
        /// hiện số trong hộp thoại — thợ tick đúng layer đo mà không phải nhớ tên.
        /// Chỉ đếm đường: điểm cos/điểm mốc & hình giấy không bám tuyến được.</summary>
        private static List<(string Layer, int Count)> SourceLayerStats(Database db)
        {
            // Layer keys ignore case, so "DO" and "do" are counted together.
            var counts = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            using var tr = db.TransactionManager.StartOpenCloseTransaction();
            foreach (ObjectId id in (BlockTableRecord)tr.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(db), OpenMode.ForRead))
            {
                var cls = id.ObjectClass.DxfName;
                // The DXF class name is checked before opening, so only line-like objects are ever
                // opened.
                if (cls != "POLYLINE" && cls != "LINE" && cls != "3DFACE" && cls != "LWPOLYLINE") continue;
                if (tr.GetObject(id, OpenMode.ForRead) is not Entity e) continue;
                double z;
                switch (e)
                {
                    // For a Line, the larger absolute Z of its two ends counts, so a line rising
                    // from Z 0 to Z 12 still qualifies.
                    case Line l: z = Math.Max(Math.Abs(l.StartPoint.Z), Math.Abs(l.EndPoint.Z)); break;
                    case Polyline p: z = Math.Abs(p.Elevation); break; // địa hình đo = LWPOLYLINE Z 3D
                    case Polyline2d p2: z = Math.Abs(p2.Elevation); break;
                    // The default case covers 3DFACE and 3D polylines, which are always counted
                    // without a Z test.
                    default:
                        z = 1; break; // 3DFACE / đường 3D: luôn tính
                }
                // Objects lying flat at Z 0 cannot give an elevation, so they are left out of the
                // counts.
                if (z <= 1e-9) continue;
                counts[e.Layer] = counts.TryGetValue(e.Layer, out int c) ? c + 1 : 1;
            }
            tr.Commit();
            // The list is sorted by layer name, ignoring case, to give the dialog a stable order.
            return counts.OrderBy(k => k.Key, StringComparer.OrdinalIgnoreCase)
                .Select(k => (k.Key, k.Value)).ToList();
        }
    }
}
