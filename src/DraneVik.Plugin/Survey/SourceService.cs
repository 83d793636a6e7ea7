/*
 * Survey points tied to their source field books. Collect reads the linked cos points of the
 * drawing; Compute solves a stored book against the control-point catalogue (the book's own
 * catalogue entries left out); BuildPlan pairs every linked point with its recalculated position;
 * Apply moves, relabels and unlinks the points of a plan in one undo step; Attach links existing
 * cos points to a book by name and distance; DrawWithPrompts stores a field book in the drawing
 * and draws its solved points as linked cos points without doubling them. Also: how many linked
 * points hang on a set of control stations (so a station change can offer a recalculation), and
 * the request, made when a station changed in a drawing set to recalculate by itself, that the
 * next recalculation runs without asking.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using DraneVik.Plugin.Core;
using DraneVik.Plugin.Features.OpenPit;
using DraneVik.Plugin.Features.Survey.Logic;

namespace DraneVik.Plugin.Features.Survey;

public static class SourceService
{
    private static readonly HashSet<Database> AutoApply = new();

    /// <summary>Người sửa / người lưu ghi vào nhật ký sổ.</summary>
    public static string User => Environment.UserName;

    /// <summary>Số điểm đo (có liên kết nguồn) được cos từ một trong các trạm <paramref name="stations"/>.</summary>
    public static int CountFromStations(Database db, IReadOnlyCollection<string> stations)
    {
        var names = new HashSet<string>(stations.Select(s => s.Trim()), StringComparer.OrdinalIgnoreCase);
        // The setups of each book that stand on, or sight back to, one of the stations.
        var setups = new HashSet<(string Book, int Setup)>();
        foreach (SourceBook book in SourceStore.List(db))
        {
            FieldBook fb = SourceRecalc.Working(book.Original(), book.Edits, out _);
            for (int i = 0; i < fb.Stations.Count; i++)
                if (SourceRecalc.Watched(new FieldBook { Stations = { fb.Stations[i] } }).Overlaps(names))
                    setups.Add((book.Id, i));
        }
        if (setups.Count == 0) return 0;
        int n = 0;
        using (Transaction tr = db.TransactionManager.StartOpenCloseTransaction())
        {
            foreach (ObjectId id in (BlockTableRecord)tr.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(db), OpenMode.ForRead))
                if (tr.GetObject(id, OpenMode.ForRead) is Entity e && SourceLink.Read(e) is { } link && setups.Contains((link.BookId, link.Setup)))
                    n++;
            tr.Commit();
        }
        return n;
    }

    /// <summary>Lần tính lại kế tiếp của bản vẽ chạy luôn, không hỏi.</summary>
    public static void RequestAutoApply(Database db) => AutoApply.Add(db);

    /// <summary>Có yêu cầu tính lại tự động đang chờ không (và xóa yêu cầu).</summary>
    public static bool TakeAutoApply(Database db) => AutoApply.Remove(db);

    /// <summary>
    /// Điểm cos có nguồn đo trong <paramref name="ids"/> (null = cả model space). copies: bản sao
    /// (mang mã của điểm gốc) — coi như điểm thường; plain: điểm cos không có nguồn đo.
    /// </summary>
    public static List<LinkedPoint> Collect(Database db, IEnumerable<ObjectId>? ids, out int copies, out int plain)
    {
        var list = new List<LinkedPoint>();
        copies = plain = 0;
        using var tr = db.TransactionManager.StartOpenCloseTransaction();
        ids ??= ((BlockTableRecord)tr.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(db), OpenMode.ForRead)).Cast<ObjectId>();
        foreach (ObjectId id in ids)
        {
            if (id.IsErased || tr.GetObject(id, OpenMode.ForRead, false, true) is not BlockReference br || !CosPointBlock.IsCos(br, tr)) continue;
            var link = SourceLink.Read(br);
            if (link is null) { plain++; continue; }
            if (SourceLink.IsCopy(br, link)) { copies++; continue; }
            list.Add(new LinkedPoint(id, link, br.Position.X, br.Position.Y, br.Position.Z,
                CosPointBlock.Attr(br, tr, CosPointBlock.TagStt), br.Layer));
        }
        tr.Commit();
        return list;
    }

    /// <summary>Toạ độ của danh mục mốc theo tên (tên trùng: lấy mốc đầu).</summary>
    private static Dictionary<string, (double? N, double? E, double? H)> Known(IEnumerable<ControlPoint> catalog) =>
        catalog.GroupBy(c => c.Name.Trim(), StringComparer.OrdinalIgnoreCase)
            .ToDictionary(g => g.Key, g => ((double?)g.First().N, (double?)g.First().E, g.First().H), StringComparer.OrdinalIgnoreCase);

    /// <summary>Tính sổ nguồn theo danh mục mốc; mốc do chính sổ ghi vào danh mục không dùng làm điểm gốc.</summary>
    public static SourceComputation Compute(SourceBook book, IReadOnlyList<ControlPoint> catalog) =>
        SourceRecalc.Run(book, Known(catalog), SourceRecalc.Produced(book.Name, catalog.Select(c => (c.Name, c.Note))));

    /// <summary>
    /// Kế hoạch tính lại: mỗi điểm cos có nguồn (trong <paramref name="scope"/>, null = cả bản vẽ)
    /// với vị trí tính lại từ sổ (<paramref name="work"/> = sổ đang sửa, null = sổ đã lưu).
    /// Điểm của sổ đã xoá vào Orphans.
    /// </summary>
    public static SourcePlan BuildPlan(Database db, IReadOnlyCollection<ObjectId>? scope, IReadOnlyList<ControlPoint> catalog,
        IReadOnlyDictionary<string, SourceBook>? work)
    {
        var plan = new SourcePlan();
        var books = work ?? SourceStore.List(db).ToDictionary(b => b.Id);
        var links = Collect(db, scope, out var copies, out var plain);
        plan.Copies = copies;
        plan.Plain = plain;
        foreach (var p in links)
        {
            if (!books.TryGetValue(p.Link.BookId, out var book)) { plan.Orphans.Add(p); continue; }
            if (!plan.Computations.TryGetValue(book.Id, out var comp))
            {
                plan.Books[book.Id] = book;
                plan.Computations[book.Id] = comp = Compute(book, catalog);
                plan.Warnings.AddRange(comp.Warnings);
            }
            var s = comp.Find(p.Link.Setup, p.Link.Target);
            var c = new SourceChange(s.Target, s.Station, p.X, p.Y, p.Z, s.E, s.N, s.H,
                s.Ok ? null : s.Problem ?? "thiếu toạ độ");
            plan.Items.Add(new SourcePlanItem(p, s, c, book.Name));
        }
        return plan;
    }

    /// <summary>
    /// Áp kế hoạch vào bản vẽ (một lần U): dời điểm về vị trí tính, đổi tên / trạng thái cao độ,
    /// gỡ liên kết điểm của sổ đã xoá. Điểm dời tay giữ nguyên trừ khi <paramref name="restoreHand"/>.
    /// <paramref name="only"/>: chỉ các điểm này (null = cả kế hoạch). <paramref name="note"/> ghi vào
    /// nhật ký các sổ có điểm dời.
    /// </summary>
    public static SourceApplyResult Apply(Document doc, SourcePlan plan, bool restoreHand, IReadOnlyCollection<ObjectId>? only, string? note)
    {
        var db = doc.Database;
        int moved = 0, relabeled = 0, hand = 0, problems = 0, noHeight = 0, orphans = 0;
        var perBook = new Dictionary<string, int>();
        int decimals = CosAutoUpdater.SettingsOf(doc).Decimals;
        using (doc.LockDocument())
        using (CosAutoUpdater.Suspend(db))
        using (var tr = db.TransactionManager.StartTransaction())
        {
            SourceLink.EnsureRegApp(db, tr);
            var layers = new Dictionary<string, ObjectId>();
            ObjectId Layer(string name) => layers.TryGetValue(name, out var l) ? l : layers[name] = SurfaceDrawer.EnsureLayer(db, tr, name, 2);
            foreach (var it in plan.Items.Where(i => only is null || only.Contains(i.P.Id)))
            {
                if (!it.S.Ok) { problems++; continue; }
                if (it.HandMoved && !restoreHand) { hand++; continue; }
                var br = (BlockReference)tr.GetObject(it.P.Id, OpenMode.ForWrite, false, true);
                double x = it.S.E!.Value, y = it.S.N!.Value, z = it.S.H ?? br.Position.Z;
                if (it.C.Changed || it.HandMoved)
                {
                    br.TransformBy(Matrix3d.Displacement(new Point3d(x, y, z) - br.Position));
                    CosPointBlock.WriteLabels(br, tr, db, z, decimals);
                    CosPointBlock.SetState(br, x, y, CosStatus.Ok);
                    moved++;
                    perBook[it.P.Link.BookId] = perBook.TryGetValue(it.P.Link.BookId, out var k) ? k + 1 : 1;
                }
                var state = it.NoHeight ? SourceState.NoHeight : SourceState.Measured;
                if (it.Relabel)
                {
                    foreach (ObjectId aid in br.AttributeCollection)
                        if (tr.GetObject(aid, OpenMode.ForWrite, false, true) is AttributeReference a && a.Tag == CosPointBlock.TagStt)
                            a.TextString = it.S.Target;
                    br.LayerId = Layer(it.NoHeight ? SourceLink.NoHeightLayer : CosPointBlock.DefaultLayer);
                    CosPointBlock.SyncTextLayer(br, tr);
                    relabeled++;
                }
                if (it.NoHeight) noHeight++;
                SourceLink.SetState(br, it.P.Link, state);
            }
            foreach (var o in plan.Orphans.Where(o => only is null || only.Contains(o.Id)))
            {
                SourceLink.Clear((Entity)tr.GetObject(o.Id, OpenMode.ForWrite, false, true));
                orphans++;
            }
            tr.Commit();
        }
        if (perBook.Count > 0)
            using (doc.LockDocument())
                foreach (var (id, n) in perBook)
                    if (plan.Books.TryGetValue(id, out var b) && SourceStore.Find(db, id) is { } stored)
                    {
                        stored.Log.Add(new SourceLogEntry { At = DateTime.Now, By = User,
                            Text = $"Tính lại theo nguồn đo: dời {n} điểm cos" + (note is null ? "." : $" ({note}).") });
                        SourceStore.Save(db, stored);
                    }
        return new SourceApplyResult(moved, relabeled, hand, problems, noHeight, orphans);
    }

    /// <summary>
    /// Gắn nguồn đo của sổ <paramref name="book"/> cho điểm cos cũ cùng tên (STT) nằm cách vị trí
    /// tính từ sổ không quá <paramref name="cap"/> m. Không dời điểm. far: điểm trùng tên nhưng xa
    /// hơn ngưỡng; has: điểm đã có nguồn; noHeight: điểm sổ không tính được cao độ. Trả số điểm đã gắn.
    /// </summary>
    public static int Attach(Document doc, SourceBook book, IReadOnlyList<ObjectId> picked, IReadOnlyList<ControlPoint> catalog,
        double cap, out List<string> far, out int has, out List<string> noHeight)
    {
        far = new List<string>();
        noHeight = new List<string>();
        has = 0;
        var solved = Compute(book, catalog).Points.Values.Where(p => p.Ok).ToLookup(p => p.Target.Trim(), StringComparer.OrdinalIgnoreCase);
        var db = doc.Database;
        int n = 0;
        using (doc.LockDocument())
        using (CosAutoUpdater.Suspend(db))
        using (var tr = db.TransactionManager.StartTransaction())
        {
            SourceLink.EnsureRegApp(db, tr);
            foreach (var id in picked)
            {
                if (tr.GetObject(id, OpenMode.ForRead, false, true) is not BlockReference br || !CosPointBlock.IsCos(br, tr)) continue;
                if (SourceLink.Read(br) is { } link && !SourceLink.IsCopy(br, link)) { has++; continue; }
                var stt = CosPointBlock.Attr(br, tr, CosPointBlock.TagStt).Trim();
                if (stt.Length == 0 || !solved.Contains(stt)) continue;
                var s = solved[stt].OrderBy(p => Dist(p, br.Position)).First();
                if (s.H is null) { noHeight.Add(stt); continue; }
                if (Dist(s, br.Position) > cap) { far.Add(stt); continue; }
                br.UpgradeOpen();
                SourceLink.Write(br, book.Id, s.Setup, s.OriginalTarget, SourceState.Measured);
                n++;
            }
            tr.Commit();
        }
        return n;

        static double Dist(SourceSolved s, Point3d p) => Math.Sqrt(Math.Pow(s.E!.Value - p.X, 2) + Math.Pow(s.N!.Value - p.Y, 2));
    }

    /// <summary>
    /// Lưu sổ vào bản vẽ (sổ cùng nội dung đã lưu thì dùng lại) rồi vẽ điểm cos có liên kết nguồn
    /// cho mọi điểm tính được: điểm đã vẽ từ sổ này thì cập nhật, không nhân đôi; điểm cũ của sổ nay
    /// không tính được thì xoá. via: câu nói sổ nào đã dùng; src: sổ nguồn trong bản vẽ.
    /// </summary>
    public static SourceDrawResult DrawWithPrompts(Document doc, FieldBook fb, out string via, out SourceBook? src)
    {
        var db = doc.Database;
        var catalog = SurveyStore.ListPoints(db);
        var hash = SourceCodec.Hash(SourceCodec.Json(fb));
        var book = SourceStore.List(db).FirstOrDefault(b => b.Hash == hash);
        if (book is null)
        {
            book = SourceBook.Create(fb, DateTime.Now, User, Known(catalog));
            using (doc.LockDocument()) SourceStore.Save(db, book);
            via = $" Đã lưu sổ {book.Name} vào bản vẽ.";
        }
        else via = $" Sổ {book.Name} đã lưu trong bản vẽ (ngày {book.ImportedAt:dd/MM/yyyy}) — vẽ lại theo sổ đã lưu.";
        src = book;
        var comp = Compute(book, catalog);
        var old = Collect(db, null, out _, out _).Where(p => p.Link.BookId == book.Id)
            .GroupBy(p => (p.Link.Setup, p.Link.Target.Trim().ToUpperInvariant())).ToDictionary(g => g.Key, g => g.First());
        var cos = CosAutoUpdater.SettingsOf(doc);
        int inserted = 0, updated = 0, noHeight = 0, problems = 0, erased = 0;
        using (doc.LockDocument())
        using (CosAutoUpdater.Suspend(db))
        using (var tr = db.TransactionManager.StartTransaction())
        {
            SourceLink.EnsureRegApp(db, tr);
            var def = CosPointBlock.Ensure(db, tr, cos.Decimals);
            CosAutoUpdater.KnownDefinition(db, def);
            var layer = SurfaceDrawer.EnsureLayer(db, tr, CosPointBlock.DefaultLayer, 2);
            var noZ = SurfaceDrawer.EnsureLayer(db, tr, SourceLink.NoHeightLayer, 1);
            var ms = (BlockTableRecord)tr.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(db), OpenMode.ForWrite);
            foreach (var (key, s) in comp.Points)
            {
                if (!s.Ok) { problems++; if (old.TryGetValue(key, out var gone)) { tr.GetObject(gone.Id, OpenMode.ForWrite, false, true).Erase(); erased++; } continue; }
                double x = s.E!.Value, y = s.N!.Value, z = s.H ?? 0;
                var state = s.H is null ? SourceState.NoHeight : SourceState.Measured;
                if (s.H is null) noHeight++;
                BlockReference br;
                if (old.TryGetValue(key, out var p))
                {
                    br = (BlockReference)tr.GetObject(p.Id, OpenMode.ForWrite, false, true);
                    br.TransformBy(Matrix3d.Displacement(new Point3d(x, y, z) - br.Position));
                    CosPointBlock.WriteLabels(br, tr, db, z, cos.Decimals);
                    CosPointBlock.SetState(br, x, y, CosStatus.Ok);
                    updated++;
                }
                else
                {
                    br = CosPointBlock.Insert(db, tr, ms, def, s.H is null ? noZ : layer, x, y, z, s.Target, s.Code,
                        cos.TextHeight, cos.Decimals, cos.ShowStt, cos.ShowCode);
                    inserted++;
                }
                SourceLink.Write(br, book.Id, s.Setup, s.OriginalTarget, state);
            }
            tr.Commit();
        }
        return new SourceDrawResult(inserted, updated, noHeight, problems, erased);
    }

    /// <summary>Câu báo kết quả vẽ điểm cos theo nguồn đo.</summary>
    public static string Describe(SourceDrawResult r) =>
        $"Đã vẽ {r.Inserted} điểm cos mới có nguồn đo" + (r.Updated > 0 ? $", cập nhật {r.Updated} điểm đã vẽ" : "")
        + (r.NoHeight > 0 ? $", {r.NoHeight} điểm thiếu cao độ (layer {SourceLink.NoHeightLayer})" : "")
        + (r.Problems > 0 ? $", {r.Problems} điểm không tính được" : "")
        + (r.OldErased > 0 ? $", xoá {r.OldErased} điểm cũ của sổ nay không tính được" : "") + ".";
}
