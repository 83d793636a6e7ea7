/*
 * Defines AutoCAD commands for quick layer work. Each command body runs inside CommandGuard.Run,
 * which hands the lambda the active document and its editor. The selection-driven commands share
 * one path: PickLayers turns a pick into a case-insensitive set of layer names, OnLayers walks one
 * space for entities on those layers, and Names shortens the layer list for messages. Only the
 * erase command scans Model and every layout; select and draw order touch only the current space.
 * OnLayers is lazy, so its results must be read before the caller's transaction ends.
 */
using System;
using System.Linq;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Runtime;
using DraneVik.Plugin.Core;
using DraneVik.Plugin.UI.FloatBar;

namespace DraneVik.Plugin.Features.Layers
{
    /// <summary>Lệnh nhanh layer. CommandGuard bắt buộc — lỗi không được crash AutoCAD.</summary>
    public class LayerQuickCommands
    {
        [CommandMethod("ZALDELIA_THANHNOI")]
        public void ToggleBar()
        {
            CommandGuard.Run("ZALDELIA_THANHNOI", (doc, ed) =>
            {
                // Toggle returns the new state: true means the bar is now open, and that picks
                // which message is shown.
                bool open = FloatBarWindow.Toggle();
                ed.WriteMessage(open
                    ? "\n[ZALDELIA] Đã mở thanh nổi ZALDELIA (kéo ở chỗ ⋮ để dời; ⚙ thêm / bớt nút). Đóng: nút ✕ hoặc gõ lại ZALDELIA_THANHNOI.\n"
                    : "\n[ZALDELIA] Đã đóng thanh nổi ZALDELIA (mở AutoCAD lần sau sẽ hiện lại). Mở lại ngay: tab ZALDELIA Tiện ích → Công cụ → panel Layer → Thanh nổi, hoặc gõ ZALDELIA_THANHNOI.\n");
            });
        }

        [CommandMethod("ZALDELIA_LAYER_TATHET")]
        public void AllOff()
        {
            CommandGuard.Run("ZALDELIA_LAYER_TATHET", (doc, ed) =>
            {
                // The returned count is only reported here; the layer-by-layer work happens in the
                // service.
                int n = LayerQuickService.TurnOffAllExceptCurrent(doc.Database);
                ed.WriteMessage($"\n[ZALDELIA] Đã tắt {n} layer (giữ layer hiện hành). Bật lại: LAYON (Bật hết) hoặc U.\n");
            });
        }

        [CommandMethod("ZALDELIA_LAYER_MOKHOAHET")]
        public void UnlockAll()
        {
            CommandGuard.Run("ZALDELIA_LAYER_MOKHOAHET", (doc, ed) =>
            {
                int n = LayerQuickService.UnlockAll(doc.Database);
                // A zero count gets its own message instead of reporting "0 layer".
                ed.WriteMessage(n == 0 ? "\n[ZALDELIA] Không có layer nào đang khóa.\n" : $"\n[ZALDELIA] Đã mở khóa {n} layer.\n");
            });
        }

        [CommandMethod("ZALDELIA_LAYER_CHONCUNG", CommandFlags.UsePickSet | CommandFlags.Redraw)]
        public void SelectSame()
        {
            CommandGuard.Run("ZALDELIA_LAYER_CHONCUNG", (doc, ed) =>
            {
                var layers = PickLayers(doc, ed, "\nChọn đối tượng mẫu (lấy layer của chúng): ");
                // Null means the pick was cancelled or held no entities, so the command stops
                // silently.
                if (layers == null) return;
                var db = doc.Database;
                System.Collections.Generic.List<ObjectId> ids;
                // The read-only transaction only gathers ids; ToList forces the lazy OnLayers
                // enumeration while the transaction is still open.
                using (var tr = db.TransactionManager.StartTransaction())
                {
                    // CHỈ không gian đang vẽ (Model hoặc Layout) — không kéo layout khác.
                    ids = OnLayers(tr, db.CurrentSpaceId, layers).Select(x => x.id).ToList();
                    tr.Commit();
                }
                // This replaces the empty pickfirst set left by PickLayers, so the next command
                // picks up these objects.
                ed.SetImpliedSelection(ids.ToArray());
                ed.WriteMessage($"\n[ZALDELIA] Đã chọn {ids.Count:N0} đối tượng trên layer {Names(layers)} (không gian đang vẽ). " +
                                "Gõ lệnh tiếp theo (ERASE, MOVE, CHPROP…) để dùng tập chọn này.\n");
            });
        }

        [CommandMethod("ZALDELIA_LAYER_XOATHEO", CommandFlags.UsePickSet)]
        public void EraseByLayer()
        {
            CommandGuard.Run("ZALDELIA_LAYER_XOATHEO", (doc, ed) =>
            {
                var layers = PickLayers(doc, ed, "\nChọn đối tượng thuộc layer cần xóa hết đối tượng: ");
                if (layers == null) return;
                var db = doc.Database;
                using (var tr = db.TransactionManager.StartTransaction())
                {
                    // Names not present in the layer table are dropped by the Has check; the set
                    // ignores case to match the names from PickLayers.
                    var lt = (LayerTable)tr.GetObject(db.LayerTableId, OpenMode.ForRead);
                    // Xóa trên mọi không gian (Model + tất cả Layout) — đây là điểm khác lệnh chọn.
                    var locked = new System.Collections.Generic.HashSet<string>(
                        layers.Where(n => lt.Has(n) &&
                            ((LayerTableRecord)tr.GetObject(lt[n], OpenMode.ForRead)).IsLocked),
                        StringComparer.OrdinalIgnoreCase);
                    var bt = (BlockTable)tr.GetObject(db.BlockTableId, OpenMode.ForRead);
                    var found = new System.Collections.Generic.List<(ObjectId id, string layer)>();
                    // The block table also holds block definitions; only records flagged IsLayout
                    // (Model and each paper layout) are scanned.
                    foreach (ObjectId layoutId in bt)
                    {
                        if (((BlockTableRecord)tr.GetObject(layoutId, OpenMode.ForRead)).IsLayout)
                            found.AddRange(OnLayers(tr, layoutId, layers));
                    }
                    // Objects on locked layers are left out, not failed on; e.g. 10 found with 3
                    // on a locked layer gives 7 to erase and skipped = 3.
                    var todo = found.Where(x => !locked.Contains(x.layer)).Select(x => x.id).ToList();
                    int skipped = found.Count - todo.Count;

                    // If everything found sits on locked layers, the user is told to unlock; if
                    // nothing was found at all, a plain message is shown. Returning without Commit
                    // writes nothing.
                    if (todo.Count == 0)
                    {
                        ed.WriteMessage(skipped > 0
                            ? $"\n[ZALDELIA] Layer {Names(locked)} đang khóa — mở khóa rồi chạy lại.\n"
                            : "\n[ZALDELIA] Không có đối tượng nào để xóa.\n");
                        return;
                    }
                    // The default is Khong: with AllowNone, pressing Enter returns a non-OK
                    // status, which the check below treats as no, as does Escape.
                    var go = new PromptKeywordOptions(
                        $"\nSẽ xóa {todo.Count:N0} đối tượng trên layer {Names(layers.Except(locked, StringComparer.OrdinalIgnoreCase))} " +
                        "(Model và mọi Layout). Xóa? [Co/Khong] <Khong>: ")
                    { AllowNone = true };
                    go.Keywords.Add("Co"); go.Keywords.Add("Khong");
                    var r = ed.GetKeywords(go);
                    if (r.Status != PromptStatus.OK || r.StringResult != "Co")
                    {
                        ed.WriteMessage("\n[ZALDELIA] Không xóa gì.\n");
                        return;
                    }
                    // All erasures happen in this single transaction, so one U undoes the whole
                    // batch.
                    foreach (var id in todo)
                        tr.GetObject(id, OpenMode.ForWrite).Erase();
                    tr.Commit();
                    ed.WriteMessage($"\n[ZALDELIA] Đã xóa {todo.Count:N0} đối tượng." +
                        (skipped > 0 ? $" Bỏ qua {skipped:N0} đối tượng trên layer đang khóa ({Names(locked)})." : "") +
                        " Hoàn tác: U (một lần).\n");
                }
            });
        }

        [CommandMethod("ZALDELIA_LAYER_THUTU", CommandFlags.UsePickSet)]
        public void DrawOrderByLayer()
        {
            CommandGuard.Run("ZALDELIA_LAYER_THUTU", (doc, ed) =>
            {
                var layers = PickLayers(doc, ed, "\nChọn đối tượng thuộc layer cần đổi thứ tự vẽ: ");
                if (layers == null) return;
                var go = new PromptKeywordOptions("\nĐưa cả layer [Tren/Duoi] <Tren>: ") { AllowNone = true };
                go.Keywords.Add("Tren"); go.Keywords.Add("Duoi");
                var kw = ed.GetKeywords(go);
                // Only Escape aborts; Enter falls through to the default.
                if (kw.Status == PromptStatus.Cancel) return;
                // Only an explicit Duoi sends objects to the bottom; Enter (status None) or Tren
                // moves them to the top.
                bool toTop = kw.Status != PromptStatus.OK || kw.StringResult != "Duoi";
                var db = doc.Database;
                using (var tr = db.TransactionManager.StartTransaction())
                {
                    var col = new ObjectIdCollection();
                    foreach (var t in OnLayers(tr, db.CurrentSpaceId, layers)) col.Add(t.id);
                    // With no ids, the command returns before the draw order table is opened for
                    // write.
                    if (col.Count == 0)
                    {
                        ed.WriteMessage("\n[ZALDELIA] Không có đối tượng nào trên layer đó trong không gian đang vẽ.\n");
                        return;
                    }
                    var space = (BlockTableRecord)tr.GetObject(db.CurrentSpaceId, OpenMode.ForRead);
                    // Each space owns its own draw order table, so it is taken from the current
                    // space the ids came from; the whole collection is moved in one call.
                    var dot = (DrawOrderTable)tr.GetObject(space.DrawOrderTableId, OpenMode.ForWrite);
                    if (toTop) dot.MoveToTop(col); else dot.MoveToBottom(col);
                    tr.Commit();
                    // Regen after Commit so the screen redraws in the new order.
                    ed.Regen();
                    ed.WriteMessage($"\n[ZALDELIA] Đã đưa {col.Count:N0} đối tượng layer {Names(layers)} {(toTop ? "lên trên cùng" : "xuống dưới cùng")}. Hoàn tác: U.\n");
                }
            });
        }

        /// <summary>
        /// Prefers the pickfirst set; when it is missing or empty, the user is prompted with the
        /// given message. Returns null on a cancelled prompt or when no picked object is an entity.
        /// </summary>
        private static System.Collections.Generic.HashSet<string> PickLayers(Document doc, Editor ed, string message)
        {
            var r = ed.SelectImplied();
            if (r.Status != PromptStatus.OK || r.Value.Count == 0)
            {
                r = ed.GetSelection(new PromptSelectionOptions { MessageForAdding = message });
            }
            if (r.Status != PromptStatus.OK) return null;
            // Tiêu thụ tập chọn vừa dùng — không để đọng gây hành vi lạ ở lệnh sau.
            ed.SetImpliedSelection(Array.Empty<ObjectId>());
            var set = new System.Collections.Generic.HashSet<string>(StringComparer.OrdinalIgnoreCase);
            using (var tr = doc.Database.TransactionManager.StartTransaction())
            {
                foreach (ObjectId id in r.Value.GetObjectIds())
                    if (tr.GetObject(id, OpenMode.ForRead) is Entity e) set.Add(e.Layer);
                tr.Commit();
            }
            return set.Count == 0 ? null : set;
        }

        /// <summary>
        /// Yields id and layer name for each entity in the given space whose layer is in the set.
        /// It is an iterator, so the caller's transaction must stay open until enumeration
        /// finishes.
        /// </summary>
        private static System.Collections.Generic.IEnumerable<(ObjectId id, string layer)> OnLayers(
            Transaction tr, ObjectId spaceId, System.Collections.Generic.HashSet<string> layers)
        {
            var space = (BlockTableRecord)tr.GetObject(spaceId, OpenMode.ForRead);
            // The flag is local to each call, so when the erase command scans several layouts,
            // each one skips its own first viewport.
            bool overallSeen = false;
            foreach (ObjectId id in space)
            {
                if (!(tr.GetObject(id, OpenMode.ForRead) is Entity e)) continue;
                // Paperspace đầu mỗi layout là viewport "tổng" (xem cả tờ) — bỏ
                // qua chính nó, KHÔNG khóa/tắt/đổi nó (làm hỏng cả layout). Các
                // viewport nhỏ trong tờ (ngắt, cắt hình) thì xử lý bình thường.
                if (e is Viewport && !overallSeen) { overallSeen = true; continue; }
                // The match ignores case because the set was built with an OrdinalIgnoreCase
                // comparer.
                if (layers.Contains(e.Layer))
                    yield return (id, e.Layer);
            }
        }

        /// <summary>
        /// Sorts the names ignoring case and shows at most four; e.g. six layers A to F give "A, B,
        /// C, D và 2 layer khác". An empty input gives an empty string.
        /// </summary>
        private static string Names(System.Collections.Generic.IEnumerable<string> layers)
        {
            var list = layers.OrderBy(n => n, StringComparer.OrdinalIgnoreCase).ToList();
            return list.Count <= 4
                ? string.Join(", ", list)
                : string.Join(", ", list.Take(4)) + $" và {list.Count - 4} layer khác";
        }
    }
}
