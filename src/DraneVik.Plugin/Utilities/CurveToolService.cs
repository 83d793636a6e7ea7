/*
 * Converts, labels, offsets and draws drawing curves, each public entry point running inside one
 * transaction that commits only after the whole selection is processed. Convert sends each
 * selected curve to a per-mode builder (FromSpline, ArcToSegments, To2d, To3d), and all of them
 * end in Build or a hand-made Polyline. LabelSegments reads vertices and bulges through Shape,
 * erases earlier labels that carry the same handle tag, then writes text or aligned dimensions.
 * Offset expands a preset into signed distances and uses OffsetSide to get the curve on the
 * requested side. Through writes a line, polyline or spline through picked points.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DraneVik.Plugin.Core;
using DraneVik.Plugin.Features.OpenPit;
using DraneVik.Plugin.Features.Utilities.Logic;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Exc = Autodesk.AutoCAD.Runtime.Exception;

namespace DraneVik.Plugin.Features.Utilities;

// Midsummer Curve Tools (AutoCAD port): retype curves, label segments, offset presets,
// and — new (2.8) — through-points: draw a path through clicked/saved points (optionally smooth).
internal static class CurveToolService
{
    /// <summary>
    /// Entities are opened even on locked layers, so curves there are also converted. A builder
    /// returning null covers a mode mismatch (such as SplineToPolyline given a non-spline) and a
    /// curve with nothing to change; both count as skipped.
    /// </summary>
    public static ConvertResult Convert(Database db, IEnumerable<ObjectId> ids, CurveConvertSettings s)
    {
        var n = 0;
        var skip = 0;
        var notes = new List<string>();
        var created = new List<ObjectId>();
        using (var tr = db.TransactionManager.StartTransaction())
        {
            foreach (var id in ids)
            {
                if (tr.GetObject(id, OpenMode.ForRead, false, true) is not Curve crv)
                {
                    skip++;
                    continue;
                }

                Entity? produced;
                try
                {
                    // Only AutoCAD runtime exceptions are caught here, and they are recorded per
                    // curve so one bad entity does not stop the batch. Any other exception leaves
                    // the transaction uncommitted, so nothing in the batch is kept.
                    produced = s.Mode switch
                    {
                        CurveConvertMode.SplineToPolyline => crv is Spline sp ? FromSpline(sp, s) : null,
                        CurveConvertMode.ArcToSegments => ArcToSegments(crv, tr, s),
                        CurveConvertMode.Poly3dTo2d => crv is Polyline3d p3 ? To2d(p3, tr, s) : null,
                        CurveConvertMode.Poly2dTo3d => To3d(crv, tr, s),
                        _ => null
                    };
                }
                catch (Exc ex)
                {
                    notes.Add($"{crv.GetRXClass().DxfName} {crv.Handle}: {ex.Message}");
                    produced = null;
                }

                if (produced == null)
                {
                    skip++;
                    continue;
                }

                // The new entity takes layer, colour and linetype from the source and goes into
                // the source's own owner block, which may be paper space or a block definition
                // rather than model space.
                produced.SetPropertiesFrom(crv);
                var ms = (BlockTableRecord)tr.GetObject(crv.OwnerId, OpenMode.ForWrite);
                created.Add(ms.AppendEntity(produced));
                tr.AddNewlyCreatedDBObject(produced, true);
                if (s.DeleteSource)
                {
                    // The source was opened for read, so it is reopened for write, on a locked layer
                    // too, before Erase.
                    var srcW = tr.GetObject(crv.ObjectId, OpenMode.ForWrite, false, true);
                    srcW.Erase();
                }

                n++;
            }

            tr.Commit();
            return new ConvertResult(n, skip, notes, created);
        }
    }

    /// <summary>
    /// Spline-frame control vertices are left out, so only the vertices that lie on the visible
    /// path are returned, in drawing order.
    /// </summary>
    private static List<P3> Vertices(Polyline3d p3, Transaction tr)
    {
        return p3.Cast<ObjectId>()
            .Select(v => (PolylineVertex3d)tr.GetObject(v, OpenMode.ForRead))
            .Where(v => v.VertexType != Vertex3dType.SplineFrameControlPoint)
            .Select(v => new P3(v.Position.X, v.Position.Y, v.Position.Z))
            .ToList();
    }

    // ---- Spline -> (3D) Polyline ----

    public static Entity? FromSpline(Spline sp, CurveConvertSettings s)
    {
        // For a spline, the distance at EndParam is its full length. A zero-length spline yields
        // null and is counted as skipped.
        var len = sp.GetDistanceAtParameter(sp.EndParam);
        if (len <= 0)
            return null;
        // The sample count is four per tolerance unit of length, clamped to 400..40000. For
        // example, length 10 with tolerance 0.05 gives 800 steps, and length 100 with tolerance
        // 0.01 hits the 40000 cap. A zero tolerance is floored at 1e-9 to avoid division by zero.
        var steps = (int)Math.Max(400, Math.Min(40000, 4 * len / Math.Max(s.Tolerance, 1e-9)));
        var raw = new List<P3>(steps + 1);
        for (var i = 0; i <= steps; i++)
        {
            var pt = sp.GetPointAtParameter(sp.StartParam + (sp.EndParam - sp.StartParam) * i / steps);
            raw.Add(new P3(pt.X, pt.Y, pt.Z));
        }

        // A spline whose last sample lands on its first is treated as closed even without the
        // Closed flag. The duplicate end point is dropped so the polyline's Closed flag draws the
        // closing span instead.
        var closed = sp.Closed || raw[0].Dist(raw[^1]) < 1e-9;
        if (closed && raw.Count > 2)
            raw.RemoveAt(raw.Count - 1);
        // For closed shapes, the start point is appended again before simplifying so that the
        // closing span is also checked against the tolerance. The copy is removed afterwards so
        // the vertex is not doubled.
        var viaBuffer = closed ? [.. raw, raw[0]] : raw;
        var pts = CurveMath.Simplify(viaBuffer, s.Tolerance);
        if (closed && pts.Count > 1)
            pts.RemoveAt(pts.Count - 1);
        return Build(pts, closed, s.Force2D, s.Elevation);
    }

    /// <summary>
    /// The output is a lightweight polyline when force2D is set or all Z values are level, and a
    /// simple 3D polyline otherwise. Forced 2D takes its elevation from PickElevation; level input
    /// keeps the first Z, or 0 when there are no points.
    /// </summary>
    public static Entity Build(IReadOnlyList<P3> pts, bool closed, bool force2D, ElevationPick pick)
    {
        var zs = pts.Select(p => p.Z).ToList();
        if (force2D || CurveMath.IsFlat(zs))
        {
            var pl = new Polyline
            {
                Elevation = force2D ? CurveMath.PickElevation(zs, pick) : zs.Count > 0 ? zs[0] : 0,
                Closed = closed
            };
            for (var i = 0; i < pts.Count; i++)
                pl.AddVertexAt(i, new Point2d(pts[i].X, pts[i].Y), 0, 0, 0);
            return pl;
        }

        var coll = new Point3dCollection();
        foreach (var p in pts)
            coll.Add(new Point3d(p.X, p.Y, p.Z));
        return new Polyline3d(Poly3dType.SimplePoly, coll, closed);
    }

    // ---- Arc / Circle / LWPolyline bulge / 2D polyline -> LWPolyline ----

    private static Entity? ArcToSegments(Curve c, Transaction tr, CurveConvertSettings s)
    {
        if (c is Arc arc)
        {
            // The sweep is normalised into (0, 2π]. For example, start 350° and end 10° gives
            // −340°, which one added turn makes 20°.
            var sweep = arc.EndAngle - arc.StartAngle;
            while (sweep <= 0) sweep += 2 * Math.PI;
            // n segments need n+1 points, spaced evenly in parameter from StartParam to EndParam,
            // so both arc ends are kept exactly.
            var n = CurveMath.ArcSegments(arc.Radius, sweep, s.ArcMode, s.ArcValue);
            var pts = Enumerable.Range(0, n + 1)
                .Select(i => arc.GetPointAtParameter(arc.StartParam +
                    (arc.EndParam - arc.StartParam) * i / n))
                .Select(p => new P3(p.X, p.Y, p.Z))
                .ToList();
            return Build(pts, false, false, ElevationPick.First);
        }

        if (c is Circle ci)
        {
            // A circle gets at least 3 segments and n points with no repeated end, because the
            // Closed flag passed to Build supplies the last chord.
            var n = Math.Max(3, CurveMath.ArcSegments(ci.Radius, 2 * Math.PI, s.ArcMode, s.ArcValue));
            var pts = Enumerable.Range(0, n)
                .Select(i => ci.GetPointAtParameter(2 * Math.PI * i / n))
                .Select(p => new P3(p.X, p.Y, p.Z))
                .ToList();
            return Build(pts, true, false, ElevationPick.First);
        }

        if (c is Polyline pl)
        {
            var cnt = pl.NumberOfVertices;
            var raw = Enumerable.Range(0, cnt).Select(pl.GetPoint2dAt).ToList();
            var bulges = Enumerable.Range(0, cnt).Select(pl.GetBulgeAt).ToList();
            // A polyline with no bulge above 1e-12 has no arcs to break up, so it is returned as
            // null and counted as skipped.
            if (bulges.All(b => Math.Abs(b) < 1e-12))
                return null;
            var flat = CurveMath.Flatten(
                raw.Select(p => (p.X, p.Y)).ToList(), bulges, pl.Closed, s.ArcMode,
                s.ArcValue);
            var outp = new Polyline
            {
                Elevation = pl.Elevation,
                Normal = pl.Normal,
                Closed = pl.Closed
            };
            for (var i = 0; i < flat.Count; i++)
                outp.AddVertexAt(i, new Point2d(flat[i].Item1, flat[i].Item2), 0, 0, 0);
            // Width is copied only when constant. An AutoCAD exception while reading or setting it
            // is ignored, so the output keeps zero width.
            try
            {
                if (pl.ConstantWidth > 0)
                    outp.ConstantWidth = pl.ConstantWidth;
            }
            catch (Exc)
            {
            }

            return outp;
        }

        if (c is Polyline2d p2)
        {
            var verts = p2.Cast<ObjectId>()
                .Select(v => (Vertex2d)tr.GetObject(v, OpenMode.ForRead))
                .Where(v => v.VertexType != Vertex2dType.SplineFrameControlPoint)
                .ToList();
            // A 2D polyline with no bulges is still rebuilt when it is curve-fit or spline-fit,
            // using only its non-control vertices.
            if (verts.All(v => Math.Abs(v.Bulge) < 1e-12)
                && p2.PolyType == Poly2dType.SimplePoly)
                return null; // nothing to do
            var flat = CurveMath.Flatten(verts.Select(v => (v.Position.X, v.Position.Y)).ToList(),
                verts.Select(v => v.Bulge).ToList(), p2.Closed, s.ArcMode,
                s.ArcValue);
            var outp = new Polyline { Elevation = p2.Elevation, Closed = p2.Closed };
            for (var i = 0; i < flat.Count; i++)
                outp.AddVertexAt(i, new Point2d(flat[i].Item1, flat[i].Item2), 0, 0, 0);
            return outp;
        }

        return null;
    }

    // ---- 3D polyline -> 2D polyline (flatten) ----

    private static Entity? To2d(Polyline3d p3, Transaction tr, CurveConvertSettings s)
    {
        var verts = Vertices(p3, tr);
        if (verts.Count < 2)
            return null;
        // To2d always forces 2D, so every vertex is placed at one elevation chosen by s.Elevation
        // from the vertex heights; fewer than two vertices yields null.
        return Build(verts, p3.Closed, true, s.Elevation);
    }

    // ---- 2D polyline -> 3D polyline ----

    private static Entity? To3d(Curve c, Transaction tr, CurveConvertSettings s)
    {
        // Explode bulges first, then place every flattened vertex at the source polyline's
        // elevation.
        List<(double, double)> flat;
        double elev;
        bool closed;
        if (c is Polyline pl)
        {
            // Only polylines whose normal is the world Z axis are accepted, because their 2D
            // vertex coordinates are then world X and Y.
            if (!pl.Normal.IsEqualTo(Vector3d.ZAxis))
                return null; // not a plan-view polyline
            var cnt = pl.NumberOfVertices;
            flat = CurveMath.Flatten(
                Enumerable.Range(0, cnt).Select(pl.GetPoint2dAt).Select(p => (p.X, p.Y)).ToList(),
                Enumerable.Range(0, cnt).Select(pl.GetBulgeAt).ToList(), pl.Closed, s.ArcMode,
                s.ArcValue);
            elev = pl.Elevation;
            closed = pl.Closed;
        }
        else if (c is Polyline2d p2 && p2.Normal.IsEqualTo(Vector3d.ZAxis))
        {
            var verts = p2.Cast<ObjectId>()
                .Select(v => (Vertex2d)tr.GetObject(v, OpenMode.ForRead))
                .Where(v => v.VertexType != Vertex2dType.SplineFrameControlPoint)
                .ToList();
            flat = CurveMath.Flatten(verts.Select(v => (v.Position.X, v.Position.Y)).ToList(),
                verts.Select(v => v.Bulge).ToList(), p2.Closed, s.ArcMode,
                s.ArcValue);
            elev = p2.Elevation;
            closed = p2.Closed;
        }
        else
            return null;

        // A 3D polyline needs at least two points. Every point gets the same Z, so the result is
        // level at the source elevation.
        if (flat.Count < 2)
            return null;
        var coll = new Point3dCollection();
        foreach (var (x, y) in flat)
            coll.Add(new Point3d(x, y, elev));
        return new Polyline3d(Poly3dType.SimplePoly, coll, closed);
    }

    // Point reading handling block-reference attributes (STT, then SO, then TEN).
    public static (P3 P, string Name)? PointOf(Entity e, Transaction tr)
    {
        // Returns a position plus a name. Plain points always get an empty name, and entity types
        // other than points and block references give null.
        switch (e)
        {
            case DBPoint dp:
                return (new P3(dp.Position.X, dp.Position.Y, dp.Position.Z), "");
            case BlockReference br:
            {
                var name = "";
                foreach (ObjectId aid in br.AttributeCollection)
                {
                    if (tr.GetObject(aid, OpenMode.ForRead, false, true) is not AttributeReference ar)
                        continue;
                    // Only attributes with non-blank text count. An STT attribute ends the search
                    // at once; otherwise, of the SO and TEN attributes, the one met last in the
                    // attribute collection supplies the name.
                    if ((ar.Tag.Equals("STT", StringComparison.OrdinalIgnoreCase)
                         || ar.Tag.Equals("SO", StringComparison.OrdinalIgnoreCase)
                         || ar.Tag.Equals("TEN", StringComparison.OrdinalIgnoreCase))
                        && ar.TextString.Trim().Length > 0)
                    {
                        name = ar.TextString.Trim();
                        if (ar.Tag.Equals("STT", StringComparison.OrdinalIgnoreCase))
                            break;
                    }
                }

                return (new P3(br.Position.X, br.Position.Y, br.Position.Z), name);
            }
            default:
                return null;
        }
    }

    // ================= Curve Labels: lengths & bearings (port of 2.4.0) =================

    // Recognised curve shapes, port of ZALDELIA "shape()".
    public static (List<P3> P, List<double>? Bulges, bool Closed)?
        Shape(Entity e, Transaction tr)
    {
        // Returns vertices in drawing order, a bulge list and the closed flag, or null for
        // unsupported entities. 3D polylines and lines return an empty bulge list, which later
        // makes every span straight.
        switch (e)
        {
            case Polyline pl:
            {
                var n = pl.NumberOfVertices;
                return (Enumerable.Range(0, n).Select(pl.GetPoint3dAt)
                        .Select(p => new P3(p.X, p.Y, p.Z)).ToList(),
                    Enumerable.Range(0, n).Select(pl.GetBulgeAt).ToList(), pl.Closed);
            }
            case Polyline2d p2:
            {
                var verts = p2.Cast<ObjectId>()
                    .Select(v => (Vertex2d)tr.GetObject(v, OpenMode.ForRead))
                    .Where(v => v.VertexType != Vertex2dType.SplineFrameControlPoint).ToList();
                // 2D polyline vertices get the polyline's elevation as Z, so their spans label as
                // level.
                return (verts.Select(v => new P3(v.Position.X, v.Position.Y, p2.Elevation)).ToList(),
                    verts.Select(v => v.Bulge).ToList(), p2.Closed);
            }
            case Polyline3d p3:
                return (Vertices(p3, tr), new List<double>(), p3.Closed);
            case Line ln:
                return ([new P3(ln.StartPoint.X, ln.StartPoint.Y, ln.StartPoint.Z),
                    new P3(ln.EndPoint.X, ln.EndPoint.Y, ln.EndPoint.Z)], new List<double>(), false);
            default:
                return null;
        }
    }

    // "CC_KT|<handle>" — persistent XData tag; labels match back to the shape via this handle.
    public static string LabelTag(Entity e) { return "CC_KT|" + e.Handle; }

    /// <summary>
    /// Produces the same tag as LabelTag from an ObjectId alone, so callers can match labels
    /// without opening the shape.
    /// </summary>
    public static string LabelTagOf(ObjectId id) { return "CC_KT|" + id.Handle; }

    // The one engine used by the command and the floating panel. When s.Replace is on, the
    // previous labels of these shapes are erased first, as regenerated together.
    public static (int Shapes, int Labels, int Erased) LabelSegments(Database db,
        IEnumerable<ObjectId> ids, SegmentLabelSettings s)
    {
        var shapes = 0;
        var labels = 0;
        var erased = 0;
        using (var tr = db.TransactionManager.StartTransaction())
        {
            var draw = new UtilDraw(db, tr);
            var textStyle = DrawHelper.EnsureTextStyle(db, tr);
            // Shapes are gathered in a first pass so that all old labels can be erased before any
            // new ones are drawn. Otherwise new labels with the same tag could be erased too.
            var shapeList = new List<(Entity E, string Tag, (List<P3> P, List<double>? Bulges, bool Closed) Sh)>();
            foreach (var id in ids)
            {
                if (tr.GetObject(id, OpenMode.ForRead, false, true) is not Entity ent)
                    continue;
                if (Shape(ent, tr) is { } sh)
                    shapeList.Add((ent, LabelTag(ent), sh));
            }

            if (s.Replace && shapeList.Count > 0)
            {
                var tags = new HashSet<string>(shapeList.Select(x => x.Tag), StringComparer.Ordinal);
                erased = draw.Clear(tags.Contains);
            }

            // The progress total is the sum of vertex counts, while Step is called once per label,
            // so the count is approximate when some spans get no label.
            using var prog = new ScanProgress("ZALDELIA: ghi kích thước đoạn",
                shapeList.Sum(x => x.Sh.P.Count));
            foreach (var (entE, tag, shT) in shapeList)
            {
                var labels_ = SegmentLabels.Build(shT.P, shT.Bulges, shT.Closed, s);
                if (labels_.Count == 0)
                    continue;
                shapes++;
                foreach (var lab in labels_)
                {
                    prog.Step();
                    var A = shT.P[lab.Index];
                    // The modulo wraps the last index back to vertex 0, giving the closing span of
                    // a closed shape.
                    var B = shT.P[(lab.Index + 1) % shT.P.Count];
                    var z = (A.Z + B.Z) / 2;
                    // Arcs stay as a ZALDELIA-style text note (ground distance + bearing per arc);
                    // straight spans become real AutoCAD aligned dimensions.
                    var arcSeg = lab.Index < shT.Bulges!.Count && Math.Abs(shT.Bulges![lab.Index]) > 1e-12;
                    if (s.Mode == SegmentLabelMode.Dimension && !arcSeg)
                    {
                        // True world-space DIMENSION entity from the visible span endpoints
                        // (AutoCAD analogue of ZALDELIA.Util_DrawDimAligned). Placed at the
                        // segment's height so it renders right in the drawing.
                        var dim = new AlignedDimension(
                            new Point3d(A.X, A.Y, z),
                            new Point3d(B.X, B.Y, z),
                            new Point3d(lab.X, lab.Y, z), "", db.Dimstyle);
                        draw.Add(dim, s.Layer, tag);
                        StyleDimension(dim, s.TextHeight, textStyle, s.Decimals,
                            s.CommaDecimal);
                        // In Dimpost, "<>" stands for the measured value, so prefix and suffix
                        // wrap it without replacing it.
                        if (s.Prefix.Length > 0 || s.Suffix.Length > 0)
                            dim.Dimpost = s.Prefix + "<>" + s.Suffix;
                        if (!s.Length)
                            dim.DimensionText = " ";
                        // Calling Text with Length off returns only the bearing and slope parts,
                        // formatted with the chosen decimal separator; an empty result means
                        // neither was requested.
                        var azrad = SegmentLabels.Text(lab.Length, lab.Azimuth, A, B, Math.Sqrt(
                            (B.X - A.X) * (B.X - A.X) + (B.Y - A.Y) * (B.Y - A.Y)),
                            new SegmentLabelSettings
                            {
                                Length = false, Azimuth = s.Azimuth, Slope = s.Slope,
                                CommaDecimal = s.CommaDecimal
                            });
                        if (azrad.Length > 0)
                            // "\X" moves the bearing to a second line below the length.
                            dim.DimensionText = (s.Length ? "<>" : "") + "\\X" + azrad;
                        // When the endpoints differ in height, the measured plan value is replaced
                        // by lab.Length formatted with Number, keeping the prefix, suffix and
                        // bearing line.
                        if (s.SlopeLength && s.Length && Math.Abs(B.Z - A.Z) > 1e-9)
                            dim.DimensionText = s.Prefix +
                                                SegmentLabels.Number(lab.Length, s.Decimals, s.CommaDecimal) +
                                                s.Suffix + (azrad.Length > 0 ? "\\X" + azrad : "");
                    }
                    else
                    {
                        var t = new DBText
                        {
                            TextString = lab.Text, Height = s.TextHeight,
                            Rotation = lab.Rotation, TextStyleId = textStyle
                        };
                        // With middle alignment AutoCAD positions text from AlignmentPoint.
                        // AdjustAlignment runs after the text is added so the stored position is
                        // worked out from that point.
                        t.HorizontalMode = TextHorizontalMode.TextMid;
                        t.VerticalMode = TextVerticalMode.TextVerticalMid;
                        t.AlignmentPoint = new Point3d(lab.X, lab.Y, z);
                        draw.Add(t, s.Layer, tag);
                        t.AdjustAlignment(db);
                    }

                    labels++;
                }
            }

            tr.Commit();
            return (shapes, labels, erased);
        }
    }

    // AutoCAD analogue of ZALDELIA's CadUtilities.StyleDimension.
    public static void StyleDimension(Dimension dim, double h, ObjectId textStyle,
        int decimals, bool comma)
    {
        // Every size scales with the text height. For example, h = 2 gives arrow 1.6, extension
        // 1.0, offset 0.6 and gap 0.6.
        dim.Dimtxt = h;
        dim.Dimasz = h * 0.8;
        dim.Dimexe = h * 0.5;
        dim.Dimexo = h * 0.3;
        dim.Dimgap = h * 0.3;
        dim.TextStyleId = textStyle;
        // The decimal places are clamped to 0..8, so out-of-range settings cannot reach Dimdec.
        dim.Dimdec = Math.Max(0, Math.Min(8, decimals));
        dim.Dimdsep = comma ? ',' : '.';
        dim.Dimscale = 1.0;
        // A Dimtad of 1 puts the text above the dimension line, which keeps the second bearing
        // line clear of the span.
        dim.Dimtad = 1;
    }

    // ================= Offset preset (port of 2.4.2 ZALDELIA_OffsetPreset) =================

    // Rải từ trục lộ với từng dòng của bảng cấu hình.
    public static OffsetResult Offset(Database db, IEnumerable<ObjectId> ids,
        OffsetPreset preset, bool deleteSource)
    {
        // The plan pairs each signed distance with the row that supplies its layer, colour and
        // linetype. Every source curve gets the whole plan.
        var plan = OffsetPlan.Expand(preset.Rows);
        var drawn = 0;
        var processed = 0;
        var skipped = 0;
        var notes = new List<string>();
        using (var tr = db.TransactionManager.StartTransaction())
        {
            UtilDraw.EnsureRegApp(db, tr);
            // Layers are created at most once per name per run; names are compared
            // case-insensitively after trimming.
            var layers = new Dictionary<string, ObjectId>(StringComparer.OrdinalIgnoreCase);
            foreach (var id in ids)
            {
                if (tr.GetObject(id, OpenMode.ForRead, false, true) is not Curve src)
                    continue;
                // 3D polylines are refused outright with a note, each counting as one skip.
                if (src is Polyline3d)
                {
                    skipped++;
                    notes.Add("3DPOLY " + src.Handle +
                        ": AutoCAD không rải song song được — đổi sang polyline 2D (ZALDELIA_CC_DOIDUONG) trước.");
                    continue;
                }

                var owner = (BlockTableRecord)tr.GetObject(src.OwnerId, OpenMode.ForWrite);
                var anySide = false;
                foreach (var (signed, row) in plan)
                {
                    var off = OffsetSide(src, signed);
                    if (off == null)
                    {
                        // Each side that cannot be offset adds its own skip and note, so Skipped
                        // can be larger than the number of sources.
                        skipped++;
                        notes.Add(src.GetRXClass().DxfName + " " + src.Handle + ": không rải được " +
                                  OffsetPlan.Describe(signed) + ".");
                        continue;
                    }

                    off.SetPropertiesFrom(src);
                    if (row.Layer.Trim().Length > 0)
                    {
                        if (!layers.TryGetValue(row.Layer.Trim(), out var lid))
                            layers[row.Layer.Trim()] = lid =
                                Layers.LayerService.EnsureStandard(db, tr, row.Layer.Trim(), 7,
                                    LineWeight.ByLineWeightDefault);
                        off.LayerId = lid;
                    }

                    // Colour 0 maps to ByBlock, 256 to ByLayer, and any other value is used as an
                    // ACI index.
                    off.Color = row.Color switch
                    {
                        0 => Autodesk.AutoCAD.Colors.Color.FromColorIndex(
                            Autodesk.AutoCAD.Colors.ColorMethod.ByBlock, 0),
                        256 => Autodesk.AutoCAD.Colors.Color.FromColorIndex(
                            Autodesk.AutoCAD.Colors.ColorMethod.ByLayer, 256),
                        _ => Autodesk.AutoCAD.Colors.Color.FromColorIndex(
                            Autodesk.AutoCAD.Colors.ColorMethod.ByAci, (short)row.Color)
                    };
                    // A null result keeps the linetype that SetPropertiesFrom copied from the
                    // source.
                    var ltid = EnsureLinetype(db, tr, row.Linetype);
                    if (ltid != null)
                        off.LinetypeId = (ObjectId)ltid;
                    owner.AppendEntity(off);
                    tr.AddNewlyCreatedDBObject(off, true);
                    UtilDraw.Tag(off, "CC_RD");
                    drawn++;
                    anySide = true;
                }

                // A source counts as processed, and is erased when asked, only when at least one
                // of its sides was drawn. A fully failed source therefore stays in the drawing.
                if (anySide)
                {
                    processed++;
                    if (deleteSource)
                    {
                        tr.GetObject(src.ObjectId, OpenMode.ForWrite, false, true);
                        src.Erase();
                    }
                }
            }

            tr.Commit();
            return new OffsetResult(processed, drawn, skipped, notes);
        }
    }

    // AutoCAD's signed offset follows an unknowable native normal, so probe +s and decide
    // by which side the offset actually sits on (the proven ZALDELIA pattern).
    public static Curve? OffsetSide(Curve src, double signed)
    {
        // The requested distance is tried first and then its negation, and each result is kept
        // only if Side reports the same sign as signed. For example, with signed = +5, if
        // offsetting by 5 lands on the negative side it is disposed and −5 is tried.
        foreach (var req in new[] { signed, -signed })
        {
            DBObjectCollection coll;
            try
            {
                coll = src.GetOffsetCurves(req);
            }
            catch (Exc)
            {
                continue;
            }

            var all = coll.Cast<DBObject>().OfType<Curve>().ToList();
            if (all.Count == 0)
                continue;
            var chosen = all[0];
            var side = Side(src, chosen);
            // A side of about zero, which includes the 0 Side returns on error, is accepted
            // because the side cannot be judged. The extra curves in the collection are disposed
            // because they are never added to the database.
            if (Math.Sign(side) == Math.Sign(signed) || Math.Abs(side) < 1e-12)
            {
                foreach (var extra in coll.Cast<DBObject>())
                    if (!ReferenceEquals(extra, chosen))
                        extra.Dispose();
                return chosen;
            }

            foreach (DBObject extra in coll)
                extra.Dispose();
        }

        return null;
    }

    /// <summary>
    /// Measures which side of the source the offset lies on. It takes the offset's mid-parameter
    /// point, the nearest source point and the tangent there, then asks SideOf for a signed result.
    /// </summary>
    private static double Side(Curve src, Curve off)
    {
        try
        {
            var mid = off.GetPointAtParameter((off.StartParam + off.EndParam) / 2);
            var on = src.GetClosestPointTo(mid, false);
            var d = src.GetFirstDerivative(src.GetParameterAtPoint(on));
            return OffsetPlan.SideOf(on.X, on.Y, d.X, d.Y, mid.X, mid.Y);
        }
        catch (Exc)
        {
            return 0;
        }
    }

    // The drawing's line-type table first; if missing, load acadiso.lin then acad.lin.
    public static ObjectId? EnsureLinetype(Database db, Transaction tr, string name)
    {
        // A null or blank name returns null, which callers read as keeping the current linetype.
        var n = (name ?? "").Trim();
        if (n.Length == 0)
            return null;
        var lt = (LinetypeTable)tr.GetObject(db.LinetypeTableId, OpenMode.ForRead);
        // ByLayer and ByBlock always exist in the linetype table, so they are returned directly.
        if (n.Equals("ByLayer", StringComparison.OrdinalIgnoreCase))
            return lt["ByLayer"];
        if (n.Equals("ByBlock", StringComparison.OrdinalIgnoreCase))
            return lt["ByBlock"];
        if (lt.Has(n))
            return lt[n];
        foreach (var file in new[] { "acadiso.lin", "acad.lin" })
            try
            {
                // A load failure is logged and the next file is tried. Null is returned when
                // neither file defines the name.
                db.LoadLineTypeFile(n, file);
                if (lt.Has(n))
                    return lt[n];
            }
            catch (Exc ex)
            {
                Log.Info("Không nạp được kiểu nét " + n + " từ " + file + ": " + ex.Message);
            }

        return null;
    }

    // ================= Curve Through Points (2.8) =================

    // Line/Polyline through the given points (optionally Catmull-Rom smoothed), written in
    // the current space. Caller supplies >=2 points; we drop immediate duplicates.
    public static ObjectId Through(Database db, IReadOnlyList<P3> pts, CurveConvertSettings s)
    {
        // Only consecutive points within 1e-9 of each other are merged; a point repeated later in
        // the list stays.
        var clean = CurveMath.Dedupe(pts, 1e-9);
        if (clean.Count < 2)
            throw new UserException("Cần ít nhất 2 điểm khác nhau.");

        using var tr = db.TransactionManager.StartTransaction();
        var draw = new UtilDraw(db, tr);
        Entity ent;
        switch (s.Output)
        {
            // Splines and smoothed polylines need at least three distinct points. With two, the
            // switch falls through to the plain polyline.
            case ThroughOutput.Spline when clean.Count >= 3:
            {
                var coll = new Point3dCollection();
                foreach (var p in clean)
                    coll.Add(new Point3d(p.X, p.Y, p.Z));
                if (s.Closed)
                    coll.Add(new Point3d(clean[0].X, clean[0].Y, clean[0].Z));
                ent = new Spline(coll, 4, 0.0); // kept open for correct snapping
                break;
            }
            case ThroughOutput.SmoothPolyline when clean.Count >= 3:
            {
                var smooth = CurveMath.CatmullRom(clean, s.SmoothSegments, s.Closed);
                // The last smoothed point duplicates the first on closed paths, so it is dropped
                // and the Closed flag draws that span.
                if (s.Closed && smooth.Count > 1)
                    smooth.RemoveAt(smooth.Count - 1);
                ent = Build(smooth, s.Closed, false, ElevationPick.First);
                break;
            }
            default:
                // A closed plain path needs three points, since closing two points would only
                // retrace the same segment.
                ent = Build(clean, s.Closed && clean.Count >= 3, false, ElevationPick.First);
                break;
        }

        // A blank layer setting falls back to the drawing's current layer. The ObjectId returned
        // is valid because Add has already appended the entity.
        var lname = s.Layer.Trim().Length > 0 ? s.Layer.Trim() : CurrentLayerName(db, tr);
        draw.Add(ent, lname);
        tr.Commit();
        return ent.ObjectId;
    }

    public static string CurrentLayerName(Database db, Transaction tr)
    {
        // Clayer holds the current layer's record id, which is read here only to get its name.
        var ltr = (LayerTableRecord)tr.GetObject(db.Clayer, OpenMode.ForRead);
        return ltr.Name;
    }

    /// <summary>
    /// Converted counts curves that produced output; Skipped counts non-curves, mismatches and
    /// failures; Created holds the new entities' ids.
    /// </summary>
    public sealed record ConvertResult(int Converted, int Skipped, List<string> Notes,
        List<ObjectId> Created);

    /// <summary>
    /// Sources counts curves with at least one drawn side; Created counts all drawn offsets;
    /// Skipped counts refused curves plus failed sides.
    /// </summary>
    public sealed record OffsetResult(int Sources, int Created, int Skipped, List<string> Notes);
}
