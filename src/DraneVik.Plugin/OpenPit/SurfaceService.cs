/*
 * Builds terrain surfaces from drawing data and keeps them per document and surface name for the
 * AutoCAD session. A build collects points, snaps and checks breaklines, and triangulates. For a
 * composite surface it first gets its base surface from the cache or builds it recursively, then
 * merges the two. The finished surface is stored and any pending change or stale flags for it are
 * cleared. Database events mark cached surfaces whose layers or handles were touched, and a
 * one-shot Idle handler later forgets them and their composites so the next use rebuilds. Start
 * must run once so closing a drawing clears its entries.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using DraneVik.Plugin.Core;
using DraneVik.Plugin.Features.OpenPit.Logic;
using System.Diagnostics;

namespace DraneVik.Plugin.Features.OpenPit;

/// <summary>
/// Dựng bề mặt (đọc bản vẽ + lưới TIN) và giữ kết quả cho phiên AutoCAD này để dùng lại.
/// Cache key là Document + tên bề mặt. Số liệu nguồn đổi ⇒ đánh dấu, vòng idle kế quên bề mặt để lần dùng sau dựng lại.
/// </summary>
public static class SurfaceService
{
    // ---- cache bề mặt ---------------------------------------------------
    private static readonly Dictionary<(Document Doc, string Name), BuiltSurface> Cache = new();

    // Tên các bề mặt đã đổi số liệu (cũ) của mỗi bản vẽ — mới nhất ở cuối.
    private static readonly Dictionary<Document, List<string>> StaleReported = new();

    /// <summary>Dựng (bắt buộc) rồi ghi nhớ theo tên. Bề mặt ghép dựng bề mặt nền trước.</summary>
    public static BuiltSurface Build(Document doc, SurfaceDefinition def)
        => Build(doc, def, new HashSet<string>());

    /// <summary>
    /// The chain set is shared through recursive base builds so BaseOf can detect cycles. Any
    /// failure except cancellation also drops the old cached surface and its composites, so a
    /// failed rebuild never leaves an outdated surface in use.
    /// </summary>
    private static BuiltSurface Build(Document doc, SurfaceDefinition def, HashSet<string> chain)
    {
        // Dựng lỗi (vd chọn nhầm layer thành 0 điểm): quên bề mặt cũ trong bộ nhớ
        // (và các bề mặt ghép dựng trên nó) rồi ném lỗi tiếp.
        try
        {
            return BuildCore(doc, def, chain);
        }
        catch (Exception e) when (e is not OperationCanceledException)
        {
            // The lookup only decides whether to log; Forget runs either way.
            if (Cache.ContainsKey((doc, def.Name)))
                Log.Info($"Bề mặt {def.Name}: dựng lỗi — quên bề mặt cũ trong bộ nhớ.");
            Forget(doc, def.Name);
            // A bare throw keeps the original exception and stack trace for the caller.
            throw;
        }
    }

    /// <summary>
    /// The timing marks collectMs, collectedMs and checkedMs split the total time into collecting,
    /// snapping, breakline checking and TIN building for the log line below.
    /// </summary>
    private static BuiltSurface BuildCore(Document doc, SurfaceDefinition def, HashSet<string> chain)
    {
        var sw = Stopwatch.StartNew();
        var data = PointCollector.Collect(doc.Database, def, out CollectStats stats);
        var collectMs = sw.ElapsedMilliseconds;

        // Đỉnh đường gãy trùng chỗ điểm đo (≤ 5 cm) → lấy theo cao độ điểm đo.
        int snapped = BreaklineCheck.SnapToPoints(data.Points, data.Breaklines);
        // Snapping runs before the breakline checks, so vertices that now carry survey elevations
        // are compared with their snapped values.
        if (snapped > 0)
            Log.Info($"Bề mặt {def.Name}: {snapped} đỉnh đường gãy trùng chỗ điểm đo (≤ 5 cm) lấy theo cao độ điểm đo.");

        var collectedMs = sw.ElapsedMilliseconds;
        // Only breaklines before AddedLinesFrom are checked, and Math.Min clamps the index; with
        // AddedLinesFrom 10 and 7 breaklines, all 7 are checked.
        if (def.CheckBreaklines && data.Breaklines.Count > 0)
        {
            // Chỉ xét đường gãy có sẵn trong bản vẽ; đường vẽ thêm ở Sửa bề mặt được miễn.
            var shift = BreaklineCheck.AlignShiftedPoints(
                data.Points, data.Breaklines.GetRange(0, Math.Min(data.AddedLinesFrom, data.Breaklines.Count)));
            // A null result means no shift was found, so no warning is added.
            if (shift is not null)
            {
                data.Warnings.Add(shift.Message(def.Name));
                Log.Info(shift.Message(def.Name) + $" ({shift.Matched} cặp đỉnh / điểm đo cùng cao độ)");
            }
            CheckBreaklines(data, def);
        }

        var checkedMs = sw.ElapsedMilliseconds;
        // This UserException also goes through Build's catch, so the previously cached surface is
        // forgotten.
        if (data.VertexCount < 3)
            throw new UserException($"Bề mặt \"{def.Name}\" chỉ có {data.VertexCount} điểm trên các layer đã chọn. Kiểm tra lại layer điểm / đường gãy.");

        // These defaults stay as they are for a non-composite surface: no daylight lines and no
        // separate design TIN.
        IReadOnlyList<Breakline> daylight = Array.Empty<Breakline>();
        TinModel? designTin = null;
        TinBuildResult result;
        try
        {
            result = TinBuilder.Build(data, new TinBuildOptions(def.MaxEdge, 0.001, EdgeMode.KeepPoints));
            if (def.IsComposite)
            {
                // BaseOf can build the base first through Build, using the same chain.
                var baseBuilt = BaseOf(doc, def, chain);
                // The design surface's own TIN is kept here before result is replaced by the
                // merged one.
                designTin = result.Tin;
                var composed = SurfaceComposite.Build(baseBuilt.Tin, result.Tin, baseBuilt.Data.Breaklines, data.Breaklines, def.ComposeMode, def.MaxEdge);
                // Warnings from building the design TIN come first, followed by those from the
                // merge.
                result = composed.Result with
                {
                    Warnings = result.Warnings.Concat(composed.Warnings).ToList(),
                };
                // The cached surface holds the merged data, so a composite built on top of this
                // one gets the merged breaklines through baseBuilt.Data.
                data = composed.Data;
                daylight = composed.Daylight;
            }
        }
        catch (InvalidOperationException e)
        {
            // Only InvalidOperationException becomes a user-facing message; other exceptions pass
            // unchanged to Build's catch.
            throw new UserException($"Không dựng được bề mặt \"{def.Name}\": {e.Message}");
        }

        Log.Info($"Bề mặt {def.Name} dựng {sw.ElapsedMilliseconds} ms ({PointCollector.LastTiming} · " +
                 $"khớp điểm đo {collectedMs - collectMs} · kiểm đường gãy {checkedMs - collectedMs} · " +
                 $"TIN {sw.ElapsedMilliseconds - checkedMs}: {TinBuilder.LastTiming} ms)");

        // BuildKey is taken from the definition used for this build; Current later compares
        // against it to detect edits or undo.
        var built = new BuiltSurface(def, data, stats, result, DateTime.Now) { Daylight = daylight, DesignTin = designTin, BuildKey = SurfaceBuildKey.Of(def) };
        // Composites built on the previous version of this surface are dropped before the new one
        // is stored.
        ForgetDependents(doc, def.Name); // bề mặt ghép dựng trên bản cũ của bề mặt này: bỏ
        Cache[(doc, def.Name)] = built;
        // A change noted before this rebuild is cleared, so the next Idle pass will not discard
        // the fresh surface.
        Pending.Remove((doc, def.Name));
        Notify.Remove((doc, def.Name));
        ClearStale(doc, def.Name); // dựng mới ⇒ hết "cũ"
        // Watch subscribes to a database only once, however many surfaces are built in it.
        Watch(doc);

        Log.Info($"Bề mặt {def.Name}: {stats.ProxyPoints} điểm proxy, {stats.Points} POINT, {stats.TextPoints} chữ, {stats.BlockPoints} block, " +
                 $"{stats.Breaklines} đường gãy{(data.BreaklineOutliers.Count > 0 ? $" (bỏ {data.BreaklineOutliers.Count} đỉnh lệch điểm đo)" : "")}, " +
                 $"lọc {stats.FilteredZ} → {result.Tin.TriangleCount} tam giác, Z {result.Tin.MinZ:0.##}..{result.Tin.MaxZ:0.##}" +
                 (def.IsComposite ? $" (ghép với \"{def.ComposeBase}\", {def.ComposeMode}, giao tuyến {daylight.Count} đường)" : ""));

        return built;
    }

    /// <summary>
    /// Kiểm đường gãy CÓ SẴN trong bản vẽ so với điểm đo: đỉnh lệch quá ngưỡng bị bỏ và cảnh báo.
    /// Đường vẽ thêm ở Sửa bề mặt không kiểm, giữ nguyên và viết tiếp sau phần gốc.
    /// </summary>
    private static void CheckBreaklines(SurfaceData data, SurfaceDefinition def)
    {
        // Example: 12 breaklines with AddedLinesFrom 9 gives original 9, and add holds the last 3
        // lines.
        int original = Math.Min(data.AddedLinesFrom, data.Breaklines.Count);
        var add = data.Breaklines.GetRange(original, data.Breaklines.Count - original);

        var res = BreaklineCheck.Run(data.Points, data.Breaklines.GetRange(0, original), def.BreaklineTolerance);
        // With no outliers, the breakline list and AddedLinesFrom are left unchanged.
        if (res.Outliers.Count == 0)
            return;

        // The list is rebuilt as kept original lines followed by the added ones. Because lines can
        // be removed entirely, the boundary index must move.
        data.Breaklines.Clear();
        data.Breaklines.AddRange(res.Kept);
        if (add.Count > 0)
        {
            // Example: 9 original lines, Kept has 7 lines, so added lines start at index 7. If
            // nothing was added, the old AddedLinesFrom stays and later Math.Min calls clamp it.
            data.AddedLinesFrom = data.Breaklines.Count; // phần thêm viết tiếp sau phần gốc
            data.Breaklines.AddRange(add);
        }
        data.BreaklineOutliers.AddRange(res.Outliers);

        // Several outlier vertices can belong to the same line, so lines are counted by distinct
        // Line values.
        int lines = res.Outliers.Select(o => o.Line).Distinct().Count();
        data.Warnings.Add(
            $"Bỏ {res.Outliers.Count} đỉnh của {lines} đường gãy lệch điểm đo quanh quá {def.BreaklineTolerance:0.#} m" +
            (res.RemovedLines > 0 ? $" ({res.RemovedLines} đường bỏ hẳn)" : "") +
            " — xem Kiểm tra số liệu; tắt ở Sửa bề mặt.");
    }

    /// <summary>Bề mặt nền của bề mặt ghép — nguồn thiếu/lỗi là cảnh báo rõ, không sang số.</summary>
    private static BuiltSurface BaseOf(Document doc, SurfaceDefinition def, HashSet<string> chain)
    {
        // Trimmed here and in BaseCurrent and ForgetDependents, so stray spaces in ComposeBase do
        // not break the link.
        var baseName = def.ComposeBase.Trim();
        // Self-reference is reported separately, with a clearer message than the cycle error
        // below.
        if (baseName == def.Name)
            throw new UserException($"Bề mặt \"{def.Name}\" không thể ghép với chính nó — chọn bề mặt nền khác (Sửa bề mặt → Ghép với bề mặt nền).");
        // Example: building A adds A, and its base B is built with chain {A}; B adds B, then finds
        // base A already in the chain, and the message reads "A → B → A".
        chain.Add(def.Name);
        if (chain.Contains(baseName))
            throw new UserException($"Bề mặt ghép vòng tròn: {string.Join(" → ", chain)} → {baseName}. Bỏ ghép ở một bề mặt (Sửa bề mặt → Ghép với bề mặt nền).");

        // Definitions are looked up by exact, case-sensitive name among those stored in the
        // drawing.
        var baseDef = SurfaceStore.List(doc.Database).FirstOrDefault(d => d.Name == baseName)
            ?? throw new UserException($"Bề mặt \"{def.Name}\" ghép với bề mặt nền \"{baseName}\" nhưng bản vẽ không còn bề mặt đó.");
        // A base that is still current is reused; otherwise it is built with the same chain, so
        // deeper cycles are caught too.
        return Current(doc, baseDef) ?? Build(doc, baseDef, chain);
    }

    /// <summary>Bề mặt đã dựng cho phiên này, hoặc null.</summary>
    public static BuiltSurface? Get(Document doc, string name)
        => Cache.TryGetValue((doc, name), out var built) ? built : null;

    /// <summary>Dùng bề mặt có sẵn nếu còn khớp định nghĩa; không thì dựng lại.</summary>
    public static BuiltSurface GetOrBuild(Document doc, SurfaceDefinition def)
        => Current(doc, def) ?? Build(doc, def);

    /// <summary>Bề mặt trong bộ nhớ còn khớp số liệu & định nghĩa hiện tại, hoặc null (phải dựng lại).</summary>
    private static BuiltSurface? Current(Document doc, SurfaceDefinition def, HashSet<string>? seen = null)
    {
        // Nothing is cached under this document and name, so the caller must build.
        var built = Get(doc, def.Name);
        if (built is null)
            return null;
        // So theo KHÓA DỰNG của định nghĩa.
        var key = built.BuildKey.Length > 0 ? built.BuildKey : SurfaceBuildKey.Of(built.Definition);
        // An empty stored BuildKey falls back to a key computed from the cached definition. Any
        // difference from the passed definition means the cached surface is outdated.
        if (SurfaceBuildKey.Of(def) != key)
        {
            Log.Info($"Bề mặt {def.Name}: định nghĩa đang lưu khác bề mặt trong bộ nhớ (UNDO / sửa bề mặt) — dựng lại.");
            return null;
        }
        // A composite stays current only while its whole base chain does.
        if (!BaseCurrent(doc, def, seen))
            return null;
        // A record copy is stored with the passed definition object; the built data is shared, not
        // rebuilt.
        if (!ReferenceEquals(built.Definition, def))
            Cache[(doc, def.Name)] = built with { Definition = def }; // giữ đối tượng định nghĩa đang lưu
        return built;
    }

    // Bề mặt ghép: còn khớp khi bề mặt nền còn khớp trong bộ nhớ.
    private static bool BaseCurrent(Document doc, SurfaceDefinition def, HashSet<string>? seen)
    {
        // seen is shared down the base chain and marks names already visited.
        if (!def.IsComposite) return true;
        seen ??= new();
        // A name seen twice means a cycle, so the composite is treated as outdated.
        if (!seen.Add(def.Name)) return false; // vòng tròn: xem như ghép đã hỏng
        var baseName = def.ComposeBase.Trim();
        var baseDef = SurfaceStore.List(doc.Database).FirstOrDefault(d => d.Name == baseName);
        if (baseDef is null)
            return false;
        // Current can also refresh the base's cache entry with its stored definition.
        if (Current(doc, baseDef, seen) is not null)
            return true; // nền còn khớp trong bộ nhớ → ghép cũng còn
        Log.Info($"Bề mặt ghép {def.Name}: bề mặt nền \"{baseName}\" đã đổi — dựng lại.");
        return false;
    }

    /// <summary>Quên bề mặt `name` và các bề mặt ghép dựng trên nó.</summary>
    public static void Forget(Document doc, string name)
    {
        // The surface itself is removed here; ForgetDependents removes only the composites above
        // it.
        Cache.Remove((doc, name));
        ForgetDependents(doc, name);
    }

    /// <summary>Quên mọi bề mặt đang ghép bề mặt `name` (bắc cầu nhiều tầng).</summary>
    private static void ForgetDependents(Document doc, string name)
    {
        // Breadth-first walk over cached surfaces of this document. Each composite whose trimmed
        // ComposeBase matches a dequeued name is removed and queued in turn, so composites several
        // levels up are reached. The done set stops any name from being queued twice.
        var queue = new Queue<string>([name]);
        var done = new HashSet<string> { name };
        while (queue.Count > 0)
        {
            var n = queue.Dequeue();
            // Keys are copied with ToList because entries are removed during the loop.
            foreach (var key in Cache.Keys.Where(k => k.Doc == doc && Cache[k].Definition.ComposeBase.Trim() == n).ToList())
            {
                Cache.Remove(key);
                if (done.Add(key.Name))
                    queue.Enqueue(key.Name);
            }
        }
    }

    /// <summary>Đóng/thay bản vẽ ⇒ quên hết bề mặt, tránh bản vẽ mới rơi vào dữ liệu cũ.</summary>
    public static void ForgetDocument(Document doc)
    {
        // Every per-document collection is cleared, so no handler, Idle work or stale name
        // outlives the drawing.
        foreach (var key in Cache.Keys.Where(k => k.Doc == doc).ToList())
            Cache.Remove(key);
        Pending.RemoveWhere(k => k.Doc == doc);
        Notify.RemoveWhere(k => k.Doc == doc);
        StaleReported.Remove(doc);
        // gỡ theo dõi của bản vẽ đã đóng, tránh giữ handler cho cả phiên AutoCAD
        if (Watched.Remove(doc.Database))
            Unwatch(doc.Database);
        // Entries for the closed database are removed from the other tracking structures as well.
        ModelSpaceIds.Remove(doc.Database);
        Recheck.RemoveAll(x => x.Db == doc.Database);
    }

    /// <summary>Tên bề mặt cũ MỚI NHẤT của bản vẽ, hoặc null.</summary>
    public static string? LastStale(Document doc)
        => StaleReported.TryGetValue(doc, out var l) && l.Count > 0 ? l[^1] : null;

    /// <summary>Tên MỌI bề mặt còn cũ (chưa kịp dựng lại).</summary>
    public static IReadOnlyList<string> StaleNames(Document doc)
        => StaleReported.TryGetValue(doc, out var l) ? l.ToList() : new List<string>();

    /// <summary>
    /// Moves the name to the end without duplicates: [A, B] marked A becomes [B, A], and LastStale
    /// returns A.
    /// </summary>
    internal static void MarkStale(Document doc, string name)
    {
        if (!StaleReported.TryGetValue(doc, out var list))
            StaleReported[doc] = list = new List<string>();
        list.Remove(name);
        list.Add(name); // mới nhất ở cuối
    }

    /// <summary>
    /// Called after every successful build, so a rebuilt surface leaves the stale list.
    /// </summary>
    internal static void ClearStale(Document doc, string name)
    {
        if (StaleReported.TryGetValue(doc, out var l)) l.Remove(name);
    }

    /// <summary>Tự quên bề mặt khi đóng bản vẽ để bộ nhớ không phình mỗi lần mở nhiều bản vẽ.</summary>
    public static void Start()
    {
        // The guard keeps the DocumentToBeDestroyed handler from being added twice.
        if (_started) return;
        _started = true;
        // UiGuard.Run wraps the cleanup, so it runs while the document is being destroyed.
        Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.DocumentToBeDestroyed += (_, e) =>
            UiGuard.Run("quên bề mặt của bản vẽ đóng", () => ForgetDocument(e.Document));
    }

    // ---- theo dõi số liệu nguồn ------------------------------------------
    // Số liệu nguồn đổi (thêm/sửa/xóa thực thể trên layer hay handle của bề mặt) ⇒ đánh dấu,
    // vòng idle kế (khi không còn lệnh đang chạy) quên bề mặt để lần dùng sau dựng lại.
    private static readonly HashSet<Database> Watched = new();
    /// <summary>
    /// Pending holds surfaces to forget at the next Idle pass.
    /// </summary>
    private static readonly HashSet<(Document Doc, string Name)> Pending = new();
    /// <summary>
    /// Notify is the subset of Pending that is also reported to the user and marked stale.
    /// </summary>
    private static readonly HashSet<(Document Doc, string Name)> Notify = new(); // bề mặt đáng báo sau khi dựng lại
    /// <summary>
    /// Recheck holds entities whose layer could not be read inside the callback; they are matched
    /// later at Idle.
    /// </summary>
    private static readonly List<(Database Db, ObjectId Id)> Recheck = new();
    /// <summary>
    /// The model space id is read once, so Note can compare owners without opening a transaction.
    /// </summary>
    private static readonly Dictionary<Database, ObjectId> ModelSpaceIds = new(); // BlockTableRecord id, đọc 1 lần
    /// <summary>
    /// Ensures the Idle handler is added at most once until OnIdle removes it.
    /// </summary>
    private static bool _idleHooked;
    private static bool _started;

    /// <summary>
    /// Called after every successful build; the HashSet makes repeat calls return at once.
    /// </summary>
    private static void Watch(Document doc)
    {
        var db = doc.Database;
        if (!Watched.Add(db)) return;
        ModelSpaceIds[db] = SymbolUtilityServices.GetBlockModelSpaceId(db);
        db.ObjectAppended += OnObject;
        db.ObjectModified += OnObject;
        db.ObjectErased += OnErased;
    }

    /// <summary>
    /// Detaching from a closing database can fail; the error is logged and cleanup continues.
    /// </summary>
    private static void Unwatch(Database db)
    {
        try
        {
            db.ObjectAppended -= OnObject;
            db.ObjectModified -= OnObject;
            db.ObjectErased -= OnErased;
        }
        catch (Exception e) { Log.Info($"Gỡ theo dõi bề mặt: {e.Message}"); }
    }

    // Callback chạy ngay lúc thêm/sửa/xóa đối tượng → không mở transaction ở đây.
    // Thực thể có layer thuộc database khác thì lưu (db, ObjectId) để vòng Idle tra lại.
    // Chỉ nhận thực thể nằm TRỰC TIẾP trong Model Space.
    private static void OnObject(object? sender, Autodesk.AutoCAD.DatabaseServices.ObjectEventArgs e)
        => Note(sender as Database, e.DBObject);

    /// <summary>
    /// Erasures go through the same path as appends and edits; Match later records the erased flag
    /// in its log line.
    /// </summary>
    private static void OnErased(object? sender, Autodesk.AutoCAD.DatabaseServices.ObjectErasedEventArgs e)
        => Note(sender as Database, e.DBObject);

    private static void Note(Database? db, DBObject o)
    {
        // With nothing cached there is nothing to invalidate, so events cost almost nothing;
        // hatches are ignored.
        if (db is null || o is not Entity ent || o is Hatch || Cache.Count == 0)
            return;
        try
        {
            var owner = ent.OwnerId;
            // Entities owned by another database or with no owner are skipped.
            if (owner.IsNull || owner.Database != db) return;
            // If no model space id was recorded, the owner check is skipped.
            if (ModelSpaceIds.TryGetValue(db, out var ms) && owner != ms) return;
            // A layer from another database is deferred to Idle, where it is matched with
            // "PASTECLIP" as the command name.
            if (ent.LayerId.Database != db)
                Recheck.Add((db, ent.ObjectId)); // Idle tra tên layer
            else
                Match(db, ent.Layer, ent.Handle.ToString(), o.GetType().Name, o.IsErased, null);
        }
        catch (Exception e) { Log.Info($"Theo dõi số liệu bề mặt: {e.Message}"); }
        // HookIdle runs even after a caught error, but it only attaches when Pending or Recheck
        // has work.
        HookIdle();
    }

    private static void HookIdle()
    {
        // The Idle handler is attached only when work exists and it is not already attached.
        if ((Pending.Count > 0 || Recheck.Count > 0) && !_idleHooked)
        {
            _idleHooked = true;
            Autodesk.AutoCAD.ApplicationServices.Core.Application.Idle += OnIdle;
        }
    }

    // So layer/handle của thực thể với định nghĩa các bề mặt đang giữ trong bộ nhớ của bản vẽ.
    private static void Match(Database db, string layer, string handle, string type, bool erased, string? command)
    {
        // quiet is computed once per call, from the first cached entry in this database with its
        // command, and is then used for every entry.
        bool? quiet = null;
        foreach (var entry in Cache)
        {
            // Databases are matched by their unmanaged pointer.
            if (entry.Key.Doc.Database.UnmanagedObject != db.UnmanagedObject)
                continue;
            var cmd = command ?? entry.Key.Doc.CommandInProgress;
            quiet ??= SurfaceStaleNotice.IsQuiet(cmd, layer);
            // An entry already pending needs nothing more when this change is quiet or it is
            // already marked for notice.
            if (Pending.Contains(entry.Key) && (quiet.Value || Notify.Contains(entry.Key)))
                continue; // đã đánh dấu + việc cần báo xong
            var def = entry.Value.Definition;
            // Point layers also match their name plus "_LOC", and layer names ignore case.
            // Boundary and hole handles compare exactly, while added handles ignore case.
            bool hit = def.PointLayers.Any(l => string.Equals(l, layer, StringComparison.OrdinalIgnoreCase) || string.Equals(l + "_LOC", layer, StringComparison.OrdinalIgnoreCase))
                       || def.BreaklineLayers.Any(l => string.Equals(l, layer, StringComparison.OrdinalIgnoreCase))
                       || def.BoundaryHandle == handle || def.HoleHandles.Contains(handle)
                       || def.AddedHandles.Contains(handle, StringComparer.OrdinalIgnoreCase);
            if (!hit)
                continue;
            // Logged only on the first hit before the next Idle pass, to avoid one line per edited
            // entity.
            if (!Pending.Contains(entry.Key))
                Log.Info($"Bề mặt {entry.Key.Name}: số liệu nguồn đổi — {type} layer \"{layer}\" handle {handle}{(erased ? " (xóa)" : "")}, lệnh {cmd}");
            Pending.Add(entry.Key);
            // A quiet change still forgets the surface at Idle, but it raises no stale notice.
            if (!quiet.Value) Notify.Add(entry.Key);
        }
    }

    /// <summary>
    /// Runs from OnIdle, outside the event callback, where opening a transaction is allowed.
    /// </summary>
    private static void RunRecheck()
    {
        if (Recheck.Count == 0) return;
        // The list is copied and cleared first; if processing throws, OnIdle clears anything added
        // meanwhile.
        var batch = Recheck.ToList();
        Recheck.Clear();
        foreach (var grp in batch.GroupBy(x => x.Db))
        {
            Database db = grp.Key;
            if (db.IsDisposed) continue;
            // The open-close transaction opens each entity only for reading its layer and handle.
            using var tr = db.TransactionManager.StartOpenCloseTransaction();
            foreach (var (_, id) in grp)
            {
                if (id.IsNull || !id.IsValid || id.Database != db) continue;
                // Erased objects are opened too, so deleting pasted entities still invalidates the
                // surfaces that used them.
                var e = tr.GetObject(id, OpenMode.ForRead, true) as Entity;
                if (e is null) continue;
                if (e.LayerId.Database != db) continue; // layer thuộc database khác: bỏ qua
                Match(db, e.Layer, e.Handle.ToString(), e.GetType().Name, e.IsErased, "PASTECLIP");
            }
            // Committing ends the read-only transaction normally; nothing is changed.
            tr.Commit();
        }
    }

    /// <summary>
    /// UiGuard.Run wraps the handler, so an error here does not escape into the AutoCAD Idle event.
    /// </summary>
    private static void OnIdle(object? sender, EventArgs e) => UiGuard.Run("cập nhật bộ nhớ bề mặt", () =>
    {
        // Lệnh AutoCAD vẫn chạy ⇒ số liệu còn đổi tiếp: CHỜ lệnh xong, xử lý ở vòng idle kế.
        if (!string.IsNullOrEmpty(Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument?.CommandInProgress)) return;
        // The handler stays attached while any command runs in the active document, so work waits
        // for the command to finish. Once idle, it detaches until Note attaches it again.
        Autodesk.AutoCAD.ApplicationServices.Core.Application.Idle -= OnIdle; // trả hẳn, tránh nhồi Idle
        _idleHooked = false;
        // Recheck runs first because it can add entries to Pending and Notify that this pass must
        // handle.
        try { RunRecheck(); }
        catch (Exception e) { Recheck.Clear(); Log.Info($"Theo dõi số liệu bề mặt (xem lại đối tượng dán): {e.Message}"); }
        foreach (var key in Pending.ToList())
        {
            // A surface may already be gone, for example forgotten earlier in this loop as a
            // composite of another. It is skipped and gets no stale notice.
            if (!Cache.ContainsKey(key)) continue;
            // Forget also drops composites built on this source, so they rebuild along with it.
            Forget(key.Doc, key.Name); // cả bề mặt ghép dựng trên nguồn này: ghép cũng phải dựng lại theo
            Log.Info($"Bề mặt {key.Name}: số liệu nguồn vừa đổi — lần dùng sau dựng lại.");
            if (Notify.Contains(key))
            {
                // Only surfaces in Notify go to the stale list and the command line.
                MarkStale(key.Doc, key.Name);
                try { key.Doc.Editor.WriteMessage($"\n{SurfaceStaleNotice.Message(key.Name)}\n"); }
                catch (Exception e) { Log.Info($"Báo bề mặt cũ: {e.Message}"); }
            }
        }
        // Both sets are cleared after the pass, so each change is handled once.
        Pending.Clear();
        Notify.Clear();
    });
}
