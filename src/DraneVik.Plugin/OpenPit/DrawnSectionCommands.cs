/*
 * Runs the drawn-section volume command as a loop around a dialog. It first settles which objects
 * to use: the pick set, else a fresh selection, else the whole drawing. It then loads the settings
 * stored in the drawing and computes a report before each showing of the dialog. Whatever settings
 * the dialog returns are saved back to the drawing every round. The chosen action then either
 * reopens the dialog (recompute, pick elevations, write labels, insert tables, export) or ends the
 * loop with a summary. `PickElevation` edits `Axes` in the shared `DrawnSettings`, so the next
 * pass picks up those values.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json.Serialization;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Runtime;
using DraneVik.Plugin.Core;
using DraneVik.Plugin.Features.OpenPit.Logic;
using DraneVik.Plugin.Features.OpenPit.UI;
using Microsoft.Win32;

namespace DraneVik.Plugin.Features.OpenPit
{
    /// <summary>
    /// ZALDELIA_LT_KLMCVE (v2.19): tính KL từ các mặt cắt VẼ SẴN, format bất kỳ.
    /// Lặp dialog: tính, đặt cao độ chuẩn, ghi diện tích, chèn bảng, xuất Excel.
    /// </summary>
    public class DrawnSectionCommands
    {
        /// <summary>
        /// `UsePickSet` keeps objects selected before the command starts, so `SelectImplied` can
        /// use them as the working set.
        /// </summary>
        [CommandMethod("ZALDELIA_LT_KLMCVE", CommandFlags.UsePickSet)]
        public void DrawnVolume()
        {
            CommandGuard.Run("ZALDELIA_LT_KLMCVE", (doc, ed) =>
            {
                // An empty or missing pick set falls back to an interactive selection.
                var implied = ed.SelectImplied();
                if (implied.Status != PromptStatus.OK || implied.Value.Count == 0)
                    implied = ed.GetSelection(new PromptSelectionOptions
                    {
                        MessageForAdding = "\nKhoanh vùng các mặt cắt vẽ sẵn (Enter = cả bản vẽ): "
                    });
                // Esc aborts the command. Any other non-OK status, such as Enter, leaves `ids`
                // null, which the prompt presents as "whole drawing".
                if (implied.Status == PromptStatus.Cancel) return;
                ObjectId[] ids = implied.Status == PromptStatus.OK ? implied.Value.GetObjectIds() : null;

                // A drawing with no saved settings gets its fill swell factor seeded from
                // `SwellMemory` rather than the loaded default.
                var s = DrawnSectionService.Load(doc.Database);
                if (!DrawnSectionService.HasSaved(doc.Database))
                    s.FillSwell = SwellMemory.ForNew(s.FillSwell, SwellMemory.Load());

                // DROPDOWN gợi ý (không bắt buộc — field tự do giữ nguyên cách nhập cũ); doc+model một lần vào dialog
                var r0 = DrawnSectionService.Layers(doc.Database, ids);
                var hatch = r0.Item1;
                var frame = r0.Item2;
                var sets = SectionService.List(doc.Database).Select(x => x.Name).ToList();

                DrawnReport rep = null;
                while (true)
                {
                    // lỗi tính không chặn dialog: báo lỗi, dialog giữ thông số
                    rep = null;
                    // A compute failure leaves `rep` null and passes the message to the dialog
                    // instead of ending the command.
                    string computeError = "";
                    try { rep = DrawnSectionService.Compute(doc.Database, ids, s); }
                    catch (UserException ex) { computeError = ex.Message; }
                    // The key is taken before the dialog opens so that a later comparison can tell
                    // whether the user changed the calculation inputs.
                    string key = DrawnSectionService.ComputeKey(s);
                    // A null `settings` means the dialog was cancelled. `computed` is the section
                    // name that `PickElevation` uses in its first prompt.
                    var (act, settings, computed) = DrawnSectionDialog.Show(s, rep, computeError, hatch, frame, sets);
                    if (settings == null) return;
                    s = settings;
                    // Settings are written under a document lock on every pass, whatever the
                    // action, because this code runs outside a locked context.
                    using (doc.LockDocument()) DrawnSectionService.Save(doc.Database, s);
                    // Actions that output results must use numbers matching the new settings, so a
                    // changed key forces a recompute before writing.
                    bool product = act == UI.DrawnAction.Ok || act == UI.DrawnAction.WriteLabels || act == UI.DrawnAction.InsertTable || act == UI.DrawnAction.Excel;
                    if (product && DrawnSectionService.ComputeKey(s) != key)
                    {
                        // thông số đã đổi trong dialog: tính lại theo số mới
                        try { rep = DrawnSectionService.Compute(doc.Database, ids, s); }
                        catch (UserException ex)
                        {
                            // The message is shown in every case. If the recompute fails on OK,
                            // the command then ends without the final summary; for the other
                            // actions, the dialog reopens with the new settings.
                            ed.WriteMessage("\n[ZALDELIA] Thông số mới không tính được: " + ex.Message);
                            if (act == UI.DrawnAction.Ok) return;
                            continue;
                        }
                        if (act != UI.DrawnAction.Ok) ed.WriteMessage("\n[ZALDELIA] Thông số đã đổi — đã tính lại theo thông số mới trước khi ghi.");
                    }
                    switch (act)
                    {
                        // The compute at the top of the loop does the actual recalculation.
                        case UI.DrawnAction.Recompute:
                            continue;
                        case UI.DrawnAction.PickElevation:
                            // `PickElevation` writes into `s.Axes`, so the settings are saved
                            // again before the dialog reopens.
                            PickElevation(ed, s, rep, computed);
                            using (doc.LockDocument()) DrawnSectionService.Save(doc.Database, s);
                            continue;
                        case UI.DrawnAction.WriteLabels:
                            // With no report, `break` leaves only the switch, so the `break` after
                            // it ends the loop and the command.
                            if (rep == null) break;
                            int w = DrawnSectionService.WriteLabels(doc, rep, s.TextHeight);
                            ed.WriteMessage($"\n[ZALDELIA] Đã ghi diện tích lên {w} mặt cắt (layer MC-GHI_CHU).");
                            continue;
                        case UI.DrawnAction.InsertTable:
                            // Tables and export also need at least one step, so an empty report
                            // ends the command the same way.
                            if (rep == null || rep.Steps.Count == 0) break;
                            var pr = ed.GetPoint("\nĐiểm đặt bảng khối lượng (góc trên trái): ");
                            if (pr.Status != PromptStatus.OK) continue;
                            // The picked point is converted from the current UCS to world
                            // coordinates before the tables are placed.
                            DrawnSectionService.InsertTables(doc, rep, s, pr.Value.TransformBy(ed.CurrentUserCoordinateSystem));
                            ed.WriteMessage("\n[ZALDELIA] Đã chèn bảng khối lượng từ mặt cắt vẽ sẵn (layer KL-BANG).");
                            continue;
                        case UI.DrawnAction.Excel:
                            if (rep == null || rep.Steps.Count == 0) break;
                            var dlg = new SaveFileDialog
                            {
                                Title = "Xuất Excel khối lượng mặt cắt vẽ sẵn",
                                Filter = "Excel (*.xlsx)|*.xlsx",
                                FileName = "KL mat cat ve san.xlsx"
                            };
                            // The save dialog opens in the drawing's folder only when the drawing
                            // has been saved under a name.
                            if (doc.IsNamedDrawing) dlg.InitialDirectory = Path.GetDirectoryName(doc.Name);
                            if (dlg.ShowDialog() == true)
                            {
                                DrawnSectionService.WriteExcel(dlg.FileName, rep, s);
                                ed.WriteMessage($"\n[ZALDELIA] Đã xuất {dlg.FileName}.");
                            }
                            continue;
                    }
                    break; // OK / Esc: xong
                }
                // The first of the note lines is skipped, and the remaining lines are printed
                // after the totals.
                if (rep != null)
                {
                    ed.WriteMessage($"\n[ZALDELIA] Mặt cắt vẽ sẵn: {rep.Rows.Count} mặt cắt, đào {VolumeService.N(rep.Cut)} m³, đắp {VolumeService.N(rep.Fill)} m³.");
                    foreach (string line in DrawnSectionService.NoteLines(s, rep).Skip(1)) ed.WriteMessage("\n  " + line);
                    ed.WriteMessage("\n");
                }
            });
        }

        private static readonly System.Globalization.CultureInfo Inv = System.Globalization.CultureInfo.InvariantCulture;

        /// <summary>
        /// Đặt cao độ chuẩn (v2.19.2): bấm một điểm đã biết cao độ trên một mặt cắt, gõ cao độ.
        /// Mặt cắt CÙNG HÀNG (khoảng chồng theo Y ≥ nửa chiều cao mặt cắt thấp hơn): hỏi "Hang" — đặt luôn cùng cao độ chuẩn.
        /// </summary>
        private static void PickElevation(Editor ed, DrawnSettings s, DrawnReport rep, string name)
        {
            // Without computed rows there is no section to attach an elevation to.
            if (rep == null || rep.Rows.Count == 0) return; // chưa tính được thì bỏ qua
            while (true)
            {
                // `AllowNone` makes Enter return `None`, which ends the picking loop.
                var pr = ed.GetPoint(new PromptPointOptions($"\nBấm một điểm đã biết cao độ trên mặt cắt{(name != null ? " " + name : "")} (Enter = xong): ") { AllowNone = true });
                if (pr.Status != PromptStatus.OK) return;
                var q = pr.Value.TransformBy(ed.CurrentUserCoordinateSystem);
                // A section is chosen when the point lies in its box widened by 5 in X and 20 in
                // Y; otherwise the section whose box centre is nearest by X+Y distance is used.
                // For example, a point at X=104 still hits a box with R=100. `First()` always has
                // a row to return because of the empty check at the top.
                var row = rep.Rows.FirstOrDefault(r => q.X >= r.Box.L - 5 && q.X <= r.Box.R + 5 && q.Y >= r.Box.B - 20 && q.Y <= r.Box.T + 20)
                          ?? rep.Rows.OrderBy(r => Math.Abs(q.X - (r.Box.L + r.Box.R) / 2) + Math.Abs(q.Y - (r.Box.B + r.Box.T) / 2)).First();
                var pd = ed.GetDouble(new PromptDoubleOptions($"\nCao độ điểm vừa bấm ({row.Name}, m)") { AllowNone = false });
                if (pd.Status != PromptStatus.OK) return;
                // A section that already has an axis keeps its scale; otherwise the scale is 1.
                double height = row.Axis?.A ?? 1; // mốc đã có giữ hệ số cũ; chưa có mốc thì hệ số 1
                // Only the offset is solved so that the picked point maps to the typed value. For
                // example, Y=250, a typed 120 and scale 1 give an offset of −130, so y_local = Y −
                // 130.
                double intercept = pd.Value - height * q.Y;
                s.Axes[row.Name] = new[] { height, intercept };
                // mặt cắt CÙNG HÀNG với mặt cắt vừa đặt — trừ mốc "thước" (chênh đo tay, không tự lan)
                var sameRow = rep.Rows.Where(r => r != row && r.AxisSource != "thước"
                      && Math.Min(r.Box.T, row.Box.T) - Math.Max(r.Box.B, row.Box.B) >= 0.5 * Math.Min(r.Box.T - r.Box.B, row.Box.T - row.Box.B)).ToList();
                // Sections count as the same row when their vertical overlap is at least half the
                // height of the shorter one. For example, boxes 0–40 and 25–85 overlap by 15,
                // which is less than half of 40, so they are not in the same row. Sections whose
                // source is "thước" are never included.
                if (sameRow.Count > 0)
                {
                    // The prompt names at most four of the matching sections and adds an ellipsis
                    // for the rest.
                    var pk = new PromptKeywordOptions($"\nÁp cùng cao độ chuẩn cho {sameRow.Count} mặt cắt cùng hàng ({string.Join(", ", sameRow.Take(4).Select(r => r.Name))}{(sameRow.Count > 4 ? "…" : "")}) [Hang/Mot]: ", "Hang Mot") { AllowNone = true };
                    pk.Keywords.Default = "Hang";
                    var pk2 = ed.GetKeywords(pk);
                    // Esc stops picking, but the axis already stored for the picked section stays
                    // in the settings.
                    if (pk2.Status == PromptStatus.Cancel) return;
                    // Choosing "Mot" clears the list so that the message after it reports only the
                    // single section.
                    if (pk2.Status == PromptStatus.None || pk2.StringResult == "Hang") // Enter = Hang
                        foreach (var r in sameRow) s.Axes[r.Name] = new[] { height, intercept };
                    else sameRow.Clear();
                }
                ed.WriteMessage($"\n  Đã đặt cao độ chuẩn: {row.Name}" + (sameRow.Count > 0 ? $" + {sameRow.Count} mặt cắt cùng hàng" : "") + ". Bấm mặt cắt hàng khác, Enter để xong.");
                // After the first point, the prompt no longer names a particular section.
                name = null; // sau điểm đầu: chỉ nhắc chung
            }
        }
    }

    /// <summary>
    /// Tham số của chế độ mặt cắt vẽ sẵn.
    /// </summary>
    public sealed class DrawnSettings
    {
        /// <summary>Cách lấy khoảng cách giữa các mặt cắt liền nhau.</summary>
        public DrawnDistance Mode { get; set; }
        public double EdgeHead { get; set; }
        public double EdgeTail { get; set; }
        /// <summary>Đuôi tính như đầu ở đoạn cuối tuyến (mặc định tắt).</summary>
        public bool CloseTail { get; set; } = false;
        public string BeforeLayer { get; set; } = "DauKy";
        public string AfterLayer { get; set; } = "CuoiKy";
        public string NamePattern { get; set; } = "Mặt cắt {N}; MC {N}";
        /// <summary>Layer khung mặt cắt, mặc định rỗng (v2.19.5).</summary>
        public string FrameLayer { get; set; } = "";
        /// <summary>Layer hatch mặt cắt.</summary>
        public List<string> HatchLayers { get; set; } = new List<string>();
        /// <summary>Hatch (layer) → hệ số của hatch đó.</summary>
        public Dictionary<string, double> Density { get; set; } = new Dictionary<string, double>();
        public double Step { get; set; } = 10;
        /// <summary>Chỉ tính các mặt cắt trong bộ này (tuyến); rỗng = cả bản vẽ.</summary>
        public string SectionSet { get; set; } = "";
        public double FillSwell { get; set; }
        public bool Levels { get; set; }
        public double LevelBase { get; set; }
        public double LevelStep { get; set; } = 10;

        /// <summary>Khoảng biết tay từng cặp (v2.19.4): key "&lt;before.Key&gt;|&lt;after.Key&gt;" → khoảng giữa hai mặt cắt liền nhau.</summary>
        public Dictionary<string, double> Distances { get; set; } = new Dictionary<string, double>();
        /// <summary>Phương pháp thể tích (v2.19.6).</summary>
        public SectionVolumeMethod Method { get; set; } = SectionVolumeMethod.Auto;
        public CustomVolumeFormula Formula { get; set; } = new CustomVolumeFormula();

        /// <summary>Mốc riêng của mặt cắt (v2.19.3): tên → [hệ số, cắt] cho y_local = hệ số*y_autocad + cắt.</summary>
        public Dictionary<string, double[]> Axes { get; set; } = new Dictionary<string, double[]>();
        /// <summary>Chiều cao chữ ghi diện tích.</summary>
        public double TextHeight { get; set; } = 2;

        /// <summary>
        /// A fill swell factor of zero or below is treated as 1, so net volumes stay unscaled.
        /// </summary>
        [JsonIgnore]
        public double NetK => FillSwell > 0 ? FillSwell : 1.0;
        /// <summary>
        /// `Calc` is the normalised method, and the head and tail widths below are based on it
        /// rather than on `Method`.
        /// </summary>
        [JsonIgnore]
        public SectionVolumeMethod Calc => SectionVolumeMethods.Normalize(Method, Formula);
        /// <summary>Vùng đầu: EdgeHead khi phương pháp Auto, ngược lại 0.</summary>
        [JsonIgnore]
        public double HeadH => Calc == SectionVolumeMethod.Auto ? EdgeHead : 0;
        /// <summary>
        /// Like `HeadH`, the tail width is `EdgeTail` only under the Auto method and 0 otherwise.
        /// </summary>
        [JsonIgnore]
        public double TailH => Calc == SectionVolumeMethod.Auto ? EdgeTail : 0;
    }
}
