/*
 * Keeps one shared, ordered list of lesson topics, where list order is catalogue order. Every
 * topic added by Register or ReplaceDomain first passes through Open, which drops or trims lessons
 * tied to locked commands. Transform and MoveByCommand then edit entries in their existing slots
 * and do not run Open again.
 */
using System.Collections.Generic;
using System.Linq;
using DraneVik.Plugin.Core;
namespace DraneVik.Plugin.UI;
/// <summary>
/// Mô hình bài hướng dẫn: mảng, tiêu đề, tóm tắt và danh sách khối nội dung.
/// </summary>
public sealed record GuideTopic(string Domain, string Title, string Summary, IReadOnlyList<GuideBlock> Blocks);
public static class GuideRegistry
{
    /// <summary>
    /// All returns this same list as read-only, so callers see later edits without fetching it
    /// again.
    /// </summary>
    static readonly List<GuideTopic> Topics = new();
    public static IReadOnlyList<GuideTopic> All => Topics;
    public static void Register(IEnumerable<GuideTopic> topics) => Topics.AddRange(Open(topics));

    /// <summary>Thay TOÀN BỘ bài của 1 mảng, giữ vị trí của mảng trong danh mục
    /// (mảng chưa có thì nối vào cuối).</summary>
    public static void ReplaceDomain(string domain, IEnumerable<GuideTopic> topics)
    {
        // The index is taken before removal. Because it is the first match, no topic ahead of it
        // is removed, so it still marks where the domain sat. Example: [A,B,B,C] with domain B
        // gives 1, removal leaves [A,C], and the new B topics go in at 1.
        int at = Topics.FindIndex(t => t.Domain == domain);
        Topics.RemoveAll(t => t.Domain == domain);
        var fresh = Open(topics).ToList();
        if (at < 0 || at > Topics.Count) Topics.AddRange(fresh);
        else Topics.InsertRange(at, fresh);
    }

    /// <summary>Sửa nội dung NGAY TRÊN danh mục đã gắn, từng bài một, giữ nguyên thứ tự.</summary>
    public static void Transform(System.Func<GuideTopic, GuideTopic> change)
    {
        // The indexed write keeps each topic in its slot, and the result is not filtered by Open
        // again.
        for (int i = 0; i < Topics.Count; i++) Topics[i] = change(Topics[i]);
    }

    /// <summary>Chuyển bài thuộc các mảng <paramref name="from"/> sang mảng của lệnh mà bài chạy:
    /// mỗi khối Step/Command bỏ một phiếu qua `domainOf`, mảng nhiều phiếu nhất thắng (hòa thì
    /// lấy mảng xuất hiện trước). Không có phiếu nào thì dùng `fallback`; kết quả `null` giữ
    /// nguyên mảng cũ.</summary>
    public static void MoveByCommand(IReadOnlyCollection<string> from,
        System.Func<string, string> domainOf, System.Func<string, string> fallback)
    {
        Transform(t =>
        {
            if (!from.Contains(t.Domain)) return t;   // đã ở mảng chủ — KHÔNG vận chuyển.
            var votes = t.Blocks.Where(b => b.Command != null
                && (b.Kind is GuideKind.Step or GuideKind.Command))
                .Select(b => domainOf(b.Command)).OfType<string>().ToList();
            // OfType drops null answers from domainOf before counting. Ties go to the domain voted
            // first: votes [X,Y,Y,X] tie 2 to 2, and X wins because its first index is 0.
            string target = votes.Count == 0 ? fallback(t.Domain)
                : votes.GroupBy(v => v).OrderByDescending(g => g.Count()).ThenBy(g => votes.IndexOf(g.Key))
                    .First().Key;
            return target != null && target != t.Domain ? t with { Domain = target } : t;
        });
    }

    /// <summary>Cửa cổng chung cho MỌI nguồn bài.</summary>
    public static IEnumerable<GuideTopic> Open(IEnumerable<GuideTopic> topics) =>
        topics
            // Bài có bước (Step) chạy lệnh đã khóa → bỏ cả bài.
            .Where(t => !t.Blocks.Any(b =>
                b.Kind == GuideKind.Step && b.Command is { } c && FeatureGate.CommandLocked(c)))
            // Bài có khối lệnh mà mọi lệnh đều khóa → KHÔNG vào lưới.
            .Where(t => !t.Blocks.Any(IsCmd) || t.Blocks.Any(b => IsCmd(b) && !FeatureGate.CommandLocked(b.Command)))
            // …còn lại thì bỏ MỌI khối nhắc lệnh đã khóa, GIỮ phần lý thuyết.
            .Select(t => !t.Blocks.Any(b => IsCmd(b) && FeatureGate.CommandLocked(b.Command)) ? t
                : t with { Blocks = t.Blocks.Where(b => !IsCmd(b) || !FeatureGate.CommandLocked(b.Command)).ToList() });

    /// <summary>
    /// Only Command blocks that carry a command count here. Step blocks are checked by Open's first
    /// filter, so a locked Step drops the whole topic, while a locked Command block is only
    /// removed.
    /// </summary>
    static bool IsCmd(GuideBlock b) => b.Kind == GuideKind.Command && b.Command != null;
}
