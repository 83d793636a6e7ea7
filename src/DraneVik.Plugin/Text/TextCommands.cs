/*
 * Holds two text commands and the find-and-replace service behind one of them. Find walks the
 * drawing's text, computes each replacement in memory and keeps only texts with matches, as
 * FindHit rows with plain previews plus the raw new string and source item. The command loops a
 * modal dialog, leaving it to pick a region or zoom to a row and rebuilding it with the same
 * options and hits. Apply then writes every ticked hit in one locked transaction, which a single
 * undo reverts. The Unicode command uses the same dialog loop, then applies its plan and reports
 * counts.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.ApplicationServices;
using Acad = Autodesk.AutoCAD.ApplicationServices.Application;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;
using DraneVik.Plugin.Core;
using DraneVik.Plugin.Features.Text.Logic;
using DraneVik.Plugin.Features.Text.UI;

namespace DraneVik.Plugin.Features.Text
{
    // ================================================================== lệnh
    // Một hit: một dòng hiện trong hộp thoại và (nếu Apply) sẽ bị ghi lại lúc Thay.
    public sealed class FindHit
    {
        public ObjectId Id { get; init; }
        public string Kind { get; init; } = "";
        public string Layer { get; init; } = "";
        /// <summary>
        /// Number of matches changed in this text; Apply adds it to the reported total.
        /// </summary>
        public int Count { get; init; }
        public string Before { get; init; } = "";
        public string After { get; init; } = "";
        /// <summary>
        /// The only settable member: the dialog's tick toggles it, and Apply skips rows left false.
        /// </summary>
        public bool Apply { get; set; } = true;

        /// <summary>
        /// Item supplies the Write delegate that stores NewRaw back into the source object. NewRaw
        /// is the full raw string with MText formatting codes, while After holds only its plain
        /// text.
        /// </summary>
        internal TextItem Item { get; init; }     // giữ để Apply ghi đúng nguồn
        internal string NewRaw { get; init; } = "";
    }

    public static class ReplaceService
    {
        // Quét và thay trong bộ nhớ (Before/After dùng để kiểm tra trong bảng);
        // Apply mới thực sự ghi vào bản vẽ.
        public static List<FindHit> Find(Database db, IReadOnlyCollection<ObjectId> selection,
                                         FindOptions o, out int scanned)
        {
            var hits = new List<FindHit>();
            using (var tr = db.TransactionManager.StartTransaction())
            {
                // The selection limits the walk, and IncludeBlocks decides whether block content
                // is scanned. Scanned counts every text visited, matched or not.
                var (items, walker) = TextWalker.Walk(db, tr, selection, o.IncludeBlocks, false);
                scanned = walker.Scanned;

                foreach (var it in items)
                {
                    // MText raw strings carry formatting codes, so they go through a separate
                    // replacer; both replacers return how many matches they changed.
                    string nw = it.IsMText
                        ? TextFind.ReplaceMText(it.Raw, o, out int cnt)
                        : TextFind.ReplaceAll(it.Raw, o, out cnt);
                    // Texts with no match produce no row.
                    if (cnt == 0) continue;
                    hits.Add(new FindHit
                    {
                        Id = it.Id, Kind = it.Kind, Layer = it.Layer, Count = cnt, Item = it, NewRaw = nw,
                        Before = it.IsMText ? MTextCodec.PlainText(it.Raw) : it.Raw,
                        After = it.IsMText ? MTextCodec.PlainText(nw) : nw,
                    });
                }
                tr.Commit();
                return hits;
            }
        }

        // Ghi về CÙNG document tìm kiếm. Trả (số chữ đã thay, số chỗ, số lỗi).
        public static (int texts, int matches, int failed) Apply(Document doc, IEnumerable<FindHit> hits)
        {
            int texts = 0, matches = 0, failed = 0;
            using (doc.LockDocument())
            using (var tr = doc.Database.TransactionManager.StartTransaction())
            {
                foreach (var h in hits)
                {
                    if (!h.Apply) continue;
                    try
                    {
                        // The last argument forces objects on locked layers open, so text on those
                        // layers is replaced too.
                        var obj = tr.GetObject(h.Id, OpenMode.ForWrite, false, true);
                        h.Item.Write(obj, h.NewRaw, ObjectId.Null);
                        texts++;
                        matches += h.Count;
                    }
                    catch (System.Exception ex)
                    {
                        failed++;
                        Log.Error($"Không thay được chữ {h.Id.Handle} ({h.Kind})", ex);
                    }
                }
                tr.Commit();
                return (texts, matches, failed);
            }
        }

        // Phóng tới đúng chữ vừa bấm trong bảng kết quả (hộp thoại rời rồi tự bật lại).
        public static void ZoomTo(Document doc, ObjectId id)
        {
            var ed = doc.Editor;
            Extents3d ext;
            using (var tr = doc.Database.TransactionManager.StartTransaction())
            {
                var ent = (Entity)tr.GetObject(id, OpenMode.ForRead);
                ext = ent.GeometricExtents;
                // Chữ nằm trong định nghĩa block hoặc Layout thì không phóng tới được —
                // báo rõ thay vì im lặng.
                if (ent.OwnerId != SymbolUtilityServices.GetBlockModelSpaceId(doc.Database) && ent is not AttributeReference)
                {
                    tr.Commit();
                    throw new UserException(
                        "Chữ này không nằm trong Model (nằm trong định nghĩa block hoặc Layout) — không phóng tới được.");
                }
                tr.Commit();
            }

            // Chừa lề 3 lần quanh chữ, giữ tỉ lệ khung nhìn hiện tại.
            double w = Math.Max(ext.MaxPoint.X - ext.MinPoint.X, 1.0) * 3.0;
            double h2 = Math.Max(ext.MaxPoint.Y - ext.MinPoint.Y, 1.0) * 3.0;
            var center = ext.MinPoint + (ext.MaxPoint - ext.MinPoint) / 2.0;
            using (var vt = ed.GetCurrentView())
            {
                // Guards the ratio against a zero view height.
                double aspect = vt.Width / Math.Max(vt.Height, 1e-9);
                if (w / h2 < aspect) w = h2 * aspect; else h2 = w / aspect;
                vt.CenterPoint = new Point2d(center.X, center.Y);
                vt.Width = w; vt.Height = h2;
                ed.SetCurrentView(vt);
            }
            // Leaves the zoomed text selected so it stands out.
            ed.SetImpliedSelection(new[] { id });
            ed.UpdateScreen();
        }
    }

    public class TextCommands
    {
        /// <summary>
        /// Keys under which SettingsStore keeps each dialog's last options between runs.
        /// </summary>
        public const string SettingsName = "chu-unicode";
        public const string FindSettingsName = "chu-thay";

        // -------------------------------------------------- ZALDELIA_CHU_UNICODE
        [CommandMethod("ZALDELIA_CHU_UNICODE", CommandFlags.UsePickSet)]
        public void ToUnicode()
        {
            CommandGuard.Run("ZALDELIA_CHU_UNICODE", (doc, ed) =>
            {
                var settings = SettingsStore.Load<UnicodeSettings>(SettingsName);

                List<ObjectId> sel = null;
                // Objects picked before the command set the first scope; with none, sel stays null
                // and the dialog opens with useSel false.
                var pre = ed.SelectImplied();
                if (pre.Status == PromptStatus.OK) sel = pre.Value.GetObjectIds().ToList();
                bool useSel = sel != null;
                TextDirection dir = TextDirection.ToUnicode;

                UnicodeDialog dlg;
                while (true)
                {
                    // The dialog is recreated on each pass from the latest settings, selection and
                    // direction, so choices survive a trip to the command line to pick objects.
                    dlg = new UnicodeDialog(doc.Database, sel, settings, useSel, dir);
                    Acad.ShowModalWindow(dlg);
                    settings = dlg.CurrentSettings();
                    dir = dlg.Direction;

                    if (dlg.Action != UnicodeDialogAction.Select) break;

                    var res = ed.GetSelection(new PromptSelectionOptions
                    {
                        MessageForAdding = "\nChọn chữ / block cần đổi: "
                    });
                    if (res.Status == PromptStatus.OK)
                        sel = res.Value.GetObjectIds().ToList();   // Enter trống = giữ phạm vi cũ
                    useSel = sel != null;
                }

                // Cancel, or a dialog without a plan, ends here before settings are saved;
                // settings persist only when a conversion runs.
                if (dlg.Action != UnicodeDialogAction.Apply || dlg.Plan == null) return;

                SettingsStore.Save(SettingsName, settings);

                var r = UnicodeService.Apply(doc, dlg.Plan);
                Report(ed, dlg.Plan, r);
            });
        }

        // -------------------------------------------------------- ZALDELIA_CHU_THAY
        [CommandMethod("ZALDELIA_CHU_THAY", CommandFlags.UsePickSet)]
        public void FindReplace()
        {
            CommandGuard.Run("ZALDELIA_CHU_THAY", (doc, ed) =>
            {
                var opts = SettingsStore.Load<FindOptions>(FindSettingsName);

                List<ObjectId> sel = null;
                var pre = ed.SelectImplied();
                if (pre.Status == PromptStatus.OK) sel = pre.Value.GetObjectIds().ToList();
                bool useSel = sel != null;
                List<FindHit> hits = null;

                while (true)
                {
                    var dlg = new ReplaceDialog(doc.Database, sel, opts, useSel, hits);
                    Acad.ShowModalWindow(dlg);
                    opts = dlg.Options();
                    // The selection scope holds only while the dialog keeps it ticked and a
                    // selection exists.
                    useSel = dlg.UseSelection && sel != null;
                    // Options are saved on every pass, cancel included.
                    SettingsStore.Save(FindSettingsName, opts);

                    switch (dlg.Action)
                    {
                        case ReplaceDialogAction.Apply:
                            // dlg.Hits are the rows as the dialog left them, so Apply skips the
                            // unticked ones.
                            var (texts, matches, failed) = ReplaceService.Apply(doc, dlg.Hits);
                            string msg = $"Đã thay {matches:N0} chỗ trong {texts:N0} chữ " +
                                $"(\"{opts.Find}\" → \"{opts.Replace}\")" +
                                (failed > 0 ? $"; {failed} chữ không thay được (xem {Log.FilePath})" : "") + ".";
                            ed.WriteMessage("\n[ZALDELIA] " + msg +
                                "\n      Hoàn tác: gõ U (hoặc Ctrl+Z) một lần.\n");
                            Log.Info("ZALDELIA_CHU_THAY: " + msg);
                            ed.Regen();
                            return;

                        case ReplaceDialogAction.Select:
                            var res = ed.GetSelection(new PromptSelectionOptions
                            {
                                MessageForAdding = "\nChọn vùng tìm chữ: "
                            });
                            if (res.Status == PromptStatus.OK) sel = res.Value.GetObjectIds().ToList();
                            useSel = sel != null;
                            hits = null;                       // vùng mới thì tìm lại
                            break;

                        case ReplaceDialogAction.Zoom:
                            hits = dlg.Hits;                   // kéo kết quả (kể cả vừa đổi chọn) theo
                            // A zoom that cannot be done is shown as a message, and the loop goes
                            // on.
                            try { ReplaceService.ZoomTo(doc, dlg.ZoomId); }
                            catch (UserException ex) { ed.WriteMessage("\n[ZALDELIA] " + ex.Message); }
                            // Dừng ở dòng lệnh cho người dùng xem chữ; Enter = quay lại hộp thoại.
                            ed.GetString(new PromptStringOptions("\nEnter để quay lại hộp thoại Tìm & thay: ") { AllowSpaces = true });
                            break;

                        // Any other action ends the command without writing.
                        default:
                            return;
                    }
                }
            });
        }

        // Báo cả kiểu chữ đổi font + kiểu chữ mới tạo (đối tượng chọn: giữ font cũ
        // cho chữ còn lại để không đổi manh mún cả bản vẽ).
        internal static string Report(Editor ed, UnicodePlan plan, ApplyResult r)
        {
            // Each clause appears only when its count is non-zero. Example: 1200 texts and 2
            // restyled styles give "Đã đổi 1,200 chữ sang Unicode, đổi font 2 kiểu chữ.", with the
            // group separator taken from the current culture.
            string dirText = plan.Direction == TextDirection.ToTcvn3 ? "sang TCVN3" : "sang Unicode";
            string msg = $"Đã đổi {r.Texts:N0} chữ {dirText}" +
                (r.Styles > 0 ? $", đổi font {r.Styles} kiểu chữ" : "") +
                (r.NewStyles > 0 ? $", tạo {r.NewStyles} kiểu chữ mới cho {(plan.SelectionOnly ? "đối tượng chọn" : "chữ đã đổi")}" : "") +
                (plan.KeptStyles > 0 ? $"; giữ font cũ {plan.KeptStyles} kiểu chữ vì còn {plan.KeptTexts:N0} chữ chưa đổi (trong block / có trường)" : "") +
                (r.Failed > 0 ? $"; {r.Failed} chữ không đổi được (xem {Log.FilePath})" : "") + ".";
            ed.WriteMessage("\n[ZALDELIA] " + msg +
                "\n      Hoàn tác: gõ U (hoặc Ctrl+Z) một lần.\n");
            Log.Info("ZALDELIA_CHU_UNICODE: " + msg);
            ed.Regen();
            return msg;
        }
    }
}
