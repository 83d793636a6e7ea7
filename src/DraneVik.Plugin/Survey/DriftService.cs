/*
 * Runs the tunnel-advance commands against data kept in the drawing database. Each command reads
 * drifts through SurveyStore, gets input from the editor or a dialog, and saves the changed drift
 * back. It then redraws the drift with DriftDrawer and refreshes the shared SurveyController list
 * and Status text. Saving comes before drawing and refreshing, so the drawing and the panel show
 * the stored record. Erasing by the old name comes before a rename or delete, because drawn pieces
 * are found by drift name. Report turns the dialog's rows into either a table in the drawing or an
 * .xlsx file.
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
using DraneVik.Plugin.Core.Excel;
using DraneVik.Plugin.Features.OpenPit;
using DraneVik.Plugin.Features.Printing;
using DraneVik.Plugin.Features.Printing.Logic;
using DraneVik.Plugin.Features.Survey.Logic;
using DraneVik.Plugin.Features.Survey.UI;
using ClosedXML.Excel;
using Microsoft.Win32;

namespace DraneVik.Plugin.Features.Survey;

/// <summary>Theo dõi tiến độ đào lò: đường lò, đo gương và bảng mét lò.</summary>
public static class DriftService
{
    /// <summary>
    /// Shortcut to SurveyController.Instance; every command reads its Drifts, SelectedDrift and
    /// LastDrift and writes its Status, so this state is shared across calls.
    /// </summary>
    static SurveyController C => SurveyController.Instance;

    /// <summary>Bấm điểm (kèm rubber-band từ <paramref name="basePoint"/>) hoặc gõ tên mốc.
    /// Trả về toạ độ + cao độ (nếu biết).</summary>
    static (NE Pos, double? H)? Pick(Document doc, string message, NE? basePoint = default)
    {
        var ed = doc.Editor;
        // AllowArbitraryInput makes typed text come back with Keyword status, which is how a
        // control point name is entered; AllowNone lets Enter end the prompt.
        var gp = new PromptPointOptions("\n" + message + " (bấm điểm hoặc gõ tên mốc): ")
        { AllowArbitraryInput = true, AllowNone = true };
        // The rubber band exists only when a base point is given, drawn from (E, N) as X, Y; the
        // using declaration disposes it when the method returns on any path.
        using var rb = basePoint is { } bp ? new SurveyTools.RubberBand(ed, new Point3d(bp.E, bp.N, 0)) : null;
        while (true)
        {
            var res = ed.GetPoint(gp);
            if (res.Status == PromptStatus.OK)
            {
                // The point arrives in UCS and is moved to WCS before being compared with stored
                // coordinates.
                var p = res.Value.TransformBy(ed.CurrentUserCoordinateSystem);
                // Picking within 1e-3 of a known point's E and N takes that point's height;
                // otherwise a nonzero Z is the height and a Z of about 0 gives null, e.g. a bare
                // pick at Z = 0 means height unknown.
                var cp = C.All.FirstOrDefault(q => Math.Abs(q.E - p.X) < 1e-3 && Math.Abs(q.N - p.Y) < 1e-3);
                return (new NE(p.Y, p.X), cp?.H ?? (Math.Abs(p.Z) > 1e-9 ? p.Z : null));
            }
            if (res.Status == PromptStatus.Keyword && !string.IsNullOrWhiteSpace(res.StringResult))
            {
                // A typed name is looked up in the drawing's catalogue; an unknown name prints a
                // message and prompts again instead of returning.
                var cp = SurveyStore.Find(doc.Database, res.StringResult);
                if (cp != null) return (cp.Pos, cp.H);
                ed.WriteMessage("\n[ZALDELIA] Không có mốc \"" + res.StringResult.Trim() + "\" trong danh mục.");
                continue;
            }
            // Enter, Esc and any other status return null, which every caller treats as cancel.
            return null;
        }
    }

    public static void NewDrift(Document doc)
    {
        var names = C.Drifts.Select(d => d.Name).ToList();
        var drift = DriftDialog.Show(new Drift(), names, isNew: true);
        if (drift == null) return;
        var start = Pick(doc, "Điểm đầu lò \"" + drift.Name + "\"");
        if (start == null) return;
        // The start is taken from the picked position; StartH stays null when no height was known.
        drift = drift with { StartN = start.Value.Pos.N, StartE = start.Value.Pos.E, StartH = start.Value.H };
        SurveyStore.SaveDrift(doc.Database, drift);
        C.RefreshDrifts(doc, drift.Name);
        C.Status = $"Đã tạo lò \"{drift.Name}\" (đầu lò X = {drift.StartN:0.000}, Y = {drift.StartE:0.000}). Bấm \"Đo gương\" để cập nhật tiến độ.";
        doc.Editor.WriteMessage("\n[ZALDELIA] " + C.Status + "\n");
    }

    /// <summary>Chọn lò: tên đường lò (hoặc một phần tên), <c>?</c> để liệt kê (gõ tiếp tên lúc đó).</summary>
    internal static Drift? ChooseDrift(Document doc, string? preferred = null)
    {
        // Refreshing first makes the count and the cached names match the database before any
        // choice is made.
        C.RefreshDrifts(doc);
        if (C.Drifts.Count == 0)
            throw new UserException("Bản vẽ chưa có đường lò nào. Bấm \"Đường lò mới\" trước.");
        // The default name is, in order of preference: the caller's name, the selected row, the
        // last measured drift, then the first drift.
        var keyword = preferred ?? C.SelectedDrift?.Name ?? C.LastDrift ?? C.Drifts[0].Name;
        // With only one drift there is no prompt, so this can return without asking the user.
        if (C.Drifts.Count == 1) return SurveyStore.FindDrift(doc.Database, C.Drifts[0].Name);
        var o = new PromptStringOptions($"\nTên lò (? = danh sách) <{keyword}>: ") { AllowSpaces = true };
        while (true)
        {
            var res = doc.Editor.GetString(o);
            if (res.Status != PromptStatus.OK) return null;
            var name = res.StringResult.Trim();
            if (name == "?")
            {
                foreach (var r in C.Drifts)
                    doc.Editor.WriteMessage($"\n  {r.Name}  ·  {r.LastFace}  ·  lũy kế {r.Chainage}");
                continue;
            }
            // Pressing Enter with empty text accepts the default shown in angle brackets.
            if (name.Length == 0) name = keyword;
            // An exact name is tried first, then the first cached name containing the text,
            // ignoring case; typing "12" can pick "D12-1" if no drift is named exactly "12".
            var d = SurveyStore.FindDrift(doc.Database, name)
                    ?? C.Drifts.Where(x => x.Name.Contains(name, StringComparison.OrdinalIgnoreCase))
                        .Select(x => SurveyStore.FindDrift(doc.Database, x.Name)).FirstOrDefault();
            if (d != null) return d;
            doc.Editor.WriteMessage("\n[ZALDELIA] Không có lò \"" + name + "\".");
        }
    }

    public static void MeasureFace(Document doc)
    {
        C.RefreshDrifts(doc);
        if (C.Drifts.Count == 0)
            throw new UserException("Bản vẽ chưa có đường lò nào. Bấm \"Đường lò mới\" trước.");

        Drift drift;
        (NE Pos, double? H) pos;
        // With one drift the drift is known first, so the pick can rubber-band from its last face
        // or its start. With several, the point is picked first and the drift is inferred from it.
        if (C.Drifts.Count == 1)
        {
            var one = ChooseDrift(doc);
            if (one == null) return;
            drift = one;
            var last = one.Faces.LastOrDefault()?.Pos ?? one.Start;
            var picked = Pick(doc, $"Vị trí gương mới lò \"{drift.Name}\"", basePoint: last);
            if (picked == null) return;
            pos = picked.Value;
        }
        else
        {
            var picked = Pick(doc, "Vị trí gương mới");
            if (picked == null) return;
            pos = picked.Value;
            var near = DriftMath.NearFaces(SurveyStore.ListDrifts(doc.Database), pos.Pos);
            // A drift is chosen automatically only when exactly one face lies near the point.
            // Otherwise up to five candidates are listed, and the first candidate becomes the
            // default name in the prompt.
            if (near.Count == 1)
            {
                drift = near[0].Drift;
                doc.Editor.WriteMessage($"\n[ZALDELIA] Lò \"{drift.Name}\" (gương cuối cách {near[0].Distance:0.0} m).");
            }
            else
            {
                if (near.Count > 1)
                    doc.Editor.WriteMessage("\n[ZALDELIA] Gần nhiều lò: "
                                            + string.Join(", ", near.Take(5).Select(x => $"{x.Drift.Name} ({x.Distance:0.0} m)")) + ".");
                else doc.Editor.WriteMessage("\n[ZALDELIA] Không có gương lò nào gần điểm bấm — chọn tên lò.");
                var d = ChooseDrift(doc, near.Count > 0 ? near[0].Drift.Name : null);
                if (d == null) return;
                drift = d;
            }
        }

        var prev = drift.Faces.LastOrDefault();
        var prevPos = prev?.Pos ?? drift.Start;
        // The advance is measured from the last face, or from the start if there are no faces; a
        // pick less than 0.01 m away is rejected, e.g. 0.005 m.
        var move = (pos.Pos - prevPos).Length;
        if (move < 0.01) throw new UserException("Gương mới trùng vị trí gương trước.");

        // The suggested height falls back from the picked height to the previous face height, then
        // to the start height.
        var f = FaceDialog.Show(drift, pos.Pos, pos.H ?? prev?.H ?? drift.StartH, DateTime.Today);
        if (f == null) return;

        // The new face is appended at the end; the code treats the last face in the list as the
        // current face position.
        drift = drift with { Faces = [.. drift.Faces, f] };
        SurveyStore.SaveDrift(doc.Database, drift);
        var st = SurveySettings.Load();
        DriftDrawer.Draw(doc.Database, drift, st);
        C.LastDrift = drift.Name;
        C.RefreshDrifts(doc, drift.Name);
        // MonthToDate is given the index of the face just added, so its totals include this face.
        var (mtd, vi) = DriftMath.MonthToDate(drift, drift.Faces.Count - 1);
        C.Status = $"{drift.Name}: gương {f.Date:dd/MM/yyyy}, lũy kế {DriftMath.Chainages(drift).Last():0.0} m, {f.Vi} vì · tháng {f.Date:MM/yyyy}: {mtd:0.0} m, {vi} vì.";
        doc.Editor.WriteMessage("\n[ZALDELIA] " + C.Status + "\n");
        // Runs only after the drift with the new face has been saved and drawn.
        HoleThroughService.CheckAfterFace(doc, drift);
    }

    public static void EditFaces(Document doc)
    {
        var d = ChooseDrift(doc);
        if (d == null) return;
        // The dialog gets every other drift name; the current name is left out so that keeping it
        // unchanged is allowed.
        var names = C.Drifts.Select(x => x.Name).Where(n => !n.Equals(d.Name, StringComparison.OrdinalIgnoreCase)).ToList();
        var updated = FacesDialog.Show(d, names);
        if (updated == null) return;
        // Đổi tên: xóa hình cũ trước khi lưu.
        if (!updated.Name.Equals(d.Name, StringComparison.OrdinalIgnoreCase))
            DriftDrawer.Erase(doc.Database, d.Name);
        // The old name is passed so the stored record under that name is the one updated, even
        // after a rename.
        SurveyStore.SaveDrift(doc.Database, updated, d.Name);
        DriftDrawer.Draw(doc.Database, updated, SurveySettings.Load());
        C.RefreshDrifts(doc, updated.Name);
        C.Status = $"Đã lưu và vẽ lại lò \"{updated.Name}\" ({updated.Faces.Count} lần đo).";
    }

    public static void Redraw(Document doc, bool all)
    {
        var st = SurveySettings.Load();
        List<Drift> list;
        if (all) list = SurveyStore.ListDrifts(doc.Database);
        else
        {
            var d = ChooseDrift(doc);
            // A cancelled choice yields an empty list, so nothing is drawn and the status reports
            // 0 drifts.
            list = d == null ? [] : [d];
        }
        // Draw returns a piece count per drift, and these are summed for the status line.
        var pieces = list.Sum(x => DriftDrawer.Draw(doc.Database, x, st));
        C.Status = $"Đã vẽ lại {list.Count} lò ({pieces} đoạn).";
        doc.Editor.WriteMessage("\n[ZALDELIA] " + C.Status + "\n");
    }

    /// <summary>
    /// Works on the panel selection, not a prompt, and asks for confirmation before any change.
    /// </summary>
    public static void Delete(Document doc)
    {
        var sel = C.SelectedDrift;
        if (sel == null) throw new UserException("Chọn một lò trong bảng (mục Đường lò) trước.");
        if (!Dialogs.Ask("Xóa lò \"" + sel.Name + "\" và toàn bộ hình plugin đã vẽ cho lò này?\n\nHình vẽ tay trên bản đồ không bị động tới.")) return;
        // The drawn pieces are erased while the name is still known, then the stored record is
        // removed.
        DriftDrawer.Erase(doc.Database, sel.Name);
        SurveyStore.DeleteDrift(doc.Database, sel.Name);
        C.RefreshDrifts(doc);
        C.Status = "Đã xóa lò \"" + sel.Name + "\".";
    }

    public static void Zoom(Document doc)
    {
        var sel = C.SelectedDrift ?? throw new UserException("Chọn một lò trong bảng trước.");
        // The drift is re-read from the store so the zoom uses the saved axis, not the cached row.
        var d = SurveyStore.FindDrift(doc.Database, sel.Name) ?? throw new UserException("Chọn một lò trong bảng trước.");
        var axis = DriftMath.Axis(d);
        // The margin is five widths but at least 20 m, e.g. width 3 gives 20 m and width 6 gives
        // 30 m.
        var pad = Math.Max(d.Width * 5, 20);
        // In a paper layout (TileMode false) the view switches to Model first, so the zoom applies
        // to the plan.
        if (!doc.Database.TileMode) LayoutManager.Current.CurrentLayout = "Model";
        ViewHelper.ZoomTo(doc.Editor, Rect2.FromPoints(
            axis.Min(p => p.E) - pad, axis.Min(p => p.N) - pad, axis.Max(p => p.E) + pad, axis.Max(p => p.N) + pad));
    }

    /// <summary>
    /// Nine columns; the row arrays in Report and the column numbers in WriteExcel follow this
    /// order.
    /// </summary>
    public static string[] ReportHeader =>
        ["STT", "Tên lò", "Vỉa", "Mức", "Lũy kế đầu kỳ (m)", "Mét lò trong kỳ", "Số vì", "Lũy kế cuối kỳ (m)", "Ngày đo cuối"];

    public static void Report(Document doc)
    {
        var drifts = SurveyStore.ListDrifts(doc.Database);
        if (drifts.Count == 0) throw new UserException("Bản vẽ chưa có đường lò nào.");
        var r = DriftReportDialog.Show(drifts, DateTime.Today);
        if (r == null) return;
        // Each row gives nine strings in header order, with integers formatted invariantly so the
        // output does not depend on the machine's culture.
        var rows = r.Rows.Select(x => new[]
        {
            x.No.ToString(CultureInfo.InvariantCulture), x.Name, x.Seam, x.Level,
            VolumeService.F(x.StartC), VolumeService.F(x.Meters), x.Vi.ToString(CultureInfo.InvariantCulture),
            VolumeService.F(x.EndC), x.LastDate,
        }).ToList();
        // Dòng tổng cộng: tổng mét lò và số vì trong kỳ.
        rows.Add(["", "Tổng", "", "", "", VolumeService.F(r.Rows.Sum(x => x.Meters)), r.Rows.Sum(x => x.Vi).ToString(CultureInfo.InvariantCulture), "", ""]);

        if (r.Output == ReportOutput.Drawing)
        {
            // The corner is picked in UCS and moved to WCS before the table is inserted.
            var pr = doc.Editor.GetPoint("\nĐiểm chèn bảng mét lò (góc trên trái): ");
            if (pr.Status != PromptStatus.OK) return;
            VolumeService.InsertTable(doc, pr.Value.TransformBy(doc.Editor.CurrentUserCoordinateSystem),
                r.Title, ReportHeader, rows, SurveySettings.Load().TextHeight, "GC-TOA_DO");
            C.Status = $"Đã chèn bảng \"{r.Title}\" ({r.Rows.Count} lò, tổng {r.Rows.Sum(x => x.Meters):0.0} m).";
        }
        else
        {
            // Slashes in the title, such as a period written as MM/yyyy, are replaced because they
            // cannot appear in a file name.
            var dlg = new SaveFileDialog { Title = "Xuất bảng mét lò", FileName = r.Title.Replace("/", "-"), Filter = "Excel (*.xlsx)|*.xlsx" };
            if (dlg.ShowDialog() != true) return;
            // A file that cannot be written, such as one still open elsewhere, becomes a
            // UserException with the system message.
            try { WriteExcel(dlg.FileName, r); }
            catch (System.IO.IOException ex) { throw new UserException("Không ghi được file (đang mở trong Excel?): " + ex.Message); }
            C.Status = $"Đã xuất {System.IO.Path.GetFileName(dlg.FileName)} ({r.Rows.Count} lò).";
        }
        doc.Editor.WriteMessage("\n[ZALDELIA] " + C.Status + "\n");
    }

    /// <summary>Ghi bảng mét lò ra file Excel.</summary>
    public static void WriteExcel(string path, DriftReportDialog.Result r)
    {
        using var wb = new XLWorkbook();
        var ws = wb.AddWorksheet("Mét lò");
        // Row 1 holds the title merged across all header columns, row 2 stays empty, headers go in
        // row 3 and data starts at row 4.
        ws.Cell(1, 1).Value = r.Title;
        ws.Range(1, 1, 1, ReportHeader.Length).Merge().Style.Font.SetBold().Font.SetFontSize(13)
            .Alignment.SetHorizontal(XLAlignmentHorizontalValues.Left);
        for (var c = 0; c < ReportHeader.Length; c++) ws.Cell(3, c + 1).Value = ReportHeader[c];
        ws.Range(3, 1, 3, ReportHeader.Length).Style.Font.SetBold().Fill.SetBackgroundColor(XLColor.LightGray)
            .Alignment.SetWrapText(true);
        var row = 4;
        foreach (var x in r.Rows)
        {
            ws.Cell(row, 1).Value = x.No;
            ws.Cell(row, 2).Value = x.Name;
            ws.Cell(row, 3).Value = x.Seam;
            ws.Cell(row, 4).Value = x.Level;
            // Chainages and metres are stored as numbers rounded to 2 decimals, so Excel can still
            // sum them; the display format is set below.
            ws.Cell(row, 5).Value = Math.Round(x.StartC, 2);
            ws.Cell(row, 6).Value = Math.Round(x.Meters, 2);
            ws.Cell(row, 7).Value = x.Vi;
            ws.Cell(row, 8).Value = Math.Round(x.EndC, 2);
            ws.Cell(row, 9).Value = x.LastDate;
            row++;
        }
        // Tổng cộng bằng công thức để sửa số liệu là Excel tự cộng.
        ws.Cell(row, 2).Value = "Tổng";
        // For three drifts the data fills rows 4–6, row is 7, and the formulas are SUM(F4:F6) and
        // SUM(G4:G6).
        ws.Cell(row, 6).FormulaA1 = $"SUM(F4:F{row - 1})";
        ws.Cell(row, 7).FormulaA1 = $"SUM(G4:G{row - 1})";
        ws.Row(row).Style.Font.SetBold();
        ws.Range(3, 1, row, ReportHeader.Length).Style.Border.SetOutsideBorder(XLBorderStyleValues.Thin)
            .Border.SetInsideBorder(XLBorderStyleValues.Thin);
        // Columns E–H show one decimal, then column G is overridden to whole numbers; the order of
        // these two lines matters.
        ws.Columns(5, 8).Style.NumberFormat.Format = "0.0";
        ws.Column(7).Style.NumberFormat.Format = "0";
        ws.Columns().AdjustToContents();
        // After autofit, the name column is widened to at least 28 so long drift names stay
        // readable.
        ws.Column(2).Width = Math.Max(ws.Column(2).Width, 28);
        XlKit.Save(wb, path);
    }
}
