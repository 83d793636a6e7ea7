/*
 * Finds area frames by their tag prefix and pairs each with the layout of the same name to report
 * scale, area, style and paper name. Apply, Rename and Delete change a frame through the tag built
 * from its name, and hold the document lock while writing inside an AreaFrameUpdater.Suspend
 * scope. PlotPdf plots each chosen layout to its own PDF in a temporary folder, then copies or
 * merges those parts into the target file. EnsureBlock loads a title block and InsertTitleBlock
 * places it at a page corner. ListGrids counts km grid lines per grid spec.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using DraneVik.Plugin.Core;
using DraneVik.Plugin.Features.Cartography;
using DraneVik.Plugin.Features.Cartography.Logic;
using DraneVik.Plugin.Features.OpenPit;
using DraneVik.Plugin.Features.Printing;
using DraneVik.Plugin.Features.Printing.Logic;
using DraneVik.Plugin.Features.Survey.Logic;

namespace DraneVik.Plugin.Features.Survey;

/// <summary>Khung vùng bản đồ đang có trong bản vẽ.</summary>
public static class AreaFrameService
{
    /// <summary>Tất cả khung vùng (xdata TD:KHUNGVUNG) + Layout đang dùng, sắp tên.</summary>
    public static List<AreaFrameInfo> ListFrames(Database db)
    {
        var list = new List<AreaFrameInfo>();
        var frames = DrawHelper.Collect(db, t => t.StartsWith("TD:KHUNGVUNG:", StringComparison.Ordinal));
        using (var tr = db.TransactionManager.StartOpenCloseTransaction())
        {
            var layouts = (DBDictionary)tr.GetObject(db.LayoutDictionaryId, OpenMode.ForRead);
            foreach (var fid in frames)
            {
                // Non-polyline ids and polylines whose frame data cannot be read are skipped
                // without warning, so the list can be shorter than the collected ids.
                if (tr.GetObject(fid, OpenMode.ForRead) is not Polyline pl) continue;
                if (AreaFrameUpdater.ReadFrame(pl) is not var (tag, scale, area, style)) continue;
                // The frame name is whatever follows the prefix. For example, the tag
                // "TD:KHUNGVUNG:A1" gives "A1", and that name is also the key used to find the
                // layout.
                var name = tag.Substring("TD:KHUNGVUNG:".Length);
                // Size stays empty when there is no layout or when PaperName finds no match.
                var size = "";
                var hasLayout = layouts.Contains(name);
                if (hasLayout && tr.GetObject(layouts.GetAt(name), OpenMode.ForRead) is Layout lay)
                    size = PaperName(lay.CanonicalMediaName, lay.PlotPaperSize);
                list.Add(new AreaFrameInfo(name, fid, scale, area, style, size, hasLayout));
            }
            tr.Commit();
            return list.OrderBy(f => f.Name, StringComparer.CurrentCulture).ToList();
        }
    }

    /// <summary>Tên khổ giấy từ máy in canonical + khổ vẽ; rỗng nếu không khớp.</summary>
    public static string PaperName(string canonical, Point2d size)
    {
        if (canonical.StartsWith("UserDefinedMetric", StringComparison.Ordinal))
            return MapFrame.CustomName(size.X, size.Y);
        // Takes the first paper name from MapFrame.Papers that appears between underscores in the
        // canonical media name, ignoring case. For example, "_A3_" with a size of 420×297 gives
        // "A3 ngang", and 297×420 gives "A3 dọc". A square size counts as ngang.
        var hit = MapFrame.Papers.Select(p => p.Item1).FirstOrDefault(p => canonical.Contains($"_{p}_", StringComparison.OrdinalIgnoreCase))
                  ?? "";
        return hit.Length > 0 ? hit + (size.X >= size.Y ? " ngang" : " dọc") : "";
    }

    /// <summary>Áp Sửa cho 1 khung — tỷ lệ đổi hoặc đặt cấu trúc thì tạo lại tờ (Model + Layout, khổ mới); chỉ đổi style thì vẽ lại khung, giữ Page Setup Layout + khung tên đã dán. Trả về mô tả.</summary>
    internal static string Apply(Document doc, AreaFrameInfo f, FrameStyle style, int scale,
        MapFrameCommands.AreaFrameLayout layout, bool rebuildLayout)
    {
        var db = doc.Database;
        // The layout argument is used only on this rebuild path. A style-only edit ignores it and
        // leaves the layout untouched.
        if (scale != f.Scale || rebuildLayout)
        {
            var res = MapFrameCommands.MakeAreaFrame(doc, f.Area, scale, f.Name, style, layout);
            return $"Khung \"{f.Name}\": tạo lại 1:{scale}, Layout khổ {res.Paper.Text} (khung tên dán trong Layout cũ đã mất — dán lại).";
        }
        using (doc.LockDocument())
        {
            using (AreaFrameUpdater.Suspend(db))
            using (var tr = db.TransactionManager.StartTransaction())
            {
                var pl = (Polyline)tr.GetObject(f.Frame, OpenMode.ForWrite);
                // Writes the new style under the frame's existing tag and scale.
                AreaFrameUpdater.WriteFrame(pl, MapFrameCommands.Tag(f.Name), f.Scale, (0d, 0d, 0d, 0d), style);
                tr.Commit();
            }
            // Refresh runs after the Suspend scope has closed and the transaction has committed,
            // so it sees the written style. A null result gives the failure message.
            return AreaFrameUpdater.Refresh(doc, f.Frame) != null
                ? $"Khung \"{f.Name}\": đã vẽ lại lưới, khung, toạ độ theo thông số mới (Layout giữ khung tên đã dán)."
                : $"Khung \"{f.Name}\": không vẽ lại được (đường khung hỏng?).";
        }
    }

    /// <summary>Đổi tên toàn bộ (Layout + nhãn xdata các phần tử khung trong Layout) trong một giao dịch chặt.</summary>
    public static void Rename(Document doc, AreaFrameInfo f, string newName)
    {
        // Normalises the name first, so the equality test and the collision check use the form the
        // layout will actually have. An unchanged name returns without doing anything.
        newName = MapFrameCommands.LayoutName(newName);
        if (newName == f.Name) return;
        var db = doc.Database;
        using (doc.LockDocument())
        {
            var lm = LayoutManager.Current;
            // Checks both layouts and frames, because a frame can exist without a layout
            // (hasLayout false).
            if (lm.LayoutExists(newName) || ListFrames(db).Any(x => x.Name == newName))
                throw new UserException($"Đã có tờ / Layout tên \"{newName}\".");
            var oldTag = MapFrameCommands.Tag(f.Name);
            var newTag = MapFrameCommands.Tag(newName);
            using (AreaFrameUpdater.Suspend(db))
            {
                // The layout is renamed before any tags change, and only if it exists.
                if (lm.LayoutExists(f.Name)) lm.RenameLayout(f.Name, newName);
                using (var tr = db.TransactionManager.StartTransaction())
                {
                    var st = (BlockTable)tr.GetObject(db.BlockTableId, OpenMode.ForRead);
                    // Visits every layout block record, Model included. Entities inside ordinary
                    // block definitions are not touched.
                    foreach (ObjectId id in st)
                    {
                        var btr = (BlockTableRecord)tr.GetObject(id, OpenMode.ForRead);
                        if (!btr.IsLayout) continue;
                        foreach (ObjectId e in btr)
                        {
                            if (tr.GetObject(e, OpenMode.ForRead) is not Entity ent) continue;
                            var xd = Xd.Get(ent, "ZALDELIA");
                            // An entity qualifies only if it has at least two values under
                            // "ZALDELIA" and the second one equals the old tag.
                            if (xd == null || xd.Length < 2) continue;
                            if (xd[1].Value as string != oldTag) continue;
                            ent.UpgradeOpen();
                            // Frame polylines are rewritten through WriteFrame, keeping their
                            // scale, area and style. Every other tagged entity only has its second
                            // value replaced by the new tag as a group-1000 string.
                            if (ent is Polyline pl && AreaFrameUpdater.ReadFrame(pl) is { } fr)
                                AreaFrameUpdater.WriteFrame(pl, newTag, fr.Item2, fr.Item3, fr.Item4);
                            else
                            {
                                xd[1] = new TypedValue(1000, newTag);
                                Xd.Set(ent, xd);
                            }
                        }
                    }
                    tr.Commit();
                }
            }
        }
    }

    /// <summary>Xoá nội dung vẽ + Layout của khung (theo nhãn TĐ:KHUNGVUNG:tên); trả về số đối tượng vẽ đã xoá.</summary>
    public static int Delete(Document doc, AreaFrameInfo f)
    {
        var db = doc.Database;
        using (doc.LockDocument())
        {
            int n;
            using (AreaFrameUpdater.Suspend(db))
                n = DrawHelper.Clear(db, MapFrameCommands.Tag(f.Name));
            var lm = LayoutManager.Current;
            if (lm.LayoutExists(f.Name))
            {
                // Switches to Model first, so the layout being deleted is not the active one.
                if (string.Equals(lm.CurrentLayout, f.Name, StringComparison.OrdinalIgnoreCase))
                    lm.CurrentLayout = "Model";
                lm.DeleteLayout(f.Name);
            }
            return n;
        }
    }

    /// <summary>Xuất PDF các Layout (một khung = một tờ, đúng Page Setup của Layout). Trả về cảnh báo bỏ qua.</summary>
    public static List<string> PlotPdf(Document doc, IReadOnlyList<string> layouts, string pdf, string styleSheet)
    {
        var skipped = new List<string>();
        var jobs = new List<SheetJob>();
        // devices runs parallel to jobs, one entry per job at the same index, and supplies each
        // job's device at plot time.
        var devices = new List<string>();
        var db = doc.Database;
        using (var tr = db.TransactionManager.StartOpenCloseTransaction())
        {
            var lays = (DBDictionary)tr.GetObject(db.LayoutDictionaryId, OpenMode.ForRead);
            foreach (var name in layouts)
            {
                if (!lays.Contains(name)) { skipped.Add($"Không có Layout \"{name}\"."); continue; }
                var lay = (Layout)tr.GetObject(lays.GetAt(name), OpenMode.ForRead);
                // Only layouts configured with ZALDELIA PDF.pc3 keep that device. Every other plot
                // configuration is plotted through DWG To PDF.pc3.
                var device = lay.PlotConfigurationName == "ZALDELIA PDF.pc3" ? "ZALDELIA PDF.pc3" : "DWG To PDF.pc3";
                var media = PlotService.GetMedia(device);
                // Picks the media whose canonical name matches exactly. If none matches, it falls
                // back to the device's first media, so the plotted paper may differ from the
                // layout's.
                var media_ = media.FirstOrDefault(x => x.CanonicalName == lay.CanonicalMediaName)
                             ?? media.FirstOrDefault();
                if (media_ == null) { skipped.Add($"Máy in {device} không có khổ giấy."); continue; }
                var paper = Rect2.FromPoints(0, 0, lay.PlotPaperSize.X, lay.PlotPaperSize.Y);
                // The layout's plot paper size is matched to a standard paper, accepting
                // 45-tolerance matches.
                var match = PaperSizeMatcher.Match(paper.Width, paper.Height, tolerate45: true);
                var src = new PlotFrame(FrameSource.Layout, name, paper, match, name);
                jobs.Add(new SheetJob(src, media_, null, null, name));
                devices.Add(device);
            }
            tr.Commit();
        }
        // With no jobs, only the warnings are returned and no file is written.
        if (jobs.Count == 0) return skipped;
        // The device given here is replaced for each job through the with expression below.
        var cfg = new PlotOptions("DWG To PDF.pc3",
            styleSheet.Length > 0 ? styleSheet : "monochrome.ctb",
            true, true, 1, false, false, true);
        // A fresh GUID-named folder under the temp path keeps each call's part files apart from
        // any other call's.
        var stage = Path.Combine(Path.GetTempPath(), "DraneVik", "khung-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(stage);
        try
        {
            var parts = new List<string>();
            var names = new List<string>();
            using (var progress = new PlotProgress(jobs.Count))
            {
                // The loop stops once progress reports cancellation. Parts already plotted are
                // still copied or merged.
                for (var i = 0; i < jobs.Count && !progress.Cancelled; i++)
                {
                    // Part names count only the parts actually produced, zero-padded (000.pdf,
                    // 001.pdf), so a job that produced no file leaves no gap in the numbering.
                    var onePdf = Path.Combine(stage, parts.Count.ToString("000", Inv) + ".pdf");
                    PlotService.PlotDocument(doc, new[] { jobs[i] }, cfg with { Device = devices[i] }, onePdf, skipped, progress);
                    // A job that leaves no file is dropped. PlotDocument receives skipped and may
                    // add warnings to it.
                    if (File.Exists(onePdf)) { parts.Add(onePdf); names.Add(jobs[i].FileBase); }
                }
                if (parts.Count == 0) return skipped;
                // A single part is copied over the target, overwriting it. Merge is used only for
                // two or more parts.
                if (parts.Count == 1) { File.Copy(parts[0], pdf, true); return skipped; }
                // Passes the FileBase names of the jobs that produced the parts, in order, alongside
                // the parts.
                PdfTools.Merge(parts, pdf, names);
            }
        }
        finally
        {
            // The staging folder is removed even after an error or cancellation. IO and access
            // errors during cleanup are swallowed, so they never replace the result or the
            // original exception.
            try { Directory.Delete(stage, true); } catch (IOException) { } catch (UnauthorizedAccessException) { }
        }
        return skipped;
    }

    /// <summary>Đảm bảo block khung tên trong Model: có sẵn → dùng; là tệp .dwg → nạp (Overwrite); khác → lỗi.</summary>
    public static ObjectId EnsureBlock(Document doc, string nameOrPath)
    {
        var db = doc.Database;
        // A .dwg path gives the block its file name without the extension, so ".../TitleA3.dwg"
        // becomes block "TitleA3".
        var bname = nameOrPath.EndsWith(".dwg", StringComparison.OrdinalIgnoreCase)
            ? Path.GetFileNameWithoutExtension(nameOrPath) : nameOrPath;
        using (var tr = db.TransactionManager.StartOpenCloseTransaction())
        {
            var st = (BlockTable)tr.GetObject(db.BlockTableId, OpenMode.ForRead);
            // An existing block is returned as is, even when a path was given, and the file is not
            // read.
            if (st.Has(bname)) return st[bname];
        }
        if (!nameOrPath.EndsWith(".dwg", StringComparison.OrdinalIgnoreCase))
            throw new UserException($"Bản vẽ không có block \"{bname}\" — chọn tệp .dwg khung tên hoặc tên block có sẵn.");
        if (!File.Exists(nameOrPath)) throw new UserException($"Không thấy tệp khung tên: {nameOrPath}");
        using (doc.LockDocument())
        using (var src = new Database(false, true))
        {
            // Reads the file with shared access, so a copy already open elsewhere does not block
            // it.
            src.ReadDwgFile(nameOrPath, FileOpenMode.OpenForReadAndAllShare, true, "");
            // Builds the block definition named bname from the source drawing's model space and
            // returns its id.
            return db.Insert(bname, src, true);
        }
    }

    /// <summary>Đặt một lần BlockReference khung tên tại góc dưới-phải trang.</summary>
    public static void InsertTitleBlock(Transaction tr, BlockTableRecord space, ObjectId block, Point3d corner)
    {
        // Placed at the origin first, so its extents show how far the geometry sits from the
        // insertion point.
        var br = new BlockReference(Point3d.Origin, block);
        space.AppendEntity(br);
        tr.AddNewlyCreatedDBObject(br, true);
        try
        {
            var after = br.GeometricExtents;
            // Moves the reference so the extents' right edge meets corner.X and its bottom edge
            // meets corner.Y. For example, extents X 0..180 and Y 0..55 with a corner at (410, 7)
            // give a move of (230, 7).
            br.TransformBy(Matrix3d.Displacement(new Vector3d(corner.X - after.MaxPoint.X, corner.Y - after.MinPoint.Y, 0)));
        }
        catch (Autodesk.AutoCAD.Runtime.Exception)
        {
            br.Position = corner; // block trống chưa có extents — giữ gốc tại góc
        }
    }

    /// <summary>Thống kê lưới km trong bản vẽ (gom theo lưới + Layout) để kiểm tra đồng bộ.</summary>
    public static List<CoordGridInfo> ListGrids(Database db)
    {
        // Keyed by spec.Id. Each entry keeps the first spec seen for that id and a running line
        // count.
        var counts = new Dictionary<string, (GridSpec spec, int lines)>();
        var ids = DrawHelper.Collect(db, t => t == "TD:LUOIKM");
        using (var tr = db.TransactionManager.StartOpenCloseTransaction())
        {
            foreach (var id in ids)
            {
                // Only Line entities with parsable grid parameters are counted.
                if (tr.GetObject(id, OpenMode.ForRead) is not Line ln) continue;
                var spec = GridSpec.Parse(CartoXData.Params(ln));
                if (spec == null) continue;
                // For example, three lines whose specs share one Id end as (first spec, 3). Later
                // specs with the same Id only raise the count.
                counts[spec.Id] = counts.TryGetValue(spec.Id, out var p)
                    ? (p.spec, p.lines + 1) : (spec, 1);
            }
            tr.Commit();
            // Sorted by the spec's N0, then by E0.
            return counts.Values.Select(v => new CoordGridInfo(v.spec, v.lines))
                .OrderBy(g => g.Spec.N0).ThenBy(g => g.Spec.E0).ToList();
        }
    }

    /// <summary>
    /// Used for the part-file counters, so their digits do not depend on the user's culture.
    /// </summary>
    private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
}
