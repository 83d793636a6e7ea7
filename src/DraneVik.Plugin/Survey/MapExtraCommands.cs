/*
 * Each command runs inside CommandGuard.Run: it prompts through the editor, reads geometry in a
 * short read-only transaction, passes it to the logic classes (LineSection, MapTools, TunnelAxis,
 * SymbolInstance, CartoService), then draws through a DrawHelper while the document is locked. The
 * section command reads elevated curves with ReadLines, cuts them with the axis, and lays out the
 * grid, label bands and profile in DrawLineSection. The symbol commands share two helpers:
 * ScanSymbols groups model-space entities by the symbol id parsed from their tag, and CurrentAt
 * recovers each group's present centre. Rescale scales and re-tags those groups, and SymbolStats
 * filters them by an optional boundary before counting. The static _vex and _textH fields carry
 * the last vertical exaggeration and text height from one run of the section command to the next.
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
using DraneVik.Plugin.Features.Cartography;
using DraneVik.Plugin.Features.Cartography.Logic;
using DraneVik.Plugin.Features.OpenPit;
using DraneVik.Plugin.Features.OpenPit.Logic;
using DraneVik.Plugin.Features.Survey.Logic;
using AcEntity = Autodesk.AutoCAD.DatabaseServices.Entity;

namespace DraneVik.Plugin.Features.Survey;

/// <summary>
/// TUYẾN VÀ MẶT CẮT: mặt cắt từ đường (cắt đồng mức ra chiều cao), khung tim (các tờ in dọc một
/// đường tâm), tìm lò từ 2 đường thành, đổi tỷ lệ ký hiệu, thống kê.
/// </summary>
public class MapExtraCommands
{
    /// <summary>
    /// Layer names: DrawLineSection uses the first three for grid, labels and profile line, and
    /// DrawAxis puts the centreline on AxisLayer.
    /// </summary>
    public const string LineSectionGrid = "MC-LUOI";
    public const string LineSectionNote = "MC-GHI_CHU";
    public const string LineSectionLine = "MC-DIA_HINH-DUONG";
    public const string AxisLayer = "TD-TIM_LO";

    /// <summary>
    /// All numbers are formatted and parsed with the invariant culture, so the decimal separator
    /// does not follow the user's locale.
    /// </summary>
    private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
    /// <summary>
    /// Static, so the value lasts for the session and is shared by every instance; it changes only
    /// after both prompts succeed, so a cancelled prompt keeps the previous default.
    /// </summary>
    private static double _vex = 1; // phóng chiều đứng (mặc định 1)
    private static double _textH = 2.5;

    // ---------------- ZALDELIA_TD_MCDUONG ---------------------------------------

    [Autodesk.AutoCAD.Runtime.CommandMethod("ZALDELIA_TD_MCDUONG")]
    public void SectionFromLines()
    {
        CommandGuard.Run("ZALDELIA_TD_MCDUONG", (doc, ed) =>
        {
            // The UCS matrix is read once; picked points arrive in UCS and are moved to world so
            // that the axis and the insertion point match the drawing coordinates.
            Matrix3d ucs = ed.CurrentUserCoordinateSystem;
            var p1 = ed.GetPoint(new PromptPointOptions(
                "\nĐiểm đầu tuyến cắt hoặc [Polyline]: ", "Polyline") { AllowNone = false });
            // Holds world XY vertices: many when taken from a polyline, exactly two when taken
            // from two picked points.
            List<(double X, double Y)> axis;
            if (p1.Status == PromptStatus.Keyword)
            {
                ObjectId pid = MapEditCommands.PickPoly(ed, "\nChọn polyline tuyến cắt: ");
                if (pid.IsNull) return;
                using (Transaction tr = doc.Database.TransactionManager.StartTransaction())
                {
                    // A null result becomes an empty list, so the length check below rejects it
                    // with a message instead of failing later.
                    axis = DrawHelper.Xy((AcEntity)tr.GetObject(pid, OpenMode.ForRead), tr) ?? [];
                    tr.Commit();
                }
            }
            else if (p1.Status == PromptStatus.OK)
            {
                var p2 = ed.GetPoint(new PromptPointOptions("\nĐiểm cuối tuyến cắt: ")
                { UseBasePoint = true, BasePoint = p1.Value });
                if (p2.Status != PromptStatus.OK) return;
                // Both points go to world coordinates and their Z is dropped; the section uses
                // only plan position along the axis.
                Point3d w1 = p1.Value.TransformBy(ucs), w2 = p2.Value.TransformBy(ucs);
                axis = [(w1.X, w1.Y), (w2.X, w2.Y)];
            }
            else return;

            // Rejects fewer than two vertices or a zero-length axis, for example two clicks on the
            // same point.
            if (axis.Count < 2 || LineSection.Length(axis) < 1e-6)
                throw new UserException("Tuyến cắt cần 2 điểm khác nhau.");

            // Đường có cao độ: chọn hoặc tự lấy mọi đường cắt qua tuyến.
            var sel = ed.GetSelection(new PromptSelectionOptions
            {
                MessageForAdding = "\nChọn các đường có cao độ (đồng mức, polyline 3D, line) "
                    + "<Enter = mọi đường cắt qua tuyến>: "
            }, new SelectionFilter([new TypedValue((int)DxfCode.Start, "LWPOLYLINE,POLYLINE,LINE")]));
            // Only Cancel aborts; any other non-OK status, such as Enter with nothing selected,
            // passes null ids so ReadLines scans all of model space.
            if (sel.Status == PromptStatus.Cancel) return;

            (List<IReadOnlyList<(double X, double Y, double Z)>> lines, int skipped) =
                ReadLines(doc.Database, sel.Status == PromptStatus.OK ? sel.Value.GetObjectIds() : null, axis);
            // Each cut point carries S (distance along the axis) and Z, which DrawLineSection
            // uses; at least two are needed to draw a profile segment.
            var pts = LineSection.Cut(axis, lines);
            if (pts.Count < 2)
                throw new UserException($"Tuyến chỉ cắt {pts.Count} đường có cao độ — cần ít nhất 2."
                    + (skipped > 0 ? $" {skipped} đường cao độ 0 bị bỏ qua (gán cao độ đồng mức trước)." : ""));

            var pinsert = ed.GetPoint("\nĐiểm đặt mặt cắt (góc dưới trái khung): ");
            if (pinsert.Status != PromptStatus.OK) return;
            var pv = ed.GetDouble(new PromptDoubleOptions("\nPhóng đại chiều đứng")
            { DefaultValue = _vex, UseDefaultValue = true, AllowNegative = false, AllowZero = false });
            if (pv.Status != PromptStatus.OK) return;
            var pth = ed.GetDouble(new PromptDoubleOptions("\nCao chữ (m)")
            { DefaultValue = _textH, UseDefaultValue = true, AllowNegative = false, AllowZero = false });
            if (pth.Status != PromptStatus.OK) return;
            _vex = pv.Value; _textH = pth.Value;

            // The insertion point is the lower-left corner of the bottom label band, not of the
            // elevation grid.
            Point3d o = pinsert.Value.TransformBy(ucs);
            DrawLineSection(doc, pts, LineSection.Length(axis), o.X, o.Y, _vex, _textH);
            ed.WriteMessage(
                $"\n[ZALDELIA] Mặt cắt từ đường: {pts.Count} giao điểm, dài {LineSection.Length(axis).ToString("0.##", Inv)} m, "
                + $"cao độ {pts.Min(p => p.Z).ToString("0.##", Inv)} … {pts.Max(p => p.Z).ToString("0.##", Inv)} m"
                + (skipped > 0 ? $"; bỏ {skipped} đường cao độ 0" : "") + " (layer MC-…, U để hoàn tác).\n");
        });
    }

    /// <summary>Đọc các đường có cao độ: lọc bounding trước, polyline bulge xấp xỉ.</summary>
    internal static (List<IReadOnlyList<(double X, double Y, double Z)>> Lines, int Skipped) ReadLines(
        Database db, ObjectId[]? ids, List<(double X, double Y)> axis)
    {
        // This bounding box of the axis is used only when scanning all of model space, to drop
        // curves whose extents miss it; a curve inside the box may still not cross the axis, and
        // LineSection.Cut decides that.
        double minX = axis.Min(p => p.X), maxX = axis.Max(p => p.X);
        double minY = axis.Min(p => p.Y), maxY = axis.Max(p => p.Y);
        var lines = new List<IReadOnlyList<(double X, double Y, double Z)>>();
        int skipped = 0;
        using var tr = db.TransactionManager.StartTransaction();
        // With no selection, every model-space entity id is enumerated by spreading the block
        // table record into a collection.
        foreach (ObjectId id in ids ?? [.. (BlockTableRecord)tr.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(db), OpenMode.ForRead)])
        {
            // The DXF-name test runs before the object is opened, so unrelated entities are never
            // opened; selected ids go through the same test.
            if (id.ObjectClass.DxfName is not ("LWPOLYLINE" or "POLYLINE" or "LINE")) continue;
            if (tr.GetObject(id, OpenMode.ForRead) is not Curve cu) continue;
            if (ids == null)
            {
                Extents3d ex;
                // GeometricExtents can throw for degenerate entities; those are skipped without
                // being counted as skipped.
                try { ex = cu.GeometricExtents; }
                catch (Autodesk.AutoCAD.Runtime.Exception) { continue; }
                if (ex.MaxPoint.X < minX || ex.MinPoint.X > maxX || ex.MaxPoint.Y < minY || ex.MinPoint.Y > maxY) continue;
            }
            // The vertex list depends on the type. Lightweight and 2D polylines are flat, so they
            // count only with a non-zero Elevation, and lightweight ones have their bulge arcs
            // tessellated. 3D polylines are read vertex by vertex. A line counts if either end is
            // off zero. Everything else yields null and is counted as skipped.
            List<P3>? l = cu switch
            {
                Polyline pl when Math.Abs(pl.Elevation) > 1e-9 => PolylineArcs.Tessellate(
                    Enumerable.Range(0, pl.NumberOfVertices).Select(pl.GetPoint3dAt)
                        .Select(p => new P3(p.X, p.Y, p.Z)).ToList(),
                    Enumerable.Range(0, pl.NumberOfVertices).Select(pl.GetBulgeAt).ToList(), pl.Closed, 0.01, 5),
                Polyline2d pl when Math.Abs(pl.Elevation) > 1e-9 =>
                    pl.Cast<ObjectId>().Select(v => pl.VertexPosition((Vertex2d)tr.GetObject(v, OpenMode.ForRead)))
                        .Select(p => new P3(p.X, p.Y, p.Z)).ToList(),
                Polyline3d pl => pl.Cast<ObjectId>().Select(v => ((PolylineVertex3d)tr.GetObject(v, OpenMode.ForRead)).Position)
                    .Select(p => new P3(p.X, p.Y, p.Z)).ToList(),
                Line ln when Math.Abs(ln.StartPoint.Z) > 1e-9 || Math.Abs(ln.EndPoint.Z) > 1e-9 =>
                    [new P3(ln.StartPoint.X, ln.StartPoint.Y, ln.StartPoint.Z),
                     new P3(ln.EndPoint.X, ln.EndPoint.Y, ln.EndPoint.Z)],
                _ => null,
            };
            if (l == null) { skipped++; continue; }
            // For closed curves with more than two points, the first vertex is appended so the
            // closing segment is cut as well.
            if (cu is Polyline { Closed: true } ||
                cu is Polyline2d { Closed: true } ||
                (cu is Polyline3d { Closed: true }))
                if (l.Count > 2) l.Add(l[0]);   // khép vòng kín
            // One vertex at zero elevation drops the whole line; for example, a 3D polyline with a
            // single vertex at Z=0 is counted as skipped.
            if (l.Any(p => Math.Abs(p.Z) < 1e-9)) { skipped++; continue; }   // hở cao độ → bỏ qua
            lines.Add(l.Select(p => (p.X, p.Y, p.Z)).ToList());
        }
        tr.Commit();
        return (lines, skipped);
    }

    internal static void DrawLineSection(Document doc, List<LineSectionPoint> pts, double length,
        double x0, double y0, double vex, double h)
    {
        // GridStep gets an elevation range of at least 1, so a perfectly flat profile still gets a
        // usable grid step.
        double zLo = pts.Min(p => p.Z), zHi = pts.Max(p => p.Z);
        double step = LineSection.GridStep(Math.Max(zHi - zLo, 1), vex, h);
        // The grid starts one step below the rounded-down minimum and ends at the rounded-up
        // maximum; for example zLo 103.2, zHi 117.8 and step 5 give zb 95 and zTop 120.
        double zb = Math.Floor(zLo / step) * step - step;
        double zTop = Math.Ceiling(zHi / step) * step;
        // The bottom band is 10h tall: a 3h distance row, then a 7h elevation row for the rotated
        // labels, so with h=2.5 the reference line fy is 25 units above y0.
        double fy = y0 + h * 7 + h * 3;     // trục chuẩn
        // Width of the left column that holds the row titles, to the left of x0.
        double labelW = h * 14;

        // Maps an elevation to drawing Y: zb sits on fy and each metre rises vex units; for
        // example vex 2 and z = zb+10 give fy+20.
        double Y(double z) => fy + (z - zb) * vex;

        // The DrawHelper name gets a fresh random suffix, so every run passes a distinct name.
        using (doc.LockDocument())
        using (var d = new DrawHelper(doc.Database, "TD:MCDUONG|" + Guid.NewGuid().ToString("N")[..10]))
        {
            d.Layer(LineSectionGrid, 8);
            d.Layer(LineSectionNote, 7);
            d.Layer(LineSectionLine, 3, lineWeight: LineWeight.LineWeight030);
            // Khung lưới: đỉnh trên, lưới z, nhãn.
            d.Poly([(x0, fy), (x0 + length, fy), (x0 + length, Y(zTop)), (x0, Y(zTop))], LineSectionGrid, true);
            // The 1e-9 tolerance keeps zTop in the loop despite floating-point drift from repeated
            // additions.
            for (double z = zb; z <= zTop + 1e-9; z += step)
            {
                d.Poly([(x0, Y(z)), (x0 + length, Y(z))], LineSectionGrid);
                // Elevation labels are right-aligned half a text height to the left of the grid
                // frame.
                d.AsNumber(d.Text(FormatZ(z), x0 - h * 0.5, Y(z), h, LineSectionNote,
                    TextHorizontalMode.TextRight, TextVerticalMode.TextVerticalMid));
            }
            // Khung dưới: cao độ địa hình + dọc theo tuyến.
            d.Poly([(x0 - labelW, y0), (x0 + length, y0), (x0 + length, fy), (x0 - labelW, fy)], LineSectionGrid, true);
            // Separates the distance row (bottom 3h) from the elevation row above it.
            d.Poly([(x0 - labelW, y0 + h * 3), (x0 + length, y0 + h * 3)], LineSectionGrid);
            d.Poly([(x0, y0), (x0, fy)], LineSectionGrid);
            d.Text("Cao độ (m)", x0 - labelW + h * 0.5, y0 + h * 3 + h * 7 / 2, h, LineSectionNote,
                TextHorizontalMode.TextLeft, TextVerticalMode.TextVerticalMid);
            d.Text("Khoảng cách (m)", x0 - labelW + h * 0.5, y0 + h * 3 / 2, h, LineSectionNote,
                TextHorizontalMode.TextLeft, TextVerticalMode.TextVerticalMid);
            // Giao điểm: vạch, cao độ, khoảng cách giữa hai giao điểm liền nhau.
            for (int i = 0; i < pts.Count; i++)
            {
                // The horizontal scale is 1:1 along the axis: S metres become S drawing units from
                // x0, whatever vex is.
                double px = x0 + pts[i].S;
                d.Poly([(px, y0), (px, y0 + h * 3)], LineSectionGrid);
                // A vertical tick runs from the reference line up to the terrain point at that
                // intersection.
                d.Poly([(px, fy), (px, Y(pts[i].Z))], LineSectionGrid);
                // Elevations are rotated 90° so labels of closely spaced intersections stack side
                // by side instead of overlapping.
                d.AsNumber(d.Text(pts[i].Z.ToString("0.00", Inv), px + h * 0.4, y0 + h * 3 + h * 0.5, h, LineSectionNote,
                    TextHorizontalMode.TextLeft, TextVerticalMode.TextBase, Math.PI / 2));
                // Each spacing label sits midway between two consecutive intersections at 0.8h;
                // the first point has none.
                if (i > 0)
                    d.AsNumber(d.Text((pts[i].S - pts[i - 1].S).ToString("0.##", Inv),
                        x0 + (pts[i].S + pts[i - 1].S) / 2, y0 + h * 3 / 2, h * 0.8, LineSectionNote,
                        TextHorizontalMode.TextCenter, TextVerticalMode.TextVerticalMid));
            }
            // The terrain line joins the cut points in the order Cut returned them.
            d.Poly(pts.Select(p => (x0 + p.S, Y(p.Z))), LineSectionLine);
            // The title mentions the exaggeration only when vex differs from 1.
            d.Text("MẶT CẮT ĐỊA HÌNH TỪ ĐƯỜNG" + (Math.Abs(vex - 1) > 1e-9 ? $" (phóng đứng ×{vex.ToString("0.##", Inv)})" : ""),
                x0 + length / 2, Y(zTop) + h * 1.5, h * 1.4, LineSectionNote,
                TextHorizontalMode.TextCenter, TextVerticalMode.TextBase);
            d.Commit();
        }
    }

    /// <summary>
    /// Positive values and zero get a leading plus: 0 gives "+0", 12.5 gives "+12.5", and -3 gives
    /// "-3".
    /// </summary>
    private static string FormatZ(double z) => (z >= 0 ? "+" : "") + z.ToString("0.##", Inv);

    // ---------------- ZALDELIA_TD_KHUNGTIM --------------------------------------

    [Autodesk.AutoCAD.Runtime.CommandMethod("ZALDELIA_TD_KHUNGTIM")]
    public void FramesAlongAxis()
    {
        CommandGuard.Run("ZALDELIA_TD_KHUNGTIM", (doc, ed) =>
        {
            // Returns the scale together with the paper name, width and height; null means the
            // user cancelled.
            var size = MapLayoutCommands.AskScalePaper(ed);
            if (size == null) return;
            int scale = size.Value.Scale;
            (string name, double w, double h) = size.Value.Paper;

            ObjectId polyId = MapEditCommands.PickPoly(ed, "\nChọn polyline đường tâm (tim tuyến / lò): ");
            if (polyId.IsNull) return;
            List<(double X, double Y)> axis;
            using (Transaction tr = doc.Database.TransactionManager.StartTransaction())
            {
                axis = DrawHelper.Xy((AcEntity)tr.GetObject(polyId, OpenMode.ForRead), tr) ?? [];
                tr.Commit();
            }
            // The overlap is in ground metres, defaults to zero, and may not be negative.
            var pOvl = ed.GetDouble(new PromptDoubleOptions("\nChồng mép giữa 2 tờ (m ngoài thực địa)")
            { DefaultValue = 0, UseDefaultValue = true, AllowNegative = false });
            if (pOvl.Status != PromptStatus.OK) return;

            // Frame size on the ground is the paper size less 20 mm, times the scale, divided by
            // 1000; for example 420×297 at 1:1000 gives 400 × 277 m.
            double frameW = (w - 20) * scale / 1000;
            double frameH = (h - 20) * scale / 1000;
            List<RotatedFrame> frames;
            int flagged;
            // Argument errors from AlongLine become UserException so their text reaches the user;
            // flagged counts sheets whose part of the axis leaves the frame.
            try { frames = MapTools.AlongLine(axis, frameW, frameH, pOvl.Value, out flagged); }
            catch (ArgumentException ex) { throw new UserException(ex.Message); }

            MapLayoutCommands.DrawFrames(doc, frames, scale, name);
            ed.WriteMessage($"\n[ZALDELIA] {frames.Count} tờ {name} tỷ lệ 1:{scale} dọc đường tâm dài {LineSection.Length(axis).ToString("0.#", Inv)} m "
                + $"(khung {frameW.ToString("0.#", Inv)} × {frameH.ToString("0.#", Inv)} m) trên layer TD-KHUNG_IN."
                + (flagged > 0 ? $" ⚠ {flagged} tờ có đoạn tim cong ra ngoài khung — chọn khổ lớn / tỷ lệ nhỏ hơn "
                    + $"hoặc bổ sung tờ bằng Khung xiên." : ""));
            // Layouts are created only on an explicit yes; the default answer is "No".
            if (TinEditCommands.Ask(ed, "\nTạo Layout cho từng tờ (khung nhìn xoay theo khung, tỷ lệ đúng)?", "No"))
            {
                int n = MapLayoutCommands.CreateLayouts(doc, frames, scale, size.Value.Paper);
                ed.WriteMessage($"\n[ZALDELIA] Đã tạo {n} Layout \"Tờ 1-…\" (máy in DWG To PDF.pc3, khổ {name} ngang). "
                    + "In hàng loạt bằng tab In ấn.\n");
            }
            else ed.WriteMessage("\n");
        });
    }

    // ---------------- ZALDELIA_TD_TIMLO -----------------------------------------

    [Autodesk.AutoCAD.Runtime.CommandMethod("ZALDELIA_TD_TIMLO")]
    public void AxisFromWalls()
    {
        CommandGuard.Run("ZALDELIA_TD_TIMLO", (doc, ed) =>
        {
            ObjectId id1 = MapEditCommands.PickPoly(ed, "\nChọn đường thành lò thứ nhất: ");
            if (id1.IsNull) return;
            ObjectId id2 = MapEditCommands.PickPoly(ed, "\nChọn đường thành lò thứ hai: ");
            if (id2.IsNull) return;
            // Picking the same wall twice is rejected before any geometry is read.
            if (id1 == id2) throw new UserException("Chọn 2 đường thành lò khác nhau.");
            List<(double X, double Y)> w1, w2;
            using (Transaction tr = doc.Database.TransactionManager.StartTransaction())
            {
                w1 = DrawHelper.Xy((AcEntity)tr.GetObject(id1, OpenMode.ForRead), tr) ?? [];
                w2 = DrawHelper.Xy((AcEntity)tr.GetObject(id2, OpenMode.ForRead), tr) ?? [];
                tr.Commit();
            }
            (List<(double X, double Y)> axis, List<double> widths) = DrawAxis(doc, w1, w2);
            ed.WriteMessage($"\n[ZALDELIA] Tim lò dài {LineSection.Length(axis).ToString("0.##", Inv)} m ({axis.Count} đỉnh) trên layer {AxisLayer}; "
                + $"bề rộng lò {widths.Min().ToString("0.##", Inv)} … {widths.Max().ToString("0.##", Inv)} m."
                + (widths.Max() > 3 * Math.Max(widths.Min(), 0.1) ? " ⚠ Bề rộng thay đổi nhiều — kiểm 2 đường "
                    + "có đúng là 2 thành của cùng một đoạn lò." : "") + "\n");
        });
    }

    internal static (List<(double X, double Y)> Axis, List<double> Widths) DrawAxis(Document doc,
        List<(double X, double Y)> w1, List<(double X, double Y)> w2)
    {
        List<(double X, double Y)> raw;
        List<double> widths;
        // FromWalls returns the raw centre points and the wall-to-wall widths; argument errors
        // become UserException messages.
        try { (raw, widths) = TunnelAxis.FromWalls(w1, w2, 1.0); }
        catch (ArgumentException ex) { throw new UserException(ex.Message); }
        // Only the simplified vertices are drawn and returned, so the vertex count reported by the
        // command is the one after simplification.
        List<(double X, double Y)> axis = MapTools.Simplify(raw, false, 0.05);
        using (doc.LockDocument())
        using (var d = new DrawHelper(doc.Database, "TD:TIMLO|" + Guid.NewGuid().ToString("N")[..10]))
        {
            d.Layer(AxisLayer, 6);
            d.Poly(axis, AxisLayer);
            d.Commit();
        }
        return (axis, widths);
    }

    // ---------------- ZALDELIA_TD_KYHIEUTL / ZALDELIA_TD_KYHIEUTK --------------------

    /// <summary>Quét mọi ký hiệu (block cũ "TD:KH" + ký hiệu mới). Trả (ký hiệu, danh sách entity), số bản cũ.</summary>
    internal static (Dictionary<string, (SymbolInstance S, List<ObjectId> Ents)> Symbols, int Legacy) ScanSymbols(
        Database db, Transaction tr)
    {
        // Keyed by SymbolInstance.Id; each entry keeps the first parsed instance seen for that id,
        // plus every entity id carrying it.
        var map = new Dictionary<string, (SymbolInstance, List<ObjectId>)>();
        int legacy = 0;
        foreach (ObjectId id in (BlockTableRecord)tr.GetObject(
            Autodesk.AutoCAD.DatabaseServices.SymbolUtilityServices.GetBlockModelSpaceId(db), OpenMode.ForRead))
        {
            if (tr.GetObject(id, OpenMode.ForRead) is not AcEntity e) continue;
            string? tag = DrawHelper.TagOf(e);
            if (tag == null) continue;
            if (SymbolInstance.TryParse(tag, out SymbolInstance s))
            {
                // The tuple is copied but its list is shared, so adding through slot also adds to
                // the list stored in the map.
                if (!map.TryGetValue(s.Id, out var slot)) map[s.Id] = slot = (s, []);
                slot.Item2.Add(id);
            }
            else if (tag == "TD:KH") legacy++;
        }
        return (map, legacy);
    }

    [Autodesk.AutoCAD.Runtime.CommandMethod("ZALDELIA_TD_KYHIEUTL")]
    public void RescaleSymbols()
    {
        CommandGuard.Run("ZALDELIA_TD_KYHIEUTL", (doc, ed) =>
        {
            SurveySettings cfg = SurveySettings.Load();
            var pk = new PromptKeywordOptions(
                $"\nTỷ lệ bản đồ mới (đang đặt 1:{cfg.MapScale.ToString("0", Inv)})") { AllowNone = true };
            foreach (string sc in new[] { "500", "1000", "2000", "5000" })
                pk.Keywords.Add(sc, sc, "1:" + sc);
            // Default must match an added keyword verbatim ("1000").
            pk.Keywords.Default = new[] { "500", "1000", "2000", "5000" }.Contains(cfg.MapScale.ToString("0", Inv))
                ? cfg.MapScale.ToString("0", Inv) : "1000";
            var pr = ed.GetKeywords(pk);
            if (pr.Status == PromptStatus.Cancel) return;
            // All keywords are digit strings, so parsing is safe; Enter with no answer uses the
            // default keyword.
            int scale = int.Parse(pr.Status == PromptStatus.OK ? pr.StringResult : pk.Keywords.Default, Inv);

            (int up, int same, int locked, int legacy) = Rescale(doc, scale);
            (int reDrawn, int reDrawFail) = CartoService.RescaleAll(doc, scale);
            // The error is raised only when neither pass touched or found anything; both passes
            // have already run by then.
            if (up + same + locked == 0 && legacy == 0 && reDrawn + reDrawFail == 0)
                throw new UserException("Bản vẽ chưa có ký hiệu nào chèn bằng \"Ký hiệu\" (ZALDELIA_TD_KYHIEU) "
                    + "hay ký hiệu đường / vùng / nhà khác tỷ lệ.");
            ed.WriteMessage($"\n[ZALDELIA] Cập nhật tỷ lệ 1:{scale}: đổi cỡ {up} ký hiệu"
                + (same > 0 ? $", {same} ký hiệu đã đúng tỷ lệ" : "")
                + (locked > 0 ? $", bỏ qua {locked} ký hiệu trên layer khóa" : "")
                + (reDrawn > 0 ? $", vẽ lại {reDrawn} ký hiệu đường / vùng / nhà" : "")
                + (reDrawFail > 0 ? $" ({reDrawFail} không vẽ lại được — xem nhật ký)" : "")
                + (legacy > 0 ? $"; {legacy} nét ký hiệu chèn bằng bản cũ không có thông tin tỷ lệ (chèn lại để cập nhật được)" : "")
                + ". U để hoàn tác."
                + (Math.Abs(cfg.MapScale - scale) > 0.5 ? $" Tỷ lệ chèn ký hiệu mới vẫn là 1:{cfg.MapScale.ToString("0", Inv)} (đổi trong Thiết lập Trắc địa)." : "")
                + "\n");
        });
    }

    /// <summary>Đổi cỡ mọi ký hiệu sang tỷ lệ mới. Trả (đã đổi, đã đúng tỷ lệ, bỏ khóa, bản cũ thiếu tỷ lệ).</summary>
    internal static (int Up, int Same, int Locked, int Legacy) Rescale(Document doc, int scale)
    {
        int up = 0, same = 0, locked = 0;
        using (doc.LockDocument())
        using (Transaction tr = doc.Database.TransactionManager.StartTransaction())
        {
            (var map, int legacy) = ScanSymbols(doc.Database, tr);
            // A per-call cache of catalogue lookups keyed case-insensitively; misses are stored as
            // null, so each key is looked up only once.
            var symbols = new Dictionary<string, MapSymbol?>(StringComparer.OrdinalIgnoreCase);
            foreach (var (s, ids) in map.Values)
            {
                // Groups already at the target scale are counted and left untouched.
                if (s.Scale == scale) { same++; continue; }
                var ents = ids.Select(i => (AcEntity)tr.GetObject(i, OpenMode.ForRead)).ToList();
                // One entity on a locked layer skips the whole symbol, so its parts are never
                // scaled apart from each other.
                if (ents.Any(e => ((LayerTableRecord)tr.GetObject(e.LayerId, OpenMode.ForRead)).IsLocked)) { locked++; continue; }
                (double cx, double cy) = CurrentAt(s, ents, symbols);
                // Scales about the current centre by new over old scale: going from 1:500 to
                // 1:1000 doubles the size, and from 1:2000 to 1:1000 halves it.
                var mat = Matrix3d.Scaling((double)scale / s.Scale, new Point3d(cx, cy, 0));
                // The new tag records the new scale and the measured centre, so the next rescale
                // starts from the right size and position.
                var ns = s with { Scale = scale, E = cx, N = cy };
                string tag = ns.Format();
                foreach (AcEntity e in ents)
                {
                    e.UpgradeOpen();
                    e.TransformBy(mat);
                    // Each entity's extended data is rewritten under the add-on's registered
                    // application name, so a later ScanSymbols parses the updated scale.
                    Xd.Set(e,
                        new TypedValue((int)DxfCode.ExtendedDataRegAppName, "ZALDELIA"),
                        new TypedValue((int)DxfCode.ExtendedDataAscii, tag));
                }
                up++;
            }
            tr.Commit();
            return (up, same, locked, legacy);
        }
    }

    /// <summary>Tâm hiện tại của ký hiệu từ khung các nét (bỏ chữ); SymbolPlacement.Locate
    /// tính tâm theo khung cục bộ của ký hiệu trong danh mục.</summary>
    internal static (double X, double Y) CurrentAt(SymbolInstance s, IEnumerable<AcEntity> ents,
        Dictionary<string, MapSymbol?> symbols)
    {
        // Bounds start at the extremes; if no entity contributes, x0 stays above x1 and a null box
        // is passed on.
        double x0 = double.MaxValue, y0 = double.MaxValue, x1 = double.MinValue, y1 = double.MinValue;
        foreach (AcEntity e in ents)
        {
            // Text entities are left out of the box because their alignment shifts their extents
            // away from the symbol outline.
            if (e is DBText or MText) continue;     // text alignment dàn dòng lệch khung
            Extents3d ex;
            try { ex = e.GeometricExtents; }
            catch (Autodesk.AutoCAD.Runtime.Exception) { continue; }
            x0 = Math.Min(x0, ex.MinPoint.X); y0 = Math.Min(y0, ex.MinPoint.Y);
            x1 = Math.Max(x1, ex.MaxPoint.X); y1 = Math.Max(y1, ex.MaxPoint.Y);
        }
        // The catalogue symbol is looked up once per key and cached, including a null result for
        // unknown keys.
        if (!symbols.TryGetValue(s.Key, out MapSymbol? sym))
            symbols[s.Key] = sym = MapSymbols.Find(s.Key);
        (double, double, double, double)? local = sym != null
            ? SymbolPlacement.LocalBox(sym, s.Size, s.Rotation) : null;
        // Locate receives the instance, the catalogue-local box (when known) and the measured box
        // (when any) to work out the centre.
        return SymbolPlacement.Locate(s, local, x0 > x1 ? null : (x0, y0, x1, y1));
    }

    [Autodesk.AutoCAD.Runtime.CommandMethod("ZALDELIA_TD_KYHIEUTK")]
    public void SymbolStats()
    {
        CommandGuard.Run("ZALDELIA_TD_KYHIEUTK", (doc, ed) =>
        {
            var po = new PromptEntityOptions(
                "\nChọn polyline kín giới hạn vùng thống kê <Enter = cả bản vẽ>: ")
            { AllowNone = true };
            po.SetRejectMessage("\nChỉ chọn polyline.");
            po.AddAllowedClass(typeof(Polyline), true);
            po.AddAllowedClass(typeof(Polyline3d), true);
            var pr = ed.GetEntity(po);
            // Only Cancel and Error abort; Enter (None) means the whole drawing is counted.
            if (pr.Status is PromptStatus.Cancel or PromptStatus.Error) return;

            List<(string Symbol, string Name, int Count)> syms;
            List<(string Name, int Count, string Va)> caps;
            int legacy;
            using (Transaction tr = doc.Database.TransactionManager.StartTransaction())
            {
                List<(double X, double Y)>? area = pr.Status == PromptStatus.OK
                    ? DrawHelper.Xy((AcEntity)tr.GetObject(pr.ObjectId, OpenMode.ForRead), tr) : null;
                (var map, legacy) = ScanSymbols(doc.Database, tr);
                var symbols = new Dictionary<string, MapSymbol?>(StringComparer.OrdinalIgnoreCase);
                syms = SymbolInstance.Stats(
                    map.Values.Where(g =>
                    {
                        // A missing boundary, or one with fewer than three vertices, lets every
                        // symbol through.
                        if (area == null || area.Count < 3) return true;
                        (double x, double y) = CurrentAt(g.S, g.Ents.Select(i =>
                            (AcEntity)tr.GetObject(i, OpenMode.ForRead)), symbols);
                        // A symbol counts if its recovered centre lies inside the boundary,
                        // whatever its entities' extents are.
                        return TinBuilder.PointInPolygon(x, y, area);
                    })
                        .Select(g => g.S));
                // The other symbol kinds are counted by CartoService with the same boundary.
                caps = CartoService.Stats(doc.Database, tr, area);
                tr.Commit();
            }
            if (syms.Count == 0 && caps.Count == 0)
                throw new UserException("Không có ký hiệu nào (chèn bằng \"Ký hiệu\", ký hiệu đường / vùng, nhà) trong vùng."
                    + (legacy > 0 ? $" {legacy} nét ký hiệu chèn bằng bản cũ không thống kê được." : ""));

            // The total adds both groups; each line below shows one symbol type.
            ed.WriteMessage($"\n[ZALDELIA] Thống kê địa vật ({syms.Sum(s => s.Count) + caps.Sum(s => s.Count)} ký hiệu):");
            foreach (var s in syms) ed.WriteMessage($"\n  {s.Name}: {s.Count}");
            foreach (var s in caps) ed.WriteMessage($"\n  {s.Name}: {s.Count} — {s.Va}");
            if (legacy > 0) ed.WriteMessage($"\n  (không tính {legacy} nét ký hiệu chèn bằng bản cũ — không rõ loại)");
            var pp = ed.GetPoint(new PromptPointOptions(
                "\nĐiểm đặt bảng thống kê <Enter = không chèn bảng>: ") { AllowNone = true });
            if (pp.Status != PromptStatus.OK) { ed.WriteMessage("\n"); return; }
            var cfg = SurveySettings.Load();
            // Rows list the symbol counts with an empty note first, then the CartoService rows,
            // numbered from 1 across both.
            var rows = syms.Select(s => (s.Name, s.Count, ""))
                .Concat(caps)
                .Select((s, i) => new[] { (i + 1).ToString(Inv), s.Item1, s.Item2.ToString(Inv), s.Item3 })
                .ToList();
            // A final total row with an empty number and note.
            rows.Add(["", "Tổng", (syms.Sum(s => s.Count) + caps.Sum(s => s.Count)).ToString(Inv), ""]);
            // The picked point is moved from UCS to world, and the text height comes from the
            // survey settings.
            VolumeService.InsertTable(doc, pp.Value.TransformBy(ed.CurrentUserCoordinateSystem),
                "THỐNG KÊ ĐỊA VẬT", ["STT", "Loại địa vật", "Số lượng", "Ghi chú"], rows,
                cfg.TextHeight, "TD-KH_BANG");
            ed.WriteMessage("\n[ZALDELIA] Đã chèn bảng thống kê (layer TD-KH_BANG).\n");
        });
    }
}
