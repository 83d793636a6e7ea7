/*
 * Prints a list of drawings to PDF one at a time through the AutoCAD document manager, then can
 * merge all the results into one file. Run loops over the files and hands each one to PrintOne.
 * PrintOne reuses a document that is already open, or opens the file read-only after lock and DWG
 * checks, and closes only what it opened itself. PlotDocument finds frames with DetectFrames,
 * prepares and plots the sheets, and adds the PDFs it produces to a shared merge list. Every
 * output name goes through one shared, case-insensitive set of used names. After the loop, Run
 * restores PROXYNOTICE and the starting document, then merges the PDFs and may delete the
 * per-drawing files.
 */
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Runtime;
using DraneVik.Plugin.Core;
using DraneVik.Plugin.Features.Printing.Logic;
using AcApp = Autodesk.AutoCAD.ApplicationServices.Core.Application;

namespace DraneVik.Plugin.Features.Printing;

using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

/*
 * In hàng loạt nhiều bản vẽ ra PDF, xử lý TỪNG BẢN VẼ MỘT rồi sang bản vẽ khác.
 *
 * Với mỗi bản vẽ: đang mở thì dùng luôn (không đóng); chưa mở thì kiểm tra khóa
 * và đọc thử tệp DWG, rồi mở ở chế độ chỉ đọc, in xong đóng không lưu.
 * Khung: theo quy tắc nhận khung (FrameScanner), hoặc tự nhận trong ModelSpace;
 * nếu ModelSpace không có khung thì quét từng layout.
 * Có thể ghép tất cả PDF thành 1 tệp. PROXYNOTICE được tắt trong lúc in.
 */
public static class BatchPrintRunner
{
    /// <summary>
    /// Cancellation is checked before each file. Once it is set, every remaining file is recorded
    /// as Cancelled without being opened, so the result list always holds one entry per requested
    /// file, in order. A Cancelled result from PrintOne, returned when plotting is aborted, stops
    /// the batch the same way.
    /// </summary>
    public static BatchPrintResult Run(BatchPrintRequest req, Action<string> say, Func<bool> cancelRequested = null)
    {
        DocumentCollection dm = AcApp.DocumentManager;
        Document startDoc = dm.MdiActiveDocument;
        // The output folder is normalized and created up front, so every drawing and the merged
        // file land in the same place.
        string outFolder = LongPath.Normalize(req.OutputFolder);
        LongPath.CreateDirectory(outFolder);

        HashSet<string> used = new(StringComparer.OrdinalIgnoreCase);
        // An empty merged name falls back to a default. A trailing .pdf is stripped before
        // sanitizing, so " Report.PDF " is reduced to Report and the merged target becomes
        // Report.pdf.
        string mergedName = FileNameBuilder.Sanitize(string.IsNullOrWhiteSpace(req.MergedName) ? "Tổng hợp" : StripPdf(req.MergedName));
        if (req.MergeAll)
        {
            // The merged name goes into the used set before any drawing is printed, so it is
            // already there when per-drawing names are checked against the set.
            used.Add(mergedName);
        }

        List<BatchItemResult> items = new();
        List<PdfMergeInput> mergeInputs = new();
        bool cancelled = false;

        // Suppress proxy-graphics notice while printing (restored in finally below).
        object prevProxyNotice = SetQuietly("PROXYNOTICE", (short)0);

        try
        {
            for (int f = 0; f < req.Files.Count; f++)
            {
                string file = req.Files[f];
                if (!cancelled && cancelRequested != null && cancelRequested())
                {
                    cancelled = true;
                }
                if (cancelled)
                {
                    items.Add(new BatchItemResult(file, BatchItemState.Cancelled, 0, "Đã dừng — chưa in.", Array.Empty<string>()));
                    continue;
                }
                // Progress is 1-based: the first of three files shows (1/3).
                say($"({f + 1}/{req.Files.Count}) {Path.GetFileName(file)}...");
                BatchItemResult res = PrintOne(dm, file, req, outFolder, used, mergeInputs);
                items.Add(res);
                if (res.State == BatchItemState.Cancelled)
                {
                    cancelled = true;
                }
                say($"    {StateText(res.State)}: {res.Note}");
            }
        }
        finally
        {
            // Trả lại giá trị PROXYNOTICE cũ.
            if (prevProxyNotice != null)
            {
                // SetQuietly returns null when it could not read or set the variable, so nothing
                // is restored in that case.
                SetQuietly("PROXYNOTICE", prevProxyNotice);
            }
            // Trả lại bản vẽ ban đầu (nó bị thay thế sau lần mở bản vẽ đầu tiên).
            try
            {
                // IsOpen prevents switching to a starting document that is no longer in the
                // collection. Failures here are only logged, so they cannot hide the batch result.
                if (startDoc != null && IsOpen(dm, startDoc) && dm.MdiActiveDocument != startDoc)
                {
                    dm.MdiActiveDocument = startDoc;
                }
            }
            catch (Exception ex)
            {
                Core.Log.Error("Không trả lại được bản vẽ ban đầu sau khi in nhiều bản vẽ", ex);
            }
        }

        // Ghép tất cả PDF của các bản vẽ thành 1 tệp.
        string? mergePath = null;
        int mergedPages = 0;
        List<string> extraNotes = new();
        // Merging runs only when it was requested, the batch was not cancelled and at least one
        // PDF was produced. A cancelled batch gets a note instead, and a batch that produced
        // nothing gets neither.
        if (req.MergeAll && !cancelled && mergeInputs.Count > 0)
        {
            string target = Path.Combine(outFolder, mergedName + ".pdf");
            try
            {
                say($"Ghép {mergeInputs.Count} tệp thành {Path.GetFileName(target)}...");
                PdfMergeReport report = PdfMerger.Merge(mergeInputs, target, new PdfMergeOptions(true, mergedName, req.Profile.PdfAuthor), null);
                mergePath = report.Output;
                mergedPages = report.TotalPages;
                // Inputs that the merger reports as not Ok become notes of the form "file name:
                // message" instead of failing the whole merge.
                extraNotes.AddRange(report.Entries.Where(e => !e.Ok).Select(e => Path.GetFileName(e.Path) + ": " + e.Message));
                // Per-drawing files are deleted only after the merge produced an output that took
                // every input and the caller did not ask to keep them, so a failed or partial merge
                // never removes the only copies.
                if (mergePath != null && !req.KeepEach && report.Entries.All(e => e.Ok))
                {
                    DeleteEachFiles(items, extraNotes);
                }
            }
            catch (Exception ex)
            {
                Core.Log.Error("Lỗi ghép PDF chung khi in nhiều bản vẽ", ex);
                extraNotes.Add("Không ghép được tệp PDF chung: " + ex.Message + " — PDF của từng bản vẽ vẫn giữ nguyên.");
            }
        }
        else if (req.MergeAll && cancelled)
        {
            extraNotes.Add("Đã dừng giữa chừng nên không ghép tệp PDF chung.");
        }

        return new BatchPrintResult(items, outFolder, mergePath, mergedPages, cancelled, extraNotes);
    }

    /// <summary>
    /// Đặt biến hệ thống, trả giá trị cũ; nếu không đặt được thì ghi log và trả null.
    /// </summary>
    private static object? SetQuietly(string name, object value)
    {
        try
        {
            object? prev = AcApp.GetSystemVariable(name);
            if (!Equals(prev, value))
            {
                AcApp.SetSystemVariable(name, value);
            }
            return prev;
        }
        catch (Exception ex)
        {
            Core.Log.Info("In nhiều bản vẽ: không đặt được " + name + ": " + ex.Message);
            return null;
        }
    }

    /// <summary>
    /// Every state other than Printed, Skipped and Failed, Cancelled included, is shown with the
    /// stopped text.
    /// </summary>
    public static string StateText(BatchItemState s) => s switch
    {
        BatchItemState.Printed => "Đã in",
        BatchItemState.Skipped => "Bỏ qua",
        BatchItemState.Failed => "Lỗi",
        _ => "Đã dừng",
    };

    /// <summary>
    /// Skipped marks problems the user can fix outside AutoCAD: a bad path, a missing file or a
    /// locked file. Failed marks drawings that could not be read, opened or plotted. A document
    /// that is already open is printed as it is, including unsaved changes, and is never closed.
    /// Only files opened here are closed without saving.
    /// </summary>
    private static BatchItemResult PrintOne(DocumentCollection dm, string path, BatchPrintRequest req, string outFolder, HashSet<string> used, List<PdfMergeInput> mergeInputs)
    {
        string full;
        try
        {
            // GetFullPath throws on malformed paths. Catching it makes such a path Skipped instead
            // of aborting the batch, and the full path is what FindOpen compares against.
            full = Path.GetFullPath(path);
        }
        catch (Exception ex)
        {
            return Fail(path, BatchItemState.Skipped, "Đường dẫn không hợp lệ: " + ex.Message);
        }
        if (!File.Exists(full))
        {
            return Fail(full, BatchItemState.Skipped, "Không tìm thấy tệp (đã xóa / đổi tên?).");
        }

        Document? doc = FindOpen(dm, full);
        bool openedHere = false;
        string? openNote = doc != null
            ? "Bản vẽ đang mở trong AutoCAD — in bản đang mở (gồm cả thay đổi chưa lưu), không đóng."
            : null;
        if (doc == null)
        {
            // Bản vẽ chưa mở: bỏ qua nếu tệp bị khóa, báo lỗi nếu tệp không đọc được,
            // còn lại mở ở chế độ chỉ đọc.
            string? lockNote = LockReason(full);
            if (lockNote != null)
            {
                return Fail(full, BatchItemState.Skipped, lockNote);
            }
            string? dwgNote = DwgProblem(full);
            if (dwgNote != null)
            {
                return Fail(full, BatchItemState.Failed, dwgNote);
            }
            try
            {
                // The second argument opens the drawing read-only.
                doc = dm.Open(full, true);
                openedHere = true;
            }
            catch (Exception ex)
            {
                Core.Log.Error("In nhiều bản vẽ: không mở được " + full, ex);
                return Fail(full, BatchItemState.Failed, "Không mở được bản vẽ (tệp hỏng / phiên bản DWG mới hơn AutoCAD?): " + ex.Message);
            }
            if (doc == null)
            {
                return Fail(full, BatchItemState.Failed, "AutoCAD không mở được bản vẽ.");
            }
        }

        try
        {
            // Đưa bản vẽ lên làm bản vẽ hiện hành và làm WorkingDatabase.
            if (dm.MdiActiveDocument != doc)
            {
                dm.MdiActiveDocument = doc;
            }
            if (HostApplicationServices.WorkingDatabase != doc.Database)
            {
                HostApplicationServices.WorkingDatabase = doc.Database;
            }

            using DocumentLock docLock = doc.LockDocument();
            // The lock from the using declaration is released when the try block exits, before
            // finally closes the document.
            return PlotDocument(doc, full, req, outFolder, used, mergeInputs, openNote);
        }
        catch (UserException uex)
        {
            return Fail(full, BatchItemState.Failed, uex.Message);
        }
        catch (Exception ex)
        {
            Core.Log.Error("In nhiều bản vẽ: lỗi khi in " + full, ex);
            return Fail(full, BatchItemState.Failed, "Lỗi khi in: " + ex.Message);
        }
        finally
        {
            // openedHere keeps documents the user already had open from being closed. A failure to
            // close is only logged, so the item keeps its Printed or Failed result.
            if (openedHere)
            {
                try
                {
                    doc.CloseAndDiscard();
                }
                catch (Exception ex)
                {
                    Core.Log.Error("Không đóng được bản vẽ " + full, ex);
                }
            }
        }
    }

    /// <summary>Lựa khung + in một bản vẽ (bản đang mở); trả kết luận thống nhất.</summary>
    private static BatchItemResult PlotDocument(Document doc, string full, BatchPrintRequest req, string outFolder, HashSet<string> used, List<PdfMergeInput> mergeInputs, string? openNote)
    {
        List<PlotFrame> frames = DetectFrames(doc.Database, req.Mode);
        // No frames means there is nothing to plot, so the file is Skipped with a message that
        // matches the frame mode.
        if (frames.Count == 0)
        {
            return Fail(full, BatchItemState.Skipped, req.Mode == BatchFrameMode.Rules ? "Không tìm thấy khung nào theo quy tắc nhận khung." : "Không nhận ra khung nào (khung phải là polyline chữ nhật kín hoặc block) và không có Layout nào để in.");
        }
        for (int n = 0; n < frames.Count; n++)
        {
            // Frames are numbered 1 to N in detection order, so three frames get 1, 2 and 3.
            frames[n].Number = n + 1;
        }
        (List<SheetJob> jobs, List<string> skipped) = PrintWorkflow.Prepare(doc, frames, req.Profile, req.Device);
        // Prepare returns a reason for each sheet it could not set up. If no job survived, up to
        // three of those reasons are shown.
        if (jobs.Count == 0)
        {
            return Fail(full, BatchItemState.Failed, "Không tờ nào in được: " + string.Join("; ", skipped.Take(3)));
        }

        (string baseInDb, _) = PrintWorkflow.DocumentNames(doc);
        // Sheet names go through the shared used set, which already holds the merged name and
        // names from earlier drawings. Each job is then rebuilt with its returned name by index.
        List<string> names = FileListOps.Reserve(jobs.Select(j => j.FileBase).ToList(), used, baseInDb);
        jobs = jobs.Select((j, k) => j with { FileBase = names[k] }).ToList();

        // The profile is cloned so per-drawing changes never reach req.Profile. The name is copied
        // back explicitly, output goes to the batch folder, and files are not opened after
        // plotting.
        PrintProfile profile = req.Profile.Clone();
        profile.Name = req.Profile.Name;
        profile.OutputFolder = outFolder;
        profile.OpenAfterPlot = false;
        // Khi ghép tất cả, mỗi bản vẽ chỉ giữ tệp PDF đã ghép của nó.
        if (profile.MergePdf)
        {
            if (req.MergeAll)
            {
                profile.KeepMergedOnly = true;
            }
            // The per-drawing merged name is rendered once from the template with a sheet count of
            // jobs.Count. It is then passed through the used set like the sheet names and written
            // back in place of the template.
            string merged = FileNameBuilder.Render(profile.MergedFileTemplate, new FileNameBuilder.Context(baseInDb, 0, jobs.Count, "", "", DateTime.Now, null));
            profile.MergedFileTemplate = FileListOps.Reserve(new List<string> { merged }, used, baseInDb)[0];
        }

        PrintResult result = PrintWorkflow.PlotPdf(doc, jobs, profile, req.Device);
        // An incomplete plot is treated as the user cancelling, which Run turns into stopping the
        // whole batch.
        if (!result.Completed)
        {
            return new BatchItemResult(full, BatchItemState.Cancelled, 0, "Đã bấm Hủy in — dừng cả loạt.", Array.Empty<string>());
        }
        // With per-drawing merging, only the last file of the result goes into the combined PDF,
        // labelled with the drawing name. Otherwise every produced PDF goes in, labelled with its
        // own file name.
        if (profile.MergePdf && result.Files.Count > 0)
        {
            mergeInputs.Add(new PdfMergeInput(result.Files[^1], baseInDb));
        }
        else
        {
            mergeInputs.AddRange(result.Files.Select(f => new PdfMergeInput(f, Path.GetFileNameWithoutExtension(f))));
        }

        // Notes are joined with a dot separator. For example, four sheets printed from an open
        // drawing with one sheet skipped give three parts: the count, the open note and the
        // skipped reason. Skipped reasons and distinct warnings are each capped at three.
        List<string> notes = new() { $"{result.SheetCount} tờ" };
        if (openNote != null)
        {
            notes.Add(openNote);
        }
        if (skipped.Count > 0)
        {
            notes.Add($"{skipped.Count} tờ không in được: " + string.Join("; ", skipped.Take(3)));
        }
        notes.AddRange(result.Warnings.Distinct().Take(3));
        return new BatchItemResult(full, BatchItemState.Printed, result.SheetCount, string.Join(" · ", notes), result.Files);
    }

    /// <summary>
    /// Tìm khung của bản vẽ: theo quy tắc nhận khung; hoặc tự nhận trong ModelSpace,
    /// nếu không có thì quét từng layout (khung trong paper space của layout, không có
    /// thì in cả layout).
    /// </summary>
    internal static List<PlotFrame> DetectFrames(Database db, BatchFrameMode mode)
    {
        if (mode == BatchFrameMode.Rules)
        {
            // Rules mode keeps only the frames the scanner marks as selected, with no fallback to
            // layouts.
            return FrameScanner.Scan(db, PrintSession.ScanOptions()).Where(f => f.IsSelected).ToList();
        }
        List<PlotFrame> msFrames = DetectInSpace(db, SymbolUtilityServices.GetBlockModelSpaceId(db), null);
        if (msFrames.Count > 0)
        {
            // Frames found in ModelSpace win. Layouts are examined only when ModelSpace has none.
            return msFrames;
        }

        // This scan uses no frame rules. Each frame it returns carries a layout name, which is
        // used to look for frames drawn in that layout's paper space.
        List<PlotFrame> allFrames = FrameScanner.Scan(db, new ScanOptions(Array.Empty<FrameRule>(), false, true, SheetOrder.LeftToRightTopToBottom));
        List<PlotFrame> result = new();
        foreach (PlotFrame frame in allFrames)
        {
            ObjectId spaceId = LayoutSpace(db, frame.LayoutName);
            // A layout name missing from the dictionary gives a null id, so the frame is kept
            // whole. Otherwise any frames found in paper space replace it.
            List<PlotFrame> paper = spaceId.IsNull ? new List<PlotFrame>() : DetectInSpace(db, spaceId, frame.LayoutName);
            if (paper.Count > 0)
            {
                result.AddRange(paper);
            }
            else
            {
                result.Add(frame);
            }
        }
        return result;
    }

    /// <summary>
    /// Entity ids are collected inside a short read transaction, which is committed before
    /// detection runs on the id list. Candidates are sorted in an order chosen from their bounds,
    /// with draw order passed as a second key.
    /// </summary>
    private static List<PlotFrame> DetectInSpace(Database db, ObjectId spaceId, string? layoutName)
    {
        List<ObjectId> ids = new();
        using (Transaction tr = db.TransactionManager.StartTransaction())
        {
            BlockTableRecord ms = (BlockTableRecord)tr.GetObject(spaceId, OpenMode.ForRead);
            foreach (ObjectId id in ms)
            {
                ids.Add(id);
            }
            tr.Commit();
        }
        List<PlotFrame> candidates = FrameScanner.DetectFromSelection(db, ids, layoutName);
        if (candidates.Count == 0)
        {
            return candidates;
        }
        SheetOrder order = FrameSorter.AutoOrder(candidates.Select(f => f.Bounds).ToList());
        return FrameSorter.Sort(candidates, order, f => f.Bounds, f => f.DrawOrder);
    }

    /// <summary>
    /// Returns ObjectId.Null when no layout has that name, instead of calling GetAt on a missing
    /// key.
    /// </summary>
    private static ObjectId LayoutSpace(Database db, string layoutName)
    {
        using Transaction tr = db.TransactionManager.StartTransaction();
        DBDictionary dict = (DBDictionary)tr.GetObject(db.LayoutDictionaryId, OpenMode.ForRead);
        ObjectId spaceId = dict.Contains(layoutName) ? ((Layout)tr.GetObject(dict.GetAt(layoutName), OpenMode.ForRead)).BlockTableRecordId : ObjectId.Null;
        tr.Commit();
        return spaceId;
    }

    /// <summary>
    /// Named drawings are matched by their database file name and unnamed ones by document name.
    /// Both are made full and compared case-insensitively with the full path. A document that
    /// throws is skipped, so one bad entry does not stop the search.
    /// </summary>
    private static Document? FindOpen(DocumentCollection dm, string full)
    {
        foreach (Document doc in dm)
        {
            try
            {
                string okpath = doc.IsNamedDrawing ? doc.Database.Filename : doc.Name;
                if (!string.IsNullOrEmpty(okpath) && string.Equals(Path.GetFullPath(okpath), full, StringComparison.OrdinalIgnoreCase))
                {
                    return doc;
                }
            }
            catch (Exception)
            {
            }
        }
        return null;
    }

    /// <summary>
    /// Compares by reference against every document currently in the collection.
    /// </summary>
    private static bool IsOpen(DocumentCollection dm, Document doc)
    {
        foreach (Document d in dm)
        {
            if (d == doc)
            {
                return true;
            }
        }
        return false;
    }

    /// <summary>Lý do không đọc được tệp (không có quyền / đang bị khóa); null nếu đọc được.</summary>
    internal static string? LockReason(string path)
    {
        // The file is opened for reading while others may still read, write and delete it, so the
        // open fails only when access is denied or another process holds a conflicting share.
        try
        {
            using FileStream fs = new(path, FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Write | FileShare.Delete);
            return null;
        }
        catch (UnauthorizedAccessException)
        {
            return "Không có quyền đọc tệp.";
        }
        catch (IOException ex)
        {
            return "Tệp đang bị chương trình khác khóa (đang mở / đang chép?) — đóng lại rồi in lại: " + ex.Message;
        }
    }

    /// <summary>
    /// Kiểm tra tệp có phải DWG đọc được không (đầu tệp "AC1", đọc thử vào một
    /// Database riêng); trả câu báo lỗi hoặc null nếu ổn.
    /// </summary>
    internal static string? DwgProblem(string path)
    {
        byte[] header = new byte[6];
        int read;
        using (FileStream fs = new(path, FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Write | FileShare.Delete))
        {
            read = fs.Read(header, 0, header.Length);
        }
        // A file shorter than six bytes, or one whose first three bytes are not AC1, is rejected
        // before AutoCAD reads it. For example, a PDF renamed to .dwg fails on its first byte,
        // which is '%'.
        if (read < 6 || header[0] != (byte)'A' || header[1] != (byte)'C' || header[2] != (byte)'1')
        {
            return "Không phải tệp DWG (tệp hỏng hoặc đổi đuôi).";
        }
        try
        {
            using Database probe = new(false, true);
            // Reading into a separate database, with all sharing allowed, tests the whole file
            // without opening it as a document. CloseInput(true) finishes loading before the probe
            // is disposed.
            probe.ReadDwgFile(path, FileOpenMode.OpenForReadAndAllShare, true, "");
            probe.CloseInput(true);
            return null;
        }
        catch (Autodesk.AutoCAD.Runtime.Exception ex)
        {
            Core.Log.Info($"In nhiều bản vẽ: đọc thử {path} lỗi {ex.ErrorStatus}");
            return $"Không đọc được bản vẽ ({ex.ErrorStatus}): tệp hỏng (thử RECOVER), có mật khẩu, hoặc lưu bằng AutoCAD mới hơn bản đang dùng.";
        }
    }

    /// <summary>
    /// Deletes every file listed by any item and counts IO and permission failures into one note.
    /// Other exceptions propagate.
    /// </summary>
    private static void DeleteEachFiles(List<BatchItemResult> items, List<string> notes)
    {
        int fail = 0;
        foreach (string file in items.SelectMany(i => i.Files))
        {
            try
            {
                if (File.Exists(file))
                {
                    File.Delete(file);
                }
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                fail++;
            }
        }
        if (fail > 0)
        {
            notes.Add($"Không xóa được {fail} tệp PDF lẻ (đang mở?).");
        }
    }

    /// <summary>
    /// Trims first, then drops a trailing .pdf in any letter case: " Sheets.Pdf " gives Sheets.
    /// </summary>
    private static string StripPdf(string name)
    {
        name = name.Trim();
        return name.EndsWith(".pdf", StringComparison.OrdinalIgnoreCase) ? name[..^4] : name;
    }

    /// <summary>
    /// Failure results carry no sheets and no files, so neither the merge nor DeleteEachFiles ever
    /// sees output from them.
    /// </summary>
    private static BatchItemResult Fail(string path, BatchItemState state, string note)
    {
        return new BatchItemResult(path, state, 0, note, Array.Empty<string>());
    }
}
