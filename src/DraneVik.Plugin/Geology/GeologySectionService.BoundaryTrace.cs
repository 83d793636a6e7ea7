/*
 * Traces the rock fill outline of a section frame by copying the visible boundary curves inside
 * the frame, flattened, onto a temporary layer with a closing rectangle. It then hides every other
 * layer, zooms to the frame and runs the editor's boundary trace at a seed point. The largest
 * traced loop becomes the outer ring, and closed copies lying inside it are returned as islands.
 * The layers, copies, temporary layer and view are then restored in a finally block. Separate
 * helpers find and bend seam splines by their section tag and interpolate a borehole's S at a
 * given depth.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using DraneVik.Plugin.Core;
using DraneVik.Plugin.Core.Geometry;
using DraneVik.Plugin.Features.Geology.Logic;
using DraneVik.Plugin.Features.OpenPit;
using DrawingColor = System.Drawing.Color;
using CadPoint = Autodesk.AutoCAD.Geometry.Point3d;

namespace DraneVik.Plugin.Features.Geology;

public static partial class GeologySectionService
{
    /// <summary>Chép phẳng sang layer tạm mọi đường nằm trong khung mặt cắt
    /// dưới hướng nhìn hiện tại, thêm viền khung, rồi gọi TraceBoundary tại
    /// điểm seed. Trả về các đối tượng dò được và các đường kín nằm trọn
    /// trong chuỗi bao lớn nhất (không lồng trong đường kín khác).
    /// Bản sao, layer tạm và hướng nhìn đều được trả lại như cũ.</summary>
    static (List<DBObject> Traced, List<Curve> Islands) TraceInFrame(Document doc, GeoSectionFrame f, Point3d seed)
    {
        Database db = doc.Database;
        Editor ed = doc.Editor;
        // Layers switched off for the trace; the finally block turns only these back on, so layers
        // the user had already turned off stay off.
        var hiddenLayers = new List<ObjectId>();
        // Ids of every temporary copy in append order; the frame rectangle is always appended
        // last, which the island search relies on.
        var copies = new List<ObjectId>();
        ObjectId tempLayerId = ObjectId.Null;
        // Set only when the temporary layer did not exist beforehand, so cleanup never purges a
        // layer the drawing already had.
        bool createdLayer = false;

        using (ViewTableRecord view = ed.GetCurrentView())
        {
            var traced = new List<DBObject>();
            var islands = new List<Curve>();
            double x0 = f.Ox;
            double y0 = f.Oy;
            double x1 = f.Ox + f.Length;
            // Top of the frame: the height Top − Bottom is multiplied by K and added to Oy.
            double y1 = f.Oy + (f.Top - f.Bottom) * f.K;
            try
            {
                using (Transaction tr = db.TransactionManager.StartTransaction())
                {
                    var lt = (LayerTable)tr.GetObject(db.LayerTableId, OpenMode.ForRead);
                    if (lt.Has(TempLayer))
                    {
                        tempLayerId = lt[TempLayer];
                    }
                    else
                    {
                        lt.UpgradeOpen();
                        var rec = new LayerTableRecord { Name = TempLayer };
                        tempLayerId = lt.Add(rec);
                        tr.AddNewlyCreatedDBObject(rec, true);
                        createdLayer = true;
                    }
                    // The temporary layer is forced on, thawed and unlocked so the copies appended
                    // to it are visible to the trace and can be erased later.
                    var temp = (LayerTableRecord)tr.GetObject(tempLayerId, OpenMode.ForWrite);
                    temp.IsOff = false;
                    temp.IsFrozen = false;
                    temp.IsLocked = false;

                    // Mặt cắt ngoài: chỉ lấy các layer biên đã khai báo (kèm ranh đứt gãy).
                    HashSet<string> onlyLayers = f.External
                        ? new HashSet<string>(ExistingSectionService.LoadBoundaryLayers(db).Append(FaultLayer), StringComparer.OrdinalIgnoreCase)
                        : null;
                    // Used only when the frame is not External; then every visible layer except
                    // these is a boundary source.
                    var skipLayers = new HashSet<string>(
                        new[] { GridLayer, HoleLayer, NoteLayer, RockLayer, PlannedLayer, "DC-MC_THAM_DO" },
                        StringComparer.OrdinalIgnoreCase);
                    var sourceLayers = new HashSet<ObjectId>();
                    foreach (ObjectId id in lt)
                    {
                        if (id == tempLayerId) continue;
                        var layer = (LayerTableRecord)tr.GetObject(id, OpenMode.ForRead);
                        // Off or frozen layers never contribute, so the trace follows only what
                        // the user currently sees.
                        if (layer.IsOff || layer.IsFrozen) continue;
                        if (onlyLayers != null ? onlyLayers.Contains(layer.Name) : !skipLayers.Contains(layer.Name))
                            sourceLayers.Add(id);
                    }

                    var ms = (BlockTableRecord)tr.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(db), OpenMode.ForWrite);
                    // Curves whose extents touch a margin of 1% of the frame size are kept. For a
                    // 200-unit frame width, extents ending at x0 − 1.5 still count.
                    double padX = (x1 - x0) * 0.01;
                    double padY = (y1 - y0) * 0.01;
                    var toAdd = new List<Entity>();
                    foreach (ObjectId id in ms)
                    {
                        if (!id.ObjectClass.IsDerivedFrom(Autodesk.AutoCAD.Runtime.RXObject.GetClass(typeof(Curve)))) continue;
                        var curve = tr.GetObject(id, OpenMode.ForRead) as Curve;
                        if (curve == null || !sourceLayers.Contains(curve.LayerId)) continue;
                        Extents3d ext;
                        // Curves that cannot report extents are skipped rather than ending the
                        // whole trace.
                        try
                        {
                            ext = curve.GeometricExtents;
                        }
                        catch (Autodesk.AutoCAD.Runtime.Exception)
                        {
                            continue;
                        }
                        if (ext.MaxPoint.X < x0 - padX || ext.MinPoint.X > x1 + padX
                            || ext.MaxPoint.Y < y0 - padY || ext.MinPoint.Y > y1 + padY)
                            continue;
                        // When TraceOnly is set, it further restricts the copies to the listed
                        // ids.
                        if (TraceOnly != null && !TraceOnly.Contains(id)) continue;
                        Curve flat = Flatten(curve);
                        if (flat != null) toAdd.Add(flat);
                    }

                    // The closed rectangle gives the trace a boundary on all four sides even where
                    // no geological line reaches the frame edge.
                    var frame = new Polyline();
                    foreach (var (x, y) in new[] { (x0, y0), (x1, y0), (x1, y1), (x0, y1) })
                        frame.AddVertexAt(frame.NumberOfVertices, new Point2d(x, y), 0d, 0d, 0d);
                    frame.Closed = true;
                    toAdd.Add(frame);

                    foreach (Entity ent in toAdd)
                    {
                        ent.SetDatabaseDefaults(db);
                        // Every copy goes on the temporary layer, because that is the only layer
                        // left on during the trace.
                        ent.LayerId = tempLayerId;
                        copies.Add(ms.AppendEntity(ent));
                        tr.AddNewlyCreatedDBObject(ent, true);
                    }

                    // Tắt mọi layer khác để TraceBoundary chỉ thấy bản chép phẳng.
                    foreach (ObjectId id in lt)
                    {
                        if (id == tempLayerId) continue;
                        var layer = (LayerTableRecord)tr.GetObject(id, OpenMode.ForRead);
                        if (layer.IsOff) continue;
                        layer.UpgradeOpen();
                        layer.IsOff = true;
                        hiddenLayers.Add(id);
                    }
                    // The copies and layer changes are committed before tracing because the trace
                    // works on the committed, displayed state.
                    tr.Commit();
                    // The count excludes the frame rectangle.
                    Log.Info(string.Format("Dò biên {0}: chép phẳng {1} đường từ {2} layer làm biên",
                        f.Line, toAdd.Count - 1, sourceLayers.Count));
                }

                using (var zoom = (ViewTableRecord)view.Clone())
                {
                    // The matrix maps world points into view coordinates, taking view direction,
                    // target and twist into account, so the frame corners can be measured in the
                    // plane of the screen.
                    Matrix3d toView = (Matrix3d.Rotation(-view.ViewTwist, view.ViewDirection, view.Target)
                        * Matrix3d.Displacement(view.Target - Point3d.Origin)
                        * Matrix3d.PlaneToWorld(view.ViewDirection)).Inverse();
                    Point3d lo = new Point3d(x0, y0, 0d).TransformBy(toView);
                    Point3d hi = new Point3d(x1, y1, 0d).TransformBy(toView);
                    // A 10% margin is added, then one side is grown to match the viewport's
                    // aspect. For example, a frame spanning 200 × 50 gives 220 × 55; with aspect
                    // 1.6, 220/55 = 4 exceeds 1.6, so the height becomes 220/1.6 = 137.5.
                    double width = Math.Abs(hi.X - lo.X) * 1.1;
                    double height = Math.Abs(hi.Y - lo.Y) * 1.1;
                    double aspect = view.Width / Math.Max(view.Height, 1e-9);
                    if (width / Math.Max(height, 1e-9) > aspect)
                        height = width / aspect;
                    else
                        width = height * aspect;
                    zoom.CenterPoint = new Point2d((lo.X + hi.X) / 2d, (lo.Y + hi.Y) / 2d);
                    zoom.Width = width;
                    zoom.Height = height;
                    ed.SetCurrentView(zoom);

                    // Islands are not detected here (second argument false); they are found
                    // separately below from the closed copies.
                    foreach (DBObject o in ed.TraceBoundary(seed, false))
                        traced.Add(o);

                    // Chuỗi bao có hộp lớn nhất là biên ngoài.
                    List<(double, double)> ring = traced
                        .OrderByDescending(o => o is Entity ent ? BoxArea(ent) : 0d)
                        .Select(Ring)
                        .FirstOrDefault(r => r.Count >= 3);

                    if (ring != null)
                    {
                        using (Transaction tr = db.TransactionManager.StartOpenCloseTransaction())
                        {
                            var candidates = new List<(Curve Curve, List<(double, double)> Pts)>();
                            // The last id is the frame rectangle, which is skipped so it is never
                            // reported as an island.
                            foreach (ObjectId id in copies.Take(copies.Count - 1))
                            {
                                var curve = tr.GetObject(id, OpenMode.ForRead) as Curve;
                                if (curve == null || !curve.Closed) continue;
                                // A closed copy counts as a candidate only if all 16 of its sample
                                // points fall inside the outer ring.
                                List<(double, double)> pts = Sample(curve, 16);
                                if (pts.All(q => Inside(ring, q.Item1, q.Item2)))
                                    candidates.Add((curve, pts));
                            }
                            foreach (var (curve, pts) in candidates)
                            {
                                // A candidate lying wholly inside another candidate is dropped, so
                                // only the outermost closed loops become islands.
                                bool nested = candidates.Any(o => !ReferenceEquals(o.Curve, curve)
                                    && pts.All(q => Inside(o.Pts, q.Item1, q.Item2)));
                                // The island is cloned because its source copy is erased in the
                                // finally block.
                                if (!nested)
                                    islands.Add((Curve)curve.Clone());
                            }
                            tr.Commit();
                        }
                    }
                }
            }
            catch (Autodesk.AutoCAD.Runtime.Exception ex)
            {
                Log.Info("Dò biên vùng tô nham thạch: " + ex.Message);
            }
            finally
            {
                // Each cleanup step has its own try, so a failure in one still lets the later
                // steps run and the view be restored.
                try
                {
                    using (Transaction tr = db.TransactionManager.StartTransaction())
                    {
                        foreach (ObjectId id in hiddenLayers)
                            ((LayerTableRecord)tr.GetObject(id, OpenMode.ForWrite)).IsOff = false;
                        tr.Commit();
                    }
                }
                catch (Autodesk.AutoCAD.Runtime.Exception ex)
                {
                    Log.Info("Không bật lại được layer sau khi dò biên: " + ex.Message);
                }
                try
                {
                    using (Transaction tr = db.TransactionManager.StartTransaction())
                    {
                        // The last argument forces the copy open even if its layer has been locked
                        // in the meantime.
                        foreach (ObjectId id in copies)
                            tr.GetObject(id, OpenMode.ForWrite, false, true).Erase();
                        tr.Commit();
                    }
                }
                catch (Autodesk.AutoCAD.Runtime.Exception ex)
                {
                    Log.Info("Không xóa được bản chép dò biên trên layer ZALDELIA-TAM-DO-BIEN: " + ex.Message);
                }
                if (createdLayer)
                {
                    try
                    {
                        var ids = new ObjectIdCollection { tempLayerId };
                        // Purge removes from the collection any id that is still referenced; if
                        // the single id remains, nothing uses the layer and it can be erased.
                        db.Purge(ids);
                        if (ids.Count == 1)
                        {
                            using (Transaction tr = db.TransactionManager.StartTransaction())
                            {
                                tr.GetObject(tempLayerId, OpenMode.ForWrite).Erase();
                                tr.Commit();
                            }
                        }
                        else
                        {
                            Log.Info("Layer tạm ZALDELIA-TAM-DO-BIEN còn được tham chiếu — chưa xóa được");
                        }
                    }
                    catch (Autodesk.AutoCAD.Runtime.Exception ex)
                    {
                        Log.Info("Không xóa được layer tạm ZALDELIA-TAM-DO-BIEN: " + ex.Message);
                    }
                }
                // The saved view is restored last, after layers and copies are back to their
                // earlier state.
                ed.SetCurrentView(view);
            }
            // The traced objects come straight from the trace call and are handed to the caller as
            // they are.
            return (traced, islands);
        }
    }

    /// <summary>
    /// Area of the entity's bounding box in XY, used only to rank traced loops; an entity without
    /// extents scores 0.
    /// </summary>
    static double BoxArea(Entity e)
    {
        try
        {
            Extents3d ext = e.GeometricExtents;
            return (ext.MaxPoint.X - ext.MinPoint.X) * (ext.MaxPoint.Y - ext.MinPoint.Y);
        }
        catch (Autodesk.AutoCAD.Runtime.Exception)
        {
            return 0d;
        }
    }

    /// <summary>Đổi kết quả TraceBoundary thành vòng điểm 2D: Curve lấy mẫu
    /// trực tiếp, Region bung ra rồi nối chuỗi dài nhất.</summary>
    static List<(double, double)> Ring(DBObject o)
    {
        try
        {
            if (o is Curve curve)
                return Sample(curve, 400);
            if (o is Region region)
            {
                var parts = new DBObjectCollection();
                region.Explode(parts);
                // A region is exploded into its edge curves. Among the groups Chains returns, the
                // one with the greatest total curve length is used.
                List<Curve> chain = Chains(parts.OfType<Curve>().ToList())
                    .OrderByDescending(l => l.Sum(x => x.GetDistanceAtParameter(x.EndParam)))
                    .FirstOrDefault();
                var ring = new List<(double, double)>();
                if (chain != null)
                {
                    foreach (Curve c in chain)
                    {
                        List<(double, double)> pts = Sample(c, 60);
                        // Each piece is reversed when its start lies farther from the ring's
                        // current end than its own end does, so the points run continuously around
                        // the loop.
                        if (ring.Count > 0 && Dist(ring[ring.Count - 1], pts[0]) > Dist(ring[ring.Count - 1], pts[pts.Count - 1]))
                            pts.Reverse();
                        ring.AddRange(pts);
                    }
                }
                // The exploded pieces are disposed once sampled.
                foreach (DBObject p in parts)
                    p.Dispose();
                return ring;
            }
        }
        catch (Autodesk.AutoCAD.Runtime.Exception)
        {
        }
        // An empty list for a failure or for any other object type, which the caller's three-point
        // filter rejects.
        return new List<(double, double)>();
    }

    static bool Inside(List<(double, double)> poly, double x, double y)
        => Polygon2D.Contains(poly, x, y);

    /// <summary>Spline đường vỉa (tag "…|VIA|…") của mặt cắt gần điểm p nhất
    /// trên mặt phẳng XY; ObjectId.Null nếu không có.</summary>
    public static ObjectId NearestSeamCurve(Database db, GeoSectionFrame f, Point3d p)
    {
        // Seam splines are matched by a tag that starts with the section tag followed by "|VIA|";
        // the ordinal prefix test is case-sensitive.
        string prefix = f.SectionTag + "|VIA|";
        ObjectId best = ObjectId.Null;
        double bestDist = double.MaxValue;
        using (Transaction tr = db.TransactionManager.StartOpenCloseTransaction())
        {
            var ms = (BlockTableRecord)tr.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(db), OpenMode.ForRead);
            foreach (ObjectId id in ms)
            {
                if (!(tr.GetObject(id, OpenMode.ForRead) is Spline sp)) continue;
                string tag = DrawHelper.TagOf(sp);
                if (tag == null || !tag.StartsWith(prefix, StringComparison.Ordinal)) continue;
                // The pick is dropped to z = 0 before measuring, so the distance ignores the
                // pick's elevation.
                var flat = new Point3d(p.X, p.Y, 0d);
                double dist = sp.GetClosestPointTo(flat, false).DistanceTo(flat);
                // A strict comparison keeps the first spline found when two are equally close.
                if (dist < bestDist)
                {
                    bestDist = dist;
                    best = id;
                }
            }
            tr.Commit();
            return best;
        }
    }

    /// <summary>
    /// Overload for callers that do not need to know whether the bend point already existed.
    /// </summary>
    public static GeoSectionFrame InsertBend(Document doc, ObjectId curveId, Point3d pick)
        => InsertBend(doc, curveId, pick, out _);

    /// <summary>Thêm điểm uốn vào spline đường vỉa tại điểm gần pick nhất.
    /// existed = true khi đã có điểm fit ở đó. Trả về khung mặt cắt của
    /// đường vỉa, null nếu đối tượng không phải đường vỉa.</summary>
    public static GeoSectionFrame InsertBend(Document doc, ObjectId curveId, Point3d pick, out bool existed)
    {
        existed = false;
        // The document is locked because the spline is opened for write.
        using (doc.LockDocument())
        {
            Database db = doc.Database;
            string tag;
            using (Transaction tr = db.TransactionManager.StartTransaction())
            {
                var sp = tr.GetObject(curveId, OpenMode.ForWrite) as Spline;
                tag = sp != null ? DrawHelper.TagOf(sp) : null;
                if (tag == null || !tag.Contains("|VIA|"))
                    return null;

                Point3d at = sp.GetClosestPointTo(pick, false);
                // A fit point within 0.01 of the projected pick counts as already present, and the
                // spline is left unchanged.
                if (sp.HasFitData && Enumerable.Range(0, sp.NumFitPoints).Any(i => sp.GetFitPointAt(i).DistanceTo(at) < 0.01))
                {
                    existed = true;
                }
                else if (sp.HasFitData)
                {
                    // The new point is placed before the first fit point that lies farther along
                    // the curve than the pick. Each fit point is first projected onto the spline
                    // so its distance along the curve can be compared with dAt.
                    double dAt = sp.GetDistAtPoint(at);
                    int k = Enumerable.Range(0, sp.NumFitPoints)
                        .FirstOrDefault(i => sp.GetDistAtPoint(sp.GetClosestPointTo(sp.GetFitPointAt(i), false)) > dAt + 1e-6);
                    // A result of 0 is treated as appending after the last fit point.
                    if (k == 0) k = sp.NumFitPoints;
                    sp.InsertFitPointAt(k, at);
                }
                else
                {
                    // A spline without fit data is bent by inserting a knot at the pick's
                    // parameter instead.
                    sp.InsertKnot(sp.GetParameterAtPoint(at));
                }
                tr.Commit();
            }
            // The section tag is the part of the tag before "|VIA|"; it is used to find the
            // matching frame after the transaction has closed.
            string sectionTag = tag.Substring(0, tag.IndexOf("|VIA|", StringComparison.Ordinal));
            return Frames(db).FirstOrDefault(fr => fr.SectionTag == sectionTag);
        }
    }

    /// <summary>Nội suy S của lỗ khoan theo chiều sâu dọc Trace.</summary>
    static double NearestS(SectionHole hole, double depth)
    {
        List<SectionPoint> trace = hole.Trace;
        // Trace must not be empty and is walked in increasing Depth; a depth at or above the first
        // point returns the first S.
        if (depth <= trace[0].Depth) return trace[0].S;
        for (int i = 1; i < trace.Count; i++)
        {
            if (depth <= trace[i].Depth)
            {
                // Linear interpolation between the bracketing points; two points at the same depth
                // give t = 0 and return the earlier S. For depths 10 and 20 with S 2 and 6, depth
                // 15 gives t = 0.5 and S = 4.
                double t = trace[i].Depth > trace[i - 1].Depth
                    ? (depth - trace[i - 1].Depth) / (trace[i].Depth - trace[i - 1].Depth)
                    : 0d;
                return trace[i - 1].S + t * (trace[i].S - trace[i - 1].S);
            }
        }
        // A depth below the last point returns the last S unchanged.
        return trace[trace.Count - 1].S;
    }

    /// <summary>
    /// Always two decimals with a dot separator whatever the user's culture, so 3.14159 becomes
    /// "3.14".
    /// </summary>
    static string Fmt(double v) => v.ToString("0.00", CultureInfo.InvariantCulture);
}
