/*
 * Produces the feedback zip from a drawing copy, log files and an info text. The helpers are meant
 * to be used in this order: copy the drawing into a per-client temp folder with shared reads,
 * build the zip from that copy, then delete the folder. BuildZip streams each file into its entry
 * in blocks and checks for cancellation between them, then writes the info text. Size and
 * EstimateZip give display and estimate figures to set against the two byte caps, which nothing in
 * this class enforces.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Threading;

namespace DraneVik.Plugin.Core.Feedback;

public static class FeedbackPackage
{
    // Trần dung lượng gói nén.
    public const long MaxZipBytes = 90L * 1024 * 1024;

    // Trần theo KÍCH THƯỚC GỐC của bản vẽ.
    public const long MaxDrawingBytes = 160L * 1024 * 1024;
    /// <summary>
    /// Written into every zip, even one with no drawing and no logs.
    /// </summary>
    public const string InfoEntry = "thong-tin.txt";

    // Thư mục tạm riêng cho từng lượt gửi (theo clientId).
    public static string TempFolder(string clientId) =>
        Path.Combine(Path.GetTempPath(), "DraneVik", "gopy", clientId);

    // Ước lượng cỡ gói nén từ cỡ bản vẽ: ~85% cộng 64 KB phần đầu zip.
    public static long EstimateZip(long drawingBytes) => (long)(drawingBytes * 0.85) + 64 * 1024;

    // "X KB" dưới 1 MB, "X,X MB" / "X MB" từ 1 MB trở lên.
    public static string Size(long bytes) =>
        bytes < 1024L * 1024 ? ((bytes + 1023) / 1024) + " KB"
        : ((double)bytes / (1024 * 1024)).ToString(bytes < 100L * 1024 * 1024 ? "0.0" : "0", VN) + " MB";
    /// <summary>
    /// Size uses this culture's comma decimal, so 1,572,864 bytes shows as "1,5 MB". 1,536 bytes
    /// rounds up to "2 KB". From 100 MB up there are no decimals.
    /// </summary>
    private static readonly CultureInfo VN = CultureInfo.GetCultureInfo("vi-VN");

    // Tên entry trong zip: chỉ lấy tên file, thay ký tự không hợp lệ bằng '_'.
    public static string EntryName(string name, string fallback = "ban-ve.dwg")
    {
        // Only the last path segment is kept, so an entry never nests folders, and null becomes
        // empty. For example, "C:\a\b.dwg" gives "b.dwg".
        var s = Path.GetFileName(name ?? "").Trim();
        foreach (var c in Path.GetInvalidFileNameChars()) s = s.Replace(c, '_');
        // Null, blank or a path ending in a separator leaves nothing, so the fallback name is
        // used.
        return s.Length > 0 ? s : fallback;
    }

    // Mở chỉ đọc, vẫn cho chương trình khác ghi/xóa (bản vẽ đang bị AutoCAD giữ).
    public static FileStream OpenShared(string path) =>
        new(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete, 81920, FileOptions.SequentialScan);

    // Chép bản vẽ sang thư mục tạm để nén KHÔNG đụng file đang mở của người dùng.
    public static void CopyShared(string source, string dest)
    {
        // Shared read lets the copy run while another process holds the drawing open for writing.
        using var src = OpenShared(source);
        // Create overwrites any earlier copy at dest.
        using var dst = new FileStream(dest, FileMode.Create, FileAccess.Write, FileShare.None);
        src.CopyTo(dst);
    }

    // Xóa thư mục tạm; lỗi chỉ ghi log, không bao giờ che kết quả gửi góp ý.
    public static void TryDeleteFolder(string dir)
    {
        // Failures are only logged and never rethrown.
        try { if (Directory.Exists(dir)) Directory.Delete(dir, true); }
        catch (Exception ex) { Log.Info("Không xóa được thư mục tạm " + dir + ": " + ex.Message); }
    }

    // Nén bản vẽ, nhật ký và thong-tin.txt vào gói; trả về dung lượng gói.
    public static long BuildZip(string zipPath, string drawing, string drawingEntry,
        IEnumerable<string> logs, string info, CancellationToken ct = default)
    {
        // Creates the target folder so FileMode.Create below can open the zip.
        Directory.CreateDirectory(Path.GetDirectoryName(zipPath)!);
        using var fs = new FileStream(zipPath, FileMode.Create, FileAccess.Write, FileShare.None);
        // The archive takes ownership of fs, and UTF-8 keeps non-ASCII entry names intact.
        using var zip = new ZipArchive(fs, ZipArchiveMode.Create, leaveOpen: false, Encoding.UTF8);
        // With a null drawing, the zip holds only the logs and the info text.
        if (drawing != null)
            AddFile(zip, drawing, EntryName(drawingEntry), ct);
        // Missing logs, such as an absent rolled ".1" file, are skipped rather than failing. The
        // others go under "nhat-ky/".
        foreach (var log in logs.Where(File.Exists))
            AddFile(zip, log, "nhat-ky/" + EntryName(log, "zaldelia.log"), ct);
        // The info text is written in UTF-8 with a byte-order mark.
        using (var w = new StreamWriter(
            zip.CreateEntry(InfoEntry, CompressionLevel.Optimal).Open(), new UTF8Encoding(true)))
            w.Write(info);
        zip.Dispose();
        return new FileInfo(zipPath).Length;
    }

    // Chép file vào entry theo từng khối, kiểm tra hủy giữa các khối.
    private static void AddFile(ZipArchive zip, string path, string entry, CancellationToken ct)
    {
        var e = zip.CreateEntry(entry, CompressionLevel.Optimal);
        // The entry keeps the source file's modification time.
        e.LastWriteTime = File.GetLastWriteTime(path);
        using var src = OpenShared(path);
        using var dst = e.Open();
        var buf = new byte[81920];
        int n;
        while ((n = src.Read(buf, 0, buf.Length)) > 0)
        {
            // Checked after every read, so cancelling throws mid-file and leaves the zip
            // unfinished. The usings still close both streams.
            ct.ThrowIfCancellationRequested();
            dst.Write(buf, 0, n);
        }
    }

    // Nội dung thong-tin.txt: phiên bản, bản vẽ, trạng thái lưu và danh sách xref / ảnh đính kèm.
    public static string InfoText(string zaldeliaVersion, string acadVersion, string drawingPath,
        bool unsaved, bool neverSaved, IEnumerable<(string Name, string Status)> xrefs, DateTime at)
    {
        // Listed once so the count and the loop below see the same items.
        var items = xrefs.ToList();
        var sb = new StringBuilder();
        sb.AppendLine("Gói gửi kèm góp ý ZALDELIA CAD");
        sb.AppendLine($"Lúc gửi: {at:dd/MM/yyyy HH:mm:ss}");
        sb.AppendLine("ZALDELIA CAD " + zaldeliaVersion + " · " + acadVersion);
        // A drawing that was never saved shows only its file name, not a path.
        sb.AppendLine("Bản vẽ: " + (neverSaved ? Path.GetFileName(drawingPath) + " (chưa lưu lần nào)" : drawingPath));
        sb.AppendLine(unsaved
            ? "Bản vẽ có thay đổi chưa lưu — gói chứa bản sao đúng hiện trạng lúc gửi (lưu bằng WBLOCK *: bỏ bớt khối / layer không dùng)."
            : "Bản vẽ không có thay đổi chưa lưu — gói chứa nguyên file trên đĩa.");
        sb.AppendLine();
        sb.AppendLine(items.Count == 0
            ? "Không có xref / ảnh đính kèm."
            : $"Xref / ảnh đính kèm ({items.Count}) — chỉ ghi tên, không gửi file:");
        foreach (var (name, status) in items)
            sb.AppendLine("  " + name + ": " + status);
        return sb.ToString();
    }

    // Nhật ký hiện tại và bản cuộn trước đó (.1).
    public static string[] LogFiles(string logPath) => [logPath, logPath + ".1"];
}
