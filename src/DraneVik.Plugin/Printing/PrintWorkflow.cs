/*
 * Turns a drawing's frames into sheet jobs and prints them, either to a physical printer one job
 * at a time or to PDF. Prepare plans every frame and gives each one a unique file name. PlotPdf
 * fits those names to the path limit, checks the target files for locks and prints each group from
 * GroupBySpace into its own temporary PDF. It then merges those PDFs, splits them back into
 * cropped per-sheet files and only then writes the merged and per-sheet targets. Notices collected
 * along the way are returned in the PrintResult, and temporary files are removed in a finally
 * block whatever the outcome.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using DraneVik.Plugin.Core;
using DraneVik.Plugin.Features.Printing.Logic;
using DraneVik.Plugin.Features.Text.Logic;

namespace DraneVik.Plugin.Features.Printing;

/// <summary>Quy trình dùng chung cho cả hộp thoại và chế độ dòng lệnh: chuẩn bị tờ in,
/// in vào PDF rồi ghép/tách, và thông báo.</summary>
public static class PrintWorkflow
{
    /// <summary>Tên bản vẽ và thư mục in mặc định.</summary>
    public static (string Dwg, string? DefaultOutput) DocumentNames(Document doc)
    {
        // A saved drawing gets an output folder next to its file. An unsaved drawing has only a
        // document name, so its folder goes under the user's Personal (Documents) folder.
        if (doc.IsNamedDrawing)
        {
            string file = doc.Database.Filename;
            string dwg = Path.GetFileNameWithoutExtension(file);
            // GetParent can return null, and then the Personal folder is used as the parent
            // instead.
            string parent = LongPath.GetParent(file)
                ?? Environment.GetFolderPath(Environment.SpecialFolder.Personal);
            // Only the folder name is normalized to composed form (FormC); the returned Dwg name
            // stays as read. For example, drawing "Nha A" in D:\Du an gives the folder D:\Du
            // an\Nha A_PDF.
            return (dwg, Path.Combine(parent, dwg.Normalize(System.Text.NormalizationForm.FormC) + "_PDF"));
        }
        string name = Path.GetFileNameWithoutExtension(doc.Name);
        return (name, Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal),
            name.Normalize(System.Text.NormalizationForm.FormC) + "_PDF"));
    }

    /// <summary>
    /// A blank or whitespace-only profile folder falls back to the default next to the drawing.
    /// DocumentNames always fills DefaultOutput, so the null-forgiving operator holds.
    /// </summary>
    public static string OutputFolder(Document doc, PrintProfile profile)
    {
        if (!string.IsNullOrWhiteSpace(profile.OutputFolder))
            return profile.OutputFolder;
        return DocumentNames(doc).DefaultOutput!;
    }

    /// <summary>Xếp khung chữ nhật thành tờ in: khớp khổ, đặt tờ ngang/dọc/xoay cho
    /// vừa khít, tính khổ in không vượt maximumSheetSize của máy in.</summary>
    public static (List<SheetJob> Jobs, List<string> Skipped) Prepare(
        Document doc,
        IReadOnlyList<PlotFrame> frames,
        PrintProfile profile,
        string device)
    {
        // The PDF flag and the device's media list both go to the planner, so the same frame can
        // get a different plan on a PDF device than on a printer.
        bool pdf = PlotService.IsPdfDevice(device);
        IReadOnlyList<MediaInfo> media = PlotService.GetMedia(device);
        string dwg = DocumentNames(doc).Dwg;
        // The largest frame number goes into every name context. An empty frame list gives 0,
        // because Max would throw on an empty sequence.
        int maxNumber = frames.Count == 0 ? 0 : frames.Max(f => f.Number);
        // One timestamp serves every name, so all sheets of a run render the same time.
        DateTime now = DateTime.Now;

        var planned = new List<(PlotFrame Frame, PagePlanner.Plan Plan)>();
        var skipped = new List<string>();
        // A frame without a plan is dropped and its reason is kept. The remaining frames keep
        // their order, and that order later drives both the page order and the file-name index.
        foreach (PlotFrame frame in frames)
        {
            (PagePlanner.Plan? plan, string skipReason) = PagePlanner.Make(frame, profile, media, pdf);
            if (plan == null)
            {
                skipped.Add(skipReason);
                continue;
            }
            planned.Add((frame, plan));
        }

        // All names are made unique as one list. The result is then indexed by the same position i
        // as planned, so each name must stay paired with its frame.
        List<string> ordered = FileNameBuilder.MakeUnique(planned.Select(p =>
            FileNameBuilder.Render(profile.FileNameTemplate, new FileNameBuilder.Context(
                dwg, p.Frame.Number, maxNumber, p.Frame.SpaceName, p.Plan.PaperName, now, p.Frame.Attributes))));
        var jobs = planned.Select((p, i) => new SheetJob(
            p.Frame, p.Plan.Media, p.Plan.MmPerUnit, p.Plan.Crop, ordered[i])).ToList();
        return (jobs, skipped);
    }

    public static PrintResult PlotPdf(
        Document doc, IReadOnlyList<SheetJob> jobs, PrintProfile profile, string device)
    {
        var notices = FrameWarnings(jobs);
        string? hint = LegacyFontHint(doc.Database);
        if (hint != null) notices.Add(hint);

        // The second argument tells the resolver whether the folder is the default, which is true
        // when the profile folder is blank.
        OutputFolderResolver.Result resolved = OutputFolderResolver.Resolve(
            OutputFolder(doc, profile), string.IsNullOrWhiteSpace(profile.OutputFolder));
        string folder = resolved.Folder;
        int pathLimit = resolved.PathLimit;
        if (resolved.Warning != null) notices.Add(resolved.Warning);

        // "Giữ bản ghép, bỏ từng tờ" chỉ hợp lý khi PDF ghép được tạo: nếu không thì bỏ tờ
        // là mất luôn. Khi đó từng tờ đi vào thư mục tạm và chỉ còn lại PDF ghép trong folder.
        bool keepMergedOnly = profile.MergePdf && profile.KeepMergedOnly;
        // Each run gets its own GUID folder under temp\DraneVik for its sheets, so two runs never
        // share sheet files. Otherwise sheets go straight into the output folder.
        string sheetFolder = keepMergedOnly
            ? Path.Combine(Path.GetTempPath(), "DraneVik", "le-" + Guid.NewGuid().ToString("N"))
            : folder;

        // Chuẩn hóa tên file để đường dẫn vào được trong giới hạn — trước khi xem file nào đã
        // có mặt: rút gọn có thể biến hai tên khác nhau thành một tên đã tồn tại.
        List<string> fitted = FileNameBuilder.FitToFolder(
            jobs.Select(j => j.FileBase).ToList(), sheetFolder, ".pdf", maxLength: 0, pathLimit)
            ?? throw FolderTooLong(sheetFolder);
        // Jobs are rewritten with a record "with" copy only when fitting changed a name. Later
        // sheet paths and bookmarks then use the fitted names. For example, if 3 of 10 names
        // change, the notice reports 3.
        if (!fitted.SequenceEqual(jobs.Select(j => j.FileBase)))
        {
            int shortened = jobs.Where((j, i) => j.FileBase != fitted[i]).Count();
            notices.Add($"{shortened} tên file quá dài đã được rút gọn để đường dẫn dưới {pathLimit} ký tự.");
            jobs = jobs.Select((j, i) => j with { FileBase = fitted[i] }).ToList();
        }

        var sheetPaths = jobs.Select(j => Path.Combine(sheetFolder, j.FileBase + ".pdf")).ToList();
        // The merged name context uses number 0, jobs.Count as the maximum, an empty space and
        // paper name, and no attributes.
        string mergedName = FileNameBuilder.Render(profile.MergedFileTemplate, new FileNameBuilder.Context(
            DocumentNames(doc).Dwg, 0, jobs.Count, "", "", DateTime.Now));
        // Tên PDF ghép chừa chỗ cho hậu tố "_tong_hop" khi trùng tên với một tờ.
        if (profile.MergePdf)
        {
            // FitToFolder returns null when even a shortened name cannot fit, and the run stops
            // before anything is printed.
            mergedName = FileNameBuilder.FitToFolder(
                [mergedName], folder, ".pdf", maxLength: "_tong_hop".Length, pathLimit)?[0]
                ?? throw FolderTooLong(folder);
        }
        string mergedPath = Path.Combine(folder, mergedName + ".pdf");
        // The comparison ignores case, as Windows paths do. If the merged name equals a sheet's
        // name, such as both being "Nha A.pdf", the merged file becomes "Nha A_tong_hop.pdf".
        if (sheetPaths.Contains(mergedPath, StringComparer.OrdinalIgnoreCase))
            mergedPath = Path.Combine(folder, mergedName + "_tong_hop.pdf");

        // Kiểm tra TRƯỚC khi in: in xong mới phát hiện bị khóa thì công sức coi như bỏ.
        IEnumerable<string> keepTargets = keepMergedOnly ? [mergedPath]
            : profile.MergePdf ? sheetPaths.Append(mergedPath) : sheetPaths;
        // Only files that will really be overwritten are checked. In keep-merged-only mode the
        // sheets go to a fresh temp folder, so only the merged path matters there.
        var locked = keepTargets.Where(PdfTools.IsLocked).ToList();
        if (locked.Count > 0)
            throw new UserException("Các file PDF sau đang được mở bởi chương trình khác, hãy đóng lại rồi in lại:\n"
                + string.Join("\n", locked.Select(Path.GetFileName)));

        // Folders are created only after the lock check passes. LongPath handles output folders
        // that may be over the legacy path length, while the temp work folder uses plain
        // Directory.
        LongPath.CreateDirectory(folder);
        LongPath.CreateDirectory(sheetFolder);
        string workDir = Path.Combine(Path.GetTempPath(), "DraneVik");
        Directory.CreateDirectory(workDir);
        // mergedTemp receives the print output of all groups joined in sheet order, before any
        // splitting.
        string mergedTemp = Path.Combine(workDir, $"{Guid.NewGuid():N}.pdf");
        var sheetTemps = new List<string>();

        // Tách trang phải khớp thứ tự trang trong PDF tạm, nên nhóm tờ theo bản vẽ
        // rồi in ra nhiều PDF tạm theo đúng thứ tự đó, ghép nối tiếp. Tên tạm mang dấu
        // ngẫu nhiên của lần in này.
        string stamp = Guid.NewGuid().ToString("N").Substring(0, 8);
        // Each sheet gets one split target, named with the run stamp and a 1-based index, for
        // example ~zaldelia-1a2b3c4d-1.pdf. Index i matches both sheetPaths[i] and jobs[i].
        List<string> splitTemps = sheetPaths
            .Select((_, i) => Path.Combine(sheetFolder, $"~zaldelia-{stamp}-{i + 1}.pdf")).ToList();

        try
        {
            // Groups keep the order of the jobs, so joining the group PDFs one after another keeps
            // pages in the same order as jobs.
            List<List<SheetJob>> groups = GroupBySpace(jobs);
            using (var progress = new PlotProgress(jobs.Count))
            {
                for (int g = 0; g < groups.Count; g++)
                {
                    List<SheetJob> group = groups[g];
                    // The temp path is added to sheetTemps before plotting, so the finally block
                    // deletes it even if plotting throws.
                    string temp = Path.Combine(workDir, $"{Guid.NewGuid():N}.pdf");
                    sheetTemps.Add(temp);
                    PlotOutcome outPrint = PlotService.PlotDocument(doc, group,
                        PlotOptions.From(profile, device), temp, notices, progress);
                    // A plain cancel returns with no files. Nothing has touched the targets yet,
                    // and the finally block removes the temp files.
                    if (outPrint == PlotOutcome.Cancelled)
                        return new PrintResult(false, 0, [], notices, folder, null);
                    if (!File.Exists(temp))
                        throw new UserException("AutoCAD không tạo ra file PDF. Kiểm tra lại máy in PDF trong hồ sơ.");
                    if (!PdfTools.LooksLikePdf(temp))
                        throw new UserException(PdfDevice.NotPdfMessage(device));
                    // Huỷ khi tờ cuối còn đang in: Abort chỉ dừng trang CHƯA vẽ — kết quả chỉ
                    // được giữ khi đây là nhóm cuối và PDF đủ trang.
                    if (outPrint == PlotOutcome.CancelledAfterLastSheet)
                    {
                        // Example: with 3 groups, cancelling in group 2 (g = 1) discards
                        // everything. A last group of 4 sheets whose PDF has only 3 pages is also
                        // discarded. PageCount's -1 on a read error never equals the group size.
                        if (g < groups.Count - 1 || PageCount(temp) != group.Count)
                            return new PrintResult(false, 0, [], notices, folder, null);
                        notices.Add("Đã bấm Hủy khi tờ cuối đang in nhưng mọi tờ đã in xong — giữ kết quả.");
                    }
                }
            }

            // A single group's PDF is moved rather than merged. The destination is a fresh GUID
            // name, so nothing is already there.
            if (sheetTemps.Count == 1)
                File.Move(sheetTemps[0], mergedTemp);
            else
                PdfTools.Merge(sheetTemps, mergedTemp);

            var info = new PdfTools.DocInfo(DocumentNames(doc).Dwg, profile.PdfAuthor);
            // Bookmarks are the fitted file names in job order, one per page, and both the split
            // files and the merged file reuse them.
            List<string> bookmarks = jobs.Select(j => j.FileBase).ToList();
            // Thử tách vào tệp tạm trước: thất bại thì chưa động vào tệp đích nào.
            List<PdfTools.WriteFailure> splitFails = PdfTools.Split(
                mergedTemp, splitTemps, jobs.Select(j => j.Crop).ToList(), info, bookmarks);
            // Only the first failure's reason is shown to the user.
            if (splitFails.Count > 0)
                throw new UserException($"Không ghi được tệp PDF vào thư mục {sheetFolder}: "
                    + splitFails[0].Reason + ". Chưa thay tệp nào — kiểm tra ổ đĩa / quyền ghi rồi in lại.");

            // Tách xong mới động vào file đích: nếu tách thất bại, các tệp đang mở vẫn nguyên.
            var writeFails = new List<PdfTools.WriteFailure>();
            // A failed merge is recorded in writeFails instead of thrown, so the per-sheet files
            // can still be written. mergedOk records whether the merged file actually exists.
            bool mergedOk = false;
            if (profile.MergePdf)
            {
                // PDF ghép lấy bookmark theo tên từng tờ, danh tính từ hồ sơ — nối nguyên file
                // thì bản ghép rỗng metadata và không có mục lục.
                try
                {
                    // The merged file is built from the split temps, which are cropped and
                    // bookmarked, not from the raw mergedTemp.
                    PdfTools.Merge(splitTemps, mergedPath, bookmarks, info);
                    mergedOk = true;
                }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
                {
                    writeFails.Add(new PdfTools.WriteFailure(mergedPath, PdfTools.FailureReason(ex, mergedPath)));
                }
            }

            var replaced = new List<string>();
            if (!keepMergedOnly)
            {
                // ReplaceAll writes each split temp over its target at the same index. Its
                // failures are put first, so sheet failures are listed before a merged-file
                // failure.
                List<PdfTools.WriteFailure> bad = PdfTools.ReplaceAll(splitTemps, sheetPaths);
                writeFails.InsertRange(0, bad);

                // Paths are compared case-insensitively to decide which sheets were actually
                // written.
                var failedSet = new HashSet<string>(bad.Select(f => f.Path), StringComparer.OrdinalIgnoreCase);
                replaced.AddRange(sheetPaths.Where(p => !failedSet.Contains(p)));
            }

            if (mergedOk)
                replaced.Add(mergedPath);

            // The run fails only when no file at all was written. A partial write becomes a
            // notice. For example, 2 failures out of 6 files still returns success with a notice.
            if (replaced.Count == 0)
                throw new UserException("Không ghi được tệp PDF nào:\n" + FailureList(writeFails)
                    + "\n\nĐóng tệp đang mở (trình đọc PDF...) rồi in lại.");

            if (writeFails.Count > 0)
                notices.Add($"Không ghi được {writeFails.Count} tệp PDF (tệp cũ giữ nguyên) — các tệp khác đã xong. "
                    + "Đóng tệp đang mở rồi in lại:\n" + FailureList(writeFails));

            // Tệp mở ra là tệp THỰC SỰ được tạo — không nhất thiết là bản ghép (có thể đã
            // thất bại ở trên).
            if (profile.OpenAfterPlot)
                OpenFile(mergedOk ? mergedPath : replaced[0]);

            // The result carries the success flag, the job count, the files actually written, the
            // notices, the folder and the paths that failed.
            return new PrintResult(true, jobs.Count, replaced, notices, folder,
                writeFails.Select(f => f.Path).ToList());
        }
        finally
        {
            // This block also runs after the early cancel returns, so temp files never outlive the
            // call.
            TryDelete(mergedTemp);
            // Tờ tạm luôn được xóa, cả khi hủy/lỗi giữa chừng.
            foreach (string temp in sheetTemps) TryDelete(temp);
            foreach (string temp in splitTemps) TryDelete(temp);
            // Giữ bản ghép, bỏ từng tờ: các tờ khi đó chỉ tồn tại trong thư mục tạm — bỏ đi cho sạch.
            if (keepMergedOnly)
            {
                // In keep-merged-only mode the sheet paths lie inside the run's temp folder. Each
                // sheet is deleted, then the folder is removed recursively, and I/O or access
                // errors are ignored.
                foreach (string sheet in sheetPaths)
                    TryDelete(sheet);
                try { Directory.Delete(sheetFolder, true); }
                catch (IOException) { }
                catch (UnauthorizedAccessException) { }
            }
        }
    }

    /// <summary>Gom các tờ liền nhau cùng không gian (Model/bố cục) và cùng khổ giấy
    /// (tên chuẩn hoá) thành một nhóm; đổi không gian hoặc đổi khổ thì sang nhóm mới.</summary>
    public static List<List<SheetJob>> GroupBySpace(IReadOnlyList<SheetJob> jobs)
    {
        // The space name is compared ignoring case, and the media canonical name must match
        // exactly.
        static bool Same(SheetJob a, SheetJob b) =>
            string.Equals(a.Frame.SpaceName, b.Frame.SpaceName, StringComparison.OrdinalIgnoreCase)
            && a.Media.CanonicalName == b.Media.CanonicalName;

        var groups = new List<List<SheetJob>>();
        foreach (SheetJob job in jobs)
        {
            // Each job is compared only with the first job of the last group. Jobs of the same
            // kind that are not next to each other split apart: Model A3, Layout1 A3, Model A3
            // gives three groups.
            if (groups.Count > 0 && Same(groups[groups.Count - 1][0], job))
                groups[groups.Count - 1].Add(job);
            else
                groups.Add([job]);
        }
        return groups;
    }

    public static PrintResult PlotPrinter(
        Document doc, IReadOnlyList<SheetJob> jobs, PrintProfile profile, string device)
    {
        var notices = FrameWarnings(jobs);

        // The copy count is at least 1, so a profile value of 0 or less prints one copy.
        var options = PlotOptions.From(profile, device, Math.Max(1, profile.Copies));
        int done = 0;
        // Mỗi tờ là một lần in riêng.
        using (var progress = new PlotProgress(jobs.Count))
        {
            foreach (SheetJob job in jobs)
            {
                // Passing a null output path sends the job to the device, not to a file.
                PlotOutcome r = PlotService.PlotDocument(doc, [job], options, null, notices, progress);
                if (r == PlotOutcome.Cancelled)
                    return new PrintResult(false, done, [], notices, null, null);
                done++;

                // Hủy khi tờ cuối còn đang in: Abort chỉ dừng trang CHƯA vẽ — dừng trang cuối
                // nghĩa là đã đủ tờ.
                if (r == PlotOutcome.CancelledAfterLastSheet)
                {
                    // Example with 5 jobs: a cancel during sheet 3 leaves done = 3, which is less
                    // than 5, so the call returns failure with 3 done. A cancel during sheet 5
                    // gives done = 5, and the call succeeds with a notice.
                    if (done < jobs.Count)
                        return new PrintResult(false, done, [], notices, null, null);
                    notices.Add("Đã bấm Hủy khi tờ cuối đang in — các tờ đã gửi tới máy in, hãy kiểm tra tờ cuối.");
                }
            }
            return new PrintResult(true, done, [], notices, null, null);
        }
    }

    /// <summary>Nhắc khi bản vẽ còn kiểu chữ TCVN3/VNI → PDF dễ lỗi phông ở máy khác.</summary>
    private static string? LegacyFontHint(Database db)
    {
        try
        {
            var names = new List<string>();
            // The open-close transaction only reads the style table, and Commit ends it.
            using (var t = db.TransactionManager.StartOpenCloseTransaction())
            {
                var table = (TextStyleTable)t.GetObject(db.TextStyleTableId, OpenMode.ForRead);
                foreach (ObjectId id in table)
                {
                    var style = (TextStyleTableRecord)t.GetObject(id, OpenMode.ForRead);
                    // Shape-file styles and styles with an empty name are skipped.
                    if (style.IsShapeFile || style.Name.Length == 0) continue;
                    // A style is flagged if either its typeface or its font file name is not
                    // detected as Unicode.
                    if (VnText.FontEncoding(style.Font.TypeFace) != VnLegacy.None
                        || VnText.FontEncoding(style.FileName) != VnLegacy.None)
                        names.Add(style.Name);
                }
                t.Commit();
            }
            if (names.Count == 0) return null;
            // At most 4 names are shown, with the total added. For example, 6 flagged styles show
            // "A, B, C, D… (6 kiểu)".
            string shown = string.Join(", ", names.Take(4))
                + (names.Count > 4 ? $"… ({names.Count} kiểu)" : "");
            return "Bản vẽ còn chữ font TCVN3 / VNI (kiểu chữ " + shown + ") — PDF có thể lỗi phông khi mở ở máy khác. Đổi sang Unicode bằng lệnh ZALDELIA_CHU_UNICODE (ZALDELIA Tiện ích → Công cụ → Đổi sang Unicode) rồi in lại.";
        }
        catch (Exception ex)
        {
            Log.Info("Không đọc được bảng kiểu chữ: " + ex.Message); // không chặn in
            return null;
        }
    }

    /// <summary>
    /// Frames without a warning are left out, so the list holds only real warning texts.
    /// </summary>
    private static List<string> FrameWarnings(IReadOnlyList<SheetJob> jobs) =>
        jobs.Select(j => j.Frame.Warning).Where(w => w != null).Select(w => w!).ToList();

    /// <summary>Tối đa 10 tệp cho khỏi làm hội thoại cao vượt màn hình.</summary>
    private static string FailureList(IEnumerable<PdfTools.WriteFailure> failures) =>
        string.Join("\n", failures.Take(10).Select(f => "• " + Path.GetFileName(f.Path) + ": " + f.Reason))
        + (failures.Count() > 10 ? $"\n… và {failures.Count() - 10} tệp khác" : "");

    private static UserException FolderTooLong(string folder) => new(
        $"Đường dẫn thư mục lưu PDF quá dài ({folder.Length} ký tự):\n{folder}\n\n"
        + $"Đường dẫn file phải dưới {400} ký tự. Chưa in tờ nào — hãy chọn thư mục lưu ngắn hơn "
        + "trong hồ sơ in (hoặc chuyển bản vẽ ra thư mục nông hơn) rồi in lại.");

    private static int PageCount(string pdf)
    {
        try { return PdfTools.GetPageCount(pdf); }
        catch (Exception ex) { Log.Error("Không đọc được số trang " + pdf, ex); return -1; } // không biết số trang ⇒ coi là không đủ
    }

    public static void OpenFile(string path)
    {
        try
        {
            // Shell execute opens the file with the application Windows associates with it.
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(path) { UseShellExecute = true });
        }
        catch (Exception ex)
        {
            Log.Error("Không mở được " + path, ex);
            // Đường dẫn ≥260 ký tự: ShellExecute không xử lý được — mở thư mục để người dùng tự mở.
            if (path.Length >= 260)
            {
                // The parent folder is found through LongPath, so it still works on paths that are
                // too long for the shell.
                string? folder = DraneVik.Plugin.Features.Printing.Logic.LongPath.GetParent(path);
                if (folder != null) OpenFolder(folder);
            }
        }
    }

    public static void OpenFolder(string folder)
    {
        try
        {
            // Explorer is opened only if the folder exists. The path is quoted so that folders
            // with spaces open correctly.
            if (DraneVik.Plugin.Features.Printing.Logic.LongPath.DirectoryExists(folder))
                System.Diagnostics.Process.Start("explorer.exe", "\"" + folder + "\"");
        }
        catch (Exception ex) { Log.Error("Không mở được thư mục " + folder, ex); } // chỉ là tiện ích; tệp đã ghi xong rồi
    }

    /// <summary>Xóa một tệp tạm; bị giữ thì thử lại tối đa 5 lần, mỗi lần cách nhau 200 ms.</summary>

    private static void TryDelete(string path)
    {
        // A file that is already missing returns at once. A held file is retried: attempts 1 to 4
        // each wait 200 ms, so at most about 800 ms is spent waiting, and a fifth failure is
        // logged and given up. Any other exception is logged and stops immediately.
        for (int attempt = 1; ; attempt++)
        {
            try
            {
                if (DraneVik.Plugin.Features.Printing.Logic.LongPath.FileExists(path))
                    DraneVik.Plugin.Features.Printing.Logic.LongPath.DeleteFile(path);
                return;
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                if (attempt >= 5)
                {
                    Log.Info("Chưa xóa được file tạm " + path + " (đang bị giữ): " + ex.Message);
                    return;
                }
                System.Threading.Thread.Sleep(200);
            }
            catch (Exception ex) { Log.Error("Không xóa được file tạm " + path, ex); return; }
        }
    }
}
