/*
 * Turns a stored ground surface into drawn slope arrows. The command lists the drawing's surfaces,
 * picks a default one, loads the saved settings and checks them, then shows the dialog. From there
 * it either clears that surface's tagged objects, or it optionally takes a closed outline, gets
 * the surface's triangle model, computes the arrows and draws them. Make joins the computation to
 * Draw and turns computation errors into user-facing messages. Draw draws every new object under
 * the surface tag, commits, and only then erases the objects that carried that tag before. The
 * scale from ScaleOf turns every millimetre size into drawing units.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;
using DraneVik.Plugin.Core;
using DraneVik.Plugin.Features.Layers.Logic;
using DraneVik.Plugin.Features.OpenPit.Logic;
using DraneVik.Plugin.Features.OpenPit.UI;
using ArrowShape = DraneVik.Plugin.Features.OpenPit.Logic.ArrowShape;
using UserException = DraneVik.Plugin.Core.UserException;

namespace DraneVik.Plugin.Features.OpenPit;

/// <summary>
/// ZALDELIA_LT_HUONGDOC — vẽ mũi tên chỉ chiều xuống của bề mặt lộ thiên: màu theo cấp,
/// kèm nhãn số độ dốc, bỏ qua chỗ gần phẳng. Mũi tên + nhãn theo bề mặt vào layer riêng;
/// dựng lại = xóa mũi tên cũ.
/// </summary>
public class SlopeArrowCommands
{
    /// <summary>Settings file HƯỚNG ĐỐC key.</summary>
    public const string SettingsName = "huong-doc";

    // ---------------------------------------------------------------- ZALDELIA_LT_HUONGDOC

    [CommandMethod("ZALDELIA_LT_HUONGDOC")]
    public void SlopeArrowsCommand()
    {
        CommandGuard.Run("ZALDELIA_LT_HUONGDOC", (doc, ed) =>
        {
            Database db = doc.Database;
            List<SurfaceDefinition> defs = SurfaceStore.List(db);
            if (defs.Count == 0)
                throw new UserException(
                    "Bản vẽ chưa có bề mặt Lộ thiên. Tạo bề mặt trước (ZALDELIA_LT_TAO).");

            // Falls back to the first surface when the controller has no selection or its selected
            // name no longer exists in this drawing.
            string selected = OpenPitController.Instance.SelectedSurface?.Name;
            string current = selected != null && defs.Any(d => d.Name == selected)
                ? selected : defs[0].Name;
            SlopeArrowSettings init = SettingsStore.Load<SlopeArrowSettings>(SettingsName);
            // A non-null result from Validate means the stored settings are invalid, so the dialog
            // opens with defaults instead.
            if (init.Validate() != null)
                init = new SlopeArrowSettings();

            // The callback lets the dialog show the automatic scale for whichever surface the user
            // switches to; First cannot fail because every offered name comes from defs.
            SlopeArrowChoice choice = SlopeArrowDialog.Show(
                defs.Select(d => d.Name).ToList(), current, init,
                name => SurfaceDrawer.ContourScale(db,
                    defs.First(d => d.Name == name)));
            if (choice == null) return;                      // dialog đóng
            // Settings are saved as soon as the dialog returns, so a clear-only run also stores
            // them.
            SettingsStore.Save(SettingsName, choice.Settings);

            SurfaceDefinition def = defs.First(d => d.Name == choice.Surface);

            // ------------------------------------------------ xóa mũi tên
            if (choice.Clear)
            {
                int n;
                // The erase runs under a document lock, and the count it returns is reported to
                // the user.
                using (doc.LockDocument())
                    n = DrawHelper.Clear(db, Tag(def.Name));
                ed.WriteMessage($"\n[ZALDELIA] Đã xóa {n} đối tượng mũi tên hướng dốc của bề mặt " +
                                $"\"{def.Name}\".\n");
                return;
            }

            // --------------------------------------------- ranh giới hiển thị
            List<(double X, double Y)> boundary = null;
            if (choice.Settings.UseBoundary)
            {
                // A null result means the prompt was cancelled or the outline was rejected, and
                // the command ends without drawing anything.
                boundary = PickBoundary(doc, ed);
                if (boundary == null) return;                 // ESC
            }

            BuiltSurface built = SurfaceService.GetOrBuild(doc, def);
            double scale = ScaleOf(db, def, choice.Settings);
            var (r, drawn) = Make(doc, def, built.Tin, choice.Settings, scale, boundary);
            // The same summary goes to the command line and to the log, so Report is built twice.
            ed.WriteMessage("\n[ZALDELIA] " + Report(def, r, drawn, choice.Settings, scale) + "\n");
            Log.Info("ZALDELIA_LT_HUONGDOC " + Report(def, r, drawn, choice.Settings, scale));
        });
    }

    // ------------------------------------------------------------------- shared

    /// <summary>Tag xóa/lọc mũi tên của một bề mặt.</summary>
    public static string Tag(string surface)
    {
        // Every arrow, label and legend object of one surface carries this tag, so a clear or a
        // redraw touches only that surface, e.g. surface "A" gives "LT_HUONGDOC|A".
        return "LT_HUONGDOC|" + surface;
    }

    /// <summary>Layer mũi tên của bề mặt.</summary>
    public static string ArrowLayer(SurfaceDefinition d)
    {
        return PluginLayers.Surface(d.Name, "HUONG_DOC");
    }

    /// <summary>Layer nhãn số độ dốc của bề mặt.</summary>
    public static string LabelLayer(SurfaceDefinition d)
    {
        return PluginLayers.Surface(d.Name, "HUONG_DOC_NHAN");
    }

    /// <summary>Tỷ lệ bản vẽ: tự lấy (<see cref="SurfaceDrawer.ContourScale"/>, trừ khi
    /// người dùng ghi tỷ lệ riêng).</summary>
    internal static double ScaleOf(Database db, SurfaceDefinition def, SlopeArrowSettings s)
    {
        // Zero or a negative MapScale means automatic; a user value such as 500 is used as it is.
        return s.MapScale > 0 ? s.MapScale : SurfaceDrawer.ContourScale(db, def);
    }

    /// <summary>
    /// Compute's InvalidOperationException is rethrown as UserException with the same message, so
    /// the guard shows it as an ordinary user error; nothing is drawn in that case.
    /// </summary>
    internal static (SlopeArrowResult, (int Arrows, int Labels, int Legend)) Make(
        Document doc, SurfaceDefinition def, TinModel tin,
        SlopeArrowSettings s, double scale,
        IReadOnlyList<(double X, double Y)> boundary)
    {
        SlopeArrowResult r;
        try
        {
            r = SlopeArrows.Compute(tin, s, scale, boundary);
        }
        catch (InvalidOperationException e)
        {
            throw new UserException(e.Message);
        }
        return (r, Draw(doc, def, r, s, scale));
    }

    internal static (int Arrows, int Labels, int Legend) Draw(
        Document doc, SurfaceDefinition def, SlopeArrowResult r,
        SlopeArrowSettings s, double scale)
    {
        Database db = doc.Database;
        string tag = Tag(def.Name);
        string arrowLayer = ArrowLayer(def);
        string labelLayer = LabelLayer(def);
        // Example: TextMm 2.5 at scale 1000 gives text 2.5 drawing units high.
        double textMap = s.TextMm * scale / 1000;            // mm trên giấy -> đ.vị bản vẽ

        int nArrows = 0, nLabels = 0, nLegend = 0;
        using (doc.LockDocument())
        {
            // vẽ mũi tên MỚI trước khi xóa mũi tên CŨ — tránh lỗi trung gian làm mất nét cũ
            List<ObjectId> old = DrawHelper.Collect(db, t => t == tag);

            // The old objects were collected before this helper adds anything, so the new arrows
            // are never in the erase list.
            using (var d = new DrawHelper(db, tag))
            {
                // The label layer is created only when labels will be drawn.
                d.Layer(arrowLayer, 5, LineWeight.ByLineWeightDefault);
                if (s.Label != SlopeLabelUnit.None)
                    d.Layer(labelLayer, 7, LineWeight.ByLineWeightDefault);

                foreach (SlopeArrow a in r.Arrows)
                {
                    // The class index is clamped to the last colour, e.g. with 4 colours a class-6
                    // arrow uses colour index 3; with ColorByClass off the colour is null.
                    short? c = s.ColorByClass
                        ? (short)s.Colors[Math.Min(a.Class, s.Colors.Count - 1)] : null;
                    double compass = a.Angle;
                    ArrowShape sh = SlopeArrows.Shape(a.X, a.Y, compass, a.Length);
                    Arrow(d, sh, arrowLayer, c);
                    nArrows++;

                    if (s.Label != SlopeLabelUnit.None)
                    {
                        // số đặt cạnh mũi tên, lệch sang một bên
                        double readable = SlopeArrows.ReadableAngle(compass);
                        // The label sits at least half the head width from the arrow, or 0.3 of
                        // the text height if that is larger, e.g. HeadWidth 2 and textMap 2.5 give
                        // max(1, 0.75) = 1.
                        double side = Math.Max(sh.HeadWidth / 2, textMap * 0.3);
                        // (-sin, cos) is the readable direction turned 90° anticlockwise, so the
                        // label moves sideways off the arrow shaft and not along it.
                        double lx = a.X - Math.Sin(readable) * side;
                        double ly = a.Y + Math.Cos(readable) * side;
                        d.AsNumber(d.Text(SlopeArrows.LabelText(a.Percent, s.Label),
                            lx, ly, textMap, labelLayer,
                            TextHorizontalMode.TextCenter, TextVerticalMode.TextBottom,
                            readable, c));
                        nLabels++;
                    }
                }

                // The legend is skipped when there are no arrows, because Legend takes Max over
                // the arrow positions, which needs at least one arrow.
                if (s.Legend && r.Arrows.Count > 0)
                    nLegend = Legend(d, r, s, scale, arrowLayer);

                d.Commit();
            }
            // Erase is reached only if the drawing above did not throw, so a failed redraw leaves
            // the earlier arrows in place.
            DrawHelper.Erase(db, old);
        }
        return (nArrows, nLabels, nLegend);
    }

    /// <summary>
    /// Mũi tên polyline: thân nét mảnh (đỉnh 0 → 1, rộng 0), đầu mũi tên nhọn dần
    /// (đỉnh 1 rộng bằng mũi → đỉnh 2 rộng 0).
    /// </summary>
    private static void Arrow(DrawHelper d, ArrowShape sh, string layer, short? color)
    {
        var pl = new Polyline(3);
        pl.AddVertexAt(0, new Point2d(sh.Tail.X, sh.Tail.Y), 0, 0, 0);
        pl.AddVertexAt(1, new Point2d(sh.Neck.X, sh.Neck.Y), 0, sh.HeadWidth, 0);
        pl.AddVertexAt(2, new Point2d(sh.Tip.X, sh.Tip.Y), 0, 0, 0);
        // The returned count in Draw assumes exactly one entity per arrow.
        d.Add(pl, layer, color);
    }

    /// <summary>Chú giải: tiêu đề, dòng mô tả, mỗi cấp một mũi tên mẫu kèm khoảng góc
    /// và số mũi tên.</summary>
    private static int Legend(DrawHelper d, SlopeArrowResult r, SlopeArrowSettings s,
        double scale, string layer)
    {
        // Legend text is never smaller than 2 mm on paper, even when arrow labels are set smaller.
        double textMap = Math.Max(s.TextMm, 2) * scale / 1000;
        double arrowLen = s.ArrowMm * scale / 1000;
        // The legend starts to the right of the rightmost arrow, with a gap of one arrow length
        // plus three text heights, and its top is level with the highest arrow.
        double x = r.Arrows.Max(a => a.X) + arrowLen + 3 * textMap;
        double y = r.Arrows.Max(a => a.Y);

        int n = 0;
        d.Text("HƯỚNG DỐC — mũi tên chỉ chiều xuống dốc", x, y, textMap * 1.2, layer);
        n++;
        // Empty parts are filtered out, so info is empty when labels are off and FlatPercent is
        // zero or less, and then no description line is drawn.
        string info = string.Join(" · ", new[]
        {
            s.Label == SlopeLabelUnit.Percent ? "số ghi: độ dốc %"
                : s.Label == SlopeLabelUnit.Degree ? "số ghi: góc dốc (độ)" : "",
            s.FlatPercent > 0
                ? "bỏ qua chỗ dốc < " + s.FlatPercent.ToString("0.##", Inv).Replace('.', ',') + " %"
                : ""
        }.Where(t => t.Length > 0));
        if (info.Length > 0)
        {
            y -= textMap * 1.8;
            d.Text(info, x, y, textMap * 0.8, layer);
            n++;
        }

        // Classes that have no arrows are missing from this dictionary and are shown with a count
        // of 0 through TryGetValue.
        Dictionary<int, int> count = r.Arrows.GroupBy(a => a.Class)
                                             .ToDictionary(g => g.Key, g => g.Count());
        // n breaks define n + 1 classes, so 3 breaks give rows for classes 0 to 3.
        for (int c = 0; c <= s.Breaks.Count; c++)
        {
            y -= textMap * 2;
            short? col = s.ColorByClass ? (short)s.Colors[Math.Min(c, s.Colors.Count - 1)] : null;
            // Angle 0 draws the sample arrow along +X, centred in its slot and raised half a text
            // height so it lines up with the row text.
            ArrowShape sh = SlopeArrows.Shape(x + arrowLen / 2, y + textMap / 2, 0, arrowLen);
            Arrow(d, sh, layer, col);
            int cnt = count.TryGetValue(c, out int v) ? v : 0;
            d.Text($"{SlopeArrows.ClassName(c, s.Breaks)}  ({DegreeRange(c, s.Breaks)}) — {cnt} mũi tên",
                x + arrowLen + textMap, y, textMap, layer, color: col);
            // Each class row adds two objects, the sample arrow and its text.
            n += 2;
        }
        return n;
    }

    /// <summary>Đoạn góc của cấp N: "0° – 5°", "5° – 10°", "> 60°".</summary>
    private static string DegreeRange(int c, IReadOnlyList<double> breaks)
    {
        // Break values pass through SlopeArrows.Degrees and are shown with one decimal and a comma
        // separator, matching the legend's other numbers.
        string D(double p) => (SlopeArrows.Degrees(p).ToString("0.#", Inv)).Replace('.', ',') + "°";
        // With no breaks everything falls into class 0, which covers every angle.
        if (breaks.Count == 0) return "mọi góc";
        if (c == 0) return "0° – " + D(breaks[0]);
        if (c >= breaks.Count) return "> " + D(breaks[breaks.Count - 1]);
        // Example: with breaks [b0, b1, b2], class 2 reads D(b1) – D(b2), and class 3 reads "> "
        // D(b2).
        return D(breaks[c - 1]) + " – " + D(breaks[c]);
    }

    internal static string Report(SurfaceDefinition def, SlopeArrowResult r,
        (int Arrows, int Labels, int Legend) drawn, SlopeArrowSettings s, double scale)
    {
        // Report numbers keep the invariant dot, unlike the legend, which swaps it for a comma.
        string N(double v) => v.ToString("0.##", Inv);
        var parts = new List<string>
        {
            $"Bề mặt \"{def.Name}\": {drawn.Arrows} mũi tên hướng dốc " +
                $"({(s.Placement == SlopeArrowPlacement.Grid ? "lưới " + N(s.Step) + " m" : "trọng tâm tam giác")}, " +
                $"tỷ lệ 1:{N(scale)}), layer {ArrowLayer(def)}"
        };
        if (drawn.Labels > 0) parts.Add($"{drawn.Labels} số độ dốc (layer {LabelLayer(def)})");
        if (r.Flat > 0) parts.Add($"bỏ {r.Flat} chỗ gần phẳng (< {N(s.FlatPercent)} %)");
        if (r.Outside > 0) parts.Add($"{r.Outside} điểm lưới ngoài bề mặt");
        if (r.OutsideBoundary > 0) parts.Add($"{r.OutsideBoundary} điểm ngoài ranh giới");
        if (r.Arrows.Count > 0)
        {
            var groups = r.Arrows.GroupBy(a => a.Class).OrderBy(g => g.Key);
            parts.Add("theo cấp " + string.Join(", ", groups.Select(g =>
                $"{SlopeArrows.ClassName(g.Key, s.Breaks)}: {g.Count()}")));
            // Max is safe here because this branch runs only when arrows exist.
            parts.Add($"dốc lớn nhất {N(r.Arrows.Max(a => a.Percent))} %");
        }
        else parts.Add("không có mũi tên nào — giảm ngưỡng gần phẳng hoặc kiểm tra ranh giới");
        return string.Join("; ", parts) + ".";
    }

    /// <summary>Chọn polyline kín (3D: lấy X,Y).</summary>
    private static List<(double X, double Y)> PickBoundary(Document doc, Editor ed)
    {
        var peo = new PromptEntityOptions("\nChọn polyline KÍN giới hạn vùng vẽ mũi tên: ");
        peo.SetRejectMessage("\nChỉ chọn polyline.");
        peo.AddAllowedClass(typeof(Polyline), true);
        peo.AddAllowedClass(typeof(Polyline2d), true);
        peo.AddAllowedClass(typeof(Polyline3d), true);
        PromptEntityResult per = ed.GetEntity(peo);
        // ESC, an empty pick or any other non-OK status returns null.
        if (per.Status != PromptStatus.OK) return null;
        using (Transaction tr = doc.Database.TransactionManager.StartTransaction())
        {
            var obj = (Entity)tr.GetObject(per.ObjectId, OpenMode.ForRead);
            List<(double X, double Y)> pts = DrawHelper.Xy(obj, tr);
            // An outline counts as closed if its Closed flag is set, or if its first and last
            // points match within 1e-6 in X and Y.
            bool closed = obj is Polyline { Closed: true } || obj is Polyline2d { Closed: true }
                          || obj is Polyline3d { Closed: true }
                          || (pts != null && pts.Count > 2
                              && Math.Abs(pts[0].X - pts[pts.Count - 1].X) < 1e-6
                              && Math.Abs(pts[0].Y - pts[pts.Count - 1].Y) < 1e-6);
            // The transaction only reads the entity, and it is committed before the checks decide
            // the result.
            tr.Commit();
            if (pts == null || pts.Count < 3 || !closed)
            {
                ed.WriteMessage("\n[ZALDELIA] Cần polyline KÍN (ít nhất 3 đỉnh).\n");
                return null;
            }
            return pts;
        }
    }

    /// <summary>
    /// Invariant culture keeps number formatting the same on any system locale.
    /// </summary>
    private static readonly System.Globalization.CultureInfo Inv =
        System.Globalization.CultureInfo.InvariantCulture;
}
