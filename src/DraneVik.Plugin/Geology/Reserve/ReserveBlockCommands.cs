/*
 * Runs the geological-block reserve command for the drawing's linked project, keeping block
 * settings in a state object that persists across dialog rounds. Each round syncs blocks for the
 * first seam, shows the dialog with pending notes, and saves settings whatever the result. Pick
 * selects closed polylines to add as blocks and reopens the dialog. Draw leaves the loop to label
 * blocks, optionally insert a table and report. Any other action only reports and ends. Both the
 * dialog and the final steps compute rows through one local function that takes the document lock.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Runtime;
using DraneVik.Plugin.Core;
using DraneVik.Plugin.Features.Geology;
using DraneVik.Plugin.Features.Geology.Reserve.Logic;
using DraneVik.Plugin.Features.Geology.Reserve.UI;
using DraneVik.Plugin.Features.Geology.Logic;
using DraneVik.Plugin.Features.OpenPit;
using DraneVik.Plugin.Features.OpenPit.Logic;
using DraneVik.Plugin.Features.Geology.Reserve;

namespace DraneVik.Plugin.Features.Geology.Reserve;

/// <summary>Phương pháp khối địa chất: trữ lượng/phần trăm/cấp/chất lượng.</summary>
public class ReserveBlockCommands
{
    [CommandMethod("ZALDELIA_DC_TRULUONG")]
    public void Reserve() => CommandGuard.Run("ZALDELIA_DC_TRULUONG", (doc, ed) =>
    {
        var (p, dwg) = ReserveCommands.Linked(doc);
        var rocks = GeologyService.LoadRocks();
        var db = doc.Database;
        var seams = GeologyService.SeamNames(p, rocks);
        // Only the first seam is used for syncing and for picked blocks, and an empty string when
        // there is none.
        string seam = seams.FirstOrDefault() ?? "";
        var st = ReserveBlockService.Load(db);
        // Notes collect messages for the next dialog display and are cleared right after it.
        var note = new List<string>();

        // Passed to the dialog as a callback, so each call takes its own lock.
        List<ReserveRow> Compute(ReserveSettings s)
        {
            using var _lock = doc.LockDocument();
            return ReserveBlockService.Compute(doc, p, rocks, s);
        }
        void Excel(string file, List<ReserveRow> rows)
            => ReserveBlockService.WriteExcel(file, rows, p.Indicators, Title(p));

        while (true)
        {
            note.AddRange(ReserveBlockService.Sync(db, st, seam));
            if (st.Blocks.Count == 0)
                note.Add($"Chưa có khối: vẽ polyline kín ranh giới khối trên layer " +
                    $"{st.Layer} (ZALDELIA tự nhận) hoặc bấm \"Chọn thêm khối trên bản vẽ…\".");
            var act = ReserveBlockDialog.Show(st, seams, Compute, Excel,
                System.IO.Path.GetFileName(dwg), note);
            note.Clear();
            // Settings are saved after every dialog close, before the action is handled.
            using (doc.LockDocument()) ReserveBlockService.Save(db, st);
            if (act == ReserveAction.Draw) break;
            // Any action other than Draw or Pick reports the results and ends without labels or a
            // table.
            if (act != ReserveAction.Pick)
            {
                Report(ed, Compute(st));
                return;
            }
            var psr = ed.GetSelection(new PromptSelectionOptions
            {
                MessageForAdding = "\nChọn các polyline kín làm ranh giới khối trữ lượng (Enter = xong)",
            }, new SelectionFilter(new[] { new TypedValue(0, "LWPOLYLINE,POLYLINE") }));
            if (psr.Status == PromptStatus.OK)
            {
                var (added, skipped) = ReserveBlockService.AddPicked(db, st, psr.Value.GetObjectIds(), seam);
                note.Add($"Đã thêm {added} khối" + (skipped > 0
                    ? $", bỏ qua {skipped} đường (không kín hoặc đã có)." : "."));
                using (doc.LockDocument()) ReserveBlockService.Save(db, st);
            }
        }

        // Rows are computed once after the loop and reused for labels, table and report, so all
        // three show the same figures.
        var rows0 = Compute(st);
        int drawn = ReserveBlockService.DrawLabels(doc, rows0, st);
        ed.WriteMessage($"\n[ZALDELIA] Ghi nhãn {drawn} khối trữ lượng (layer DC-KHOI_TRU_LUONG_CHU).");
        var pr = ed.GetPoint(new PromptPointOptions(
            "\nĐiểm đặt bảng trữ lượng (góc trên trái, Enter = không chèn bảng): ") { AllowNone = true });
        // AllowNone lets Enter return a status other than OK, in which case no table is inserted.
        if (pr.Status == PromptStatus.OK)
        {
            // GetPoint trả toạ độ UCS hiện hành; bản vẽ cần WCS.
            var wcs = pr.Value.TransformBy(ed.CurrentUserCoordinateSystem);
            ReserveBlockService.InsertTable(doc, wcs, rows0, st, Title(p));
        }
        Report(ed, rows0);
    });

    /// <summary>
    /// The trimmed project name is appended after a dash only when it is not blank.
    /// </summary>
    private static string Title(GeoProject p)
        => "BẢNG TÍNH TRỮ LƯỢNG THEO PHƯƠNG PHÁP KHỐI ĐỊA CHẤT"
         + (p.Name.Trim().Length > 0 ? " — " + p.Name.Trim() : "");

    private static void Report(Editor ed, IReadOnlyList<ReserveRow> rows)
    {
        // A missing dip or thickness prints "?", and a missing tonnage prints the row's problems
        // joined by "; ".
        foreach (var r in rows)
            ed.WriteMessage($"\n  {r.Block.Name} ({r.Block.Seam}, cấp {r.Block.Category}): " +
                $"S bằng {VolumeService.F(r.PlanArea)} m², α {r.DipUsed?.ToString("0.0") ?? "?"}°, " +
                $"m {r.ThicknessUsed?.ToString("0.00") ?? "?"} m, Q {(r.Tonnes is { } q ? VolumeService.N(q) + " t" : "chưa tính được — " + string.Join("; ", r.Problems))}");
        // From the totals, only the per-seam "Cộng" rows and the grand "Tổng" row are printed.
        foreach (var t in ReserveCalc.Totals(rows).Where(t => t.Category == "Cộng" || t.Seam == "Tổng"))
            ed.WriteMessage($"\n[ZALDELIA] {(t.Seam == "Tổng" ? "Tổng cộng" : "Vỉa " + t.Seam)}: {t.Blocks} khối, " +
                $"V {VolumeService.N(t.Volume)} m³, Q {VolumeService.N(t.Tonnes)} t.");
        ed.WriteMessage("\n");
    }
}
