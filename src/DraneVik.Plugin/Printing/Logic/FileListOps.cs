/*
 * Pure helpers for source file lists: filtering by extension, merging without duplicates, scanning
 * folders, natural ordering, moving selected rows, naming a merged PDF and reserving unique names.
 * Paths are compared by their Normalize form and without regard to case. All methods except Move
 * and Reserve return new lists rather than changing their inputs.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;

namespace DraneVik.Plugin.Features.Printing.Logic;

/// <summary>
/// Thao tác trên danh sách file của tab nguồn: thêm có khử trùng, nhập từ thư mục, sắp theo
/// thứ tự tự nhiên, chuyển lên–xuống, đặt tên gợi ý khi gộp, cấp tên duy nhất.
/// </summary>
public static class FileListOps
{
    /// <summary>Đúng đuôi (không phân biệt hoa thường) và không phải file tạm "~$".</summary>
    public static bool HasExtension(string path, string extension)
        => string.Equals(Path.GetExtension(path), extension, StringComparison.OrdinalIgnoreCase)
            && !Path.GetFileName(path).StartsWith("~$", StringComparison.Ordinal);

    /// <summary>Danh sách cũ cộng các file mới đúng đuôi và chưa có (so theo đường dẫn đầy đủ,
    /// không phân biệt hoa thường), kèm số file đã thêm.</summary>
    public static (List<string> Files, int AddedCount) AddUnique(
        IEnumerable<string> existing, IEnumerable<string> added, string extension)
    {
        // Existing entries are kept exactly as given, while their normalized forms seed the
        // duplicate set; duplicates already in the existing list are not removed.
        var source = existing.ToList();
        var seen = new HashSet<string>(source.Select(Normalize), StringComparer.OrdinalIgnoreCase);
        int count = 0;
        foreach (var path in added)
        {
            // Blank paths and paths with the wrong extension are skipped silently and are not
            // counted.
            if (string.IsNullOrWhiteSpace(path)) continue;
            var normalized = Normalize(path);
            if (!HasExtension(normalized, extension)) continue;
            if (seen.Add(normalized))
            {
                // The normalized form is stored, not the raw input, so a quoted path with spaces
                // is added as a full path.
                source.Add(normalized);
                count++;
            }
        }
        return (source, count);
    }

    /// <summary>Toàn bộ file đúng đuôi trong thư mục (đệ quy tuỳ chọn), theo tên tự nhiên.</summary>
    public static List<string> FromFolder(string folder, string extension, bool recursive)
    {
        var result = new List<string>();
        Collect(folder, extension, recursive, result);
        return result;
    }

    private static void Collect(string folder, string extension, bool recursive, List<string> result)
    {
        string[] files, subs;
        // A folder that cannot be read contributes nothing, and the scan carries on with the
        // sibling folders.
        try
        {
            files = Directory.GetFiles(folder);
            subs = recursive ? Directory.GetDirectories(folder) : Array.Empty<string>();
        }
        catch (UnauthorizedAccessException) { return; }
        catch (IOException) { return; }

        // Each folder's own files come before the files of its subfolders, giving a depth-first
        // order.
        result.AddRange(files.Where(f => HasExtension(f, extension))
            .OrderBy(Path.GetFileName, Survey.Logic.NaturalComparer.Instance));
        // When recursive is false, subs is empty, so only the top folder is read.
        foreach (var sub in subs.OrderBy(Path.GetFileName, Survey.Logic.NaturalComparer.Instance))
            Collect(sub, extension, true, result);
    }

    /// <summary>Sắp theo tên file tự nhiên, rồi theo thư mục cha.</summary>
    public static List<string> SortNatural(IEnumerable<string> paths)
        => paths.OrderBy(Path.GetFileName, Survey.Logic.NaturalComparer.Instance)
            .ThenBy(p => LongPath.GetParent(p) ?? "", Survey.Logic.NaturalComparer.Instance)
            .ToList();

    /// <summary>Dời các mục đang chọn lên/xuống một bậc: trả lại chỉ số sau dời.</summary>
    public static List<int> Move<T>(IList<T> list, IEnumerable<int> selected, int delta)
    {
        // Out-of-range and repeated indices are dropped, and the rest are sorted in ascending
        // order.
        var indices = selected.Where(i => i >= 0 && i < list.Count).Distinct().OrderBy(i => i).ToList();
        if (indices.Count == 0 || (delta != -1 && delta != 1)) return indices;
        // Chặn dời vùng chọn ra khỏi biên.
        if (delta < 0 ? indices[0] == 0 : indices[indices.Count - 1] == list.Count - 1) return indices;
        // The iteration order keeps adjacent selected rows from swapping with each other. For
        // [a,b,c,d] with {1,2} moved up, the list becomes [b,a,c,d] and then [b,c,a,d], and the
        // method returns {0,1}.
        foreach (var index in delta < 0 ? indices : ((IEnumerable<int>)indices).Reverse())
            (list[index], list[index + delta]) = (list[index + delta], list[index]);
        return indices.Select(i => i + delta).ToList();
    }

    /// <summary>Tên gợi ý cho file PDF gộp: tên thư mục chung gần nhất + " - tổng hợp";
    /// không có thư mục chung thì "Tổng hợp".</summary>
    public static string SuggestMergedName(IReadOnlyList<string> paths)
    {
        // Chuẩn hoá đường dẫn trước khi so thư mục cha.
        var folders = paths.Select(p => LongPath.GetParent(Normalize(p)) ?? "").Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        // Once any parent is empty, the fold stays empty, because CommonFolder returns "" for an
        // empty input.
        var common = folders.Count == 0 ? null : folders.Aggregate(CommonFolder);
        // For C:\Jobs\A\x and C:\Jobs\B\y, the common folder is C:\Jobs and the leaf is "Jobs". A
        // drive-only common folder yields an empty leaf, which falls back to "Tổng hợp".
        var leaf = string.IsNullOrEmpty(common) ? "" : Path.GetFileName(common.TrimEnd('\\', '/'));
        return FileNameBuilder.Sanitize(string.IsNullOrWhiteSpace(leaf) ? "Tổng hợp" : leaf + " - tổng hợp");
    }

    private static string CommonFolder(string a, string b)
    {
        if (a.Length == 0 || b.Length == 0) return "";
        // Splitting only on backslash works because the parents come from GetFullPath, which uses
        // backslashes on Windows.
        var partsA = a.TrimEnd('\\').Split('\\');
        var partsB = b.TrimEnd('\\').Split('\\');
        int n = 0;
        while (n < partsA.Length && n < partsB.Length && string.Equals(partsA[n], partsB[n], StringComparison.OrdinalIgnoreCase)) n++;
        // n is 0 when the paths are on different drives.
        return n == 0 ? "" : string.Join("\\", partsA.Take(n));
    }

    /// <summary>Cấp tên duy nhất cho từng tên trong <paramref name="names"/>, tránh mọi tên đã
    /// có trong <paramref name="used"/> (được cập nhật): tên trùng thì thêm tiền tố
    /// <paramref name="prefix"/> nếu chưa có, vẫn trùng thì thêm hậu tố _2, _3…</summary>
    public static List<string> Reserve(
        IReadOnlyList<string> names, ISet<string> used, string prefix)
    {
        var reserved = new List<string>(names.Count);
        foreach (var raw in names)
        {
            var name = raw;
            // The prefix is tested against the raw name, so a name that already starts with
            // prefix_ is not given the prefix twice.
            if (used.Contains(name) && prefix.Length > 0
                && !raw.StartsWith(prefix + "_", StringComparison.OrdinalIgnoreCase))
                name = FileNameBuilder.Sanitize(prefix + "_" + raw);
            var stem = name;
            int n = 2;
            while (used.Contains(name)) name = stem + "_" + n++.ToString(CultureInfo.InvariantCulture);
            // Changing used makes later names in the same batch avoid earlier ones; matching
            // follows the set's own comparer.
            used.Add(name);
            reserved.Add(name);
        }
        return reserved;
    }

    private static string Normalize(string path)
    {
        // Surrounding quotes from pasted paths are stripped. If GetFullPath throws, the method
        // returns the input with only whitespace trimmed, so its quotes are kept.
        try { return Path.GetFullPath(path.Trim().Trim('"')); }
        catch (Exception) { return path.Trim(); }
    }
}
