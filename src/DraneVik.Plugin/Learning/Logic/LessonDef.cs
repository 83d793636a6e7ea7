/*
 * Lessons are immutable records made of ordered steps and labelled with a group, and each lesson's
 * progress lives in a mutable LessonState. Merge reconciles that state with a map from step key to
 * a done flag reported by the project. It adds newly done steps, with who did them, and clears
 * their skips. It drops steps the project no longer reports as done, then sets or clears the
 * finish time. Current, Settled, IsComplete, Count and the missing and prepare lists only read the
 * same state to decide what comes next, so Merge should run before them.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace DraneVik.Plugin.Features.Learning.Logic;

/// <summary>Định nghĩa một bài học: tên, mô tả và các bước theo thứ tự. Dữ liệu tĩnh, bộ não tách khỏi cửa sổ.</summary>
public sealed record LessonDef(
    string Key,
    string Group,
    int Number,
    string Title,
    string Summary,
    int Minutes,
    IReadOnlyList<LessonStep> Steps,
    IReadOnlyList<string>? Given = null)
{
    /// <summary>Tóm tắt đề bài; rỗng khi bài không có.</summary>
    public IReadOnlyList<string> GivenLines => Given ?? System.Array.Empty<string>();

    /// <summary>
    /// Joins group, number and title, e.g. group "Khối lượng", number 1 and title "Từ điểm đo đến
    /// nghiệm thu" give "Khối lượng · Bài 1: Từ điểm đo đến nghiệm thu".
    /// </summary>
    public string FullTitle => $"{Group} · Bài {Number}: {Title}";
    /// <summary>
    /// Linear search by exact key; the first match wins, so a duplicated key resolves to its
    /// earliest step, and -1 means the key is not in this lesson.
    /// </summary>
    public int IndexOf(string stepKey)
    {
        for (var i = 0; i < Steps.Count; i++) if (Steps[i].Key == stepKey) return i;
        return -1;
    }
}

/// <summary>Nhóm bài học và chữ "sắp có" cho nhóm chưa có bài.</summary>
public static class LessonGroups
{
    /// <summary>Chữ cuối mục nhóm trong cây bài học.</summary>
    public static string Upcoming(string group) => group switch
    {
        "Địa chất" => "sắp có — trên chính moong demo (lỗ khoan → vỉa than trên mặt cắt, khối lượng than / đất đá)",
        "Hầm lò" => "sắp có — dùng tệp demo hầm lò riêng, làm sau",
        _ => "sắp có",
    };

    /// <summary>Thứ tự nhóm trong cửa sổ chọn bài.</summary>
    public static readonly IReadOnlyList<string> All =
        new[] { "Khối lượng", "Thiết kế mỏ", "Trắc địa", "Địa chất", "Hầm lò", "Tiện ích" };
}

/// <summary>Tiến độ một bài: bước nào xong (kèm ai xong), bước nào bỏ qua, lúc học xong.</summary>
public sealed class LessonState
{
    public string Lesson { get; set; } = "";
    /// <summary>Bước xong: mã bước → ai tích.</summary>
    public Dictionary<string, StepBy> Done { get; set; } = new();
    /// <summary>
    /// Only read for optional steps: Settled ignores a skip on a required step, so a skip alone
    /// never completes a required step.
    /// </summary>
    public List<string> Skipped { get; set; } = new();
    public DateTime Started { get; set; } = DateTime.Now;
    /// <summary>
    /// Stays null until Merge finds every required step done, and Merge clears it again if a
    /// required step is later reported not done.
    /// </summary>
    public DateTime? Finished { get; set; }
}

/// <summary>Tiến độ bài học. Bộ não thuần.</summary>
public static class LessonProgress
{
    /// <summary>Gộp sự thật của dự án (lệnh chạy, yêu cầu đo đã có kết quả) vào sổ: bước nào dự án đã xong thì coi như xong, kể cả người dùng chưa làm.
    /// Bước dự án báo chưa xong thì bỏ khỏi danh sách đã xong; trạng thái học xong cập nhật theo.
    /// <paramref name="helping"/>: mã bước đang bấm từ bảng hướng dẫn → bước đó ghi là dự án làm hộ.</summary>
    public static bool Merge(LessonState state, LessonDef lesson, IReadOnlyDictionary<string, bool> check, string? helping = null)
    {
        var changed = false;
        foreach (var step in lesson.Steps)
        {
            // Steps absent from the check map are left untouched, so a partial map only affects
            // the steps it names.
            if (!check.TryGetValue(step.Key, out var done)) continue;
            if (done && !state.Done.ContainsKey(step.Key))
            {
                // The marker is written only when a step first becomes done; a step already done
                // keeps its original marker even if it is the one being helped now.
                state.Done[step.Key] = step.Key == helping ? StepBy.Project : StepBy.User;
                // A step that is done can no longer count as skipped.
                state.Skipped.Remove(step.Key);
                changed = true;
            }
            else if (!done && state.Done.Remove(step.Key)) changed = true;
        }
        // Completion is re-evaluated on every merge, so removing a done required step above also
        // reopens a finished lesson.
        if (IsComplete(state, lesson))
        {
            // Set only on the first transition to complete, so repeated merges keep the original
            // finish time.
            if (state.Finished is null) { state.Finished = DateTime.Now; changed = true; }
        }
        else if (state.Finished is not null) { state.Finished = null; changed = true; } // lỡ báo xong thì mở lại
        return changed;
    }

    /// <summary>Bước xong hẳn: đã tích, hoặc tùy chọn và đã bỏ qua.</summary>
    public static bool Settled(LessonState state, LessonStep s) =>
        state.Done.ContainsKey(s.Key) || (s.Optional && state.Skipped.Contains(s.Key));

    /// <summary>Chỉ số bước tiếp theo phải làm; bước tùy chọn chưa làm mà đã có bước bắt buộc sau nó xong thì bỏ qua.</summary>
    public static int Current(LessonState state, LessonDef lesson)
    {
        for (var i = 0; i < lesson.Steps.Count; i++)
        {
            var s = lesson.Steps[i];
            if (Settled(state, s)) continue;
            // Example: steps A (required), B (optional), C (required), with A and C done and B
            // neither done nor skipped. B is passed over here, C is settled, and the method
            // returns -1.
            if (s.Optional && lesson.Steps.Skip(i + 1).Any(n => !n.Optional && state.Done.ContainsKey(n.Key)))
                continue; // bước tùy chọn đã bị vượt qua
            return i;
        }
        // Also returned for a lesson with no steps.
        return -1; // đã xong hết
    }

    /// <summary>
    /// Optional steps never matter here; a lesson with only optional steps counts as complete at
    /// once, because All over an empty sequence is true.
    /// </summary>
    public static bool IsComplete(LessonState state, LessonDef lesson) =>
        lesson.Steps.Where(s => !s.Optional).All(s => state.Done.ContainsKey(s.Key));
    /// <summary>
    /// Skipped steps are not counted as done, but they stay in the total.
    /// </summary>
    public static (int done, int total) Count(LessonState state, LessonDef lesson) =>
        (lesson.Steps.Count(s => state.Done.ContainsKey(s.Key)), lesson.Steps.Count);

    /// <summary>Bước bắt buộc chưa xong nằm trước <paramref name="index"/>: ai nhảy thẳng phải biết mình đang bỏ qua cái gì.</summary>
    public static List<LessonStep> MissingBefore(LessonState state, LessonDef lesson, int index) =>
        lesson.Steps.Take(Math.Max(0, index)).Where(s => !s.Optional && !state.Done.ContainsKey(s.Key)).ToList();

    /// <summary>Bước chưa làm nằm trước <paramref name="index"/>, gồm cả bước không bắt buộc.</summary>
    public static List<LessonStep> ToPrepare(LessonState state, LessonDef lesson, int index) =>
        lesson.Steps.Take(Math.Max(0, index)).Where(s => !state.Done.ContainsKey(s.Key)).ToList();

    public static string StatusText(LessonState state, LessonDef lesson)
    {
        // A missing state means the lesson was never started.
        if (state is null) return "Chưa học";
        // Checked before Current so a finished lesson reads as done even while optional steps are
        // still pending.
        if (state.Finished is not null) return "Đã xong";
        var cur = Current(state, lesson);
        var (done, total) = Count(state, lesson);
        // The step number is shown 1-based, e.g. Current returning 2 in an 8-step lesson with 3
        // steps done gives "Đang học: bước 3 / 8 (3 bước xong)".
        return cur >= 0 ? $"Đang học: bước {cur + 1} / {total} ({done} bước xong)" : "Đã xong";
    }
}
