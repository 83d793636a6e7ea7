/*
 * Pure decision and text helpers for the update notice, with no UI or drawing-host types. Decide
 * chooses no notice, a dialog or a tray hint from the versions, the user's choices and a snooze
 * time. UpdatedFrom yields the version the user just left, which fits NotesBetween's exclusive
 * lower bound. EmbeddedNotes supplies the shipped notes in manifest order, NotesBetween filters
 * them and sorts them newest first, and WithoutInstallHint trims each note's text.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace DraneVik.Plugin.Core;

/// <summary>
/// Quyết định hiển thị tự động khi khởi động và ghép nội dung "có gì mới". Không phụ thuộc WPF/AutoCAD
/// → kiểm thử được bằng net48.
/// </summary>
public static class UpdateNotice
{
    public const int SnoozeDays = 3;
    private const string Prefix = "ReleaseNotes.";

    /// <summary>
    /// Quy tắc: có bản mới hơn + chưa bỏ qua bản đó + đang bật thông báo → hộp thoại; còn trong thời gian
    /// hoãn nhắc thì chỉ báo ở khay.
    /// </summary>
    public static NoticeKind Decide(Version? current, Version? latest, bool notify, string? skippedVersion, DateTime snoozeUntil, DateTime now)
    {
        if (latest == null || latest <= current || !notify) return NoticeKind.None;
        // An empty or unparsable skipped value never blocks the notice; only an exact match with
        // latest does.
        if (Version.TryParse(skippedVersion, out var skipped) && skipped == latest) return NoticeKind.None;
        // For example, with latest 1.2 against current 1.1 and nothing skipped, a snooze time
        // still ahead gives Tray, while a default SnoozeUntil is never ahead and so gives Dialog.
        return now >= snoozeUntil ? NoticeKind.Dialog : NoticeKind.Tray;
    }

    /// <summary>
    /// Xác định có phải vừa chạy sang bản mới: từ bản đã lưu, hoặc (chưa có lưu) bản cũ gần nhất trong các
    /// bản đã biết. Trả null nếu không xác định được hoặc bản đó không cũ hơn.
    /// </summary>
    public static Version? UpdatedFrom(string? lastRunVersion, bool ranBefore, Version current, IEnumerable<Version> knownVersions)
    {
        if (Version.TryParse(lastRunVersion, out var last))
            return last < current ? last : null;
        if (!ranBefore) return null;
        // For example, known {1.0, 1.1, 1.2} with current 1.1 gives 1.0; when nothing is lower,
        // DefaultIfEmpty supplies null and Max returns null.
        return knownVersions.Where(v => v < current).DefaultIfEmpty().Max();
    }

    /// <summary>Các bản nằm trong (after, upTo], mới → cũ. after null = lấy từ đầu.</summary>
    public static IReadOnlyList<(Version Version, string Markdown)> NotesBetween(
        IEnumerable<(Version Version, string Markdown)> all, Version? after, Version upTo) =>
        all.Where(n => (after == null || n.Version > after) && n.Version <= upTo)
           .OrderByDescending(n => n.Version)
           .ToList();

    /// <summary>Bỏ đoạn hướng dẫn cài đặt ở đầu note (người dùng đã cài phần mềm nên không cần đọc).</summary>
    public static string WithoutInstallHint(string markdown)
    {
        var kept = new List<string>();
        var skipping = false;
        foreach (var line in markdown.Replace("\r", "").Split('\n'))
        {
            var t = line.TrimStart();
            // A marker line is dropped and starts skipping; the lines after it go too, until a
            // blank line or heading, which is kept.
            if (t.StartsWith("**Cài đặt:**") || t.StartsWith("**Cập nhật:**")) { skipping = true; continue; }
            if (t.Length == 0 || t.StartsWith('#')) skipping = false; // tiêu đề / đoạn trống → dừng khối hướng dẫn
            if (!skipping) kept.Add(line);
        }
        return string.Join("\n", kept);
    }

    /// <summary>Các note nhúng trong tích hợp.</summary>
    public static IReadOnlyList<(Version Version, string Markdown)> EmbeddedNotes()
    {
        var asm = typeof(UpdateNotice).Assembly;
        var notes = new List<(Version, string)>();
        foreach (var name in asm.GetManifestResourceNames())
        {
            if (!name.StartsWith(Prefix, StringComparison.Ordinal) || !name.EndsWith(".md", StringComparison.Ordinal)) continue;
            // For example, ReleaseNotes.1.2.md slices to 1.2; a middle part that does not parse as
            // a version is skipped below.
            var ver = name[Prefix.Length..^".md".Length];
            if (!Version.TryParse(ver, out var v)) continue;
            using var s = asm.GetManifestResourceStream(name);
            if (s == null) continue;
            using var r = new System.IO.StreamReader(s);
            notes.Add((v, r.ReadToEnd()));
        }
        return notes;
    }
}
