/*
 * Rewrites MTEXT formatting strings in a single scan, gathering plain text into a run buffer. Each
 * run goes to a caller-supplied converter together with the font active at that point. Any brace
 * or backslash code first flushes the pending run, so converted text keeps its place among the
 * codes. Codes are copied through unchanged, except that font codes may be renamed. A stack saves
 * the font at each opening brace and restores it at the closing brace, and a font code sets the
 * current font until then; PlainText reuses the same walk to collect text.
 */
using System;
using System.Globalization;
using System.Text;

namespace DraneVik.Plugin.Features.Text.Logic
{
    /// <summary>Bộ phân tích mã định dạng MTEXT. <see cref="Convert"/> duyệt nội dung, theo dõi
    /// phông hiện hành theo phạm vi nhóm <c>{...}</c> và mã <c>\f</c>/<c>\F</c>, rồi biến đổi
    /// từng run văn bản bằng delegate.</summary>
    public static class MTextCodec
    {
        /// <summary>Duyệt nội dung MTEXT: <paramref name="convertRun"/> nhận mỗi run văn bản
        /// (đã bỏ mã định dạng) kèm phông hiện hành;
        /// <paramref name="renameFont"/> đổi tên phông trong mã <c>\f...;</c> (null = giữ nguyên).
        /// Run đã biến đổi được escape lại.</summary>
        public static string Convert(string contents, string baseFont,
            Func<string, string, string> convertRun, Func<string, string> renameFont)
        {
            var sb = new StringBuilder(contents.Length + 16);
            // Holds unescaped text since the last code; it is converted and re-escaped only in
            // Flush.
            var run = new StringBuilder();
            // Fonts saved at each '{'; a '}' with nothing saved leaves the current font unchanged
            // instead of failing.
            var groups = new System.Collections.Generic.Stack<string>();
            var font = baseFont; // phông của run hiện hành

            // Must run before any code or brace is copied, both to keep text in order and so the
            // converter sees the font that applied to this text rather than the one the next code
            // sets.
            void Flush()
            {
                if (run.Length == 0) return;
                // The converter receives plain text; Escape then puts a backslash before each
                // backslash and brace, so converted text cannot open a code or group.
                sb.Append(Escape(convertRun(run.ToString(), font)));
                run.Clear();
            }

            int i = 0;
            while (i < contents.Length)
            {
                char c = contents[i];
                if (c == '{')
                {
                    Flush();
                    groups.Push(font);
                    sb.Append(c);
                    i++;
                }
                else if (c == '}')
                {
                    Flush();
                    if (groups.Count > 0) font = groups.Pop();
                    sb.Append(c);
                    i++;
                }
                else if (c == '\\' && i + 1 < contents.Length)
                {
                    char e = contents[i + 1];
                    switch (e)
                    {
                        // Escaped characters are decoded into the run so the converter sees them
                        // literally; Escape adds the backslash back on flush.
                        case '\\': case '{': case '}': // ký tự đã escape
                            run.Append(e);
                            i += 2;
                            continue;
                        // \U+ followed by four hex digits decodes to one character and consumes
                        // seven characters, e.g. \U+0041 becomes A. When the digits do not parse,
                        // the guard fails and the default case copies the two characters \U
                        // unchanged.
                        case 'U' when i + 2 < contents.Length // \U+nnnn — ký tự Unicode, giải mã vào run
                            && contents[i + 2] == '+' && TryHex(contents, i + 3, 4, out int u):
                            run.Append((char)u);
                            i += 7;
                            continue;
                        // Copied as an opaque eight-character block; a shorter tail fails the
                        // guard and falls to the default case.
                        case 'M' when i + 7 < contents.Length && contents[i + 2] == '+': // \M+nnnn
                            Flush();
                            sb.Append(contents, i, 8);
                            i += 8;
                            continue;
                        case 'F':
                        case 'f':
                            Flush();
                            // Font codes end at the first ';'. Without one, everything from here
                            // to the end is copied verbatim and scanning stops.
                            int end = contents.IndexOf(';', i + 2);
                            if (end < 0)
                            {
                                sb.Append(contents, i, contents.Length - i);
                                i = contents.Length;
                                continue;
                            }
                            var body = contents.Substring(i + 2, end - i - 2);
                            int bar = body.IndexOf('|');
                            // Only the part before the first '|' is the font name; the remainder
                            // holds the other font settings and is kept.
                            string name = bar < 0 ? body : body.Substring(0, bar);
                            // The current font is the name as written, not the renamed one, so
                            // later runs are judged by their original encoding.
                            font = name;
                            string? renamed = renameFont(name);
                            // A renamed \F code whose new name is not .shx is written as \f; when
                            // the code had no settings, a fixed settings suffix is supplied.
                            if (renamed != null && e == 'F' && !renamed.EndsWith(".shx", StringComparison.OrdinalIgnoreCase))
                            {
                                // \F (shape) hạ cấp sang \f (True Type)
                                sb.Append("\\f").Append(renamed).Append(bar < 0 ? "|b0|i0|c0|p34" : body.Substring(bar)).Append(';');
                            }
                            else
                            {
                                // Otherwise the code letter is kept, and the name is swapped only
                                // when the renamer returned one.
                                sb.Append('\\').Append(e).Append(renamed ?? name).Append(bar < 0 ? "" : body.Substring(bar)).Append(';');
                            }
                            i = end + 1;
                            continue;
                        case 'S': // \S...; (phân số xếp chồng)
                            Flush();
                            // Stacked text may contain escaped semicolons, so the end is found
                            // while skipping each backslash and the character after it.
                            int send = FindUnescaped(contents, ';', i + 2);
                            if (send < 0)
                            {
                                sb.Append(contents, i, contents.Length - i);
                                i = contents.Length;
                                continue;
                            }
                            var stack = contents.Substring(i + 2, send - i - 2);
                            // The stacked body goes to the converter whole, separators included,
                            // and is not passed through Escape.
                            sb.Append("\\S").Append(convertRun(stack, font)).Append(';');
                            i = send + 1;
                            continue;
                        // Each of these codes is copied up to and including its ';', or to the end
                        // when there is none.
                        case 'A': case 'C': case 'H': case 'Q': case 'T': case 'W': case 'c': case 'p':
                            // các lệnh lấy tham số, tham số không phải chữ đọc được: chép nguyên
                            Flush();
                            int pe = contents.IndexOf(';', i + 2);
                            int stop = pe < 0 ? contents.Length : pe + 1;
                            sb.Append(contents, i, stop - i);
                            i = stop;
                            continue;
                        // Any other code, such as \P, is treated as two characters and copied.
                        default:
                            Flush();
                            sb.Append(contents, i, 2);
                            i += 2;
                            continue;
                    }
                }
                else
                {
                    run.Append(c);
                    i++;
                }
            }
            // Text after the last code is still pending here.
            Flush();
            return sb.ToString();
        }

        private static string Escape(string s)
        {
            // Strings with nothing to escape are returned as they are, without building a new
            // string.
            if (s.IndexOfAny(new[] { '\\', '{', '}' }) < 0) return s;
            var o = new StringBuilder(s.Length + 4);
            foreach (var c in s)
            {
                if (c == '\\' || c == '{' || c == '}') o.Append('\\');
                o.Append(c);
            }
            return o.ToString();
        }

        private static bool TryHex(string s, int start, int len, out int value)
        {
            value = 0;
            // The bounds test comes first so Substring cannot run past the end; on failure value
            // stays 0.
            return start + len <= s.Length &&
                int.TryParse(s.Substring(start, len), NumberStyles.HexNumber,
                    System.Globalization.CultureInfo.InvariantCulture, out value);
        }

        /// <summary>
        /// Returns the first ch at or after from that is not escaped by a backslash, e.g. the
        /// second semicolon in 1\;2; and -1 when there is none.
        /// </summary>
        private static int FindUnescaped(string s, char ch, int from)
        {
            for (int i = from; i < s.Length; i++)
            {
                if (s[i] == '\\') { i++; continue; }
                if (s[i] == ch) return i;
            }
            return -1;
        }

        /// <summary>Văn bản thuần của MTEXT (dành cho báo cáo/so khớp).</summary>
        public static string PlainText(string contents)
        {
            var sb = new StringBuilder();
            // Paragraph breaks become spaces first. The delegate appends each run, stacked text
            // included, to sb and returns it unchanged, and the rebuilt MTEXT is discarded.
            Convert(contents.Replace("\\P", " "), "", (s, _) => { sb.Append(s); return s; }, _ => null);
            return sb.ToString();
        }
    }
}
