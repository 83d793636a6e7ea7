/*
 * Turns a source-to-target layer name map into ordered rename and merge steps. Targets are grouped
 * case-insensitively. Each group gets at most one Rename, and every other source in it becomes a
 * Merge into that target.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace DraneVik.Plugin.Features.Layers.Logic;

/// <summary>Một bước gộp/đổi tên layer (thuần).</summary>
public sealed record MergeStep(MergeKind Kind, string From, string To);

public static class LayerMergePlan
{
    /// <summary>Map từ→đến thành kế hoạch BƯỚC cho từng layer hiện có (thuần).
    /// Đích chưa tồn tại (hoặc có nguồn trùng tên đích, khác hoa/thường) → 1 Rename; các nguồn còn lại → 1 Merge/layer.
    /// Đích rỗng hoặc = chính nguồn → bỏ qua. Kết quả sắp xếp theo loại bước.</summary>
    public static List<MergeStep> Build(IReadOnlyDictionary<string, string> mapping, IEnumerable<string> existingLayers)
    {
        var have = new HashSet<string>(existingLayers, StringComparer.OrdinalIgnoreCase);
        // Entries with a blank target, or a target identical to the source, are dropped. A
        // case-only change such as "wall"→"WALL" is kept.
        var pairs = mapping.Where(kv => kv.Value.Trim().Length > 0 && !kv.Key.Equals(kv.Value.Trim(), StringComparison.Ordinal))
                           .Select(kv => (from: kv.Key, to: kv.Value.Trim()))
                           .ToList();
        var steps = new List<MergeStep>();
        // nhóm theo đích: một bước mỗi nguồn; nguồn được đổi tên thì không gộp
        foreach (var grp in pairs.GroupBy(p => p.to, StringComparer.OrdinalIgnoreCase))
        {
            string to = grp.Key;
            var froms = grp.Select(p => p.from).ToList();
            string? same = froms.FirstOrDefault(s => s.Equals(to, StringComparison.OrdinalIgnoreCase));
            // For example, "W1"→"WALL" and "W2"→"WALL" with no WALL layer give Rename W1→WALL and
            // Merge W2→WALL. If WALL already exists, both become merges. A source spelled like the
            // target ignoring case is always the one renamed.
            string? renameSrc = !have.Contains(to) || same != null
                ? same ?? froms[0]
                : null;   // đích đã có → mọi nguồn đều GỘP VÀO nó
            if (renameSrc != null)
            {
                steps.Add(new MergeStep(MergeKind.Rename, renameSrc, to));
                froms.Remove(renameSrc);
            }
            steps.AddRange(froms.Select(s => new MergeStep(MergeKind.Merge, s, to)));
        }
        // OrderBy is stable, so steps keep their map order within each kind.
        return steps.OrderBy(s => s.Kind).ToList();
    }
}
