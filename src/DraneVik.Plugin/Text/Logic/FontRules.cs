/*
 * Chooses replacement font names in both directions between legacy TCVN3 fonts and standard
 * Unicode fonts. Names are compared after VnText.FontName strips the path and any known extension.
 * Target handles legacy-to-Unicode swaps and consults the caller's rules before falling back to
 * substring heuristics. For the reverse direction, LegacyTarget always gives an answer, while the
 * dictionary-backed LegacyTargetOrNull answers only for listed Latin fonts. TtfFile maps a few
 * typefaces to system font file names.
 */
using System.Collections.Generic;

namespace DraneVik.Plugin.Features.Text.Logic
{
    /// <summary>Luật thay font giữa phông ANSI legacy và phông Unicode; người dùng có thể
    /// thêm luật ưu tiên.</summary>
    public static class FontRules
    {
        /// <summary>
        /// Comparison key is the name with its path and known extension removed, then lower-cased,
        /// so "Fonts/Times.ttf" and "times" compare equal.
        /// </summary>
        private static string Key(string font) =>
            VnText.FontName(font).ToLowerInvariant();

        /// <summary>Font đích cho một font ANSI: luật người dùng trước, rồi heuristic
        /// serif/mono, mặc định Arial.</summary>
        public static string Target(string oldFont, IEnumerable<FontRule> rules)
        {
            var key = Key(oldFont);
            foreach (var r in rules)
            {
                // The first rule whose From matches wins; rules with a blank From or To are
                // ignored, and To is returned trimmed.
                if (r.From.Trim().Length > 0 && r.To.Trim().Length > 0 && Key(r.From) == key)
                    return r.To.Trim();
            }
            // Leading dots are dropped before the heuristics, so ".VnTimeH" becomes "vntimeh",
            // matches "time" and gives Times New Roman; the serif test runs before the "courier"
            // and "narrow" tests.
            var t = key.TrimStart('.');
            if (t.Contains("time") || t.Contains("roman") || t.Contains("century") || t.Contains("bodoni"))
                return "Times New Roman";
            if (t.Contains("courier")) return "Courier New";
            if (t.Contains("narrow")) return "Arial Narrow";
            return "Arial";
        }

        /// <summary>Đối xứng ngược: phông Unicode → phông TCVN3 (.VnXxx).</summary>
        public static string LegacyTarget(string unicodeFont)
        {
            // Unlike LegacyTargetOrNull, names that match nothing fall back to .VnArial, e.g.
            // "Arial Narrow" gives ".VnArial Narrow" and "Calibri" gives ".VnArial".
            var key = Key(unicodeFont);
            if (key.Contains("time") || key.Contains("roman")) return ".VnTime";
            if (key.Contains("narrow")) return ".VnArial Narrow";
            if (key.Contains("courier")) return ".VnCourier New";
            return ".VnArial";
        }

        /// <summary>.VnXxx tương ứng của một phông Latin đã biết; null với mọi phông khác.</summary>
        public static string? LegacyTargetOrNull(string font)
        {
            // Blank names give null; the lookup goes through FontName and a case-insensitive
            // dictionary, so "Arial.ttf" finds the "arial" entry.
            if (string.IsNullOrWhiteSpace(font) || !LatinToLegacy.TryGetValue(VnText.FontName(font), out var legacy)) return null;
            return legacy;
        }

        /// <summary>
        /// Keys include file base names such as arialn and cour, so font file names resolve as well
        /// as typeface names.
        /// </summary>
        private static readonly Dictionary<string, string> LatinToLegacy =
            new Dictionary<string, string>(System.StringComparer.OrdinalIgnoreCase)
            {
                ["arial"] = ".VnArial", ["tahoma"] = ".VnArial", ["calibri"] = ".VnArial",
                ["segoe ui"] = ".VnArial", ["segoeui"] = ".VnArial", ["verdana"] = ".VnArial",
                ["times new roman"] = ".VnTime", ["times"] = ".VnTime",
                ["arial narrow"] = ".VnArial Narrow", ["arialn"] = ".VnArial Narrow",
                ["courier new"] = ".VnCourier New", ["cour"] = ".VnCourier New",
            };

        /// <summary>File TTF hệ thống tương ứng của một typeface phổ biến.</summary>
        public static string? TtfFile(string typeface)
        {
            // Only trimming and lower-casing are applied, so a name carrying an extension or a
            // path returns null.
            switch (typeface.Trim().ToLowerInvariant())
            {
                case "arial": return "arial.ttf";
                case "times new roman": return "times.ttf";
                case "arial narrow": return "arialn.ttf";
                case "tahoma": return "tahoma.ttf";
                case "courier new": return "cour.ttf";
                case "calibri": return "calibri.ttf";
                case "segoe ui": return "segoeui.ttf";
                default: return null;
            }
        }

        /// <summary>Phông Unicode chuẩn để gợi ý.</summary>
        public static readonly string[] StandardFonts =
            { "Arial", "Times New Roman", "Arial Narrow", "Tahoma", "Courier New", "Calibri", "Segoe UI" };
    }
}
