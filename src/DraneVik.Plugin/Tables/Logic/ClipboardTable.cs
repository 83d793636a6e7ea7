/*
 * Turns text copied from a spreadsheet into a table of typed cells. Split walks the text once with
 * a small state machine and hands quoted fields to TryQuoted. Parse then sorts each non-empty cell
 * into a number (TryParseNumber, which also derives a format code), date-like text (LooksLikeDate)
 * or plain text. The decimal and group separators are passed in instead of being read from the
 * current culture, and no state is shared between calls.
 */
using System.Globalization;
using System.Text;

namespace DraneVik.Plugin.Features.Tables.Logic;

/// <summary>Pure parsing of Excel's text clipboard (unicode TSV). No AutoCAD or Excel references.</summary>
public static class ClipboardTable
{
    /// <summary>Text clipboard (TSV, rows separated by CRLF/LF, fields by TAB, quoted by " with "" as the escape) -> cell grid.</summary>
    public static List<List<string>> Split(string? text)
    {
        // Null or empty text gives an empty grid, not a single blank row.
        List<List<string>> grid = [];
        if (string.IsNullOrEmpty(text)) return grid;
        string s = text;

        List<string> row = [];
        StringBuilder cur = new();
        bool fieldStart = true;   // we are at the very start of a field: a quote there starts a quoted field
        bool any = false;         // any characters were seen, so that a trailing line break does not add a phantom row
        for (int i = 0; i < s.Length;)
        {
            char ch = s[i];
            // A quote counts only at the start of a field. When TryQuoted fails, the quote drops
            // to the last branch and is kept as a literal character.
            if (fieldStart && ch == '"' && TryQuoted(s, i, out string q, out int next))
            {
                cur.Append(q);
                i = next;
                fieldStart = false;
                any = true;
            }
            else if (ch == '\t')
            {
                row.Add(cur.ToString());
                cur.Clear();
                fieldStart = true;
                any = true;
                i++;
            }
            else if (ch == '\r' || ch == '\n')
            {
                // Rows keep their own lengths here; Parse sizes the table to the longest row.
                row.Add(cur.ToString());
                cur.Clear();
                grid.Add(row);
                row = [];
                fieldStart = true;
                // Resetting any means text that ends in a line break adds no extra row. For
                // example, "a\tb\r\n" gives the single row [a, b].
                any = false;
                // CRLF is read as one break, while a lone CR or LF also ends a row.
                i += ch == '\r' && i + 1 < s.Length && s[i + 1] == '\n' ? 2 : 1;
            }
            else
            {
                cur.Append(ch);
                fieldStart = false;
                any = true;
                i++;
            }
        }
        // Flushes the last row when the text does not end with a line break.
        if (any) { row.Add(cur.ToString()); grid.Add(row); }
        return grid;
    }

    /// <summary>Reads a quoted field that starts at <paramref name="start"/>. "" inside is an escaped quote. The field must end at a
    /// tab, line break or the end of the text. Any other shape falls back to raw text.</summary>
    private static bool TryQuoted(string s, int start, out string value, out int next)
    {
        StringBuilder sb = new();
        // Skips the opening quote.
        int i = start + 1;
        while (i < s.Length)
        {
            if (s[i] == '"')
            {
                // A doubled quote inside the field stands for one quote character.
                if (i + 1 < s.Length && s[i + 1] == '"') { sb.Append('"'); i += 2; continue; }
                i++;
                // The closing quote must be followed by a tab, a line break or the end. For
                // example, "\"a\"b" fails here, so the whole field is read as raw text with its
                // quotes.
                if (i >= s.Length || s[i] == '\t' || s[i] == '\n' || s[i] == '\r')
                {
                    // Line breaks inside a quoted cell are normalised to \n.
                    value = sb.ToString().Replace("\r\n", "\n").Replace('\r', '\n');
                    // next points at the separator, so Split's loop still handles the tab or row
                    // break.
                    next = i;
                    return true;
                }
                break;
            }
            sb.Append(s[i]);
            i++;
        }
        // An unterminated quote also fails and returns the start position unchanged.
        value = ""; next = start;
        return false;
    }

    public static SourceTable? Parse(string? text, char sysDecimal, char sysGroup)
    {
        List<List<string>> grid = Split(text);
        if (grid.Count == 0) return null;
        // The table is as wide as the longest row, and cells missing from shorter rows are never
        // assigned.
        int cols = grid.Max(r => r.Count);
        if (cols == 0) return null;
        SourceTable t = new(grid.Count, cols);
        for (int r = 0; r < grid.Count; r++)
            for (int c = 0; c < grid[r].Count; c++)
            {
                string cell = grid[r][c];
                if (cell.Length == 0) continue;      // stays blank
                // Numbers are tried before dates, and only date text is trimmed; plain text keeps
                // the cell as copied.
                t[r, c] = TryParseNumber(cell, sysDecimal, sysGroup, out double v, out string fmt)
                    ? SourceCell.OfNumber(v, fmt)
                    : LooksLikeDate(cell) ? new SourceCell { Kind = CellKind.Date, Text = cell.Trim() } : SourceCell.OfText(cell);
            }
        return t;
    }

    /// <summary>True for 6–19 characters made only of digits and the separators space, '-', '.', '/' and ':', with at least four
    /// digits and two separators, and either none or exactly two of each of '/' and '-'.</summary>
    public static bool LooksLikeDate(string s)
    {
        string t = s.Trim();
        // Worked case: "12/05/2023" has 10 characters, 8 digits, 2 separators and two slashes, so
        // it passes. "2023-05-12 10:30" passes with two dashes and 4 separators.
        if (t.Length < 6 || t.Length > 19) return false;
        int digits = 0, sep = 0;
        foreach (char ch in t)
        {
            if (char.IsDigit(ch)) { digits++; continue; }
            if (ch is ' ' or '-' or '.' or '/' or ':') { sep++; continue; }
            return false;
        }
        if (digits < 4 || sep < 2) return false;
        return (t.Count(c => c == '/') is 0 or 2) && (t.Count(c => c == '-') is 0 or 2);
    }

    /// <summary>Reads a clipboard number with the given decimal and group separators. Accepts a leading sign, parentheses for
    /// negatives and a trailing percent sign; groups must be complete three-digit blocks. On success <paramref name="format"/>
    /// holds a matching number format code.</summary>
    public static bool TryParseNumber(string text, char dec, char group, out double value, out string format)
    {
        value = 0; format = "";
        string t = text.Trim();
        // Blank text and text over 40 characters are rejected at once.
        if (t.Length == 0 || t.Length > 40) return false;

        bool paren = false, neg = false;
        // Parentheses mark a negative value only when they enclose at least one character.
        if (t.Length > 2 && t[0] == '(' && t[^1] == ')') { paren = true; t = t[1..^1].Trim(); }
        // Accepts the Unicode minus sign as well as '-'.
        if (t.Length > 0 && (t[0] == '-' || t[0] == '\u2212')) { neg = true; t = t[1..].TrimStart(); }
        else if (t.Length > 0 && t[0] == '+') t = t[1..].TrimStart();
        bool pct = t.EndsWith("%", StringComparison.Ordinal);
        if (pct) t = t[..^1].TrimEnd();
        // A bare sign or percent is rejected, as is a double negative such as "(-5)".
        if (t.Length == 0 || (paren && neg)) return false;

        // When the group separator is any kind of space, ordinary, non-breaking and narrow
        // non-breaking spaces are all accepted in its place.
        bool groupIsSpace = group is ' ' or '\u00A0' or '\u202F';
        bool IsGroup(char ch) => groupIsSpace ? ch is ' ' or '\u00A0' or '\u202F' : ch == group;

        int i = 0;
        StringBuilder intPart = new();
        List<int> grps = new();
        int run = 0;
        bool grouped = false;
        while (i < t.Length && (char.IsDigit(t[i]) || IsGroup(t[i])))
        {
            if (IsGroup(t[i]))
            {
                if (run == 0) return false;                        // "1,,000"
                grps.Add(run); run = 0; grouped = true;
            }
            else
            {
                // char.IsDigit also accepts non-ASCII decimal digits, which all sort above '9' and
                // are rejected here.
                if (t[i] > '9') return false;
                intPart.Append(t[i]);
                run++;
            }
            i++;
        }
        // First group 1-3 digits, every later group exactly 3.
        if (grouped && (run != 3 || grps.Count == 0 || grps[0] > 3 || grps.Skip(1).Any(g => g != 3))) return false;

        string frac = "";
        // Only the given decimal character starts a fraction.
        if (i < t.Length && t[i] == dec)
        {
            i++;
            int s = i;
            while (i < t.Length && t[i] >= '0' && t[i] <= '9') i++;
            frac = t[s..i];
            if (frac.Length == 0) return false;   // "1." stays text
        }
        // Leftover characters such as "12abc" or "1.2.3" make the cell text.
        if (i != t.Length) return false;
        string ip = intPart.ToString();
        if (ip.Length == 0) return false;
        if (ip.Length > 1 && ip[0] == '0') return false;           // leading zero -> leading-zero text
        if (ip.TrimStart('0').Length + frac.Length > 15) return false;   // past the 15 IEEE digits the value already diverges

        // Group characters are already dropped, and the value is rebuilt with '.' and the
        // invariant culture, so the result does not depend on machine settings.
        if (!double.TryParse(ip + (frac.Length > 0 ? "." + frac : ""), NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture, out value)) return false;
        // The percent sign scales the value: "12.5%" gives 0.125 with format "0.0%".
        if (pct) value /= 100;
        if (neg || paren) value = -value;

        // The format always uses invariant ',' and '.' whatever the input separators were. For
        // example, "(1,234.50)" gives -1234.5 and "#,##0.00;(#,##0.00)".
        string num = (grouped ? "#,##0" : "0") + (frac.Length > 0 ? "." + new string('0', frac.Length) : "") + (pct ? "%" : "");
        format = paren ? num + ";(" + num + ")" : num;   // e.g. #,##0.00;(#,##0.00)
        return true;
    }
}
