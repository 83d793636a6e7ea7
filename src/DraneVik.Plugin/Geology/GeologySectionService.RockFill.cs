/*
 * Builds one rock hatch inside a section frame and returns its net area. The hatch is built either
 * from a picked closed curve or from loops traced around a clicked point. Both entry points lock
 * the document, get closed boundaries, compute the area divided by f.K and encode a pipe-separated
 * label. They then add the boundaries as temporary entities on RockLayer, call Fill, erase the
 * temporaries, send the hatch to the bottom of the draw order, erase the replaced entity and
 * commit. Every failure sets LastError and returns false before dh.Commit. Chains links exploded
 * region edges into loops by matching endpoints.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using DraneVik.Plugin.Core;
using DraneVik.Plugin.Features.Geology.Logic;
using DraneVik.Plugin.Features.OpenPit;

namespace DraneVik.Plugin.Features.Geology;

public static partial class GeologySectionService
{
    // Tô vùng từ một đường kín: chép phẳng đường ấy lên layer DC-MC_NHAM_THACH, tô theo bản chép rồi xóa bản chép; đưa mảng tô xuống dưới cùng, xóa nét cũ khi sửa. Diện tích trả qua area.
    public static bool FillFromCurve(Document doc, GeoSectionFrame f, ObjectId curveId, RockCode rc, string label, ISet<string> substituted, out double area, ObjectId replace = default)
    {
        // Outputs are reset first, so every false return leaves area at 0 with a message in
        // LastError.
        area = 0; LastError = "";
        using var _ = doc.LockDocument();
        var db = doc.Database;

        Curve island;
        string tag;
        // This transaction only reads the source curve, so the source is never modified; the
        // flattened copy and the handle are taken out before it commits.
        using (var tr = db.TransactionManager.StartOpenCloseTransaction())
        {
            // ObjectId tươi tại lúc tô (người dùng có thể đã xóa đường đó giữa lúc vẽ)
            if (curveId.IsNull || curveId.IsErased || tr.GetObject(curveId, OpenMode.ForRead) is not Curve cv) { LastError = "đường kín nguồn không còn trong bản vẽ"; return false; }
            if (!IsClosed(cv)) { LastError = "đường đã chọn không kín"; return false; }
            island = Flatten(cv);
            tag = cv.Handle.ToString();
            tr.Commit();
        }
        if (island == null) { LastError = "không chép phẳng được đường đã chọn"; return false; }
        // Area is measured on the flattened copy and divided by f.K, the factor that FillRegion
        // also uses to scale the frame area; a drawn area of 2000 with K = 2 gives 1000.
        area = CurveArea(island) / f.K;
        var inv = CultureInfo.InvariantCulture;
        var ext = island.GeometricExtents;
        // The centre is the bounding-box midpoint converted by f.ToSz; for a concave outline this
        // point can fall outside the fill.
        var (cx, cz) = f.ToSz((ext.MinPoint.X + ext.MaxPoint.X) / 2, (ext.MinPoint.Y + ext.MaxPoint.Y) / 2); // tâm hatch = tâm khung bao của đường
        var nm = label.Replace('|', '/').Trim(); // tên / ghi chú không được chứa '|'
        // Label fields are section tag plus RegionMark plus code, name, centre s, centre z, area
        // and the source handle after "H:". Numbers use invariant culture, so the decimal
        // separator stays '.' whatever the locale.
        using var dh = new DrawHelper(db, $"{f.SectionTag}{RegionMark}{rc.Code}|{nm}|{cx.ToString("0.###", inv)}|{cz.ToString("0.###", inv)}|{area.ToString("0.####", inv)}|H:{tag}");
        dh.Layer(RockLayer, 8 /* xám */, LineWeight.ByLineWeightDefault);
        var oid = dh.Add(island, RockLayer).ObjectId; // đường chép làm biên tô; xóa sau
        // A scale of zero or less falls back to 1000.
        var h = Fill(dh, new[] { new ObjectIdCollection { oid } }, RockLayer, rc, f.Scale > 0 ? f.Scale : 1000, substituted);
        // The temporary copy is erased whether or not Fill succeeded, so a failed fill leaves no
        // stray boundary.
        DrawHelper.Erase(dh.Tr, oid);
        if (h == null) { LastError = "AutoCAD không dựng được mảng tô theo đường này (đường tự cắt nhau?)"; return false; }
        // Moving the hatch to the bottom of its owner's draw order keeps lines and text drawn over
        // it visible.
        var owner = (BlockTableRecord)dh.Tr.GetObject(h.OwnerId, OpenMode.ForRead);
        ((DrawOrderTable)dh.Tr.GetObject(owner.DrawOrderTableId, OpenMode.ForWrite)).MoveToBottom(new ObjectIdCollection { h.ObjectId });
        // The old entity is erased only after the new hatch exists, so a failed edit keeps it.
        DrawHelper.Erase(dh.Tr, replace); // sửa: xóa nét giao cũ
        dh.Commit();
        return true;
    }

    // Tô vùng kín quanh điểm bấm: dò biên trong khung (đường thường + REGION), ghép các vòng rồi Fill; diện tích thực trả qua area
    public static bool FillRegion(Document doc, GeoSectionFrame f, Point3d seed, RockCode rc, string label, ISet<string> substituted, out double area, ObjectId replace = default)
    {
        area = 0;
        LastError = "";
        using var _ = doc.LockDocument();
        var db = doc.Database;
        // Item2 is the area AutoCAD reports, used for the frame check and the net area. Item3 is
        // measured from the curves and only decides ordering.
        var rings = new List<(List<List<Curve>>, double, double)>(); // mỗi đảo: các vòng nét, diện tích, diện tích đo theo nét
        var (objects, curves) = TraceInFrame(doc, f, seed); // đối tượng và đường bao dò được quanh điểm bấm trong khung
        // When reading Area throws, the island counts as 0 instead of aborting the fill.
        double AreaOf(Curve cf) { try { return Math.Abs(cf.Area); } catch (Autodesk.AutoCAD.Runtime.Exception) { return 0; } }
        foreach (var o in objects)
        {
            if (o is Curve cr) rings.Add((new List<List<Curve>> { new List<Curve> { cr } }, AreaOf(cr), CurvesArea(new[] { cr }))); // đường thường = một đảo
            else
            {
                if (o is Region rg)
                {
                    var subs = new DBObjectCollection();
                    // Exploding gives the region's edge curves, which Chains joins into loops; the
                    // region itself is disposed below.
                    rg.Explode(subs);
                    var allC = subs.OfType<Curve>().ToList();
                    rings.Add((Chains(allC), Math.Abs(rg.Area), CurvesArea(allC))); // mỗi REGION ghép các vòng rời làm một đảo
                }
                // Only non-curve objects are disposed here, because curves are kept as boundaries.
                o.Dispose();
            }
        }
        // Các đường bao dò được, mỗi đường một đảo
        foreach (var ci in curves)
        {
            rings.Add((new List<List<Curve>> { new List<Curve> { ci } }, AreaOf(ci), CurvesArea(new[] { ci })));
        }
        DraneVik.Plugin.Core.Log.Info($"Tô vùng {f.Line}: {curves.Count} đảo, dò biên {objects.Count} đối tượng ({string.Join(", ", objects.Select(x => x.GetType().Name))}), " +
            $"diện tích {string.Join(" / ", rings.Select(x => x.Item2.ToString("0.##", CultureInfo.InvariantCulture)))}");
        if (rings.Count == 0) { LastError = "không dò được vùng kín quanh điểm bấm"; return false; }
        // After this sort, rings[0] is treated as the outer island.
        rings = rings.OrderByDescending(x => x.Item3).ToList(); // đảo lớn nhất trước
        var maxArea = f.Length * (f.Top - f.Bottom) * f.K; // diện tích khung
        // This rejects a trace that leaked into nearly the whole frame. For example, length 100,
        // top 50, bottom 0 and K 1 give 5000, so an island of 4600 (at least 4500) is refused.
        // Every traced curve is disposed, since none will be added.
        if (rings[0].Item2 >= maxArea * 0.9) { LastError = $"vùng dò được chiếm {rings[0].Item2 / maxArea:0%} khung — đường bao chưa khép trên các layer làm biên" + (f.External ? $" ({string.Join(", ", ExistingSectionService.LoadBoundaryLayers(db))}); thêm layer chứa đường bao trong ZALDELIA_DC_NHANMC" : ""); foreach (var r in rings) foreach (var ring in r.Item1) foreach (var c in ring) c.Dispose(); return false; }
        // The loops of all islands go into one list, and each loop is passed to Fill as its own
        // boundary set.
        var all = rings.SelectMany(x => x.Item1.Count == 0 ? new List<List<Curve>>() : x.Item1).ToList();
        if (all.Count == 0) { LastError = "không dò được vùng kín quanh điểm bấm"; return false; }
        var inv = CultureInfo.InvariantCulture;
        var (cx, cz) = f.ToSz(seed.X, seed.Y); // tâm vùng = điểm bấm
        var nm = label.Replace('|', '/').Trim(); // tên / ghi chú không được chứa '|'
        all = all.OrderByDescending(l => CurvesArea(l)).ToList(); // vòng lớn nhất dựng trước
        // Net area treats the other islands as holes in the largest: an outer island of 500 with
        // others of 80 and 20 gives 400, then this is divided by f.K.
        area = (rings[0].Item2 - rings.Skip(1).Sum(x => x.Item2)) / f.K; // diện tích thực = đảo lớn nhất − các đảo còn lại
        // Unlike FillFromCurve, the centre is the clicked point and the label carries no "H:"
        // handle.
        using var dh = new DrawHelper(db, $"{f.SectionTag}{RegionMark}{rc.Code}|{nm}|{cx.ToString("0.###", inv)}|{cz.ToString("0.###", inv)}|{area.ToString("0.####", inv)}");
        dh.Layer(RockLayer, 8 /* xám */, LineWeight.ByLineWeightDefault);
        // Each loop becomes one ObjectIdCollection, in the largest-first order set above.
        var ids = all.Select(l => { var oc = new ObjectIdCollection(); foreach (var c in l) oc.Add(dh.Add(c, RockLayer).ObjectId); return oc; }).ToList(); // nạp mọi vòng; xóa sau khi Fill
        var h = Fill(dh, ids, RockLayer, rc, f.Scale > 0 ? f.Scale : 1000, substituted);
        // All temporary loops are erased whatever Fill returned.
        foreach (var oc in ids) foreach (ObjectId o in oc) DrawHelper.Erase(dh.Tr, o);
        if (h == null) { LastError = "AutoCAD không dựng được mảng tô từ đường bao dò được"; return false; }
        var owner = (BlockTableRecord)dh.Tr.GetObject(h.OwnerId, OpenMode.ForRead);
        ((DrawOrderTable)dh.Tr.GetObject(owner.DrawOrderTableId, OpenMode.ForWrite)).MoveToBottom(new ObjectIdCollection { h.ObjectId });
        DrawHelper.Erase(dh.Tr, replace); // sửa: xóa nét giao cũ
        dh.Commit();
        return true;
    }

    // Ghép nét thành các chuỗi vòng theo điểm đầu–cuối (sai số theo độ lớn tọa độ)
    static List<List<Curve>> Chains(List<Curve> parts)
    {
        var ok = new List<List<Curve>>();
        var rest = new List<Curve>(parts);
        // Tolerance scales with the farthest start point from the origin: coordinates near 500000
        // give 0.5, while small drawings keep 1e-6.
        double tol = 1e-6 * Math.Max(1, parts.Count == 0 ? 1 : parts.Max(c => c.StartPoint.DistanceTo(Point3d.Origin)));
        while (rest.Count > 0)
        {
            var chain = new List<Curve> { rest[0] };
            rest.RemoveAt(0);
            var start = chain[0].StartPoint;
            var end = chain[0].EndPoint;
            bool grow = true;
            // Growth stops when the end returns to the start or when no remaining curve touches
            // it; an open chain is still kept.
            while (grow && end.DistanceTo(start) > tol)
            {
                grow = false;
                for (int i = 0; i < rest.Count; i++)
                {
                    var c = rest[i];
                    // A curve joins by either end; on a reversed match the new end is its start
                    // point, and the curve itself is not reversed.
                    if (c.StartPoint.DistanceTo(end) <= tol) end = c.EndPoint;
                    else if (c.EndPoint.DistanceTo(end) <= tol) end = c.StartPoint;
                    else continue;
                    chain.Add(c);
                    rest.RemoveAt(i);
                    grow = true;
                    // The scan restarts from index 0 because rest has just shrunk.
                    break;
                }
            }
            // Each input curve ends up in exactly one chain.
            ok.Add(chain);
        }
        return ok;
    }

}
