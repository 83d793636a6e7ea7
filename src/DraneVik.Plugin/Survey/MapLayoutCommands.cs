/*
 * Provides the survey drafting commands: sheet frames that cover an area at a chosen scale and
 * paper size, one print layout per frame with a rotated viewport, batch two-station intersection
 * from a text file, and cleanup, joining and offsetting of polylines. The frame command asks for
 * scale and paper through AskScalePaper and works out the ground size of one sheet. It passes the
 * area ring to MapTools.Cover, draws the frames, and can then hand them to CreateLayouts, which
 * resolves the printer media once and calls CreateLayout, then SetupLayout, for each frame. The
 * batch command parses and solves every block, reports the results, writes a CSV beside the source
 * file, and can then save and draw the points as control points. Each command body runs inside
 * CommandGuard.Run, and invalid input is raised as UserException.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;
using DraneVik.Plugin.Core;
using DraneVik.Plugin.Features.OpenPit;
using DraneVik.Plugin.Features.OpenPit.Logic;
using DraneVik.Plugin.Features.Printing;
using DraneVik.Plugin.Features.Printing.Logic;
using DraneVik.Plugin.Features.Survey.Logic;
using AcadException = Autodesk.AutoCAD.Runtime.Exception;
using AppService = Autodesk.AutoCAD.ApplicationServices.Application;

namespace DraneVik.Plugin.Features.Survey;

/// <summary>
/// Bản đồ địa hình và giao hội: khung tờ bản đồ xoay theo hướng lô/tuyến, Layout in theo khổ giấy đúng
/// tỷ lệ (máy in DWG To PDF.pc3), giao hội tự động theo tệp, làm sạch / nối / offset polyline 3D.
/// </summary>
public class MapLayoutCommands
{
    /// <summary>
    /// Keyword parsing, message numbers and the CSV all use the invariant culture, so decimals are
    /// written with a dot whatever the Windows locale is.
    /// </summary>
    private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
    /// <summary>Tên khổ chuẩn (mm, khổ ngang): A3–A0.</summary>
    public static readonly (string Name, double W, double H)[] Papers =
    {
        ("A3", 420, 297), ("A2", 594, 420), ("A1", 841, 594), ("A0", 1189, 841),
    };

    public const string FrameLayer = "TD-KHUNG_IN";
    public const double MarginMm = 10;
    /// <summary>
    /// Printer configuration for the standard paper sizes; CreateLayout falls back to it when no
    /// device is given.
    /// </summary>
    public const string Device = "DWG To PDF.pc3";

    /// <summary>Hỏi tỷ lệ (keyword 1:500…1:5000) và khổ giấy (keyword A0…A3) — khung tờ phải theo cả hai. null = hủy.</summary>
    internal static (int Scale, (string Name, double W, double H) Paper)? AskScalePaper(Editor ed)
    {
        // AllowNone lets Enter accept the default; the None status is then mapped to "1000" below.
        var opt = new PromptKeywordOptions("\nTỷ lệ bản đồ") { AllowNone = true };
        foreach (var s in new[] { "500", "1000", "2000", "5000" }) opt.Keywords.Add(s, s, "1:" + s);
        opt.Keywords.Default = "1000";
        var pr = ed.GetKeywords(opt);
        // default of the nullable tuple is null, which is how callers detect that the user
        // cancelled.
        if (pr.Status == PromptStatus.Cancel) return default;
        // Parsing cannot fail because every keyword is a digit string.
        int scale = int.Parse(pr.Status == PromptStatus.OK ? pr.StringResult : "1000", Inv);

        var popt = new PromptKeywordOptions("\nKhổ giấy (ngang)") { AllowNone = true };
        // The keywords are exactly the Papers names, so First below always finds a match.
        foreach (var p in Papers) popt.Keywords.Add(p.Name);
        popt.Keywords.Default = "A3";
        var pr2 = ed.GetKeywords(popt);
        if (pr2.Status == PromptStatus.Cancel) return default;
        return (scale, Papers.First(p => p.Name == (pr2.Status == PromptStatus.OK ? pr2.StringResult : "A3")));
    }

    // ==================== 1. Khung tờ bản đồ xoay ====================

    [CommandMethod("ZALDELIA_TD_KHUNGXIEN")]
    public void RotatedFrames() => CommandGuard.Run("ZALDELIA_TD_KHUNGXIEN", (doc, ed) =>
    {
        // null means the user cancelled either the scale prompt or the paper prompt.
        var asked = AskScalePaper(ed); if (asked == null) return;
        var (scale, paper) = asked.Value;

        // Pressing Enter keeps angle 0, so the frames stay aligned with the X axis.
        var ang = ed.GetPoint(new PromptPointOptions("\nHướng khung: bấm 2 điểm theo chiều dài lô / tuyến <Enter = không xoay>: ") { AllowNone = true });
        if (ang.Status == PromptStatus.Cancel) return;
        double angle = 0;
        if (ang.Status == PromptStatus.OK)
        {
            var end = ed.GetPoint(new PromptPointOptions("\nĐiểm thứ hai: ") { UseBasePoint = true, BasePoint = ang.Value });
            if (end.Status != PromptStatus.OK) return;
            // Picked points are in the UCS; converting them to WCS keeps the angle in the same
            // system as the ring and the frames drawn later.
            var a1 = ang.Value.TransformBy(ed.CurrentUserCoordinateSystem); var a2 = end.Value.TransformBy(ed.CurrentUserCoordinateSystem);
            angle = Math.Atan2(a2.Y - a1.Y, a2.X - a1.X);
            // These two steps fold the direction into (-90°, 90°], so picking the points in either
            // order gives the same frame orientation: 150° becomes -30°, and exactly -90° becomes
            // 90°.
            if (angle > Math.PI / 2) angle -= Math.PI;
            if (angle <= -Math.PI / 2) angle += Math.PI;
        }

        // Stays null unless a polyline or two corners supply it; the check below rejects both null
        // and a ring with fewer than three vertices.
        List<(double X, double Y)> ring = null;
        var pe = new PromptEntityOptions("\nChọn polyline kín bao vùng cần lập tờ <Enter = chọn 2 góc>: ") { AllowNone = true };
        pe.SetRejectMessage("\nChỉ chọn polyline.");
        // The exact-match flag accepts only these two classes, so other polyline types are
        // rejected.
        pe.AddAllowedClass(typeof(Autodesk.AutoCAD.DatabaseServices.Polyline), true);
        pe.AddAllowedClass(typeof(Polyline3d), true);
        var pr = ed.GetEntity(pe);
        if (pr.Status == PromptStatus.OK)
        {
            // This read-only transaction is used just to pull the vertex XY list.
            using var tr = doc.Database.TransactionManager.StartTransaction();
            ring = DrawHelper.Xy((Entity)tr.GetObject(pr.ObjectId, OpenMode.ForRead), tr);
            tr.Commit();
        }
        else if (pr.Status == PromptStatus.None)
        {
            // Pressing Enter at the entity prompt switches to picking two opposite corners.
            var c1 = ed.GetPoint("\nGóc thứ nhất: "); if (c1.Status != PromptStatus.OK) return;
            var c2 = ed.GetCorner("\nGóc đối diện: ", c1.Value); if (c2.Status != PromptStatus.OK) return;
            var w = c1.Value.TransformBy(ed.CurrentUserCoordinateSystem); var w2 = c2.Value.TransformBy(ed.CurrentUserCoordinateSystem);
            // Builds a rectangle aligned to the WCS axes from the two opposite corners, going
            // round as corner 1, (x2, y1), corner 2, (x1, y2).
            ring = new() { (w.X, w.Y), (w2.X, w.Y), (w2.X, w2.Y), (w.X, w2.Y) };
        }
        else return;
        if (ring == null || ring.Count < 3) throw new UserException("Vùng cần ít nhất 3 đỉnh.");

        // The overlap is in ground metres and goes straight to Cover; zero means the sheets only
        // touch.
        var ov = ed.GetDouble(new PromptDoubleOptions("\nChồng mép giữa 2 tờ (m ngoài thực địa)") { DefaultValue = 0, UseDefaultValue = true, AllowNegative = false });
        if (ov.Status != PromptStatus.OK) return;

        // Kích thước tờ bản đồ (thực địa): khổ giấy ngang trừ lề 1 cm mỗi cạnh, nhân tỷ lệ.
        double w1000 = (paper.W - 20) * scale / 1000, h1000 = (paper.H - 20) * scale / 1000;
        // For example, A3 at 1:1000 gives (420 − 20) × 1000 / 1000 = 400 m by (297 − 20) = 277 m
        // on the ground.
        List<RotatedFrame> frames;
        // Cover reports bad geometry as ArgumentException; rewrapping it as UserException shows
        // the message to the user.
        try { frames = MapTools.Cover(ring, angle, w1000, h1000, ov.Value); }
        catch (ArgumentException ex) { throw new UserException(ex.Message); }
        DrawFrames(doc, frames, scale, paper.Name);
        ed.WriteMessage($"\n[ZALDELIA] {frames.Count} tờ {paper.Name} tỷ lệ 1:{scale} (khung {w1000.ToString("0.#", Inv)} × {h1000.ToString("0.#", Inv)} m, xoay {(angle * 180 / Math.PI).ToString("0.##", Inv)}°) trên layer {FrameLayer}.");
        // Layouts are optional; declining still leaves the drawn frames.
        if (!TinEditCommands.Ask(ed, "\nTạo Layout cho từng tờ (khung nhìn xoay theo khung, tỷ lệ đúng)?")) { ed.WriteMessage("\n"); return; }
        int n = CreateLayouts(doc, frames, scale, paper);
        ed.WriteMessage($"\n[ZALDELIA] Đã tạo {n} Layout \"Tờ hàng-cột\" (máy in {Device}, khổ {paper.Name} ngang). In hàng loạt bằng tab In ấn.\n");
    });

    /// <summary>Vẽ khung xoay + nhãn lên layer TD-KHUNG_IN (xóa bản vẽ khung cũ trước).</summary>
    internal static void DrawFrames(Document doc, IReadOnlyList<RotatedFrame> frames, int scale, string paper)
    {
        // The document must be locked before writing to its database from this command.
        using var _ = doc.LockDocument();
        // The same tag is given to the DrawHelper below, so the next run's Clear finds and removes
        // these frames.
        DrawHelper.Clear(doc.Database, "TD_KHUNGXIEN");
        using var d = new DrawHelper(doc.Database, "TD_KHUNGXIEN");
        d.Layer(FrameLayer, 1, LineWeight.LineWeight050);
        // Sets a text height of 2.5 mm on paper, converted to ground metres: 2.5 m at 1:1000 and
        // 12.5 m at 1:5000.
        double h = 2.5 * scale / 1000;
        foreach (var f in frames)
        {
            var cs = f.Corners();
            d.Poly(cs, FrameLayer, closed: true);
            // The label is anchored at the fourth corner returned by Corners.
            var (x, y) = cs[3];
            // This is the unit vector along the frame direction; (uy, -ux) is its clockwise
            // normal.
            double ux = Math.Cos(f.Angle), uy = Math.Sin(f.Angle);
            // The offset is h along the frame plus 1.5h along the clockwise normal. At angle 0
            // this places the text h to the right of the corner and 1.5h below it, rotated with
            // the frame.
            d.Text($"Tờ {f.Row}-{f.Col} · 1:{scale} · {paper}", x + ux * h - uy * -h * 1.5, y + uy * h + ux * -h * 1.5, h,
                FrameLayer, TextHorizontalMode.TextLeft, TextVerticalMode.TextBase, f.Angle);
        }
        d.Commit();
    }

    /// <summary>Khổ giấy THẬT của máy in cho một khổ + hướng — CanonicalName kèm kích thước thực (ưu tiên khổ full_bleed).</summary>
    internal static MediaInfo FindMedia(string paper, bool portrait = false)
    {
        // Lists the paper sizes of the DWG To PDF device.
        var dev = PlotService.GetMedia(Device);
        // A full_bleed entry with the requested orientation is tried first. The fallback takes any
        // entry whose name contains _A3_ (or the chosen size); it checks orientation only for
        // portrait, so a landscape request may get either.
        var media = dev.FirstOrDefault(m => m.CanonicalName.Contains("full_bleed_" + paper + "_", StringComparison.OrdinalIgnoreCase)
                                             && (portrait ? m.Width < m.Height : m.Width > m.Height))
                    ?? dev.FirstOrDefault(m => m.CanonicalName.Contains("_" + paper + "_", StringComparison.OrdinalIgnoreCase)
                                               && (!portrait || m.Width < m.Height));
        // Throws when the device has no matching entry, so no layout is created with a missing
        // paper size.
        return media ?? throw new UserException($"Máy in {Device} không có khổ {paper}{(portrait ? " dọc" : "")}.");
    }

    /// <summary>
    /// Khổ giấy và máy in cho một lựa chọn khổ: khổ chuẩn có trong DWG To PDF.pc3 đúng kích thước → dùng máy in đó;
    /// khổ tùy biến hoặc không tìm thấy → khổ đúng kích thước của "ZALDELIA PDF.pc3".
    /// </summary>
    internal static (MediaInfo Media, string Device) MediaFor(PaperChoice paper)
    {
        // Custom sizes always go to ZALDELIA PDF.pc3, with a size of exactly W × H made by
        // CustomPaperDevice.Ensure.
        if (paper.Custom) return (CustomPaperDevice.Ensure(paper.W, paper.H), "ZALDELIA PDF.pc3");
        var devMedia = PlotService.GetMedia(Device);
        // A standard entry must also match the requested width and height within 1.5 mm. For
        // example, an A3 choice of 297 × 420 rejects a 420 × 297 entry and falls through to the
        // custom device.
        var chuan = devMedia.FirstOrDefault(m => m.CanonicalName.Contains("full_bleed_" + paper.Name + "_", StringComparison.OrdinalIgnoreCase)
                                                 && Math.Abs(m.Width - paper.W) < 1.5 && Math.Abs(m.Height - paper.H) < 1.5)
                    ?? devMedia.FirstOrDefault(m => m.CanonicalName.Contains("_" + paper.Name + "_", StringComparison.OrdinalIgnoreCase)
                                                    && Math.Abs(m.Width - paper.W) < 1.5 && Math.Abs(m.Height - paper.H) < 1.5);
        // Returns the first standard match found, preferring full_bleed.
        if (chuan != null) return (chuan, Device);
        Log.Info($"{Device} không có khổ {paper.Text} đúng chiều — dùng khổ {paper.W:0} × {paper.H:0} mm của ZALDELIA PDF.pc3.");
        return (CustomPaperDevice.Ensure(paper.W, paper.H), "ZALDELIA PDF.pc3");
    }

    /// <summary>Tạo 1 layout mỗi tờ: máy in DWG To PDF, khổ giấy ngang đã chọn, một khung nhìn xoay khít khung tờ. Trả số layout tạo được.</summary>
    internal static int CreateLayouts(Document doc, IReadOnlyList<RotatedFrame> frames, int scale,
                                      (string Name, double W, double H) paper)
    {
        // Media is resolved once before the loop, so a missing paper size throws before any layout
        // exists.
        var media = FindMedia(paper.Name);
        int n = 0;
        using var _ = doc.LockDocument();
        var lm = LayoutManager.Current;
        foreach (var f in frames)
        {
            var name = $"Tờ {f.Row}-{f.Col}";
            // Names that are already taken get " (2)", " (3)" and so on, counting up until one is
            // free.
            int k = 2;
            while (lm.LayoutExists(name)) name = $"Tờ {f.Row}-{f.Col} ({k++})";
            // activate is left false, so the previous layout becomes current again after each
            // sheet.
            CreateLayout(doc, name, f, scale, media);
            n++;
        }
        return n;
    }

    /// <summary>Layout mới <paramref name="name"/>: máy in <paramref name="device"/> (null = DWG To PDF.pc3), khổ <paramref name="media"/>, một khung nhìn xoay theo tờ tỷ lệ 1:<paramref name="scale"/>. <paramref name="styleSheet"/> null = giữ kiểu in mặc định của máy in. <paramref name="center"/>: null = tâm giấy; <paramref name="decorate"/> vẽ thêm lên layout trong cùng transaction. <paramref name="activate"/> = để layout mới làm hiện hành.</summary>
    internal static void CreateLayout(Document doc, string name, RotatedFrame f, int scale, MediaInfo media,
        Point2d? center = null, Action<Transaction, BlockTableRecord, Viewport> decorate = null,
        bool activate = false, string styleSheet = null, string device = null)
    {
        using var _ = doc.LockDocument();
        var lm = LayoutManager.Current;
        // The previous layout is kept so it can be restored after a failure and, unless activate
        // is set, after success.
        var prev = lm.CurrentLayout;
        // Tắt LAYOUTCREATEVIEWPORT để CreateLayout không tự tạo thêm khung nhìn.
        var vpSaved = AppService.GetSystemVariable("LAYOUTCREATEVIEWPORT");
        // The old value is put back in the finally block even when creation fails.
        AppService.SetSystemVariable("LAYOUTCREATEVIEWPORT", 0);
        try
        {
        var id = lm.CreateLayout(name);
        // SetupLayout expects the new layout to be current. If setup fails, the code switches back
        // and deletes the half-built layout, swallows AutoCAD errors from that cleanup, and
        // rethrows the original exception.
        try { lm.CurrentLayout = name; SetupLayout(doc, id, f, scale, media, center, decorate, styleSheet, device ?? Device); }
        catch { try { lm.CurrentLayout = prev; lm.DeleteLayout(name); } catch (AcadException) { } throw; }
        }
        finally { AppService.SetSystemVariable("LAYOUTCREATEVIEWPORT", vpSaved); }
        // Only reached on success; the catch above has already restored the previous layout on
        // failure.
        if (!activate) lm.CurrentLayout = prev;
    }

    /// <summary>Page setup + viewport cho layout vừa tạo (đang là layout hiện hành).</summary>
    private static void SetupLayout(Document doc, ObjectId lid, RotatedFrame f, int scale,
        MediaInfo media, Point2d? center, Action<Transaction, BlockTableRecord, Viewport> decorate, string styleSheet, string device)
    {
        using var tr = doc.Database.TransactionManager.StartTransaction();
        var layout = (Layout)tr.GetObject(lid, OpenMode.ForWrite);
        // Plot settings are copied out of the layout, edited through the validator, then copied
        // back into the layout below.
        using (var ps = new PlotSettings(modelType: false))
        {
            ps.CopyFrom(layout);
            var psv = PlotSettingsValidator.Current;
            psv.SetPlotConfigurationName(ps, device, media.CanonicalName);
            psv.SetPlotPaperUnits(ps, PlotPaperUnit.Millimeters);
            // With no rotation, the media width and height are used directly as the paper extents
            // for the viewport centre.
            psv.SetPlotRotation(ps, PlotRotation.Degrees000);
            psv.SetPlotType(ps, Autodesk.AutoCAD.DatabaseServices.PlotType.Layout);
            psv.SetUseStandardScale(ps, true);
            psv.SetStdScaleType(ps, StdScaleType.StdScale1To1);  // in 1:1 — fit-to-paper sẽ thu nhỏ viewport
            if (!string.IsNullOrEmpty(styleSheet))
            {
                // Refreshes the validator lists so the style sheet list reflects what is currently
                // installed.
                psv.RefreshLists(ps);
                // The style sheet is applied only if a sheet of that name exists, compared
                // case-insensitively; otherwise the device default stays.
                if (psv.GetPlotStyleSheetList().Cast<string>().Any(s => string.Equals(s, styleSheet, StringComparison.OrdinalIgnoreCase)))
                    psv.SetCurrentStyleSheet(ps, styleSheet);
                else Log.Info($"Layout {layout.LayoutName}: không có kiểu in {styleSheet} — để nguyên.");
            }
            layout.CopyFrom(ps);
        }

        // Opened for write because extra viewports may be erased and a new one appended.
        var btr = (BlockTableRecord)tr.GetObject(layout.BlockTableRecordId, OpenMode.ForWrite);
        bool first = true;
        foreach (ObjectId oid in btr)
            if (tr.GetObject(oid, OpenMode.ForRead) is Viewport vp)
            {
                // The first viewport found is treated as the layout's paper-space viewport and
                // kept; any others are erased.
                if (first) first = false;                     // viewport giấy của layout — giữ
                else { vp.UpgradeOpen(); vp.Erase(); }
            }

        double pw = media.Width, ph = media.Height;
        // The frame's ground size is converted to paper millimetres. A 400 × 277 m frame at 1:1000
        // gives 400 × 277 mm, which fits A3 with 10 mm margins.
        var vport = new Viewport
        {
            // center null = tâm giấy
            CenterPoint = center is Point2d c ? new Point3d(c.X, c.Y, 0) : new Point3d(pw / 2, ph / 2, 0),
            Width = f.W * 1000 / scale,
            Height = f.H * 1000 / scale,
        };
        // The viewport must be appended and registered before its view properties are set.
        btr.AppendEntity(vport);
        tr.AddNewlyCreatedDBObject(vport, true);
        // Looks straight down, in plan view.
        vport.ViewDirection = Vector3d.ZAxis;
        // With the target at the frame centre and ViewCenter at the origin, the frame centre sits
        // in the middle of the viewport.
        vport.ViewTarget = new Point3d(f.Cx, f.Cy, 0);
        vport.ViewCenter = Point2d.Origin;
        // The negative twist turns the frame direction horizontal on paper.
        vport.TwistAngle = -f.Angle;
        // The value is paper millimetres per ground metre: 1 at 1:1000 and 0.2 at 1:5000.
        vport.CustomScale = 1000.0 / scale;
        vport.On = true;
        // Locking stops zooming inside the viewport from changing its scale.
        vport.Locked = true;
        // decorate runs inside the same transaction, so anything it adds is committed together
        // with the viewport.
        decorate?.Invoke(tr, btr, vport);
        tr.Commit();
    }

    // ==================== 2. Giao hội tự động theo tệp ====================

    [CommandMethod("ZALDELIA_TD_GIAOHOILOAT")]
    public void BatchIntersect() => CommandGuard.Run("ZALDELIA_TD_GIAOHOILOAT", (doc, ed) =>
    {
        var dlg = new Microsoft.Win32.OpenFileDialog
        {
            Title = "Chọn tệp giao hội (trạm A, định hướng A, trạm B, định hướng B; tên, góc A, góc B)",
            Filter = "Tệp giao hội (*.txt;*.csv)|*.txt;*.csv|Tất cả (*.*)|*.*",
        };
        // ShowDialog returns a nullable bool; only true continues.
        if (dlg.ShowDialog() != true) return;
        // A null result means the user cancelled a prompt inside RunBatch.
        if (RunBatch(doc, ed, dlg.FileName, null) == null) return;
        ed.WriteMessage("\n");
    });

    /// <summary>Giao hội theo tệp → báo cáo, ghi CSV kết quả cạnh tệp nguồn → (hỏi) đưa điểm vào danh mục mốc và vẽ. <paramref name="auto"/> khác null: không hỏi, cột 4 theo <paramref name="auto"/>, thêm cả điểm có cảnh báo và ghi đè mốc trùng tên. null = hủy.</summary>
    internal static List<IntersectionPoint> RunBatch(Document doc, Editor ed, string path,
        IntersectionColumn4? auto)
    {
        List<IntersectionFile> files;
        // The whole file is parsed at once; parse and read errors become UserException with the
        // reason.
        try { files = BatchIntersection.ParseAll(File.ReadAllText(path)); }
        catch (ArgumentException ex) { throw new UserException(ex.Message); }
        catch (IOException ex) { throw new UserException("Không đọc được tệp: " + ex.Message); }

        // Starts from auto when it is given; otherwise it uses the enum default and changes only
        // if the user picks BoQua.
        var c4 = auto.GetValueOrDefault();
        // The column question is asked only in interactive mode and only when some shot line has a
        // fourth column.
        if (auto == null && files.Any(b => b.Shots.Any(s => s.Col4.HasValue)))
        {
            var ck = new PromptKeywordOptions("\nCột thứ 4 của dòng điểm là") { AllowNone = true };
            ck.Keywords.Add("CaoDo", "CaoDo", "Cao độ điểm");
            ck.Keywords.Add("BoQua", "BoQua", "Bỏ qua");
            ck.Keywords.Default = "CaoDo";
            var ckr = ed.GetKeywords(ck);
            if (ckr.Status == PromptStatus.Cancel) return null;
            if (ckr.Status == PromptStatus.OK && ckr.StringResult == "BoQua") c4 = IntersectionColumn4.Ignore;
        }

        // Results for every block together; Solve is called again per block below just for the
        // report.
        var all = BatchIntersection.SolveAll(files, c4);
        // A non-empty Warning marks a point that needs checking.
        int singular = all.Count(x => x.Warning.Length > 0);
        int errs = files.Sum(b => b.Errors.Count);
        ed.WriteMessage($"\n[ZALDELIA] Giao hội {files.Count} khối, {all.Count} điểm"
            + (singular > 0 ? $", {singular} điểm cần xem" : "")
            + (errs > 0 ? $", bỏ {errs} dòng lỗi" : "")
            + "." + (files.Count > 1 ? " Tên điểm có số khối phía trước (vd 2.15) vì các khối đánh số lại từ 1." : ""));

        // Prints a summary per block: stations, orientations, point count, median intersection
        // angle and warnings.
        for (int k = 0; k < files.Count; k++)
        {
            var b = files[k]; var res = BatchIntersection.Solve(b, c4);
            ed.WriteMessage($"\n  Khối {k + 1}: trạm A ({b.PA?.N:0.###}, {b.PA?.E:0.###}) → định hướng ({b.PBackA?.N:0.###}, {b.PBackA?.E:0.###}); trạm B ({b.PB?.N:0.###}, {b.PB?.E:0.###}) → "
                + $"định hướng ({b.PBackB?.N:0.###}, {b.PBackB?.E:0.###}): {res.Count} điểm, góc giao hội trung vị {Median(res.Select(x => x.Gamma)):0}°, {res.Count(x => x.Warning.Length > 0)} cần xem.");
        }
        // Lists at most 8 warnings and 5 line errors so the command line stays readable.
        foreach (var x in all.Where(x => x.Warning.Length > 0).Take(8))
            ed.WriteMessage($"\n  {x.Name}: {x.Warning}");
        foreach (var e in files.SelectMany(b => b.Errors).Take(5)) ed.WriteMessage($"\n  {e}");

        // Kết quả ra CSV cạnh tệp nguồn (để nhập lại hoặc tra cứu)
        var outPath = Path.Combine(Path.GetDirectoryName(path), Path.GetFileNameWithoutExtension(path) + "_ketqua.csv");
        // The X column holds N and the Y column holds E.
        var csv = new System.Text.StringBuilder("Ten,X,Y,H,Goc giao hoi,Canh tu A,Canh tu B,Ghi chu\r\n");
        // Commas in warnings become semicolons so each row keeps eight columns; H is left blank
        // when there is no height.
        foreach (var x in all)
            csv.Append(string.Join(",", x.Name, x.P.N.ToString("0.000", Inv), x.P.E.ToString("0.000", Inv), x.H?.ToString("0.000", Inv) ?? "",
                x.Gamma.ToString("0.0", Inv), x.DistA.ToString("0.000", Inv), x.DistB.ToString("0.000", Inv), x.Warning.Replace(',', ';'))).Append("\r\n");
        // Written as UTF-8 with a byte order mark. A write failure is only reported, and the
        // import still continues.
        try { File.WriteAllText(outPath, csv.ToString(), new System.Text.UTF8Encoding(true)); ed.WriteMessage($"\n  Kết quả: {outPath}"); }
        // Tệp đang mở / thư mục không cho ghi
        catch (System.Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
        { ed.WriteMessage($"\n  Không ghi được {outPath} (tệp đang mở hoặc thư mục không cho ghi): {ex.Message}"); }

        // Points whose warning contains "song song" are never imported, even in auto mode.
        var newPts = all.Where(x => !x.Warning.Contains("song song")).ToList();
        var warned = newPts.Where(x => x.Warning.Length > 0).ToList();
        if (!auto.HasValue && warned.Count > 0)
        {
            var ask = new PromptKeywordOptions($"\n{warned.Count} điểm có cảnh báo ({string.Join(", ", warned.Take(6).Select(x => x.Name))}{(warned.Count > 6 ? "…" : "")}) — đưa vào danh mục mốc?") { AllowNone = true };
            ask.Keywords.Add("BoQua", "BoQua", "Bỏ qua");
            ask.Keywords.Add("Them", "Them", "Thêm");
            ask.Keywords.Default = "BoQua";
            var rr = ed.GetKeywords(ask);
            // Cancelling here skips the import but still returns the solved points.
            if (rr.Status == PromptStatus.Cancel) return all;
            // Enter or the default BoQua drops every warned point from the import.
            if (rr.Status != PromptStatus.OK || rr.StringResult != "Them") newPts = newPts.Except(warned).ToList();
        }
        if (newPts.Count == 0) return all;

        // Existing names are compared case-insensitively, so "m1" clashes with "M1".
        var taken = SurveyStore.ListPoints(doc.Database).Select(p => p.Name).ToHashSet(StringComparer.OrdinalIgnoreCase);
        var clash = newPts.Where(x => taken.Contains(x.Name)).Select(x => x.Name).ToList();

        string clashTxt = clash.Count > 0 ? $" ({clash.Count} tên trùng mốc đã có: {string.Join(", ", clash.Take(8))}{(clash.Count > 8 ? "…" : "")})" : "";
        // Auto mode skips this confirmation and the clash question below.
        if (!auto.HasValue && !TinEditCommands.Ask(ed, $"\nThêm {newPts.Count} điểm vào danh mục mốc và vẽ lên bản vẽ{clashTxt}?")) return all;
        // Auto mode always overwrites existing points that share a name.
        bool overwrite = auto.HasValue;
        if (!auto.HasValue && clash.Count > 0)
        {
            var ask2 = new PromptKeywordOptions("\nĐiểm trùng tên mốc đã có") { AllowNone = true };
            ask2.Keywords.Add("HauTo", "HauTo", "Thêm hậu tố _2, _3…");
            ask2.Keywords.Add("GhiDe", "GhiDe", "Ghi đè toạ độ mốc cũ");
            ask2.Keywords.Default = "HauTo";
            var r2 = ed.GetKeywords(ask2);
            if (r2.Status == PromptStatus.Cancel) return all;
            overwrite = r2.Status == PromptStatus.OK && r2.StringResult == "GhiDe";
        }
        var ctl = SurveyController.Instance;
        int renamed = 0;
        // The lambda updates taken and renamed as it runs. ToList makes it run exactly once, in
        // order, so a second new point with a name already used by an earlier one is also
        // suffixed.
        var cps = newPts.Select(x =>
        {
            var nm = x.Name;
            // When not overwriting, a clashing name is replaced by NameSuffix.Unique, and the
            // rename is counted.
            if (!overwrite && taken.Contains(nm)) { nm = NameSuffix.Unique(x.Name, taken); renamed++; }
            else taken.Add(nm);
            return new ControlPoint
            {
                Name = nm, N = x.P.N, E = x.P.E, H = x.H,
                Kind = "Trạm máy", Note = $"Giao hội từ tệp (γ = {x.Gamma:0}°)",
            };
        }).ToList();
        int count;
        using (doc.LockDocument())
        {
            // Existing drawings for these point names are cleared first, so an overwritten point
            // is not drawn twice.
            var tags = cps.Select(p => ControlPointDrawer.Tag(p.Name)).ToHashSet();
            DrawHelper.Clear(doc.Database, tags.Contains);
            foreach (var p in cps) SurveyStore.SavePoint(doc.Database, p);
            ControlPointDrawer.Draw(doc.Database, cps, SurveySettings.Load());
            count = cps.Count;
        }
        // The controller is refreshed after the document lock has been released.
        ctl.Refresh(doc);
        ed.WriteMessage($"\n[ZALDELIA] Đã thêm / cập nhật {count} điểm vào danh mục mốc (loại \"Trạm máy\")"
            + (renamed > 0 ? $", {renamed} điểm trùng tên mốc cũ đã thêm hậu tố _2, _3…" : "") + ".");
        return all;
    }

    /// <summary>
    /// Returns the upper middle value for an even count: [10, 20, 30, 40] gives index 2, which is
    /// 30. An empty list gives 0.
    /// </summary>
    private static double Median(IEnumerable<double> v) { var l = v.OrderBy(x => x).ToList(); return l.Count > 0 ? l[l.Count / 2] : 0; }

    // ==================== 3–4. Làm sạch bản đồ / nối polyline 3D ====================

    [CommandMethod("ZALDELIA_TD_LAMSACH", CommandFlags.UsePickSet)]
    public void CleanMap() => CommandGuard.Run("ZALDELIA_TD_LAMSACH", (doc, ed) =>
    {
        // Objects already selected before the command ran are used without prompting.
        var sel = ed.SelectImplied();
        if (sel.Status != PromptStatus.OK)
            sel = ed.GetSelection(new PromptSelectionOptions { MessageForAdding = "\nChọn vùng bản đồ cần làm sạch (Enter = cả Model): " });
        ObjectId[] ids;
        // Error status, which is how Enter on an empty selection is treated here, means the whole
        // model space.
        if (sel.Status == PromptStatus.OK) ids = sel.Value.GetObjectIds();
        else if (sel.Status == PromptStatus.Error) ids = AllModel(doc.Database);
        else return;

        var tol = ed.GetDouble(new PromptDoubleOptions("\nDung sai trùng (m)") { DefaultValue = 0.001, UseDefaultValue = true, AllowNegative = false, AllowZero = false });
        if (tol.Status != PromptStatus.OK) return;
        // Plan only inspects the objects; nothing changes until Apply runs after the user
        // confirms.
        var plan = MapClean.Plan(doc.Database, ids, tol.Value);
        ed.WriteMessage($"\n[ZALDELIA] Kiểm {ids.Length} đối tượng: {plan.Duplicates.Count} đối tượng trùng, {plan.ZeroLength.Count} đối tượng độ dài 0 / 1 đỉnh, "
                        + $"{plan.VertexFix.Sum(v => v.Item2)} đỉnh trùng liên tiếp trong {plan.VertexFix.Count} polyline.");
        // Stops early when the plan finds nothing to remove or fix.
        if (plan.Total == 0) { ed.WriteMessage("\n[ZALDELIA] Bản đồ sạch — không có gì phải sửa.\n"); return; }
        if (!TinEditCommands.Ask(ed, "\nXóa đối tượng trùng / độ dài 0 và bỏ đỉnh trùng?")) return;
        var n = MapClean.Apply(doc, plan);
        ed.WriteMessage($"\n[ZALDELIA] Đã sửa {n} chỗ (U để hoàn tác).\n");
    });

    /// <summary>
    /// Collects the id of every entity in model space, whatever its type, through a read-only
    /// transaction.
    /// </summary>
    private static ObjectId[] AllModel(Database db)
    {
        using var tr = db.TransactionManager.StartTransaction();
        var ms = (BlockTableRecord)tr.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(db), OpenMode.ForRead);
        var ids = ms.Cast<ObjectId>().ToArray();
        tr.Commit();
        return ids;
    }

    [CommandMethod("ZALDELIA_TD_NOI3D", CommandFlags.UsePickSet)]
    public void Join3D() => CommandGuard.Run("ZALDELIA_TD_NOI3D", (doc, ed) =>
    {
        var sel = ed.SelectImplied();
        if (sel.Status != PromptStatus.OK)
            sel = ed.GetSelection(new PromptSelectionOptions { MessageForAdding = "\nChọn polyline 3D / line cần nối: " },
                new SelectionFilter(new[] { new TypedValue(0, "LWPOLYLINE,POLYLINE,LINE") }));
        if (sel.Status != PromptStatus.OK) return;
        var tol = ed.GetDouble(new PromptDoubleOptions("\nDung sai đầu chạm nhau (m)") { DefaultValue = 0.01, UseDefaultValue = true, AllowNegative = false, AllowZero = false });
        if (tol.Status != PromptStatus.OK) return;
        // Returns the number of input lines and the number of 3D polylines they were joined into.
        var (lines, joined) = MapClean.Join(doc, sel.Value.GetObjectIds(), tol.Value);
        ed.WriteMessage($"\n[ZALDELIA] {lines} đường → {joined} polyline 3D (giữ layer / màu của đường đầu mỗi chuỗi).\n");
    });

    [CommandMethod("ZALDELIA_TD_OFFSET3D")]
    public void Offset3D() => CommandGuard.Run("ZALDELIA_TD_OFFSET3D", (doc, ed) =>
    {
        // The distance can be typed or picked; it and dz stay fixed for every polyline in the loop
        // below.
        var dist = ed.GetDistance(new PromptDistanceOptions("\nKhoảng offset theo mặt bằng (m)") { AllowNegative = false, AllowZero = false, DefaultValue = 5, UseDefaultValue = true });
        if (dist.Status != PromptStatus.OK) return;
        var dz = ed.GetDouble(new PromptDoubleOptions("\nCộng thêm cao độ cho đường mới (m, âm = thấp hơn)") { DefaultValue = 0, UseDefaultValue = true });
        if (dz.Status != PromptStatus.OK) return;
        var n = 0;
        // The loop repeats until Enter or cancel at either prompt; each pass offsets one polyline.
        while (true)
        {
            var pe = new PromptEntityOptions("\nChọn polyline 3D cần offset <Enter = xong>: ") { AllowNone = true };
            pe.SetRejectMessage("\nChỉ chọn polyline.");
            pe.AddAllowedClass(typeof(Polyline3d), true);
            pe.AddAllowedClass(typeof(Autodesk.AutoCAD.DatabaseServices.Polyline), true);
            var pr = ed.GetEntity(pe);
            if (pr.Status != PromptStatus.OK) break;
            var side = ed.GetPoint("\nBấm về phía cần offset: ");
            if (side.Status != PromptStatus.OK) break;
            // The side point is converted to WCS, and only its XY is used to choose the offset
            // side.
            var wv = side.Value.TransformBy(ed.CurrentUserCoordinateSystem);
            MapClean.Offset(doc, pr.ObjectId, dist.Value, dz.Value, (wv.X, wv.Y));
            n++;
        }
        if (n > 0) ed.WriteMessage($"\n[ZALDELIA] Đã offset {n} đường.\n");
    });
}
