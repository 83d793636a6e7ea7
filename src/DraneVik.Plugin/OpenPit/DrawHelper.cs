/*
 * Draws entities into model space through one transaction that each instance opens and keeps open,
 * and tags every entity it adds with Xdata so groups can later be found and erased. Add is the
 * single exit for drawing: Poly, Text and Hatch build the entity and then call Add, which reads
 * the current Tag and SnapPoint at that moment. Changing those properties between calls therefore
 * tags later entities differently. Callers must call Commit before Dispose, because disposing an
 * AutoCAD transaction that was not committed aborts everything drawn through it. The static
 * helpers open their own transactions to scan, erase and read polylines, and to convert vertices
 * and elevation between WCS and a plan polyline's OCS.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using DraneVik.Plugin.Core;
using DraneVik.Plugin.Features.Layers;
using DraneVik.Plugin.Features.OpenPit;
using DraneVik.Plugin.Features.OpenPit.Logic;
using DraneVik.Plugin.Features.Survey.Logic;

namespace DraneVik.Plugin.Features.OpenPit;

/// <summary>
/// Tạo layer, style chữ và entity trong model space, gắn Xdata “nhãn mục” để dò lại hoặc xoá nguyên cụm.
/// </summary>
public sealed class DrawHelper : IDisposable
{
    /// <summary>
    /// Used both as the registered application name and as the first Xdata value. TagOf reads only
    /// Xdata stored under this name, so entities tagged under any other name are never found by
    /// Collect.
    /// </summary>
    public const string App = "ZALDELIA";
    /// <summary>
    /// Style chữ cho mọi chữ ZALDELIA vẽ thêm. Phông Arial có sẵn trên máy,
    /// không phụ thuộc vào phông dự phòng thay đổi theo từng phiên bản AutoCAD — đừng dùng "Standard".
    /// </summary>
    public const string TextStyleName = "ZALDELIA_ARIAL";

    private readonly Database _db;
    private readonly Transaction _tr;
    private readonly BlockTableRecord _ms;
    /// <summary>
    /// Per-instance cache of layer ids by name, so LayerService.EnsureStandard runs at most once
    /// per name. Later calls with the same name ignore their color and line weight arguments.
    /// </summary>
    private readonly Dictionary<string, ObjectId> _layers = [];

    /// <summary>
    /// The RegApp is registered before any Add, because Xdata under an unregistered application
    /// name is rejected. The text style is ensured here so that Text can assign it without another
    /// lookup.
    /// </summary>
    public DrawHelper(Database db, string tag)
    {
        _db = db;
        Tag = tag;
        _tr = db.TransactionManager.StartTransaction();
        _ms = (BlockTableRecord)_tr.GetObject(
            ((BlockTable)_tr.GetObject(db.BlockTableId, OpenMode.ForRead))[BlockTableRecord.ModelSpace],
            OpenMode.ForWrite);
        EnsureRegApp(db, _tr);
        TextStyle = EnsureTextStyle(db, _tr);
    }

    public Transaction Tr => _tr;
    public Database Db => _db;
    /// <summary>
    /// Written as the 1000 string on every Add. It has a setter so one helper can draw several
    /// groups under different tags in the same transaction.
    /// </summary>
    public string Tag { get; set; }

    /// <summary>
    /// Điểm chân ghi thêm vào Xdata (mã 1011) của mỗi entity vẽ sau đó. Null = không ghi.
    /// </summary>
    public Point3d? SnapPoint { get; set; }

    public ObjectId TextStyle { get; }

    /// <summary>
    /// Tạo (nếu chưa có) style chữ ZALDELIA trên phông Arial và trả id. Gọi trong giao dịch đang ghi.
    /// </summary>
    public static ObjectId EnsureTextStyle(Database db, Transaction tr)
    {
        var styles = (TextStyleTable)tr.GetObject(db.TextStyleTableId, OpenMode.ForRead);
        // An existing style is returned unchanged, even if its font is no longer Arial.
        if (styles.Has(TextStyleName)) return styles[TextStyleName];

        // The table is opened for read and upgraded only when a record must be added, so repeated
        // calls on a drawing that already has the style need no write access.
        styles.UpgradeOpen();
        var style = new TextStyleTableRecord
        {
            Name = TextStyleName,
            // typeface "Arial", không bold/italic/charset
            Font = new Autodesk.AutoCAD.GraphicsInterface.FontDescriptor("Arial", false, false, 0, 0),
        };
        var id = styles.Add(style);
        tr.AddNewlyCreatedDBObject(style, true);
        return id;
    }

    /// <summary>
    /// Returns the cached id when present; otherwise the assignment expression both stores and
    /// returns the id from EnsureStandard.
    /// </summary>
    public ObjectId Layer(string name, short color = 7, LineWeight lw = LineWeight.ByLineWeightDefault, LineWeight? lineWeight = null)
        => _layers.TryGetValue(name, out var id)
            ? id
            : _layers[name] = LayerService.EnsureStandard(_db, _tr, name, color, lineWeight ?? lw);

    /// <summary>
    /// Bật hiện layer nếu nó đang TẮT hoặc ĐÓNG BĂNG. Trả tên trạng thái cũ ("tắt" / "đóng băng" /
    /// "tắt, đóng băng"); null = layer không có hoặc đang hiện. Layer bị khoá giữ nguyên.
    /// Gọi trong giao dịch đang ghi.
    /// </summary>
    public string? ShowLayer(string name)
    {
        var lt = (LayerTable)_tr.GetObject(_db.LayerTableId, OpenMode.ForRead);
        if (!lt.Has(name)) return null;
        var layer = (LayerTableRecord)_tr.GetObject(lt[name], OpenMode.ForRead);
        if (!layer.IsOff && !layer.IsFrozen) return null;
        // Null operands concatenate as empty strings. For example, a layer that is both off and
        // frozen gives "tắt" + ", " + "đóng băng", and a layer that is only frozen gives "đóng
        // băng".
        var was = (layer.IsOff ? "tắt" : null) +
                  ((layer.IsOff && layer.IsFrozen) ? ", " : null) +
                  (layer.IsFrozen ? "đóng băng" : null);
        // Upgrades to write only when a change is needed. The lock state is never read or changed.
        layer.UpgradeOpen();
        layer.IsOff = false;
        if (layer.IsFrozen) layer.IsFrozen = false;
        return was;
    }

    /// <summary>Thêm entity vào không gian model, gán layer + Xdata nhãn (dò lại khi load).</summary>
    public T Add<T>(T e, string layer, short? color = null) where T : Entity
    {
        e.LayerId = Layer(layer);
        // The color is overridden only when one is given; otherwise the entity keeps whatever
        // color it already has.
        if (color is short c) e.Color = Autodesk.AutoCAD.Colors.Color.FromColorIndex(Autodesk.AutoCAD.Colors.ColorMethod.ByAci, c);
        _ms.AppendEntity(e);
        _tr.AddNewlyCreatedDBObject(e, true);
        // The Xdata layout is 1001 app name, 1000 Tag, then an optional 1011 world point. TagOf
        // returns the first 1000 value, so Tag must stay the first string in the buffer.
        using var rb = new ResultBuffer(new TypedValue(1001, App), new TypedValue(1000, Tag));
        if (SnapPoint is Point3d snap) rb.Add(new TypedValue(1011, snap));
        e.XData = rb;
        return e;
    }

    public Polyline Poly(IEnumerable<(double X, double Y)> pts, string layer, bool closed = false, short? color = null, double width = 0,
        bool? close = null, short? colorIndex = null, double? weight = null)
    {
        closed = close ?? closed;
        color = colorIndex ?? color;
        width = weight ?? width;
        var pl = new Polyline();
        int i = 0;
        // Vertices are added in sequence order with zero bulge and the same width at both ends. An
        // empty sequence still appends a polyline with no vertices.
        foreach (var (x, y) in pts) pl.AddVertexAt(i++, new Point2d(x, y), 0, width, width);
        pl.Closed = closed;
        return Add(pl, layer, color);
    }

    public DBText Text(string s, double x, double y, double h, string layer,
        TextHorizontalMode hm = TextHorizontalMode.TextLeft,
        TextVerticalMode vm = TextVerticalMode.TextBase,
        double rotation = 0, short? color = null,
        TextHorizontalMode? horiz = null, TextVerticalMode? vert = null, short? colorIndex = null)
    {
        hm = horiz ?? hm;
        vm = vert ?? vm;
        color = colorIndex ?? color;
        var t = new DBText { TextString = s, Height = h, Rotation = rotation, HorizontalMode = hm, VerticalMode = vm,
            TextStyleId = TextStyle };
        var p = new Point3d(x, y, 0);
        t.Position = p;
        // For any alignment other than left/baseline, AutoCAD positions text by AlignmentPoint, so
        // both points are set to the same coordinates.
        if (hm != TextHorizontalMode.TextLeft || vm != TextVerticalMode.TextBase)
            t.AlignmentPoint = p;   // căn khác trái-chân thì vị trí lấy theo AlignmentPoint
        Add(t, layer, color);
        // Runs after Add, so the text is already in the drawing when its geometry is recomputed
        // from the alignment point.
        if (hm != TextHorizontalMode.TextLeft || vm != TextVerticalMode.TextBase)
            t.AdjustAlignment(_db);
        return t;
    }

    /// <summary>
    /// Holds the style id and width factor, built on the first AsNumber call. Until then,
    /// NumberWidth reads the width once into _numberWidth without creating any style.
    /// </summary>
    private (ObjectId Style, double WidthF)? _number;
    // Bề rộng chữ bảng số khi chưa dựng style (đọc một lần).
    private double? _numberWidth;
    public double NumberWidth => _number?.WidthF ?? (_numberWidth ??= NumberFont.Load().Width);
    public DBText AsNumber(DBText t)
    {
        // The style is created lazily inside this helper's transaction, so it is kept only if
        // Commit runs.
        _number ??= (NumberFont.Style(_db, _tr, null), NumberFont.Load().Width);
        NumberFont.Apply(t, _db, _number.Value.Style, _number.Value.WidthF);
        return t;
    }

    /// <summary>
    /// Tô hatch trong vùng khép kín <paramref name="ring"/>. Biên tạm được xoá sau khi tạo loop.
    /// Null khi ít hơn 3 đỉnh hoặc AutoCAD từ chối loop.
    /// </summary>
    public Hatch? Hatch(IReadOnlyList<(double X, double Y)> ring, string layer,
        string pattern, double scale, short? color = null)
    {
        // Returns before anything is drawn, so a ring with fewer than three points leaves the
        // drawing untouched.
        if (ring.Count < 3) return null;
        // The ring is drawn as a temporary closed polyline on the same layer and used as the outer
        // loop.
        var mep = Poly(ring, layer, closed: true);
        var h = new Hatch();
        // The hatch is appended before its pattern and loop are set.
        Add(h, layer, color);
        h.SetHatchPattern(HatchPatternType.PreDefined, pattern);
        // The scale is skipped for SOLID; every other pattern uses the given scale.
        if (pattern != "SOLID")
            h.PatternScale = scale;
        try
        {
            h.AppendLoop(HatchLoopTypes.Outermost, new ObjectIdCollection { mep.ObjectId });
            h.EvaluateHatch(true);
        }
        catch (Autodesk.AutoCAD.Runtime.Exception) { h.Erase(); mep.Erase(); return null; }
        // The boundary is erased only after EvaluateHatch has computed the fill from it.
        mep.Erase(); // biên tạm, hatch không cần giữ
        return h;
    }

    public void Commit() => _tr.Commit();
    /// <summary>
    /// Dispose without a prior Commit aborts every entity, layer and style created by this
    /// instance.
    /// </summary>
    public void Dispose() => _tr.Dispose();

    // ---------- Tiện ích dùng chung ----------
    /// <summary>Xoá mọi hình gắn nhãn. Trả số hình đã xoá.</summary>
    public static int Clear(Database db, string tag) => Clear(db, t => t == tag);

    /// <summary>Xoá hình có nhãn thoả vị từ (hình trên layer khoá cũng bị xoá).</summary>
    public static int Clear(Database db, Func<string, bool> match)
    {
        // Collect and Erase run in separate transactions. The return value is the count of matched
        // ids, not the count that Erase actually erased.
        var ids = Collect(db, match);
        Erase(db, ids);
        return ids.Count;
    }

    /// <summary>Id hình trong model space có nhãn thoả vị từ.</summary>
    public static List<ObjectId> Collect(Database db, Func<string, bool> match)
    {
        var ids = new List<ObjectId>();
        // The total is the database-wide ApproxNumObjects, so the progress count is only an
        // estimate of the model-space entries stepped through.
        using var progress = new ScanProgress("ZALDELIA: tìm hình đã vẽ", db.ApproxNumObjects);
        using var tr = db.TransactionManager.StartOpenCloseTransaction();
        foreach (ObjectId id in (BlockTableRecord)tr.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(db), OpenMode.ForRead))
        {
            progress.Step();
            // Erased objects are skipped, and forceOpenOnLockedLayer is true, so entities on
            // locked layers are still read. Non-entities are skipped.
            if (tr.GetObject(id, OpenMode.ForRead, false, true) is not Entity e) continue;
            var t = TagOf(e);
            // Entities without Xdata under App give a null tag and are excluded before the
            // predicate is called.
            if (t != null && match(t)) ids.Add(id);
        }
        tr.Commit();
        return ids;
    }

    /// <summary>Xoá entity theo id, bỏ qua id đã xoá/không tồn tại.</summary>
    public static int Erase(Database db, IEnumerable<ObjectId> ids)
    {
        int n = 0;
        using var tr = db.TransactionManager.StartTransaction();
        foreach (var id in ids)
        {
            // Null or already-erased ids are skipped. Opening with forceOpenOnLockedLayer true is
            // what lets entities on locked layers be erased, and n counts only real erasures.
            if (id.IsNull || id.IsErased) continue;
            if (tr.GetObject(id, OpenMode.ForWrite, false, true) is Entity e) { e.Erase(); n++; }
        }
        tr.Commit();
        return n;
    }

    /// <summary>Xoá entity trong transaction đang dựng (không mở giao dịch riêng như
    /// <see cref="Erase(Database, IEnumerable{ObjectId})"/>). Bỏ qua id rỗng/đã xoá.</summary>
    public static void Erase(Transaction tr, ObjectId id)
    {
        // Nothing is committed here; the caller's transaction decides whether the erase is kept.
        if (id.IsNull || id.IsErased) return;
        if (tr.GetObject(id, OpenMode.ForWrite, false, true) is Entity e) e.Erase();
    }

    /// <summary>Vị trí bảng (Table) mang nhãn, null nếu không thấy.</summary>
    public static Point3d? TablePosition(Database db, string tag)
    {
        using var tr = db.TransactionManager.StartTransaction();
        var ms = (BlockTableRecord)tr.GetObject(
            ((BlockTable)tr.GetObject(db.BlockTableId, OpenMode.ForRead))[BlockTableRecord.ModelSpace],
            OpenMode.ForRead);
        Point3d? p = null;
        foreach (ObjectId id in ms)
        {
            if (tr.GetObject(id, OpenMode.ForRead, false, true) is not Table tb) continue;
            // Stops at the first Table with a matching tag in model-space order; any later
            // duplicates are ignored.
            if (TagOf(tb) == tag) { p = tb.Position; break; }
        }
        tr.Commit();
        return p;
    }

    /// <summary>Đỉnh của polyline, đã bung các phần cong (xem Densify).</summary>
    public static List<(double X, double Y)>? PolyXy(Polyline pl)
    {
        int n = pl.NumberOfVertices;
        var pts = Enumerable.Range(0, n).Select(i => pl.GetPoint3dAt(i)).Select(p => (p.X, p.Y)).ToList();
        var b = Enumerable.Range(0, n).Select(i => pl.GetBulgeAt(i)).ToList();
        // Bulges are negated when the normal points toward -Z, so arcs keep their true turning
        // direction in plan coordinates.
        double flip = pl.Normal.Z < 0 ? -1 : 1;
        // The closed flag is passed so that the closing segment's bulge is expanded as well.
        return PolyArc.Densify(pts, b.Select(v => flip * v).ToList(), pl.Closed, 0.08726646259971647); // bước bung cung 5°
    }

    /// <summary>
    /// Đỉnh (X,Y) của polyline, polyline 2D/3D hoặc đoạn thẳng; cung được bung thành đoạn.
    /// Bỏ các đỉnh sinh ra khi làm trơn (curve-fit ở 2D, control ở 3D). Bulge đảo dấu khi
    /// pháp tuyến hướng -Z. Null nếu entity không thuộc các kiểu trên.
    /// </summary>
    public static List<(double X, double Y)>? Xy(Entity e, Transaction tr)
    {
        switch (e)
        {
            case Polyline pl:
                return PolyXy(pl);

            case Polyline2d p2:
                // Uses the same sign rule and the same arc step as PolyXy. Positions are taken
                // through p2.VertexPosition, and the bulges come from the same filtered vertex
                // list.
                double flip2 = p2.Normal.Z < 0 ? -1 : 1;
                var verts = p2.Cast<ObjectId>().Select(v =>
                    (Vertex2d)tr.GetObject(v, OpenMode.ForRead)).Where(v => v.VertexType != Vertex2dType.CurveFitVertex).ToList();
                return PolyArc.Densify(verts.Select(p2.VertexPosition).Select(w => (w.X, w.Y)).ToList(),
                    verts.Select(v => flip2 * v.Bulge).ToList(), p2.Closed, 0.08726646259971647);

            case Polyline3d p3:
                // 3D vertices carry no bulge, so no arcs are expanded. Only the vertices that are
                // not control vertices are kept.
                return p3.Cast<ObjectId>().Select(v => (PolylineVertex3d)tr.GetObject(v, OpenMode.ForRead))
                    .Where(v => v.VertexType != Vertex3dType.ControlVertex)
                    .Select(v => (v.Position.X, v.Position.Y)).ToList();

            case Line l:
                // đoạn thẳng: 2 đỉnh, không cần bung cung
                return [(l.StartPoint.X, l.StartPoint.Y), (l.EndPoint.X, l.EndPoint.Y)];

            default:
                return null;
        }
    }

    /// <summary>
    /// Pháp tuyến có coi là dọc trục Z (polyline nằm trên mặt bằng) hay không.
    /// </summary>
    public static bool IsPlan(Vector3d normal)
        => PlanPolyline.IsPlanNormal(normal.X, normal.Y, normal.Z);

    /// <summary>
    /// Đỉnh + bulge + bề rộng của polyline theo WCS; ngược lại là <see cref="SetPlanVertices"/>.
    /// </summary>
    public static List<PlanVertex> PlanVertices(Polyline pl)
    {
        // Widths are copied unchanged; only the bulge passes through PlanPolyline.Bulge with the
        // sign of the normal.
        double sign = PlanPolyline.Sign(pl.Normal.Z);
        var list = new List<PlanVertex>(pl.NumberOfVertices);
        for (int i = 0; i < pl.NumberOfVertices; i++)
        {
            var p = pl.GetPoint3dAt(i);
            list.Add(new PlanVertex(p.X, p.Y, PlanPolyline.Bulge(pl.GetBulgeAt(i), sign),
                pl.GetStartWidthAt(i), pl.GetEndWidthAt(i)));
        }
        return list;
    }

    /// <summary>
    /// Viết lại đỉnh theo WCS: chuyển sang OCS, ghi đè đỉnh cũ, thêm đỉnh thiếu và xoá đỉnh thừa.
    /// Polyline không nằm ngang thì báo lỗi cho người dùng.
    /// </summary>
    public static void SetPlanVertices(Polyline pl, IReadOnlyList<PlanVertex> v)
    {
        // Refuses a tilted polyline, because a plan X/Y could not be written into its OCS.
        if (!IsPlan(pl.Normal))
            throw new UserException("Polyline không nằm ngang (pháp tuyến nghiêng so với trục Z) — không ghi được toạ độ theo mặt bằng.");
        double sign = PlanPolyline.Sign(pl.Normal.Z);
        int old = pl.NumberOfVertices;
        for (int i = 0; i < v.Count; i++)
        {
            var (x, y) = PlanPolyline.ToOcs(v[i].X, v[i].Y, sign);
            var p = new Point2d(x, y);
            double bulge = PlanPolyline.Bulge(v[i].Bulge, sign);
            // The first min(old, count) vertices are overwritten in place and the rest are
            // appended. For example, 2 old vertices and 4 new ones means indices 0 and 1 are set,
            // then 2 and 3 are added.
            if (i < old)
            {
                pl.SetPointAt(i, p);
                pl.SetBulgeAt(i, bulge);
                pl.SetStartWidthAt(i, v[i].StartWidth);
                pl.SetEndWidthAt(i, v[i].EndWidth);
            }
            else pl.AddVertexAt(i, p, bulge, v[i].StartWidth, v[i].EndWidth);
        }
        // Removes from the end downward so the remaining indices stay valid. For example, 5 old
        // vertices and 3 new ones removes index 4, then index 3. An empty list removes every
        // vertex.
        for (int i = pl.NumberOfVertices - 1; i >= v.Count && i >= 0; i--) pl.RemoveVertexAt(i);
    }

    /// <summary>
    /// Cao độ WCS của polyline nằm ngang. Null nếu không phải polyline/polyline 2D nằm ngang.
    /// </summary>
    public static double? ElevationWcs(Entity e)
    {
        switch (e)
        {
            // Only lightweight and 2D polylines whose normal IsPlan accepts are handled. The
            // stored elevation is converted using the sign of the normal's Z.
            case Polyline pl when IsPlan(pl.Normal): return PlanPolyline.Elevation(pl.Elevation, PlanPolyline.Sign(pl.Normal.Z));
            case Polyline2d p2 when IsPlan(p2.Normal): return PlanPolyline.Elevation(p2.Elevation, PlanPolyline.Sign(p2.Normal.Z));
            default: return null;
        }
    }

    /// <summary>Đặt cao độ WCS; false khi không phải polyline/polyline 2D nằm ngang.</summary>
    public static bool SetElevationWcs(Entity e, double z)
    {
        switch (e)
        {
            // Mirrors ElevationWcs, so writing back a value that was just read keeps the same WCS
            // height. The entity must already be open for write.
            case Polyline pl when IsPlan(pl.Normal):
                pl.Elevation = PlanPolyline.Elevation(z, PlanPolyline.Sign(pl.Normal.Z)); return true;
            case Polyline2d p2 when IsPlan(p2.Normal):
                p2.Elevation = PlanPolyline.Elevation(z, PlanPolyline.Sign(p2.Normal.Z)); return true;
            default: return false;
        }
    }

    /// <summary>
    /// Đỉnh của entity tìm theo handle (chuỗi hex). Null nếu handle rỗng, không tìm thấy hoặc lỗi.
    /// </summary>
    public static List<(double X, double Y)>? XyByHandle(Database db, string handle)
    {
        if (string.IsNullOrEmpty(handle)) return null;
        using var tr = db.TransactionManager.StartTransaction();
        List<(double X, double Y)>? xy = null;
        try
        {
            // The handle string is parsed as base 16. An AutoCAD exception while looking up or
            // reading the entity leaves xy null, and the transaction is committed in both cases.
            var id = db.GetObjectId(false, new Handle(Convert.ToInt64(handle, 16)), 0);
            if (!id.IsNull && !id.IsErased
                && tr.GetObject(id, OpenMode.ForRead) is Entity e)
                xy = Xy(e, tr);
        }
        catch (Autodesk.AutoCAD.Runtime.Exception) { }
        tr.Commit();
        return xy;
    }

    public static string? TagOf(Entity e)
    {
        // Returns the first 1000 string stored under App and ignores the 1011 point. It returns
        // null when the entity has no Xdata for App.
        using var rb = e.GetXDataForApplication(App);
        if (rb == null) return null;
        foreach (var tv in rb)
            if (tv.TypeCode == 1000) return (string)tv.Value;
        return null;
    }

    // Đăng ký RegApp cho Xdata, dùng chung Core.Xd.EnsureApp.
    private static void EnsureRegApp(Database db, Transaction tr) => Core.Xd.EnsureApp(db, tr, App);
}
