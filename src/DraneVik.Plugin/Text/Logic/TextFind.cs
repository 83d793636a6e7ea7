/*
 * Searches and replaces text using keys that have exactly one character per character of the
 * source, so a match position in the key is also a position in the original string. Options decide
 * whether case and Vietnamese marks matter and whether matches must be whole words. ReplaceAll
 * splices the replacement in at every position Matches reports. ReplaceMText applies the same to
 * the text runs that MTextCodec exposes.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace DraneVik.Plugin.Features.Text.Logic
{
    public sealed class FindOptions
    {
        public string Find { get; set; } = "";
        public string Replace { get; set; } = "";
        public bool MatchCase { get; set; }
        public bool WholeWord { get; set; }
        public bool IgnoreMarks { get; set; } = true;
        public bool IncludeBlocks { get; set; } = true;
    }

    /// <summary>Tìm/thay thế trong chữ vẽ: dạng dựng sẵn (NFC) so khớp thẳng,
    /// dạng tổ hợp phân rã (NFD) so khớp sau khi chuẩn hóa.</summary>
    public static class TextFind
    {
        private static string Key(string s, FindOptions o)
        {
            var t = s.Normalize(NormalizationForm.FormC);
            // Example: a decomposed e followed by a combining acute is two characters but composes
            // to one, so the original string is used instead. StripMarks and ToLowerInvariant both
            // keep one character per character.
            if (t.Length != s.Length) t = s; // chuẩn hóa đổi độ dài: giữ nguyên để vị trí khớp bản gốc
            if (o.IgnoreMarks) t = VnText.StripMarks(t);
            if (!o.MatchCase) t = t.ToLowerInvariant();
            return t;
        }

        private static bool WordChar(char c) => char.IsLetterOrDigit(c) || c == '_';

        /// <summary>Vị trí khớp trong <paramref name="s"/> (chỉ số trên chuỗi gốc).</summary>
        public static List<int> Matches(string s, FindOptions o)
        {
            var hits = new List<int>();
            if (string.IsNullOrEmpty(s) || string.IsNullOrEmpty(o.Find)) return hits;
            var hay = Key(s, o);
            var nee = Key(o.Find.Normalize(NormalizationForm.FormC), o);
            // Positions are meaningful only when the key has the same length as the source.
            if (hay.Length != s.Length || nee.Length == 0) return hits; // khóa lệch số ký tự: bỏ qua
            int from = 0, idx;
            while ((idx = hay.IndexOf(nee, from, StringComparison.Ordinal)) >= 0)
            {
                int end = idx + nee.Length;
                // Word boundaries are read from the original string; letters, digits and
                // underscore count as word characters.
                bool wordOk = !o.WholeWord ||
                    ((idx == 0 || !WordChar(s[idx - 1])) && (end >= s.Length || !WordChar(s[end])));
                if (wordOk)
                {
                    hits.Add(idx);
                    // Accepted hits do not overlap: in "aaa", "aa" is found once, at 0. After a
                    // rejected hit the search resumes one character later, so an overlapping
                    // candidate is still tried.
                    from = end;
                }
                else from = idx + 1;
            }
            return hits;
        }

        /// <summary>Thay mọi khớp bằng chuỗi thay thế.</summary>
        public static string ReplaceAll(string s, FindOptions o, out int count)
        {
            var hits = Matches(s, o);
            count = hits.Count;
            if (count == 0) return s;
            // The needle key has this same length, so each hit spans len characters of s.
            int len = o.Find.Normalize(NormalizationForm.FormC).Length;
            var sb = new StringBuilder(s.Length + count * Math.Max(0, o.Replace.Length - len));
            int prev = 0;
            foreach (int idx in hits)
            {
                // The replacement is inserted as written, whatever the case or marks of the
                // matched text.
                sb.Append(s, prev, idx - prev).Append(o.Replace);
                prev = idx + len;
            }
            sb.Append(s, prev, s.Length - prev);
            return sb.ToString();
        }

        /// <summary>Tìm/thay trong MTEXT, bỏ qua mã định dạng (kể cả nội dung phân số xếp
        /// chồng); không có khớp thì trả về nội dung gốc.</summary>
        public static string ReplaceMText(string contents, FindOptions o, out int count)
        {
            int total = 0;
            // An empty base font and a null renamer leave every code untouched. The codec escapes
            // each replaced run, and stacked fraction text is also passed to this delegate.
            string res = MTextCodec.Convert(contents, "",
                (run, _) =>
                {
                    string t = ReplaceAll(run, o, out int c);
                    total += c;
                    return t;
                },
                font => null);
            count = total;
            // With no hits, the original string is returned rather than the rebuilt one.
            return total > 0 ? res : contents;
        }
    }
}
