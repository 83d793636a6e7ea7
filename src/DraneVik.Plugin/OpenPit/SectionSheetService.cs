/*
 * Turns a cross-section set into drawing output: it builds the per-level table and the detailed
 * volume table, places them at the sheet's anchor points, and keeps one paper-space layout per
 * sheet in step with the set. A set's layouts are recognised by a tag stored in xdata on their
 * viewport, holding the set name, the zero-based sheet index and a paper key. MakeLayouts,
 * UpdateViewport, DeleteLayouts and RenameLayouts all read or write that same tag. MakeLayouts
 * first tries to re-align an existing viewport, rebuilds the layout otherwise, and finally prunes
 * surplus sheets through DeleteLayouts.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DraneVik.Plugin.Core;
using DraneVik.Plugin.Features.Layers;
using DraneVik.Plugin.Features.OpenPit.Logic;
using DraneVik.Plugin.Features.Printing.Logic;
using DraneVik.Plugin.Features.Survey;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;

namespace DraneVik.Plugin.Features.OpenPit
{
    /// <summary>Ghi KẾT QUẢ TỜ MẶT CẮT — các bảng (chi tiết khối lượng + bảng theo mức) và
    /// mỗi tờ một Layout riêng. Layout của bộ được nhận ra qua xdata trên khung nhìn.</summary>
    public static class SectionSheetService
    {
        /// <summary>
        /// Start of every viewport tag; DeleteLayouts matches on this prefix plus the set name and
        /// a trailing separator, then parses the index that follows.
        /// </summary>
        const string VpTagPrefix = "MC_TO|";

        /// <summary>Tên Layout của một tờ mặt cắt — luôn đi qua LayoutName để khớp
        /// chỗ tìm/xoá/đổi tên.</summary>
        public static string LayoutName(string set, int index) =>
            MapFrameCommands.LayoutName($"MC {set} - Tờ {index + 1}");

        /// <summary>
        /// Tag format is prefix, set, separator, zero-based index: set "A" sheet index 2 gives
        /// "MC_TO|A|2", while its layout name counts from one ("Tờ 3").
        /// </summary>
        static string VpTag(string set, int index) => VpTagPrefix + set + "|" + index;

        /// <summary>Bảng khối lượng theo mức của bộ. null khi tờ/bảng theo mức tắt, bộ
        /// không có bề mặt trước, không có mức nào hoặc không tính được.</summary>
        public static (string[] hdr, List<string[]> rows)? LevelTable(
            SectionSet set, IReadOnlyDictionary<string, TinModel> tins)
        {
            // Returns null before any computation when the sheet or its level table is switched
            // off or the set has no before-surface.
            if (!set.Sheet.Enabled || !set.Sheet.LevelTable || set.Before.Length == 0) return null;
            try
            {
                // A UserException from the computation is caught below and logged, so a failed
                // level table yields null instead of aborting the sheet output.
                var report = StrataService.Compute(set, tins);
                var fill = set.Sheet.FillSwell;
                if (report.Levels.Count == 0) return null;
                return (StrataService.LevelHeader(report.HasSeam, fill), StrataService.LevelRows(report, fill));
            }
            catch (UserException ex)
            {
                Log.Info("Tờ mặt cắt: không lập bảng theo mức — " + ex.Message);
                return null;
            }
        }

        /// <summary>Bảng chi tiết khối lượng của CẢ BỘ — trả cùng cấu trúc (tiêu đề, hàng,
        /// độ rộng cột, ghi chú) để dùng lại renderer và Excel.</summary>
        public static (string[] hdr, List<string[]> rows, double[] width, string note) DetailTable(
            SectionSet set, List<SectionVolumeRow> vols, IReadOnlyDictionary<string, double> coal)
        {
            // Two layouts are produced: any style other than Pairs uses the common table with no
            // column widths, and Pairs uses the section table, which also supplies widths and
            // takes the coal masses.
            var method = SectionVolumeMethods.CalcMethod(set);
            var fill = set.Sheet.FillSwell;

            if (set.Sheet.TableStyle != SheetTableStyle.Pairs)
            {
                var (hdr, rows) = SectionVolumeTable.Common(vols, fill);
                // Names of hand-edited section lines, ordered by station, feed a note line that is
                // added only when at least one line was edited.
                var edited = set.Lines.Where(l => l.Edited.Count > 0).OrderBy(l => l.Station)
                    .Select(l => l.Name).ToList();
                var cmtEdit = edited.Count > 0
                    ? $"Mặt cắt hiệu chỉnh tay: {string.Join(", ", edited)}."
                    : null;
                // Note lines are joined with "\P", the MText paragraph break, so the note renders
                // as separate paragraphs.
                return (hdr, rows, null,
                    string.Join("\\P", SectionVolumeMethods.CommonNotes(method,
                        SectionVolumeMethods.CalcEdgeBlocks(set), fill, cmtEdit)));
            }

            // No custom formula is passed, so the table uses the set's calculation method as is.
            var (hdrP, rowsP, widthP) = VolumeService.SectionTable(vols, set.TextHeight, fillSwell: fill,
                method: method, custom: null, coal: coal);
            return (hdrP, rowsP, widthP,
                SectionService.WithEditNote(
                    VolumeService.SectionNote(method, SectionVolumeMethods.CalcEdgeBlocks(set), fill, null), set));
        }

        public static void InsertTables(Autodesk.AutoCAD.ApplicationServices.Document doc,
            SectionSet set, List<SectionVolumeRow> vols, (string[] hdr, List<string[]> rows)? level,
            IReadOnlyDictionary<string, double> coal = null)
        {
            var o = set.Sheet;
            var th = set.TextHeight;
            // Drawing units per paper millimetre at the set scale: at 1:1000 this is 1.0, at 1:500
            // it is 0.5.
            var mmPu = set.Scale / 1000.0;

            using (doc.LockDocument())
            {
                // Removes previously inserted tables of this set by their title tag, so a rerun
                // replaces them instead of stacking duplicates; this happens even when the anchor
                // below is invalid, leaving no tables at all.
                DrawHelper.Clear(doc.Database, t =>
                    t == "KL_BANG|" + SectionService.TableTitle(set) ||
                    t == "KL_BANG|" + SectionService.SheetLevelTitle(set));
            }

            var detailAt = o.DetailAt;
            // Without a two-value detail anchor neither table is placed, because the level table
            // falls back to this anchor.
            if (detailAt == null || detailAt.Length != 2) return;
            var x = detailAt[0];
            var y1 = detailAt[1];

            // The detail table is inserted only when enabled and there are volume rows; otherwise
            // x stays at the anchor and the level table takes the detail table's position.
            if (o.DetailTable && vols.Count > 0)
            {
                var (hdr, rows, width, note) = DetailTable(set, vols, coal);
                VolumeService.InsertTable(doc, new Point3d(detailAt[0], detailAt[1], 0), SectionService.TableTitle(set),
                    hdr, rows, th,
                    "KL-BANG",
                    note, null, width, true,
                    (set.Look().CutColor, set.Look().FillColor));
                // Bảng theo mức đặt sát bên phải bảng chi tiết.
                x = detailAt[0] + SectionSheetTable.Size(hdr, rows, th, width, false).Item1 + 10.0 * mmPu;
            }

            if (level != null)
            {
                var (hdr, rows) = level.Value;
                // An explicit two-value LevelAt overrides the computed position; each coordinate
                // is checked independently with the same length test.
                VolumeService.InsertTable(doc, new Point3d(o.LevelAt is { Length: 2 } la ? la[0] : x,
                        o.LevelAt is { Length: 2 } lb ? lb[1] : y1, 0),
                    SectionService.SheetLevelTitle(set),
                    hdr, rows, th,
                    "KL-BANG");
            }
        }

        /// <summary>Dựng một Layout cho mỗi tờ (khung nhìn có thêm lề); Layout đã có khung
        /// nhìn của tờ thì chỉ căn lại. Layout thừa của bộ bị xoá. Trả số tờ.</summary>
        public static int MakeLayouts(Autodesk.AutoCAD.ApplicationServices.Document doc, SectionSet set)
        {
            var o = set.Sheet;
            // A disabled or empty sheet setup, or an origin without two values, removes every
            // layout of the set (from index 0) and reports zero sheets.
            if (!o.Enabled || !o.MakeLayout || o.SheetCount == 0 || set.Origin is not { Length: 2 })
            {
                DeleteLayouts(doc, set.Name, 0);
                return 0;
            }

            var scale = (int)Math.Round(set.Scale);
            var mmPu = set.Scale / 1000.0;
            // Extra margin around each viewport, capped at 4 paper millimetres: MarginMm 1.5 at
            // 1:1000 gives min(4, 3) = 3 units, MarginMm 5 gives 4.
            var margin = Math.Min(4.0, 2.0 * o.MarginMm) * mmPu;
            var frames = SectionSheetLayout.Frames(o, set.Scale, set.Origin[0], set.Origin[1],
                o.SheetCount);
            var frame = MapLayoutCommands.FindMedia(o.Paper, o.Portrait);
            // Paper key is the paper name plus "D" for portrait or "N" for landscape; it is stored
            // on the viewport so a later paper change forces a rebuild.
            var paperKey = o.Paper + (o.Portrait ? "D" : "N");

            var lm = LayoutManager.Current;
            foreach (var f in frames)
            {
                var name = LayoutName(set.Name, f.Index);
                var tag = VpTag(set.Name, f.Index);
                var cx = f.X0 + f.W / 2.0;
                // Y0 is the frame's top edge, so the centre lies half the height below it.
                var cy = f.Y0 - f.H / 2.0;
                // An existing layout whose tagged viewport matches the paper key is only
                // re-aligned; otherwise any same-named layout is deleted and created again.
                if (UpdateViewport(doc, name, tag, paperKey, cx, cy, f.W + margin, f.H + margin, scale)) continue;

                if (lm.LayoutExists(name)) Delete(doc, name);
                MapLayoutCommands.CreateLayout(doc, name,
                    new RotatedFrame(cx, cy, 0, f.W + margin, f.H + margin, 1, 1), scale, frame, null,
                    (tr, btr, vp) =>
                    {
                        // The viewport goes on a non-plottable layer so its border does not print.
                        var fr = LayerService.EnsureStandard(doc.Database, tr, "TD-KHUNG_NHIN", 8,
                            LineWeight.ByLineWeightDefault);
                        ((LayerTableRecord)tr.GetObject(fr, OpenMode.ForWrite)).IsPlottable = false;
                        vp.LayerId = fr;
                        // Tag and paper key written here are what UpdateViewport, DeleteLayouts
                        // and RenameLayouts later search for.
                        Xd.Set(vp, new TypedValue(1001, "ZALDELIA"),
                            new TypedValue(1000, tag),
                            new TypedValue(1000, paperKey));
                    });
            }
            // Removes layouts left from an earlier run with more sheets, i.e. tags whose index is
            // at or beyond the current frame count.
            DeleteLayouts(doc, set.Name, frames.Count);
            return frames.Count;
        }

        /// <summary>Căn lại khung nhìn của tờ trên Layout đã có (tìm theo xdata). false khi
        /// chưa có Layout, chưa có khung nhìn của tờ hoặc khổ giấy đã đổi.</summary>
        static bool UpdateViewport(Autodesk.AutoCAD.ApplicationServices.Document doc, string name,
            string tag, string paperKey, double cx, double cy, double w, double h, int scale)
        {
            var db = doc.Database;
            using (doc.LockDocument())
            using (var tr = db.TransactionManager.StartTransaction())
            {
                var lays = (DBDictionary)tr.GetObject(db.LayoutDictionaryId, OpenMode.ForRead);
                // A missing layout returns false, so MakeLayouts creates it.
                if (!lays.Contains(name)) return false;
                var lay = (Layout)tr.GetObject(lays.GetAt(name), OpenMode.ForRead);
                // Iterates the layout's own block, where its viewports live.
                var model = (BlockTableRecord)tr.GetObject(lay.BlockTableRecordId, OpenMode.ForRead);
                foreach (ObjectId id in model)
                {
                    if (id.ObjectClass.DxfName != "VIEWPORT") continue;
                    if (tr.GetObject(id, OpenMode.ForRead) is not Viewport vp) continue;
                    var xd = Xd.Get(vp, "ZALDELIA");
                    // Only a viewport carrying this sheet's exact tag is updated; other viewports
                    // on the layout are left alone.
                    if (xd == null || xd.Length < 3 || xd[1].Value as string != tag) continue;
                    // Khổ giấy đã đổi: dựng lại Layout.
                    if (xd[2].Value as string != paperKey) return false;
                    // The viewport is unlocked for the changes and locked again afterwards.
                    vp.UpgradeOpen();
                    vp.Locked = false;
                    // Size converts drawing units to paper units by 1000/scale: 100 units at 1:500
                    // become 200 paper units wide.
                    vp.Width = w * 1000.0 / scale;
                    vp.Height = h * 1000.0 / scale;
                    vp.ViewTarget = new Point3d(cx, cy, 0);
                    vp.ViewCenter = Point2d.Origin;
                    // ViewTarget at the frame centre with a zero ViewCenter centres the view on
                    // the frame; CustomScale 1000/scale keeps the set's scale.
                    vp.CustomScale = 1000.0 / scale;
                    vp.Locked = true;
                    // Commit happens only on this path; the false returns make no changes.
                    tr.Commit();
                    return true;
                }
                return false; // có Layout, không có khung nhìn → viết lại một cái
            }
        }

        /// <summary>Xoá các Layout mặt cắt có chỉ số ≥ from (from=0: cả bộ). Không đụng
        /// Layout khác (xdata khác); Layout đang mở bị chuyển về Model kẻo AutoCAD từ chối xoá.</summary>
        public static int DeleteLayouts(Autodesk.AutoCAD.ApplicationServices.Document doc, string set, int from = 0)
        {
            // Names are collected first and deleted after the transaction ends, so the layout
            // dictionary is not modified while it is being enumerated.
            var names = new List<string>();
            var db = doc.Database;
            using (doc.LockDocument())
            using (var tr = db.TransactionManager.StartTransaction())
            {
                var lays = (DBDictionary)tr.GetObject(db.LayoutDictionaryId, OpenMode.ForRead);
                foreach (DBDictionaryEntry e in lays)
                {
                    var lay = (Layout)tr.GetObject(e.Value, OpenMode.ForRead);
                    if (lay.ModelType) continue;
                    var model = (BlockTableRecord)tr.GetObject(lay.BlockTableRecordId, OpenMode.ForRead);
                    foreach (ObjectId id in model)
                    {
                        if (id.ObjectClass.DxfName != "VIEWPORT") continue;
                        if (tr.GetObject(id, OpenMode.ForRead) is not Viewport vp) continue;
                        var xd = Xd.Get(vp, "ZALDELIA");
                        if (xd == null || xd.Length < 2) continue;
                        var tag = xd[1].Value as string;
                        // The trailing separator keeps set "A" from matching tags of set "A1"
                        // ("MC_TO|A1|0" does not start with "MC_TO|A|").
                        if (tag == null || !tag.StartsWith(VpTagPrefix + set + "|",
                                StringComparison.Ordinal)) continue;
                        // The text after the prefix, set and separator is parsed as the index;
                        // with from = 2, sheets 2, 3 and beyond are removed and 0 and 1 stay.
                        if (int.TryParse(tag.Substring(VpTagPrefix.Length + set.Length + 1),
                                out var i) && i >= from)
                        {
                            names.Add(e.Key);
                            // One matching viewport is enough, so the layout name is added once.
                            break;
                        }
                    }
                }
                tr.Commit();
            }
            foreach (var n in names) Delete(doc, n);
            return names.Count;
        }

        /// <summary>Đổi tên Layout của bộ đã dựng (khi đổi tên bộ) và sửa tag trên khung
        /// nhìn để các lần tìm/xoá sau theo tên bộ mới vẫn nhận ra.</summary>
        public static void RenameLayouts(Autodesk.AutoCAD.ApplicationServices.Document doc,
            string oldSet, string newSet, int count)
        {
            using (doc.LockDocument())
            {
                var lm = LayoutManager.Current;
                for (int i = 0; i < count; i++)
                {
                    var oldName = LayoutName(oldSet, i);
                    var newName = LayoutName(newSet, i);
                    // Skips a sheet whose old layout is missing or whose new name is already
                    // taken, so an existing layout is never overwritten.
                    if (!lm.LayoutExists(oldName) || lm.LayoutExists(newName)) continue;
                    try { lm.RenameLayout(oldName, newName); }
                    catch (Autodesk.AutoCAD.Runtime.Exception ex)
                    {
                        // A failed rename is logged and that sheet's tag is left unchanged,
                        // keeping name and tag consistent.
                        Log.Info("Không đổi tên Layout " + oldName + ": " + ex.Message);
                        continue;
                    }
                    var db = doc.Database;
                    using (var tr = db.TransactionManager.StartTransaction())
                    {
                        var lays = (DBDictionary)tr.GetObject(db.LayoutDictionaryId, OpenMode.ForRead);
                        var lay = (Layout)tr.GetObject(lays.GetAt(newName), OpenMode.ForRead);
                        var model = (BlockTableRecord)tr.GetObject(lay.BlockTableRecordId, OpenMode.ForRead);
                        foreach (ObjectId id in model)
                        {
                            if (id.ObjectClass.DxfName != "VIEWPORT") continue;
                            if (tr.GetObject(id, OpenMode.ForRead) is not Viewport vp) continue;
                            var xd = Xd.Get(vp, "ZALDELIA");
                            // Only the viewport still tagged with the old set name is retagged;
                            // its stored paper key is carried over so MakeLayouts does not rebuild
                            // the layout.
                            if (xd == null || xd.Length < 3 || xd[1].Value as string != VpTag(oldSet, i)) continue;
                            vp.UpgradeOpen();
                            Xd.Set(vp, new TypedValue(1001, "ZALDELIA"),
                                new TypedValue(1000, VpTag(newSet, i)),
                                new TypedValue(1000, (string)xd[2].Value));
                        }
                        tr.Commit();
                    }
                }
            }
        }

        static void Delete(Autodesk.AutoCAD.ApplicationServices.Document doc, string name)
        {
            using (doc.LockDocument())
            {
                var lm = LayoutManager.Current;
                // The active layout is switched to Model before deleting; the name comparison
                // ignores case.
                if (string.Equals(lm.CurrentLayout, name, StringComparison.OrdinalIgnoreCase))
                    lm.CurrentLayout = "Model";
                lm.DeleteLayout(name);
            }
        }
    }
}
