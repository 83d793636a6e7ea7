/*
 * Map sheet frames and coordinate grids: the name a sheet's layout may carry and the tag on the
 * entities of an area frame of that name; picking the area on the drawing; checking that a frame
 * fits a paper; building an area frame (the tagged frame polyline in Model, a layout whose locked
 * viewport shows it at scale, an optional title block, then AreaFrameUpdater.Refresh draws the
 * grid and the paper frame); and drawing, erasing and preparing tagged coordinate grids.
 */
using System.Collections.Generic;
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

namespace DraneVik.Plugin.Features.Survey;

public class MapFrameCommands
{
    private static readonly char[] NotInLayoutName = { '<', '>', '/', '\\', '"', ':', ';', '?', '*', '|', ',', '=', '`' };

    /// <summary>Layout of an area frame: paper name ("" = smallest that holds the frame),
    /// orientation, plot style ("" = keep) and title block ("" = none).</summary>
    public sealed record AreaFrameLayout(string Paper, bool Portrait, string StyleSheet, string TitleBlock);

    /// <summary>Tag of the coordinate-grid entities; their parameters follow as a GridSpec line.</summary>
    public const string GridTag = "TD:LUOIKM";

    /// <summary>
    /// A name AutoCAD accepts for a layout: the characters it refuses become '_', blanks at the
    /// ends go and the name is cut to 255 characters; an empty name becomes "Tờ".
    /// </summary>
    public static string LayoutName(string name)
    {
        string s = new string((name ?? "").Select(c => NotInLayoutName.Contains(c) || char.IsControl(c) ? '_' : c).ToArray()).Trim();
        if (s.Length > 255) s = s.Substring(0, 255).TrimEnd();
        return s.Length == 0 ? "Tờ" : s;
    }

    /// <summary>Tag (XData) của các phần tử thuộc khung vùng tên <paramref name="name"/>.</summary>
    public static string Tag(string name) => "TD:KHUNGVUNG:" + name;

    /// <summary>Về Model trước khi bấm điểm (toạ độ bấm là toạ độ thực địa).</summary>
    public static void ToModelForPick(Document doc)
    {
        var lm = LayoutManager.Current;
        if (lm.CurrentLayout == "Model") return;
        using (doc.LockDocument()) lm.CurrentLayout = "Model";
    }

    /// <summary>Vùng (N0, E0, N1, E1) từ 2 góc bấm; null = huỷ.</summary>
    public static (double, double, double, double)? PickCorners(Document doc, Editor ed, string first, string second)
    {
        ToModelForPick(doc);
        var p1 = ed.GetPoint(first);
        if (p1.Status != PromptStatus.OK) return null;
        var p2 = ed.GetCorner(second, p1.Value);
        if (p2.Status != PromptStatus.OK) return null;
        var a = p1.Value.TransformBy(ed.CurrentUserCoordinateSystem);
        var b = p2.Value.TransformBy(ed.CurrentUserCoordinateSystem);
        return MapFrame.Area(a.X, a.Y, b.X, b.Y);
    }

    /// <summary>Vùng (N0, E0, N1, E1) là hình bao của một polyline; null = huỷ.</summary>
    public static (double, double, double, double)? PickPolylineArea(Document doc, Editor ed, string prompt)
    {
        ToModelForPick(doc);
        var opt = new PromptEntityOptions(prompt);
        opt.SetRejectMessage("\nChỉ chọn polyline.");
        opt.AddAllowedClass(typeof(Polyline), false);
        opt.AddAllowedClass(typeof(Polyline2d), false);
        opt.AddAllowedClass(typeof(Polyline3d), false);
        var r = ed.GetEntity(opt);
        if (r.Status != PromptStatus.OK) return null;
        using var tr = doc.Database.TransactionManager.StartOpenCloseTransaction();
        var g = ((Entity)tr.GetObject(r.ObjectId, OpenMode.ForRead)).GeometricExtents;
        tr.Commit();
        return (g.MinPoint.Y, g.MinPoint.X, g.MaxPoint.Y, g.MaxPoint.X);
    }

    /// <summary>
    /// Khổ giấy cho cả khung (lưới, dải, chữ) ở tỷ lệ đã cho: khổ cố định của Layout nếu vừa (lề
    /// 10 mm), không thì khổ nhỏ nhất vừa. Không vừa: Paper null, kèm tỷ lệ gợi ý (nếu có) và lời báo.
    /// </summary>
    public static (PaperChoice? Paper, int? Suggest, string Error) CheckPaper((double, double, double, double) r,
        int scale, FrameStyle style, AreaFrameLayout layout)
    {
        FrameDrawing d;
        try { d = MapFrame.BuildArea(r.Item1, r.Item2, r.Item3, r.Item4, scale, style); }
        catch (System.ArgumentException ex) { throw new UserException(ex.Message); }
        var (x0, y0, x1, y1) = d.Extents();
        double k = 1000.0 / scale, w = (x1 - x0) * k, h = (y1 - y0) * k;
        PaperChoice? paper;
        var p = MapFrame.Papers.FirstOrDefault(x => x.Item1 == layout.Paper);
        if (p.Item1 == null) paper = MapFrame.ChoosePaper(w, h, 10);
        else
        {
            double pw = layout.Portrait ? System.Math.Min(p.Item2, p.Item3) : System.Math.Max(p.Item2, p.Item3);
            double ph = layout.Portrait ? System.Math.Max(p.Item2, p.Item3) : System.Math.Min(p.Item2, p.Item3);
            paper = w <= pw - 20 + 0.5 && h <= ph - 20 + 0.5 ? new PaperChoice(p.Item1, pw, ph, layout.Portrait) : null;
        }
        if (paper != null) return (paper, null, "");
        int? sug = MapFrame.SuggestScale(r, style, layout.Paper, layout.Portrait, SheetSpec.Scales.Where(s => s > scale));
        string where = p.Item1 == null ? "khổ lớn nhất" : $"khổ {layout.Paper} {(layout.Portrait ? "dọc" : "ngang")}";
        return (null, sug, $"Khung 1:{scale} cần {w:0} × {h:0} mm giấy — không vừa {where}.");
    }

    /// <summary>
    /// Tạo (hoặc tạo lại) khung theo vùng: đường khung mảnh ở Model mang dấu khung, Layout tên
    /// <paramref name="name"/> (thành Layout hiện hành) một khung nhìn khoá đúng tỷ lệ, khung tên nếu có; lưới và toạ độ khung
    /// do <see cref="AreaFrameUpdater.Refresh"/> vẽ. Trả khổ giấy và máy in của Layout.
    /// </summary>
    public static (PaperChoice Paper, string Device) MakeAreaFrame(Document doc, (double, double, double, double) r,
        int scale, string name, FrameStyle style, AreaFrameLayout layout)
    {
        var verdict = CheckPaper(r, scale, style, layout);
        var paper = verdict.Paper ?? throw new UserException(verdict.Error);
        var (media, device) = MapLayoutCommands.MediaFor(paper);
        var db = doc.Database;
        var tag = Tag(name);
        var (n0, e0, n1, e1) = r;
        var (x0, y0, x1, y1) = MapFrame.BuildArea(n0, e0, n1, e1, scale, style).Extents();
        double k = 1000.0 / scale, cx = (e0 + e1) / 2, cy = (n0 + n1) / 2;
        var title = layout.TitleBlock.Length > 0 ? AreaFrameService.EnsureBlock(doc, layout.TitleBlock) : ObjectId.Null;
        ObjectId frame;
        using (doc.LockDocument())
        {
            using (AreaFrameUpdater.Suspend(db))
            {
                DrawHelper.Clear(db, tag);
                var lm = LayoutManager.Current;
                if (lm.LayoutExists(name))
                {
                    if (lm.CurrentLayout == name) lm.CurrentLayout = "Model";
                    lm.DeleteLayout(name);
                }
                using (var h = new DrawHelper(db, tag))
                {
                    h.Layer(MapFrame.FrameLayer, 7);
                    var pl = h.Poly(new[] { (e0, n0), (e1, n0), (e1, n1), (e0, n1) }, MapFrame.FrameLayer, true);
                    AreaFrameUpdater.WriteFrame(pl, tag, scale, (0d, 0d, 0d, 0d), style);
                    frame = pl.ObjectId;
                    h.Commit();
                }
                string handle = frame.Handle.ToString();
                // The whole frame (band and notes included) is centred on the paper.
                var center = new Point2d(media.Width / 2 + (cx - (x0 + x1) / 2) * k, media.Height / 2 + (cy - (y0 + y1) / 2) * k);
                MapLayoutCommands.CreateLayout(doc, name, new RotatedFrame(cx, cy, 0, e1 - e0, n1 - n0, 1, 1), scale, media, center,
                    (tr, btr, vp) =>
                    {
                        Xd.EnsureApp(db, tr, "ZALDELIA");
                        Xd.Set(vp, new TypedValue(1001, "ZALDELIA"), new TypedValue(1000, tag), new TypedValue(1000, handle));
                        if (!title.IsNull)
                            AreaFrameService.InsertTitleBlock(tr, btr, title,
                                new Point3d(center.X + (e1 - e0) * k / 2, center.Y - (n1 - n0) * k / 2, 0));
                    }, true, layout.StyleSheet.Length > 0 ? layout.StyleSheet : null, device);
            }
            AreaFrameUpdater.Refresh(doc, frame);
        }
        return (paper, device);
    }

    /// <summary>
    /// Kiểm thông số lưới trước khi vẽ (vùng, bước, cỡ; số nút không quá nhiều) — lỗi thì
    /// UserException, chưa đụng bản vẽ. Trả thông số và các nút lưới (x = Đông, y = Bắc).
    /// </summary>
    public static (GridSpec Spec, List<(double x, double y)> Nodes) PrepareGrid((double, double, double, double) area,
        double step, int scale, GridLabelMode labels, double textMm, double crossMm, string? id, GridKind kind)
    {
        var (n0, e0, n1, e1) = area;
        var spec = new GridSpec(id ?? GridSpec.NewId(), n0, e0, n1, e1, step, scale, crossMm, labels, textMm, kind);
        var issues = spec.Validate();
        if (issues.Count > 0) throw new UserException(string.Join(" ", issues));
        try { return (spec, MapFrame.GridNodes(n0, e0, n1, e1, step)); }
        catch (System.ArgumentException ex) { throw new UserException(ex.Message); }
    }

    /// <summary>
    /// Vẽ lưới toạ độ trong vùng: dấu + tại nút, đường lưới hoặc cả hai, số toạ độ theo
    /// <paramref name="labels"/>; mọi nét mang tag <see cref="GridTag"/> kèm thông số. Lưới mới
    /// (<paramref name="id"/> null) thay dấu lưới cũ nằm trong vùng. Trả (số nút, số nét cũ đã thay).
    /// </summary>
    public static (int Drawn, int Replaced) DrawGrid(Document doc, (double, double, double, double) area, double step,
        int scale, GridLabelMode labels, double textMm, double crossMm, string? id, GridKind kind)
    {
        var (spec, nodes) = PrepareGrid(area, step, scale, labels, textMm, crossMm, id, kind);
        var db = doc.Database;
        string parms = spec.Format();
        int replaced = 0;
        using (doc.LockDocument())
        {
            if (id == null)
            {
                var old = new List<ObjectId>();
                using (var tr = db.TransactionManager.StartOpenCloseTransaction())
                {
                    foreach (var oid in DrawHelper.Collect(db, t => t == GridTag))
                    {
                        var at = tr.GetObject(oid, OpenMode.ForRead) switch
                        {
                            Line l => new Point3d((l.StartPoint.X + l.EndPoint.X) / 2, (l.StartPoint.Y + l.EndPoint.Y) / 2, 0),
                            DBText t => t.Position,
                            _ => (Point3d?)null,
                        };
                        if (at is { } p && p.X >= spec.E0 - spec.Arm && p.X <= spec.E1 + spec.Arm && p.Y >= spec.N0 - spec.Arm && p.Y <= spec.N1 + spec.Arm)
                            old.Add(oid);
                    }
                    tr.Commit();
                }
                replaced = DrawHelper.Erase(db, old);
            }
            using var h = new DrawHelper(db, GridTag);
            h.Layer(MapFrame.GridLayer, 8);
            h.Layer(MapFrame.NoteLayer, 7);
            void Line(double ax, double ay, double bx, double by, short color) =>
                CartoXData.Write(h.Add(new Line(new Point3d(ax, ay, 0), new Point3d(bx, by, 0)), MapFrame.GridLayer, color), GridTag, parms);
            if (kind is GridKind.Lines or GridKind.CrossLines)
            {
                short c = kind == GridKind.Lines ? (short)7 : (short)8;
                foreach (double e in MapSheets.GridLines(spec.E0, spec.E1, step)) Line(e, spec.N0, e, spec.N1, c);
                foreach (double n in MapSheets.GridLines(spec.N0, spec.N1, step)) Line(spec.E0, n, spec.E1, n, c);
            }
            if (kind != GridKind.Lines)
                foreach (var (x, y) in nodes)
                {
                    Line(x - spec.Arm, y, x + spec.Arm, y, 7);
                    Line(x, y - spec.Arm, x, y + spec.Arm, 7);
                }
            foreach (var l in GridLabels.Build(spec, nodes.Select(n => (n.x, n.y)).ToList()))
            {
                var hm = l.Align == FrameAlign.Center ? TextHorizontalMode.TextCenter
                       : l.Align == FrameAlign.Right ? TextHorizontalMode.TextRight : TextHorizontalMode.TextLeft;
                CartoXData.Write(h.Text(l.Text, l.X, l.Y, spec.TextH, MapFrame.NoteLayer, hm), GridTag, parms);
            }
            h.Commit();
        }
        return (nodes.Count, replaced);
    }

    /// <summary>Xoá mọi nét / chữ của lưới <paramref name="id"/>; trả số đối tượng đã xoá.</summary>
    public static int EraseGrid(Document doc, string id)
    {
        var db = doc.Database;
        var ids = new List<ObjectId>();
        using (var tr = db.TransactionManager.StartOpenCloseTransaction())
        {
            foreach (var oid in DrawHelper.Collect(db, t => t == GridTag))
                if (tr.GetObject(oid, OpenMode.ForRead) is Entity e && GridSpec.Parse(CartoXData.Params(e))?.Id == id)
                    ids.Add(oid);
            tr.Commit();
        }
        using (doc.LockDocument()) return DrawHelper.Erase(db, ids);
    }
}
