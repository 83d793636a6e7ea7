/*
 * Finds points that carry an elevation in model space or a selection: Z-valued points, survey
 * blocks, other blocks with an elevation, measured points and elevation texts. Texts that match a
 * point's elevation are attached to it as labels. A chooser then decides which points stay. Every
 * point it rejects, with its labels, moves to a companion layer named after its own layer plus the
 * suffix, and that layer is created switched off. Restore moves them back, recreating the source
 * layer if needed, then erases the companion layers that nothing references any more.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DraneVik.Plugin.Features.OpenPit;
using DraneVik.Plugin.Features.OpenPit.Logic;
using DraneVik.Plugin.Features.Survey.Logic;
using DraneVik.Plugin.Core;
using Autodesk.AutoCAD.Colors;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Runtime;
using Autodesk.AutoCAD.ApplicationServices;
using Exception = Autodesk.AutoCAD.Runtime.Exception;

namespace DraneVik.Plugin.Features.Survey;

/// <summary>
/// Lọc điểm ẩn (mục 6c): layer gốc + "_LOC" rồi OFF để ngoài vùng hiện — dữ liệu vẫn còn, 6d trả lại.
/// Thuật toán tách riêng: khoảng thưa theo ngưỡng (<see cref="PointThinning"/>) hoặc theo lưới.
/// </summary>
public static class ThinService
{
    /// <summary>
    /// Distance thins with PointThinning.Keep and Grid with PointThinning.KeepGrid; both get the
    /// same threshold.
    /// </summary>
    public enum Mode { Distance, Grid }

    /// <summary>Hậu tố layer điểm bị lọc; bỏ hậu tố khi trả điểm về.</summary>
    public const string Suffix = "_LOC";
    /// <summary>Mặc định khi giữ đỉnh nối gãy: đỉnh đổi hướng ≥ 15° mới giữ.</summary>
    public const double BreakAngle = 15.0;

    /// <summary>
    /// Total is the number of scanned items and Kept is how many the chooser kept. Hidden counts
    /// rejected items whose objects all moved; Locked counts rejected items where any move failed.
    /// ByText is set only by Run.
    /// </summary>
    public readonly record struct Result(int Total, int Kept, int Hidden, int Locked, int ByText = 0);

    /// <summary>Lọc theo khoảng cách hoặc lưới; có thể giữ điểm nằm trên đường 3D và đỉnh nối gãy.</summary>
    public static Result Run(Document doc, IReadOnlyList<ObjectId>? ids, double distance,
                             Mode mode = Mode.Distance, bool keepBreaks = false, double breakAngle = BreakAngle,
                             ThinScope scope = ThinScope.All)
    {
        // Summed across every call ThinScopes.Apply makes to the callback, so each scope's text
        // count is included.
        int byText = 0;
        var r = Hide(doc, ids, (items, ms, tr) =>
        {
            // Materialized because it feeds both the segment index and the bend set.
            var lines = Lines3d(ms, tr).ToList();
            var onLine = new SegmentIndex(lines, 0.01, 0);
            // With keepBreaks off or a non-positive angle, the map is empty, so no point is
            // flagged as a bend and its angle stays 0.
            var breaks = keepBreaks && breakAngle > 0 ? BreakSet(lines, breakAngle) : new Dictionary<(long, long), double>();
            // Built in scan order, because Hide pairs the returned flags with items by index; an
            // unmatched lookup leaves the angle at its default 0.
            var pts = items.Select(i => new ThinPoint(i.X, i.Y, i.Z,
                          !onLine.IsEmpty && onLine.OnSegment(i.X, i.Y),
                          breaks.TryGetValue(Key(i.X, i.Y), out var a), a, LabelOf(tr, i))).ToList();
            // The flag array returned here becomes Hide's keep array, so it must match pts in
            // length and order.
            return ThinScopes.Apply(pts, scope, p =>
            {
                bool[] k = mode == Mode.Grid ? PointThinning.KeepGrid(p, distance, out var tcol)
                                             : PointThinning.Keep(p, distance, out tcol);
                byText += tcol;
                return k;
            });
        });
        // Non-destructive copy: Hide returns ByText as 0, and only the text count is replaced.
        return r with { ByText = byText };
    }

    /// <summary>Lọc theo MÃ KHẢO SÁT — cặp với <see cref="Run"/> (khoảng thưa): keepListed = true giữ các mã
    /// trong danh sách, false thì ẩn chúng.</summary>
    public static Result HideByCode(Document doc, IReadOnlyList<ObjectId>? ids, ISet<string> codes,
                                    bool keepListed)
        => Hide(doc, ids, (items, _, _) => items
               .Select(i => codes.Contains(i.Code.Trim()) == keepListed).ToArray());

    /// <summary>Bao nhiêu điểm mỗi mã (mã chữ hoa-thường gộp).</summary>
    public static Dictionary<string, int> CodeCounts(Document doc, IReadOnlyList<ObjectId>? ids)
    {
        // Read-only count, so an open-close transaction with no document lock is enough.
        using var tr = doc.Database.TransactionManager.StartOpenCloseTransaction();
        var ms = (BlockTableRecord)tr.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(doc.Database), OpenMode.ForRead);
        var scan = ids ?? ms.Cast<ObjectId>();
        // Points already on hidden layers are skipped. Texts attached as labels are not counted,
        // while unattached texts count under the empty code. Each group key keeps the casing met
        // first.
        var d = Scan(tr, scan, skipHidden: true).GroupBy(i => i.Code.Trim(), StringComparer.OrdinalIgnoreCase)
                    .ToDictionary(g => g.Key, g => g.Count(), StringComparer.OrdinalIgnoreCase);
        tr.Commit();
        return d;
    }

    /// <param name="choose">kết quả theo THỨ TỰ quét — false = bị lọc.</param>
    private static Result Hide(Document doc, IReadOnlyList<ObjectId>? ids,
                               Func<List<Item>, BlockTableRecord, Transaction, bool[]> choose)
    {
        // Shared by Run and HideByCode: scan, ask the chooser, then move the rejected items inside
        // one locked, committed transaction.
        var db = doc.Database;
        int hidden = 0, locked = 0;
        using (doc.LockDocument())
        using (var tr = db.TransactionManager.StartTransaction())
        {
            var ms = (BlockTableRecord)tr.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(db), OpenMode.ForRead);
            // Không có lựa chọn = toàn bản vẽ.
            var items = Scan(tr, ids ?? ms.Cast<ObjectId>(), skipHidden: true);
            // Returning before Commit leaves nothing written, since nothing has been changed yet.
            if (items.Count == 0) return new Result(0, 0, 0, 0);
            // The chooser must return exactly one flag per item, in scan order; Total is taken
            // from its length.
            var keep = choose(items, ms, tr);
            var lt = (LayerTable)tr.GetObject(db.LayerTableId, OpenMode.ForRead);
            for (int i = 0; i < items.Count; i++)
            {
                if (keep[i]) continue;
                bool ok = true;
                // The point itself goes first, then each attached label. Each object moves to the
                // hidden twin of its own layer. The &= does not short-circuit, so every move is
                // tried even after one fails.
                foreach (var oid in items[i].Labels.Prepend(items[i].Id))
                    ok &= MoveToHidden(tr, lt, (Entity)tr.GetObject(oid, OpenMode.ForRead));
                // An item counts as locked if any one object failed, even when the others did
                // move.
                if (!ok) locked++; else hidden++;
            }
            tr.Commit();
            return new Result(keep.Length, keep.Count(x => x), hidden, locked);
        }
    }

    /// <summary>
    /// Rounds to hundredths, so bend vertices can be matched to points: (100.237, 50.004) becomes
    /// (10024, 5000). Two positions within about a centimetre share a key.
    /// </summary>
    private static (long, long) Key(double x, double y) => ((long)Math.Round(x * 100), (long)Math.Round(y * 100));

    /// <summary>Đỉnh gãy của các đường 3D, khóa theo (X,Y) làm tròn cm — giá trị là độ gấp lớn nhất tại đỉnh.</summary>
    private static Dictionary<(long, long), double> BreakSet(IEnumerable<Breakline> lines, double angle)
    {
        // Maps a rounded vertex position to the sharpest bend angle that PointThinning.BreakTurns
        // reported there.
        var d = new Dictionary<(long, long), double>();
        foreach (var line in lines)
        {
            var pts = line.Points.Select(p => (p.X, p.Y)).ToList();
            // BreakTurns yields vertex indices into pts, paired with their bend angle, and
            // respects whether the line is closed.
            foreach (var (i, sharp) in PointThinning.BreakTurns(pts, line.Closed, angle))
            {
                var k = Key(pts[i].X, pts[i].Y);
                d[k] = d.TryGetValue(k, out var a) ? Math.Max(a, sharp) : sharp;  // hai đường cùng đi qua: giữ độ gấp lớn hơn
            }
        }
        return d;
    }

    /// <summary>
    /// Gives the label's bounding box for thinning. Attached texts win; otherwise the point's own
    /// text is used. A plain point gets an empty box.
    /// </summary>
    private static LabelBox LabelOf(Transaction tr, Item it)
    {
        var box = default(LabelBox);
        // The default box is empty, and Union grows it with each label's extents.
        foreach (var oid in it.Labels) box = box.Union(Extents(tr.GetObject(oid, OpenMode.ForRead) as Entity));
        if (!box.IsEmpty) return box;
        switch (tr.GetObject(it.Id, OpenMode.ForRead))     // điểm tự có chữ: hộp của chính nó
        {
            case DBPoint: return box;                       // điểm thuần: không có hộp chữ
            case DBText or MText: return Extents((Entity)tr.GetObject(it.Id, OpenMode.ForRead));
            case BlockReference br:
                // Survey blocks use only their elevation tags; other blocks use any visible
                // attribute whose text parses as an elevation.
                bool cos = CosPointBlock.IsCos(br, tr);
                foreach (ObjectId aid in br.AttributeCollection)   // chữ cao độ nằm ở thuộc tính
                    if (tr.GetObject(aid, OpenMode.ForRead) is AttributeReference { Invisible: false } at &&
                        !string.IsNullOrWhiteSpace(at.TextString) &&
                        (cos ? (at.Tag is "COS_NGUYEN" or "COS_LE") : ElevationText.TryParse(at.TextString, out _)))
                        box = box.Union(Extents(at));
                return box;
            case Entity other: return Extents(other);
            default: return box;
        }
    }

    /// <summary>
    /// Gives an empty box for null entities and for entities whose GeometricExtents throws, such as
    /// those without geometry.
    /// </summary>
    private static LabelBox Extents(Entity? e)
    {
        if (e == null) return default;
        try
        {
            var x = e.GeometricExtents;                                       // WCS
            return new LabelBox(x.MinPoint.X, x.MinPoint.Y, x.MaxPoint.X, x.MaxPoint.Y);
        }
        catch (Exception) { return default; }
    }

    /// <summary>Quét điểm có cao độ (điểm, block, chữ cao độ); skipHidden bỏ qua layer đã lọc (mục 6c).</summary>
    internal static List<Item> Scan(Transaction tr, IEnumerable<ObjectId> source, bool skipHidden)
    {
        // Texts are collected apart and matched only after every point is known, so a text never
        // misses a point that is scanned later.
        var items = new List<Item>();
        var texts = new List<(ObjectId Owner, double X, double Y, double Z, double H, string Layer)>();
        foreach (var oid in source)
        {
            if (tr.GetObject(oid, OpenMode.ForRead) is not Entity e) continue;
            // Keeps thinning, counting and repeat runs from touching points that are already
            // hidden.
            if (skipHidden && IsHiddenLayer(e.Layer)) continue;
            switch (e)
            {
                // Points at Z 0 are not treated as elevation points and are ignored.
                case DBPoint pt when Math.Abs(pt.Position.Z) > 1e-9:   // điểm có cao độ
                    items.Add(new Item { Id = oid, X = pt.Position.X, Y = pt.Position.Y, Z = pt.Position.Z, Layer = e.Layer });
                    break;
                // Must come before the generic block case, so survey blocks get their number and
                // code.
                case BlockReference r when CosPointBlock.IsCos(r, tr):
                    // STT/MÃ lấy ngay lúc quét.
                    items.Add(new Item { Id = oid, X = r.Position.X, Y = r.Position.Y, Z = r.Position.Z, Layer = e.Layer,
                                         Name = CosPointBlock.Attr(r, tr, "STT"), Code = CosPointBlock.Attr(r, tr, "MA") });
                    break;
                case BlockReference br when HasElevation(br, tr): // block khác có cao độ: điểm chèn hoặc thuộc tính
                    items.Add(new Item { Id = oid, X = br.Position.X, Y = br.Position.Y, Z = Elevation(br, tr), Layer = e.Layer });
                    break;
                // Measured points get their number from CosConverter.ProxyNumber; their code stays
                // empty.
                case Entity m when PointCollector.IsMeasurePoint(m) && PointCollector.TryMeasurePoint(m, out var mp):
                    // điểm đo: toạ độ lấy trực tiếp từ hình học
                    items.Add(new Item { Id = oid, X = mp.X, Y = mp.Y, Z = mp.Z, Layer = e.Layer,
                                         Name = CosConverter.ProxyNumber(m) });
                    break;
                case DBText t when ElevationText.TryParse(t.TextString, out double tz):
                    texts.Add((oid, t.Position.X, t.Position.Y, tz, t.Height, e.Layer));
                    break;
                case MText mt when ElevationText.TryParse(mt.Text, out double mz):
                    texts.Add((oid, mt.Location.X, mt.Location.Y, mz, mt.TextHeight, e.Layer));
                    break;
            }
        }
        // Ghép chữ vào điểm CHỈ khi y HỆT cao độ trong bán kính tỉ lệ chiều cao chữ — không thì để điểm riêng.
        const double groundCell = 5;   // ô lưới 5 m
        // Buckets points into 5 m cells so each text searches only nearby cells. Texts added later
        // as standalone items are not in it, so they never become owners.
        var ground = items.GroupBy(i => ((long)Math.Floor(i.X / groundCell), (long)Math.Floor(i.Y / groundCell)))
                          .ToDictionary(g => g.Key, g => g.ToList());
        foreach (var (oid, x, y, z, h, layer) in texts)
        {
            // Example: height 2.5 gives reach 7.5 and r = 2, a 5×5 block of cells. Height 0.3
            // gives reach 1.5 and r = 1, a 3×3 block.
            double reach = Math.Max(3 * h, 1.5);
            long cx = (long)Math.Floor(x / groundCell), cy = (long)Math.Floor(y / groundCell);
            long r = (long)Math.Ceiling(reach / groundCell);
            var near = new List<Item>();
            for (long i = cx - r; i <= cx + r; i++)
                for (long j = cy - r; j <= cy + r; j++)
                    if (ground.TryGetValue((i, j), out var cell)) near.AddRange(cell);
            // The owner must match the elevation within 0.006 and lie inside the square of
            // half-side reach; the nearest such point wins. Several texts may label one point.
            var owner = near.Where(i => Math.Abs(i.Z - z) <= 0.006 &&   // cùng cao độ (sai số 0,006)
                     Math.Abs(i.X - x) <= reach && Math.Abs(i.Y - y) <= reach)
                   .OrderBy(i => (i.X - x) * (i.X - x) + (i.Y - y) * (i.Y - y)).FirstOrDefault();
            if (owner != null) owner.Labels.Add(oid);   // chữ là nhãn của điểm gần nhất
            else items.Add(new Item { Id = oid, X = x, Y = y, Z = z, Layer = layer });
        }
        return items;
    }

    /// <summary>Di chuyển entity sang layer ẩn “X_LOC” (tạo layer tắt nếu chưa có); BlockReference cos chuyển cả attribute,
    /// block khác chỉ chuyển attribute cùng layer.</summary>
    private static bool MoveToHidden(Transaction tr, LayerTable lt, Entity e)
    {
        // Points on a locked layer are reported as failed and left unchanged.
        var src = (LayerTableRecord)tr.GetObject(e.LayerId, OpenMode.ForRead);
        if (src.IsLocked) return false;
        string name = src.Name + Suffix;
        ObjectId hid;
        // Reuses an existing hidden twin; otherwise it creates one, switched off, with the source
        // layer's colour, linetype and lineweight. A created layer stays even if the move below
        // fails.
        if (lt.Has(name)) hid = lt[name];
        else
        {
            if (!lt.IsWriteEnabled) lt.UpgradeOpen();
            var rec = new LayerTableRecord { Name = name, Color = src.Color, LinetypeObjectId = src.LinetypeObjectId, LineWeight = src.LineWeight,
                IsOff = true, Description = "ZALDELIA CAD: điểm cos bị lọc (quá gần điểm khác) từ layer " + src.Name };
            hid = lt.Add(rec);
            tr.AddNewlyCreatedDBObject(rec, true);
        }

        try
        {
            e.UpgradeOpen();
            if (e is BlockReference br)
            {
                bool cos = CosPointBlock.IsCos(br, tr);
                foreach (ObjectId aid in br.AttributeCollection)
                    if (tr.GetObject(aid, OpenMode.ForRead) is AttributeReference ar && (cos || ar.LayerId == src.ObjectId))
                        ((AttributeReference)tr.GetObject(aid, OpenMode.ForWrite, false, true)).LayerId = hid;
            }
            e.LayerId = hid;
            return true;
        }
        catch (Exception ex)
        {
            Core.Log.Info($"Lọc điểm: không đổi layer {e.GetType().Name} {e.Handle}: {ex.ErrorStatus}");
            return false;
        }
    }

    /// <summary>
    /// A name must be longer than the suffix, so a layer named just "_LOC" is not hidden. The match
    /// ignores case, so "COS_loc" counts too.
    /// </summary>
    public static bool IsHiddenLayer(string layer) => layer.Length > Suffix.Length && layer.EndsWith(Suffix, StringComparison.OrdinalIgnoreCase);

    /// <summary>Layer nguyên bản của một layer ẩn (bỏ hậu tố "_LOC").</summary>
    public static string SourceLayer(string hiddenLayer) => hiddenLayer.Substring(0, hiddenLayer.Length - Suffix.Length);

    /// <summary>Các layer ẩn trong bản vẽ: ObjectId → đang tắt.</summary>
    public static Dictionary<ObjectId, bool> HiddenLayers(Database db)
    {
        var d = new Dictionary<ObjectId, bool>();
        using var tr = db.TransactionManager.StartTransaction();
        foreach (ObjectId oid in (LayerTable)tr.GetObject(db.LayerTableId, OpenMode.ForRead))
            if (tr.GetObject(oid, OpenMode.ForRead) is LayerTableRecord rec && IsHiddenLayer(rec.Name)) d[oid] = rec.IsOff;
        tr.Commit();
        return d;
    }

    /// <summary>
    /// The keys must be layer ids. A layer is opened for write only when its state differs from the
    /// requested one.
    /// </summary>
    public static void SetHiddenLayers(Document doc, IReadOnlyDictionary<ObjectId, bool> off)
    {
        using (doc.LockDocument())
        using (var tr = doc.Database.TransactionManager.StartTransaction())
        {
            foreach (var kv in off)
            {
                var rec = (LayerTableRecord)tr.GetObject(kv.Key, OpenMode.ForRead);
                if (rec.IsOff != kv.Value) { rec.UpgradeOpen(); rec.IsOff = kv.Value; }
            }
            tr.Commit();
        }
    }

    /// <summary>
    /// Counts every model-space entity on a hidden layer, labels included, so it can exceed the
    /// number of hidden points.
    /// </summary>
    public static int HiddenCount(Database db)
    {
        int n = 0;
        using var tr = db.TransactionManager.StartTransaction();
        var ms = (BlockTableRecord)tr.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(db), OpenMode.ForRead);
        foreach (ObjectId oid in ms)
            if (tr.GetObject(oid, OpenMode.ForRead) is Entity e && IsHiddenLayer(e.Layer)) n++;
        tr.Commit();
        return n;
    }

    public readonly record struct RestoreResult(int Restored, int Locked, int LayersRemoved);

    /// <summary>Trả điểm đã lọc về layer gốc. Layer ẩn chỉ bị xoá khi không còn gì dùng: <c>Purge</c> lọc ra layer
    /// không còn tham chiếu → layer còn điểm thì KHÔNG bao giờ bị đụng.</summary>
    public static RestoreResult Restore(Document doc, IReadOnlyList<ObjectId>? ids)
    {
        // Two stages: move entities back and commit, then purge. Purge must see the committed
        // moves to know which layers are now unreferenced.
        var db = doc.Database;
        int moved = 0, locked = 0, purged = 0;
        // Every hidden layer touched is recorded, even if its moves failed; Purge later drops the
        // ones still in use.
        var maybeEmpty = new HashSet<ObjectId>();   // lớp _LOC vừa trống điểm
        using (doc.LockDocument())
        {
            using (var tr = db.TransactionManager.StartTransaction())
            {
                var ms = (BlockTableRecord)tr.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(db), OpenMode.ForRead);
                var lt = (LayerTable)tr.GetObject(db.LayerTableId, OpenMode.ForRead);
                var target = new Dictionary<ObjectId, ObjectId>();      // hidden → source (cache trong transaction)
                foreach (var oid in ids ?? ms.Cast<ObjectId>())
                {
                    if (tr.GetObject(oid, OpenMode.ForRead) is not Entity e || !IsHiddenLayer(e.Layer)) continue;
                    var hid = e.LayerId;
                    maybeEmpty.Add(hid);
                    if (!target.TryGetValue(hid, out var to))
                        target[hid] = to = SourceLayerFor(tr, lt, (LayerTableRecord)tr.GetObject(hid, OpenMode.ForRead));
                    if (to.IsNull || !MoveTo(tr, e, hid, to)) locked++;
                    else moved++;
                }
                tr.Commit();
            }
            if (maybeEmpty.Count > 0)
            {
                using var tr = db.TransactionManager.StartTransaction();
                var oids = new ObjectIdCollection(maybeEmpty.ToArray());
                // Purge removes from the collection every id that is still referenced. Only
                // unreferenced layers stay, and those are erased.
                db.Purge(oids);                                         // chỉ giữ lại layer không còn tham chiếu
                foreach (ObjectId oid in oids)
                {
                    tr.GetObject(oid, OpenMode.ForWrite).Erase();       // chỉ còn lớp trống
                    purged++;
                }
                tr.Commit();
            }
        }
        return new RestoreResult(moved, locked, purged);
    }

    /// <summary>Layer gốc để trả lại; tạo lại nếu đã bị xoá, Null nếu layer ẩn hoặc layer gốc bị khoá.</summary>
    private static ObjectId SourceLayerFor(Transaction tr, LayerTable lt, LayerTableRecord hidden)
    {
        // Null when the hidden layer is locked, or when its source layer exists but is locked.
        if (hidden.IsLocked) return ObjectId.Null;
        string orig = SourceLayer(hidden.Name);
        if (lt.Has(orig))
        {
            var id = lt[orig];
            return ((LayerTableRecord)tr.GetObject(id, OpenMode.ForRead)).IsLocked ? ObjectId.Null : id;
        }
        if (!lt.IsWriteEnabled) lt.UpgradeOpen();
        // A recreated source layer copies colour, linetype and lineweight from the hidden layer
        // but not its off state, so it comes back switched on.
        var rec = new LayerTableRecord { Name = orig, Color = hidden.Color, LinetypeObjectId = hidden.LinetypeObjectId, LineWeight = hidden.LineWeight };
        var nid = lt.Add(rec);
        tr.AddNewlyCreatedDBObject(rec, true);
        return nid;
    }

    /// <summary>Trả entity về layer gốc; BlockReference cos đổi cả attribute, block khác chỉ đổi attribute cùng layer ẩn.</summary>
    private static bool MoveTo(Transaction tr, Entity e, ObjectId from, ObjectId to)
    {
        // Reverse of MoveToHidden. Non-survey blocks move only attributes still on the hidden
        // layer `from`, so attributes the user placed elsewhere stay where they are.
        try
        {
            e.UpgradeOpen();
            if (e is BlockReference br)
            {
                bool cos = CosPointBlock.IsCos(br, tr);
                foreach (ObjectId aid in br.AttributeCollection)
                    if (tr.GetObject(aid, OpenMode.ForRead) is AttributeReference ar && (cos || ar.LayerId == from))
                        ((AttributeReference)tr.GetObject(aid, OpenMode.ForWrite, false, true)).LayerId = to;
            }
            e.LayerId = to;
            return true;
        }
        catch (Exception ex)
        {
            Core.Log.Info($"Trả điểm: không đổi layer {e.GetType().Name} {e.Handle}: {ex.ErrorStatus}");
            return false;
        }
    }

    /// <summary>Các Polyline3d trong model space, mỗi đường một Breakline.</summary>
    private static IEnumerable<Breakline> Lines3d(BlockTableRecord ms, Transaction tr)
    {
        foreach (ObjectId oid in ms)
        {
            // The DXF name is checked before opening any object, to skip most entities cheaply.
            // The type test that follows leaves out other POLYLINE kinds.
            if (oid.ObjectClass.DxfName != "POLYLINE") continue;
            if (tr.GetObject(oid, OpenMode.ForRead) is not Polyline3d pl) continue;
            // Vertex positions in drawing order; closure is kept so bends are measured across the
            // closing vertex.
            var pts = pl.Cast<ObjectId>().Select(v => ((PolylineVertex3d)tr.GetObject(v, OpenMode.ForRead)).Position)
                        .Select(p => new P3(p.X, p.Y, p.Z)).ToList();
            // A line with fewer than 2 vertices has no segment and is dropped.
            if (pts.Count >= 2) yield return new Breakline(pts, pl.Closed);
        }
    }

    /// <summary>
    /// True when the insertion point has a nonzero Z or an attribute parses as an elevation;
    /// Elevation picks which of these to use.
    /// </summary>
    private static bool HasElevation(BlockReference br, Transaction tr)
    {
        if (Math.Abs(br.Position.Z) > 1e-9) return true;                   // điểm chèn có Z
        foreach (ObjectId aid in br.AttributeCollection)
            if (tr.GetObject(aid, OpenMode.ForRead) is AttributeReference ar && ElevationText.TryParse(ar.TextString, out _)) return true;
        return false;
    }

    /// <summary>
    /// Order of preference: survey block Z, a BlockCos pairing, a nonzero insertion Z, then the
    /// first attribute that parses. If none applies, the result is 0.
    /// </summary>
    private static double Elevation(BlockReference br, Transaction tr)
    {
        if (CosPointBlock.IsCos(br, tr)) return br.Position.Z;   // block cos: cao độ ở Z điểm chèn
        if (BlockCos.TryPair(br, tr, out var p)) return p.Z;
        if (Math.Abs(br.Position.Z) > 1e-9) return br.Position.Z;
        foreach (ObjectId aid in br.AttributeCollection)
            if (tr.GetObject(aid, OpenMode.ForRead) is AttributeReference ar && ElevationText.TryParse(ar.TextString, out var z)) return z;
        return 0;
    }

    /// <summary>Một điểm quét được: id, toạ độ, STT/mã, layer và các chữ nhãn đi kèm.</summary>
    internal sealed class Item
    {
        /// <summary>
        /// Name, Code and Layer default to empty strings, so Trim and grouping never see null.
        /// </summary>
        public ObjectId Id;
        public double X, Y, Z;
        public string Name = "", Code = "", Layer = "";
        /// <summary>
        /// Ids of the texts Scan attached to this point; they are hidden, restored and measured
        /// with it.
        /// </summary>
        public readonly List<ObjectId> Labels = new();
    }
}
