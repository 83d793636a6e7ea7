using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;

namespace DraneVik.Plugin.Features.Tables.Logic;

/// <summary>
/// Writes a number the way an Excel number format code shows it: sections for positive, negative
/// and zero values, digit placeholders 0 # ?, thousands grouping and scaling commas, percent,
/// exponent, quoted and escaped literals, and date/time codes on serial day numbers. Codes use
/// '.' and ',' as in the file; the text uses the given decimal and group characters.
/// </summary>
public static class XlNumberFormat
{
    private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

    /// <summary>The code of a built-in format id (ECMA-376 numFmtId); "" (General) for ids it does not know.</summary>
    public static string Builtin(int id) => id switch
    {
        1 => "0",
        2 => "0.00",
        3 => "#,##0",
        4 => "#,##0.00",
        9 => "0%",
        10 => "0.00%",
        11 => "0.00E+00",
        14 => "dd/mm/yyyy",
        15 => "d-mmm-yy",
        16 => "d-mmm",
        17 => "mmm-yy",
        18 => "h:mm AM/PM",
        19 => "h:mm:ss AM/PM",
        20 => "h:mm",
        21 => "h:mm:ss",
        22 => "dd/mm/yyyy h:mm",
        37 => "#,##0 ;(#,##0)",
        38 => "#,##0 ;[Red](#,##0)",
        39 => "#,##0.00;(#,##0.00)",
        40 => "#,##0.00;[Red](#,##0.00)",
        45 => "mm:ss",
        46 => "[h]:mm:ss",
        47 => "mmss.0",
        48 => "##0.0E+0",
        49 => "@",
        _ => "",
    };

    /// <summary>True when the code (its first section) shows a date or a time.</summary>
    public static bool IsDate(string format)
    {
        if (string.IsNullOrWhiteSpace(format)) return false;
        var plain = Plain(Sections(format)[0]);
        return plain.Any(ch => "yYdDhHsS".IndexOf(ch) >= 0 || ch is 'm' or 'M')
               && !plain.Equals("General", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>The code used for a date cell without one: date, date and time, or time only.</summary>
    public static string DefaultDateFormat(double serial)
    {
        double day = Math.Floor(serial), time = serial - day;
        if (day == 0 && time > 0) return "hh:mm:ss";
        return Math.Abs(time) < 1e-9 ? "dd/mm/yyyy" : "dd/mm/yyyy hh:mm";
    }

    /// <summary>The text of <paramref name="v"/> under <paramref name="format"/>.</summary>
    public static string Format(double v, string format, char dec, char group)
    {
        if (double.IsNaN(v) || double.IsInfinity(v)) return "#NUM!";
        if (string.IsNullOrWhiteSpace(format) || format.Trim().Equals("General", StringComparison.OrdinalIgnoreCase))
            return General(v, dec);
        var sections = Sections(format);
        string sec;
        bool autoMinus = false;
        if (v < 0 && sections.Count >= 2) { sec = sections[1]; v = -v; }
        else if (v == 0 && sections.Count >= 3) sec = sections[2];
        else { sec = sections[0]; autoMinus = v < 0; if (autoMinus) v = -v; }
        if (sec.Trim().Equals("General", StringComparison.OrdinalIgnoreCase)) return (autoMinus ? "-" : "") + General(v, dec);
        string text = IsDate(sec) ? DateText(autoMinus ? -v : v, sec, dec) : NumberText(v, sec, dec, group);
        // A negative that rounds to zero loses its sign.
        return autoMinus && !IsDate(sec) && text.Any(ch => ch is >= '1' and <= '9') ? "-" + text : text;
    }

    // ── sections and literals ──────────────────────────────────────────────────────────────

    private static List<string> Sections(string format)
    {
        var list = new List<string>();
        var sb = new StringBuilder();
        bool quote = false, bracket = false;
        for (int i = 0; i < format.Length; i++)
        {
            char ch = format[i];
            if (ch == '"' && !bracket) quote = !quote;
            else if (!quote && ch == '[') bracket = true;
            else if (!quote && ch == ']') bracket = false;
            else if (!quote && !bracket && ch == '\\' && i + 1 < format.Length) { sb.Append(ch).Append(format[++i]); continue; }
            else if (!quote && !bracket && ch == ';') { list.Add(sb.ToString()); sb.Clear(); continue; }
            sb.Append(ch);
        }
        list.Add(sb.ToString());
        return list;
    }

    // The code letters only: quoted text, escaped characters and [...] other than elapsed time removed.
    private static string Plain(string sec)
    {
        var sb = new StringBuilder();
        foreach (var (isLit, text) in Tokens(sec))
            if (!isLit) sb.Append(text);
        return sb.ToString();
    }

    // Splits a section into literal pieces (quoted, escaped, currency and padding) and code pieces.
    private static IEnumerable<(bool Literal, string Text)> Tokens(string sec)
    {
        for (int i = 0; i < sec.Length; i++)
        {
            char ch = sec[i];
            if (ch == '"')
            {
                int end = sec.IndexOf('"', i + 1);
                if (end < 0) end = sec.Length;
                yield return (true, sec.Substring(i + 1, end - i - 1));
                i = end;
            }
            else if (ch == '\\' && i + 1 < sec.Length) yield return (true, sec[++i].ToString());
            else if (ch == '_' && i + 1 < sec.Length) { i++; yield return (true, " "); }
            else if (ch == '*' && i + 1 < sec.Length) i++;
            else if (ch == '[')
            {
                int end = sec.IndexOf(']', i + 1);
                if (end < 0) end = sec.Length - 1;
                string body = sec.Substring(i + 1, end - i - 1);
                if (body.Length > 0 && body.All(c => "hHmMsS".IndexOf(c) >= 0)) yield return (false, "[" + body + "]");
                else if (body.StartsWith("$", StringComparison.Ordinal))
                {
                    int dash = body.IndexOf('-');
                    yield return (true, dash > 0 ? body.Substring(1, dash - 1) : body.Substring(1));
                }
                i = end;
            }
            else yield return (false, ch.ToString());
        }
    }

    private static string General(double v, char dec)
    {
        if (v == 0) return "0";
        double a = Math.Abs(v);
        string s = a >= 1e11 || a < 1e-9
            ? v.ToString("0.#####E+00", Inv)
            : Math.Round(v, Math.Max(0, Math.Min(15, 10 - (int)Math.Floor(Math.Log10(a)) - 1)), MidpointRounding.AwayFromZero).ToString("0.##########", Inv);
        return s.Replace('.', dec);
    }

    // ── numbers ────────────────────────────────────────────────────────────────────────────

    private static string NumberText(double v, string sec, char dec, char group)
    {
        // Code pieces become single characters; literal pieces are kept aside with a marker.
        var items = Tokens(sec).SelectMany(t => t.Literal ? new[] { (true, t.Text) } : t.Text.Select(c => (false, c.ToString()))).ToList();
        bool Code(int i, char c) => !items[i].Item1 && items[i].Item2[0] == c;
        bool IsPh(int i) => !items[i].Item1 && "0#?".IndexOf(items[i].Item2[0]) >= 0;

        int expAt = items.FindIndex(t => !t.Item1 && (t.Item2 == "E" || t.Item2 == "e"));
        int last = expAt >= 0 ? expAt : items.Count;
        int firstPh = Enumerable.Range(0, last).Where(IsPh).DefaultIfEmpty(-1).First();
        if (firstPh < 0)
        {
            // No digits to show (text-only or "@" codes): literals, with "@" as the General number.
            var sbt = new StringBuilder();
            foreach (var (lit, t) in items) sbt.Append(lit ? t : t == "@" ? General(v, dec) : t);
            return sbt.ToString();
        }
        int lastPh = Enumerable.Range(0, last).Last(IsPh);
        int dot = Enumerable.Range(firstPh, lastPh - firstPh + 1).Where(i => Code(i, '.')).DefaultIfEmpty(-1).First();
        int intEnd = dot >= 0 ? dot : lastPh + 1;

        // Percent signs scale by 100; commas right after the last placeholder scale by 1000.
        int pct = items.Count(t => !t.Item1 && t.Item2 == "%");
        for (int k = 0; k < pct; k++) v *= 100;
        int scale = 0;
        for (int i = lastPh + 1; i < last && Code(i, ','); i++) scale++;
        for (int k = 0; k < scale; k++) v /= 1000;
        bool grouping = Enumerable.Range(firstPh, intEnd - firstPh).Any(i => Code(i, ','));

        var intPh = Enumerable.Range(firstPh, intEnd - firstPh).Where(IsPh).ToList();
        var fracPh = dot >= 0 ? Enumerable.Range(dot + 1, lastPh - dot).Where(IsPh).ToList() : new List<int>();

        int exponent = 0;
        if (expAt >= 0 && v != 0)
        {
            int step = Math.Max(1, intPh.Count);
            exponent = (int)Math.Floor(Math.Log10(v));
            // Engineering-style codes (##0.0E+0) keep the exponent a multiple of the integer places.
            exponent = step > 1 && intPh.Any(i => !Code(i, '0')) ? (int)Math.Floor((double)exponent / step) * step : exponent - (intPh.Count - 1);
            v /= Math.Pow(10, exponent);
        }

        double r = Math.Round(v, fracPh.Count, MidpointRounding.AwayFromZero);
        if (expAt >= 0 && r >= Math.Pow(10, Math.Max(1, intPh.Count)) && intPh.All(i => Code(i, '0'))) { r /= 10; exponent++; }
        string fixedText = r.ToString("F" + fracPh.Count, Inv);
        string intDigits = fixedText.Split('.')[0];
        string fracDigits = fracPh.Count > 0 ? fixedText.Split('.')[1] : "";
        if (intDigits == "0") intDigits = "";

        // Integer digits fill the placeholders from the right; any extra digits go to the first one.
        var intOut = new Dictionary<int, string>();
        int d = intDigits.Length - 1;
        for (int k = intPh.Count - 1; k >= 0; k--)
        {
            int i = intPh[k];
            string s;
            if (k == 0) s = d >= 0 ? intDigits.Substring(0, d + 1) : Filler(items[i].Item2[0]);
            else s = d >= 0 ? intDigits[d].ToString() : Filler(items[i].Item2[0]);
            if (d >= 0) d -= k == 0 ? d + 1 : 1;
            intOut[i] = s;
        }
        // Fraction digits fill from the left; trailing zeros drop on # and turn to blanks on ?.
        var fracOut = new Dictionary<int, string>();
        int keep = fracDigits.Length;
        while (keep > 0 && fracDigits[keep - 1] == '0' && !Code(fracPh[keep - 1], '0')) keep--;
        for (int k = 0; k < fracPh.Count; k++)
            fracOut[fracPh[k]] = k < keep ? fracDigits[k].ToString() : Code(fracPh[k], '?') ? " " : "";

        var sb = new StringBuilder();
        for (int i = 0; i < items.Count; i++)
        {
            var (lit, t) = items[i];
            if (lit) { sb.Append(t); continue; }
            char c = t[0];
            if (i == expAt)
            {
                bool plus = i + 1 < items.Count && items[i + 1].Item2 == "+";
                int expPh = Enumerable.Range(i + 2, items.Count - i - 2).TakeWhile(IsPh).Count();
                sb.Append(t).Append(exponent < 0 ? "-" : plus ? "+" : "")
                  .Append(Math.Abs(exponent).ToString(new string('0', Math.Max(1, expPh)), Inv));
                i += 1 + expPh;
                continue;
            }
            if (intOut.TryGetValue(i, out var digits))
            {
                sb.Append(grouping && i == intPh[0] ? Group(digits + string.Concat(intPh.Skip(1).Select(p => intOut[p])), group) : grouping ? "" : digits);
                continue;
            }
            if (fracOut.TryGetValue(i, out var fd)) { sb.Append(fd); continue; }
            if (i == dot) { if (keep > 0 || fracPh.Any(p => Code(p, '0') || Code(p, '?'))) sb.Append(dec); continue; }
            if (c == ',' && i > firstPh && i < last) continue;
            sb.Append(t == "@" ? "" : t);
        }
        return sb.ToString();
    }

    private static string Filler(char placeholder) => placeholder == '0' ? "0" : placeholder == '?' ? " " : "";

    private static string Group(string digits, char group)
    {
        var lead = digits.TakeWhile(ch => ch == ' ').Count();
        var core = digits.Substring(lead);
        if (group == '\0' || core.Length <= 3) return digits;
        var sb = new StringBuilder();
        for (int i = 0; i < core.Length; i++)
        {
            if (i > 0 && (core.Length - i) % 3 == 0) sb.Append(group);
            sb.Append(core[i]);
        }
        return new string(' ', lead) + sb;
    }

    // ── dates and times ───────────────────────────────────────────────────────────────────

    private static string DateText(double serial, string sec, char dec)
    {
        if (serial < -657434 || serial > 2958465) return "#####";
        var when = DateTime.FromOADate(serial);
        var toks = new List<(bool Lit, string Text)>();
        foreach (var (lit, text) in Tokens(sec))
        {
            if (lit) { toks.Add((true, text)); continue; }
            for (int i = 0; i < text.Length;)
            {
                // Runs of one code letter, AM/PM, A/P, elapsed [h] and fractional seconds are codes.
                if (text[i] == '[') { int e = text.IndexOf(']', i); toks.Add((false, text.Substring(i, e - i + 1))); i = e + 1; continue; }
                if (string.Compare(text, i, "AM/PM", 0, 5, StringComparison.OrdinalIgnoreCase) == 0) { toks.Add((false, "AM/PM")); i += 5; continue; }
                if (string.Compare(text, i, "A/P", 0, 3, StringComparison.OrdinalIgnoreCase) == 0) { toks.Add((false, "A/P")); i += 3; continue; }
                char c = char.ToLowerInvariant(text[i]);
                if ("ymdhs".IndexOf(c) >= 0)
                {
                    int j = i;
                    while (j < text.Length && char.ToLowerInvariant(text[j]) == c) j++;
                    toks.Add((false, new string(c, j - i))); i = j; continue;
                }
                if (c == '.' && i + 1 < text.Length && text[i + 1] == '0')
                {
                    int j = i + 1;
                    while (j < text.Length && text[j] == '0') j++;
                    toks.Add((false, text.Substring(i, j - i))); i = j; continue;
                }
                toks.Add((true, text[i].ToString())); i++;
            }
        }
        bool ampm = toks.Any(t => !t.Lit && (t.Text == "AM/PM" || t.Text == "A/P"));
        int Near(int from, int step)
        {
            for (int k = from + step; k >= 0 && k < toks.Count; k += step)
                if (!toks[k].Lit) return k;
            return -1;
        }
        var sb = new StringBuilder();
        for (int k = 0; k < toks.Count; k++)
        {
            var (lit, t) = toks[k];
            if (lit) { sb.Append(t); continue; }
            switch (t[0])
            {
                case 'y': sb.Append(t.Length <= 2 ? (when.Year % 100).ToString("00", Inv) : when.Year.ToString("0000", Inv)); break;
                case 'd':
                    sb.Append(t.Length switch
                    {
                        1 => when.Day.ToString(Inv), 2 => when.Day.ToString("00", Inv),
                        3 => when.ToString("ddd", Inv), _ => when.ToString("dddd", Inv),
                    });
                    break;
                case 'm':
                    int prev = Near(k, -1), next = Near(k, 1);
                    bool minutes = t.Length <= 2 && ((prev >= 0 && toks[prev].Text[0] is 'h' or '[') || (next >= 0 && toks[next].Text[0] == 's'));
                    if (minutes) sb.Append(t.Length == 1 ? when.Minute.ToString(Inv) : when.Minute.ToString("00", Inv));
                    else sb.Append(t.Length switch
                    {
                        1 => when.Month.ToString(Inv), 2 => when.Month.ToString("00", Inv),
                        3 => when.ToString("MMM", Inv), 5 => when.ToString("MMMM", Inv).Substring(0, 1),
                        _ => when.ToString("MMMM", Inv),
                    });
                    break;
                case 'h':
                    int h = ampm ? (when.Hour % 12 == 0 ? 12 : when.Hour % 12) : when.Hour;
                    sb.Append(t.Length == 1 ? h.ToString(Inv) : h.ToString("00", Inv));
                    break;
                case 's': sb.Append(t.Length == 1 ? when.Second.ToString(Inv) : when.Second.ToString("00", Inv)); break;
                case '.':
                    double frac = (serial * 86400 - Math.Floor(serial * 86400));
                    sb.Append(dec).Append(Math.Floor(frac * Math.Pow(10, t.Length - 1)).ToString(new string('0', t.Length - 1), Inv));
                    break;
                case '[':
                    double total = serial * (t[1] is 'h' or 'H' ? 24 : t[1] is 'm' or 'M' ? 1440 : 86400);
                    sb.Append(Math.Floor(total).ToString(new string('0', t.Length - 2), Inv));
                    break;
                default:
                    sb.Append(t == "AM/PM" ? (when.Hour < 12 ? "AM" : "PM") : when.Hour < 12 ? "A" : "P");
                    break;
            }
        }
        return sb.ToString();
    }
}
