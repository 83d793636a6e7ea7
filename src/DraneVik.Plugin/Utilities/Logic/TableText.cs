/*
 * Turns table-cell text into numbers when a table may use either comma or dot as its decimal mark,
 * and cleans MTEXT text and names for spreadsheet export. Every parse runs Prepare (trim, sign,
 * space grouping, shape check), then a normaliser that rewrites the text to invariant form with at
 * most one '.', then Finish, which parses and counts decimals. LooseNorm serves hand-typed input
 * with no table context, and MarkNorm serves cells whose table mark is known. InferDecimalMark
 * tallies Evidence from each cell, and the mark it returns is the kind of value TryParseCell takes
 * as dec.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace DraneVik.Plugin.Features.Utilities.Logic
{
    /// <summary>
    /// Quy tắc đọc / phát hiện số trong bảng CAD và bỏ mã định dạng MTEXT.
    /// Ô bảng có thể viết theo thói quen VN (chấm là phần nghìn, phẩy là
    /// thập phân) hoặc theo kiểu chấm là thập phân; số không dứt khoát
    /// (chỉ một loại dấu, một lần, đúng khuôn nhóm 3 chữ số) không được
    /// dùng để đoán dấu thập phân của bảng.
    /// </summary>
    public static class TableText
    {
        /// <summary>
        /// Accepts an optional plus, hyphen or Unicode minus, then a digit, then only digits,
        /// spaces, dots and commas, so units, letters or a leading mark such as ".5" fail.
        /// </summary>
        private static readonly Regex NumberShape =
            new Regex(@"^[+\-−]?[0-9][0-9 .,]*$", RegexOptions.Compiled);

        /// <summary>
        /// Đọc số nhập tay: có cả hai loại dấu thì dấu cuối là thập phân;
        /// một loại dấu xuất hiện nhiều lần phải là nhóm nghìn hợp lệ; một
        /// dấu đơn lẻ là thập phân ("12.5" và "12,5" đều là 12,5).
        /// </summary>
        public static bool TryParseNumber(string text, out double value)
        {
            value = 0;
            if (!Prepare(text, out string s, out bool neg)) return false;
            // Example: "1.234,5" has both marks and the last is a comma, so it reads as 1234.5,
            // while "1.245" has one dot and reads as 1.245, unlike TryParseCell with an unknown
            // mark.
            return Finish(LooseNorm(s), neg, out value, out _);
        }

        /// <summary>
        /// Một ô dữ liệu, theo dấu thập phân của CẢ bảng:
        ///   ',' hoặc '.'  dấu thập phân đã biết, dấu kia là nhóm nghìn;
        ///   '\0' chưa biết: một dấu chấm đơn đúng khuôn nghìn (vd "1.245")
        ///        là nghìn, còn lại đọc như nhập tay.
        /// </summary>
        public static bool TryParseCell(string text, char dec, out double value, out int decimals)
        {
            value = 0;
            decimals = 0;
            if (!Prepare(text, out string s, out bool neg)) return false;
            string norm;
            if (dec == ',' || dec == '.') norm = MarkNorm(s, dec);
            else if (s.IndexOf(',') < 0 && s.Count(ch => ch == '.') == 1 && StrictGrouped(s, '.'))
                norm = s.Replace(".", ""); // nghìn: "1.245" -> 1245
            else norm = LooseNorm(s);
            // decimals counts digits after the normalised point, so "1.234,50" with dec ','
            // reports 2.
            return Finish(norm, neg, out value, out decimals);
        }

        /// <summary>
        /// Đoán dấu thập phân từ các ô: trả về dấu chỉ khi mọi ô có bằng
        /// chứng dứt khoát đều chỉ về cùng một dấu; có mâu thuẫn hoặc không
        /// có bằng chứng thì trả '\0'.
        /// </summary>
        public static char InferDecimalMark(IEnumerable<string> cells)
        {
            int dot = 0, comma = 0;
            foreach (string cell in cells)
            {
                // Cells that are empty, non-numeric or ambiguous yield '\0' and count for neither
                // side.
                char ev = Evidence(cell);
                if (ev == ',') comma++;
                else if (ev == '.') dot++;
            }
            // One contrary cell cancels the guess: 10 comma cells and 1 dot cell still give '\0'.
            if (comma > 0 && dot == 0) return ',';
            if (dot > 0 && comma == 0) return '.';
            return '\0';
        }

        /// <summary>
        /// Dấu thập phân của bảng: dùng DecimalMark nếu đã đặt, không thì
        /// đoán từ các ô không bị ô gộp che.
        /// </summary>
        public static char InferDecimalMark(TableData t)
        {
            if (t.DecimalMark == ','|| t.DecimalMark == '.') return t.DecimalMark;
            var cells = new List<string>();
            for (int r = 0; r < t.Rows; r++)
                for (int c = 0; c < t.Cols; c++)
                    if (!t.IsCovered(r, c)) cells.Add(t.Cells[r, c]);
            return InferDecimalMark(cells);
        }

        /// <summary>Tách dấu/tiền tố/ngăn nhóm khoảng trắng; true nếu giữ hình dạng số.</summary>
        private static bool Prepare(string text, out string s, out bool neg)
        {
            s = "";
            neg = false;
            if (string.IsNullOrWhiteSpace(text)) return false;
            // No-break, narrow no-break and thin spaces become plain spaces so they can act as
            // thousands separators below.
            string t = text.Trim().Replace('\u00A0', ' ').Replace('\u202F', ' ').Replace('\u2009', ' ');
            if (!NumberShape.IsMatch(t)) return false;
            // The sign is removed here because Finish parses without allowing a sign and applies
            // neg itself.
            neg = t[0] == '-' || t[0] == '−';
            if (t[0] is '+' or '-' or '−') t = t.Substring(1);
            if (t.Contains(' '))
            {
                // Every part after the first must have exactly three characters before any mark,
                // and only the last part may hold a mark: "1 234,5" becomes "1234,5", while "12
                // 34" or a double space (an empty part) fails.
                var parts = t.Split(' ');
                string head = parts[0];
                for (int i = 1; i < parts.Length; i++)
                {
                    string p = parts[i];
                    int de = p.IndexOfAny(new[] { ',', '.' });
                    string integral = de >= 0 ? p.Substring(0, de) : p;
                    if (integral.Length != 3 || (de >= 0 && i != parts.Length - 1)) return false;
                }
                // The first group must have 1 to 3 characters, so "1234 567" is rejected.
                if (head.Length == 0 || head.Length > 3) return false;
                t = string.Concat(parts);
            }
            s = t;
            return true;
        }

        /// <summary>
        /// Chuẩn hóa số nhập tay: có cả hai loại dấu thì dấu cuối là thập
        /// phân (phải xuất hiện đúng một lần), dấu kia là nghìn; một loại
        /// dấu nhiều lần phải đúng khuôn nhóm nghìn; dấu đơn là thập phân.
        /// Chuỗi rỗng = không đọc được.
        /// </summary>
        private static string LooseNorm(string s)
        {
            int commas = s.Count(ch => ch == ','), dots = s.Count(ch => ch == '.');
            if (commas > 0 && dots > 0)
            {
                // With both marks, the one appearing last is decimal and must occur once; the
                // other is removed without checking group sizes, so "12.34,5" gives "1234.5".
                char dec = s.LastIndexOf(',') > s.LastIndexOf('.') ? ',' : '.';
                char grp = dec == ',' ? '.' : ',';
                if (s.Count(ch => ch == dec) != 1) return "";
                return s.Replace(grp.ToString(), "").Replace(dec, '.');
            }
            if (commas > 0)
            {
                // A single comma is decimal ("12,5" gives "12.5"); several commas must form
                // thousands groups, so "1,234,567" gives "1234567" and "1,23,4" gives "".
                if (commas == 1) return s.Replace(',', '.');
                return Grouped(s, ',') ? s.Replace(",", "") : "";
            }
            if (dots > 1) return Grouped(s, '.') ? s.Replace(".", "") : "";
            // No mark or one dot: returned unchanged, the dot already being the decimal point.
            return s;
        }

        /// <summary>
        /// Chuẩn hóa theo dấu thập phân đã biết của bảng; dấu còn lại là
        /// nhóm nghìn và phải đúng khuôn ba chữ số. Không có dấu thập phân
        /// mà một dấu nhóm đơn lẻ không đúng khuôn nghìn thì coi nó là
        /// thập phân.
        /// </summary>
        private static string MarkNorm(string s, char dec)
        {
            char grp = dec == ',' ? '.' : ',';
            int decCount = s.Count(ch => ch == dec);
            if (decCount > 1) return "";
            if (decCount == 1)
            {
                int k = s.IndexOf(dec);
                string head = s.Substring(0, k), tail = s.Substring(k + 1);
                if (tail.IndexOf(grp) >= 0) return "";              // dấu nhóm sau dấu thập phân
                if (head.IndexOf(grp) >= 0 && !Grouped(head, grp))  // nhóm nghìn sai khuôn
                    return "";
                // Example with dec ',': "1.234,5" splits into head "1.234" (grouped) and tail "5",
                // giving "1234.5"; an empty tail leaves a trailing point that Finish rejects.
                return head.Replace(grp.ToString(), "") + "." + tail;
            }
            if (s.IndexOf(grp) < 0) return s;                       // chỉ có chữ số: giữ nguyên
            // Only grouping marks remain: a strict thousands pattern is removed (with dec ','
            // "1.245" gives "1245"), otherwise one mark is read as decimal ("12.5" stays "12.5",
            // "0.245" stays "0.245") and several bad ones fail.
            if (StrictGrouped(s, grp)) return s.Replace(grp.ToString(), "");
            return s.Count(ch => ch == grp) == 1 ? s.Replace(grp, '.') : "";
        }

        /// <summary>
        /// Final step for both parse paths: rejects an empty result (the normalisers' failure
        /// signal) and a leading or trailing point, parses with invariant culture so '.' is the
        /// decimal point, counts digits after it, then applies the sign held back by Prepare.
        /// </summary>
        private static bool Finish(string norm, bool neg, out double value, out int decimals)
        {
            value = 0;
            decimals = 0;
            if (norm.Length == 0 || norm.StartsWith(".", StringComparison.Ordinal) || norm.EndsWith(".", StringComparison.Ordinal)) return false;
            if (!double.TryParse(norm, NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture, out value))
                return false;
            int dot = norm.IndexOf('.');
            decimals = dot < 0 ? 0 : norm.Length - dot - 1;
            if (neg) value = -value;
            return true;
        }

        /// <summary>'.' hoặc ',' khi ngữ cảnh chứng minh dứt khoát vai trò thập phân, ngược lại '\0'.</summary>
        private static char Evidence(string text)
        {
            if (!Prepare(text, out string s, out _)) return '\0';
            int commas = s.Count(ch => ch == ',');
            int dots = s.Count(ch => ch == '.');
            if (commas > 0 && dots > 0)
                return s.LastIndexOf(',') > s.LastIndexOf('.') ? ',' : '.';
            if (commas > 0) return OneMark(s, ',', commas);
            if (dots > 0) return OneMark(s, '.', dots);
            return '\0';
        }

        /// <summary>
        /// Repeated marks in valid groups prove that mark is grouping, so the other is decimal
        /// ("1.234.567" votes ','); a single mark votes for itself unless it fits strict thousands
        /// form, so "12,5" votes ',', "1,245" stays undecided and "0,245" votes ','.
        /// </summary>
        private static char OneMark(string s, char m, int count)
        {
            char other = m == ',' ? '.' : ',';
            if (count > 1) return Grouped(s, m) ? other : '\0';
            return StrictGrouped(s, m) ? '\0' : m;
        }

        /// <summary>Một phần đầu 1–3 chữ số, mọi phần còn lại đúng 3 chữ số.</summary>
        private static bool Grouped(string s, char sep)
        {
            // Only the lengths of the split parts are checked, not that they are digits;
            // StrictGrouped adds the digit and leading-zero checks.
            var p = s.Split(sep);
            int h = p[0].Length;
            return h >= 1 && h <= 3 && p.Skip(1).All(x => x.Length == 3);
        }

        /// <summary>Nhóm nghìn chặt: có dấu nhóm, đúng khuôn, không bắt đầu bằng 0, chỉ gồm chữ số và dấu nhóm.</summary>
        private static bool StrictGrouped(string s, char sep)
        {
            if (s.IndexOf(sep) < 0 || !Grouped(s, sep) || s[0] == '0') return false;
            return s.All(ch => ch == sep || (ch >= '0' && ch <= '9'));
        }

        /// <summary>Số chữ số lẻ sau dấu chấm/phẩy cuối cùng của chuỗi.</summary>
        public static int DecimalsOf(string text)
        {
            // Unlike the parse methods this does not go through Prepare, so every character after
            // the last mark is counted.
            string s = text.Trim();
            int lastDot = s.LastIndexOf(',');
            int lastPoint = s.LastIndexOf('.');
            int k = Math.Max(lastDot, lastPoint);
            if (k < 0) return 0;
            char sep = s[k];
            // A mark repeated with no other mark present is taken as grouping, so "1.234.567"
            // gives 0, while "1.234,56" gives 2 and "12,5" gives 1.
            if (s.Count(ch => ch == sep) > 1 && (lastDot < 0 || lastPoint < 0))
                return 0;
            return s.Length - k - 1;
        }

        /// <summary>
        /// Bỏ mã định dạng MTEXT cho tiêu đề/hạng mục và đổi %%c, %%d, %%p
        /// thành ký hiệu. Mã có tham số (\A1; \C2;) bị xóa cả tham số, vd
        /// "\A1;TÊN CỘT" thành "TÊN CỘT".
        /// </summary>
        public static string StripMText(string text)
        {
            if (string.IsNullOrEmpty(text)) return "";
            string s = text;
            var b = new StringBuilder(s.Length);
            for (int k = 0; k < s.Length; k++)
            {
                char ch = s[k];
                // A backslash starts a code only when another character follows; a trailing
                // backslash is kept as text.
                if (ch == '\\' && k + 1 < s.Length)
                {
                    char n = s[k + 1];
                    switch (n)
                    {
                        case 'P': b.Append('\n'); k++; continue;
                        case '~': b.Append(' '); k++; continue;
                        // Escaped backslash and braces stay as literal characters, while bare
                        // braces are dropped at the end of the loop.
                        case '\\': case '{': case '}': b.Append(n); k++; continue;
                        case 'K': case 'L': case 'O': case 'k': case 'l': case 'o':
                            k++; continue;                              // gạch ngang/dưới/trên: bỏ mã
                        case 'S':                                       // phân số \S1^2;  \S1/3;
                        {
                            // The fraction body up to ';' is copied with '^' and '#' turned into
                            // '/', so "\S1^2;" gives "1/2"; without a ';' only the two code
                            // characters are dropped.
                            int semi = s.IndexOf(';', k + 2);
                            if (semi < 0) { k++; continue; }
                            b.Append(s.Substring(k + 2, semi - k - 2).Replace('^', '/').Replace('#', '/'));
                            k = semi; continue;
                        }
                        case 'U':
                            // \U+XXXX needs four characters after the '+'; valid hex appends that
                            // one character and skips all seven code characters, while invalid hex
                            // keeps the backslash and reads the rest as ordinary text.
                            if (k + 6 < s.Length && s[k + 2] == '+')
                            {
                                if (int.TryParse(s.Substring(k + 3, 4), NumberStyles.HexNumber,
                                        CultureInfo.InvariantCulture, out int code))
                                { b.Append((char)code); k += 6; continue; }
                                b.Append(ch);
                                continue;
                            }
                            // Too short or no '+': the generic letter rule below drops everything
                            // up to the next ';'.
                            break;
                    }
                    // A letter code with no later ';' is not removed, so its backslash and letter
                    // stay in the output.
                    if (char.IsLetter(n))                               // \A1;  \C2; \H...;: mã có tham số, bỏ cả tham số
                    {
                        int semi = s.IndexOf(';', k + 2);
                        if (semi >= 0) { k = semi; continue; }
                    }
                }
                if (ch != '{' && ch != '}') b.Append(ch);
            }
            // Diameter, degree and plus-minus control codes are replaced after stripping, in
            // either letter case, and the result is trimmed.
            return b.ToString()
                .Replace("%%c", "Ø").Replace("%%C", "Ø")
                .Replace("%%d", "°").Replace("%%D", "°")
                .Replace("%%p", "±").Replace("%%P", "±")
                .Trim();
        }

        /// <summary>
        /// Tên sheet hợp lệ cho Excel (tối đa 31 ký tự, không ký tự cấm) và
        /// khác mọi tên đã dùng; tên mới được thêm vào <paramref name="used"/>.
        /// </summary>
        public static string SheetName(string? wanted, int index, ISet<string> used)
        {
            // Newlines and the characters Excel forbids in sheet names become spaces, then runs of
            // whitespace collapse to one.
            string name = Regex.Replace((wanted ?? "").Replace('\n', ' ').Trim(), @"[:\\/?*\[\]']", " ");
            name = Regex.Replace(name, @"\s+", " ").Trim();
            // Blank names fall back to "Bảng " plus the index, e.g. "Bảng 3".
            if (name.Length == 0) name = "Bảng " + index.ToString(CultureInfo.InvariantCulture);
            if (name.Length > 31) name = name.Substring(0, 31).TrimEnd();
            string final = name;
            int dup = 2;
            // Duplicates get " (2)", " (3)" and so on, with the base cut so the total stays within
            // 31: a 31-character name becomes its first 27 characters plus " (2)". Matching
            // follows the comparer of the set passed in.
            while (used.Contains(final))
            {
                string suffix = " (" + dup.ToString(CultureInfo.InvariantCulture) + ")";
                final = (name.Length + suffix.Length > 31 ? name.Substring(0, 31 - suffix.Length) : name) + suffix;
                dup++;
            }
            // Adding the name to used makes call order matter: the first table keeps the plain
            // name and later ones get suffixes.
            used.Add(final);
            return final;
        }

        /// <summary>Gợi ý tên tập: "&lt;tên bản vẽ&gt; - &lt;đuôi&gt;.xlsx".</summary>
        public static string SuggestFileName(string? drawingName, string suffix)
        {
            // Folder and extension are dropped, so "folder\Cau.dwg" with suffix "KL" gives "Cau -
            // KL.xlsx", and a blank name gives "Ban ve - KL.xlsx".
            string text = string.IsNullOrWhiteSpace(drawingName) ? "Ban ve" : Path.GetFileNameWithoutExtension(drawingName.Trim());
            // Characters invalid in file names become '_'; the suffix is appended as given.
            foreach (char c in Path.GetInvalidFileNameChars()) text = text.Replace(c, '_');
            return text + " - " + suffix + ".xlsx";
        }
    }
}
