/*
 * Runs the periodic open-pit acceptance as a loop around a dialog. It first loads the stored
 * history or seeds a new record, then acts on each action the dialog returns. A zone pick measures
 * rock inside a closed polyline and stores it on one equipment row. Table insertion computes the
 * acceptance and places the tables at a picked point. The record and loaded name carry across
 * iterations, and history is re-read after each dialog because its save and delete callbacks write
 * to the drawing.
 */
using System;
using System.IO;
using System.Linq;
using DraneVik.Plugin.Core;
using DraneVik.Plugin.Features.OpenPit.Logic;
using DraneVik.Plugin.Features.OpenPit.UI;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.ApplicationServices.Core;
using Application = Autodesk.AutoCAD.ApplicationServices.Core.Application;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Runtime;

namespace DraneVik.Plugin.Features.OpenPit;

public class AcceptanceCommands
{
    [CommandMethod("ZALDELIA_LT_NGHIEMTHU")]
    public void Accept()
    {
        CommandGuard.Run("ZALDELIA_LT_NGHIEMTHU", ed =>
        {
            Document doc = Application.DocumentManager.MdiActiveDocument;
            Database db = doc.Database;

            var surfaces = SurfaceStore.List(db);
            // A base and an end surface must both exist before anything else runs; with fewer, the
            // command stops and its message names the surface-creation command.
            if (surfaces.Count < 2) throw new UserException("Cần ít nhất 2 bề mặt (đầu năm và hiện trạng " +
                "cuối kỳ) để nghiệm thu — tạo bằng ZALDELIA_LT_TAO.");
            var surfaceNames = surfaces.Select(d => d.Name).ToList();

            var history = AcceptanceService.List(db);
            AcceptanceRecord current;
            string? loaded;
            if (history.Count > 0)
            {
                // Resumes from the record with the latest PeriodEnd. The dialog edits a clone of
                // it, and loaded keeps its name.
                var last = history.OrderBy(r => r.PeriodEnd).Last();
                current = last.Clone();
                loaded = last.Name;
            }
            else
            {
                // With no history, the surfaces come from the last volume request and the signers
                // from the volume-check defaults.
                var req = VolumeService.LoadLast(db);
                var defaultSigners = VolumeCheckService.LoadSigners();
                current = new AcceptanceRecord
                {
                    BaseSurface = req.Before,
                    EndSurface = req.After,
                    Signers = new VolumeSigners
                    {
                        Calculator = defaultSigners.Calculator,
                        Checker = defaultSigners.Checker,
                    },
                };
                // The first period defaults to the previous month: run in March, it gives Period 2
                // of the same year; run in January, it gives Period 12 of the prior year.
                var firstPeriodEnd = DateTime.Today.AddMonths(-1);
                current.Year = firstPeriodEnd.Year;
                current.Period = firstPeriodEnd.Month;
                // MeasureDate is assigned only after Year and Period, taking PeriodEnd as it
                // stands at that point.
                current.MeasureDate = current.PeriodEnd;
                loaded = null;
            }

            // File name of the drawing, for display.
            string dwgName = Path.GetFileName(doc.Name);

            while (true)
            {
                // Whole-area measurement passes an empty handle, whereas zone picks pass the
                // polyline handle. The save and delete callbacks lock the document before writing
                // to its database.
                var d = AcceptanceDialog.Show(history, current, loaded, surfaceNames, dwgName,
                    measure: (baseSurface, endSurface) => AcceptanceService.Measure(doc,
                        baseSurface, endSurface, ""),
                    save: (rec, old) =>
                    {
                        using (doc.LockDocument()) AcceptanceService.Save(db, rec, old);
                    },
                    delete: name =>
                    {
                        using (doc.LockDocument()) AcceptanceService.Delete(db, name);
                    },
                    out var action);
                // Keep the dialog's edits and loaded name for the next pass. History is reloaded
                // because the callbacks may have saved or deleted records.
                current = d.Current;
                loaded = d.LoadedName;
                history = AcceptanceService.List(db);

                switch (action)
                {
                    case AcceptanceAction.PickZone:
                        // The dialog is closed for the pick and re-shows on the next iteration.
                        if (d.ZoneRow < 0 || d.ZoneRow >= current.Equipment.Count) return;
                        var pick = ed.GetEntity(
                            ClosedCurve.Options($"\nChọn polyline kín khu làm việc của {current.Equipment[d.ZoneRow].Name}: "));
                        if (pick.Status != PromptStatus.OK) break;   // Escape keeps the previous zone
                        // Reject open polylines up front: ClosedCurve.Xy yields null for them.
                        if (ClosedCurve.Xy(db, pick.ObjectId) == null)
                        {
                            ed.WriteMessage("\n[ZALDELIA] Đường vừa chọn không phải polyline KÍN — không dùng được. " +
                                "Chọn lại đường kín (PEDIT → Close nếu cần).\n");
                            break;
                        }
                        // The zone is measured from the start surface when set, else from the base surface.
                        var zoneBase = !string.IsNullOrEmpty(current.StartSurface)
                            ? current.StartSurface : current.BaseSurface;
                        try
                        {
                            // Passing the picked handle limits the measurement to the inside of
                            // that polyline, between zoneBase and the end surface.
                            var zv = AcceptanceService.Measure(doc, zoneBase, current.EndSurface,
                                pick.ObjectId.Handle.ToString());
                            var eq = current.Equipment[d.ZoneRow];
                            // Separate and ZoneHandle record that this row now has its own zone
                            // and which polyline that zone is.
                            eq.Measured = AcceptanceService.RockIn(zv);
                            eq.Separate = true;
                            eq.ZoneHandle = pick.ObjectId.Handle.ToString();
                            ed.WriteMessage($"\n[ZALDELIA] {eq.Name}: đất đá trong khu ({zoneBase} → " +
                                $"{current.EndSurface}) = {VolumeService.N(eq.Measured)} m³" +
                                (zv.Grid.ClassCut != null ? " (phần trong KH năm)" : "") + ".\n");
                        }
                        catch (UserException ex) { ed.WriteMessage("\n[ZALDELIA] Không đo được khu riêng: " + ex.Message + "\n"); }
                        break;

                    case AcceptanceAction.InsertTable:
                        var pt = ed.GetPoint("\nChọn điểm đặt bảng tính nghiệm thu (góc trên trái): ");
                        if (pt.Status == PromptStatus.OK)
                        {
                            // Text height comes from the last volume request, the same source used
                            // to seed new records.
                            var th = VolumeService.LoadLast(doc.Database).TableTextHeight;
                            // The picked point is in the current UCS and is transformed to world
                            // coordinates before the tables are built from the computed
                            // acceptance.
                            AcceptanceService.InsertTables(doc, current, AcceptanceCalc.Compute(current),
                                pt.Value.TransformBy(ed.CurrentUserCoordinateSystem), th);
                            ed.WriteMessage($"\n[ZALDELIA] Đã chèn bảng tính nghiệm thu \"{current.Name}\" + dòng ký " +
                                $"(layer KL-BANG, cao chữ {th:0.##} m — đổi ở ô Cao chữ bảng của hộp Khối lượng).\n");
                        }
                        break;

                    default:
                        // Any other action ends the command.
                        return;
                }
            }
        });
    }
}
