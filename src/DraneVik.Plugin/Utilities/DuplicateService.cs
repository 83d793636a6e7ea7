/*
 * Scans a set of object ids for drawing objects that repeat one another and erases the ones
 * chosen. Find opens each id read-only in a single transaction and skips locked layers and
 * unreadable types. It turns every other entity into a text key through KeyOf. KeyOf starts from
 * the display properties gathered by Common, then adds type-specific geometry, using Canon for
 * construction lines and LoopKey for hatch boundaries. The keys go to DuplicateKeys.ToDelete,
 * whose indexes are mapped back to ids and kinds. Erase is a separate step that opens the given
 * ids for write under a document lock.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using DraneVik.Plugin.Core;
using DraneVik.Plugin.Features.Utilities.Logic;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;

namespace DraneVik.Plugin.Features.Utilities;

public static class DuplicateService
{
    #region quét
    public static DuplicateFind Find(Database db, IReadOnlyCollection<ObjectId> ids, double tol)
    {
        var items = new List<DupItem>();
        // Parallel to items: entry i here describes items[i], and the indexes returned by
        // DuplicateKeys.ToDelete are looked up in this list, so both lists must always be appended
        // together.
        var meta = new List<(ObjectId id, string kind)>();
        var skipped = new Dictionary<string, int>();   // loại → số cái bỏ qua
        var locked = 0;
        // Caches the lock state per layer, so each layer record is opened once however many
        // objects sit on it.
        var lockedByLayer = new Dictionary<ObjectId, bool>();
        using var p = new ScanProgress("ZALDELIA: tìm đối tượng trùng…", ids.Count);
        using (var tr = db.TransactionManager.StartTransaction())
        {
            foreach (var id in ids)
            {
                // Steps before any skip, so the progress count reaches ids.Count even when most
                // objects are filtered out.
                p.Step();
                if (id.IsErased) continue;
                // Ids that open as non-entities are dropped silently and appear in neither the
                // skipped nor the locked counts.
                if (tr.GetObject(id, OpenMode.ForRead) is not Entity e) continue;
                if (!lockedByLayer.TryGetValue(e.LayerId, out var lk))
                    lockedByLayer[e.LayerId] = lk = tr.GetObject(e.LayerId, OpenMode.ForRead) is LayerTableRecord ly && ly.IsLocked;
                if (lk) { locked++; continue; }
                var key = KeyOf(tr, e, tol, out var kind);
                // A null key means KeyOf could not or would not describe the object; kind then
                // holds the reason, and these are tallied per kind, e.g. two proxies and one
                // unreadable hatch give two entries.
                if (key == null) { skipped[kind] = skipped.TryGetValue(kind, out var c0) ? c0 + 1 : 1; continue; }
                items.Add(new DupItem(key, e.Handle.Value, HasData(e)));
                meta.Add((id, kind));
            }
            // Nothing was modified, but committing ends the read-only transaction normally instead
            // of aborting it.
            tr.Commit();
        }
        return new DuplicateFind(DuplicateKeys.ToDelete(items).Select(i => meta[i]).ToList(), items.Count, skipped, locked);
    }

    public static int Erase(Document doc, IEnumerable<ObjectId> ids)
    {
        var n = 0;
        // The document lock is needed because objects are opened for write. Without Commit, the
        // erasures would be rolled back when the transaction is disposed.
        using var _lock = doc.LockDocument();
        using var tr = doc.Database.TransactionManager.StartTransaction();
        foreach (var id in ids)
        {
            // Ids already erased are not counted, so the return value is the number of objects
            // this call erased.
            if (id.IsErased) continue;
            tr.GetObject(id, OpenMode.ForWrite).Erase();
            n++;
        }
        tr.Commit();
        return n;
    }

    private static bool HasData(Entity e)
    {
        // An extension dictionary or any XData counts as attached data. The XData result buffer is
        // disposed after the null test.
        if (e.ExtensionDictionary.IsValid) return true;
        using var xd = e.XData;
        return xd != null;
    }
    #endregion

    #region khóa

    private static P3 P(Point3d p) => new(p.X, p.Y, p.Z);

    /// <summary>
    /// Returns null for types it does not handle and for any object whose properties throw while
    /// being read. The out kind is always set, either to a display group name or to the reason for
    /// skipping.
    /// </summary>
    public static string? KeyOf(Transaction tr, Entity e, double tol, out string kind)
    {
        kind = "khác";
        try
        {
            var c = Common(e, tol);
            // Each case adds geometry after the common part. AttributeDefinition and MInsertBlock
            // are handled inside the cases of their base types, DBText and BlockReference.
            switch (e)
            {
                case Line l:
                    kind = "đường";
                    c.Unordered(P(l.StartPoint), P(l.EndPoint));
                    break;
                case Arc a:
                    kind = "cung";
                    c.P(P(a.Center)).L(a.Radius).V(a.Normal.X, a.Normal.Y, a.Normal.Z).A(a.StartAngle).A(a.EndAngle).L(a.Thickness);
                    break;
                case Circle cir:
                    kind = "đường tròn";
                    c.P(P(cir.Center)).L(cir.Radius).V(cir.Normal.X, cir.Normal.Y, cir.Normal.Z).L(cir.Thickness);
                    break;
                case Ellipse el:
                    kind = "ellipse";
                    c.P(P(el.Center)).L(el.MajorAxis.X).L(el.MajorAxis.Y).L(el.MajorAxis.Z).N(el.RadiusRatio).A(el.StartAngle).A(el.EndAngle)
                     .V(el.Normal.X, el.Normal.Y, el.Normal.Z);
                    break;
                case Polyline pl:
                    kind = "đường";
                    // Bulges are kept next to vertices. Widths are added per vertex and also folded
                    // into one total, e.g. a vertex with start and end width 0.5 and another with 0
                    // and 0 give wid = 1.0.
                    var v = new List<P3>(pl.NumberOfVertices); var b = new List<double>(pl.NumberOfVertices);
                    var wid = 0.0;
                    for (var i = 0; i < pl.NumberOfVertices; i++)
                    {
                        v.Add(P(pl.GetPoint3dAt(i))); b.Add(pl.GetBulgeAt(i)); wid += pl.GetStartWidthAt(i) + pl.GetEndWidthAt(i);
                        c.L(pl.GetStartWidthAt(i)).L(pl.GetEndWidthAt(i));
                    }
                    // bề rộng + plinegen là nét nhìn thấy; trùng tọa độ mà khác thì không xóa
                    c.V(pl.Normal.X, pl.Normal.Y, pl.Normal.Z).L(wid).L(pl.Thickness).S(pl.Plinegen.ToString()).Poly(v, b, pl.Closed);
                    break;
                case Polyline2d p2:
                    kind = "đường";
                    var v2 = new List<P3>(); var b2 = new List<double>();
                    var w2 = 0.0;
                    foreach (ObjectId vid in p2)
                    {
                        // The cast throws if a child is not a Vertex2d; the catch below then
                        // reports the polyline as unreadable.
                        var vx = (Vertex2d)tr.GetObject(vid, OpenMode.ForRead);
                        v2.Add(P(vx.Position)); b2.Add(vx.Bulge); w2 += vx.StartWidth + vx.EndWidth;
                        c.L(vx.StartWidth).L(vx.EndWidth);
                    }
                    c.S(p2.PolyType.ToString()).V(p2.Normal.X, p2.Normal.Y, p2.Normal.Z).L(w2).L(p2.Thickness)
                     .Poly(v2, b2, p2.Closed);
                    break;
                case Polyline3d p3:
                    kind = "đường";
                    var v3 = new List<P3>();
                    foreach (ObjectId vid in p3) v3.Add(P(((PolylineVertex3d)tr.GetObject(vid, OpenMode.ForRead)).Position));
                    // A 3D polyline has no bulges, so null is passed in their place.
                    c.S(p3.PolyType.ToString()).Poly(v3, null, p3.Closed);
                    break;
                case Spline s:
                    kind = "đường";
                    var nd = s.NurbsData;
                    // Degree and the rational, closed and periodic flags come first, then all
                    // control points, knots and weights in their stored order.
                    c.N(nd.Degree).S($"{nd.Rational}{nd.Closed}{nd.Periodic}");
                    foreach (var p in nd.GetControlPoints()) c.P(P(p));
                    foreach (var k in nd.GetKnots()) c.N(k);
                    foreach (var w in nd.GetWeights()) c.N(w);
                    break;
                case DBPoint pt:
                    kind = "điểm";
                    c.P(P(pt.Position)).L(pt.Thickness);
                    break;
                case DBText t:
                    kind = "chữ";
                    if (t is AttributeDefinition ad) c.S(ad.Tag);
                    c.S(t.TextString)
                     .P(P(t.HorizontalMode == TextHorizontalMode.TextLeft && t.VerticalMode == TextVerticalMode.TextBase
                          ? t.Position : t.AlignmentPoint))
                     .L(t.Height).A(t.Rotation).N(t.WidthFactor).A(t.Oblique)
                     .V(t.Normal.X, t.Normal.Y, t.Normal.Z).S(t.TextStyleName)
                     .S($"{t.HorizontalMode}{t.VerticalMode}{t.IsMirroredInX}{t.IsMirroredInY}");
                    break;
                case MText m:
                    kind = "chữ";
                    c.S(m.Contents).P(P(m.Location)).L(m.TextHeight).A(m.Rotation).L(m.Width)
                     .V(m.Normal.X, m.Normal.Y, m.Normal.Z)
                     .S($"{m.Attachment}{m.FlowDirection}{m.BackgroundFill}").S(m.TextStyleName).N(m.LineSpacingFactor);
                    break;
                case Table tb:
                    kind = "bảng";
                    c.P(P(tb.Position)).V(tb.Direction.X, tb.Direction.Y, tb.Direction.Z).N(tb.Rows.Count).N(tb.Columns.Count);
                    for (var i = 0; i < tb.Columns.Count; i++) c.L(tb.Columns[i].Width);
                    for (var i = 0; i < tb.Rows.Count; i++)
                    {
                        c.L(tb.Rows[i].Height);
                        // Cell text is read row by row, after every column width, so the same
                        // strings in other cells give a different key.
                        for (var j = 0; j < tb.Columns.Count; j++) c.S(tb.Cells[i, j].TextString);
                    }
                    break;
                case BlockReference br:
                    kind = "block";
                    c.S(((BlockTableRecord)tr.GetObject(br.BlockTableRecord, OpenMode.ForRead)).Name).P(P(br.Position))
                     .N(br.ScaleFactors.X).N(br.ScaleFactors.Y).N(br.ScaleFactors.Z).A(br.Rotation)
                     .V(br.Normal.X, br.Normal.Y, br.Normal.Z);
                    if (br is MInsertBlock mb) c.N(mb.Rows).N(mb.Columns).L(mb.RowSpacing).L(mb.ColumnSpacing);
                    var att = new List<string>();
                    // Each visible or invisible attribute that is not erased gets its own sub-key
                    // starting from its tag. Like the hatch loops, the list then goes in through
                    // Set.
                    foreach (ObjectId aid in br.AttributeCollection)
                        if (tr.GetObject(aid, OpenMode.ForRead) is AttributeReference ar && !ar.IsErased)
                            att.Add(new DupKey(ar.Tag, tol)
                                .S(ar.IsMTextAttribute ? ar.MTextAttribute.Contents : ar.TextString)
                                .P(P(ar.Position)).L(ar.Height).S(ar.Invisible.ToString()).ToString());
                    c.Set(att);
                    break;
                case Hatch h:
                    kind = "hatch";
                    c.S($"{h.PatternType}{h.PatternName}{h.HatchStyle}{h.PatternDouble}").N(h.PatternScale).A(h.PatternAngle)
                     .L(h.PatternSpace).V(h.Normal.X, h.Normal.Y, h.Normal.Z).L(h.Elevation);
                    if (h.IsGradient) c.S(h.GradientName).A(h.GradientAngle).N(h.GradientShift);
                    var loops = new List<string>();
                    for (var i = 0; i < h.NumberOfLoops; i++) loops.Add(LoopKey(h.GetLoopAt(i), tol));
                    c.Set(loops); // loop xem như tập → các vòng lẫn thứ tự vẫn hòa
                    break;
                case Dimension d:
                    kind = "kích thước";
                    // The geometric extents serve every dimension subtype in one case, without
                    // reading the points of each subtype.
                    var ex = d.GeometricExtents;
                    c.S(d.DimensionStyleName).S(d.DimensionText).N(d.Measurement).P(P(d.TextPosition))
                     .P(P(ex.MinPoint)).P(P(ex.MaxPoint)).V(d.Normal.X, d.Normal.Y, d.Normal.Z);
                    break;
                case Solid so:
                    kind = "solid";
                    for (short i = 0; i < 4; i++) c.P(P(so.GetPointAt(i)));
                    c.L(so.Thickness);
                    break;
                // Traces share the kind "solid" with solids, but the type name from Common still
                // keeps their keys apart.
                case Trace tr2:
                    kind = "solid";
                    for (short i = 0; i < 4; i++) c.P(P(tr2.GetPointAt(i)));
                    c.L(tr2.Thickness);
                    break;
                case Face f:
                    kind = "3D face";
                    for (short i = 0; i < 4; i++) c.P(P(f.GetVertexAt(i)));
                    break;
                case Leader ld:
                    kind = "leader";
                    c.S(ld.DimensionStyleName).S(ld.HasArrowHead.ToString()).S(ld.IsSplined.ToString());
                    for (var i = 0; i < ld.NumVertices; i++) c.P(P(ld.VertexAt(i)));
                    break;
                case MLeader ml:
                    kind = "leader";
                    var mx = ml.GeometricExtents;
                    string mtxt = "";
                    // The MText property is wrapped in a using block so it gets disposed. Only
                    // MText content has text to read; block content is identified by the handle of
                    // its block.
                    if (ml.ContentType == ContentType.MTextContent)
                        using (var mt = ml.MText) mtxt = mt?.Contents ?? "";
                    c.S(ml.ContentType.ToString()).S(mtxt)
                     .S(ml.ContentType == ContentType.BlockContent ? ml.BlockContentId.Handle.ToString() : "")
                     .N(ml.LeaderCount).P(P(mx.MinPoint)).P(P(mx.MaxPoint));
                    break;
                case Xline xl:
                    kind = "đường dựng";
                    var bp = xl.BasePoint.GetAsVector();
                    var dir = Canon(xl.UnitDir);
                    // Projects the base point onto the plane through the origin normal to the
                    // line, e.g. base (3,4,0) or (10,4,0) with direction (1,0,0) both give
                    // (0,4,0).
                    var b0 = bp - dir * bp.DotProduct(dir); // một điểm trên đường: cùng một đường thẳng → cùng giá trị
                    c.P(b0.X, b0.Y, b0.Z).V(dir.X, dir.Y, dir.Z);
                    break;
                case Ray ry:
                    kind = "đường dựng";
                    // A ray's direction decides which half-line it covers, so it is not passed
                    // through Canon.
                    c.P(P(ry.BasePoint)).V(ry.UnitDir.X, ry.UnitDir.Y, ry.UnitDir.Z);
                    break;
                default:
                    kind = e is ProxyEntity ? "proxy (phần mềm khác)" : e.GetType().Name;
                    return null; // loại chưa biết: bỏ qua còn hơn khóa sai
            }
            return c.ToString();
        }
        catch (Exception ex)
        {
            // Any exception while reading properties lands here, so one bad object is logged and
            // skipped without stopping the scan.
            Log.Error($"Xóa trùng: không đọc được {e.GetType().Name} {e.Handle}", ex);
            kind = "không đọc được";
            return null; // không đọc được: bỏ qua còn hơn khóa thiếu
        }
    }

    /// <summary>
    /// The type name leads the key, so a Line and a Polyline with the same points never match.
    /// Transparency becomes "L" for ByLayer, "B" for ByBlock, otherwise its alpha.
    /// </summary>
    private static DupKey Common(Entity e, double tol) => new DupKey(e.GetType().Name, tol)
        .S(e.Layer).S($"{e.Color.ColorMethod}:{e.Color}").S(e.Linetype).N(e.LinetypeScale).S(e.LineWeight.ToString())
        .S(e.Transparency.IsByLayer ? "L" : e.Transparency.IsByBlock ? "B" : e.Transparency.Alpha.ToString());

    /// <param name="u">hướng</param>
    /// <returns>cùng một đường có thể khai bằng phát này hay phát kia → đưa về quy ước</returns>
    private static Vector3d Canon(Vector3d u)
        => u.X < -1e-9 || (Math.Abs(u.X) <= 1e-9 && (u.Y < -1e-9 || (Math.Abs(u.Y) <= 1e-9 && u.Z < 0))) ? -u : u;

    /// <summary>khóa của một vòng bó hatch; các cạnh xem như tập</summary>
    /// <param name="loop">vòng bó hatch</param>
    /// <param name="tol">dung sai gộp</param>
    /// <returns>khóa của vòng</returns>
    private static string LoopKey(HatchLoop loop, double tol)
    {
        // Only the External and Outermost bits of the loop type are kept, so the other type flags
        // do not change the key.
        var k = new DupKey("loop", tol).S(((int)loop.LoopType & (int)(HatchLoopTypes.External | HatchLoopTypes.Outermost)).ToString());
        if (loop.IsPolyline)
        {
            var v = new List<P3>(); var b = new List<double>();
            // Polyline loop vertices are two-dimensional, so Z is set to 0 and the loop is always
            // treated as closed.
            foreach (BulgeVertex vx in (CollectionBase)loop.Polyline) { v.Add(new P3(vx.Vertex.X, vx.Vertex.Y, 0)); b.Add(vx.Bulge); }
            return k.Poly(v, b, true).ToString();
        }
        var parts = new List<string>();
        foreach (Curve2d cu in loop.Curves)
        {
            // Each edge key starts from the curve type name and its end points. Arcs then add
            // centre and radius, elliptical arcs add centre and both radii, and other edges add
            // nothing more.
            var c = new DupKey(cu.GetType().Name, tol).Unordered(new P3(cu.StartPoint.X, cu.StartPoint.Y, 0), new P3(cu.EndPoint.X, cu.EndPoint.Y, 0));
            switch (cu)
            {
                case CircularArc2d a: c.L(a.Center.X).L(a.Center.Y).L(a.Radius); break;
                case EllipticalArc2d e: c.L(e.Center.X).L(e.Center.Y).L(e.MajorRadius).L(e.MinorRadius); break;
            }
            parts.Add(c.ToString());
        }
        return k.Set(parts).ToString();
    }
    #endregion
}
