/*
 * Reads and switches layer state in a drawing, and keeps named layer groups stored with that
 * drawing. Layers takes a sorted snapshot of every non-xref layer. Load and SaveAll read and
 * replace the group list kept through DwgJsonStore under Dict. Apply walks the layer table once
 * and asks LayerGroups whether each layer matches and what to set. It then writes only the flags
 * that differ. Both writing methods take the document lock first.
 */
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using DraneVik.Plugin.Core;
using DraneVik.Plugin.Features.Layers.Logic;

namespace DraneVik.Plugin.Features.Layers;

/// <summary>Nhóm layer trong bản vẽ (DwgJsonStore, dict ZALDELIA_NHOM_LAYER).</summary>
internal static class LayerGroupService
{
    public const string Dict = "ZALDELIA_NHOM_LAYER";

    /// <summary>Trạng thái tắt/đóng/khóa của mọi layer. Current = layer đang đặt hiện hành.</summary>
    public sealed record LayerState(string Name, bool Off, bool Frozen, bool Locked, bool Current);

    /// <summary>Mọi layer không phụ thuộc reference, theo tên.</summary>
    public static List<LayerState> Layers(Database db)
    {
        var items = new List<LayerState>();
        using var tr = db.TransactionManager.StartTransaction();
        var lt = (LayerTable)tr.GetObject(db.LayerTableId, OpenMode.ForRead);
        foreach (ObjectId id in lt)
        {
            var ltr = (LayerTableRecord)tr.GetObject(id, OpenMode.ForRead);
            // Xref-dependent layers are left out here and in Apply, so only the host drawing's own
            // layers are listed or changed.
            if (ltr.IsDependent) continue;
            items.Add(new LayerState(ltr.Name, ltr.IsOff, ltr.IsFrozen, ltr.IsLocked, id == db.Clayer));
        }
        tr.Commit();
        // The sort ignores case, so "td-a" and "TD-B" list in that order.
        return items.OrderBy(l => l.Name, StringComparer.OrdinalIgnoreCase).ToList();
    }

    /// <summary>
    /// Groups whose name is blank after trimming are dropped. SaveAll reads the stored groups
    /// through this method too.
    /// </summary>
    public static List<LayerGroup> Load(Database db) =>
        DwgJsonStore.List<LayerGroup>(db, Dict)
            .Where(g => g.Name.Trim().Length > 0)
            .OrderBy(g => g.Name, StringComparer.OrdinalIgnoreCase).ToList();

    /// <summary>Ghi groups như toàn bộ nhóm: nhóm không còn trong danh sách thì xóa.</summary>
    public static void SaveAll(Document doc, IReadOnlyList<LayerGroup> groups)
    {
        using (doc.LockDocument())
        {
            var db = doc.Database;
            // Stored groups are compared by SafeKey, not by raw name. For example, with A and B
            // stored and a new list of B and C, A is deleted and then B and C are saved.
            var keep = new HashSet<string>(groups.Select(g => DwgJsonStore.SafeKey(g.Name)), StringComparer.Ordinal);
            foreach (var g in Load(db))
                if (!keep.Contains(DwgJsonStore.SafeKey(g.Name)))
                    DwgJsonStore.Delete(db, Dict, g.Name);
            foreach (var g in groups)
                DwgJsonStore.Save(db, Dict, g.Name, g);

        }
    }

    /// <summary>Áp hành động lên mọi layer khớp patterns. Trả (số layer đổi, số bỏ qua vì đang hiện hành).</summary>
    public static (int changed, int skipped) Apply(Document doc, string? patterns, LayerGroupAction action)
    {
        var changed = 0;
        var skipped = 0;
        var db = doc.Database;
        using (doc.LockDocument())
        {
            using var tr = db.TransactionManager.StartTransaction();
            var lt = (LayerTable)tr.GetObject(db.LayerTableId, OpenMode.ForRead);
            foreach (ObjectId id in lt)
            {
                var ltr = (LayerTableRecord)tr.GetObject(id, OpenMode.ForRead);
                if (ltr.IsDependent) continue;
                var match = LayerGroups.Matches(ltr.Name, patterns);
                var current = id == db.Clayer;
                var (off, frozen, locked) = LayerGroups.Plan(action, match, current);
                // A matched current layer under Freeze is counted as skipped, whatever Plan
                // returns for it.
                if (match && current && action == LayerGroupAction.Freeze) skipped++;
                // A null from Plan leaves that flag alone. Layers already in the planned state are
                // neither opened for write nor counted in changed.
                if ((off == null || off.Value == ltr.IsOff) && (frozen == null || frozen.Value == ltr.IsFrozen)
                    && (locked == null || locked.Value == ltr.IsLocked)) continue;
                ltr.UpgradeOpen();
                if (off != null) ltr.IsOff = off.Value;
                if (frozen != null) ltr.IsFrozen = frozen.Value;
                if (locked != null) ltr.IsLocked = locked.Value;
                changed++;
            }
            tr.Commit();
        }
        return (changed, skipped);
    }
}
