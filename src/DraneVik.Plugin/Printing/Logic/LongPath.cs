/*
 * File access for paths past the old 260-character limit. A path that needs it is handed to the
 * .NET file classes with the \\?\ prefix (\\?\UNC\ for network shares), which .NET Framework 4.6.2
 * and later pass straight to Windows; shorter paths go through unchanged.
 */
using System;
using System.IO;

namespace DraneVik.Plugin.Features.Printing.Logic;

/// <summary>Đọc, ghi, chuyển, xoá file theo đường dẫn dài (quá 260 ký tự).</summary>
public static class LongPath
{
    private const string Prefix = @"\\?\";

    /// <summary>Đường dẫn dài tới mức thư mục (248) hoặc file (260) không còn đi qua API cũ.</summary>
    public static bool NeedsNative(string path)
        => path.StartsWith(Prefix, StringComparison.Ordinal) || path.Length >= 248;

    /// <summary>Dạng đưa cho API file: thêm \\?\ khi cần, không thì giữ nguyên.</summary>
    public static string ForIo(string path)
    {
        if (!NeedsNative(path) || path.StartsWith(Prefix, StringComparison.Ordinal)) return path;
        return path.StartsWith(@"\\", StringComparison.Ordinal) ? Prefix + @"UNC\" + path.Substring(2) : Prefix + path;
    }

    /// <summary>Thư mục cha, null với gốc ổ đĩa hoặc chuỗi rỗng.</summary>
    public static string? GetParent(string path)
        => string.IsNullOrEmpty(path) ? null : Path.GetDirectoryName(path);

    public static bool FileExists(string path) => File.Exists(ForIo(path));

    public static void DeleteFile(string path) => File.Delete(ForIo(path));

    public static FileStream Open(string path, FileMode mode, FileAccess access, FileShare share)
        => new(ForIo(path), mode, access, share);

    public static FileStream OpenRead(string path) => Open(path, FileMode.Open, FileAccess.Read, FileShare.Read);

    public static FileStream Create(string path) => Open(path, FileMode.Create, FileAccess.Write, FileShare.None);

    /// <summary>Đổi tên/chuyển file; <paramref name="overwrite"/> thay file đích nếu đã có.</summary>
    public static void Move(string source, string target, bool overwrite)
    {
        if (overwrite && FileExists(target)) DeleteFile(target);
        File.Move(ForIo(source), ForIo(target));
    }

    public static bool DirectoryExists(string path) => Directory.Exists(ForIo(path));

    public static void CreateDirectory(string path) => Directory.CreateDirectory(ForIo(path));

    /// <summary>A full path in composed Unicode form (FormC), without trailing separators.</summary>
    public static string Normalize(string path)
    {
        string full = Path.GetFullPath(path.Trim()).Normalize(System.Text.NormalizationForm.FormC);
        string root = Path.GetPathRoot(full) ?? "";
        return full.Length > root.Length ? full.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) : full;
    }
}
