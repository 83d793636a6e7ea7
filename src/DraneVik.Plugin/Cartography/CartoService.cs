/*
 * Builds map symbols (lines, areas and houses) on top of source outlines, redraws or rescales them
 * from parameters stored on the carrier entity, and totals counts, lengths and areas per symbol
 * type. Each Apply method reads the source in its own short transaction and picks a tag. It then
 * erases the earlier group with that tag, restyles or replaces the carrier, writes the parameters
 * as XDATA and draws the derived shapes through a DrawHelper bound to that tag. Scan builds a
 * CartoIndex once, so Batch, RedrawAll and RescaleAll can redraw many instances without a database
 * sweep per item. Stats reads the same stored parameters to group and total each symbol type.
 */
using System.Globalization;
using DraneVik.Plugin.Features.Cartography.Logic;
using DraneVik.Plugin.Features.OpenPit;
using AAS = Autodesk.AutoCAD.ApplicationServices;
using ADB = Autodesk.AutoCAD.DatabaseServices;
using ADC = Autodesk.AutoCAD.Colors;

namespace DraneVik.Plugin.Features.Cartography;

/// <summary>Dựng ký hiệu bản đồ (đường, vùng, nhà) lên đối tượng nguồn và vẽ lại từ tham số lưu trong XDATA.</summary>
public static class CartoService
{
    /// <summary>
    /// Invariant culture for F, so the grouping and decimal characters it swaps are always ',' and
    /// '.' whatever the machine locale.
    /// </summary>
    private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
    /// <summary>Layer trục (màu 8, không in).</summary>
    public const string AxisLayer = "TD-KH_TRUC";

    // ========================================== đầu/cuối =================================================================
    /// <summary>Đường đóng khi là polyline closed, hoặc điểm cuối ≈ điểm đầu.</summary>
    internal static bool IsClosed(ADB.Entity e, IReadOnlyList<(double X, double Y)> pts) =>
        (e is ADB.Polyline { Closed: true } or ADB.Polyline2d { Closed: true } or ADB.Polyline3d { Closed: true })
        || (pts.Count > 3 && CartoGeometry.Dist(pts[0], pts[^1]) < 1e-7);

    // ========================================== vẽ dẫn xuất =============================================================
    internal static int DrawShapes(DrawHelper h, IEnumerable<CartoShape> shapes, string layer, bool skipMain)
    {
        // Returns how many entities were added, not how many shapes came in; shapes that are
        // skipped or degenerate are not counted. With skipMain, the main shape is left out because
        // the carrier polyline already plays its role.
        var n = 0;
        foreach (var s in shapes)
        {
            if (skipMain && s.Main) continue;
            switch (s.Kind)
            {
                case ShapeKind.Polyline:
                    if (s.Points.Count < 2) break;
                    // A polyline is only closed when it has at least three points, since a closed
                    // two-point polyline would just retrace itself.
                    h.Poly(s.Points, layer, s.Closed && s.Points.Count > 2, null, s.Width);
                    n++;
                    break;
                case ShapeKind.Circle:
                    // For circles, Closed means a filled dot drawn by Dot; otherwise an outline
                    // circle is added, but only when Radius is positive.
                    if (s.Closed)
                    {
                        Dot(h, s.Points[0], s.Radius, layer);
                        n++;
                    }
                    else if (s.Radius > 0)
                    {
                        var c = new ADB.Circle(new Autodesk.AutoCAD.Geometry.Point3d(s.Points[0].X, s.Points[0].Y, 0),
                            Autodesk.AutoCAD.Geometry.Vector3d.ZAxis, s.Radius);
                        h.Add(c, layer);
                        n++;
                    }

                    break;
                case ShapeKind.Fill:
                    if (s.Points.Count < 3) break;
                    Fill(h, s.Points, layer);
                    n++;
                    break;
                case ShapeKind.Text:
                    // Texts with an empty string or a non-positive height are dropped and not
                    // counted.
                    if (s.Text.Length > 0 && s.Height > 0)
                    {
                        // Centered texts are anchored at their middle, other texts at the left end
                        // of the baseline.
                        h.Text(s.Text, s.Points[0].X, s.Points[0].Y, s.Height, layer,
                            s.Center ? ADB.TextHorizontalMode.TextCenter : ADB.TextHorizontalMode.TextLeft,
                            s.Center ? ADB.TextVerticalMode.TextVerticalMid : ADB.TextVerticalMode.TextBase, s.Rotation);
                        n++;
                    }

                    break;
            }
        }

        return n;
    }

    /// <summary>
    /// Draws a filled disc of radius r. The two vertices are r apart with bulge 1, which makes two
    /// half-circles around c of radius r/2. A width of r then fills from the center out to r. For
    /// example, r = 2 gives vertices at c.X±1 and a solid disc of diameter 4.
    /// </summary>
    private static void Dot(DrawHelper h, (double X, double Y) c, double r, string layer)
    {
        var p = new ADB.Polyline();
        p.AddVertexAt(0, new(c.X - r / 2, c.Y), 1, r, r);
        p.AddVertexAt(1, new(c.X + r / 2, c.Y), 1, r, r);
        p.Closed = true;
        h.Add(p, layer);
    }

    private static void Fill(DrawHelper h, IReadOnlyList<(double X, double Y)> p, string layer)
    {
        Autodesk.AutoCAD.Geometry.Point3d P(int i) => new(p[i].X, p[i].Y, 0); // Solid nhận Point3d
        // The SOLID entity takes its four corners in zigzag order, so a 4-point ring p0,p1,p2,p3
        // is passed as 0,1,3,2 to avoid a bow-tie. Rings with more than four points fall back to a
        // solid hatch.
        if (p.Count == 3) h.Add(new ADB.Solid(P(0), P(1), P(2)), layer);
        else if (p.Count == 4) h.Add(new ADB.Solid(P(0), P(1), P(3), P(2)), layer);
        else h.Hatch(p, layer, "SOLID", 1);
    }

    /// <summary>
    /// Hatches an outer ring minus its holes, with either SOLID or evenly spaced user-defined lines
    /// (crossed when cross is set) at angleDeg. Returns the hatch, or null when the outer ring has
    /// fewer than three points or AutoCAD rejects the boundary. Callers count a part only when the
    /// result is not null.
    /// </summary>
    internal static ADB.Hatch FillRegion(DrawHelper h,
                                         IReadOnlyList<(double X, double Y)> outer,
                                         IReadOnlyList<IReadOnlyList<(double X, double Y)>> holes,
                                         string layer,
                                         bool solid,
                                         double space,
                                         double angleDeg,
                                         bool cross,
                                         ADC.Color color = null)
    {
        if (outer.Count < 3) return null;
        // The boundary loops are temporary polylines added to the drawing only so the hatch can
        // take them as loops.
        var loops = new List<ADB.Polyline> { h.Poly(outer, layer, true, null) };
        // Lỗ dưới 3 đỉnh thì bỏ.
        loops.AddRange(holes.Where(r => r.Count >= 3).Select(r => h.Poly(r, layer, true, null)));
        // The hatch is added to the database before the pattern and loops are set, because it must
        // already be database-resident when its loops are appended by ObjectId.
        var hh = new ADB.Hatch();
        h.Add(hh, layer);
        if (color != null) hh.Color = color;
        try
        {
            if (solid) hh.SetHatchPattern(ADB.HatchPatternType.PreDefined, "SOLID");
            else
            {
                hh.PatternSpace = space;
                hh.PatternDouble = cross;
                // The user pattern is applied after PatternSpace and PatternDouble so the spacing
                // and crossing take effect.
                hh.SetHatchPattern(ADB.HatchPatternType.UserDefined, "_USER");
                var rad = angleDeg * Math.PI / 180;
                // A non-zero angle is set and the pattern applied again so the new angle reaches
                // the hatch lines. An angle of 0 keeps the default orientation.
                if (Math.Abs(rad) > 1e-12) { hh.PatternAngle = rad; hh.SetHatchPattern(ADB.HatchPatternType.UserDefined, "_USER"); }
            }

            // The first loop is the outer boundary and every later one is a hole.
            for (var i = 0; i < loops.Count; i++)
                hh.AppendLoop(i == 0 ? ADB.HatchLoopTypes.Outermost : ADB.HatchLoopTypes.Default, new ADB.ObjectIdCollection { loops[i].ObjectId });
            hh.EvaluateHatch(true);
        }
        catch (Autodesk.AutoCAD.Runtime.Exception ex)
        {
            Core.Log.Info("Không tô được vùng: " + ex.Message);
            // On failure the half-built hatch is erased and null is returned, so no empty hatch
            // stays in the drawing.
            hh.Erase();
            hh = null;
        }

        // The temporary loop polylines are erased in both outcomes. Only the evaluated hatch
        // remains.
        foreach (var l in loops) l.Erase();
        return hh;
    }

    /// <summary>Diện tích vùng — Hatch.Area lỗi thì đo tay từ loop (cung lấy 16 điểm mẫu).</summary>
    public static double HatchArea(ADB.Hatch h)
    {
        try { return h.Area; }
        catch (Autodesk.AutoCAD.Runtime.Exception) { } // chưa tính được diện tích → đo tay từ loop

        // Fallback path: each loop is rebuilt as a point ring and then measured with
        // CartoGeometry.
        var rings = new List<IReadOnlyList<(double X, double Y)>>();
        for (var i = 0; i < h.NumberOfLoops; i++)
        {
            var lp = h.GetLoopAt(i);
            var pts = new List<(double X, double Y)>();
            // Polyline loops contribute their vertices only; bulges are ignored here.
            if (lp.IsPolyline) pts.AddRange(lp.Polyline.Cast<ADB.BulgeVertex>().Select(v => (v.Vertex.X, v.Vertex.Y)));
            else
                foreach (Autodesk.AutoCAD.Geometry.Curve2d c in lp.Curves)
                {
                    // A straight edge contributes only its start point, because its end is the
                    // next edge's start.
                    if (c is Autodesk.AutoCAD.Geometry.LineSegment2d seg) { pts.Add((seg.StartPoint.X, seg.StartPoint.Y)); continue; }
                    Autodesk.AutoCAD.Geometry.Point2d[] samples;
                    try { samples = c.GetSamplePoints(16); }
                    catch (Autodesk.AutoCAD.Runtime.Exception) { samples = [c.StartPoint]; } // cung lỗi: thiếu chút còn hơn trả 0 cho cả vùng
                    // The last sample is dropped because it coincides with the next edge's start.
                    // With 16 samples, 15 points are kept; when only the fallback start point
                    // exists, that one point is kept.
                    pts.AddRange(samples.Take(Math.Max(1, samples.Length - 1)).Select(p => (p.X, p.Y)));
                }

            var ring = CartoGeometry.Clean(pts, true);
            // Rings that collapse below three points after cleaning are not measured.
            if (ring.Count >= 3) rings.Add(ring);
        }

        // For each top-level ring that Nest reports, its area minus the areas of the holes Nest
        // assigns to it is summed. For example, a 100 m² outer ring with a 20 m² hole gives 80.
        return CartoGeometry.Nest(rings).Sum(n => CartoGeometry.Area(rings[n.Idx]) - n.Holes.Sum(k => CartoGeometry.Area(rings[k])));
    }

    /// <summary>Layer trục (màu 8), đặt không in.</summary>
    internal static ADB.ObjectId AxisLayerId(DrawHelper h)
    {
        var id = h.Layer(AxisLayer, 8, ADB.LineWeight.ByLineWeightDefault);
        // The layer is upgraded for write only when it is still plottable, so repeated calls do
        // not reopen it.
        var l = (ADB.LayerTableRecord)h.Tr.GetObject(id, ADB.OpenMode.ForRead);
        if (l.IsPlottable) { l.UpgradeOpen(); l.IsPlottable = false; }

        return id;
    }

    private static void CheckLocked(Source s)
    {
        // Raised before anything is drawn onto a source whose layer is locked.
        if (s.Locked) throw new Core.UserException($"Đường nằm trên layer \"{s.Layer}\" đang khóa — mở khóa layer rồi chạy lại.");
    }

    // ========================================== ký hiệu ĐƯỜNG LINE ======================================================
    private static Source Read(ADB.Database db, ADB.ObjectId id)
    {
        // A read-only snapshot in its own transaction. The path, tag, layer and lock state are
        // copied out so later steps can run in a different transaction.
        using var tr = db.TransactionManager.StartTransaction();
        var e = (ADB.Entity)tr.GetObject(id, ADB.OpenMode.ForRead);
        // DrawHelper.Xy returning null means the entity type has no usable outline.
        var raw = DrawHelper.Xy(e, tr) ?? throw new Core.UserException("Chỉ chọn polyline / line.");
        var closed = IsClosed(e, raw);
        var locked = ((ADB.LayerTableRecord)tr.GetObject(e.LayerId, ADB.OpenMode.ForRead)).IsLocked;
        var path = CartoGeometry.Clean(raw, closed);
        var closed2 = closed;
        var tag = DrawHelper.TagOf(e);
        // Stored as Source.Lw. Only lightweight polylines can later take a constant width, so this
        // flag decides whether the source itself can become the symbol.
        var isPL = e is ADB.Polyline;
        var handle = e.Handle.ToString();
        var layer = e.Layer;
        var result = new Source(path, closed2, tag, isPL, handle, layer, locked);
        tr.Commit();
        return result;
    }

    /// <summary>Các đối tượng của bản vẽ cũ cùng tag (chỉ khi vẽ lại đúng tag của nguồn).</summary>
    private static IReadOnlyList<ADB.ObjectId> Previous(ADB.Database db, Source src, string tag, CartoIndex? ix)
    {
        // A freshly created tag has no earlier group, so nothing is to be erased.
        if (tag != src.Tag) return Array.Empty<ADB.ObjectId>();
        // Without an index the whole database is searched for this tag on every call; with one,
        // the lookup is a dictionary hit.
        if (ix == null) return DrawHelper.Collect(db, t => t == tag);
        return ix.Of(tag);
    }

    /// <summary>Quét modelspace một lượt: chỉ mục tag → ObjectId và danh sách ký hiệu có tham số.</summary>
    public static CartoIndex Scan(ADB.Database db)
    {
        var ix = new CartoIndex();
        // Progress is measured against the approximate object count of the whole database, while
        // only model space is walked.
        using var progress = new Core.ScanProgress("ZALDELIA: tìm ký hiệu đã vẽ", db.ApproxNumObjects);
        // An open-close transaction is used because the scan only reads, which keeps a large
        // model-space walk light.
        using var tr = db.TransactionManager.StartOpenCloseTransaction();
        foreach (ADB.ObjectId id in (ADB.BlockTableRecord)tr.GetObject(ADB.SymbolUtilityServices.GetBlockModelSpaceId(db), ADB.OpenMode.ForRead))
        {
            progress.Step();
            // Erased objects are skipped. Objects on locked layers are still opened for reading.
            if (tr.GetObject(id, ADB.OpenMode.ForRead, false, true) is not ADB.Entity ent) continue;
            var tag = DrawHelper.TagOf(ent);
            // Only entities whose tag has the symbol prefix enter the index.
            if (tag == null || !tag.StartsWith("TD:BV|", StringComparison.Ordinal)) continue;
            // Every tagged entity is indexed, including derived parts, so Previous can find a
            // whole group to erase.
            ix.Add(tag, id);
            // Only carriers, which have both a parsable tag and stored parameters, become
            // redrawable instances.
            if (CartoTag.TryParse(tag, out var k, out _) && CartoXData.Params(ent) is { } p)
                ix.Instances.Add(new Instance(id, tag, k, p));
        }

        tr.Commit();
        return ix;
    }

    /// <summary>Chạy `work` cho từng phần tử trong một transaction (khóa tài liệu); lỗi người dùng gom lại, Esc thì dừng.</summary>
    internal static List<string> Batch<T>(AAS.Document doc, IReadOnlyList<T> items, Action<T> work)
    {
        // Returns the UserException messages of the items that failed. Those items are skipped and
        // the rest still run.
        var failed = new List<string>();
        if (items.Count == 0) return failed;
        // The document lock, the progress bar and one outer transaction cover the whole batch. Any
        // exception other than UserException, including cancellation, leaves the block without
        // Commit, so all work of the batch is rolled back.
        using (doc.LockDocument())
        using (var progress = new Core.ScanProgress("ZALDELIA: vẽ ký hiệu", items.Count))
        using (var tr = doc.Database.TransactionManager.StartTransaction())
        {
            var count = 0;
            foreach (var item in items)
            {
                progress.Step();
                // The Esc check runs only every 20 items to keep polling cheap. It throws, so
                // items done so far are discarded with the transaction.
                if (++count % 20 == 0 && ADB.HostApplicationServices.Current.UserBreak()) throw new OperationCanceledException();
                try { work(item); }
                catch (Core.UserException ex) { failed.Add(ex.Message); }
            }

            tr.Commit();
        }

        return failed;
    }

    private static (string Tag, bool Lw) TagFor(Source s, CartoKind kind)
    {
        // For example, a source already tagged as a line symbol and drawn again as a line keeps
        // its tag and is redrawn in place. An untagged source gets a new tag and Lw=false, so the
        // symbol is built on the source itself.
        if (CartoTag.TryParse(s.Tag, out var k, out _) && k == kind) return (s.Tag, false); // vẽ lại → thay thế (tránh bản sao), giữ tag
        return (CartoTag.New(kind), s.Tag != null); // nguồn mang tag khác → vẽ bản mới, không đụng nguồn
    }

    private static void EraseGroup(DrawHelper h, IEnumerable<ADB.ObjectId> prev, ADB.ObjectId keep)
    {
        // The carrier that is kept is excluded, so the entity being restyled is never erased.
        // Already erased ids are skipped.
        foreach (var id in prev.Where(id => id != keep && !id.IsErased))
            (h.Tr.GetObject(id, ADB.OpenMode.ForWrite, false, true) as ADB.Entity)?.Erase();
    }

    /// <summary>Vẽ ký hiệu đường lên nguồn (xóa bản vẽ cũ cùng tag). Nguồn mang tag loại khác: vẽ polyline mới làm đường mang.
    /// `ix`=null → quét DB tìm nhóm cũ. Tự khóa tài liệu.</summary>
    public static (int Symbols, bool Copied) ApplyLine(AAS.Document doc, ADB.ObjectId id, LineStyle st, LineInstance inst, CartoIndex? ix = null)
    {
        // Returns the number of derived entities drawn and whether a new carrier polyline was
        // created instead of using the source.
        var db = doc.Database;
        using var lk = doc.LockDocument();
        var src = Read(db, id);
        if (src.Path.Count < 2) throw new Core.UserException("Đường quá ngắn (dưới 2 đỉnh khác nhau).");
        List<CartoShape> shapes;
        // Builder argument errors are turned into UserException so Batch reports them per item
        // instead of aborting the run.
        try { shapes = LineSymbolBuilder.Build(st, src.Path, src.Closed, inst.Scale, inst.Size, inst.Flip); }
        catch (ArgumentException ex) { throw new Core.UserException(ex.Message); }

        var (tag, lw) = TagFor(src, CartoKind.Line);
        // The lock check applies only when the source itself will be modified. A new carrier goes
        // on the style layer, and the source stays untouched.
        if (!lw) CheckLocked(src);

        // The previous group is looked up before the DrawHelper opens its transaction, and it is
        // erased only after the carrier is opened.
        var prev = Previous(db, src, tag, ix);
        using var h = new DrawHelper(db, tag);
        h.Layer(st.Layer, st.Color, ADB.LineWeight.ByLineWeightDefault);
        // When lw is set, a copy of the cleaned path becomes the carrier. Otherwise the source
        // entity carries the symbol.
        var path = lw ? h.Poly(src.Path, st.Layer, src.Closed, null).ObjectId : id;
        var ent = (ADB.Entity)h.Tr.GetObject(path, ADB.OpenMode.ForWrite);
        EraseGroup(h, prev, path);

        var main = shapes.FirstOrDefault(s => s.Main);
        // A source that is not a lightweight polyline is always kept as it is, because only
        // Polyline has ConstantWidth. This makes the Polyline cast below reachable only for
        // lightweight polylines.
        var keepShape = inst.Keep || (!lw && !src.Lw);
        // In vector mode the carrier itself draws the main stroke, taking its width and layer, and
        // DrawShapes then skips the main shape to avoid drawing it twice.
        var vector = !keepShape && main != null;
        if (!keepShape)
        {
            // Colour index 256 is ByLayer, so the carrier follows the colour of the layer it is
            // moved to.
            ent.ColorIndex = 256;
            if (vector)
            {
                ent.LayerId = h.Layer(st.Layer, st.Color, ADB.LineWeight.ByLineWeightDefault);
                ((ADB.Polyline)ent).ConstantWidth = main.Width;
            }
            else
            {
                // Without a main stroke the carrier becomes an unplotted axis with zero width, and
                // the symbol is drawn only by the derived parts.
                ent.LayerId = AxisLayerId(h);
                if (ent is ADB.Polyline axisLine) axisLine.ConstantWidth = 0;
            }
        }

        // The parameters are stored on the carrier so Scan and Redraw can rebuild the symbol
        // later.
        CartoXData.Write(ent, tag, inst.Format());

        var n = DrawShapes(h, shapes, st.Layer, vector);
        h.Commit();
        return (n, lw);
    }

    // ========================================== ký hiệu VÙNG ============================================================
    /// <summary>Vẽ ký hiệu vùng lên biên ngoài (kèm các lỗ), thêm viền theo kiểu đường nếu có và tô hatch/mẫu.
    /// `ix`=null → quét DB tìm nhóm cũ. Tự khóa tài liệu.</summary>
    public static (int Parts, int Blocks, bool New) ApplyArea(AAS.Document doc, ADB.ObjectId outerId, IReadOnlyList<ADB.ObjectId> holeIds, AreaStyle st, AreaInstance inst, CartoIndex? ix = null)
    {
        // Returns the derived part count, the point count of the solid outline from
        // AreaSymbolBuilder, and whether a new carrier was created.
        var db = doc.Database;
        using var lk = doc.LockDocument();
        var src = Read(db, outerId);
        // Rejects outlines that clean down to under three points or that enclose almost no area,
        // for example a line drawn back on itself.
        if (src.Path.Count < 3 || CartoGeometry.Area(src.Path) < 1e-9) throw new Core.UserException("Biên vùng phải là polyline kín có diện tích.");
        var holes = new List<IReadOnlyList<(double X, double Y)>>();
        var holeHandles = new List<string>();
        foreach (var id in holeIds.Where(x => x != outerId)) // lỗ trùng biên ngoài thì bỏ
        {
            var hr = Read(db, id);
            // Holes that clean to fewer than three points are dropped, and their handles are not
            // stored, so a later redraw does not look them up.
            if (hr.Path.Count >= 3) { holes.Add(hr.Path); holeHandles.Add(hr.Handle); }
        }

        // For example, at scale 500 and size 1, k = 0.5 drawing units per paper millimetre, so
        // HatchMm = 2 gives a hatch spacing of 1.
        var k = inst.Scale / 1000.0 * inst.Size; // mm giấy → đơn vị bản vẽ
        var solid = new List<(double X, double Y)>();
        var parts = new List<CartoShape>();
        // The pattern builder runs only in Pattern fill mode. Otherwise solid and parts stay
        // empty.
        if (inst.Fill == AreaFill.Pattern)
            try { (solid, parts) = AreaSymbolBuilder.Build(st, src.Path, holes, inst.Scale, inst.Size); }
            catch (ArgumentException ex) { throw new Core.UserException(ex.Message); }

        // A border name that LineSymbols no longer knows gives no border and no error.
        var border = inst.Border.Length > 0 ? LineSymbols.Find(inst.Border) : null;
        var bparts = new List<CartoShape>();
        if (border != null)
            try
            {
                // The outer border may contribute the main stroke. Hole borders are built the same
                // way but never as main, so the carrier takes at most one stroke.
                bparts.AddRange(LineSymbolBuilder.Build(border, src.Path, true, inst.Scale, inst.Size, false));
                foreach (var hp in holes)
                    bparts.AddRange(LineSymbolBuilder.Build(border, hp, true, inst.Scale, inst.Size, false).Select(s => s with { Main = false }));
            }
            catch (ArgumentException ex) { throw new Core.UserException(ex.Message); }

        var (tag, lw) = TagFor(src, CartoKind.Area);
        if (!lw) CheckLocked(src);

        var prev = Previous(db, src, tag, ix);
        using var h = new DrawHelper(db, tag);
        h.Layer(st.Layer, st.Color, ADB.LineWeight.ByLineWeightDefault);
        var path = lw ? h.Poly(src.Path, st.Layer, true, null).ObjectId : outerId;
        var ent = (ADB.Entity)h.Tr.GetObject(path, ADB.OpenMode.ForWrite);
        EraseGroup(h, prev, path);

        var mainPart = bparts.FirstOrDefault(s => s.Main);
        var keepShape = inst.Keep || (!lw && !src.Lw);
        // Without a border the carrier still acts as the visible outline, on the area layer with
        // zero width. With a border that has no main stroke, the carrier becomes an axis instead.
        var borderVector = !keepShape && (border == null || mainPart != null);
        if (!keepShape)
        {
            ent.ColorIndex = 256;
            if (borderVector)
            {
                ent.LayerId = h.Layer(border?.Layer ?? st.Layer, border?.Color ?? st.Color, ADB.LineWeight.ByLineWeightDefault);
                ((ADB.Polyline)ent).ConstantWidth = mainPart?.Width ?? 0;
            }
            else
            {
                ent.LayerId = AxisLayerId(h);
                if (ent is ADB.Polyline axisPoly) axisPoly.ConstantWidth = 0;
            }
        }

        // Hole handles are saved with the parameters so Redraw can find the same holes again
        // through HoleIds.
        CartoXData.Write(ent, tag, (inst with { Holes = holeHandles }).Format());
        var n = DrawShapes(h, parts, st.Layer, false);
        if (border != null) n += DrawShapes(h, bparts, border.Layer, borderVector);
        // A hatch counts as one part only when FillRegion succeeds.
        if (inst.Fill == AreaFill.Hatch && FillRegion(h, src.Path, holes, st.Layer, false, inst.HatchMm * k, inst.HatchAngle, inst.Cross) != null) n++;

        h.Commit();
        return (n, solid.Count, lw);
    }

    // ========================================== ký hiệu NHÀ ============================================================
    /// <summary>Vẽ ký hiệu nhà lên nguồn: biên kín, hatch và nhãn theo loại nhà. Trả diện tích nền (m²).
    /// `ix`=null → quét DB tìm nhóm cũ. Tự khóa tài liệu.</summary>
    public static double ApplyHouse(AAS.Document doc, ADB.ObjectId id, HouseType t, HouseInstance inst, CartoIndex? ix = null)
    {
        // Returns the footprint area of the cleaned outline in drawing units squared.
        var db = doc.Database;
        using var lk = doc.LockDocument();
        var src = Read(db, id);
        var path = src.Path;
        if (path.Count < 3 || CartoGeometry.Area(path) < 1e-6) throw new Core.UserException("Nhà phải là polyline kín (≥ 3 góc) có diện tích.");
        // For example, at scale 500, BorderMm = 0.3 gives a constant width of 0.15 drawing units.
        var k = inst.Scale / 1000.0; // mm giấy → đơn vị bản vẽ

        var (tag, lw) = TagFor(src, CartoKind.House);
        if (!lw) CheckLocked(src);

        var prev = Previous(db, src, tag, ix);
        using var h = new DrawHelper(db, tag);
        h.Layer(t.Layer, t.Color, ADB.LineWeight.ByLineWeightDefault);
        // A house is always drawn on a lightweight closed polyline: a new one when lw is set or
        // the source is another entity type, and the source itself otherwise.
        var path2 = lw || !src.Lw ? h.Poly(path, t.Layer, true, null).ObjectId : id;
        var ent = (ADB.Entity)h.Tr.GetObject(path2, ADB.OpenMode.ForWrite);
        EraseGroup(h, prev, path2);
        // When a non-polyline source without a foreign tag is converted, the original entity is
        // erased so only the polyline carrier remains.
        if (!lw && !src.Lw && h.Tr.GetObject(id, ADB.OpenMode.ForWrite) is ADB.Entity raw) raw.Erase();

        var p = (ADB.Polyline)ent;
        // The carrier is forced closed, even when the source was only closed by a repeated end
        // point.
        p.Closed = true;
        p.LayerId = h.Layer(t.Layer, t.Color, ADB.LineWeight.ByLineWeightDefault);
        p.ColorIndex = 256;
        p.ConstantWidth = t.BorderMm * k;

        CartoXData.Write(p, tag, inst.Format());

        // The house hatch is drawn without holes and with single lines.
        if (t.Hatch) FillRegion(h, path, [], t.Layer, solid: false, t.HatchMm * k, t.HatchAngle, cross: false);

        // An empty label, which depends on the type and floor count, means no text is added.
        var label = Houses.Label(t, inst.Floors);
        if (label.Length > 0)
        {
            var anchor = CartoGeometry.LabelPoint(path);
            // The text height starts from TextMm at the drawing scale, and Houses.FitText takes
            // that height together with the outline.
            var size = Houses.FitText(path, inst.TextMm * k);
            h.Text(label, anchor.X, anchor.Y, size, t.Layer, ADB.TextHorizontalMode.TextCenter, ADB.TextVerticalMode.TextVerticalMid);
        }

        h.Commit();
        return CartoGeometry.Area(path);
    }

    // ===== Chỉ mục + quét =========================================================================
    private sealed record Source(List<(double X, double Y)> Path, bool Closed, string Tag, bool Lw, string Handle, string Layer, bool Locked);

    /// <summary>
    /// A redrawable symbol: its carrier entity, its tag, its kind parsed from the tag, and the raw
    /// parameter string stored in XDATA.
    /// </summary>
    public sealed record Instance(ADB.ObjectId Carrier, string Tag, CartoKind Kind, string Params);
    /// <summary>Mọi ký hiệu trong modelspace có tag và tham số hợp lệ.</summary>
    public static List<Instance> Instances(ADB.Database db, ADB.Transaction tr)
    {
        // Unlike Scan, this runs in the caller's transaction and builds no tag index.
        var list = new List<Instance>();
        foreach (ADB.ObjectId id in (ADB.BlockTableRecord)tr.GetObject(ADB.SymbolUtilityServices.GetBlockModelSpaceId(db), ADB.OpenMode.ForRead))
        {
            var ent = tr.GetObject(id, ADB.OpenMode.ForRead, false, true) as ADB.Entity;
            if (ent == null) continue;
            var tag = DrawHelper.TagOf(ent);
            if (tag == null || !CartoTag.TryParse(tag, out var k, out _)) continue;
            if (CartoXData.Params(ent) is { } p) list.Add(new Instance(id, tag, k, p)); // thiếu/lỗi XDATA → bỏ qua
        }

        return list;
    }

    /// <summary>Lọc các instance trên các carrier vừa được pick.</summary>
    public static List<Instance> InstancesOf(ADB.Database db, IEnumerable<ADB.ObjectId> picked, CartoIndex? ix = null)
    {
        // Picked derived parts work as well as carriers, because matching is done on the shared
        // tag.
        var tags = new HashSet<string>();
        using (var tr = db.TransactionManager.StartOpenCloseTransaction()) // chỉ đọc tag
        {
            foreach (var id in picked)
                if (tr.GetObject(id, ADB.OpenMode.ForRead, false, true) is ADB.Entity e && DrawHelper.TagOf(e) is { } t && t.StartsWith("TD:BV|", StringComparison.Ordinal))
                    tags.Add(t);
            tr.Commit();
        }

        // Only instances whose tag matches a picked entity are returned. Several picks from one
        // group give that instance once.
        return (ix ?? Scan(db)).Instances.Where(i => tags.Contains(i.Tag)).ToList(); // thiếu chỉ mục → quét 1 lần
    }

    /// <summary>Handle tham số → ObjectId còn tồn tại; handle lạ / entity erased thì lờ.</summary>
    internal static List<ADB.ObjectId> HoleIds(ADB.Database db, IEnumerable<string> handles)
    {
        var ids = new List<ADB.ObjectId>();
        foreach (var s in handles)
            try
            {
                // Stored handles are hexadecimal strings. A missing handle gives a null or erased
                // id, and both are dropped.
                var id = db.GetObjectId(false, new(Convert.ToInt64(s, 16)), 0);
                if (!id.IsNull && !id.IsErased) ids.Add(id);
            }

            catch (Exception e) when (e is Autodesk.AutoCAD.Runtime.Exception or FormatException or OverflowException)
            {
                // handle hỏng → bỏ qua
            }

        return ids;
    }
    /// <summary>Vẽ lại instance từ tham số đã lưu.</summary>
    /// <param name="scale">Tỷ lệ mới (>0); 0 (mặc định) = lấy tỷ lệ trong tham số cũ.</param>
    public static void Redraw(AAS.Document doc, Instance i, int scale = 0, CartoIndex? ix = null, HouseSettings? houses = null)
    {
        // Each branch rebuilds the style from the stored parameters and calls the matching Apply
        // method on the same carrier, which erases and replaces the old group. An unknown kind
        // does nothing.
        switch (i.Kind)
        {
            case CartoKind.Line:
            {
                var p = LineInstance.Parse(i.Params) ?? throw new Core.UserException("Tham số ký hiệu đường hỏng.");
                var st = LineSymbols.Find(p.Style) ?? throw new Core.UserException($"Không còn kiểu ký hiệu đường \"{p.Style}\" (ký hiệu người dùng đã xóa?).");
                // A positive scale replaces only Scale in a copy of the parameters, and every
                // other stored setting is kept.
                ApplyLine(doc, i.Carrier, st, scale > 0 ? p with { Scale = scale } : p, ix);
                break;
            }

            case CartoKind.Area:
            {
                var p = AreaInstance.Parse(i.Params) ?? throw new Core.UserException("Tham số ký hiệu vùng hỏng.");
                var st = AreaSymbols.Find(p.Style) ?? throw new Core.UserException($"Không có kiểu ký hiệu vùng \"{p.Style}\".");
                // Holes are found again from their stored handles. Holes that have since been
                // deleted simply drop out of the redrawn area.
                ApplyArea(doc, i.Carrier, HoleIds(doc.Database, p.Holes), st, scale > 0 ? p with { Scale = scale } : p, ix);
                break;
            }

            case CartoKind.House:
            {
                var p = HouseInstance.Parse(i.Params) ?? throw new Core.UserException("Tham số nhà hỏng.");
                // The house settings passed in by RedrawAll are reused, and they are read from
                // settings only for a single redraw.
                var t = (houses ?? CartographySettings.Houses()).Find(p.Type) ?? throw new Core.UserException($"Không có loại nhà \"{p.Type}\" trong thiết lập.");
                ApplyHouse(doc, i.Carrier, t, scale > 0 ? p with { Scale = scale } : p, ix);
                break;
            }
        }
    }

    /// <summary>Vẽ lại một loạt instance trong một lượt; trả số đã xong và các lỗi.</summary>
    public static (int Done, List<string> Failed) RedrawAll(AAS.Document doc, IReadOnlyList<Instance> list, CartoIndex ix, int scale = 0)
    {
        // With no houses in the list, the house settings are not read at all.
        var houses = list.Any(i => i.Kind == CartoKind.House) ? CartographySettings.Houses() : null; // đọc thiết lập nhà 1 lần cho cả lượt
        var done = 0;
        // done is increased only after Redraw returns, so failed items are not counted as done.
        var failed = Batch(doc, list, i => { Redraw(doc, i, scale, ix, houses); done++; });
        return (done, failed);
    }

    /// <summary>Vẽ lại theo tỷ lệ mới các ký hiệu đang có tỷ lệ khác.</summary>
    public static (int Done, int Failed) RescaleAll(AAS.Document doc, int scale)
    {
        // A fresh scan is taken, and the same index is passed on so each redraw finds its old
        // group without scanning again.
        var ix = Scan(doc.Database);
        // Only instances whose stored scale differs from the target are redrawn. Parameters that
        // fail to parse count as scale 0, so they are included and reported through the failure
        // list.
        var (done, failed) = RedrawAll(doc, ix.Instances.Where(i => i.Kind switch
        {
            CartoKind.Line => LineInstance.Parse(i.Params)?.Scale ?? 0,
            CartoKind.Area => AreaInstance.Parse(i.Params)?.Scale ?? 0,
            _ => HouseInstance.Parse(i.Params)?.Scale ?? 0,
        } != scale).ToList(), ix, scale);
        // Failure messages are written to the log, and only their number is returned.
        foreach (var m in failed) Core.Log.Info("Đổi tỷ lệ ký hiệu biên vẽ: " + m);
        return (done, failed.Count);
    }

    /// <summary>Thống kê theo loại: nhà (số lượng + diện tích xây dựng/sàn), vùng (diện tích), đường (chiều dài).
    /// area ≠ null = chỉ ký hiệu có điểm nhãn nằm trong vùng.</summary>
    public static List<(string Name, int Count, string Statistics)> Stats(ADB.Database db, ADB.Transaction tr, IReadOnlyList<(double X, double Y)>? area, CartoKind? only = null)
    {
        var lines = new Dictionary<string, (int Count, double Len)>();
        var areas = new Dictionary<string, (int Count, double Sqm)>();
        var houseRows = new List<(string Type, int Floors, double Sqm)>();
        // Each instance is measured from its carrier's current geometry, not from the stored
        // parameters.
        foreach (var i in Instances(db, tr))
        {
            if (only is { } o && i.Kind != o) continue;
            if (tr.GetObject(i.Carrier, ADB.OpenMode.ForRead) is not ADB.Entity e) continue;
            var pts = DrawHelper.Xy(e, tr);
            if (pts == null || pts.Count < 2) continue;
            var closed = IsClosed(e, pts);
            double cx, cy;
            // Closed carriers use the label point and open ones use the middle of their length.
            // The area filter tests that point.
            if (closed && pts.Count >= 3) (cx, cy) = CartoGeometry.LabelPoint(pts);
            else
            {
                var mid = CartoGeometry.At(pts, false, CartoGeometry.Length(pts, false) / 2); // đường hở: điểm giữa
                (cx, cy) = (mid.Item1, mid.Item2);
            }

            // An area filter with fewer than three points is ignored, and every instance is
            // counted.
            if (area is { Count: >= 3 } && !CartoGeometry.Inside(cx, cy, area)) continue; // nhãn ngoài vùng thì bỏ
            switch (i.Kind)
            {
                case CartoKind.Line:
                {
                    if (LineInstance.Parse(i.Params) is not { } p) continue;
                    // Rows are grouped by display name. An unknown style falls back to its stored
                    // name, so it still gets its own row.
                    var name = LineSymbols.Find(p.Style)?.Name ?? p.Style;
                    var c = lines.GetValueOrDefault(name);
                    // Closed lines include the closing segment in their length.
                    lines[name] = (c.Count + 1, c.Len + CartoGeometry.Length(pts, closed));
                    break;
                }

                case CartoKind.Area:
                {
                    if (AreaInstance.Parse(i.Params) is not { } p) continue;
                    var name = AreaSymbols.Find(p.Style)?.Name ?? p.Style;
                    var sq = CartoGeometry.Area(pts);
                    // Hole areas are subtracted only for holes that still exist and still have at
                    // least three points.
                    foreach (var hid in HoleIds(db, p.Holes))
                        if (tr.GetObject(hid, ADB.OpenMode.ForRead) is ADB.Entity he && DrawHelper.Xy(he, tr) is { Count: >= 3 } hp)
                            sq -= CartoGeometry.Area(hp);
                    var c = areas.GetValueOrDefault(name);
                    areas[name] = (c.Count + 1, c.Sqm + sq);
                    break;
                }

                case CartoKind.House:
                {
                    // House rows are collected raw and totalled later by Houses.Stats, together
                    // with the floor information.
                    if (HouseInstance.Parse(i.Params) is { } p) houseRows.Add((p.Type, p.Floors, CartoGeometry.Area(pts)));
                    break;
                }
            }
        }

        var rows = new List<(string Name, int Count, string Statistics)>();
        // Rows come out as houses first, then areas, then lines. Areas and lines are each sorted
        // by name in the current culture.
        foreach (var r in Houses.Stats(houseRows, CartographySettings.Houses())) rows.Add((r.Name, r.Count, $"S xây dựng {F(r.Area, 1)} m², S sàn {F(r.FloorArea, 1)} m²"));
        foreach (var (name, v) in areas.OrderBy(x => x.Key, StringComparer.CurrentCulture)) rows.Add((name, v.Count, $"S {F(v.Sqm, 1)} m²"));
        foreach (var (name, v) in lines.OrderBy(x => x.Key, StringComparer.CurrentCulture)) rows.Add((name, v.Count, $"L {F(v.Len, 1)} m"));
        return rows;
    }

    /// <summary>
    /// Formats with grouping and d decimals, then swaps the separators through a placeholder
    /// character. For example, 1234.5 with d=1 becomes "1,234.5" and then "1.234,5".
    /// </summary>
    internal static string F(double v, int d) => v.ToString("#,##0." + new string('0', d), Inv).Replace(",", "\u0001").Replace(".", ",").Replace("\u0001", ".");
}
