/*
 * Implements four AutoCAD commands that work on the geology project linked to the drawing and on
 * the geological section frames drawn in it. The level-map command loads the project and rock
 * table and lets a dialog choose a seam and a level range. It then cuts the roof and/or floor TIN
 * at each level, draws the lines and can place a table or write a spreadsheet. The fault command
 * loops over a dialog and saves the project after every pass, until the user draws the symbols or
 * closes the dialog. The other two commands copy rock fills from one section frame to another and
 * project section boundaries onto the plan. Both store their dialog options in the drawing before
 * any work starts.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Runtime;
using DraneVik.Plugin.Core;
using DraneVik.Plugin.Features.Geology.Logic;
using DraneVik.Plugin.Features.Geology.Mapping.UI;
using DraneVik.Plugin.Features.OpenPit;
using DraneVik.Plugin.Features.OpenPit.Logic;
using DraneVik.Plugin.Features.Geology.Reserve;
using Microsoft.Win32;
using Application = Autodesk.AutoCAD.ApplicationServices.Core.Application;

namespace DraneVik.Plugin.Features.Geology.Mapping;

/// <summary>Bản đồ địa chất: đứt gãy trên bình đồ (lưu trong dự án),
/// bình đồ mức vỉa (mức 1, 2… m) và "rã" mặt cắt địa chất ngược lên bình đồ — chiếu mọi mặt cắt / theo 1 mức / lấy mặt đất lộ vỉa.</summary>
public class MappingCommands
{
    /// <summary>
    /// Opens the linked project and rejects it if it has no boreholes. If the returned path differs
    /// from the stored link (ignoring case), the drawing is re-linked; an empty path leaves the
    /// link unchanged. The fault command calls OpenLinked directly, so it does not require
    /// boreholes.
    /// </summary>
    private static (GeoProject p, string linked) Project(Document doc)
    {
        var (p, linked, _) = GeologyCommands.OpenLinked(doc);
        if (p.Holes.Count == 0)
            throw new UserException("Bản vẽ chưa có dự án địa chất có lỗ khoan — gõ ZALDELIA_DC_LOKHOAN để nhập lỗ khoan.");
        if (linked.Length > 0 && !string.Equals(linked, GeologyService.LinkedPath(doc), StringComparison.OrdinalIgnoreCase))
            GeologyService.Link(doc, linked);
        return (p, linked);
    }

    /// <summary>
    /// The saved style fills the dialog, and the chosen options are written back before slicing, so
    /// the next run starts from them even if this run draws nothing.
    /// </summary>
    [CommandMethod("ZALDELIA_DC_BINHDOMUC")]
    public void LevelMap() => CommandGuard.Run("ZALDELIA_DC_BINHDOMUC", (doc, ed) =>
    {
        var (p, _) = Project(doc);
        var rocks = GeologyService.LoadRocks();
        var seamNames = GeologyService.SeamNames(p, rocks);
        if (seamNames.Count == 0) throw new UserException("Dự án chưa có lỗ khoan nào gặp vỉa.");
        var style = MappingService.LoadLevelStyle(doc.Database);
        var opt = LevelPlanDialog.Show(style, seamNames,
            seam =>
            {
                var parts = new List<string>();
                foreach (var side in new[] { SeamSide.Roof, SeamSide.Floor })
                {
                    var sname = SeamSurface.SurfaceName(seam, side);
                    var has = SurfaceStore.List(doc.Database).Any(d =>
                        string.Equals(d.Name, sname, StringComparison.OrdinalIgnoreCase));
                    parts.Add((side == SeamSide.Roof ? "Vách" : "Trụ") + ": "
                              + (has ? "bề mặt " + sname : "chưa có bề mặt — dựng tạm TIN từ lỗ khoan"));
                }
                return string.Join(" · ", parts);
            },
            (seam, step) =>
            {
                var zs = new[] { SeamSide.Roof, SeamSide.Floor }
                    .SelectMany(s => SeamSurface.HolePoints(p, rocks, seam, s).Select(q => q.Z)).ToList();
                return LevelPlan.RangeFor(zs, step);
            });
        // A null result means the dialog was cancelled, so nothing is saved or drawn.
        if (opt == null) return;
        using (doc.LockDocument()) MappingService.SaveLevelStyle(doc.Database, opt);
        // One level list is shared by both sides, so roof and floor lines and the summary rows
        // refer to the same elevations.
        var levels = LevelPlan.Levels(opt.From, opt.To, opt.Step);
        var lines = new List<LevelLine>();
        var notes = new List<string>();
        // A side with no TIN is reported and skipped, so the other side can still be drawn. Its
        // source note is kept in both cases and appears in the message, the table footer and the
        // spreadsheet.
        foreach (var side in opt.SideList())
        {
            var (tin, note) = MappingService.SeamTin(doc, p, rocks, opt.Seam, side);
            notes.Add(SeamSurface.SideName(side) + ": " + note);
            if (tin == null)
            {
                ed.WriteMessage("\n[ZALDELIA] Không có bề mặt " + SeamSurface.SideName(side) + " vỉa " + opt.Seam + ": " + note);
                continue;
            }
            lines.AddRange(LevelPlan.Slice(tin, levels, side));
        }
        var (drawn, total) = MappingService.DrawLevels(doc, opt.Seam, lines, opt);
        var summary = LevelPlan.Summary(levels, lines);
        ed.WriteMessage($"\n[ZALDELIA] Bình đồ mức vỉa {opt.Seam}: {levels.Count} mức ({MappingService.Lv(levels.First())} … "
                        + $"{MappingService.Lv(levels.Last())}, bước {opt.Step:0.##} m), "
                        + $"{drawn} đường, {total} nhãn — layer DC-BINH_DO_MUC, DC-BINH_DO_MUC_CHU. "
                        + $"Nguồn: {string.Join("; ", notes)}.");
        // Only levels where at least one roof or floor piece was found get a line in the per-level
        // listing.
        foreach (var s in summary.Where(x => x.RoofParts + x.FloorParts > 0))
            ed.WriteMessage($"\n  Mức {MappingService.Lv(s.Level)}: vách {s.RoofLength:0.0} m ({s.RoofParts} đoạn), "
                            + $"trụ {s.FloorLength:0.0} m ({s.FloorParts} đoạn)");
        if (opt.Table)
        {
            // Pressing Enter returns a status other than OK, which skips inserting the table.
            var pr = ed.GetPoint(new PromptPointOptions("\nĐiểm đặt bảng theo mức (Enter = không chèn): ") { AllowNone = true });
            if (pr.Status == PromptStatus.OK)
            {
                // Objects tagged with this seam's key are cleared first, and the same key tags the
                // new table, so a rerun replaces the earlier table for the seam instead of adding
                // a second one.
                using (doc.LockDocument())
                    DrawHelper.Clear(doc.Database, "DCBDM|BANG|" + opt.Seam);
                // The picked point is in UCS and is converted to world coordinates before the
                // table is placed.
                VolumeService.InsertTable(doc, pr.Value.TransformBy(ed.CurrentUserCoordinateSystem), "BÌNH ĐỒ MỨC CAO VỈA " + opt.Seam,
                    MappingService.LevelHeader, MappingService.LevelRows(summary), opt.TextHeight, "DC-BINH_DO_MUC_CHU",
                    "Đường vỉa trên mức = giao bề mặt vách / trụ vỉa (TIN nội suy tuyến tính qua lỗ khoan) với mặt phẳng z = mức. "
                    + string.Join("; ", notes), "DCBDM|BANG|" + opt.Seam);
            }
        }
        if (opt.Excel)
        {
            // The spreadsheet is written only when the save dialog returns true; cancelling skips
            // the export without a message.
            var dlg = new SaveFileDialog { Title = "Xuất Excel bình đồ mức", Filter = "Excel (*.xlsx)|*.xlsx", FileName = "Binh do muc " + opt.Seam + ".xlsx" };
            if (dlg.ShowDialog() == true)
            {
                MappingService.WriteLevelExcel(dlg.FileName, opt.Seam, summary, string.Join("; ", notes));
                ed.WriteMessage("\n[ZALDELIA] Đã xuất " + dlg.FileName + ".");
            }
        }
        ed.WriteMessage("\n  Bề mặt vỉa là nội suy giữa các lỗ khoan — kiểm và chỉnh theo hiểu biết vỉa (đứt gãy, vát vỉa).\n");
    });

    /// <summary>
    /// Each pass shows the dialog with the current text height and the messages from the previous
    /// pick. The project is saved as soon as the dialog returns, whatever the action. A trace
    /// picked in this pass is therefore saved when the dialog next returns.
    /// </summary>
    [CommandMethod("ZALDELIA_DC_DUTGAY")]
    public void Faults() => CommandGuard.Run("ZALDELIA_DC_DUTGAY", (doc, ed) =>
    {
        var (p, linked, _) = GeologyCommands.OpenLinked(doc);
        // A linked project file is required because faults are saved to that path after every
        // pass.
        if (linked.Length == 0) throw new UserException("Bản vẽ chưa có dự án địa chất (.thgdc) — gõ ZALDELIA_DC_LOKHOAN tạo / mở dự án trước (đứt gãy lưu trong dự án).");
        // The text height starts at 2.5 and carries over between passes, updated from whatever the
        // dialog returns.
        var h = 2.5;
        var picks = new List<string>();
        while (true)
        {
            var (action, h2, _) = FaultDialog.Show(p, Path.GetFileName(linked), h, picks);
            h = h2;
            // Messages are cleared once they have been shown, so each pick message appears in
            // exactly one dialog pass.
            picks.Clear();
            GeologyService.Save(linked, p);
            switch (action)
            {
                case FaultAction.DrawSymbols:
                {
                    var n = MappingService.DrawFaultSymbols(doc, p.Faults, h);
                    ed.WriteMessage($"\n[ZALDELIA] Đã vẽ ký hiệu {n} đứt gãy lên bình đồ (layer DC-DUT_GAY). "
                                    + $"Vẽ lại mặt cắt (ZALDELIA_DC_MATCAT) để có đường đứt gãy trên mặt cắt.\n");
                    return;
                }
                // PickTrace always returns a message, also on cancel, and that message is shown in
                // the next dialog pass.
                case FaultAction.PickTrace:
                    picks.Add(PickTrace(doc, ed, p));
                    break;
                case FaultAction.DrawOnSection:
                    DrawOnSection(doc, ed, h);
                    break;
                default:
                    ed.WriteMessage($"\n[ZALDELIA] Dự án {linked}: {p.Faults.Count} đứt gãy. "
                                    + $"Vẽ lại mặt cắt địa chất (ZALDELIA_DC_MATCAT) để cập nhật đường đứt gãy.\n");
                    return;
            }
        }
    });

    /// <summary>
    /// Adds or replaces a fault from a picked curve. Every exit returns a status message instead of
    /// throwing, so a cancelled prompt just returns to the fault dialog.
    /// </summary>
    private static string PickTrace(Document doc, Editor ed, GeoProject p)
    {
        var ent = new PromptEntityOptions("\nChọn đường (polyline / line / spline) là vết đứt gãy trên bình đồ: ");
        ent.SetRejectMessage("\nChỉ chọn đường.");
        ent.AddAllowedClass(typeof(Curve), false);
        var res = ed.GetEntity(ent);
        if (res.Status != PromptStatus.OK) return "Đã huỷ chọn vết đứt gãy.";
        var trace = Reserve.ReserveCommands.Shape(doc.Database, res.ObjectId);
        // Fewer than two vertices cannot form a trace, so the curve is refused.
        if (trace == null || trace.Count < 2) return "Đường đã chọn không dùng được làm vết.";
        // Cao độ tham chiếu mặc định = Elevation của polyline nếu có, không thì trung bình cao độ hai đầu đường.
        double Zdefault = 0;
        using (var tr = doc.Database.TransactionManager.StartOpenCloseTransaction())
        {
            if (tr.GetObject(res.ObjectId, OpenMode.ForRead) is Curve c)
                Zdefault = c is Polyline pl ? pl.Elevation : (c.StartPoint.Z + c.EndPoint.Z) / 2;
            tr.Commit();
        }
        // The entity handle links the fault to its drawing curve. Picking the same curve again
        // finds the earlier record, offers its name, elevation and dip as defaults, and keeps its
        // Kind, Throw and Note.
        var handle = res.ObjectId.Handle.ToString();
        var existing = p.Faults.FirstOrDefault(f => f.Handle == handle);
        // A new fault gets the next number by count: with 3 faults stored, the default name is
        // "f.4".
        var defName = existing?.Name ?? "f." + (p.Faults.Count + 1);
        var nameRes = ed.GetString(new PromptStringOptions($"\nTên đứt gãy <{defName}>: ") { AllowSpaces = true });
        // None (Enter) is accepted and falls through to the default name.
        if (nameRes.Status != PromptStatus.OK && nameRes.Status != PromptStatus.None) return "Đã huỷ.";
        var name = nameRes.StringResult.Trim().Length > 0 ? nameRes.StringResult.Trim() : defName;
        var zPrompt = new PromptDoubleOptions("\nCao độ vết đứt gãy (mặt đất / mức vẽ vết, m)")
        {
            DefaultValue = existing?.ZRef ?? Zdefault, UseDefaultValue = true, AllowNegative = true, AllowZero = true
        };
        var zr = ed.GetDouble(zPrompt);
        if (zr.Status != PromptStatus.OK) return "Đã huỷ.";
        // Điểm bên phía hướng cắm: biết vị trí → khỏi nhập hướng cắm tay.
        var sd = ed.GetPoint("\nBấm một điểm về phía hướng cắm của mặt đứt gãy: ");
        if (sd.Status != PromptStatus.OK) return "Đã huỷ.";
        var sp = sd.Value.TransformBy(ed.CurrentUserCoordinateSystem);
        // The dip azimuth is derived from which side of the trace the clicked point lies on, and
        // is stored rounded to 0.1°.
        var az = FaultGeometry.DipAzimuthToward(trace, sp.X, sp.Y);
        var dipPrompt = new PromptDoubleOptions("\nGóc dốc mặt đứt gãy (°, 90 = thẳng đứng)")
        {
            DefaultValue = existing?.Dip ?? 70, UseDefaultValue = true, AllowNegative = false, AllowZero = false
        };
        var dip = ed.GetDouble(dipPrompt);
        if (dip.Status != PromptStatus.OK) return "Đã huỷ.";
        // With zero and negative values refused by the prompt, this limits the dip to the range
        // above 0 up to 90°.
        if (dip.Value > 90) return "Góc dốc phải ≤ 90°.";
        var f = new GeoFault
        {
            Name = name, Trace = trace.Select(q => new[] { q.X, q.Y }).ToList(),
            ZRef = zr.Value, Dip = dip.Value, DipAzimuth = Math.Round(az, 1),
            Handle = handle, Kind = existing?.Kind ?? "", Throw = existing?.Throw ?? 0, Note = existing?.Note ?? ""
        };
        // Removing by handle or by name (name match ignores case) keeps both unique. Giving a new
        // fault the name of a different existing fault replaces that fault.
        p.Faults.RemoveAll(x => x.Handle == handle || string.Equals(x.Name, name, StringComparison.OrdinalIgnoreCase));
        p.Faults.Add(f);
        return $"Đứt gãy {name}: vết {trace.Count} đỉnh, cắm về {f.DipAzimuth:0.#}° góc {f.Dip:0.#}°, cao độ vết {f.ZRef:0.##} m.";
    }

    /// <summary>
    /// Draws a fault line inside one section frame. The frame is found from the first point only;
    /// later points are not checked against it.
    /// </summary>
    private static void DrawOnSection(Document doc, Editor ed, double h)
    {
        var pr = ed.GetPoint("\nBấm điểm đầu đường đứt gãy trên mặt cắt địa chất: ");
        if (pr.Status != PromptStatus.OK) return;
        var p0 = pr.Value.TransformBy(ed.CurrentUserCoordinateSystem);
        var frame = GeologySectionService.FrameAt(doc.Database, p0.X, p0.Y);
        if (frame == null) { ed.WriteMessage("\n[ZALDELIA] Điểm bấm không nằm trong mặt cắt địa chất nào."); return; }
        var pts = new List<(double x, double y)> { (p0.X, p0.Y) };
        PromptPointResult pr2;
        while (true)
        {
            // The base point is moved to the last accepted point on each loop, so the rubber-band
            // line runs from the previous vertex.
            var opt = new PromptPointOptions("\nĐiểm tiếp theo (Enter = xong): ") { AllowNone = true, UseBasePoint = true, BasePoint = pr.Value };
            pr2 = ed.GetPoint(opt);
            if (pr2.Status != PromptStatus.OK) break;
            var q = pr2.Value.TransformBy(ed.CurrentUserCoordinateSystem);
            pts.Add((q.X, q.Y));
            pr = pr2;
        }
        if (pts.Count < 2) { ed.WriteMessage("\n[ZALDELIA] Cần ít nhất 2 điểm."); return; }
        var nameRes = ed.GetString(new PromptStringOptions("\nTên ghi trên đường (Enter = không ghi): ") { AllowSpaces = true });
        // Cancel and Enter both give an empty name, so no label is written.
        var nm = nameRes.Status == PromptStatus.OK ? nameRes.StringResult : "";
        MappingService.DrawSectionFault(doc, frame, pts, nm, h);
        ed.WriteMessage($"\n[ZALDELIA] Đã vẽ đứt gãy trên mặt cắt tuyến {frame.Line} (layer DC-MC_DUT_GAY) — "
                        + "làm biên khi tô nham thạch; ZALDELIA_DC_CAPNHATMC để dò lại vùng tô.");
    }

    [CommandMethod("ZALDELIA_DC_CHEPNT")]
    public void CopyRocks() => CommandGuard.Run("ZALDELIA_DC_CHEPNT", (doc, ed) =>
    {
        var db = doc.Database;
        var src = Pick(doc, ed, "\nBấm vào trong mặt cắt NGUỒN (có vùng tô nham thạch): ");
        if (src == null) return;
        var nSrc = GeologySectionService.Regions(db, src).Count;
        if (nSrc == 0) throw new UserException($"Mặt cắt tuyến {src.Line} chưa có vùng tô nham thạch (ZALDELIA_DC_TONHAMTHACH).");
        // Frames of the source set that have a known station, sorted by station, so list
        // neighbours are the adjacent lines. If the source has no known station, the index is -1
        // and no shortcut keywords are offered.
        var frames = GeologySectionService.Frames(db).Where(f => f.Set == src.Set && f.StationKnown).OrderBy(f => f.Station).ToList();
        var i = frames.FindIndex(f => f.Line == src.Line);
        var next = i >= 0 && i + 1 < frames.Count ? frames[i + 1] : null;
        var prev = i > 0 ? frames[i - 1] : null;
        // Bước 2: bấm vào trong mặt cắt ĐÍCH; nút Sau/Trước là lối rút gọn sang tuyến liền kề cùng bộ.
        var opt = new PromptPointOptions("\nBấm vào trong mặt cắt ĐÍCH" + ((next != null || prev != null) ? " hoặc" : "") + ": ") { AllowNone = false };
        if (next != null) opt.Keywords.Add("Sau", "Sau", "Sau (" + next.Line + ")");
        if (prev != null) opt.Keywords.Add("Truoc", "Truoc", "Trước (" + prev.Line + ")");
        opt.AppendKeywordsToMessage = true;
        var pr = ed.GetPoint(opt);
        GeoSectionFrame dst;
        if (pr.Status == PromptStatus.Keyword)
        {
            dst = pr.StringResult == "Sau" ? next : prev;
        }
        else if (pr.Status == PromptStatus.OK)
        {
            var q = pr.Value.TransformBy(ed.CurrentUserCoordinateSystem);
            dst = GeologySectionService.FrameAt(db, q.X, q.Y);
        }
        else return;
        if (dst == null) throw new UserException("Không thấy mặt cắt đích.");
        // Source and target are compared by SectionTag to reject copying a section onto itself.
        if (dst.SectionTag == src.SectionTag) throw new UserException("Mặt cắt đích trùng mặt cắt nguồn.");
        var mode = new PromptKeywordOptions("\nDò lại vùng theo đường vỉa của mặt cắt đích?") { AllowNone = true };
        mode.Keywords.Add("Co", "Co", "Có"); mode.Keywords.Add("Khong", "Khong", "Không (chép nguyên hình)");
        mode.Keywords.Default = "Co";
        var kw = ed.GetKeywords(mode);
        if (kw.Status != PromptStatus.OK && kw.Status != PromptStatus.None) return;
        // Enter takes the default, which is to retrace the regions along the target section's seam
        // lines.
        var retrace = kw.Status == PromptStatus.None || kw.StringResult == "Co";
        var pr2 = new SortedSet<string>(StringComparer.OrdinalIgnoreCase);
        // Tạm tắt truy bắt điểm thường trú (bit 16384 của OSMODE) trong lúc chép — khôi phục sau đó.
        var savedOsmode = Application.GetSystemVariable("OSMODE");
        (int reused, int copied, int droppedLeak) result;
        try
        {
            // OR-ing keeps the user's other snap bits. The finally block restores the exact
            // earlier value even if CopyRegions throws.
            Application.SetSystemVariable("OSMODE", (short)(Convert.ToInt32(savedOsmode) | 0x4000));
            result = GeologySectionService.CopyRegions(doc, src, dst, GeologyService.LoadRocks(), retrace, pr2);
        }
        finally { Application.SetSystemVariable("OSMODE", savedOsmode); }
        // The target frame is refreshed before its areas are printed below.
        GeologySectionService.Refresh(doc, dst, false, null);
        ed.WriteMessage($"\n[ZALDELIA] Chép {nSrc} vùng tô từ mặt cắt {src.Line} sang {dst.Line}: dò lại theo đường vỉa {result.reused}, chép nguyên hình {result.copied}"
                        + (result.droppedLeak > 0 ? $", bỏ {result.droppedLeak} (mã không có trong bảng mã / không tô được)" : "") + ".");
        // Regions copied as-is are counted apart because they are not retraced on later updates.
        if (result.copied > 0)
            ed.WriteMessage($"\n  Vùng chép nguyên hình không tự dò lại khi cập nhật — sửa đường vỉa rồi xóa / tô lại bằng ZALDELIA_DC_TONHAMTHACH nếu cần.");
        ed.WriteMessage($"\n[ZALDELIA] Tuyến {dst.Line}: " + string.Join(" · ", dst.Areas.Select(kv => $"{kv.Key} {kv.Value:0.00} m²")) + "\n");
    });

    /// <summary>
    /// Returns null when the point prompt is cancelled, and throws when the point lies outside
    /// every frame. Callers therefore treat cancel as a quiet exit and a miss as an error.
    /// </summary>
    private static GeoSectionFrame? Pick(Document doc, Editor ed, string msg)
    {
        var pr = ed.GetPoint(msg);
        if (pr.Status != PromptStatus.OK) return null;
        var q = pr.Value.TransformBy(ed.CurrentUserCoordinateSystem);
        return GeologySectionService.FrameAt(doc.Database, q.X, q.Y)
               ?? throw new UserException("Điểm bấm không nằm trong mặt cắt địa chất nào.");
    }

    [CommandMethod("ZALDELIA_DC_RABINHDO")]
    public void ToPlan() => CommandGuard.Run("ZALDELIA_DC_RABINHDO", (doc, ed) =>
    {
        var db = doc.Database;
        var frames = GeologySectionService.Frames(db);
        if (frames.Count == 0) throw new UserException("Bản vẽ chưa có mặt cắt địa chất (ZALDELIA_DC_MATCAT / ZALDELIA_DC_NHANMC).");
        var style = MappingService.LoadPlanStyle(db);
        // The dialog gets the distinct set names in sorted order and the total frame count. Its
        // options are stored in the drawing before the points are collected and drawn.
        var opt = ToPlanDialog.Show(style, frames.Select(f => f.Set).Distinct().OrderBy(x => x).ToList(), frames.Count);
        if (opt == null) return;
        using (doc.LockDocument()) MappingService.SavePlanStyle(db, opt);
        var (picks, notes) = MappingService.Collect(db, opt);
        var (drawn, total) = MappingService.DrawToPlan(doc, opt, picks);
        // The default branch covers the mode that projects every boundary point.
        var modeWord = opt.Mode switch { PlanProjectMode.Level => "mức " + MappingService.Lv(opt.Level), PlanProjectMode.Ground => "mặt đất (lộ vỉa)", _ => "mọi điểm ranh giới" };
        ed.WriteMessage($"\n[ZALDELIA] Chiếu ra bình đồ theo {modeWord}: {drawn} điểm, {total} đường từ {picks.Select(x => x.Section).Distinct().Count()} mặt cắt — layer DC-RA_BINH_DO.");
        // At most 12 key groups and 10 notes are printed, so a large run does not flood the
        // command line.
        foreach (var g in picks.GroupBy(x => x.Key).Take(12))
            ed.WriteMessage($"\n  {g.Key}: {g.Count()} điểm");
        foreach (var n in notes.Take(10))
            ed.WriteMessage("\n  " + n);
        ed.WriteMessage("\n  Nối điểm theo thứ tự giao điểm dọc tuyến trên các mặt cắt liền nhau — kiểm và chỉnh tay chỗ vỉa vát / đứt gãy.\n");
    });
}
