/*
 * Matches layer names against wildcard group definitions, proposes groups from names already in
 * the drawing, and turns a group action into per-layer property changes. Split turns the pattern
 * text into include and exclude lists. Like compiles each entry into an anchored, case-insensitive
 * regex, and Matches and Members apply those lists to the layers. Suggest relies on Members to
 * drop any candidate that would hold fewer than two layers.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace DraneVik.Plugin.Features.Layers.Logic;

/// <summary>Nhóm layer theo pattern tên (wildcard) và điều khiển AutoCAD theo nhóm. Pure → testable.
/// Pattern: "*" = bất kỳ ký tự nào · "?" = 1 ký tự · "#" = 1 chữ số. Nhiều pattern cách nhau ";" hoặc xuống dòng.</summary>
public static class LayerGroups
{
    /// <summary>Wildcard → khớp tên (không phân biệt hoa/thường, khớp toàn bộ tên).</summary>
    public static bool Like(string name, string pattern)
    {
        // Each wildcard becomes a regex fragment and every other character is escaped, so
        // "A-20##Q?" matches "a-2024Q3" but not "A-2024Q". The ^ and $ anchors force a match on
        // the whole name.
        var rx = new StringBuilder("^");
        foreach (char c in pattern.Trim())
            rx.Append(c switch
            {
                '*' => ".*",
                '?' => ".",
                '#' => "[0-9]",
                _ => Regex.Escape(c.ToString()),
            });
        rx.Append('$');
        return Regex.IsMatch(name, rx.ToString(),
            RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
    }

    /// <summary>Tách khuôn thành các pattern thường và pattern loại trừ (bắt đầu bằng "!").</summary>
    public static (List<string> include, List<string> exclude) Split(string? patterns)
    {
        var inc = new List<string>();
        var exc = new List<string>();
        // Entries are separated by semicolons or either newline character. For example, "A-*;
        // !A-TMP*" gives include ["A-*"] and exclude ["A-TMP*"]. A bare "!" is dropped, and null
        // yields two empty lists.
        foreach (var raw in (patterns ?? "").Split(new[] {';', '\n', '\r'}, StringSplitOptions.RemoveEmptyEntries))
        {
            string p = raw.Trim();
            if (p.Length == 0) continue;
            if (p[0] == '!') { if (p.Length > 1) exc.Add(p.Substring(1).Trim()); }
            else inc.Add(p);
        }
        return (inc, exc);
    }

    /// <summary>Layer có thuộc nhóm không: khớp ít nhất 1 pattern thường và không khớp loại trừ nào.</summary>
    public static bool Matches(string layer, string patterns)
    {
        var (inc, exc) = Split(patterns);
        // With no include pattern Any is false, so a group made only of exclusions never has
        // members.
        return inc.Any(p => Like(layer, p)) && !exc.Any(p => Like(layer, p));
    }

    /// <summary>Thành viên của nhóm, sắp xếp theo bảng chữ cái (không phân biệt hoa/thường).</summary>
    public static List<string> Members(IEnumerable<string> layers, string patterns)
        => layers.Where(l => Matches(l, patterns))
                 .OrderBy(l => l, StringComparer.OrdinalIgnoreCase)
                 .ToList();

    /// <summary>Gợi ý nhóm dựa trên tên layer trong bản vẽ: theo năm, quý, nhóm trong <see cref="LayerStandard.Groups"/> và mảnh.
    /// Chỉ gợi ý nhóm có ≥2 layer khớp (nhóm rỗng/1 layer không có ích) và bỏ tên đã tồn tại trong <paramref name="existingNames"/>. CHƯA lưu.</summary>
    public static List<LayerGroup> Suggest(IReadOnlyCollection<string> layers, IEnumerable<string>? existingNames = null)
    {
        // Seeded case-insensitively with the caller's names. Add also records each accepted name,
        // so the first candidate with a given name wins.
        var have = new HashSet<string>(existingNames ?? Array.Empty<string>(), StringComparer.OrdinalIgnoreCase);
        var res = new List<LayerGroup>();
        void Add(string name, string patterns, string note)
        {
            if (have.Contains(name)) return;
            if (Members(layers, patterns).Count < 2) return;     // gợi ý vô ích nếu hiện ≤1 layer
            have.Add(name);
            res.Add(new LayerGroup { Name = name, Patterns = patterns, Note = note });
        }

        // kỳ năm (kèm quý Q1–Q4 hoặc tháng T01–T12) ở cuối tên; khóa 4 chữ số 19xx/20xx để không bắt nhầm
        var years = new SortedSet<string>();
        var quarters = new SortedSet<string>();
        foreach (var l in layers)
        {
            // Only a trailing "-" followed by 19xx or 20xx counts, optionally with Q1–Q4 or
            // T01–T12 after it. "KT-2024Q3" adds year 2024 and quarter "2024Q3", while
            // "KT-2024T05" adds only the year.
            var m = Regex.Match(l, @"-((?:19|20)\d{2})(Q[1-4]|T(?:0[1-9]|1[0-2]))?$", RegexOptions.IgnoreCase);
            if (!m.Success) continue;
            years.Add(m.Groups[1].Value);
            if (m.Groups[2].Value.StartsWith("Q", StringComparison.OrdinalIgnoreCase))
                quarters.Add(m.Groups[1].Value + m.Groups[2].Value.ToUpperInvariant());
        }
        foreach (var y in years)
            Add("Năm " + y, "*-" + y + ";*-" + y + "Q?;*-" + y + "T##", "Layer có kỳ năm " + y + " (kể cả quý, tháng)");
        // Quarter keys are always four year digits, "Q" and one digit, so Substring(5) is the
        // quarter number and Substring(0, 4) is the year. For example, "2024Q3" becomes "Quý
        // 3/2024" with pattern "*-2024Q3".
        foreach (var q in quarters)
            Add("Quý " + q.Substring(5) + "/" + q.Substring(0, 4), "*-" + q, "Layer kỳ quý " + q.Substring(5) + " năm " + q.Substring(0, 4));

        // nhóm trong LayerStandard theo tiền tố tên
        foreach (var (prefix, why) in LayerStandard.Groups)
            Add("Nhóm " + prefix, prefix + "-*", why);

        // mảnh: tên chứa "MANH" + ký danh mảnh
        var manhs = new SortedSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var l in layers)
        {
            // Only the first occurrence in each name is used. The key is the longest run of
            // letters and digits after "MANH" and an optional separator, so "NEN_MANH-12A" yields
            // "12A".
            var m = Regex.Match(l, @"MANH[_\- ]?([A-Z0-9]+)", RegexOptions.IgnoreCase);
            if (m.Success) manhs.Add(m.Groups[1].Value.ToUpperInvariant());
        }
        foreach (var k in manhs)
            Add("Mảnh " + k, "*MANH" + k + "*;*MANH_" + k + "*;*MANH-" + k + "*;*MANH " + k + "*", "Layer mảnh " + k);

        return res;
    }

    /// <summary>Tính các thay đổi cần áp cho một nhóm theo hành động (thuần) → (nameB, toB, lockB) null = giữ nguyên.
    /// Layer hiện tại (<paramref name="isCurrent"/>) không bị đóng băng (nhiều API từ chối đóng băng layer current).</summary>
    public static (bool? nameB, bool? toB, bool? lockB) Plan(LayerGroupAction a, bool inGroup, bool isCurrent)
        => a switch
        {
            LayerGroupAction.On     => inGroup ? (false, (bool?)null, null) : (null, null, null),
            LayerGroupAction.Off    => inGroup ? (true,  (bool?)null, null) : (null, null, null),
            LayerGroupAction.Freeze => inGroup && !isCurrent ? ((bool?)null, true, null) : (null, null, null),
            LayerGroupAction.Thaw   => inGroup ? ((bool?)null, false, null) : (null, null, null),
            LayerGroupAction.Lock   => inGroup ? ((bool?)null, null, true) : (null, null, null),
            LayerGroupAction.Unlock => inGroup ? ((bool?)null, null, false) : (null, null, null),
            // Cô lập: chỉ hiện nhóm — tắt mọi layer ngoài nhóm, bật lại nhóm
            LayerGroupAction.Isolate => inGroup ? (false, false, (bool?)null) : isCurrent ? (null, null, null) : (true, (bool?)null, null),
            LayerGroupAction.ShowAll => (false, false, null),
            _ => (null, null, null),
        };

    /// <summary>
    /// ShowAll and any unlisted value fall through to the default label.
    /// </summary>
    public static string Describe(LayerGroupAction a) => a switch
    {
        LayerGroupAction.On => "bật",
        LayerGroupAction.Off => "tắt",
        LayerGroupAction.Freeze => "đóng băng",
        LayerGroupAction.Thaw => "tan băng",
        LayerGroupAction.Lock => "khóa",
        LayerGroupAction.Unlock => "mở khóa",
        LayerGroupAction.Isolate => "chỉ hiện nhóm (tắt layer khác)",
        _ => "hiện tất cả layer",
    };
}
