/*
 * Settles where the PDF files of a run go and how long their paths may be. Long paths are written
 * through LongPath; a default folder (next to the drawing) that is itself too long gives way to
 * the user's Documents folder, while a folder the user chose is kept and reported.
 */
using System;
using System.IO;

namespace DraneVik.Plugin.Features.Printing.Logic;

public static class OutputFolderResolver
{
    /// <summary>Paths written through LongPath stay under this many characters.</summary>
    public const int PathLimit = 400;
    /// <summary>A folder must leave at least this much room for the file names.</summary>
    public const int NameRoom = 40;

    public sealed record Result(string Folder, int PathLimit, string? Warning);

    public static Result Resolve(string folder, bool isDefault)
    {
        string full = LongPath.Normalize(folder);
        if (full.Length + NameRoom < PathLimit) return new Result(full, PathLimit, null);
        if (!isDefault)
            return new Result(full, PathLimit, $"Thư mục lưu dài {full.Length} ký tự — tên file sẽ bị rút gọn.");
        string fallback = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal), Path.GetFileName(full));
        return new Result(fallback, PathLimit,
            $"Thư mục cạnh bản vẽ quá dài ({full.Length} ký tự) — PDF lưu vào {fallback}.");
    }
}
