/*
 * Wraps PDFsharp for the print feature: it opens source PDFs for page import, writes results
 * through a temp file, and merges, splits and crops pages. Page copies go from documents opened by
 * OpenImport into fresh documents, and every write goes through Save. Save writes beside the
 * target and then moves the file over it. Merge lets write errors propagate. Split and ReplaceAll
 * catch IO and access errors per file and collect them, with a user-readable reason from
 * FailureReason, so one failure does not stop the other files. Sizes use PointsPerMm to convert
 * PDF points to millimetres.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using PdfSharp.Drawing;
using PdfSharp.Pdf;
using PdfSharp.Pdf.IO;

namespace DraneVik.Plugin.Features.Printing.Logic;

/// <summary>
/// Những việc trên PDF (<b>PDFsharp</b>).
/// Tách khỏi gói in để đổi thư viện vẫn chỉ sửa một chỗ.
/// </summary>
public static class PdfTools
{
    /// <summary>1 mm = 1/25,4 inch = 72/25,4 điểm. PDFsharp chỉ nói điểm, UI và bản vẽ nói mm.</summary>
    private const double PointsPerMm = 72.0 / 25.4;

    /// <summary>Tiêu đề và tác giả ghi vào thông tin của tệp PDF.</summary>
    public sealed record DocInfo(string Title, string Author);

    /// <summary>
    /// Creator is always set, even with no info. The title argument overrides info.Title, but it is
    /// ignored when info is null.
    /// </summary>
    private static void Apply(PdfDocument doc, DocInfo? info, string? title = null)
    {
        doc.Info.Creator = "DraneVik Plugin";

        if (info == null) return;
        doc.Info.Title = title ?? info.Title;
        doc.Info.Author = info.Author;
    }

    /// <summary>
    /// Mở một tệp ở chế độ <c>Import</c> để chép trang sang tệp khác, kèm hàm cung cấp mật khẩu nếu tệp bị khoá.
    /// </summary>
    public static PdfDocument OpenImport(string path, PdfPasswordProvider? passwordProvider = null)
    {
        if (!LongPath.NeedsNative(path))
            return passwordProvider == null
                ? PdfReader.Open(path, PdfDocumentOpenMode.Import)
                : PdfReader.Open(path, PdfDocumentOpenMode.Import, passwordProvider);

        // PDFsharp chỉ nhận đường dẫn qua object cũ của .NET, cắt ở 260 ký tự. Đọc hộ rồi cho Stream.
        var buffer = new MemoryStream();
        // For paths that need native handling, the file is read fully into memory so PDFsharp only
        // ever sees a stream.
        using (var source = LongPath.OpenRead(path)) source.CopyTo(buffer);
        // Rewind after the copy, otherwise the reader would start at the end of the buffer and
        // find no data.
        buffer.Position = 0;

        return passwordProvider == null
            ? PdfReader.Open(buffer, PdfDocumentOpenMode.Import)
            : PdfReader.Open(buffer, PdfDocumentOpenMode.Import, passwordProvider);
    }

    /// <summary>
    /// <b>Ghi an toàn</b>: ghi ra <c>~zaldelia-xxxx</c> cùng thư mục rồi mới đổi tên
    /// đè lên đích — bản cũ vẫn nguyên nếu giữa chừng mất điện hoặc đĩa đầy.
    /// </summary>
    public static void Save(PdfDocument doc, string path)
    {
        // The temp name sits in the target's own directory, so the final move stays within one
        // folder.
        string tmp = TempBeside(path);
        try
        {
            SaveDirect(doc, tmp);
            // On success the temp file no longer exists, so the finally finds nothing to delete.
            // On failure it removes the partial temp file while the exception still propagates.
            LongPath.Move(tmp, path, overwrite: true);
        }
        finally { DeleteQuietly(tmp); }
    }

    /// <summary>
    /// Tên tạm <c>~zaldelia-xxxx.pdf</c> cùng thư mục với đích, dùng khi ghi ở <see cref="Save"/>.
    /// </summary>
    public static string TempBeside(string path)
        => Path.Combine(LongPath.GetParent(path) ?? "", "~zaldelia-" + Guid.NewGuid().ToString("N").Substring(0, 8) + ".pdf");

    private static void SaveDirect(PdfDocument doc, string path)
    {
        // Short paths let PDFsharp write by name. Otherwise a LongPath stream is written with
        // closeStream false, and the using disposes it.
        if (!LongPath.NeedsNative(path)) { doc.Save(path); return; }
        using var target = LongPath.Create(path);
        doc.Save(target, false);
    }

    private static void DeleteQuietly(string path)
    {
        // Cleanup errors are swallowed so they cannot replace the exception that made Save fail.
        try { if (LongPath.FileExists(path)) LongPath.DeleteFile(path); }
        catch (IOException) { } catch (UnauthorizedAccessException) { }
    }

    /// <summary>
    /// Lý do ghi tệp thất bại, viết cho người dùng đọc.
    /// <paramref name="path"/> chỉ dùng khi cần phân loại: Windows báo tệp chỉ đọc bằng <b>cùng</b> ngoại lệ như tệp bị khoá,
    /// thiếu nó thì không phân biệt được hai trường hợp.
    /// </summary>
    public static string FailureReason(Exception ex, string? path = null)
    {
        // The read-only check runs only when a path is given. Without it, the lock-or-permission
        // message is returned.
        if (ex is UnauthorizedAccessException) return path != null && IsReadOnly(path)
            ? "tệp chỉ đọc (Read-only) — bỏ thuộc tính chỉ đọc rồi in lại"
            : "tệp đang mở trong chương trình khác (trình đọc PDF...) hoặc không có quyền ghi vào thư mục";
        if (ex is IOException io)
        {
            // The low 16 bits of HResult hold the Windows error code. For example, 0x80070070 &
            // 0xFFFF = 0x70, which is reported as disk full, and any other code as the file being
            // open elsewhere.
            int hr = io.HResult & 0xFFFF;
            return hr is 0x27 or 0x70 ? "đĩa đầy" : "tệp đang mở trong chương trình khác (trình đọc PDF...)";
        }
        // Other exception types fall back to their raw message.
        return ex.Message;
    }

    private static bool IsReadOnly(string path)
    {
        // Any failure reading attributes counts as not read-only, so the caller falls back to the
        // lock message.
        try { return LongPath.FileExists(path) && (File.GetAttributes(LongPath.ForIo(path)) & FileAttributes.ReadOnly) != 0; }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException)
        { return false; }
    }

    /// <summary>
    /// Đổi tên các tệp tạm đè lên tệp đích tương ứng.
    /// <para>Trả về danh sách tệp không đưa vào đích được, kèm lý do; tệp tạm của chúng bị xoá.</para>
    /// </summary>
    public static List<WriteFailure> ReplaceAll(IReadOnlyList<string> staged, IReadOnlyList<string> targets)
    {
        // The count check runs before any move, so a mismatch replaces nothing.
        if (staged.Count != targets.Count) throw new ArgumentException("Số tệp tạm khác số tệp đích.");
        var failed = new List<WriteFailure>();
        // Each pair is moved independently. An IO or access failure skips only that target, while
        // other exception types abort the remaining moves.
        for (int i = 0; i < staged.Count; i++)
            try { LongPath.Move(staged[i], targets[i], overwrite: true); }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                failed.Add(new(targets[i], FailureReason(ex, targets[i])));
                DeleteQuietly(staged[i]);   // bỏ tệp mồ côi, đừng để quét thư mục gặp từng cái
            }
        return failed;
    }

    public sealed record WriteFailure(string Path, string Reason);

    /// <summary>Số trang thật của một tệp PDF.</summary>
    public static int GetPageCount(string path)
    {
        using var doc = OpenImport(path);
        return doc.PageCount;
    }

    /// <summary>Kích thước từng trang, mm.</summary>
    public static List<(double Width, double Height)> GetPageSizesMm(string path)
    {
        using var doc = OpenImport(path);
        // MediaBox is in points. For example, a width of 595 pt / 2.8346 gives about 209.9 mm.
        return doc.Pages.Cast<PdfPage>()
            .Select(p => (p.MediaBox.Width / PointsPerMm, p.MediaBox.Height / PointsPerMm)).ToList();
    }

    /// <summary>
    /// Ghép nhiều tệp PDF thành một, có thể đặt bookmark (mục lục) trỏ tới trang đầu của từng tệp.
    /// Không có trang nào thì ném.
    /// </summary>
    public static void Merge(IReadOnlyList<string> inputs, string output,
        IReadOnlyList<string>? bookmarks = null, DocInfo? info = null)
    {
        using var result = new PdfDocument();
        Apply(result, info);
        for (int i = 0; i < inputs.Count; i++)
        {
            // The source is disposed after each input, once its pages have been copied into
            // result.
            using var src = OpenImport(inputs[i]);
            PdfPage? first = null;
            foreach (PdfPage page in src.Pages)
            {
                var added = result.AddPage(page);   // AddPage chép trang sang tài liệu đích
                // first remembers the first page copied from this input, for its bookmark.
                first ??= added;
            }
            // An input with no pages, a missing or short bookmark list, or blank text adds no
            // outline entry. Page copying is unaffected.
            if (first != null && bookmarks != null && i < bookmarks.Count && !string.IsNullOrWhiteSpace(bookmarks[i]))
                result.Outlines.Add(bookmarks[i], first);
        }
        // The check happens before Save, so an empty merge never touches the output file.
        if (result.PageCount == 0) throw new InvalidOperationException("Không có trang nào để ghép.");
        Save(result, output);
    }

    /// <summary>
    /// Tách một PDF n trang → n PDF 1 trang, có thể cắt lề từng tờ. Số tệp đích khác số trang → ném.
    /// </summary>
    /// <returns>
    /// Các tệp không ghi được, kèm lý do (ví dụ tệp đang bị trình đọc PDF khoá).
    /// </returns>
    public static List<WriteFailure> Split(string input, IReadOnlyList<string> outputs,
        IReadOnlyList<CropBox?>? crops = null, DocInfo? info = null, IReadOnlyList<string?>? titles = null)
    {
        using var doc = OpenImport(input);
        // The count is checked before anything is written, so a mismatch produces no files.
        if (doc.PageCount != outputs.Count)
            throw new InvalidOperationException($"File PDF có {doc.PageCount} trang nhưng cần {outputs.Count} tờ.");

        var failed = new List<WriteFailure>();
        for (int i = 0; i < outputs.Count; i++)
        {
            using var one = new PdfDocument();
            // Mỗi trang là một tài liệu riêng, có tiêu đề riêng.
            string title = titles != null && i < titles.Count ? titles[i]! : Path.GetFileNameWithoutExtension(outputs[i]);
            Apply(one, info, title);
            PdfPage page = one.AddPage(doc.Pages[i]);
            // Null or missing crop entries leave the page uncut.
            if (crops != null && i < crops.Count && crops[i] is { } c) Crop(page, c);
            // Write failures are recorded and the loop moves on to the next page.
            try { Save(one, outputs[i]); }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            { failed.Add(new(outputs[i], FailureReason(ex, outputs[i]))); }
        }
        return failed;
    }

    /// <summary>
    /// Cắt trang theo khung <paramref name="crop"/> (mm, tính từ góc dưới trái của MediaBox);
    /// gán khung mới cho cả <c>MediaBox</c> lẫn <c>CropBox</c>.
    /// </summary>
    public static void Crop(PdfPage page, CropBox crop)
    {
        var box = page.MediaBox;
        // Offsets are added to the MediaBox lower-left corner. For example, X = 10 mm gives X1 +
        // 28.35 pt, and a width of 100 mm spans 283.46 pt.
        double left = box.X1 + crop.X * PointsPerMm, bottom = box.Y1 + crop.Y * PointsPerMm;
        var cut = new PdfRectangle(new XPoint(left, bottom),
            new XPoint(left + crop.Width * PointsPerMm, bottom + crop.Height * PointsPerMm));
        // Both boxes get the same rectangle, so the page size and the visible area match the cut.
        page.MediaBox = cut;
        page.CropBox = cut;
    }

    /// <summary>Có chuỗi <c>%PDF-</c> trong 1024 byte đầu của tệp.</summary>
    public static bool LooksLikePdf(string path)
    {
        // A missing file returns false instead of throwing.
        if (!LongPath.FileExists(path)) return false;
        var buf = new byte[1024];
        int n;
        // FileShare.ReadWrite lets the check read a file that another program holds open for
        // writing.
        using (var fs = LongPath.Open(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            n = fs.Read(buf, 0, buf.Length);
        // i + 5 <= n keeps all five bytes within what was read. The marker may appear anywhere in
        // the first n bytes, and a file shorter than five bytes returns false.
        for (int i = 0; i + 5 <= n; i++)
            if (buf[i] == '%' && buf[i + 1] == 'P' && buf[i + 2] == 'D' && buf[i + 3] == 'F' && buf[i + 4] == '-') return true;
        return false;
    }

    /// <summary>
    /// Tệp có đang bị mở bởi một <b>chương trình khác</b> hay không.
    /// </summary>
    public static bool IsLocked(string path)
    {
        if (!LongPath.FileExists(path)) return false;
        try
        {
            // Opening for ReadWrite with FileShare.None fails if any other handle is open. The
            // handle is closed at once.
            using (LongPath.Open(path, FileMode.Open, FileAccess.ReadWrite, FileShare.None)) { }
            return false;
        }
        catch (IOException) { return true; }
        catch (UnauthorizedAccessException) { return true; }
    }
}
