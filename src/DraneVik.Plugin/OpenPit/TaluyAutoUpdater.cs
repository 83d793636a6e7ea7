/*
 * Watches every open drawing's database for added, changed and erased polylines and lines, and
 * queues their ids per drawing while a command runs. When a command or LISP call ends, Process
 * maps the changed line handles through a cached index to the slope sets and planned bench tick
 * groups they feed, and redraws only those. The index is built lazily from model space and from
 * stored records the first time a drawing that already holds slope data changes. After that it is
 * kept current in place by Register, Forget, Invalidate and the redraw results. A per-drawing Busy
 * flag keeps the redraw's own edits out of the queues, and undo-type commands discard both the
 * queued edits and the index.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using DraneVik.Plugin.Core;
using DraneVik.Plugin.Features.OpenPit.Logic;
using DB = Autodesk.AutoCAD.DatabaseServices;

namespace DraneVik.Plugin.Features.OpenPit;

/// <summary>
/// Theo dõi polyline mép / chân taluy và vạch tầng Bờ tầng KH: mỗi lần kết thúc lệnh (có thay đổi), vẽ lại
/// mọi bộ taluy mà polyline vừa sửa / xóa chạm vào — và các vạch tầng KH liên quan — như khi bấm lại
/// "Cập nhật taluy" (<see cref="DesignCommands.RedrawTaluySet"/> /
/// <see cref="BenchEdgeCommands.RedrawBenchTicks"/>). Chỉ <b>tác động cục bộ</b> lên những bộ / tầng đó.
/// </summary>
public static class TaluyAutoUpdater
{
    /// <summary>
    /// Cờ bật/tắt tự vẽ lại (cả vạch taluy lẫn vạch tầng Bờ tầng). Cờ tĩnh — không lưu vào bản vẽ —
    /// trùng vòng đời với phiên AutoCAD. Bản vẽ chưa từng dùng taluy / Bờ tầng cũng không được xử lý (xem
    /// Worth<c>(</c>Database<c>)</c>).
    /// </summary>
    internal static bool Enabled { get; set; } = true;

    /// <summary>Lần redraw cuối cùng xử lý trong phiên — <c>(bộ, tầng KH, vạch)</c> (ZALDELIA_LT_TEST đọc cái này).</summary>
    internal static (int Sets, int Benches, int Strokes) LastRun { get; private set; }

    /// <summary>
    /// One entry per attached drawing. It is keyed by Database because the database events only
    /// supply the database as sender, and it is removed again when the document is destroyed.
    /// </summary>
    private static readonly Dictionary<Database, State> States = new();
    /// <summary>
    /// Set on the first Start call so that later calls cannot subscribe a second pair of
    /// DocumentManager handlers.
    /// </summary>
    private static bool _started;

    /// <summary>Đăng ký theo dõi cho tất cả bản vẽ đang mở + bản vẽ mới (gọi 1 lần khi plugin nạp).</summary>
    public static void Start()
    {
        if (_started)
        {
            return;
        }

        _started = true;
        var docs = Application.DocumentManager;
        // DocumentManager enumerates as object, hence the cast. Drawings already open when the
        // plugin loads are attached here, and later ones are attached through DocumentCreated.
        foreach (var obj in docs)
        {
            Attach((Document)obj);
        }

        docs.DocumentCreated += (_, e) => Attach(e.Document);
        // Detaching on destroy drops the State and its handlers, so a closed drawing's Database is
        // not kept in the dictionary.
        docs.DocumentToBeDestroyed += (_, e) => Detach(e.Document);
    }

    private static void Attach(Document doc)
    {
        try
        {
            var db = doc.Database;
            // A second attach would add every handler twice, and each command would then be
            // processed twice.
            if (States.ContainsKey(db))
            {
                return;
            }

            // The State is stored before subscribing, so every handler that fires can already find
            // it.
            States[db] = new State(doc);
            db.ObjectAppended += OnAppended;
            db.ObjectModified += OnModified;
            db.ObjectErased += OnErased;
            doc.CommandEnded += OnCommandEnded;
            // Cancelled and failed commands go through the same path. Edits made before the cancel
            // are still redrawn, and the queues are emptied before the next command.
            doc.CommandCancelled += OnCommandEnded;
            doc.CommandFailed += OnCommandEnded;
            doc.LispEnded += OnLispEnded;
        }
        catch (Exception ex)
        {
            // A failure only logs. That drawing then runs without automatic redraw and the other
            // drawings are unaffected.
            Log.Error("Không bật được taluy tự vẽ lại cho bản vẽ", ex);
        }
    }

    private static void Detach(Document doc)
    {
        try
        {
            var db = doc.Database;
            // Remove returns false for a drawing that was never attached, so unsubscribing is
            // skipped for it.
            if (!States.Remove(db))
            {
                return;
            }

            db.ObjectAppended -= OnAppended;
            db.ObjectModified -= OnModified;
            db.ObjectErased -= OnErased;
            doc.CommandEnded -= OnCommandEnded;
            doc.CommandCancelled -= OnCommandEnded;
            doc.CommandFailed -= OnCommandEnded;
            doc.LispEnded -= OnLispEnded;
        }
        catch (Exception ex)
        {
            Log.Error("Lỗi gỡ theo dõi taluy", ex);
        }
    }

    private static void OnAppended(object? sender, ObjectEventArgs e)
    {
        // Đối tượng vừa thêm trong lệnh: được loại khỏi danh sách sửa / xóa khi xử lý (xem Process).
        if (sender is Database db && States.TryGetValue(db, out var state) && !state.Busy &&
            e.DBObject is DB.Polyline or Polyline2d or Polyline3d or Line)
        {
            // This handler does not check Enabled. Process empties Appended at every command end,
            // so the set never grows past one command.
            state.Appended.Add(e.DBObject.ObjectId);
        }
    }

    private static void OnModified(object? sender, ObjectEventArgs e)
    {
        // While Busy is set, Process itself is redrawing, so its own edits are ignored instead of
        // being queued as changes for the next command.
        if (sender is not Database db || !States.TryGetValue(db, out var state) || state.Busy || !Enabled)
        {
            return;
        }

        try
        {
            if (e.DBObject is DB.Polyline or Polyline2d or Polyline3d or Line)
            {
                // The HashSet absorbs repeated modifications of the same object within one
                // command.
                state.Modified.Add(e.DBObject.ObjectId);
            }
            else if (e.DBObject is Vertex2d or PolylineVertex3d)
            {
                // Kéo grip đỉnh: AutoCAD báo đỉnh, không phải polyline cha.
                state.Modified.Add(e.DBObject.OwnerId);
            }
        }
        catch (Exception ex)
        {
            // An object that cannot be read here is simply not queued, and the command is not
            // interrupted.
            Log.Info($"Taluy tự vẽ lại: bỏ qua sự kiện — {ex.Message}");
        }
    }

    private static void OnErased(object? sender, ObjectErasedEventArgs e)
    {
        if (sender is Database db && States.TryGetValue(db, out var state) && !state.Busy && Enabled &&
            e.Erased && e.DBObject is DB.Polyline or Polyline2d or Polyline3d or Line)
        {
            // e.Erased is checked because the same event also reports un-erasing, which is not
            // queued.
            state.Erased.Add(e.DBObject.ObjectId);
        }
    }

    // ------------------------------------------------------------------
    // Chỉ mục tag ⇄ polyline mép/chân + vạch tầng KH. Suy ra từ bản vẽ một lần rồi cập nhật tại chỗ
    // (Register / Forget / Invalidate) — tránh quét bản vẽ ở mỗi lệnh.
    // ------------------------------------------------------------------

    /// <summary>Đăng ký/ghi đè id mép-chân của một tag taluy sau khi tạo/tái dựng.</summary>
    internal static void Register(Database db, string tag, IEnumerable<ObjectId> ids)
    {
        // Add replaces any earlier entry for the tag. With no index yet the call does nothing,
        // because the next Build reads the drawing anyway.
        if (States.TryGetValue(db, out var state) && state.Index is not null)
        {
            state.Index.Add(tag, ids);
        }
    }

    /// <summary>Bỏ đăng ký các tag thỏa điều kiện + xóa bản ghi ZALDELIA_TALUY_BO tương ứng.</summary>
    internal static void Forget(Database db, Func<string, bool> match)
    {
        // The stored records are deleted first, and then the matching index entries. Both use the
        // same predicate on the tag.
        foreach (var each in DwgJsonStore.List<TaluySetRecord>(db, "ZALDELIA_TALUY_BO").Where(r => match(r.Tag)))
        {
            DwgJsonStore.Delete(db, "ZALDELIA_TALUY_BO", each.Tag);
        }

        if (States.TryGetValue(db, out var state) && state.Index is not null)
        {
            // ToList takes a snapshot because Remove changes Sets while the keys are being walked.
            foreach (var tag in state.Index.Sets.Keys.Where(match).ToList())
            {
                state.Index.Remove(tag);
            }
        }
    }

    /// <summary>Buộc suy ra lại chỉ mục ở lần xử lý sau.</summary>
    internal static void Invalidate(Database db)
    {
        if (States.TryGetValue(db, out var state))
        {
            // With a null index, the next Process that has queued changes runs Worth and Build
            // again.
            state.Index = null;
        }
    }

    private static bool Worth(Database db)
    {
        // Chỉ tự động cập nhật khi bản vẽ đã có bộ taluy lưu (ZALDELIA_TALUY_BO), lần chạy Bờ tầng
        // (ZALDELIA_BOTANG_KY) hoặc lớp có tên chứa "TALUY" — không quét bản vẽ chưa hề dùng lệnh taluy.
        if (DwgJsonStore.Has(db, "ZALDELIA_TALUY_BO") ||
            DwgJsonStore.Has(db, "ZALDELIA_BOTANG_KY"))
        {
            return true;
        }

        // This is a read-only pass. An open-close transaction is enough and is committed only to
        // end it cleanly.
        using var tr = db.TransactionManager.StartOpenCloseTransaction();
        var layers = (LayerTable)tr.GetObject(db.LayerTableId, OpenMode.ForRead);
        var word = false;
        foreach (ObjectId id in layers)
        {
            if (tr.GetObject(id, OpenMode.ForRead) is LayerTableRecord r &&
                r.Name.IndexOf("TALUY", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                word = true;
                break;
            }
        }

        tr.Commit();
        return word;
    }

    /// <summary>Suy chỉ mục từ không gian mô hình: polyline có tag <c>TALUY|…</c> → bộ taluy; vạch tầng KH →
    /// <c>&lt;kỳ&gt;|&lt;nguồn&gt;</c>; cộng các bộ đã lưu trong ZALDELIA_TALUY_BO.</summary>
    private static Index Build(Database db)
    {
        // HasBenchRuns is read once here. A bench run recorded later is not noticed until the
        // index is rebuilt.
        var index = new Index { HasBenchRuns = DwgJsonStore.Has(db, "ZALDELIA_BOTANG_KY") };
        var sets = new Dictionary<string, List<ObjectId>>(StringComparer.Ordinal);
        using (var tr = db.TransactionManager.StartOpenCloseTransaction())
        {
            var model = (BlockTableRecord)tr.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(db), OpenMode.ForRead);
            foreach (ObjectId id in model)
            {
                // Erased entities are not opened, and the last argument allows objects on locked
                // layers to be read.
                if (tr.GetObject(id, OpenMode.ForRead, false, true) is not Polyline pl)
                {
                    continue;
                }

                var (tag, info) = BenchEdgeCommands.TagAndInfo(pl);
                if (tag is null)
                {
                    continue;
                }

                // Several stroke polylines share one set tag, so the ids are grouped per tag
                // before being added.
                if (tag.StartsWith("TALUY|", StringComparison.Ordinal))
                {
                    if (!sets.TryGetValue(tag, out var list))
                    {
                        sets[tag] = list = [];
                    }

                    list.Add(id);
                    continue;
                }

                if (BenchOutputInfo.Parse(info) is { Role: BenchOutputRole.Tick } output &&
                    BenchEdgeCommands.PeriodOfTag(tag) is { } period)
                {
                    // Example: period "P" and source "S" give the key "P|S". Process splits at the
                    // first pipe, so the period part must not contain one.
                    var benchKey = period + "|" + output.Source;
                    if (!index.Benches.TryGetValue(benchKey, out var ticks))
                    {
                        index.Benches[benchKey] = ticks = [];
                    }

                    ticks.Add(id);
                }
            }

            tr.Commit();
        }

        foreach (var (tag, ids) in sets)
        {
            // Sets are added through Add so that the crest and toe lookup in ByLine is filled as
            // well.
            index.Add(tag, ids);
        }

        // Bộ đã lưu nhưng chưa có vạch trong bản vẽ vẫn được theo dõi.
        foreach (var record in DwgJsonStore.List<TaluySetRecord>(db, "ZALDELIA_TALUY_BO"))
        {
            if (!index.Sets.ContainsKey(record.Tag))
            {
                // A set that exists only as a stored record starts with no strokes. It is still
                // found when its crest or toe changes.
                index.Add(record.Tag, []);
            }
        }

        return index;
    }

    private sealed class Index
    {
        /// <summary>Bản vẽ có lần chạy Bờ tầng (ZALDELIA_BOTANG_KY) — quyết định có quét vạch tầng KH hay không.</summary>
        public bool HasBenchRuns { get; set; }

        public Dictionary<string, List<ObjectId>> Sets { get; } = new(StringComparer.Ordinal);
        /// <summary>
        /// The keys are handle strings because Process looks up id.Handle.ToString(). That lookup
        /// also works for erased lines, whose objects can no longer be read.
        /// </summary>
        public Dictionary<string, HashSet<string>> ByLine { get; } = new(StringComparer.OrdinalIgnoreCase);

        /// <summary>Tầng KH: <c>&lt;kỳ&gt;|&lt;nguồn&gt;</c> → id các vạch.</summary>
        public Dictionary<string, List<ObjectId>> Benches { get; } = new(StringComparer.Ordinal);

        public void Add(string tag, IEnumerable<ObjectId> ids)
        {
            // The crest and toe handles are parsed from the tag itself. Re-adding the same tag
            // therefore maps to the same lines, and the HashSet absorbs the duplicate.
            Sets[tag] = ids.ToList();
            if (TaluyTagInfo.Parse(tag) is not { } prefix)
            {
                // A tag that does not parse is kept in Sets but never reaches ByLine, so line
                // edits cannot trigger it.
                return;
            }

            // Example: a tag with crest A1 and toe B2 adds the tag to both ByLine["A1"] and
            // ByLine["B2"], and one without a toe only to ByLine["A1"].
            foreach (var line in prefix.HasToe ? new[] { prefix.Crest, prefix.Toe } : new[] { prefix.Crest })
            {
                if (!ByLine.TryGetValue(line, out var set))
                {
                    ByLine[line] = set = new HashSet<string>(StringComparer.Ordinal);
                }

                set.Add(tag);
            }
        }

        public void Remove(string tag)
        {
            Sets.Remove(tag);
            // Every line's set is searched because the tag's lines are not looked up again. Sets
            // left empty stay in ByLine.
            foreach (var set in ByLine.Values)
            {
                set.Remove(tag);
            }
        }
    }

    private sealed class State(Document doc)
    {
        public Document Doc { get; } = doc;
        public Index? Index { get; set; }
        /// <summary>
        /// This is true only while Process redraws. All three event handlers and Process return
        /// early while it is set.
        /// </summary>
        public bool Busy { get; set; }
        public HashSet<ObjectId> Modified { get; } = [];
        public HashSet<ObjectId> Erased { get; } = [];
        /// <summary>
        /// These sets accumulate ids from the start of a command until its end event, and Process
        /// empties them each time.
        /// </summary>
        public HashSet<ObjectId> Appended { get; } = [];
    }

    /// <summary>Lệnh hoàn tác / làm lại: bản vẽ tự khôi phục cả vạch, nên không tự vẽ lại.</summary>
    private static readonly HashSet<string> SkipCommands = new(StringComparer.OrdinalIgnoreCase)
        { "UNDO", "U", "REDO", "MREDO", "OOPS" };

    private static void OnCommandEnded(object? sender, CommandEventArgs e)
    {
        // GlobalCommandName is the non-localized name, so it can be matched against SkipCommands
        // whatever the user interface language is.
        UiGuard.Run("taluy tự vẽ lại", () => Process(sender as Document, e.GlobalCommandName));
    }

    private static void OnLispEnded(object? sender, EventArgs e)
    {
        UiGuard.Run("taluy tự vẽ lại", () => Process(sender as Document, "(LISP)"));
    }

    /// <summary>Ép xử lý bản vẽ hiện tại ngay (dùng cho ZALDELIA_LT_TEST khi không có lệnh vừa kết thúc).</summary>
    internal static void Flush(Document doc) => Process(doc, "(TEST)");

    private static void Process(Document? doc, string command)
    {
        if (doc is null || !States.TryGetValue(doc.Database, out var state) || state.Busy)
        {
            return;
        }

        // The underscore and dot prefixes are stripped, so "_.UNDO" and ".U" both match.
        var skipPending = SkipCommands.Contains(command.TrimStart('_', '.'));
        if (skipPending)
        {
            // Sau hoàn tác / làm lại, chỉ mục tag→id có thể lỗi thời: bỏ để suy ra lại lần sau.
            state.Index = null;
        }

        // Appended is copied and cleared before the early return below, so ids from this command
        // are never carried into the next one.
        var appended = new HashSet<ObjectId>(state.Appended);
        state.Appended.Clear();
        if (state.Modified.Count == 0 && state.Erased.Count == 0)
        {
            return;
        }

        // Objects created during this same command are dropped from both lists, so drawing a new
        // line never triggers a redraw.
        var modified = state.Modified.Where(id => !appended.Contains(id)).ToList();
        var erased = state.Erased.Where(id => !appended.Contains(id)).ToList();
        state.Modified.Clear();
        // The queues are emptied before the checks below. A skipped command, such as an undo,
        // therefore discards its edits instead of passing them on.
        state.Erased.Clear();
        if (!Enabled || skipPending || modified.Count + erased.Count == 0)
        {
            return;
        }

        var db = doc.Database;
        if (state.Index is null)
        {
            // When Worth is false the index stays null, so the check runs again at the next
            // command with changes.
            state.Index = Worth(db) ? Build(db) : null;
            if (state.Index is null)
            {
                return;
            }
        }

        var index = state.Index;
        var affectedTags = new HashSet<string>(StringComparer.Ordinal);
        var affectedBenches = new HashSet<string>(StringComparer.Ordinal);

        using (var tr = db.TransactionManager.StartOpenCloseTransaction())
        {
            // Distinct matters because one id can be both modified and erased in the same command.
            foreach (var id in modified.Concat(erased).Distinct())
            {
                if (id.IsNull || id.Database != db)
                {
                    continue;
                }

                // An erased crest or toe is still matched through its handle, so deleting one
                // redraws the sets built on it.
                if (index.ByLine.TryGetValue(id.Handle.ToString(), out var set))
                {
                    affectedTags.UnionWith(set);
                }

                // Vạch tầng KH chỉ được quét khi bản vẽ đã có lần chạy Bờ tầng.
                if (index.HasBenchRuns && !id.IsErased && id.IsValid &&
                    tr.GetObject(id, OpenMode.ForRead, false, true) is Curve curve &&
                    curve.Layer.StartsWith("KH-", StringComparison.OrdinalIgnoreCase) &&
                    curve is Polyline or Polyline3d &&
                    BenchEdgeCommands.TagAndInfo(curve) is ({ } tk, var inf) &&
                    BenchOutputInfo.Parse(inf) is { Role: BenchOutputRole.Tick or BenchOutputRole.ShortTick } role &&
                    BenchEdgeCommands.PeriodOfTag(tk) is { } period)
                {
                    // Cùng lớp có thể gắn nhiều kỳ kế hoạch ⇒ phím Period|Source tách riêng.
                    affectedBenches.Add(period + "|" + role.Source);
                }
            }

            // The transaction only reads. The redraw below runs outside it, under the document
            // lock.
            tr.Commit();
        }

        if (affectedTags.Count == 0 && affectedBenches.Count == 0)
        {
            return;
        }

        var sets = 0;
        var benches = 0;
        var strokes = 0;
        // Busy is set before any writes so that the database events fired by the redraw are not
        // queued.
        state.Busy = true;
        try
        {
            // Event handlers run outside a command, so writing to the drawing needs the explicit
            // document lock.
            using (doc.LockDocument())
            {
                foreach (var tag in affectedTags)
                {
                    // The previously recorded stroke ids are passed in, or none if unknown. The
                    // ids it returns become the set's new entry.
                    var ids = DesignCommands.RedrawTaluySet(
                        db, tag, index.Sets.TryGetValue(tag, out var old) ? old : []);
                    // The tag came from ByLine, which holds only tags that parsed, so Parse yields
                    // a value here. No new strokes and no crest together mean the set is gone.
                    if (ids.Count == 0 && DesignCommands.IdOf(db, TaluyTagInfo.Parse(tag)!.Value.Crest).IsNull)
                    {
                        // Không còn mép ⇒ bộ đã bị xóa: bỏ khỏi chỉ mục.
                        index.Remove(tag);
                    }
                    else
                    {
                        index.Add(tag, ids);
                    }

                    // Removed sets are counted too, so sets is the number of tags processed rather
                    // than the number redrawn.
                    sets++;
                    strokes += ids.Count;
                }

                foreach (var key in affectedBenches)
                {
                    // Example: key "P|S" gives period "P" from key[..1] and source "S" from
                    // key[2..].
                    var pipe = key.IndexOf('|');
                    var ticks = BenchEdgeCommands.RedrawBenchTicks(
                        doc, key[..pipe], key[(pipe + 1)..], index.Benches.TryGetValue(key, out var old) ? old : []);
                    if (ticks is null)
                    {
                        // A null result leaves the group's old tick ids in the index and adds
                        // nothing to the counters.
                        continue;
                    }

                    index.Benches[key] = ticks;
                    strokes += ticks.Count;
                    benches++;
                }
            }
        }
        finally
        {
            // Busy is cleared in finally, so an exception during a redraw does not silence this
            // drawing's events from then on.
            state.Busy = false;
        }

        // LastRun changes only when at least one set or bench group was processed.
        LastRun = (sets, benches, strokes);
        Log.Info($"Taluy tự vẽ lại sau {command}: {sets} bộ, {benches} tầng Bờ tầng KH, {strokes} vạch");
        // The bench hint is added only when a bench group was redrawn, since redrawing ticks does
        // not rebuild the plan surface, boundary or volumes.
        doc.Editor.WriteMessage(
            $"\n[ZALDELIA] Đã vẽ lại taluy theo mép / chân vừa sửa ({strokes} vạch)."
            + (benches > 0
                ? " Bờ tầng KH: bấm Cập nhật KH (ZALDELIA_LT_CAPNHATKH) để dựng lại bề mặt kế hoạch, biên khai thác, khối lượng."
                : "")
            + "\n");
    }
}
