/*
 * Two AutoCAD commands each run a loop around a modal window: the window edits a shared state
 * object and returns an action, the loop carries that action out on the drawing and writes a
 * status text back, and then the window reopens. Each pass rebuilds the table rows and resolves
 * the user's selection from the drawing, by frame name or by grid Id, so actions only see frames
 * and grids that still exist. An optional name or Id passed in preselects an item and loads its
 * parameters into the inputs. A UserException thrown by any action becomes the status line, and
 * the command keeps running. The loop ends only on Close or, for frames, after switching to a
 * frame's layout.
 */
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using DraneVik.Plugin.Core;
using DraneVik.Plugin.Features.Cartography.Logic;
using DraneVik.Plugin.Features.Printing;
using DraneVik.Plugin.Features.Printing.Logic;
using DraneVik.Plugin.Features.Survey.Logic;
using DraneVik.Plugin.Features.Survey.UI;
using Application = Autodesk.AutoCAD.ApplicationServices.Application;
using LayoutManager = Autodesk.AutoCAD.DatabaseServices.LayoutManager;
using GuideWindow = DraneVik.Plugin.UI.GuideWindow;
using InputDialog = DraneVik.Plugin.UI.InputDialog;
using Rect2  = DraneVik.Plugin.Features.Printing.Logic.Rect2;
using UserException = DraneVik.Plugin.Core.UserException;
using ViewHelper = DraneVik.Plugin.Features.Printing.ViewHelper;

namespace DraneVik.Plugin.Features.Survey;

/// <summary>Lệnh Lưới &amp; khung bản đồ để in và Lưới tọa độ để in — mở cửa sổ rồi thực hiện hành động được chọn.</summary>
public class MapFrameWindowCommands
{
    /// <summary>
    /// The invariant culture keeps the decimal point a dot whatever the machine's regional settings
    /// are.
    /// </summary>
    private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
    /// <summary>
    /// Formats with at most two decimals and drops trailing zeros, so 12.5 gives "12.5", 3.0 gives
    /// "3" and 1.236 gives "1.24".
    /// </summary>
    private static string F(double v) => v.ToString("0.##", Inv);

    /// <summary>
    /// Passing null means no frame is preselected when the window opens.
    /// </summary>
    [Autodesk.AutoCAD.Runtime.CommandMethod("ZALDELIA_TD_LUOIKHUNG")]
    public void AreaFrame() => CommandGuard.Run("ZALDELIA_TD_LUOIKHUNG", (doc, ed) => FrameLoop(doc, ed, null));

    [Autodesk.AutoCAD.Runtime.CommandMethod("ZALDELIA_TD_LUOIKM")]
    public void CoordGrid() => CommandGuard.Run("ZALDELIA_TD_LUOIKM", (doc, ed) => GridLoop(doc, ed, null));

    /// <summary>Lưới &amp; khung asked on the command line (for scripts): scale, how the area is picked, the name;
    /// the frame style and layout are the window's saved ones.</summary>
    [Autodesk.AutoCAD.Runtime.CommandMethod("ZALDELIA_TD_LUOIKHUNGDL")]
    public void AreaFrameLine() => CommandGuard.Run("ZALDELIA_TD_LUOIKHUNGDL", (doc, ed) =>
    {
        var st = new AreaFrameState { S = AreaFrameSettings.Load() };
        var s = st.S;
        if (AskScale(ed, s.Scale) is not int scale) return;
        var pick = AskKeyword(ed, "\nChọn vùng khung [Haigoc/Polyline]", s.Pick == AreaPick.Polyline ? "Polyline" : "Haigoc", "Haigoc", "Polyline");
        if (pick == null) return;
        var name = ed.GetString(new Autodesk.AutoCAD.EditorInput.PromptStringOptions("\nTên khung (cũng là tên Layout) <Enter = Khung n>: ") { AllowSpaces = true });
        if (name.Status != Autodesk.AutoCAD.EditorInput.PromptStatus.OK) return;
        (s.Scale, s.Pick, s.Name) = (scale, pick == "Polyline" ? AreaPick.Polyline : AreaPick.Corners, name.StringResult.Trim());
        s.Save();
        if (Create(doc, ed, st) == null) Say(ed, "Chưa chọn vùng.");
    });

    /// <summary>Lưới tọa độ asked on the command line (for scripts): scale, step, kind, labels and area.</summary>
    [Autodesk.AutoCAD.Runtime.CommandMethod("ZALDELIA_TD_LUOIKMDL")]
    public void CoordGridLine() => CommandGuard.Run("ZALDELIA_TD_LUOIKMDL", (doc, ed) =>
    {
        var s = CoordGridSettings.Load();
        if (AskScale(ed, s.Scale) is not int scale) return;
        s.Scale = scale;
        var step = ed.GetDouble(new Autodesk.AutoCAD.EditorInput.PromptDoubleOptions("\nBước lưới (m)") { DefaultValue = s.Step, UseDefaultValue = true, AllowNegative = false, AllowZero = false });
        if (step.Status != Autodesk.AutoCAD.EditorInput.PromptStatus.OK) return;
        s.StepM = step.Value;
        var kind = AskKeyword(ed, "\nKiểu lưới [Dau/Duong/Ca]", s.Kind == GridKind.Lines ? "Duong" : s.Kind == GridKind.CrossLines ? "Ca" : "Dau", "Dau", "Duong", "Ca");
        if (kind == null) return;
        s.Kind = kind == "Duong" ? GridKind.Lines : kind == "Ca" ? GridKind.CrossLines : GridKind.Cross;
        var labels = AskKeyword(ed, "\nGhi toạ độ [Khong/Mep/Nut]", s.Labels == GridLabelMode.Edges ? "Mep" : s.Labels == GridLabelMode.Nodes ? "Nut" : "Khong", "Khong", "Mep", "Nut");
        if (labels == null) return;
        s.Labels = labels == "Mep" ? GridLabelMode.Edges : labels == "Nut" ? GridLabelMode.Nodes : GridLabelMode.None;
        var area = AskKeyword(ed, "\nVùng lưới [Haigoc/Polyline/Banve]", s.Area == 2 ? "Polyline" : s.Area == 1 ? "Banve" : "Haigoc", "Haigoc", "Polyline", "Banve");
        if (area == null) return;
        s.Area = area == "Polyline" ? 2 : area == "Banve" ? 1 : 0;
        s.Save();
        DrawGrid(doc, ed, s, null);
    });

    private static int? AskScale(Autodesk.AutoCAD.EditorInput.Editor ed, int current)
    {
        var r = ed.GetInteger(new Autodesk.AutoCAD.EditorInput.PromptIntegerOptions("\nTỷ lệ bản đồ 1:") { DefaultValue = current, UseDefaultValue = true, LowerLimit = 1 });
        return r.Status == Autodesk.AutoCAD.EditorInput.PromptStatus.OK ? r.Value : null;
    }

    /// <summary>One keyword of a list, the current one as default; null when cancelled.</summary>
    private static string? AskKeyword(Autodesk.AutoCAD.EditorInput.Editor ed, string message, string current, params string[] keywords)
    {
        var o = new Autodesk.AutoCAD.EditorInput.PromptKeywordOptions(message, string.Join(" ", keywords));
        o.Keywords.Default = current;
        var r = ed.GetKeywords(o);
        return r.Status == Autodesk.AutoCAD.EditorInput.PromptStatus.OK ? r.StringResult : null;
    }

    /// <summary>
    /// Area tuples are ordered (N0, E0, N1, E1), so Item4 − Item2 is the east width and Item3 −
    /// Item1 the north height. For example, (1000, 2000, 1400, 2600) shows as "600 × 400".
    /// </summary>
    private static List<AreaFrameRow> FrameRows(Autodesk.AutoCAD.DatabaseServices.Database db)
        => AreaFrameService.ListFrames(db).Select(f => new AreaFrameRow
        {
            Name = f.Name, Scale = "1:" + f.Scale, ScaleValue = f.Scale, Style = f.Style,
            Size = F(f.Area.Item4 - f.Area.Item2) + " × " + F(f.Area.Item3 - f.Area.Item1),
            Paper = f.Paper, Grid = F(f.Style.GridStep(f.Scale)) + " m", Layout = f.HasLayout ? "có" : "—"
        }).ToList();

    /// <summary>
    /// Collects the names of ordinary user blocks for the window's block lists, sorted by the
    /// current culture.
    /// </summary>
    private static List<string> BlockNames(Autodesk.AutoCAD.DatabaseServices.Database db)
    {
        var names = new List<string>();
        using (var tr = db.TransactionManager.StartOpenCloseTransaction())
        {
            var bt = (Autodesk.AutoCAD.DatabaseServices.BlockTable)tr.GetObject(db.BlockTableId,
                Autodesk.AutoCAD.DatabaseServices.OpenMode.ForRead);
            foreach (Autodesk.AutoCAD.DatabaseServices.ObjectId id in bt)
            {
                var br = tr.GetObject(id, Autodesk.AutoCAD.DatabaseServices.OpenMode.ForRead)
                         as Autodesk.AutoCAD.DatabaseServices.BlockTableRecord;
                // Layout blocks, anonymous blocks, xref blocks and any name starting with "*" are
                // skipped, so only blocks a user could insert by name remain.
                if (br != null && !br.IsLayout && !br.IsAnonymous && !br.IsFromExternalReference
                    && !br.Name.StartsWith("*", System.StringComparison.Ordinal)) names.Add(br.Name);
            }
            tr.Commit();
            return names.OrderBy(n => n, System.StringComparer.CurrentCulture).ToList();
        }
    }

    /// <summary>
    /// Create, Apply and the paper check all build their layout description here, so they agree on
    /// paper, orientation, plot style and title block.
    /// </summary>
    private static MapFrameCommands.AreaFrameLayout LayoutOf(AreaFrameSettings s)
        => new MapFrameCommands.AreaFrameLayout(s.LayoutPaper, s.LayoutPortrait, s.StyleSheet, s.TitleBlock);

    // === tạo / duyệt khung ===
    internal static void FrameLoop(Autodesk.AutoCAD.ApplicationServices.Document doc,
                                   Autodesk.AutoCAD.EditorInput.Editor ed, string? select)
    {
        var db = doc.Database;
        // Settings are reloaded at every command start. The block list is read once, so blocks
        // added while the window is open are not listed until the command runs again.
        var st = new AreaFrameState { S = AreaFrameSettings.Load(), Blocks = BlockNames(db) };
        // Danh sách kiểu in đọc từ máy in; lỗi thì vẫn mở cửa sổ với danh sách trống.
        try { st.StyleSheets = Printing.PlotService.GetDeviceLists().Item2; }
        catch (System.Exception ex) { Log.Info("Lưới & khung: không đọc được danh sách kiểu in — " + ex.Message); }
        // When a frame name is given and found, it is selected, the window opens on tab 4, and its
        // style and scale are copied into the inputs so Apply starts from the frame's own values.
        // An unknown name opens the window with the loaded defaults.
        if (select != null)
        {
            var f = AreaFrameService.ListFrames(db).FirstOrDefault(x => x.Name == select);
            if (f != null)
            {
                st.Selected = new List<string> { f.Name };
                st.Tab = 4;
                st.S.SetStyle(f.Style);
                st.S.Scale = f.Scale;
                st.Status = $"Khung \"{f.Name}\": thông số đã nạp vào thẻ 2–3 — sửa rồi bấm \"Áp thông số đang nhập cho khung\".";
            }
        }

        while (true)
        {
            // Rows are rebuilt each pass so the result of the previous action shows in the table.
            st.Frames = FrameRows(db);
            var act = AreaFrameWindow.Show(st);
            // Status is cleared as soon as the window returns, so the next window shows only the
            // message of the action just done.
            st.Status = "";
            // Selected names are matched again against the current frame list, so names of frames
            // that no longer exist are silently dropped.
            var chosen = AreaFrameService.ListFrames(db).Where(f => st.Selected.Contains(f.Name)).ToList();
            try
            {
                switch (act)
                {
                    case AreaFrameAction.Guide:       GuideWindow.Open("Lưới & khung bản đồ để in: cửa sổ từng bước"); break;
                    // Close is one of the two ways out of the loop; the other is a successful
                    // OpenLayout.
                    case AreaFrameAction.Close:       return;
                    case AreaFrameAction.Save:
                        st.S.Save(); st.Status = "Đã lưu thông số (dùng cho lần sau)."; break;
                    case AreaFrameAction.Create:
                        // Settings are saved before picking, so typed inputs are kept even if the
                        // pick is then cancelled. Create returns null on a cancelled pick.
                        st.S.Save();
                        st.Status = Create(doc, ed, st) ?? "Chưa chọn vùng."; break;
                    case AreaFrameAction.Zoom:
                        Zoom(ed, chosen.Select(f => f.Area));
                        break;
                    case AreaFrameAction.OpenLayout:
                        var target = chosen.FirstOrDefault(f => f.HasLayout);
                        // Only the first selected frame that has a layout is opened. The document
                        // is locked while the current layout changes, and the command then ends so
                        // the user stays on that layout.
                        if (target != null) { using (doc.LockDocument()) Autodesk.AutoCAD.DatabaseServices.LayoutManager.Current.CurrentLayout = target.Name; return; }
                        st.Status = "Khung chọn không có Layout."; break;
                    case AreaFrameAction.Apply:
                        // Each frame's Apply message is joined with spaces. With nothing selected,
                        // the status is empty.
                        st.Status = string.Join(" ", chosen.Select(f =>
                            AreaFrameService.Apply(doc, f, st.S.Style, st.S.Scale, LayoutOf(st.S), st.RebuildLayout)));
                        Say(ed, st.Status); break;
                    case AreaFrameAction.Rename:
                        // Rename needs exactly one selected frame, because the new name becomes
                        // that frame's layout name.
                        if (chosen.Count != 1) { st.Status = "Đổi tên: chọn đúng một khung."; break; }
                        var nn = InputDialog.Ask("ZALDELIA CAD - Đổi tên tờ", "Tên mới (cũng là tên Layout):", chosen[0].Name);
                        // A null answer or only whitespace leaves the frame unchanged.
                        if (nn != null && nn.Trim().Length > 0)
                        {
                            AreaFrameService.Rename(doc, chosen[0], nn);
                            // The selection and the message use MapFrameCommands.LayoutName(nn)
                            // rather than the raw input.
                            st.Selected = new List<string> { MapFrameCommands.LayoutName(nn) };
                            st.Status = $"Đã đổi tên \"{chosen[0].Name}\" → \"{MapFrameCommands.LayoutName(nn)}\" (cả Layout).";
                        }
                        break;
                    case AreaFrameAction.Delete:
                        if (Dialogs.Ask($"Xóa {chosen.Count} khung ({string.Join(", ", chosen.Select(f => f.Name))}) cùng Layout của tờ?\nU để hoàn tác.", "ZALDELIA CAD - Xóa khung", true, false))
                        {
                            foreach (var f in chosen) AreaFrameService.Delete(doc, f);
                            st.Status = $"Đã xóa {chosen.Count} khung.";
                            st.Selected = new List<string>();
                        }
                        break;
                    case AreaFrameAction.PrintPdf:
                        // Only selected frames with a layout can be printed; their names are the
                        // layout names passed to PlotPdf.
                        var pages = chosen.Where(f => f.HasLayout).Select(f => f.Name).ToList();
                        if (pages.Count == 0) { st.Status = "Khung chọn không có Layout để in."; break; }
                        // The dialog starts in the drawing's folder. When GetDirectoryName yields
                        // null or an empty string, it starts in the user's documents folder.
                        var dir = Path.GetDirectoryName(db.Filename);
                        var d = new Microsoft.Win32.SaveFileDialog
                        {
                            Title = "In PDF",
                            InitialDirectory = dir is { Length: > 0 } ? dir : System.Environment.GetFolderPath(System.Environment.SpecialFolder.Personal),
                            FileName = pages[0] + ".pdf",
                            Filter = "PDF (*.pdf)|*.pdf"
                        };
                        if (d.ShowDialog() == true)
                        {
                            var warn = AreaFrameService.PlotPdf(doc, pages, d.FileName, st.S.StyleSheet);
                            // Success is judged by whether the output file exists after plotting.
                            // Warnings from PlotPdf are appended either way.
                            st.Status = File.Exists(d.FileName)
                                ? $"Đã in {pages.Count} tờ ra {d.FileName}." : "Không in được PDF.";
                            if (warn.Count > 0) st.Status += " " + string.Join(" ", warn);
                            Say(ed, st.Status);
                        }
                        break;
                }
            }
            catch (UserException ex) { st.Status = ex.Message; }
        }
    }

    /// <summary>
    /// Returns the status message. It returns null only when the user cancels a pick, and throws
    /// UserException for areas that are too small or papers that don't fit.
    /// </summary>
    private static string? Create(Autodesk.AutoCAD.ApplicationServices.Document doc,
        Autodesk.AutoCAD.EditorInput.Editor ed, AreaFrameState st)
    {
        var s = st.S;
        int scale = s.Scale;
        FrameStyle style = s.Style;
        double step = style.GridStep(scale);
        // At 1:500, for example, tol is 5 m of ground.
        double tol = scale / 100.0;   // 1 cm trên giấy

        // Bắt vùng vào lưới khi bật làm tròn.
        (double, double, double, double) Snap((double, double, double, double) x)
            => s.Round ? MapFrame.SnapArea(x, step, tol) : x;

        // Chọn góc dưới trái, khung có kích thước cho sẵn.
        (double, double, double, double)? PickFixed(double w, double h)
        {
            // Switches to model space before picking, because the corner is taken in model
            // coordinates.
            MapFrameCommands.ToModelForPick(doc);
            var pp = ed.GetPoint($"\nGóc dưới trái của khung ({F(w)} × {F(h)} m): ");
            if (pp.Status != Autodesk.AutoCAD.EditorInput.PromptStatus.OK) return null;
            // The picked point is in the current UCS and is transformed to world coordinates
            // before it is used.
            var p = pp.Value.TransformBy(ed.CurrentUserCoordinateSystem);
            // Only the lower-left corner is snapped down to the grid; the fixed width and height
            // are then added, with the northing (Y) placed first in the tuple.
            double sx = s.Round ? MapFrame.SnapDown(p.X, step, tol) : p.X;
            double sy = s.Round ? MapFrame.SnapDown(p.Y, step, tol) : p.Y;
            return (sy, sx, sy + h, sx + w);
        }

        (double, double, double, double) r;
        switch (s.PickMode)
        {
            case AreaPick.CornerSize:
            {
                var q = PickFixed(s.FrameW, s.FrameH);
                if (q == null) return null;
                r = q.Value;
                break;
            }
            case AreaPick.Paper:
            {
                // PaperArea returns null when the chosen paper cannot hold a frame at this scale,
                // and that is reported as a user error.
                var size = MapFrame.PaperArea(s.FitPaper, s.FitPortrait, scale, style, 10.0, s.Round)
                           ?? throw new UserException("Khổ " + s.FitPaper + " quá nhỏ.");
                var q = PickFixed(size.Item1, size.Item2);
                if (q == null) return null;
                r = q.Value;
                break;
            }
            case AreaPick.Polyline:
            {
                var q = MapFrameCommands.PickPolylineArea(doc, ed, "\nChọn polyline bao vùng khung: ");
                if (q == null) return null;
                r = Snap(q.Value);
                break;
            }
            case AreaPick.Coordinates:
                // Typed coordinates go through the same optional snapping as picked areas.
                r = Snap((s.N0, s.E0, s.N1, s.E1));
                break;
            default:
            {
                var q = MapFrameCommands.PickCorners(doc, ed, "\nGóc thứ nhất của khung: ", "\nGóc đối diện: ");
                if (q == null) return null;
                r = Snap(q.Value);
                break;
            }
        }

        // k is millimetres of paper per metre of ground: at 1:500, k = 2, so the 20 mm minimum
        // means each side must be at least 10 m.
        double k = 1000.0 / scale;
        if ((r.Item4 - r.Item2) * k < 20 || (r.Item3 - r.Item1) * k < 20)
            throw new UserException($"Vùng quá nhỏ ở tỷ lệ 1:{scale} (cần ít nhất 2 × 2 cm trên giấy).");

        // Vùng không vừa khổ giấy nào: gợi ý đổi tỷ lệ rồi tính lại bước lưới.
        var verdict = MapFrameCommands.CheckPaper(r, scale, style, LayoutOf(s));
        // If no paper fits, the user may accept the suggested scale; it replaces both the local
        // scale and the saved setting. Otherwise the check's error ends creation.
        if (verdict.Paper == null)
        {
            int? sug = verdict.Suggest;
            if (sug.HasValue && Dialogs.Ask(verdict.Error + $"\n\nĐổi sang tỷ lệ 1:{sug.Value} rồi tạo khung?", "ZALDELIA CAD - Lưới & khung"))
                scale = s.Scale = sug.Value;
            else throw new UserException(verdict.Error);
            // The grid step depends on the scale, so it is recomputed after a scale change.
            step = style.GridStep(scale);
        }

        // Không đặt tên → "Khung 1", "Khung 2"... tên đầu tiên chưa có.
        var lm = LayoutManager.Current;
        string layout;
        // A typed name is passed through LayoutName. Without one, the first unused "Khung n" is
        // taken, so the overwrite question below only arises for typed names.
        if (s.Name.Length > 0) layout = MapFrameCommands.LayoutName(s.Name);
        else { layout = "Khung 1"; int n = 2; while (lm.LayoutExists(layout)) layout = "Khung " + n++; }
        if (lm.LayoutExists(layout))
        {
            // Yes replaces the existing layout, No keeps both by adding " (2)", " (3)" and so on
            // to the first free name, and Cancel stops without creating anything.
            bool? ow = Dialogs.AskYesNoCancel($"Đã có Layout \"{layout}\". Thay bằng khung mới (khung tên đã dán trong Layout cũ sẽ mất)?\n\nCó = thay · Không = đặt tên mới · Hủy = thôi", "ZALDELIA CAD - Lưới & khung");
            if (ow == null) return "Đã thôi tạo khung.";
            if (ow == false) { string baseL = layout; int i = 2; while (lm.LayoutExists(layout)) layout = $"{baseL} ({i++})"; }
        }
        var r0 = MapFrameCommands.MakeAreaFrame(doc, r, scale, layout, style, LayoutOf(s));
        // The name is cleared and saved so the next Create doesn't try to reuse the same layout
        // name.
        s.Name = "";
        s.Save();
        st.Selected = new List<string> { layout };
        // The printer name is mentioned only when it differs from the built-in "DWG To PDF.pc3"
        // device.
        string msg = $"Đã tạo khung \"{layout}\" 1:{scale} — vùng {F(r.Item4 - r.Item2)} × {F(r.Item3 - r.Item1)} m, lưới {F(step)} m; "
            + $"Layout \"{layout}\" khổ {r0.Paper.Text} " + (r0.Device != "DWG To PDF.pc3" ? $"(máy in {r0.Device}) " : "") + "đang mở phía sau cửa sổ. "
            + $"Góc dưới trái {MapFrame.CornerText(r.Item1, r.Item2)}; góc trên phải {MapFrame.CornerText(r.Item3, r.Item4)}. "
            + "Dấu + lưới là một block, bắt Node ra đúng nút lưới. Dời / kéo khung ở Model thì Layout tự cập nhật.";
        Say(ed, msg);
        return msg;
    }

    // === Zoom tới các vùng đã chọn (ở Model) ===
    private static void Zoom(Autodesk.AutoCAD.EditorInput.Editor ed, IEnumerable<(double N0, double E0, double N1, double E1)> areas)
    {
        // An empty selection leaves the view unchanged.
        var list = areas.ToList();
        if (list.Count == 0) return;
        double minE = list.Min(a => a.E0), minN = list.Min(a => a.N0);
        double maxE = list.Max(a => a.E1), maxN = list.Max(a => a.N1);
        // Padding is 8% of the larger span: a 600 × 400 m area gets 48 m on every side.
        double pad = System.Math.Max(maxE - minE, maxN - minN) * 0.08;
        // Switches to Model, under a document lock, so the zoom applies to model space where the
        // frames lie.
        using (Application.DocumentManager.MdiActiveDocument.LockDocument())
            if (LayoutManager.Current.CurrentLayout != "Model") LayoutManager.Current.CurrentLayout = "Model";
        ViewHelper.ZoomTo(ed, new Rect2(minE - pad, minN - pad, maxE + pad, maxN + pad));
    }

    private static void Say(Autodesk.AutoCAD.EditorInput.Editor ed, string msg)
    {
        // Every result shown in the window is also echoed to the command line and the log.
        ed.WriteMessage("\n[ZALDELIA] " + msg + "\n");
        Log.Info(msg);
    }

    // ==========================================================
    // Lưới tọa độ để in
    // ==========================================================

    private static List<CoordGridRow> GridRows(Autodesk.AutoCAD.DatabaseServices.Database db)
        => AreaFrameService.ListGrids(db).Select(g => new CoordGridRow
        {
            Id = g.Spec.Id, Spec = g.Spec,
            Area = F(g.Spec.E1 - g.Spec.E0) + " × " + F(g.Spec.N1 - g.Spec.N0)
                   + " tại X " + F(g.Spec.N0) + ", Y " + F(g.Spec.E0),
            Step = F(g.Spec.Step), Scale = "1:" + g.Spec.Scale,
            Kind = g.Spec.Kind switch
            {
                GridKind.Lines      => "đường",
                GridKind.CrossLines => "đường + dấu",
                _                   => "dấu +"
            },
            Labels = g.Spec.Labels switch { GridLabelMode.Edges => "mép", GridLabelMode.Nodes => "nút", _ => "—" },
            Lines = g.Marks
        }).ToList();

    internal static void GridLoop(Autodesk.AutoCAD.ApplicationServices.Document doc,
                                  Autodesk.AutoCAD.EditorInput.Editor ed, string? select)
    {
        var db = doc.Database;
        // Selected keeps the given Id even if no grid has it; picked then resolves to null on
        // every pass.
        var st = new CoordGridState { S = CoordGridSettings.Load(), Selected = select };
        if (select != null)
        {
            var g0 = AreaFrameService.ListGrids(db).FirstOrDefault(g => g.Spec.Id == select);
            if (g0 != null)
            {
                var p = g0.Spec;
                // The inputs are replaced by the grid's own parameters with Area = 4 (typed
                // coordinates), so drawing again reuses exactly that area. Fields not listed keep
                // their CoordGridSettings defaults.
                st.S = new CoordGridSettings
                {
                    Scale = p.Scale, StepM = p.Step, Kind = p.Kind, CrossMm = p.CrossMm, Labels = p.Labels,
                    TextMm = p.TextMm, Area = 4, N0 = p.N0, E0 = p.E0, N1 = p.N1, E1 = p.E1
                };
                st.Status = "Lưới đã chọn: thông số nạp vào các ô — sửa rồi bấm \"Vẽ lại với thông số đang nhập\".";
            }
        }

        while (true)
        {
            st.Grids = GridRows(db);
            // Frame names are refreshed each pass for the "area from an existing frame" choice.
            st.Frames = AreaFrameService.ListFrames(db).Select(f => f.Name).ToList();
            var act = CoordGridWindow.Show(st);
            st.Status = "";
            // The selected grid is looked up by Id after every window, so a grid erased outside
            // the window becomes null.
            var picked = st.Selected == null ? null
                : AreaFrameService.ListGrids(db).FirstOrDefault(g => g.Spec.Id == st.Selected)?.Spec;
            var s = st.S;
            try
            {
                switch (act)
                {
                    case CoordGridAction.Guide:       GuideWindow.Open("Lưới & khung bản đồ để in: cửa sổ từng bước"); break;
                    case CoordGridAction.Close:       return;
                    case CoordGridAction.Save:
                        s.Save(); st.Status = "Đã lưu thông số."; break;
                    case CoordGridAction.Draw:
                        s.Save();
                        st.Status = DrawGrid(doc, ed, s, st.Frame);
                        break;
                    case CoordGridAction.Zoom:
                        if (picked != null) Zoom(ed, new[] { (picked.N0, picked.E0, picked.N1, picked.E1) });
                        break;
                    case CoordGridAction.Redraw:
                        if (picked != null)
                        {
                            // Bước mới khác bước cũ — chuẩn bị lưới trước, rồi xóa lưới cũ và vẽ lại.
                            MapFrameCommands.PrepareGrid((picked.N0, picked.E0, picked.N1, picked.E1),
                                s.Step, s.Scale, s.Labels, s.TextMm, s.CrossMm, picked.Id, s.Kind);
                            // PrepareGrid runs before EraseGrid, so if preparation throws a
                            // UserException, the old grid has not been erased yet. The redrawn
                            // grid keeps the old Id and area and takes only the current step,
                            // scale, labels, sizes and kind.
                            int wiped = MapFrameCommands.EraseGrid(doc, picked.Id);
                            var (drawn, _) = MapFrameCommands.DrawGrid(doc,
                                (picked.N0, picked.E0, picked.N1, picked.E1),
                                s.Step, s.Scale, s.Labels, s.TextMm, s.CrossMm, picked.Id, s.Kind);
                            st.Status = $"Đã vẽ lại lưới: {drawn} nút, bước {F(s.Step)} m (xóa {wiped} nét / chữ cũ). U để hoàn tác.";
                            Say(ed, st.Status);
                        }
                        break;
                    case CoordGridAction.Delete:
                        if (picked != null)
                        {
                            int wiped = MapFrameCommands.EraseGrid(doc, picked.Id);
                            st.Status = $"Đã xóa lưới ({wiped} nét / chữ).";
                            // The selection is cleared so later actions do not target the erased
                            // Id.
                            st.Selected = null;
                        }
                        break;
                }
                // Zoom, Redraw and Delete do nothing without a selected grid; this line replaces
                // their empty status with a prompt to choose one.
                if (picked == null && act is CoordGridAction.Zoom or CoordGridAction.Redraw or CoordGridAction.Delete)
                    st.Status = "Chọn một lưới trong danh sách trước.";
            }
            catch (UserException ex) { st.Status = ex.Message; }
        }
    }

    /// <summary>Draws a new grid on the area the settings choose; returns the status.</summary>
    private static string DrawGrid(Autodesk.AutoCAD.ApplicationServices.Document doc,
        Autodesk.AutoCAD.EditorInput.Editor ed, CoordGridSettings s, string? frame)
    {
        // A null area means the user cancelled a pick. A missing frame or an empty drawing throws
        // instead.
        var area = GridArea(doc, ed, s, frame);
        if (area == null) return "Chưa chọn vùng.";
        // A null Id makes DrawGrid create a new grid. dups counts old marks in the area that were
        // replaced.
        var (drawn, dups) = MapFrameCommands.DrawGrid(doc, area.Value, s.Step, s.Scale,
            s.Labels, s.TextMm, s.CrossMm, null, s.Kind);
        var status = $"Đã vẽ lưới {drawn} nút, bước {F(s.Step)} m, 1:{s.Scale}"
                     + (dups > 0 ? $"; thay {dups} dấu cũ trong vùng." : ".");
        Say(ed, status);
        return status;
    }

    /// <summary>Vùng lưới theo lựa chọn "Vùng": 2 góc, toàn bản vẽ, polyline, một khung có sẵn hoặc tọa độ nhập tay.</summary>
    private static (double, double, double, double)? GridArea(
        Autodesk.AutoCAD.ApplicationServices.Document doc,
        Autodesk.AutoCAD.EditorInput.Editor ed, CoordGridSettings s, string? frame)
    {
        // s.Area codes: 1 is the drawing extents, 2 a polyline, 3 an existing frame, 4 typed
        // coordinates, and any other value two picked corners. With rounding on, every choice is
        // snapped, using the same 1 cm-on-paper tolerance as Create.
        var db = doc.Database;
        (double, double, double, double) r;
        switch (s.Area)
        {
            case 1:
                // Extents are recomputed first, because the stored values may still be out of
                // date.
                db.UpdateExt(true);
                // Extents narrower than 1 unit, or with X beyond 1e9, are treated as an empty
                // drawing.
                if (db.Extmax.X - db.Extmin.X < 1 || db.Extmax.Y - db.Extmin.Y < 1 || System.Math.Abs(db.Extmin.X) > 1e9 || System.Math.Abs(db.Extmax.X) > 1e9)
                    throw new UserException("Bản vẽ trống — chọn vùng bằng 2 góc.");
                // Extents are X/Y, so they are reordered into (N0, E0, N1, E1) with Y as northing.
                r = (db.Extmin.Y, db.Extmin.X, db.Extmax.Y, db.Extmax.X);
                break;
            case 2:
                var poly = MapFrameCommands.PickPolylineArea(doc, ed, "\nChọn polyline bao vùng lưới: ");
                if (poly == null) return null;
                r = poly.Value;
                break;
            case 3:
                // The frame list may have changed since the window was built, so a name that is
                // gone is reported instead of being used.
                var fr = AreaFrameService.ListFrames(db).FirstOrDefault(f => f.Name == frame)
                         ?? throw new UserException($"Không còn khung \"{frame}\".");
                r = fr.Area;
                break;
            case 4:
                r = (s.N0, s.E0, s.N1, s.E1);
                break;
            default:
                var pick = MapFrameCommands.PickCorners(doc, ed, "\nGóc thứ nhất của vùng lưới: ", "\nGóc đối diện: ");
                if (pick == null) return null;
                r = pick.Value;
                break;
        }
        // Làm tròn vùng theo bước lưới khi bật.
        return s.Round ? MapFrame.SnapArea(r, s.Step, s.Scale / 100.0) : r;
    }
}
