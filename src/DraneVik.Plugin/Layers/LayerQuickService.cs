/*
 * Reads and changes layer state in the active drawing for a quick layer panel, and signals the
 * panel to refresh when layers or the selection change. Each LayerQuickService method opens its
 * own transaction, locks the document when called from a panel button, and returns a one-line
 * result message. OnActive runs a button action, prints that message through Say, and then calls
 * LayerWatch.MarkDirty. LayerWatch subscribes to the active document's database and selection
 * events, only sets dirty flags there, and on the next Idle raises either Changed or
 * SelectionChanged once. LayerInfo is a plain record of one layer's name, content kind, color
 * index and flags.
 */
using System;
using DraneVik.Plugin.Core;
using System.Collections.Generic;
using System.Drawing;
using System.Windows;
using System.Windows.Media;
using DraneVik.Plugin.Features.Layers.Logic;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Application = Autodesk.AutoCAD.ApplicationServices.Application;
using Color = System.Windows.Media.Color;

namespace DraneVik.Plugin.Features.Layers;

/// <summary>
/// Service truy cập cơ sở dữ liệu bản vẽ (Database) để trả về danh sách Layer nhanh chóng.
/// </summary>
internal static class LayerQuickService
{
    /// <summary>
    /// Đọc toàn bộ layer và dựng trạng thái: bật/khóa/đóng băng + hiện hành + màu.
    /// Màu lấy bằng Color.ColorValue (cả truecolor & color book); lỗi thì dùng màu trắng.
    /// </summary>
    public static List<QuickLayer> Read(Database db)
    {
        var layers = new List<QuickLayer>();
        using var tr = db.TransactionManager.StartTransaction();
        var layerTable = (LayerTable)tr.GetObject(db.LayerTableId, OpenMode.ForRead);

        foreach (ObjectId id in layerTable)
        {
            var layer = (LayerTableRecord)tr.GetObject(id, OpenMode.ForRead);
            // Erased records can still come out of the layer table enumeration, so they are
            // skipped to keep deleted layers out of the list.
            if (layer.IsErased) continue;

            System.Drawing.Color color;
            // If ColorValue throws, that row gets white (255, 255, 255) and the rest of the read
            // goes on.
            try { color = layer.Color.ColorValue; }
            catch (Exception)
            {
                color = System.Drawing.Color.White;
            }

            // Current comes from comparing this record's id with db.Clayer; only the R, G and B
            // bytes of the color are kept.
            layers.Add(new QuickLayer(layer.Name, layer.IsOff, layer.IsFrozen, layer.IsLocked,
                id == db.Clayer, color.R, color.G, color.B, layer.IsDependent));
        }
        tr.Commit();
        // The list is returned in LayerQuick.Sort's order, not layer table order.
        return LayerQuick.Sort(layers);
    }

    /// <summary>Đặt layer hiện hành. Nếu layer bị tắt/đóng băng thì bật + tan băng; đã đóng băng thì REGEN.</summary>
    public static string SetCurrent(Document doc, string name)
    {
        Database db = doc.Database;
        using (doc.LockDocument())
        {
            using var tr = db.TransactionManager.StartTransaction();
            var layerTable = (LayerTable)tr.GetObject(db.LayerTableId, OpenMode.ForRead);
            // Checking Has before the indexer turns a name that no longer exists into a message
            // instead of an exception.
            if (!layerTable.Has(name)) return $"Không còn layer \"{name}\".";

            ObjectId id = layerTable[name];
            var layer = (LayerTableRecord)tr.GetObject(id, OpenMode.ForRead);
            // The old frozen state is captured before thawing because the regen at the end depends
            // on it; a layer that was only off gets no regen.
            bool wasFrozen = layer.IsFrozen;
            if (layer.IsFrozen || layer.IsOff)
            {
                // The record is write-opened only when it must change, so making an already
                // visible layer current needs no upgrade.
                layer.UpgradeOpen();
                layer.IsFrozen = false;   // đóng băng KHÔNG vẽ được dù đang là hiện hành
                layer.IsOff = false;
            }

            db.Clayer = id;
            tr.Commit();

            // Regen runs after Commit but still inside the document lock.
            if (wasFrozen) Regen(doc);
            return $"Layer hiện hành: {name}";
        }
    }

    /// <summary>Bật/tắt (OFF) một layer thường.</summary>
    public static string ToggleVisible(Document doc, string name)
    {
        Database db = doc.Database;
        bool wasFrozen;
        string msg;
        using (doc.LockDocument())
        {
            using var tr = db.TransactionManager.StartTransaction();
            var layerTable = (LayerTable)tr.GetObject(db.LayerTableId, OpenMode.ForRead);
            if (!layerTable.Has(name)) return $"Không còn layer \"{name}\".";

            ObjectId id = layerTable[name];
            // Opened ForWrite directly because IsOff is always assigned below.
            var layer = (LayerTableRecord)tr.GetObject(id, OpenMode.ForWrite);
            // LayerQuick.ToggleVisible decides the wanted off and frozen states from this row's
            // flags.
            var row = new QuickLayer(layer.Name, layer.IsOff, layer.IsFrozen, layer.IsLocked, id == db.Clayer,
                255, 255, 255, false);
            (bool wantOff, bool wantFrozen) = LayerQuick.ToggleVisible(row);
            // Example: a frozen layer for which wantFrozen comes back false gives wasFrozen true,
            // so it is thawed, reported as thawed, and regenerated.
            wasFrozen = layer.IsFrozen && !wantFrozen; // đang đóng băng mà bật lại = tan băng

            layer.IsOff = wantOff;
            // IsFrozen is only ever cleared here, never set, so this toggle can thaw but not
            // freeze.
            if (wasFrozen) layer.IsFrozen = false;
            tr.Commit();

            // Turning off the current layer adds a warning that new drawing will not be visible.
            msg = wantOff
                ? $"Đã tắt layer {name}" + (row.Current ? " (đang là layer hiện hành — vẽ thêm sẽ không thấy)." : ".")
                : $"Đã bật layer {name}" + (wasFrozen ? " (tan băng)." : ".");
        }
        // Unlike SetCurrent, the regen runs after the document lock is released; msg was built
        // inside it.
        if (wasFrozen) Regen(doc);
        return msg;
    }

    /// <summary>Khóa/mở khóa — bản vẽ vẫn thấy & chọn được, chỉ không sửa được.</summary>
    public static string ToggleLock(Document doc, string name)
    {
        Database db = doc.Database;
        using (doc.LockDocument())
        {
            using var tr = db.TransactionManager.StartTransaction();
            var layerTable = (LayerTable)tr.GetObject(db.LayerTableId, OpenMode.ForRead);
            if (!layerTable.Has(name)) return $"Không còn layer \"{name}\".";

            var layer = (LayerTableRecord)tr.GetObject(layerTable[name], OpenMode.ForWrite);
            // A plain flip with no regen; the message reads IsLocked after Commit, so it reports
            // the new state.
            layer.IsLocked = !layer.IsLocked;
            tr.Commit();
            return $"{(layer.IsLocked ? "Đã khóa" : "Đã mở khóa")} layer {name}.";
        }
    }

    /// <summary>Đóng băng/tan băng. Layer hiện hành thì KHÔNG đóng băng được.</summary>
    public static string ToggleFreeze(Document doc, string name)
    {
        Database db = doc.Database;
        string msg;
        using (doc.LockDocument())
        {
            using var tr = db.TransactionManager.StartTransaction();
            var layerTable = (LayerTable)tr.GetObject(db.LayerTableId, OpenMode.ForRead);
            if (!layerTable.Has(name)) return $"Không còn layer \"{name}\".";

            ObjectId id = layerTable[name];
            var layer = (LayerTableRecord)tr.GetObject(id, OpenMode.ForRead);
            // The check applies only while the layer is not frozen, so thawing is allowed even for
            // the current layer.
            if (!layer.IsFrozen && id == db.Clayer)
                return $"Layer {name} đang là hiện hành — không đóng băng được (đổi layer hiện hành trước).";

            layer.UpgradeOpen();
            layer.IsFrozen = !layer.IsFrozen;
            tr.Commit();
            msg = $"{(layer.IsFrozen ? "Đã đóng băng" : "Đã tan băng")} layer {name}.";
        }
        // Regen follows both freeze and thaw, outside the lock; the early returns above skip it.
        Regen(doc); // REGEN để thấy ngay
        return msg;
    }

    /// <summary>Tắt mọi layer trừ layer hiện hành.</summary>
    public static int TurnOffAllExceptCurrent(Database db)
    {
        // Counts only layers actually switched off; already-off layers and erased records are
        // skipped, so a second call returns 0.
        int count = 0;
        using var tr = db.TransactionManager.StartTransaction();
        LayerTable layerTable = (LayerTable)tr.GetObject(db.LayerTableId, OpenMode.ForRead);
        foreach (ObjectId id in layerTable)
        {
            // The current layer is skipped by id before it is opened.
            if (id == db.Clayer) continue;
            var layer = (LayerTableRecord)tr.GetObject(id, OpenMode.ForRead);
            if (layer.IsOff || layer.IsErased) continue;
            layer.UpgradeOpen();
            layer.IsOff = true;
            count++;
        }
        tr.Commit();
        return count;
    }

    /// <summary>Mở khóa mọi layer.</summary>
    public static int UnlockAll(Database db)
    {
        // Counts only layers that were locked; returns 0 when none were.
        int count = 0;
        using var tr = db.TransactionManager.StartTransaction();
        LayerTable layerTable = (LayerTable)tr.GetObject(db.LayerTableId, OpenMode.ForRead);
        foreach (ObjectId id in layerTable)
        {
            var layer = (LayerTableRecord)tr.GetObject(id, OpenMode.ForRead);
            if (!layer.IsLocked || layer.IsErased) continue;
            layer.UpgradeOpen();
            layer.IsLocked = false;
            count++;
        }
        tr.Commit();
        return count;
    }

    /// <summary>
    /// Layer của các đối tượng đang được CHỌN ("" nếu trộn nhiều layer, null nếu không chọn gì).
    /// Đọc lần chọn sẵn có, không hỏi người dùng chọn.
    /// </summary>
    public static string? SelectionLayer(Document doc)
    {
        // Null means no usable selection, including when PickedIds caught an error and returned an
        // empty array.
        ObjectId[] ids = PickedIds(doc);
        if (ids.Length == 0) return null;

        string? single = null;
        using var tr = new OpenCloseTransaction();
        foreach (ObjectId id in ids)
        {
            // Erased ids and non-entity objects are skipped; if every id is skipped, single stays
            // null and the result matches an empty selection.
            if (id.IsErased) continue;
            if (tr.GetObject(id, OpenMode.ForRead) is not Entity ent) continue;
            // Example: entities on "Walls" and "walls" compare equal ignoring case and return
            // "Walls"; "Walls" then "Doors" returns "" at the first mismatch.
            if (single == null) single = ent.Layer;
            else if (!string.Equals(single, ent.Layer, StringComparison.OrdinalIgnoreCase)) return "";
        }
        return single;
    }

    /// <summary>
    /// Các đối tượng đang chọn trong bản vẽ (Document.Editor.SelectImplied).
    /// </summary>
    public static ObjectId[] PickedIds(Document doc)
    {
        try
        {
            // SelectImplied reads the existing pickfirst set without prompting; any status other
            // than OK, or a null value, gives an empty array.
            PromptSelectionResult r = doc.Editor.SelectImplied();
            return r.Status == PromptStatus.OK && r.Value != null ? r.Value.GetObjectIds() : Array.Empty<ObjectId>();
        }
        catch (Exception ex)
        {
            // Any exception is logged at info level and treated as no selection.
            Log.Info($"Không đọc được đối tượng đang chọn: {ex.Message}");
            return Array.Empty<ObjectId>();
        }
    }

    /// <summary>Chuyển các đối tượng sang layer đích. Bỏ qua đối tượng nằm trên layer đang khóa (báo số bỏ qua).</summary>
    public static string MoveToLayer(Document doc, ObjectId[] ids, string name)
    {
        Database db = doc.Database;
        int moved = 0, locked = 0;
        using (doc.LockDocument())
        {
            using var tr = db.TransactionManager.StartTransaction();
            var layerTable = (LayerTable)tr.GetObject(db.LayerTableId, OpenMode.ForRead);
            // The target is checked once up front; if it is missing, nothing is moved.
            if (!layerTable.Has(name)) return $"Không còn layer \"{name}\".";

            foreach (ObjectId id in ids)
            {
                // Ids belonging to another database are skipped, so a selection taken in one
                // drawing never writes into another.
                if (id.IsErased || id.Database != db) continue;
                if (tr.GetObject(id, OpenMode.ForRead) is not Entity ent) continue;
                // Entities already on the target, compared ignoring case, count as neither moved
                // nor locked.
                if (string.Equals(ent.Layer, name, StringComparison.OrdinalIgnoreCase)) continue;
                // The lock is checked on the entity's own layer, not on the target layer.
                if (((LayerTableRecord)tr.GetObject(ent.LayerId, OpenMode.ForRead)).IsLocked) { locked++; continue; }

                // Only entities that will change are write-opened.
                ent.UpgradeOpen();
                ent.Layer = name;
                moved++;
            }
            tr.Commit();
        }
        // Example: five ids, one already on the target and one on a locked layer, report three
        // moved and one kept.
        return $"Đã chuyển {moved} đối tượng sang layer {name}" + (locked > 0 ? $"; {locked} đối tượng trên layer đang khóa giữ nguyên." : ".");
    }

    /// <summary>Một dòng phản hồi ra thanh lệnh — để biết bấm có ăn không, kể cả khi trạng thái không đổi.</summary>
    public static void Say(Document doc, string msg)
    {
        // The leading and trailing newlines keep the message on its own command-line line; a
        // failed write is only logged.
        try { doc.Editor.WriteMessage($"\n[ZALDELIA] {msg}\n"); }
        catch (Exception ex) { Log.Info($"Không ghi được ra dòng lệnh: {ex.Message}"); }
    }

    /// <summary>
    /// Bọc mọi nút của bảng layer: lấy bản vẽ đang hoạt động, thực thi, BÁO THÀNH CÔNG/THẤT BẠI
    /// ra thanh lệnh, và đánh dấu làm tươi danh sách.
    /// </summary>
    public static void OnActive(Func<Document, string> action, string what)
    {
        // Works on whichever document is active at click time; with none, nothing runs and
        // MarkDirty is not called.
        Document doc = Application.DocumentManager.MdiActiveDocument;
        if (doc == null) return;
        try
        {
            Say(doc, action(doc));
        }
        catch (Autodesk.AutoCAD.Runtime.Exception ex) when ((int)ex.ErrorStatus == 320)
        {
            // Only error status 320 gets this busy message; other AutoCAD runtime exceptions fall
            // to the general catch, which logs with what and shows ex.Message.
            Say(doc, "Bản vẽ đang bận (đang chạy lệnh) — nhấn Esc rồi bấm lại.");
        }
        catch (Exception ex)
        {
            Log.Error($"Layer nhanh: {what}", ex);
            Say(doc, $"Không {what} được: {ex.Message}");
        }
        // Runs after success and failure alike, so the list refreshes on the next Idle either way.
        LayerWatch.MarkDirty();
    }

    /// <summary>Vẽ lại màn hình sau khi đổi layer.</summary>
    private static void Regen(Document doc)
    {
        // A failed regen is only logged; the caller still returns its message.
        try { doc.Editor.Regen(); }
        catch (Exception ex) { Log.Info($"Không REGEN được sau khi đổi layer: {ex.Message}"); }
    }
}

/// <summary>
/// Theo dõi thay đổi LAYER — kể cả đổi TỪ NGOÀI bảng (gõ -LAYER, bật/tắt trong bảng layer gốc,
/// đổi layer hiện hành bằng CLAYER, xóa/đổi tên layer).
/// <para>
/// ObjectModified gọi hàng loạt khi sửa đồ vẽ — nên chỉ ĐÁNH DẤU DIRTY, làm tươi 1 LẦN khi Idle.
/// </para>
/// </summary>
internal static class LayerWatch
{
    /// <summary>
    /// Makes Start run once; the event handlers it adds are never removed.
    /// </summary>
    private static bool _started;
    /// <summary>
    /// Pending refresh flags, set by MarkDirty and MarkSelection and cleared in OnIdle.
    /// </summary>
    private static bool _dirty;
    private static bool _selDirty;
    /// <summary>
    /// Keeps OnIdle from being added to Application.Idle more than once before it runs.
    /// </summary>
    private static bool _idleHooked;
    /// <summary>
    /// The database and document whose events are currently subscribed; both null when nothing is
    /// hooked.
    /// </summary>
    private static Database? _hooked;
    private static Document? _hookedDoc;

    /// <summary>Có gì đổi về layer.</summary>
    public static event Action? Changed;

    /// <summary>Chỉ có lần chọn đổi — chọn/bỏ chọn đối tượng.</summary>
    public static event Action? SelectionChanged;

    public static void Start()
    {
        if (_started) return;
        _started = true;

        // Activating a document moves the subscriptions to its database and forces a full layer
        // refresh.
        Application.DocumentManager.DocumentActivated += (_, _) =>
            UiGuard.Run("theo dõi layer bản vẽ", () =>
            {
                Hook(); // mỗi bản vẽ một Database
                MarkDirty();
            });
        Application.DocumentManager.DocumentToBeDestroyed += (_, e) =>
        {
            // Unsubscribes only when the closing document owns the watched database.
            if (e.Document?.Database == _hooked) Unhook(); // giải phóng TRƯỚC khi database bị hủy
        };
        // No Hook here; subscribing to the next drawing relies on DocumentActivated.
        Application.DocumentManager.DocumentDestroyed += (_, _) => MarkDirty(); // đổi bản vẽ ⇒ dựng lại layer

        Application.SystemVariableChanged += (_, e) =>
        {
            // A CLAYER change, matched ignoring case, marks the list dirty so the current marker
            // follows it.
            if (string.Equals(e.Name, "CLAYER", StringComparison.OrdinalIgnoreCase)) MarkDirty();
        };

        // Hooks the document already active when Start runs.
        Hook();
        MarkDirty();
    }

    /// <summary>Đánh dấu có gì đó vừa đổi — sẽ làm tươi 1 lần khi rảnh.</summary>
    public static void MarkDirty()
    {
        // Repeated calls before the next Idle fold into a single refresh.
        _dirty = true;
        HookIdle();
    }

    private static void MarkSelection()
    {
        _selDirty = true;
        HookIdle();
    }

    private static void HookIdle()
    {
        if (_idleHooked) return;
        _idleHooked = true;
        Application.Idle += OnIdle;
    }

    private static void OnIdle(object? sender, EventArgs e)
    {
        // Unsubscribes first, so each scheduling runs once; a MarkDirty raised from a Changed
        // handler schedules a fresh Idle.
        Application.Idle -= OnIdle;
        _idleHooked = false;
        // Flags are copied and cleared before the events fire, so changes during the handlers are
        // kept for the next Idle.
        bool layers = _dirty, selection = _selDirty;
        _dirty = _selDirty = false;
        try
        {
            // Changed wins: when both flags are set only Changed fires, so its handlers must also
            // cover the selection.
            if (layers) Changed?.Invoke();
            else if (selection) SelectionChanged?.Invoke();
        }
        catch (Exception ex) { Log.Error("Làm tươi danh sách layer nhanh", ex); }
    }

    private static void Hook()
    {
        Document? doc = Application.DocumentManager.MdiActiveDocument;
        Database? db = doc?.Database;
        // Returning on the same database keeps repeated activations from adding handlers twice.
        if (db == _hooked) return;

        Unhook();
        _hooked = db;
        _hookedDoc = doc;
        // With no active document nothing is subscribed and _hooked stays null.
        if (db == null) return;
        db.ObjectModified += OnObject;
        db.ObjectAppended += OnObject;
        db.ObjectErased += OnErased;
        // doc is non-null here because db was taken from it.
        doc!.ImpliedSelectionChanged += OnSelection;
    }

    private static void Unhook()
    {
        if (_hooked == null) return;
        // Removal can throw once the drawing has closed; the error is logged and the fields are
        // cleared anyway.
        try
        {
            _hooked.ObjectModified -= OnObject;
            _hooked.ObjectAppended -= OnObject;
            _hooked.ObjectErased -= OnErased;
            if (_hookedDoc != null) _hookedDoc.ImpliedSelectionChanged -= OnSelection;
        }
        catch (Exception ex) { Log.Info($"Gỡ theo dõi layer (bản vẽ đã đóng): {ex.Message}"); }
        _hooked = null;
        _hookedDoc = null;
    }

    private static void OnSelection(object? sender, EventArgs e) => MarkSelection();

    private static void OnObject(object? sender, ObjectEventArgs e)
    {
        // Entity edits raise this often, but only layer table records mark the list dirty.
        if (e.DBObject is LayerTableRecord) MarkDirty();
    }

    private static void OnErased(object? sender, ObjectErasedEventArgs e)
    {
        // e.Erased is not checked, so both erasing and restoring a layer record mark the list
        // dirty.
        if (e.DBObject is LayerTableRecord) MarkDirty();
    }
}
/// <summary>
/// Một layer: tên, loại nội dung, màu, có phải layer Standard, trạng thái tắt và khóa.
/// </summary>
public sealed record LayerInfo(
    /// <summary>Tên layer.</summary>
    string Name,
    /// <summary>Loại nội dung.</summary>
    LayerContent Content,
    /// <summary>Màu layer.</summary>
    short Color,
    /// <summary>Có phải layer Standard.</summary>
    bool IsStandard,
    /// <summary>Có bị tắt không.</summary>
    bool IsOff,
    /// <summary>Có bị khóa không.</summary>
    bool IsLocked);
