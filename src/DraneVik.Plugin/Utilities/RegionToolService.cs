/*
 * Builds area and region geometry in AutoCAD and writes the results out. Selected entities become
 * 2D point lists through Points. These lists either go to PlanarFaces to find closed faces, or are
 * measured one by one. Faces are drawn as boundary polylines and hatches by DrawFaces and
 * MakeHatch. Measure returns AreaItems, optionally named from TEXT/MTEXT inside them. BuildTable,
 * Label and WriteExcel render those items with the same unit factors and decimal format. Strip
 * offsets a line to both sides and hatches the band. Every drawing method works inside its own
 * transaction and commits it once at the end.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;
using Autodesk.AutoCAD.Colors;
using DraneVik.Plugin.Core;
using DraneVik.Plugin.Features.OpenPit;
using DraneVik.Plugin.Features.Tables.Logic;
using DraneVik.Plugin.Features.Utilities.Logic;

// Cong cu 3.1-3.3 - hien thuc AutoCAD (logic thuan nam Features/Utilities/Logic).
namespace DraneVik.Plugin.Features.Utilities;

internal static class RegionToolService
{
    /// <summary>
    /// Created entities are marked with these tags through UtilDraw; Label appends "|" and the
    /// source handle to AreaLabelTag so each region keeps exactly one label, and Measure skips text
    /// whose tag starts with it.
    /// </summary>
    public const string RegionTag = "CC_VK";      // ranh gioi + to mau vung kin
    public const string AreaLabelTag = "CC_DT";   // chu ghi dien tich
    public const string StripTag = "CC_DAI";      // to mau hanh lang

    /// <summary>Hinh hoc 2D cua entity (dinh, dong) - LINE/polyline/cung/tron, kem co kin.</summary>
    public static (List<(double X, double Y)> pts, bool closed)? Points(Entity e, Transaction tr)
    {
        switch (e)
        {
            case Polyline p: return (DrawHelper.Xy(p, tr), p.Closed);
            case Polyline2d p2: return (DrawHelper.Xy(p2, tr), p2.Closed);
            case Polyline3d p3: return (DrawHelper.Xy(p3, tr), p3.Closed);
            case Line ln: return (DrawHelper.Xy(ln, tr), false);
            case Circle ci: return (Sample(ci, 72, true), true);
            case Curve c when c is Arc or Spline or Ellipse:
                return (Sample(c, c is Arc ? 48 : 128, c.Closed), c.Closed);
            default: return null;
        }
    }

    /// <summary>
    /// Splits the parameter range into n equal steps. A closed curve returns n points, because its
    /// end coincides with its start. An open curve returns n + 1 points so the true end point is
    /// included. Example: an arc with n = 48 gives 49 points, from StartParam to EndParam.
    /// </summary>
    private static List<(double X, double Y)> Sample(Curve c, int n, bool closed)
    {
        var list = new List<(double X, double Y)>();
        int m = closed ? n : n + 1;
        for (int i = 0; i < m; i++)
        {
            var p = c.GetPointAtParameter(c.StartParam + (c.EndParam - c.StartParam) * i / n);
            list.Add((p.X, p.Y));
        }
        return list;
    }

    /// <summary>Tao 1 hatch co doi - thu pattern trong .pat (ho tro day du), roi fallback built-in
    /// neu loi; tra null neu tat ca deu that bai.</summary>
    public static Autodesk.AutoCAD.DatabaseServices.Hatch? MakeHatch(
        UtilDraw d, IReadOnlyList<IReadOnlyList<(double X, double Y)>> loops,
        string pattern, double scale, double angleDeg, int color, string layer, double elevation, string tag)
    {
        // Names are compared upper-case and trimmed. An empty name or no loops gives null before
        // any entity is created.
        string name = pattern.Trim().ToUpperInvariant();
        if (name.Length == 0 || loops.Count == 0) return null;
        PatternLibrary.EnsureSupportPath();
        // Uu tien file .pat (ho tro day du).
        var types = PatternLibrary.HasFile(name)
            ? new[] { HatchPatternType.CustomDefined, HatchPatternType.PreDefined }
            : new[] { HatchPatternType.PreDefined, HatchPatternType.CustomDefined };
        // Tries up to two pattern types in turn. A failed attempt erases its hatch, so only the
        // successful hatch stays in the drawing.
        foreach (var type in types)
        {
            var h = new Autodesk.AutoCAD.DatabaseServices.Hatch { Elevation = elevation };
            // The hatch is added to the drawing through d.Add before the pattern and loops are
            // set. This way an exception in the steps below can be undone with Erase.
            d.Add(h, layer, tag);
            try
            {
                // Scale does not apply to SOLID; a non-positive scale falls back to 1.
                if (name != "SOLID")
                    h.PatternScale = scale > 0 ? scale : 1;
                h.SetHatchPattern(name == "SOLID" ? HatchPatternType.PreDefined : type, name);
                if (name != "SOLID" && Math.Abs(angleDeg) > 1e-9)
                {
                    h.PatternAngle = angleDeg * Math.PI / 180.0;
                    h.SetHatchPattern(type, name); // gan lai sau khi doi goc
                }
                // The first loop becomes the External boundary and every later loop is a Default
                // loop, which acts as an island. Callers must therefore put the outer ring first.
                // Each loop is closed by repeating its first vertex, and all bulges are zero, so
                // edges are straight.
                for (int l = 0; l < loops.Count; l++)
                {
                    var vertices = new Point2dCollection();
                    var bulges = new DoubleCollection();
                    foreach (var (x, y) in loops[l]) { vertices.Add(new Point2d(x, y)); bulges.Add(0); }
                    vertices.Add(new Point2d(loops[l][0].X, loops[l][0].Y)); bulges.Add(0); // kin
                    h.AppendLoop(l == 0 ? HatchLoopTypes.External | HatchLoopTypes.Polyline
                                        : HatchLoopTypes.Default | HatchLoopTypes.Polyline,
                                 vertices, bulges);
                }
                h.EvaluateHatch(true);
                // Colour 256 leaves the hatch ByLayer, 0 maps to ByBlock, and any other value is
                // used as an ACI index. Example: 1 gives ACI colour 1.
                if (color != 256) // 256 = ByLayer
                    h.Color = color == 0 ? Color.FromColorIndex(ColorMethod.ByBlock, 0)
                                         : Color.FromColorIndex(ColorMethod.ByAci, (short)color);
                return h;
            }
            catch (Autodesk.AutoCAD.Runtime.Exception ex)
            {
                Log.Info($"Tô mẫu {name} ({type}): {ex.Message}");
                h.Erase();
                // SOLID is always set as PreDefined, so a second pass with the other type would
                // fail the same way.
                if (name == "SOLID") return null; // SOLID dat luon Predefined
            }
        }
        return null;
    }

    /// <summary>
    /// Builds a closed lightweight polyline with one straight, zero-width vertex per ring point.
    /// The polyline is not added to the drawing here.
    /// </summary>
    public static Autodesk.AutoCAD.DatabaseServices.Polyline Ring(IReadOnlyList<(double X, double Y)> ring, double elevation)
    {
        var p = new Autodesk.AutoCAD.DatabaseServices.Polyline { Closed = true, Elevation = elevation };
        for (int i = 0; i < ring.Count; i++)
            p.AddVertexAt(i, new Point2d(ring[i].X, ring[i].Y), 0, 0, 0);
        return p;
    }

    /// <summary>Cong cu 3.2 - tu 1 nhom LINE/polyline: xuat vung kin (ranh gioi) va/hoac to mau.</summary>
    public static RegionResult DrawFaces(Database db, IReadOnlyList<PlanarFace> faces, RegionSettings s, double elevation, string note = "")
    {
        // Counters feed RegionResult. Boundaries counts outer rings plus drawn holes, and Failed
        // counts faces whose hatch could not be built with any pattern type.
        int bounds = 0, hatches = 0, failed = 0;
        using (var tr = db.TransactionManager.StartTransaction())
        {
            var d = new UtilDraw(db, tr);
            foreach (var face in faces)
            {
                // Boundary and hatch are independent options. A face can get both, either, or
                // neither, and Regions still reports faces.Count.
                if (s.Boundary)
                {
                    d.Add(Ring(face.Ring, elevation), s.Layer, RegionTag); bounds++;
                    if (s.Islands)
                        foreach (var hole in face.Holes) { d.Add(Ring(hole, elevation), s.Layer, RegionTag); bounds++; }
                }
                if (s.Hatch)
                {
                    var loops = new List<IReadOnlyList<(double X, double Y)>> { face.Ring };
                    if (s.Islands) loops.AddRange(face.Holes);
                    if (MakeHatch(d, loops, s.Pattern, s.PatternScale, s.PatternAngle, s.Color, s.HatchLayer, elevation, RegionTag) != null)
                        hatches++;
                    else failed++;
                }
            }
            // Commits even when some hatches failed, so successful faces are kept.
            tr.Commit();
            return new RegionResult(faces.Count, bounds, hatches, failed, note);
        }
    }

    public sealed record RegionResult(int Regions, int Boundaries, int Hatches, int Failed, string Note);

    /// <summary>Cong cu 3.2 - tu chon LINE: doc hinh hoc (cung hoa duong cong), ghep thanh cac vung kin.</summary>
    public static RegionResult FromLines(Database db, IEnumerable<ObjectId> ids, RegionSettings s)
    {
        // rings and closedFlags stay index-aligned: entry i of each describes the same entity for
        // PlanarFaces.Find.
        var rings = new List<IReadOnlyList<(double X, double Y)>>();
        var closedFlags = new List<bool>();
        double elevation = 0;
        bool elevationDone = false;
        using (var tr = db.TransactionManager.StartTransaction())
        {
            foreach (var id in ids)
            {
                // Erased or non-entity ids are skipped silently (the open ignores erased objects).
                if (tr.GetObject(id, OpenMode.ForRead, false, true) is not Entity e) continue;
                var g = Points(e, tr);
                if (g == null || g.Value.pts.Count < 2) continue;
                rings.Add(g.Value.pts);
                closedFlags.Add(g.Value.closed);
                // Elevation comes from the first readable curve only. A lightweight polyline uses
                // its Elevation, any other curve uses its start Z, and a later curve at another
                // height does not change it.
                if (!elevationDone && e is Curve c)
                {
                    elevation = e is Polyline pl ? pl.Elevation : c.StartPoint.Z;
                    elevationDone = true;
                }
            }
            tr.Commit();
        }
        // Nothing readable and no closed face are both reported as UserException. The second uses
        // the note from PlanarFaces.Find when it has one.
        if (rings.Count == 0) throw new UserException("Không có đường nào đọc được (LINE, polyline, cung, tròn, spline).");
        var faces = PlanarFaces.Find(rings, closedFlags, s.Tolerance, s.MinArea, out string note);
        if (faces.Count == 0) throw new UserException(note.Length > 0 ? note : "Không tìm được vùng kín nào.");
        return DrawFaces(db, faces, s, elevation, note);
    }

    /// <summary>Cong cu 3.2 - click the nguyen vong kin tu ben trong (ACO TRACEBOUNDARY), xuat ra 1 vong.</summary>
    public static PlanarFace? TraceAt(Autodesk.AutoCAD.EditorInput.Editor ed, Autodesk.AutoCAD.Geometry.Point3d wcsPoint, bool islands, out double elevation)
    {
        elevation = 0;
        DBObjectCollection objs;
        // TraceBoundary returns new, non-database objects. A failure is logged and turned into
        // null instead of an exception.
        try { objs = ed.TraceBoundary(wcsPoint, islands); }
        catch (Autodesk.AutoCAD.Runtime.Exception ex) { Log.Info("ZALDELIA_CC_VUNGKIN dò biên: " + ex.Message); return null; }
        var rings = new List<List<(double X, double Y)>>();
        foreach (DBObject o in objs)
        {
            // Only polylines are used; other returned objects are ignored but still disposed.
            // Bulged segments are densified at π/36 radians, or 5 degrees, per step. Elevation
            // ends up as that of the last polyline read.
            if (o is Polyline pl && pl.NumberOfVertices >= 2)
            {
                int n = pl.NumberOfVertices;
                var raw = Enumerable.Range(0, n).Select(i => pl.GetPoint2dAt(i)).Select(p => (p.X, p.Y)).ToList();
                var b = Enumerable.Range(0, n).Select(pl.GetBulgeAt).ToList();
                rings.Add(OpenPit.Logic.PolyArc.Densify(raw, b, true, Math.PI / 36));
                elevation = pl.Elevation;
            }
            // Every returned object is disposed, because none of them is added to the drawing.
            o.Dispose();
        }
        if (rings.Count == 0) return null;
        // The ring with the largest absolute area is taken as the outer boundary. It is turned to
        // positive signed orientation, and every other ring is turned negative and kept as a hole.
        // Example: rings of area 100 and −4 give outer 100 and one hole of 4.
        var outer = rings.OrderByDescending(r => Math.Abs(AreaMath.SignedArea(r))).First();
        if (AreaMath.SignedArea(outer) < 0) outer.Reverse();
        var face = new PlanarFace { Ring = outer };
        foreach (var r in rings.Where(r => !ReferenceEquals(r, outer)))
        {
            if (AreaMath.SignedArea(r) > 0) r.Reverse();
            face.Holes.Add(r);
        }
        return face;
    }

    // --- Bang dien tich ---

    public static (List<AreaItem> items, int skipped) Measure(Database db, IEnumerable<ObjectId> ids, AreaTableSettings s)
    {
        // items holds measured entities. skippedText counts curves, hatches and regions that gave
        // no positive area. texts collects TEXT/MTEXT centres, strings and heights, used for
        // naming.
        var items = new List<AreaItem>();
        int skippedText = 0;
        var texts = new List<(double X, double Y, string S, double H)>();
        using (var tr = db.TransactionManager.StartTransaction())
        {
            foreach (var id in ids)
            {
                if (tr.GetObject(id, OpenMode.ForRead, false, true) is not Entity e) continue;
                // An empty LayerFilter accepts every layer.
                if (s.LayerFilter.Trim().Length > 0 && !Layers.Logic.LayerGroups.Matches(e.Layer, s.LayerFilter)) continue;
                AreaItem? item = null;
                // An AutoCAD exception while measuring one entity is logged and that entity is
                // skipped, so one bad object does not stop the table.
                try { item = MeasureOne(e, tr); }
                catch (Autodesk.AutoCAD.Runtime.Exception ex) { Log.Info($"ZALDELIA_CC_DIENTICH {e.Handle}: {ex.Message}"); }
                if (item == null || item.Area <= 0)
                {
                    if (e is Curve or Autodesk.AutoCAD.DatabaseServices.Hatch or Region) skippedText++;
                    continue;
                }
                item.Layer = e.Layer;
                item.Handle = e.Handle.ToString();
                var holes = item.Holes.Cast<IReadOnlyList<(double X, double Y)>>().ToList();
                // Label points need a ring of at least three points; otherwise the item gets (0,
                // 0).
                item.LabelPoint = item.Ring.Count >= 3 ? AreaMath.LabelPoint(item.Ring, holes) : (0, 0);
                items.Add(item);
            }
            // The text scan covers the whole current space, not just the selection. It only runs
            // when there is something to name.
            if (s.NameFromText && items.Count > 0)
            {
                var space = (BlockTableRecord)tr.GetObject(db.CurrentSpaceId, OpenMode.ForRead);
                foreach (ObjectId id in space)
                {
                    string cls = id.ObjectClass.DxfName;
                    if (cls != "TEXT" && cls != "MTEXT") continue;
                    if (tr.GetObject(id, OpenMode.ForRead, false, true) is not Entity t) continue;
                    if (s.TextLayerFilter.Trim().Length > 0 && !Layers.Logic.LayerGroups.Matches(t.Layer, s.TextLayerFilter)) continue;
                    string? tagv = DrawHelper.TagOf(t);
                    // Text carrying an area-label tag is ignored, so labels from an earlier run
                    // are never read back as region names.
                    if (tagv != null && tagv.StartsWith(AreaLabelTag, StringComparison.Ordinal)) continue;
                    string raw = t is DBText dt ? dt.TextString : (t is MText mt ? mt.Text : "");
                    double th = t is DBText dt2 ? dt2.Height : (t is MText mt2 ? mt2.TextHeight : 0);
                    var c = UtilDraw.Center(t);
                    // Line breaks are flattened to spaces so a multi-line MTEXT becomes a one-line
                    // name. Text with no centre point is dropped.
                    if (c != null) texts.Add((c.Value.x, c.Value.y, raw.Replace("\r", " ").Replace("\n", " ").Trim(), th));
                }
                foreach (var it in items) it.Name = AreaMath.PickName(it, texts);
            }
            tr.Commit();
        }
        // Items pass through AreaMath.Arrange with the table settings before being returned.
        // skipped is returned as counted.
        return (AreaMath.Arrange(items, s), skippedText);
    }

    private static AreaItem? MeasureOne(Entity e, Transaction tr)
    {
        switch (e)
        {
            // Each hatch loop becomes a point list. Polyline loops are densified from their
            // bulges, with a repeated closing vertex dropped. Curve loops are sampled with 2
            // points per line segment and 32 per other curve, and consecutive duplicates are
            // skipped. Loops with fewer than three points are ignored.
            case Autodesk.AutoCAD.DatabaseServices.Hatch h:
            {
                var dense = new List<List<(double X, double Y)>>();
                double perimeter = 0; int outer = -1;
                for (int i = 0; i < h.NumberOfLoops; i++)
                {
                    var loop = h.GetLoopAt(i);
                    var l = new List<(double X, double Y)>();
                    if (loop.IsPolyline)
                    {
                        var verts = loop.Polyline.Cast<BulgeVertex>().ToList();
                        var raw = verts.Select(v => (v.Vertex.X, v.Vertex.Y)).ToList();
                        var bl = verts.Select(v => v.Bulge).ToList();
                        if (raw.Count > 1 && Math.Abs(raw[0].X - raw[^1].X) < 1e-9 && Math.Abs(raw[0].Y - raw[^1].Y) < 1e-9)
                            { raw.RemoveAt(raw.Count - 1); bl.RemoveAt(bl.Count - 1); }
                        l = OpenPit.Logic.PolyArc.Densify(raw, bl, true, Math.PI / 36);
                    }
                    else
                    {
                        foreach (var cu in loop.Curves)
                        {
                            var pts = cu.GetSamplePoints(cu is Autodesk.AutoCAD.Geometry.LineSegment2d ? 2 : 32);
                            foreach (var p in pts)
                                if (l.Count == 0 || Math.Abs(l[^1].X - p.X) > 1e-9 || Math.Abs(l[^1].Y - p.Y) > 1e-9)
                                    l.Add((p.X, p.Y));
                        }
                        if (l.Count > 1 && Math.Abs(l[0].X - l[^1].X) < 1e-9 && Math.Abs(l[0].Y - l[^1].Y) < 1e-9)
                            l.RemoveAt(l.Count - 1);
                    }
                    if (l.Count < 3) continue;
                    perimeter += AreaMath.Perimeter(l, closed: true);
                    // The first External or Outermost loop is the outer ring. If no loop has those
                    // flags, the loop with the largest absolute area is used instead.
                    if ((loop.LoopType & (HatchLoopTypes.External | HatchLoopTypes.Outermost)) != 0 && outer < 0) outer = dense.Count;
                    dense.Add(l);
                }
                if (dense.Count == 0) return null;
                if (outer < 0) outer = dense.IndexOf(dense.OrderByDescending(l => Math.Abs(AreaMath.SignedArea(l))).First());
                // Area cua hatch; loi thi lay vong ngoai tru cac lo.
                double area;
                // Uses the hatch's own Area. If AutoCAD throws, it falls back to outer ring area
                // minus every other loop's area, so islands are subtracted. Example: outer 50 with
                // holes 5 and 3 gives 42.
                try { area = h.Area; }
                catch (Autodesk.AutoCAD.Runtime.Exception)
                {
                    area = Math.Abs(AreaMath.SignedArea(dense[outer]))
                         - dense.Where((_, i) => i != outer).Sum(l => Math.Abs(AreaMath.SignedArea(l)));
                }
                return new AreaItem
                {
                    Area = area,
                    Perimeter = perimeter,
                    Kind = "Hatch",
                    Ring = dense[outer],
                    Holes = dense.Where((_, i) => i != outer).ToList(),
                };
            }
            case Region region:
            {
                // A region has no vertex list, so its bounding box serves as Ring for label
                // placement only. Area and perimeter still come from the region itself.
                var bb = region.GeometricExtents;
                return new AreaItem
                {
                    Area = region.Area,
                    Perimeter = region.Perimeter,
                    Kind = "Region",
                    // Khong co poly: vong chu nhat bao
                    Ring = new() { (bb.MinPoint.X, bb.MinPoint.Y), (bb.MaxPoint.X, bb.MinPoint.Y), (bb.MaxPoint.X, bb.MaxPoint.Y), (bb.MinPoint.X, bb.MaxPoint.Y) },
                };
            }
            case Curve cu:
            {
                var pts = Points(cu, tr);
                if (pts == null || pts.Value.pts.Count < 3) return null;
                var src = pts.Value.pts;
                // A curve counts as closed when its closed flag is set, or when its first and last
                // points coincide within 1e-9. In the second case the duplicate last point is
                // removed, so the ring does not repeat its start.
                bool closed = pts.Value.closed
                    || (Math.Abs(src[0].X - src[^1].X) < 1e-9 && Math.Abs(src[0].Y - src[^1].Y) < 1e-9);
                if (!closed) return null;
                var pl = src.ToList();
                if (!pts.Value.closed) pl.RemoveAt(pl.Count - 1);
                double area;
                double per;
                // 3D polylines are measured on their XY projection with the shoelace sum and the
                // ring perimeter. Other curves use their Area and their length up to EndParam,
                // falling back to the point ring if AutoCAD throws.
                if (cu is Autodesk.AutoCAD.DatabaseServices.Polyline3d)
                {
                    area = Math.Abs(AreaMath.SignedArea(pl));
                    per = AreaMath.Perimeter(pl, true);
                }
                else
                {
                    try { area = Math.Abs(cu.Area); }
                    catch (Autodesk.AutoCAD.Runtime.Exception) { area = Math.Abs(AreaMath.SignedArea(pl)); }
                    try { per = cu.GetDistanceAtParameter(cu.EndParam); } catch (Autodesk.AutoCAD.Runtime.Exception) { per = AreaMath.Perimeter(pl, true); }
                }
                // For curves closed only by coinciding end points, the perimeter is recomputed
                // from the ring rather than taken from the curve length. Kind records the DXF
                // class name, such as LWPOLYLINE.
                return new AreaItem
                {
                    Area = area,
                    Perimeter = pts.Value.closed ? per : AreaMath.Perimeter(pl, true),
                    Kind = cu.GetRXClass().DxfName,
                    Ring = pl,
                };
            }
        }
        return null;
    }

    /// <summary>Bang dien tich: STT, ten vung, dien tich (+ chu vi, layer), dong tong co cong thuc SUM.</summary>
    public static SourceTable BuildTable(IReadOnlyList<AreaItem> items, AreaTableSettings s)
    {
        // af and pf convert drawing area and length into the table units. Both are applied to
        // every row and to the stored totals.
        var (af, pf) = AreaMath.Factors(s);
        var cols = new List<string> { "STT", "Tên vùng", $"Diện tích ({AreaMath.UnitText(s.Unit)})" };
        if (s.Perimeter) cols.Add("Chu vi (m)");
        if (s.LayerColumn) cols.Add("Layer");
        bool title = s.Title.Trim().Length > 0;
        // Row layout is an optional title row, then the header at r0, then one row per item, then
        // the total. Example: with a title and 3 items the table has 6 rows, items at rows 2–4 and
        // the total at row 5.
        int r0 = title ? 1 : 0;
        var t = new SourceTable(r0 + 1 + items.Count + 1, cols.Count);
        if (title)
        {
            t[0, 0] = SourceCell.OfText(s.Title.Trim());
            t.AddMerge(new MergeRange(0, 0, 1, cols.Count));
        }
        for (int c = 0; c < cols.Count; c++) t[r0, c] = SourceCell.OfText(cols[c]);
        // Decimals are capped at six places; zero or less gives a whole-number format.
        string areaFormat = s.Decimals > 0 ? "#,##0." + new string('0', Math.Min(6, s.Decimals)) : "#,##0";
        for (int i = 0; i < items.Count; i++)
        {
            int r = r0 + 1 + i, c = 0;
            t[r, c++] = SourceCell.OfNumber(i + 1, "0");
            t[r, c++] = SourceCell.OfText(items[i].Name);
            t[r, c++] = SourceCell.OfNumber(items[i].Area * af, areaFormat);
            if (s.Perimeter) t[r, c++] = SourceCell.OfNumber(items[i].Perimeter * pf, "#,##0.00");
            if (s.LayerColumn) t[r, c] = SourceCell.OfText(items[i].Layer);
        }
        int totalRow = r0 + 1 + items.Count;
        t[totalRow, 0] = new SourceCell { Kind = CellKind.Text, Text = "Tổng cộng", Bold = true, Align = HAlign.Center };
        t.AddMerge(new MergeRange(totalRow, 0, 1, 2));
        // The total cell stores the computed sum as a value. The SUM formula is attached
        // separately, and only when there are items.
        t[totalRow, 2] = new SourceCell { Kind = CellKind.Number, Number = items.Sum(i => i.Area) * af, Format = areaFormat, Bold = true };
        // Row indices here are zero-based, while the formula needs one-based Excel rows. The first
        // item row, r0 + 1, becomes r0 + 2. The zero-based total row equals the one-based number
        // of the last item row. Example: title and 3 items give SUM(C3:C5). Columns C and D hold
        // because area is column 2 and perimeter, when shown, directly follows it.
        string firstRow = (r0 + 1 + 1).ToString(System.Globalization.CultureInfo.InvariantCulture), lastRow = totalRow.ToString(System.Globalization.CultureInfo.InvariantCulture);
        if (items.Count > 0)
            t.Formulas.Add(new TableFormulaEntry { Row = totalRow, Col = 2, Formula = $"=SUM(C{firstRow}:C{lastRow})", Format = areaFormat, Source = "dientich" });
        if (s.Perimeter)
        {
            t[totalRow, 3] = new SourceCell { Kind = CellKind.Number, Number = items.Sum(i => i.Perimeter) * pf, Format = "#,##0.00", Bold = true };
            if (items.Count > 0)
                t.Formulas.Add(new TableFormulaEntry { Row = totalRow, Col = 3, Formula = $"=SUM(D{firstRow}:D{lastRow})", Format = "#,##0.00", Source = "dientich" });
        }
        return t;
    }

    /// <summary>Preset bang dien tich - ke thua khung ten/do rong cua he bang chung.</summary>
    public static TablePreset Preset(AreaTableSettings s) => new()
    {
        Name = "ZALDELIA diện tích",
        Scale = s.Scale,
        Unit = s.DrawingMillimeter ? DrawingUnit.Mm : DrawingUnit.AutoCadUnit,
        TextMm = s.TextMm,
        HeaderRows = s.Title.Trim().Length > 0 ? 2 : 1,
        HeaderBold = true,
        Layer = "KC-KHUNG_TEN",
        MaxColumnMm = 70,
    };

    /// <summary>Ghi chu MText dien tich tai tung vung: xoa chu cu cua cac vung nay (tag CC_DT|handle), them chu moi.</summary>
    public static int Label(Database db, IReadOnlyList<AreaItem> items, AreaTableSettings s)
    {
        double af = AreaMath.Factors(s).Item1;
        // Converts paper text height to drawing units at 1:Scale. In millimetre drawings it
        // multiplies by Scale; otherwise it multiplies by Scale / 1000. Example: 2.5 mm at 1:500
        // gives 1250 in mm or 1.25 in metres.
        double h = s.TextMm * (s.DrawingMillimeter ? s.Scale : s.Scale / 1000.0); // chieu cao chu de 1:scale
        int n = 0;
        using (var tr = db.TransactionManager.StartTransaction())
        {
            var d = new UtilDraw(db, tr);
            var style = DrawHelper.EnsureTextStyle(db, tr);
            if (items.Count > 0)
            {
                // Only labels for the handles being labelled now are cleared, through d.Clear with
                // the keep set. Labels of other regions remain.
                var keep = new HashSet<string>(items.Select(it => AreaLabelTag + "|" + it.Handle), StringComparer.Ordinal);
                d.Clear(keep.Contains);
            }
            foreach (var it in items)
            {
                string tag = AreaLabelTag + "|" + it.Handle;
                string val = TableFormula.Fixed(it.Area * af, s.Decimals, ',', '.') + " " + AreaMath.UnitText(s.Unit);
                // When a name is present and LabelName is set, the escaped name goes on its own
                // line before the "S = value unit" line, separated by the MText paragraph code \P.
                string text = (s.LabelName && it.Name.Length > 0 ? CellText.Escape(it.Name) + "\\P" : "") + "S = " + val;
                var mt = new MText
                {
                    Contents = text,
                    TextHeight = h,
                    TextStyleId = style,
                    Attachment = AttachmentPoint.MiddleCenter,
                    Location = new Point3d(it.LabelPoint.X, it.LabelPoint.Y, 0),
                };
                d.Add(mt, s.LabelLayer, tag);
                n++;
            }
            tr.Commit();
            return n;
        }
    }

    /// <summary>Ghi bang dien tich ra xlsx: bang + dong tong co cong thuc SUM (sua so la cap nhat).</summary>
    public static void WriteExcel(string path, IReadOnlyList<AreaItem> items, AreaTableSettings s, string source)
    {
        var (af, pf) = AreaMath.Factors(s);
        // The layout is fixed: title merged in row 1, source text in row 2, header in row 3, items
        // from row 4, then the total row. Layer and object kind columns are always written, unlike
        // in BuildTable.
        using var wb = new ClosedXML.Excel.XLWorkbook();
        var ws = wb.AddWorksheet("Diện tích");
        var cols = new List<string> { "STT", "Tên vùng", $"Diện tích ({AreaMath.UnitText(s.Unit)})" };
        if (s.Perimeter) cols.Add("Chu vi (m)");
        cols.Add("Layer"); cols.Add("Loại đối tượng");
        int r = 1;
        ws.Cell(r, 1).Value = s.Title.Trim().Length > 0 ? s.Title.Trim() : "BẢNG DIỆN TÍCH";
        ws.Range(r, 1, r, cols.Count).Merge().Style.Font.SetBold().Font.SetFontSize(13).Alignment.SetHorizontal(ClosedXML.Excel.XLAlignmentHorizontalValues.Center);
        r++;
        ws.Cell(r, 1).Value = source; ws.Cell(r, 1).Style.Font.Italic = true;
        r++;
        int firstHead = r;
        for (int c = 0; c < cols.Count; c++) ws.Cell(r, c + 1).Value = cols[c];
        ws.Range(r, 1, r, cols.Count).Style.Font.SetBold().Fill.SetBackgroundColor(ClosedXML.Excel.XLColor.FromHtml("#DDE6F0")).Alignment.SetHorizontal(ClosedXML.Excel.XLAlignmentHorizontalValues.Center);
        r++;
        int firstItem = r;
        string areaFormat = s.Decimals > 0 ? "#,##0." + new string('0', Math.Min(6, s.Decimals)) : "#,##0";
        for (int i = 0; i < items.Count; i++)
        {
            int c = 1;
            ws.Cell(r, c++).Value = i + 1;
            ws.Cell(r, c++).Value = items[i].Name;
            // Stored values are rounded to 6 decimals for area and 4 for perimeter; the number
            // format controls what is displayed.
            ws.Cell(r, c).Value = Math.Round(items[i].Area * af, 6);
            ws.Cell(r, c++).Style.NumberFormat.Format = areaFormat;
            if (s.Perimeter)
            {
                ws.Cell(r, c).Value = Math.Round(items[i].Perimeter * pf, 4);
                ws.Cell(r, c++).Style.NumberFormat.Format = "#,##0.00";
            }
            ws.Cell(r, c++).Value = items[i].Layer;
            ws.Cell(r, c).Value = items[i].Kind;
            r++;
        }
        ws.Cell(r, 1).Value = "Tổng cộng";
        ws.Range(r, 1, r, 2).Merge().Style.Font.SetBold().Alignment.SetHorizontal(ClosedXML.Excel.XLAlignmentHorizontalValues.Center);
        int totalRow = r;
        ws.Cell(r, 3).Style.NumberFormat.Format = areaFormat; ws.Cell(r, 3).Style.Font.Bold = true;
        if (s.Perimeter) { ws.Cell(r, 4).Style.NumberFormat.Format = "#,##0.00"; ws.Cell(r, 4).Style.Font.Bold = true; }
        // Thin borders cover the header, item and total rows but not the title, source or notes.
        var box = ws.Range(firstHead, 1, r, cols.Count);
        box.Style.Border.InsideBorder = ClosedXML.Excel.XLBorderStyleValues.Thin;
        box.Style.Border.OutsideBorder = ClosedXML.Excel.XLBorderStyleValues.Thin;
        r += 2;
        string unit = s.DrawingMillimeter ? "mm" : "m";
        foreach (string note in new[]
        {
            "Căn cứ / cách tính:",
            "- Diện tích hình chiếu bằng (2D) đo trong AutoCAD: polyline kín, tròn, elip / spline kín theo thuộc tính Area của đối tượng; hatch = diện tích mảng tô (vòng ngoài trừ đảo); region = Area.",
            "- Đa giác (3DPOLY, khi AutoCAD không trả Area): công thức Gauss S = ½·|Σ(xᵢ·yᵢ₊₁ − xᵢ₊₁·yᵢ)|.",
            $"- Đơn vị bản vẽ: {unit}; {(s.Unit == AreaUnit.Hectare ? "1 ha = 10 000 m²; " : "")}chu vi tính bằng m.",
            "- Tên vùng: chữ (TEXT / MTEXT) nằm trong vùng, ưu tiên chữ cao nhất; vùng không có chữ đặt tên theo thứ tự.",
            "- Dòng tổng dùng công thức SUM — sửa số liệu Excel thì tổng tự tính lại.",
        }) ws.Cell(r++, 1).Value = note;
        ws.Columns(1, cols.Count).AdjustToContents();
        // Columns are auto-fitted first and then capped at width 50, so long notes do not stretch
        // the table.
        foreach (var col in ws.Columns(1, cols.Count)) if (col.Width > 50) col.Width = 50;
        // The SUM formulas span from the first item row to the row just above the total. With no
        // items the total cells stay empty.
        if (items.Count > 0)
        {
            ws.Cell(totalRow, 3).FormulaA1 = $"SUM(C{firstItem}:C{totalRow - 1})";
            if (s.Perimeter) ws.Cell(totalRow, 4).FormulaA1 = $"SUM(D{firstItem}:D{totalRow - 1})";
        }
        TableExcelService.Save(wb, path, true);
    }

    /// <summary>Cong cu 3.3 - to mau hanh lang (lam viec tren hinh chieu ngang).</summary>
    public static (int ok, int failed) Strip(Database db, IEnumerable<ObjectId> ids, PatternToolSettings s)
    {
        // Each entity is handled on its own: one band, one hatch, and one ok or failed count.
        var (left, right) = s.Widths();
        int ok = 0, failed = 0;
        using (var tr = db.TransactionManager.StartTransaction())
        {
            var d = new UtilDraw(db, tr);
            foreach (var id in ids)
            {
                if (tr.GetObject(id, OpenMode.ForRead, false, true) is not Entity e) continue;
                var g = Points(e, tr);
                if (g == null || g.Value.pts.Count < 2) continue;
                // Only lightweight polylines supply an elevation; every other source is drawn at
                // 0.
                double elevation = e is Autodesk.AutoCAD.DatabaseServices.Polyline pl ? pl.Elevation : 0;
                // Points go through CurveMath.Dedupe with a 1e-9 tolerance. Fewer than two points
                // left means there is no direction to offset, so the entity is skipped.
                var raw = CurveMath.Dedupe(g.Value.pts.Select(q => new P3(q.X, q.Y, 0)), 1e-9).Select(q => (q.X, q.Y)).ToList();
                if (raw.Count < 2) continue;
                // Dai kin: offset ra hai mep, vong lon hon lam vong ngoai, vong con lai la lo.
                var loops = new List<IReadOnlyList<(double X, double Y)>>();
                // A closed source with three or more points is offset to each side. A zero width
                // on one side reuses the centreline. The ring with the larger absolute area goes
                // first so MakeHatch treats it as External and the other as its island. Example:
                // widths 2 and 0 around a square hatch only the band outside the square.
                if (g.Value.closed && raw.Count >= 3)
                {
                    var left0 = left > 0 ? PatternMaker.OffsetOpen(raw, left, true) : raw;
                    var right0 = right > 0 ? PatternMaker.OffsetOpen(raw, -right, true) : raw;
                    if (Math.Abs(AreaMath.SignedArea(left0)) >= Math.Abs(AreaMath.SignedArea(right0)))
                    {
                        loops.Add(left0); loops.Add(right0);
                    }
                    else
                    {
                        loops.Add(right0); loops.Add(left0);
                    }
                }
                else loops.Add(PatternMaker.Strip(raw, left, right));
                if (s.StripBoundary)
                    foreach (var ring in loops)
                        d.Add(Ring(ring, elevation), s.Layer, StripTag);
                // Colour 256 leaves the strip hatch ByLayer on the strip layer.
                if (MakeHatch(d, loops, s.Pattern, s.Scale, s.Angle, 256, s.Layer, elevation, StripTag) != null)
                    ok++;
                else failed++;
            }
            tr.Commit();
            return (ok, failed);
        }
    }
}
