/*
 * Matches text against DOS-style wildcards by turning each pattern into an anchored,
 * case-insensitive regex. Split breaks a pattern list on semicolons and commas, and MatchesAny
 * accepts text if any one pattern fits.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DraneVik.Plugin.Features.Survey.Logic;

namespace DraneVik.Plugin.Features.Printing.Logic;

/// <summary>Khớp mẫu kiểu DOS dùng chung.
/// `*` = 0..nhiều ký tự, `?` = đúng 1; KHÔNG phân biệt hoa thường; nhiều mẫu tách bởi `;` HOẶC `,`.</summary>
public static class Wildcard
{
    /// <summary>Tách mẫu theo `;` VÀ `,` (trim; bỏ rỗng) qua TextSplit.</summary>
    public static string[] Split(string? patterns)
        => TextSplit.SplitTrim(patterns ?? "", new[] { ';', ',' }, true);

    /// <summary>Khớp mẫu DOS: `*`=0..nhiều ký tự, `?`=đúng 1; KHÔNG phân biệt hoa thường.</summary>
    public static bool IsMatch(string text, string pattern)
    {
        // Regex.Escape turns * and ? into \* and \?, which are then swapped for .* and .; for
        // example *.pdf becomes ^.*\.pdf$.
        string rx = "^" + System.Text.RegularExpressions.Regex.Escape(pattern)
            .Replace("\\*", ".*").Replace("\\?", ".") + "$";
        return System.Text.RegularExpressions.Regex.IsMatch(text, rx,
            System.Text.RegularExpressions.RegexOptions.IgnoreCase
            | System.Text.RegularExpressions.RegexOptions.CultureInvariant);
    }

    /// <summary>
    /// An empty pattern list yields false.
    /// </summary>
    public static bool MatchesAny(string text, IEnumerable<string> patterns)
        => patterns.Any(p => IsMatch(text, p));
}
