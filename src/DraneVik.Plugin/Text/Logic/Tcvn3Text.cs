/*
 * Converts Unicode text into TCVN3 characters for legacy fonts, either as a plain string or as
 * MTEXT contents walked by MTextCodec. It returns null whenever the output would equal the input.
 * lowered reports how many capitals had no TCVN3 form and were written in lower case.
 */
namespace DraneVik.Plugin.Features.Text.Logic
{
    /// <summary>
    /// Chuyển văn bản Unicode sang TCVN3 (xem <see cref="VnText.UnicodeToTcvn3"/>).
    /// </summary>
    public static class Tcvn3Text
    {
        /// <summary>
        /// Một run văn bản: null nếu không có gì cần đổi.
        /// </summary>
        public static string Convert(string? text, out int lowered)
        {
            lowered = 0;
            // Pure ASCII needs no conversion, since UnicodeToTcvn3 copies those characters
            // unchanged.
            if (string.IsNullOrEmpty(text) || !HasNonAscii(text)) return null;
            string tcvn = VnText.UnicodeToTcvn3(text, out lowered);
            // Non-ASCII text with no mapped characters comes back identical; lowered is reset so a
            // null result always reports 0.
            if (tcvn == text)
            {
                lowered = 0;
                return null;
            }
            return tcvn;
        }

        /// <summary>
        /// Chuyển nội dung MTEXT sang TCVN3, giữ nguyên mã định dạng: run trong nhóm phông
        /// legacy giữ nguyên; run ở phông gốc hoặc phông Latin đã biết được chuyển, và tên
        /// phông Latin đó được đổi sang .VnXxx tương ứng. null nếu không có thay đổi.
        /// </summary>
        public static string ConvertMText(string contents, string baseFont, out int lowered)
        {
            // The closures accumulate low and changed across all runs and font codes; lowered is
            // set only once a result is returned.
            int low = 0;
            lowered = 0;
            if (string.IsNullOrEmpty(contents)) return null;
            bool changed = false;
            string result = MTextCodec.Convert(contents, baseFont,
                (run, font) =>
                {
                    if (VnText.FontEncoding(font) != VnLegacy.None) return run; // nhóm phông legacy
                    // A run under a font other than the base one is converted only when that font
                    // will be renamed to a .VnXxx font, so text and font change together.
                    if (font != baseFont && FontRules.LegacyTargetOrNull(font) == null)
                        return run;
                    string t = Convert(run, out int l);
                    if (t == null) return run;
                    low += l;
                    changed = true;
                    return t;
                },
                font =>
                {
                    if (VnText.FontEncoding(font) != VnLegacy.None) return null;
                    string? legacy = FontRules.LegacyTargetOrNull(font);
                    // Renaming alone counts as a change, so contents with no convertible text can
                    // still yield a new string.
                    if (legacy != null) changed = true;
                    return legacy;
                });
            if (!changed || result == contents) return null;
            lowered = low;
            return result;
        }

        private static bool HasNonAscii(string s)
        {
            foreach (char c in s) if (c >= 128) return true;
            return false;
        }
    }
}
