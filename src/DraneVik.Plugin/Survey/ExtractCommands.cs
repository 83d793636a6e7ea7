using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using DraneVik.Plugin.Core;
using DraneVik.Plugin.Features.Printing.Logic;
using DraneVik.Plugin.Features.OpenPit.Logic;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;

// ZALDELIA_TD_TRICHVUNG — trích mọi đối tượng nằm trong 1 vùng khoanh (polyline kín) ra 1 file bản vẽ
// .dwg mới, giữ NGUYÊN toạ độ, bằng Database.Wblock(ids, origin). Không sửa bản vẽ gốc.
// Phạm vi: toàn bộ Model-space gốc; lọc nhanh bằng hộp bao vùng rồi dò điểm trong polyline.
// Xong báo trên command line và ghi log (Log.Info).
namespace DraneVik.Plugin.Features.Survey;

public class ExtractCommands
{
    public enum Mode
    {
        Inside,
        Crossing
    }

    public readonly record struct ExtractResult(int Count, int Scanned, int Skipped, string SkippedKinds);

    // Chọn vùng, chọn trong/cắt qua, đặt tên file → ghi + báo + Log.Info.
    [CommandMethod("ZALDELIA_TD_TRICHVUNG")]
    public void Extract()
    {
        CommandGuard.Run("ZALDELIA_TD_TRICHVUNG", (doc, ed) =>
        {
            var peo = new PromptEntityOptions("\nChọn polyline kín bao vùng cần trích: ");
            peo.SetRejectMessage("\nChỉ chọn polyline kín.");
            peo.AddAllowedClass(typeof(Polyline), false);
            peo.AddAllowedClass(typeof(Polyline2d), false);
            peo.AddAllowedClass(typeof(Polyline3d), false);
            var per = ed.GetEntity(peo);
            if (per.Status != PromptStatus.OK) return;

            var pko = new PromptKeywordOptions(
                "\nLấy đối tượng [Trong/Catqua] <Trong>: ", "Trong Catqua") { AllowNone = true };
            var pr = ed.GetKeywords(pko);
            if (pr.Status == PromptStatus.Cancel) return;
            var mode = pr.Status == PromptStatus.OK && pr.StringResult == "Catqua" ? Mode.Crossing : Mode.Inside;

            var baseName = Path.GetFileNameWithoutExtension(doc.Name);
            var dir = Path.GetDirectoryName(doc.Name);
            var initDir = dir != null && dir.Length > 0 && Directory.Exists(dir)
                ? dir
                : Environment.GetFolderPath(Environment.SpecialFolder.Personal);
            var sfd = new Microsoft.Win32.SaveFileDialog
            {
                Title = "Lưu vùng trích ra bản vẽ mới",
                Filter = "Bản vẽ AutoCAD (*.dwg)|*.dwg",
                FileName = baseName + " - trich vung.dwg",
                InitialDirectory = initDir
            };
            if (sfd.ShowDialog() != true) return;
            var path = sfd.FileName;
            // Chỉ VIẾT RA file mới — cấm ghi đè lên chính bản vẽ đang mở, và cũng không ghi đè
            // file đang mở ở chương trình khác.
            if (string.Equals(Path.GetFullPath(path), Path.GetFullPath(doc.Name), StringComparison.OrdinalIgnoreCase))
                throw new UserException("Không ghi đè lên chính bản vẽ đang mở — chọn tên khác.");
            if (PdfTools.IsLocked(path))
                throw new UserException("Tệp \"" + path + "\" đang mở ở chương trình khác (hoặc AutoCAD) — đóng tệp rồi chạy lại.");

            var r = ExtractTo(doc.Database, per.ObjectId, mode, path);
            var msg = $"Đã trích {r.Count:N0} đối tượng ({(mode == Mode.Inside ? "nằm trong vùng" : "trong + cắt qua biên")}) "
                    + $"ra \"{path}\" — giữ nguyên toạ độ.";
            if (r.Skipped > 0)
                // Proxy = đối tượng của chương trình khác; Wblock không sao chép được nó. Báo thẳng
                // số bỏ ra + loại lên command lẫn log — không bỏ sót âm thầm.
                msg += $" Bỏ qua {r.Skipped:N0} đối tượng proxy của chương trình khác không cho sao chép ({r.SkippedKinds}) — "
                     + "muốn giữ chúng thì trích ở máy có cài chương trình đó.";
            ed.WriteMessage("\n[ZALDELIA] " + msg + "\n");
            Log.Info("ZALDELIA_TD_TRICHVUNG: " + msg);
        });
    }

    // Liệt kê vùng khoanh rồi viết đối tượng trong vùng ra bản vẽ mới giữ nguyên toạ độ.
    public static ExtractResult ExtractTo(Database db, ObjectId boundaryId, Mode mode, string path)
    {
        var ids = new ObjectIdCollection();
        int scanned = 0;
        using (var tr = db.TransactionManager.StartTransaction())
        {
            var boundary = (Curve)tr.GetObject(boundaryId, OpenMode.ForRead);
            if (!boundary.Closed && boundary.StartPoint.DistanceTo(boundary.EndPoint) > 1e-6)
                throw new UserException("Đường bao chưa kín — đóng polyline (Close) rồi chạy lại.");
            var poly = Sample(boundary, 64);
            if (poly.Count < 3)
                throw new UserException("Đường bao có dưới 3 đỉnh.");
            // Hộp bao vùng — loại nhanh đối tượng nằm hẳn ngoài.
            var minX = poly.Min(p => p.x);
            var maxX = poly.Max(p => p.x);
            var minY = poly.Min(p => p.y);
            var maxY = poly.Max(p => p.y);
            var ms = (BlockTableRecord)tr.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(db), OpenMode.ForRead);
            foreach (ObjectId id in ms)
            {
                if (id == boundaryId) { ids.Add(id); continue; }            // giữ luôn vùng khoanh
                if (tr.GetObject(id, OpenMode.ForRead) is not Entity e) continue;
                scanned++;
                var probe = Probe(e);
                if (probe.Count == 0) continue;
                if (probe.All(p => p.x < minX || p.x > maxX || p.y < minY || p.y > maxY)) continue;
                var hit = mode == Mode.Inside
                    ? probe.All(p => TinBuilder.PointInPolygon(p.x, p.y, poly))
                    : probe.Any(p => TinBuilder.PointInPolygon(p.x, p.y, poly));
                if (hit) ids.Add(id);
            }
            tr.Commit();
        }
        if (ids.Count <= 1)      // chỉ có mỗi vùng khoanh
            throw new UserException("Không có đối tượng nào trong vùng.");

        // Thử ghi cả danh sách; vướng proxy thì dò đối tượng gây lỗi, rồi lọc proxy không cho sao
        // chép, cuối cùng lọc mọi proxy.
        var keep = ids.Cast<ObjectId>().ToList();
        var kinds = new SortedDictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        if (TryWrite(db, ids, keep, kinds, path, scanned) is { } first) return first;
        if (TryWithoutBlockers(db, ids, keep, kinds, path, scanned, "danh sách gốc") is { } alt1) return alt1;

        var (keep2, kinds2) = Filter(db, ids, allProxies: false);    // bỏ proxy không cho sao chép
        if (TryWrite(db, ids, keep2, kinds2, path, scanned) is { } r2) return r2;
        if (TryWithoutBlockers(db, ids, keep2, kinds2, path, scanned, "sau khi lọc theo cờ sao chép") is { } alt2) return alt2;

        var (keep3, kinds3) = Filter(db, ids, allProxies: true);     // bỏ mọi proxy
        return TryWrite(db, ids, keep3, kinds3, path, scanned)
            ?? throw new UserException(
                "Bản vẽ có dữ liệu proxy của chương trình khác không cho sao chép (gắn vào layer, "
                + "kiểu chữ hoặc từ điển của bản vẽ) — không trích vùng được. Trích ở máy có cài "
                + "chương trình đó, hoặc chép cả bản vẽ rồi xoá phần ngoài vùng.");
    }

    // Mã lỗi Wblock khi vướng proxy. Chỉ mã đó dò tiếp; mã khác lan ra giao diện như cũ.
    private const int ProxyCloneError = 303;

    private static ExtractResult? TryWrite(Database db, ObjectIdCollection ids, List<ObjectId> keep,
        SortedDictionary<string, int> kinds, string path, int scanned)
    {
        try { return Write(db, ids, keep, kinds, path, scanned); }
        catch (Autodesk.AutoCAD.Runtime.Exception ex) when ((int)ex.ErrorStatus == ProxyCloneError) { return null; }
    }

    // Dò đối tượng gây lỗi, viết lại trên tập còn lại; dò không xong thì trả null.
    private static ExtractResult? TryWithoutBlockers(Database db, ObjectIdCollection ids, List<ObjectId> keep,
        SortedDictionary<string, int> kinds, string path, int scanned, string stage)
    {
        var sw = Stopwatch.StartNew();
        var k = new SortedDictionary<string, int>(kinds, StringComparer.OrdinalIgnoreCase);
        var blockers = FindBlockers(db, keep, k);
        Log.Info("ZALDELIA_TD_TRICHVUNG: Wblock vướng proxy (" + stage + ") — dò được "
                 + (blockers == null ? "quá nhiều / quá lâu" : blockers.Count + " đối tượng gây vỡ")
                 + $" ({sw.ElapsedMilliseconds} ms).");
        return blockers == null ? null : TryWrite(db, ids, Without(keep, blockers), k, path, scanned);
    }

    private static (List<ObjectId>, SortedDictionary<string, int>) Filter(Database db,
        ObjectIdCollection ids, bool allProxies)
    {
        var keep = new List<ObjectId>();
        var kinds = new SortedDictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        using var tr = db.TransactionManager.StartTransaction();
        var check = new ProxyCheck(tr, allProxies);
        foreach (ObjectId id in ids)
        {
            var kind = check.Find(tr.GetObject(id, OpenMode.ForRead));
            if (kind != null) Count(kinds, kind);
            else keep.Add(id);
        }
        tr.Commit();
        return (keep, kinds);
    }

    private static void Count(SortedDictionary<string, int> kinds, string kind)
    {
        kinds[kind] = kinds.TryGetValue(kind, out var n) ? n + 1 : 1;
    }

    private static List<ObjectId> Without(List<ObjectId> keep, List<ObjectId> drop)
    {
        var bad = new HashSet<ObjectId>(drop);
        return keep.Where(id => !bad.Contains(id)).ToList();
    }

    private static ExtractResult Write(Database db, ObjectIdCollection ids, List<ObjectId> keep,
        SortedDictionary<string, int> kinds, string path, int scanned)
    {
        if (keep.Count <= 1)    // chỉ còn vùng khoanh — lọc bỏ proxy hết, không có gì để ghi.
            throw new UserException($"Trong vùng chỉ có {ids.Count - keep.Count:N0} đối tượng "
                                    + "proxy của chương trình khác không cho sao chép — không có gì để trích.");
        int written;
        using (var outDb = db.Wblock(new ObjectIdCollection(keep.ToArray()), Point3d.Origin))
        {
            using (var otr = outDb.TransactionManager.StartTransaction())
            {
                var ms = (BlockTableRecord)otr.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(outDb), OpenMode.ForRead);
                written = ms.Cast<ObjectId>().Count();
                otr.Commit();
            }
            outDb.SaveAs(path, DwgVersion.Current);
        }
        // Wblock tự bỏ thêm đối tượng ngoài tập đã lọc: liệt kê cho đủ.
        if (written < keep.Count)
            kinds = new SortedDictionary<string, int>(kinds, StringComparer.OrdinalIgnoreCase)
                { ["AutoCAD tự bỏ khi sao chép"] = keep.Count - written };
        // Count = số đối tượng trong file đã ghi.
        return new ExtractResult(written, scanned, ids.Count - written,
            string.Join(", ", kinds.Select(p => $"{p.Key}: {p.Value:N0}")));
    }

    // Dò đối tượng gây lỗi bằng cách chia đôi từng nhóm (theo loại đối tượng) đến khi Wblock qua
    // hoặc còn 1 đối tượng gây lỗi. Quá 200 đối tượng hoặc 30 s thì trả null để không treo AutoCAD.
    private static List<ObjectId>? FindBlockers(Database db, List<ObjectId> keep,
        SortedDictionary<string, int> kinds)
    {
        var sw = Stopwatch.StartNew();
        var groups = new Dictionary<string, List<ObjectId>>();
        {
            using var tr = db.TransactionManager.StartTransaction();
            foreach (var id in keep)
            {
                var key = tr.GetObject(id, OpenMode.ForRead) is ProxyEntity p
                    ? "proxy " + p.OriginalClassName
                    : id.ObjectClass.DxfName;
                if (!groups.TryGetValue(key, out var g)) groups[key] = g = new List<ObjectId>();
                g.Add(id);
            }
            tr.Commit();
        }

        var found = new List<ObjectId>();
        bool Fails(List<ObjectId> s)
        {
            try { using (db.Wblock(new ObjectIdCollection(s.ToArray()), Point3d.Origin)) { return false; } }
            catch (Autodesk.AutoCAD.Runtime.Exception ex) when ((int)ex.ErrorStatus == ProxyCloneError) { return true; }
        }
        bool Bisect(List<ObjectId> s)
        {
            if (found.Count > 200 || sw.ElapsedMilliseconds > 30_000) return false;   // ngân sách
            if (!Fails(s)) return true;
            if (s.Count == 1) { found.Add(s[0]); return true; }
            var mid = s.Count / 2;
            return Bisect(s.GetRange(0, mid)) && Bisect(s.GetRange(mid, s.Count - mid));
        }
        foreach (var g in groups.Values)
            if (!Bisect(g)) return null;

        using (var tr = db.TransactionManager.StartTransaction())
        {
            foreach (var id in found)
            {
                var n = tr.GetObject(id, OpenMode.ForRead) is ProxyEntity p
                    ? ProxyCheck.Name(p.OriginalClassName, p.ApplicationDescription)
                    : id.ObjectClass.DxfName;
                Count(kinds, n);
            }
            tr.Commit();
        }
        return found;
    }

    // Điểm cần đủ để test trong/cắt qua: điểm chèn, đỉnh, hoặc 4 góc hộp bao.
    private static List<(double x, double y)> Probe(Entity e)
    {
        switch (e)
        {
            case DBPoint dp: return [(dp.Position.X, dp.Position.Y)];
            case DBText t: return [(t.Position.X, t.Position.Y)];
            case MText mt: return [(mt.Location.X, mt.Location.Y)];
            case BlockReference br when br is not Table:
                return [(br.Position.X, br.Position.Y)];
            case Line ln: return [(ln.StartPoint.X, ln.StartPoint.Y), (ln.EndPoint.X, ln.EndPoint.Y)];
            case Curve c: return Sample(c, 16);
            default:
                try
                {
                    var ex = e.GeometricExtents;
                    return [(ex.MinPoint.X, ex.MinPoint.Y), (ex.MaxPoint.X, ex.MinPoint.Y),
                            (ex.MaxPoint.X, ex.MaxPoint.Y), (ex.MinPoint.X, ex.MaxPoint.Y)];
                }
                catch { return new List<(double x, double y)>(); }
        }
    }

    // Rải điểm trên đường cong: Polyline lấy đỉnh + điểm giữa mỗi cung; Polyline2d/3d lấy điểm ở
    // mỗi tham số nguyên; đường cong khác chia đều n đoạn.
    private static List<(double x, double y)> Sample(Curve c, int n)
    {
        var pts = new List<(double x, double y)>();
        try
        {
            if (c is Polyline p)
            {
                // Polyline: đỉnh + điểm giữa mỗi cung (đoạn có bulge).
                for (int i = 0; i < p.NumberOfVertices; i++)
                {
                    var v = p.GetPoint3dAt(i);
                    pts.Add((v.X, v.Y));
                    if (Math.Abs(p.GetBulgeAt(i)) > 1e-9
                        && (i < p.NumberOfVertices - 1 || p.Closed))
                    {
                        var m = p.GetPointAtParameter(i + 0.5);     // điểm giữa cung
                        pts.Add((m.X, m.Y));
                    }
                }
                return pts;
            }
            var t0 = c.StartParam;
            var t1 = c.EndParam;
            if (c is Polyline2d || c is Polyline3d)
            {
                for (double t = t0; t <= t1 + 1e-9; t++)
                {
                    var q = c.GetPointAtParameter(Math.Min(t, t1));
                    pts.Add((q.X, q.Y));
                }
                return pts;
            }
            for (int i = 0; i <= n; i++)
            {
                var q = c.GetPointAtParameter(t0 + (t1 - t0) * i / n);
                pts.Add((q.X, q.Y));
            }
        }
        catch (System.Exception ex)
        {
            // bỏ qua đối tượng, đừng làm hỏng cả lệnh.
            Log.Error($"Không rải điểm được {c.GetType().Name} {c.Handle}", ex);
        }
        return pts;
    }

    // Dò proxy trong đối tượng: chính nó, mục từ điển, blockdef của block, thuộc tính và
    // Extension Dictionary. Trả tên loại proxy tìm được, hoặc null.
    internal sealed class ProxyCheck
    {
        private readonly Transaction _tr;
        private readonly bool _all;
        private const int CloningAllowed = 128;
        private readonly Dictionary<ObjectId, string> _blocks = new Dictionary<ObjectId, string>();

        public ProxyCheck(Transaction tr, bool all)
        {
            _tr = tr;
            _all = all;
        }

        public string Find(DBObject o, int depth = 0)
        {
            if (depth > 16) return null;
            switch (o)
            {
                case ProxyEntity pe:
                    if (_all || (pe.ProxyFlags & CloningAllowed) == 0)
                        return Name(pe.OriginalClassName, pe.ApplicationDescription);
                    break;
                case ProxyObject po:
                    if (_all || (po.ProxyFlags & CloningAllowed) == 0)
                        return Name(po.OriginalClassName, po.ApplicationDescription);
                    break;
                case DBDictionary d:
                    foreach (DBDictionaryEntry it in d)
                    {
                        var v = Open(it.Value);
                        if (v == null) continue;
                        var found = Find(v, depth + 1);
                        if (found != null) return found;
                    }
                    break;
                case BlockReference br:
                    var inBlock = Block(br.BlockTableRecord, depth);
                    if (inBlock != null) return inBlock;
                    if (br.IsDynamicBlock && br.DynamicBlockTableRecord != br.BlockTableRecord)
                    {
                        var inDynamic = Block(br.DynamicBlockTableRecord, depth);
                        if (inDynamic != null) return inDynamic;
                    }
                    foreach (ObjectId aid in br.AttributeCollection)
                    {
                        var at = Open(aid);
                        if (at == null) continue;
                        var inAttr = Find(at, depth + 1);
                        if (inAttr != null) return inAttr;
                    }
                    break;
            }
            if (!o.ExtensionDictionary.IsNull && Open(o.ExtensionDictionary) is { } ext)
                return Find(ext, depth + 1);
            return null;
        }

        // Blockdef chứa proxy → Wblock vướng khi sao chép block tham chiếu nó.
        private string Block(ObjectId def, int depth)
        {
            if (def.IsNull) return null;
            if (_blocks.TryGetValue(def, out var known)) return known;
            _blocks[def] = null;       // chống đệ quy chéo: blockdef tham chiếu lẫn nhau
            string r = null;
            if (Open(def) is BlockTableRecord btr && !btr.IsFromExternalReference)
                foreach (ObjectId id in btr)
                {
                    var en = Open(id);
                    if (en == null) continue;
                    var found = Find(en, depth + 1);
                    if (found != null) { r = found; break; }
                }
            return _blocks[def] = r;
        }

        private DBObject Open(ObjectId id)
        {
            return !id.IsNull && !id.IsErased && id.IsValid
                ? _tr.GetObject(id, OpenMode.ForRead, false)
                : null;
        }

        internal static string Name(string cls, string app)
        {
            if (!string.IsNullOrWhiteSpace(app))
                return cls + " (" + app.Split('\n')[0].Trim() + ")";
            if (!string.IsNullOrWhiteSpace(cls))
                return cls;
            return "proxy";
        }
    }
}
