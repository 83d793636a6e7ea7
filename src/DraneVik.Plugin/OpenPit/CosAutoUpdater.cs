/*
 * Keeps the elevation-point blocks (ZALDELIA_DIEMCOS) true to their height sources. The settings
 * of each drawing are read once and kept; the block definition of each drawing is remembered when
 * it is made or found. While a command runs, the points that were added or moved, and any change
 * to a height source, are noted; when the command ends, the noted points (all points, after a
 * source change) take their height again from the sources, if the drawing's automatic updating is
 * on. Suspend stops the noting for a drawing while the add-in itself writes points.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using DraneVik.Plugin.Core;
using DraneVik.Plugin.Features.OpenPit.Logic;
using AcadApp = Autodesk.AutoCAD.ApplicationServices.Core.Application;

namespace DraneVik.Plugin.Features.OpenPit;

/// <summary>Điểm cos tự cập nhật cao độ theo nguồn khi copy / di chuyển / sửa nguồn.</summary>
public static class CosAutoUpdater
{
    private static readonly Dictionary<Database, CosSettings> Settings = new();
    private static readonly Dictionary<Database, ObjectId> Definitions = new();
    private static readonly Dictionary<Database, int> Suspended = new();
    private static readonly Dictionary<Database, HashSet<ObjectId>> Moved = new();
    private static readonly HashSet<Database> SourceChanged = new();
    private static readonly HashSet<Document> Attached = new();
    private static bool _started;

    /// <summary>Theo dõi mọi bản vẽ đang mở và sẽ mở.</summary>
    public static void Start()
    {
        if (_started) return;
        _started = true;
        DocumentCollection dm = AcadApp.DocumentManager;
        foreach (Document doc in dm) Attach(doc);
        dm.DocumentCreated += (_, e) => UiGuard.Run("theo dõi điểm cos", () => Attach(e.Document));
        dm.DocumentToBeDestroyed += (_, e) => Forget(e.Document);
    }

    /// <summary>Thiết lập điểm cos của bản vẽ (đọc một lần rồi giữ).</summary>
    public static CosSettings SettingsOf(Document doc)
    {
        Database db = doc.Database;
        if (!Settings.TryGetValue(db, out var s)) Settings[db] = s = CosSettings.Load(db);
        return s;
    }

    public static void SaveSettings(Document doc, CosSettings s)
    {
        using (doc.LockDocument()) s.Save(doc.Database);
        Settings[doc.Database] = s;
    }

    /// <summary>Định nghĩa khối điểm cos của bản vẽ (vừa tạo hoặc vừa tìm thấy).</summary>
    public static void KnownDefinition(Database db, ObjectId defId) => Definitions[db] = defId;

    /// <summary>Tạm không theo dõi bản vẽ cho tới khi Dispose.</summary>
    public static IDisposable Suspend(Database db)
    {
        Suspended[db] = Suspended.TryGetValue(db, out int n) ? n + 1 : 1;
        return new Resume(db);
    }

    /// <summary>
    /// Tính lại cao độ các điểm cos (<paramref name="ids"/> null = mọi điểm trong model space) theo
    /// nguồn. Không <paramref name="force"/> thì bỏ qua điểm chưa dời khỏi vị trí đã ghi và vẫn đúng nguồn.
    /// </summary>
    public static CosUpdateResult UpdatePoints(Document doc, IEnumerable<ObjectId>? ids, bool force)
    {
        Database db = doc.Database;
        CosSettings s = SettingsOf(doc);
        int checkedCount = 0, updated = 0, noSource = 0, conflict = 0, changed = 0;
        using (doc.LockDocument())
        using (Suspend(db))
        using (Transaction tr = db.TransactionManager.StartTransaction())
        {
            var bt = (BlockTable)tr.GetObject(db.BlockTableId, OpenMode.ForRead);
            if (!bt.Has(CosPointBlock.Name)) { tr.Commit(); return default; }
            CosPointBlock.EnsureRegApp(db, tr);
            KnownDefinition(db, bt[CosPointBlock.Name]);
            IEnumerable<ObjectId> targets = ids?.ToList()
                ?? ((BlockTableRecord)tr.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(db), OpenMode.ForRead)).Cast<ObjectId>();
            CosSourceIndex index = CosSources.Build(db, tr, s);
            foreach (ObjectId id in targets)
            {
                if (id.IsErased || tr.GetObject(id, OpenMode.ForRead) is not BlockReference br || !CosPointBlock.IsCos(br, tr)) continue;
                double x = br.Position.X, y = br.Position.Y;
                var state = CosPointBlock.GetState(br);
                if (!force && state is { } st && st.status == CosStatus.Ok
                    && Math.Abs(st.x - x) < 1e-9 && Math.Abs(st.y - y) < 1e-9) continue;
                checkedCount++;
                br.UpgradeOpen();
                CosLookup look = index.Find(x, y, s.LineTolerance);
                if (!look.Found)
                {
                    noSource++;
                    CosPointBlock.SetState(br, x, y, CosStatus.NoSource);
                    continue;
                }
                updated++;
                if (look.Conflict) conflict++;
                if (Math.Abs(look.Z - br.Position.Z) > 1e-9) changed++;
                CosPointBlock.SetZ(br, tr, db, look.Z, s.Decimals);
                CosPointBlock.SetState(br, x, y, look.Conflict ? CosStatus.Conflict : CosStatus.Ok);
            }
            tr.Commit();
        }
        return new CosUpdateResult(checkedCount, updated, noSource, conflict, 0, changed);
    }

    private static void Attach(Document doc)
    {
        if (!Attached.Add(doc)) return;
        Database db = doc.Database;
        db.ObjectAppended += (_, e) => Note(db, e.DBObject);
        db.ObjectModified += (_, e) => Note(db, e.DBObject);
        db.ObjectErased += (_, e) => { if (CosSources.IsSourcePart(e.DBObject)) Note(db, e.DBObject); };
        doc.CommandEnded += (_, _) => UiGuard.Run("cập nhật cao độ điểm cos", () => Flush(doc));
    }

    private static void Forget(Document doc)
    {
        Attached.Remove(doc);
        Database db = doc.Database;
        Settings.Remove(db);
        Definitions.Remove(db);
        Moved.Remove(db);
        SourceChanged.Remove(db);
    }

    /// <summary>Ghi nhận điểm cos vừa thêm/dời, hoặc nguồn cao độ vừa đổi.</summary>
    private static void Note(Database db, DBObject o)
    {
        if (Suspended.ContainsKey(db)) return;
        if (o is BlockReference br)
        {
            if (Definitions.TryGetValue(db, out var def) && br.BlockTableRecord == def)
            {
                if (!Moved.TryGetValue(db, out var set)) Moved[db] = set = new HashSet<ObjectId>();
                set.Add(br.ObjectId);
            }
            return;
        }
        if (CosSources.IsSourcePart(o)) SourceChanged.Add(db);
    }

    private static void Flush(Document doc)
    {
        Database db = doc.Database;
        bool all = SourceChanged.Remove(db);
        Moved.TryGetValue(db, out var moved);
        Moved.Remove(db);
        if (!all && (moved == null || moved.Count == 0)) return;
        if (!Definitions.ContainsKey(db) || !SettingsOf(doc).Auto) return;
        UpdatePoints(doc, all ? null : moved, force: all);
    }

    private sealed class Resume : IDisposable
    {
        private Database? _db;

        public Resume(Database db) => _db = db;

        public void Dispose()
        {
            if (_db == null) return;
            if (--Suspended[_db] == 0) Suspended.Remove(_db);
            _db = null;
        }
    }
}
