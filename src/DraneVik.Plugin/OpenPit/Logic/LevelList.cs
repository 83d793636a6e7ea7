/*
 * Builds, checks, reads, writes and applies lists of elevation bands. Bands come from even edges
 * (Even), from an evenly split interval (Split), from stored arrays, or from free text (Parse),
 * which reports skipped lines instead of failing. Validate and Gaps sort by lower level and
 * compare neighbours to find bad widths, overlaps and holes. Sorted puts the highest band first,
 * and both Format and Parse go through it. Format writes a commented header and tab-separated rows
 * that Parse reads back. The volume Split divides one cut interval among the bands and returns
 * what is left outside.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;

namespace DraneVik.Plugin.Features.OpenPit.Logic
{
    /// <summary>Một dải mức khối lượng, từ <c>Lo</c> đến <c>Hi</c>.</summary>
    public readonly record struct LevelRange(double Lo, double Hi)
    {
        /// <summary>
        /// The label is built with FormatLevel, so (−5, 10) reads "-5 ÷ +10" and a zero bound reads
        /// "±0".
        /// </summary>
        public string Label => LevelList.FormatLevel(Lo) + " ÷ " + LevelList.FormatLevel(Hi);
    }

    /// <summary>Danh sách dải mức do người dùng tự định — tạo bằng <see cref="Even"/>/
    /// <see cref="Split(double,double,double)"/>/<see cref="Parse"/>. Thể tích phần giao các dải
    /// tính ở mỗi dải đi qua nó.</summary>
    public static class LevelList
    {
        /// <summary>
        /// The invariant culture keeps the dot as the decimal separator in both parsing and
        /// writing, whatever the machine's locale.
        /// </summary>
        static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

        /// <summary>Nhãn phần thể tích cắt không nằm trong dải nào.</summary>
        public const string OutsideLabel = "Ngoài các mức đã chia";

        public static string FormatLevel(double z)
        {
            // Values within 1e-9 of zero print as "±0", so neither "-0" nor "+0" appears. Positive
            // values get an explicit "+", negative ones keep their own minus, and at most two
            // decimals are shown (12.5 → "+12.5").
            if (Math.Abs(z) < 1e-9) return "±0";
            return (z > 0 ? "+" : "") + z.ToString("0.##", Inv);
        }

        /// <summary>Từ mảng — mỗi mảng <c>[lo, hi]</c> (mảng null hoặc ít hơn 2 phần tử bị bỏ qua).</summary>
        public static List<LevelRange> FromArrays(IEnumerable<double[]>? list) =>
            (list ?? Array.Empty<double[]>())
                .Where(a => a != null && a.Length >= 2)
                .Select(a => new LevelRange(Math.Min(a[0], a[1]), Math.Max(a[0], a[1]))).ToList();

        /// <summary>Thành mảng — mỗi dải thành <c>[lo, hi]</c>.</summary>
        public static List<double[]> ToArrays(IEnumerable<LevelRange> list) =>
            list.Select(r => new[] { r.Lo, r.Hi }).ToList();

        /// <summary>Mức chia đều — mốc lấy từ <see cref="SectionStrata.Levels"/>, mỗi cặp mốc liền
        /// nhau thành 1 dải.</summary>
        public static List<LevelRange> Even(double levelBase, double step, double zMin, double zMax)
        {
            // The n edges from SectionStrata.Levels are paired in order into n−1 consecutive
            // bands.
            var edges = SectionStrata.Levels(levelBase, step, zMin, zMax);
            return Enumerable.Range(0, edges.Count - 1)
                .Select(k => new LevelRange(edges[k], edges[k + 1])).ToList();
        }

        /// <summary>Tách đều một khoảng thành danh sách dải — từ mức thấp nhất đến mức cao nhất, cách
        /// bước <paramref name="step"/>. Dải cuối ngắn hơn khi bước không chia hết khoảng. Ném
        /// <see cref="ArgumentException"/> nếu bước ≤ 0, hai mức trùng nhau, hoặc hơn 1000 dải.</summary>
        public static List<LevelRange> Split(double from, double to, double step)
        {
            // Example: from 10, to 0, step 4 normalises to 0..10. This yields (0,4), (4,8) and a
            // short (8,10), then sorts them top-down.
            if (step <= 0) throw new ArgumentException("Bước chia phải lớn hơn 0.");
            double lo = Math.Min(from, to), hi = Math.Max(from, to);
            if (hi - lo < 1e-9) throw new ArgumentException("Mức thấp nhất và cao nhất phải khác nhau.");
            // The count limit is checked before the loop, so the loop never builds more than about
            // 1000 bands.
            if ((hi - lo) / step > 1000) throw new ArgumentException("Quá nhiều dải (> 1000) — tăng bước chia.");

            var list = new List<LevelRange>();
            // The 1e-9 margin stops a sliver band when repeated addition leaves z a hair below hi.
            // Rounding to 6 decimals removes drift such as 0.30000000000000004.
            for (double z = lo; z < hi - 1e-9; z += step)
                list.Add(new LevelRange(Math.Round(z, 6), Math.Round(Math.Min(z + step, hi), 6)));
            return Sorted(list);
        }

        /// <summary>
        /// Highest band first, with ties broken by the higher Lo. Split, Parse and Format all
        /// return or write in this top-down order.
        /// </summary>
        public static List<LevelRange> Sorted(IEnumerable<LevelRange> list) =>
            list.OrderByDescending(r => r.Hi).ThenByDescending(r => r.Lo).ToList();

        /// <summary>Kiểm tra danh sách — trả thông báo lỗi khi trống, có dải mức trên không lớn hơn
        /// mức dưới, hoặc các dải chồng lên nhau (phần chồng tính 2 lần); hợp lệ trả null.</summary>
        public static string? Validate(IReadOnlyList<LevelRange> list)
        {
            if (list.Count == 0) return "Danh sách mức trống — thêm ít nhất 1 dải (dưới – trên).";
            // Zero-width and reversed bands are reported first, and only the first problem found
            // is returned.
            foreach (var r in list)
                if (r.Hi - r.Lo <= 1e-9)
                    return "Dải " + FormatLevel(r.Lo) + " – " + FormatLevel(r.Hi)
                        + ": mức trên phải lớn hơn mức dưới.";
            // After sorting by Lo, checking neighbours is enough. If any two bands overlap, the
            // band that follows the first one in this order also starts below its Hi. Bands that
            // just touch (Hi equals the next Lo) pass because of the 1e-9 tolerance.
            var sorted = list.OrderBy(r => r.Lo).ToList();
            for (int k = 0; k + 1 < sorted.Count; k++)
                if (sorted[k + 1].Lo < sorted[k].Hi - 1e-9)
                    return "Dải " + sorted[k].Label + " chồng lên dải " + sorted[k + 1].Label
                        + " — khối lượng phần chồng bị tính 2 lần, sửa lại.";
            return null;
        }

        /// <summary>Khoảng trống giữa các dải — vùng <c>(Hi dải dưới, Lo dải trên)</c> không thuộc
        /// dải nào.</summary>
        public static List<LevelRange> Gaps(IReadOnlyList<LevelRange> list)
        {
            var sorted = list.OrderBy(r => r.Lo).ToList();
            var gaps = new List<LevelRange>();
            // Only a hole wider than 1e-9 counts. For example, (0,4) and (6,10) give the gap
            // (4,6).
            for (int k = 0; k + 1 < sorted.Count; k++)
                if (sorted[k + 1].Lo > sorted[k].Hi + 1e-9)
                    gaps.Add(new LevelRange(sorted[k].Hi, sorted[k + 1].Lo));
            return gaps;
        }

        /// <summary>Đọc danh sách từ văn bản — mỗi dòng <c>"dưới trên"</c> hoặc <c>"TT dưới trên"</c>
        /// (1 dải), hoặc 1 mức/dòng (mỗi cặp mức liền nhau của toàn bộ danh sách thành 1 dải). Bỏ qua
        /// dòng rỗng và dòng bắt đầu bằng <c>#</c> hoặc <c>//</c>. Dòng lỗi bị bỏ qua, lý do ghi vào
        /// <paramref name="problems"/>.</summary>
        public static List<LevelRange> Parse(string text, out List<string> problems)
        {
            problems = new List<string>();
            var pairs = new List<LevelRange>();
            var levels = new List<double>();
            int lineNo = 0;
            // CRLF is folded to LF first. lineNo counts every physical line, skipped ones
            // included, so messages match the user's line numbers.
            foreach (var raw in text.Replace("\r\n", "\n").Split('\n'))
            {
                lineNo++;
                var line = raw.Trim();
                if (line.Length == 0 || line.StartsWith("#", StringComparison.Ordinal)
                    || line.StartsWith("//", StringComparison.Ordinal)) continue;
                // Tab hoặc ; tách cột rõ ràng — khi đó dấu phẩy là dấu thập phân.
                bool tabbed = line.Contains('\t') || line.Contains(';');
                var nums = new List<double>();
                bool text_ = false;
                foreach (var raw1 in Tokens(line, tabbed))
                {
                    // The Unicode minus becomes an ASCII hyphen and "±" is dropped, so "±0" as
                    // written by FormatLevel reads back as 0.
                    var tok = raw1.Replace('−', '-').Replace("±", "");
                    // In column mode, "30,5;40" parses as 30.5 and 40.
                    if (tabbed) tok = tok.Replace(',', '.');
                    if (double.TryParse(tok, NumberStyles.Float, Inv, out var v)) nums.Add(v);
                    else
                    {
                        // A token with letters drops the whole line as a heading. Any other
                        // unparsable token, such as "5..3", also drops the line but records its
                        // own message.
                        if (tok.Any(char.IsLetter))
                        {
                            // Có chữ — bỏ qua cả dòng (tiêu đề, chú thích)
                            text_ = true;
                            break;
                        }
                        problems.Add($"Dòng {lineNo}: \"{raw1}\" không phải số.");
                        text_ = true;
                        break;
                    }
                }
                if (text_)
                {
                    // Text lines are reported only once data has started, so leading headings pass
                    // quietly. The check on existing messages keeps a line from being reported
                    // twice.
                    if ((pairs.Count != 0 || levels.Count != 0)
                        && !problems.Any(p => p.StartsWith($"Dòng {lineNo}:", StringComparison.Ordinal)))
                        problems.Add($"Dòng {lineNo}: có chữ — bỏ qua.");
                    continue;
                }
                // Không có cột rõ ràng: dấu phẩy giữa 2 chữ số là dấu tách cột — cảnh báo.
                if (!tabbed && HasDigitCommaDigit(line))
                    problems.Add($"Dòng {lineNo}: \"{line}\" — dấu phẩy được hiểu là dấu tách cột" +
                        (nums.Count == 2
                            ? " (thành dải " + FormatLevel(Math.Min(nums[0], nums[1])) + " ÷ " + FormatLevel(Math.Max(nums[0], nums[1])) + ")"
                            : "") +
                        "; nếu là số thập phân thì dùng dấu chấm (30.5) hoặc cách cột bằng tab / chấm phẩy.");
                // A line with one number is a loose level. Two numbers form a band in either
                // order. With three numbers the first is the sequence number written by Format and
                // is discarded. A line that yields no numbers adds nothing.
                if (nums.Count == 1) levels.Add(nums[0]);
                else if (nums.Count == 2) pairs.Add(new LevelRange(Math.Min(nums[0], nums[1]), Math.Max(nums[0], nums[1])));
                else if (nums.Count == 3)
                {
                    // 3 số = TT dưới trên
                    pairs.Add(new LevelRange(Math.Min(nums[1], nums[2]), Math.Max(nums[1], nums[2])));
                }
                else if (nums.Count > 3)
                    problems.Add($"Dòng {lineNo}: {nums.Count} số — cần \"dưới trên\" hoặc \"TT dưới trên\".");
            }

            // Chỉ có mức lẻ: mỗi cặp mức liền nhau thành 1 dải. Có cả dải lẫn mức lẻ: bỏ qua mức lẻ
            // và báo lại.
            if (pairs.Count == 0 && levels.Count >= 2)
            {
                // Duplicates are removed before pairing, so levels 10, 0, 5, 5 become the bands
                // (0,5) and (5,10). A single loose level yields nothing and no message.
                var arr = levels.Distinct().OrderBy(z => z).ToList();
                for (int k = 0; k + 1 < arr.Count; k++)
                    pairs.Add(new LevelRange(arr[k], arr[k + 1]));
            }
            else if (levels.Count > 0 && pairs.Count > 0)
            {
                problems.Add($"{levels.Count} dòng chỉ có 1 số — bỏ qua (tệp đã có dòng "
                    + "\"dưới trên\").");
            }
            return Sorted(pairs);
        }

        /// <summary>Có dấu phẩy kẹp giữa hai chữ số (30,5 / 6,5,8).</summary>
        static bool HasDigitCommaDigit(string line)
        {
            // The check starts at index 1 and stops one before the end, so a leading or trailing
            // comma is never flagged.
            for (int k = 1; k + 1 < line.Length; k++)
                if (line[k] == ',' && char.IsDigit(line[k - 1]) && char.IsDigit(line[k + 1])) return true;
            return false;
        }

        /// <summary>Tách số — theo tab hoặc ";" nếu có cột rõ ràng, không thì theo khoảng trắng, dấu
        /// phẩy, "÷" và "–". Dấu "-" là dấu tách khi đứng sau chữ số/dấu chấm hoặc không đứng trước
        /// số; còn lại là dấu âm.</summary>
        static IEnumerable<string> Tokens(string line, bool tabbed)
        {
            // In column mode only tabs and semicolons split, so spaces and commas inside a cell
            // stay with the number.
            if (tabbed)
                return line.Split(new[] { '\t', ';' }, StringSplitOptions.RemoveEmptyEntries)
                    .Select(t => t.Trim()).Where(t => t.Length > 0);
            var sb = new StringBuilder();
            for (int k = 0; k < line.Length; k++)
            {
                var c = line[k];
                // "10-20" splits because the hyphen follows a digit. In "5 -3" the hyphen follows
                // a space and precedes a digit, so it stays a minus sign. In "-5 - 10" the first
                // hyphen is a minus and the second, followed by a space, is a separator.
                var nextNum = k + 1 < line.Length
                              && (char.IsDigit(line[k + 1]) || line[k + 1] == '.');
                bool sep = c == '÷' || c == '–'
                           || (c == '-' && ((k > 0 && (char.IsDigit(line[k - 1]) || line[k - 1] == '.'))
                                            || !nextNum));
                sb.Append(sep || c == ' ' || c == ',' ? ' ' : c);
            }
            return sb.ToString().Split(' ', StringSplitOptions.RemoveEmptyEntries);
        }

        /// <summary>Ghi danh sách thành văn bản — dòng tiêu đề, rồi mỗi dải một dòng: TT, mức dưới,
        /// mức trên.</summary>
        public static string Format(IEnumerable<LevelRange> list)
        {
            var sb = new StringBuilder();
            // The header starts with "#", so Parse skips it. Each row is tab-separated, so Parse
            // reads it in column mode as three numbers and drops the sequence number, which lets a
            // file round-trip.
            sb.AppendLine("# Tệp mức chia khối lượng ZALDELIA CAD — mỗi dòng: TT <tab> mức dưới <tab> mức trên (m)");
            int tt = 1;
            foreach (var r in Sorted(list))
                sb.Append(tt++).Append('\t')
                  .Append(r.Lo.ToString("0.###", Inv)).Append('\t')
                  .Append(r.Hi.ToString("0.###", Inv)).AppendLine();
            return sb.ToString();
        }

        /// <summary>Tách thể tích cắt giữa <paramref name="lo"/> và <paramref name="hi"/> thành từng dải
        /// trong <paramref name="bands"/>, cùng phần không nằm trong dải nào (Outside — ngoài các mức
        /// đã chia).</summary>
        public static (double[] Per, double Outside) Split(IReadOnlyList<LevelRange> bands, double lo, double hi)
        {
            var per = new double[bands.Count];
            // If lo exceeds hi, the whole interval counts as zero.
            double full = Math.Max(0, hi - lo), sum = 0;
            for (int k = 0; k < bands.Count; k++)
            {
                // Each band receives the length of its overlap with [lo, hi]. For lo 2, hi 12 and
                // bands (10,20), (0,5): per = [2, 3], sum 5, full 10, outside 5. If bands overlap
                // each other, the shared part is counted in each of them, and Outside is floored
                // at 0.
                double a = Math.Min(hi, bands[k].Hi) - Math.Max(lo, bands[k].Lo);
                if (a > 0) { per[k] = a; sum += a; }
            }
            return (per, Math.Max(0, full - sum));
        }

    }
}
