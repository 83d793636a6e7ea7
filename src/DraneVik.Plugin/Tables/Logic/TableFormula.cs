/*
 * Evaluates spreadsheet-style formulas stored in table cells and turns the results into drawing
 * text. Formula text first goes through Body, which strips the leading markers. References and
 * Shift read or rewrite it with regexes, and Evaluate runs a recursive-descent Parser that reads
 * cell values through a caller-supplied callback. EvaluateAll wraps that callback so a reference
 * to another formula cell evaluates that formula first. Finished results are memoised in a
 * dictionary, and cells still in progress are tracked in a set so that a cycle is caught.
 * FormatValue, Fixed and Decimals produce the written text, and ParseNumber reads numbers typed or
 * pasted into cells.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using Polyfills;

namespace DraneVik.Plugin.Features.Tables.Logic
{
    /// <summary>
    /// The formula engine: cell references (A1, $A$1, ranges inside functions), + − × / %, ^,
    /// comparisons, brackets, and SUM AVG PRODUCT MIN MAX COUNT ROUND ROUNDUP ROUNDDOWN ABS
    /// SQRT POWER IF PI.
    /// </summary>
    public static class TableFormula
    {
        /// <summary>
        /// Every number parsed or formatted here goes through the invariant culture, so '.' is
        /// always the decimal point regardless of the user's regional settings.
        /// </summary>
        private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

        /// <summary>A reference, relative (A1) or absolute ($A$1).</summary>
        private static readonly Regex RefRx = new(
            @"(?<![A-Za-z0-9_!.])(\$?)([A-Za-z]{1,3})(\$?)([0-9]{1,7})(?![A-Za-z0-9_(])",
            RegexOptions.Compiled);

        /// <summary>
        /// The lookup ignores case. Shift uses it to refuse formulas with unlisted function names,
        /// but the Parser's own switch decides what actually evaluates.
        /// </summary>
        public static readonly HashSet<string> Functions =
            new(new[] { "SUM", "AVERAGE", "AVG", "PRODUCT", "MIN", "MAX", "COUNT",
 "ROUND", "ROUNDUP", "ROUNDDOWN", "ABS", "SQRT", "POWER", "IF", "PI" }, StringComparer.OrdinalIgnoreCase);

        /// <summary>The shape of a typed or pasted number: optional sign, digits, blanks and separators.</summary>
        private static readonly Regex NumberShape = new(
            @"^[+\-−]?[0-9][0-9 .,\u00A0\u202F]*$",
            RegexOptions.Compiled);

        /// <summary>
        /// The cells a formula refers to, as (row, col) zero-based — INCLUDING every cell of
        /// a range (A1:J30 is a reference to every cell in it), so the caller can see exactly
        /// which source rows feed a total.
        /// </summary>
        public static List<(int Row, int Col)> References(string formula)
        {
            // Ranges are expanded cell by cell before single references are collected, and both go
            // into one list.
            var refs = new List<(int, int)>();
            var b = Body(formula);
            // Ranges first: they are the refs that matter for which rows a total sees.
            var rng = Regex.Matches(b,
                @"\$?([A-Za-z]{1,3})\$?([0-9]{1,7})\s*:\s*\$?([A-Za-z]{1,3})\$?([0-9]{1,7})");
            // Holds the start and end index of each matched range, so the single-reference pass
            // can skip the endpoints already expanded.
            var rangeSpot = new List<(int, int)>();
            foreach (Match m in rng)
            {
                // The column number is treated as one-based, since one is subtracted before
                // storing. A result of 0 marks letters that give no column.
                int c1 = CellAddress.ColumnNumber(m.Groups[1].Value),
                    r1 = int.Parse(m.Groups[2].Value, Inv),
                    c2 = CellAddress.ColumnNumber(m.Groups[3].Value),
                    r2 = int.Parse(m.Groups[4].Value, Inv);
                if (c1 == 0 || c2 == 0) continue;
                // Taking Min and Max makes a reversed range the same as its forward form. For
                // example, B2:A1 and A1:B2 both yield (0,0), (0,1), (1,0), (1,1).
                for (int r = Math.Min(r1, r2); r <= Math.Max(r1, r2); r++)
                for (int cc = Math.Min(c1, c2); cc <= Math.Max(c1, c2); cc++) refs.Add((r - 1, cc - 1));
                rangeSpot.Add((m.Index, m.Index + m.Length));
            }
            // The same regex also matches both endpoints of every range. The check below drops any
            // match whose start lies inside a recorded range span.
            foreach (Match m in RefRx.Matches(b))
            {
                if (rangeSpot.Any(x => m.Index >= x.Item1 && m.Index < x.Item2)) continue;
                var c = CellAddress.ColumnNumber(m.Groups[2].Value);
                if (c == 0) continue;
                refs.Add((int.Parse(m.Groups[4].Value, Inv) - 1, c - 1));
            }
            // Overlaps collapse here: SUM(A1:A3)+A2 lists (1,0) only once.
            return refs.Distinct().ToList();
        }

        /// <summary>Strip a leading <c>=</c> and the Excel text marker <c>'=</c>.</summary>
        private static string Body(string formula)
        {
            // Null reads as empty, so every caller gets a string back.
            var t = (formula ?? "").Trim();
            // The text marker "'=A1+1" loses its apostrophe here and its "=" on the next line,
            // giving "A1+1". Only one "=" is removed, so "==A1" becomes "=A1".
            if (t.StartsWith("'=", StringComparison.Ordinal)) t = t.Substring(1);
            return t.StartsWith("=", StringComparison.Ordinal) ? t.Substring(1) : t;
        }

        /// <summary>Canonicalise a formula as stored in a cell: leading <c>=</c>, no <c>'=</c>.</summary>
        public static string Normalize(string text)
        {
            var body = Body(text ?? "").Trim();
            // Blank or marker-only input gives null rather than a lone "=".
            return body.Length == 0 ? null : "=" + body;
        }

        /// <summary>
        /// True only for text longer than one character that starts with "=" or "'=" and contains a
        /// letter or digit somewhere. So "=5" qualifies, but "=" and "=-" do not.
        /// </summary>
        public static bool LooksLikeFormula(string text)
        {
            var t = (text ?? "").Trim();
            return t.Length > 1 && (t[0] == '=' || t.StartsWith("'=", StringComparison.Ordinal))
                                  && t.Any(char.IsLetterOrDigit);
        }

        /// <summary>
        /// Re-base a formula's references onto a block that starts at (<paramref name="firstRow"/>,
        /// <paramref name="firstCol"/>), one-based, and is <paramref name="rows"/> × <paramref name="cols"/>
        /// in size: each reference becomes relative to the block's top-left corner. A reference
        /// outside the block gives <c>null</c> (the caller then keeps the old text rather than
        /// inventing one); a sheet-qualified or bracketed reference, an unknown function or a
        /// leftover name is refused rather than guessed at. Functions and structure are kept.
        /// </summary>
        public static string Shift(string formula, int firstRow, int firstCol, int rows, int cols)
        {
            // Worked example for a block starting at row 3, column 2 (B3), size 10 × 4: C5 becomes
            // B3 (column 3−2+1, row 5−3+1), and $C$5 also becomes B3.
            var b = Body(formula);
            // Any '!' or '[' anywhere in the body refuses the whole formula.
            if (b.Contains('!') || b.Contains('[')) return null;        // 3-D / named → no re-anchor
            // Regex.Replace cannot stop part way, so the lambda sets this flag and the finished
            // string is thrown away afterwards.
            bool bad = false;
            var shifted = RefRx.Replace(b, m =>
            {
                var col = CellAddress.ColumnNumber(m.Groups[2].Value);
                if (col == 0 || !int.TryParse(m.Groups[4].Value, System.Globalization.NumberStyles.Integer, Inv, out var rowNum))
                {
                    bad = true; return m.Value;
                }
                var r = rowNum - firstRow + 1;
                var c = col - firstCol + 1;
                // Both range endpoints are matched separately, so each must fall inside the block.
                // With the block above, A5 gives column 0 and the whole call returns null.
                if (r < 1 || c < 1 || r > rows || c > cols) { bad = true; return m.Value; }   // outside the block
                // the $ marks are dropped
                return CellAddress.ColumnLetters(c) + r.ToString(Inv);
            });
            // One bad reference rejects the whole formula; no partially shifted text is ever
            // returned.
            if (bad) return null;
            // a function name (IDENT followed by "(") is not a reference
            foreach (Match fn in Regex.Matches(shifted, @"[A-Za-z_][A-Za-z0-9_.]*(?=\s*\()"))
                if (!Functions.Contains(fn.Value.ToUpperInvariant())) return null;       // unknown function → leave alone
            // anything still left that looks like a bare name (defined name, unknown bareword) →
            // leave alone.
            var leftover = Regex.Replace(shifted, @"[A-Za-z_][A-Za-z0-9_.]*(?=\s*\()", "");
            // Function names and references have now been removed. Any letter still present is a
            // name or bare word, so "=Total*2" and "=PI*2" both return null.
            leftover = RefRx.Replace(leftover, "");
            if (Regex.IsMatch(leftover, @"[A-Za-z_]")) return null;
            // The result always carries exactly one leading "=", matching the form Normalize
            // produces.
            return "=" + shifted;
        }

        /// <summary>Evaluate; values come from <paramref name="cell"/>. A text cell used as an
        /// operand is an error, a blank one reads as 0; a result that is not a finite number
        /// is <c>#NUM!</c>.</summary>
        public static double Evaluate(string formula, Func<int, int, CellValue> cell)
        {
            // The Parser reads cells only through the callback, so EvaluateAll can route
            // references to other formula cells through its own resolver.
            var p = new Parser(Body(formula), cell);
            var v = p.ParseAll();
            // Catches overflow that no single operator reports. For example, POWER(10,400) gives
            // infinity and becomes #NUM!.
            if (double.IsNaN(v) || double.IsInfinity(v)) throw new FormulaException("#NUM!", "kết quả không phải số");
            return v;
        }

        /// <summary>
        /// Three states: a number (Number set), text (IsText true), or blank (neither). Text is an
        /// error as a single operand, and ranges skip it.
        /// </summary>
        public readonly record struct CellValue(double? Number, bool IsText)
        {
            public static readonly CellValue Empty = new(null, false);
            public static readonly CellValue Text = new(null, true);
            public static CellValue Of(double v) => new(v, false);
        }

        /// <summary>
        /// Code carries the spreadsheet-style error shown in the cell; the message is the
        /// human-readable explanation.
        /// </summary>
        public sealed class FormulaException : Exception
        {
            public FormulaException(string code, string message) : base(message) => Code = code;
            public string Code { get; }
        }

        /// <summary>
        /// The formula cells are themselves cells, so a formula may use another formula's
        /// value — evaluate dependencies first, cached. A cycle is an error ("#CYCLE"),
        /// never "0".
        /// </summary>
        public static List<FormulaResult> EvaluateAll(TableFormulaSet set,
            Func<int, int, CellValue> cell, Func<int, int, int> decimalsOfCell = null)
        {
            // Duplicate entries for one cell: take the last one — never let it throw on the
            // duplicate key.
            var map = (from e in set.Entries
                       where e.CanCompute
                       group e by (e.Row, e.Col) into g
                       select g.Last())
                .ToDictionary(e => (e.Row, e.Col));
            // Finished results keyed by (row, col). Each formula is evaluated at most once,
            // however many other formulas read it.
            var done = new Dictionary<(int, int), FormulaResult>();
            // Cells whose evaluation is in progress on the current recursion path. Meeting one
            // again means a cycle.
            var visiting = new HashSet<(int, int)>();

            // Recursive, and reaches itself through CellFn whenever a formula reads another
            // formula cell.
            FormulaResult Eval(TableFormulaEntry e)
            {
                var key = (e.Row, e.Col);
                if (done.TryGetValue(key, out var r)) return r;
                // Trace for A1 = B1+1 and B1 = A1*2. Evaluating A1 reaches B1, which reads A1
                // again. That inner call returns #CYCLE, CellFn turns it into an exception, and B1
                // is cached as #CYCLE. A1 then receives B1's error the same way, so both cells
                // show "#CYCLE!".
                if (!visiting.Add(key)) return new FormulaResult(e, null, "#CYCLE", "#CYCLE!");
                try
                {
                    // A formula cell is answered with its computed value. A failed dependency
                    // raises the same error code, so errors spread to every dependent formula.
                    CellValue CellFn(int rr, int cc)
                    {
                        if (map.TryGetValue((rr, cc), out var dep))
                        {
                            var d = Eval(dep);
                            if (d.Error != null) throw new FormulaException(d.Error, "ô " + dep.Address + " lỗi " + d.Error);
                            return CellValue.Of(d.Value ?? 0);
                        }
                        // Cells that hold no computable formula fall back to the caller's
                        // callback.
                        return cell(rr, cc);
                    }
                    var v = Evaluate(e.Formula, CellFn);
                    // The display text is built immediately, using the decimal count chosen by
                    // Decimals.
                    r = new FormulaResult(e, v, null, FormatValue(v, e, set, Decimals(e, decimalsOfCell)));
                }
                catch (FormulaException ex)
                {
                    // Only a cycle gets a display text different from its code ("#CYCLE!"). Every
                    // other error shows its code as-is.
                    r = new FormulaResult(e, null, ex.Code, ex.Code == "#CYCLE" ? "#CYCLE!" : ex.Code);
                }
                // The key leaves the in-progress set before caching. A later read of this cell
                // from elsewhere then hits the cache instead of looking like a cycle.
                visiting.Remove(key);
                done[key] = r;
                return r;
            }
            var list = new List<FormulaResult>();
            // The output has one result per entry, in the set's order. Duplicate entries all
            // report the result of the last entry for their cell, and non-computable entries
            // become "#NOTE" with empty text.
            foreach (var e in set.Entries) list.Add(e.CanCompute ? Eval(map[(e.Row, e.Col)]) : new FormulaResult(e, null, "#NOTE", ""));
            return list;
        }

        /// <summary>
        /// Decimal places for a RESULT written to the table, in precedence order:
        /// the entry's own <c>Decimals</c> (its number FORMAT), else the deepest decimal
        /// precision among the cells its formula reads (at most 4) — so a Qty column formatted
        /// 3 decimals gives a Cost column 3 decimals automatically — else 2.
        /// </summary>
        private static int Decimals(TableFormulaEntry e, Func<int, int, int> decimalsOfCell)
        {
            // Any non-negative per-entry value wins outright, even when the cells it reads are
            // more precise.
            if (e.Decimals >= 0) return e.Decimals;
            // Without a callback there is nothing to inspect, so the default of 2 applies.
            if (decimalsOfCell == null) return 2;
            var deepest = -1;
            // References expands ranges, so SUM(A1:A10) inspects all ten cells. A negative value
            // from the callback never raises the maximum.
            foreach (var (r, c) in References(e.Formula))
                deepest = Math.Max(deepest, decimalsOfCell(r, c));
            // Example: cells with 1 and 3 decimals give 3, and a cell with 6 decimals is capped to
            // 4. If no cell reports a precision, the result is 2.
            return deepest >= 0 ? Math.Min(deepest, 4) : 2;
        }

        /// <summary>
        /// Parse a number TYPED or PASTED into a cell, given the drawing's decimal separator
        /// <paramref name="dec"/>. The rules:
        /// <list type="number">
        /// <item>Map NBSP / narrow NBSP to a blank and U+2212 to a minus; blanks are then dropped.</item>
        /// <item>A leading '+' or '-' is accepted.</item>
        /// <item>If <paramref name="dec"/> appears, it is the decimal point and the other separator groups thousands.</item>
        /// <item>Otherwise the other separator is the decimal point when it appears once and does not group thousands ("1.234" with a ',' decimal is 1234).</item>
        /// <item>A decimal point that appears more than once is refused.</item>
        /// </list>
        /// A word stays a word (returns <c>false</c>), so a stray typed "abc" never
        /// becomes a number. <paramref name="decimals"/> reports the digits after the decimal point.
        /// </summary>
        public static bool ParseNumber(string text, char dec, out double value, out int decimals)
        {
            value = 0; decimals = 0;
            var t = (text ?? "").Trim()
                .Replace('\u00A0', ' ')                 // Excel's copied (non-breaking) space
                .Replace('\u202F', ' ')                 // narrow NBSP thousands separator
                .Replace('−', '-');                     // minus sign pasted from web pages
            // The shape check runs before any separator logic. It requires a digit right after an
            // optional sign, so "abc", ".5", "1e5" and "12a" all return false.
            if (t.Length == 0 || !NumberShape.IsMatch(t)) return false;
            // The sign is recorded and removed, which is why the later TryParse allows only a
            // decimal point.
            bool neg = t[0] == '-';
            if (t[0] == '+' || t[0] == '-') t = t.Substring(1);
            // Blanks are removed only after the shape check, so "1 234" reads as 1234.
            t = t.Replace(" ", "");
            char other = dec == ',' ? '.' : ',';
            bool hasDec = t.Contains(dec);
            bool hasOther = t.Contains(other);
            char decUsed;
            // Example with dec=',': "1.234" has no ',' and matches the thousands pattern, so no
            // decimal point is chosen and it reads as 1234. "1.5" fails the pattern and has one
            // '.', so it reads as 1.5. The (?!0) lookahead stops "0,500" (with dec='.') from
            // looking like grouping, so it reads as 0.5 with 3 decimals.
            if (hasDec) decUsed = dec;
            else if (hasOther
                     && !Regex.IsMatch(t, @"^(?!0)\d{1,3}(" + Regex.Escape(other.ToString()) + @"\d{3})+$")
                     && t.Count(ch => ch == other) == 1)
                decUsed = other;
            else decUsed = '\0';
            // "1,2,3" with dec=',' is refused here. "1.234.567" with dec=',' never reaches this
            // check as a decimal, because it matched the grouping pattern.
            if (decUsed != '\0' && t.Count(ch => ch == decUsed) > 1) return false;
            // With a decimal point chosen, only the opposite character is removed as grouping.
            // Without one, both separators are removed.
            var s = decUsed != '\0'
                ? t.Replace((decUsed == dec ? other : dec).ToString(), "")
                : t.Replace(other.ToString(), "").Replace(dec.ToString(), "");
            var di = decUsed == '\0' ? -1 : s.IndexOf(decUsed);
            if (di >= 0)
            {
                // Example with dec='.': "1234,5" has ',' at index 4, giving decimals = 6−4−1 = 1
                // and the value 1234.5.
                decimals = s.Length - di - 1;
                s = s.Replace(decUsed, '.');
            }
            // A decimal point with no digits on one side is refused. For example, "5," with
            // dec=',' becomes "5." and returns false.
            if (s.StartsWith(".", StringComparison.Ordinal) || s.EndsWith(".", StringComparison.Ordinal)) return false;
            if (!double.TryParse(s, NumberStyles.AllowDecimalPoint, Inv, out value)) return false;
            if (neg) value = -value;
            return true;
        }

        /// <summary>
        /// How a computed formula value is WRITTEN to the drawing. An explicit per-formula
        /// number format (<see cref="TableFormulaEntry.Format"/>) uses the table's separators
        /// (a blank when the table has no group separator); otherwise the width is
        /// <paramref name="decimals"/> (the entry's own, or the deepest precision among its
        /// references — see <see cref="Decimals"/>).
        /// </summary>
        public static string FormatValue(double v, TableFormulaEntry e, TableFormulaSet set, int decimals)
        {
            // A per-entry number format applies only when no explicit Decimals is set, and an
            // empty or "General" format falls through to fixed decimals.
            if (e.Decimals < 0 && e.Format.Length > 0 && !e.Format.Equals("General", StringComparison.OrdinalIgnoreCase))
            {
                // A group value of 0 means the table has no group separator, so the format call
                // receives a blank instead.
                var g = set.Group == 0 ? ' ' : set.Group;
                return XlNumberFormat.Format(v, e.Format, set.Dec, g);
            }
            // Here a zero group character turns grouping off inside Fixed.
            return Fixed(v, decimals, set.Dec, set.Group);
        }

        /// <summary>Fixed decimals, exact half-up (0.6475 → 0.65), thousands grouped.</summary>
        public static string Fixed(double v, int decimals, char dec, char group)
        {
            // The count is clamped to 0..10, so −1 becomes 0 and 12 becomes 10.
            decimals = Math.Max(0, Math.Min(10, decimals));
            // Midpoints round away from zero: 2.5 becomes 3 and −2.5 becomes −3.
            var r = Math.Round(v, decimals, MidpointRounding.AwayFromZero);
            // Negative zero compares equal to 0, so a result such as −0.001 rounded to 2 places is
            // replaced by positive zero and never prints "-0.00".
            if (r == 0) r = 0;                      // -0 is an engineering sin
            // The absolute value is formatted, so the sign is added exactly once at the end.
            var s = Math.Abs(r).ToString("F" + decimals, Inv);
            var intPart = s; var fracPart = "";
            var di = s.IndexOf('.');
            if (di >= 0) { intPart = s.Substring(0, di); fracPart = s.Substring(di + 1); }
            if (group != 0 && intPart.Length > 3)
            {
                var sb = new StringBuilder();
                for (int i = 0; i < intPart.Length; i++)
                {
                    // A separator goes before every digit that has a multiple of three digits
                    // after it. For "1234567" that is before index 1 and index 4, giving
                    // "1,234,567" when the group character is ','.
                    if (i > 0 && (intPart.Length - i) % 3 == 0) sb.Append(group);
                    sb.Append(intPart[i]);
                }
                intPart = sb.ToString();
            }
            return (r < 0 ? "-" : "") + intPart + (fracPart.Length > 0 ? dec + fracPart : "");
        }

        /// <summary>Recursive-descent parser. No System.Data.DataTable.Compute:
        /// no globals reachable.</summary>
        private sealed class Parser
        {
            /// <summary>
            /// The formula body and the shared cursor _i. Every parsing method reads from _i and
            /// moves it forward past what it consumes.
            /// </summary>
            private readonly string s;
            private readonly Func<int, int, CellValue> _cell;
            private int _i;
            /// <summary>True while parsing an IF branch that is not chosen: it is read but not evaluated.</summary>
            private bool _dry;
            public Parser(string text, Func<int, int, CellValue> cell) { s = text; _cell = cell; }

            /// <summary>
            /// Precedence climbs from Compare (lowest) through AddSub, MulDiv, Power and Unary down
            /// to Primary (highest).
            /// </summary>
            public double ParseAll()
            {
                if (s.Trim().Length == 0) throw new FormulaException("#VALUE!", "công thức trống");
                var v = Compare();
                Skip();
                // Text left after a complete expression is rejected; for example, "1 2" gives
                // #NAME? for "2".
                if (_i < s.Length) throw new FormulaException("#NAME?", "không hiểu \"" + s.Substring(_i) + "\"");
                return v;
            }
            private void Skip() { while (_i < s.Length && char.IsWhiteSpace(s[_i])) _i++; }

            /// <summary>
            /// Whitespace is skipped before the comparison, and the cursor moves only on a match,
            /// so a failed Eat consumes nothing.
            /// </summary>
            private bool Eat(string tok)
            {
                Skip();
                if (string.CompareOrdinal(s, _i, tok, 0, tok.Length) != 0) return false;
                _i += tok.Length;
                return true;
            }

            private double Compare()
            {
                var v = AddSub();
                for (;;)
                {
                    // Two-character operators are tried before "<" and ">", so "<=" is never read
                    // as "<" followed by "=". The loop is left-associative: 1<2<3 is (1<2)=1, then
                    // 1<3, giving 1.
                    if (Eat("<=")) v = v <= AddSub() ? 1 : 0;
                    else if (Eat(">=")) v = v >= AddSub() ? 1 : 0;
                    else if (Eat("<>")) v = Math.Abs(v - AddSub()) > 1e-12 ? 1 : 0;
                    else if (Eat("<")) v = v < AddSub() ? 1 : 0;
                    else if (Eat(">")) v = v > AddSub() ? 1 : 0;
                    else if (Eat("=")) v = Math.Abs(v - AddSub()) <= 1e-12 ? 1 : 0;
                    else return v;
                }
            }
            /// <summary>
            /// Left-associative: 10-3-2 gives 5, not 9.
            /// </summary>
            private double AddSub()
            {
                var v = MulDiv();
                for (;;)
                {
                    if (Eat("+")) v += MulDiv();
                    else if (Eat("-")) v -= MulDiv();
                    else return v;
                }
            }
            private double MulDiv()
            {
                var v = Power();
                for (;;)
                {
                    // The typographic × and ÷ are accepted alongside * and /.
                    if (Eat("*") || Eat("×")) v *= Power();
                    else if (Eat("/") || Eat("÷"))
                    {
                        var d = Power();
                        // Any divisor smaller than 1e-300 in magnitude counts as zero.
                        if (!_dry && Math.Abs(d) < 1e-300) throw new FormulaException("#DIV/0!", "chia cho 0");
                        v /= d;
                    }
                    else return v;
                }
            }
            /// <summary>
            /// Right-associative by recursion, so 2^3^2 is 2^9 = 512. The base comes from Unary, so
            /// -2^2 is (-2)^2 = 4.
            /// </summary>
            private double Power()
            {
                var b = Unary();
                if (Eat("^")) return Math.Pow(b, Power());
                return b;
            }
            private double Unary()
            {
                // Signs can stack: --3 gives 3.
                if (Eat("-")) return -Unary();
                if (Eat("+")) return Unary();
                var v = Primary();
                while (Eat("%")) v /= 100d;                     // postfix percent
                return v;
            }
            private double Primary()
            {
                Skip();
                if (_i >= s.Length) throw new FormulaException("#VALUE!", "công thức thiếu số hạng");
                char c = s[_i];
                if (c == '(')
                {
                    _i++;
                    var v = Compare();
                    if (!Eat(")")) throw new FormulaException("#VALUE!", "thiếu dấu đóng ngoặc");
                    return v;
                }
                // Digits and dots are taken greedily, so "1.2.3" reaches TryParse and fails with
                // #VALUE!.
                if (char.IsDigit(c) || c == '.')
                {
                    int start = _i;
                    while (_i < s.Length && (char.IsDigit(s[_i]) || s[_i] == '.')) _i++;
                    // scientific notation: 1E5, 2.5e-3 — Double.TryParse handles the text
                    if (_i < s.Length && (s[_i] == 'E' || s[_i] == 'e') && _i + 1 < s.Length
                        && (char.IsDigit(s[_i + 1]) || ((s[_i + 1] == '+' || s[_i + 1] == '-') && _i + 2 < s.Length && char.IsDigit(s[_i + 2]))))
                    {
                        // The exponent is consumed only when a digit, or a sign and a digit,
                        // follows the E. "2E" therefore stops before E, and ParseAll later rejects
                        // the leftover text.
                        _i += 2;                                    // sign or first digit
                        while (_i < s.Length && char.IsDigit(s[_i])) _i++;
                    }
                    if (!double.TryParse(s.Substring(start, _i - start), NumberStyles.Float, Inv, out var num))
                        throw new FormulaException("#VALUE!", "số \"" + s.Substring(start, _i - start) + "\" sai");
                    return num;
                }
                // A word may contain '$', '_' and '.', so "$A$1" is read as one word before TryRef
                // checks it.
                if (char.IsLetter(c) || c == '$' || c == '_')
                {
                    int start = _i;
                    while (_i < s.Length && (char.IsLetterOrDigit(s[_i]) || s[_i] == '$' || s[_i] == '_' || s[_i] == '.')) _i++;
                    var word = s.Substring(start, _i - start);
                    Skip();
                    // Any word followed by "(" becomes a call, and Function decides whether that
                    // name is supported.
                    if (_i < s.Length && s[_i] == '(')
                    {
                        _i++;
                        return Function(word.ToUpperInvariant());
                    }
                    if (TryRef(word, out int r, out int col))
                    {
                        // A bare range used as an operand, such as "A1:A3+1", is an error; ranges
                        // are read only inside Arg.
                        if (PeekRange())
                            throw new FormulaException("#VALUE!", "vùng " + word + ":… chỉ dùng trong hàm (vd SUM)");
                        if (_dry) return 0;
                        var v = _cell(r, col);
                        if (v.IsText) throw new FormulaException("#VALUE!", "ô " + word.Replace("$", "") + " là chữ, không phải số");
                        // A blank cell yields 0 as a single operand.
                        return v.Number ?? 0;                   // blanks read as 0 (Excel behaviour)
                    }
                    if (word.Equals("TRUE", StringComparison.OrdinalIgnoreCase)) return 1;
                    if (word.Equals("FALSE", StringComparison.OrdinalIgnoreCase)) return 0;
                    // PI also works without parentheses here.
                    if (word.Equals("PI", StringComparison.OrdinalIgnoreCase)) return Math.PI;
                    throw new FormulaException("#NAME?", "không hiểu \"" + word + "\"");
                }
                throw new FormulaException("#VALUE!", $"ký tự \"{c}\" không hợp lệ");
            }

            /// <summary>Is the cursor at ":" (a range follows)? Only functions accept ranges.</summary>
            private bool PeekRange()
            {
                // Whitespace is skipped, but the ':' itself is left for the caller to consume.
                Skip();
                return _i < s.Length && s[_i] == ':';
            }

            /// <summary>
            /// The whole word must be a reference. Letters that give column 0 fail, and row 0
            /// ("A0") gives −1, which also fails.
            /// </summary>
            private static bool TryRef(string word, out int row, out int col)
            {
                row = col = -1;
                var m = Regex.Match(word, @"^\$?([A-Za-z]{1,3})\$?([0-9]{1,7})$");
                if (!m.Success) return false;
                var c = CellAddress.ColumnNumber(m.Groups[1].Value);
                if (c == 0) return false;
                row = int.Parse(m.Groups[2].Value, Inv) - 1;
                col = c - 1;
                return row >= 0;
            }

            /// <summary>A function argument: an expression, or a RANGE (A1:J30). Ranges are
            /// only legal inside functions — SUM(A1:B2) — never as an operand.</summary>
            private List<double> Arg(out int counted)
            {
                Skip();
                // The start position is saved, so a failed range attempt can rewind and re-read
                // the argument as a full expression.
                int save = _i;
                // try a range: REF ":" REF
                int a = _i;
                while (_i < s.Length && (char.IsLetterOrDigit(s[_i]) || s[_i] == '$')) _i++;
                // For SUM(A1+1), the run "A1" is a reference but no ':' follows, so the code
                // rewinds and Compare reads A1+1.
                if (TryRef(s.Substring(a, _i - a), out int r1, out int c1) && PeekRange())
                {
                    Eat(":");
                    Skip();
                    int b = _i;
                    while (_i < s.Length && (char.IsLetterOrDigit(s[_i]) || s[_i] == '$')) _i++;
                    // Once a ':' has been seen, the second endpoint must be a valid reference, or
                    // the call fails with #REF!.
                    if (!TryRef(s.Substring(b, _i - b), out int r2, out int c2))
                        throw new FormulaException("#REF!", "vùng sai");
                    var list = new List<double>();
                    for (int r = Math.Min(r1, r2); r <= Math.Max(r1, r2); r++)
                        for (int c = Math.Min(c1, c2); c <= Math.Max(c1, c2); c++)
                        {
                            if (_dry) continue;
                            var v = _cell(r, c);
                            // Unlike a single operand, a text cell inside a range does not raise
                            // an error; it is skipped like a blank.
                            if (v.Number is double d) list.Add(d);      // blanks/text skip
                        }
                    // Only numeric cells are counted. Args discards this value and uses the list
                    // lengths instead.
                    counted = list.Count;
                    return list;
                }
                _i = save;
                var single = Compare();
                counted = 1;
                return new List<double> { single };
            }

            private List<List<double>> Args()
            {
                var args = new List<List<double>>();
                Skip();
                // Empty parentheses give zero arguments, which SUM treats as 0 and AVG as #DIV/0!.
                if (Eat(")")) return args;
                // Both ',' and ';' separate arguments, so either list style parses.
                do { args.Add(Arg(out _)); } while (Eat(",") || Eat(";"));
                if (!Eat(")")) throw new FormulaException("#VALUE!", "thiếu dấu đóng ngoặc của hàm");
                return args;
            }

            private double Function(string name)
            {
                // IF reads its own arguments, because it needs separate condition and branch
                // values rather than flattened lists.
                if (name == "IF") return If();
                var args = Args();
                if (_dry && Functions.Contains(name)) return 0;
                // All arguments are flattened into one list: SUM(A1:A3, 5) adds the numeric cells
                // and 5.
                var all = args.SelectMany(a => a).ToList();
                double One(int k)
                {
                    // An argument qualifies only when it holds exactly one value. A range passes
                    // only if exactly one of its cells holds a number.
                    if (k >= args.Count || args[k].Count != 1)
                        throw new FormulaException("#VALUE!", $"hàm {name} thiếu đối số {k + 1}");
                    return args[k][0];
                }
                switch (name)
                {
                    case "SUM": return all.Sum();
                    case "AVG": case "AVERAGE":
                        if (all.Count == 0) throw new FormulaException("#DIV/0!", name + ": không có ô số nào");
                        return all.Average();
                    // PRODUCT, MIN and MAX of no numbers all give 0.
                    case "PRODUCT": return all.Count == 0 ? 0 : all.Aggregate(1d, (a, b) => a * b);
                    case "MIN": return all.Count == 0 ? 0 : all.Min();
                    case "MAX": return all.Count == 0 ? 0 : all.Max();
                    // Counts numbers after flattening: COUNT(A1:A5) with three numeric cells gives
                    // 3, and COUNT(1+2) gives 1.
                    case "COUNT": return all.Count;
                    case "PI": return Math.PI;
                    case "ABS": return Math.Abs(One(0));
                    case "SQRT":
                    {
                        var v = One(0);
                        if (v < 0) throw new FormulaException("#NUM!", "căn số âm");
                        return Math.Sqrt(v);
                    }
                    // An overflowing or NaN power is not checked here; Evaluate turns it into
                    // #NUM!.
                    case "POWER": return Math.Pow(One(0), One(1));
                    case "ROUND": case "ROUNDUP": case "ROUNDDOWN":
                    {
                        var x = One(0);
                        // The digit count is rounded to a whole number and may be negative.
                        // ROUND(1234,-2) scales by 0.01 to 12.34, rounds to 12, and returns 1200.
                        int d = args.Count > 1 ? (int)Math.Round(One(1)) : 0;
                        double f = Math.Pow(10, d);
                        double t = x * f;
                        // The 1e-9 tolerance keeps binary noise such as 12.0000000001 from
                        // rounding up to 13. ROUNDUP moves away from zero and ROUNDDOWN toward it:
                        // ROUNDDOWN(-1.27,1) scales to −12.7, ceils to −12, and gives −1.2.
                        t = name == "ROUND" ? Math.Round(t, MidpointRounding.AwayFromZero)
                            : name == "ROUNDUP" ? (t >= 0 ? Math.Ceiling(t - 1e-9) : Math.Floor(t + 1e-9))
                            : (t >= 0 ? Math.Floor(t + 1e-9) : Math.Ceiling(t - 1e-9));
                        return t / f;
                    }
                    // Reached by any other name written with parentheses.
                    default: throw new FormulaException("#NAME?", "hàm " + name + " chưa hỗ trợ");
                }
            }

            /// <summary>IF(cond, then[, else]) — the condition is a normal expression (so
            /// compare operators belong here); a missing else is 0.</summary>
            private double If()
            {
                // The opening "(" has already been consumed by Primary, so parsing starts at the
                // condition.
                var cond = Compare();
                if (!Eat(",") && !Eat(";")) throw new FormulaException("#VALUE!", "IF thiếu đối số");
                bool take = Math.Abs(cond) > 1e-12;
                var outer = _dry;
                _dry = outer || !take;
                var thenV = Compare();
                _dry = outer;
                double elseV = 0;
                // A missing else branch gives 0.
                if (Eat(",") || Eat(";")) { _dry = outer || take; elseV = Compare(); _dry = outer; }
                if (!Eat(")")) throw new FormulaException("#VALUE!", "IF thiếu dấu đóng ngoặc");
                // Any value further than 1e-12 from zero counts as true. Both branches are parsed,
                // but only the chosen one is evaluated, so a value error in the other is ignored.
                return take ? thenV : elseV;
            }
        }
    }
}
