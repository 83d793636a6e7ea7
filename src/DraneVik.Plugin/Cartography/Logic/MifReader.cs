/*
 * Reads a MapInfo Interchange file pair: the MIF header (version, charset, delimiter, coordinate
 * system, columns) and its graphic objects with their styles, and the MID attribute rows, into a
 * MifDocument. Rectangles, ellipses and arcs become regions and polylines; clauses the importer
 * has no use for are skipped with a warning. A missing DATA section or a broken object raises
 * MifException. Assess judges the coordinate system against the VN-2000 3° plane system that the
 * drawings use.
 */
using System.Globalization;
using System.Text;
using DraneVik.Plugin.Features.Text.Logic;

namespace DraneVik.Plugin.Features.Cartography.Logic;

public static class MifReader
{
    private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

    /// <summary>One lexical token: a word, a number, a quoted string or a punctuation mark, with its line.</summary>
    private sealed record Tok(string Text, bool Quoted, int Line);

    /// <summary>The text of the files in the chosen encoding and the encoding's name.</summary>
    public static (string Text, string Name) Decode(byte[] bytes, MifEncoding enc, string charset)
    {
        if (enc == MifEncoding.Auto)
        {
            var cs = charset.Trim().ToUpperInvariant();
            bool nonAscii = bytes.Any(b => b >= 0x80);
            enc = cs.Contains("UTF") || (nonAscii && IsUtf8(bytes)) ? MifEncoding.Utf8
                : cs == "WINDOWSVIETNAMESE" ? MifEncoding.Windows1258
                : nonAscii ? MifEncoding.Tcvn3 : MifEncoding.Utf8;
        }
        return enc switch
        {
            MifEncoding.Utf8 => (new UTF8Encoding(false).GetString(bytes).TrimStart('\uFEFF'), "UTF-8"),
            MifEncoding.Windows1258 => (Encoding.GetEncoding(1258).GetString(bytes), "windows-1258"),
            _ => (VnText.Tcvn3Decode(bytes), "TCVN3"),
        };
    }

    private static bool IsUtf8(byte[] bytes)
    {
        try { new UTF8Encoding(false, true).GetString(bytes); return true; }
        catch (DecoderFallbackException) { return false; }
    }

    /// <summary>Đọc cặp tệp MIF / MID (mid null = không có tệp MID).</summary>
    public static MifDocument Read(byte[] mif, byte[]? mid, MifEncoding enc = MifEncoding.Auto)
    {
        // The Charset line is plain ASCII, so it can be found before the text is decoded.
        var ascii = Encoding.ASCII.GetString(mif);
        var m = System.Text.RegularExpressions.Regex.Match(ascii, @"^\s*charset\s+""([^""]*)""", System.Text.RegularExpressions.RegexOptions.IgnoreCase | System.Text.RegularExpressions.RegexOptions.Multiline);
        var doc = new MifDocument { Charset = m.Success ? m.Groups[1].Value : "" };
        var (text, name) = Decode(mif, enc, doc.Charset);
        doc.EncodingUsed = name;
        var toks = Lex(text);
        int i = Header(doc, toks);
        // One slot per object of the file, empty ("None") objects included, for the MID rows.
        var slots = new List<MifObject?>();
        while (i < toks.Count) slots.Add(Object(doc, toks, ref i));
        doc.Objects.AddRange(slots.Where(o => o != null)!);
        if (mid != null) Attributes(doc, slots, Decode(mid, enc, doc.Charset).Text);
        return doc;
    }

    private static List<Tok> Lex(string text)
    {
        var toks = new List<Tok>();
        int line = 1;
        for (int i = 0; i < text.Length;)
        {
            char c = text[i];
            if (c == '\n') { line++; i++; continue; }
            if (char.IsWhiteSpace(c)) { i++; continue; }
            if (c == '"')
            {
                var sb = new StringBuilder();
                for (i++; i < text.Length; i++)
                {
                    if (text[i] == '"' && i + 1 < text.Length && text[i + 1] == '"') { sb.Append('"'); i++; }
                    else if (text[i] == '"') { i++; break; }
                    else sb.Append(text[i]);
                }
                toks.Add(new Tok(sb.ToString().Replace("\\n", "\n"), true, line));
                continue;
            }
            if (c is '(' or ')' or ',') { toks.Add(new Tok(c.ToString(), false, line)); i++; continue; }
            int j = i;
            while (j < text.Length && !char.IsWhiteSpace(text[j]) && text[j] is not ('(' or ')' or ',' or '"')) j++;
            toks.Add(new Tok(text.Substring(i, j - i), false, line));
            i = j;
        }
        return toks;
    }

    private static bool Is(Tok t, string word) => !t.Quoted && string.Equals(t.Text, word, StringComparison.OrdinalIgnoreCase);

    private static double Num(List<Tok> toks, ref int i)
    {
        while (i < toks.Count && toks[i].Text == ",") i++;
        if (i >= toks.Count || !double.TryParse(toks[i].Text, NumberStyles.Float, Inv, out var v))
            throw new MifException($"dòng {(i < toks.Count ? toks[i].Line : toks.LastOrDefault()?.Line ?? 0)}: cần số, gặp \"{(i < toks.Count ? toks[i].Text : "hết tệp")}\".");
        i++;
        return v;
    }

    private static bool IsNum(List<Tok> toks, int i) => i < toks.Count && !toks[i].Quoted && double.TryParse(toks[i].Text, NumberStyles.Float, Inv, out _);

    /// <summary>Reads the header up to DATA; returns the index of the first object token.</summary>
    private static int Header(MifDocument doc, List<Tok> toks)
    {
        int i = 0;
        while (i < toks.Count)
        {
            var t = toks[i];
            if (Is(t, "data")) return i + 1;
            if (Is(t, "version")) { i++; doc.Version = (int)Num(toks, ref i); }
            else if (Is(t, "delimiter")) { doc.Delimiter = toks[i + 1].Text.Length > 0 ? toks[i + 1].Text[0] : '\t'; i += 2; }
            else if (Is(t, "coordsys")) i = CoordSys(doc, toks, i + 1);
            else if (Is(t, "columns"))
            {
                i++;
                int n = (int)Num(toks, ref i);
                for (int c = 0; c < n; c++)
                {
                    var name = toks[i++].Text;
                    var type = new StringBuilder(toks[i++].Text);
                    // A type with arguments, such as Char(20) or Decimal(10,2), runs to its closing bracket.
                    if (i < toks.Count && toks[i].Text == "(")
                        while (i < toks.Count) { type.Append(toks[i].Text); if (toks[i++].Text == ")") break; }
                    doc.Columns.Add(new MifColumn(name, type.ToString()));
                }
            }
            else i++;
        }
        throw new MifException("không có phần DATA — không phải tệp MapInfo Interchange (.mif).");
    }

    private static int CoordSys(MifDocument doc, List<Tok> toks, int i)
    {
        int start = i, line = toks[i].Line;
        if (Is(toks[i], "nonearth"))
        {
            doc.NonEarth = true;
            i++;
            if (i < toks.Count && Is(toks[i], "units")) { doc.NonEarthUnit = toks[i + 1].Text; i += 2; }
        }
        else if (Is(toks[i], "earth") && i + 1 < toks.Count && Is(toks[i + 1], "projection"))
        {
            i += 2;
            int proj = (int)Num(toks, ref i), datum = (int)Num(toks, ref i), ellipsoid = 0;
            var shift = new List<double>();
            // Datum 999 carries an ellipsoid and three shifts, datum 9999 seven parameters and a prime meridian more.
            if (datum is 999 or 9999)
            {
                ellipsoid = (int)Num(toks, ref i);
                for (int k = 0; k < (datum == 999 ? 3 : 8); k++) shift.Add(Num(toks, ref i));
            }
            while (i < toks.Count && toks[i].Text == ",") i++;
            string unit = "degree";
            if (i < toks.Count && toks[i].Quoted) unit = toks[i++].Text;
            var ps = new List<double>();
            while (IsNum(toks, i) || (i < toks.Count && toks[i].Text == ",")) { if (toks[i].Text != ",") ps.Add(Num(toks, ref i)); else i++; }
            doc.CoordSys = new MifCoordSys("", true, proj, datum, unit, ps.ToArray(), shift.ToArray(), ellipsoid);
        }
        // Bounds and anything else of the clause are skipped up to the next header keyword.
        while (i < toks.Count && (toks[i].Line == line || toks[i].Text is "(" or ")" or "," || IsNum(toks, i) || Is(toks[i], "bounds"))) i++;
        var raw = "CoordSys " + string.Join(" ", toks.Skip(start).Take(i - start).Select(t => t.Quoted ? "\"" + t.Text + "\"" : t.Text));
        if (doc.CoordSys != null) doc.CoordSys = doc.CoordSys with { Raw = raw };
        else if (!doc.NonEarth) doc.Warnings.Add("Không đọc được " + raw);
        return i;
    }

    private static List<(double X, double Y)> Points(List<Tok> toks, ref int i, int n)
    {
        var pts = new List<(double X, double Y)>(n);
        for (int k = 0; k < n; k++) pts.Add((Num(toks, ref i), Num(toks, ref i)));
        return pts;
    }

    /// <summary>Points around the ellipse in the box, from angle a0 to a1 (degrees), 4° apart.</summary>
    private static List<(double X, double Y)> Ellipse(double x1, double y1, double x2, double y2, double a0, double a1)
    {
        double cx = (x1 + x2) / 2, cy = (y1 + y2) / 2, rx = Math.Abs(x2 - x1) / 2, ry = Math.Abs(y2 - y1) / 2;
        if (a1 <= a0) a1 += 360;
        int n = Math.Max(2, (int)Math.Ceiling((a1 - a0) / 4));
        return Enumerable.Range(0, n + 1).Select(k => (a0 + (a1 - a0) * k / n) * Math.PI / 180)
            .Select(a => (cx + rx * Math.Cos(a), cy + ry * Math.Sin(a))).ToList();
    }

    private static MifObject? Object(MifDocument doc, List<Tok> toks, ref int i)
    {
        var t = toks[i++];
        var o = new MifObject { Line = t.Line };
        switch (t.Text.ToLowerInvariant())
        {
            case "none": o = null; break;
            case "point":
                o.Kind = MifKind.Point;
                o.Parts.Add(Points(toks, ref i, 1));
                break;
            case "line":
                o.Kind = MifKind.Line;
                o.Parts.Add(Points(toks, ref i, 2));
                break;
            case "pline":
            {
                o.Kind = MifKind.Polyline;
                int sections = 1;
                if (i < toks.Count && Is(toks[i], "multiple")) { i++; sections = (int)Num(toks, ref i); }
                for (int s = 0; s < sections; s++) o.Parts.Add(Points(toks, ref i, (int)Num(toks, ref i)));
                break;
            }
            case "region":
            {
                o.Kind = MifKind.Region;
                int rings = (int)Num(toks, ref i);
                for (int s = 0; s < rings; s++) o.Parts.Add(Points(toks, ref i, (int)Num(toks, ref i)));
                break;
            }
            case "rect" or "roundrect":
            {
                o.Kind = MifKind.Region;
                double x1 = Num(toks, ref i), y1 = Num(toks, ref i), x2 = Num(toks, ref i), y2 = Num(toks, ref i);
                if (t.Text.Equals("roundrect", StringComparison.OrdinalIgnoreCase)) Num(toks, ref i);
                o.Parts.Add([(x1, y1), (x2, y1), (x2, y2), (x1, y2)]);
                break;
            }
            case "ellipse":
                o.Kind = MifKind.Region;
                o.Parts.Add(Ellipse(Num(toks, ref i), Num(toks, ref i), Num(toks, ref i), Num(toks, ref i), 0, 360));
                break;
            case "arc":
                o.Kind = MifKind.Polyline;
                o.Parts.Add(Ellipse(Num(toks, ref i), Num(toks, ref i), Num(toks, ref i), Num(toks, ref i), Num(toks, ref i), Num(toks, ref i)));
                break;
            case "text":
            {
                o.Kind = MifKind.Text;
                o.Text = i < toks.Count && toks[i].Quoted ? toks[i++].Text : "";
                double x1 = Num(toks, ref i), y1 = Num(toks, ref i), x2 = Num(toks, ref i), y2 = Num(toks, ref i);
                o.Parts.Add([(Math.Min(x1, x2), Math.Min(y1, y2)), (Math.Max(x1, x2), Math.Max(y1, y2))]);
                o.TextHeight = Math.Abs(y2 - y1) / Math.Max(1, o.Text.Split('\n').Length);
                break;
            }
            case "multipoint":
            {
                o.Kind = MifKind.Collection;
                foreach (var p in Points(toks, ref i, (int)Num(toks, ref i)))
                    o.Children.Add(new MifObject { Kind = MifKind.Point, Line = t.Line, Parts = { new List<(double X, double Y)> { p } } });
                break;
            }
            case "collection":
            {
                o.Kind = MifKind.Collection;
                int parts = (int)Num(toks, ref i);
                for (int k = 0; k < parts && i < toks.Count; k++)
                {
                    var c = Object(doc, toks, ref i);
                    if (c == null) continue;
                    if (c.Kind == MifKind.Collection) o.Children.AddRange(c.Children); else o.Children.Add(c);
                }
                break;
            }
            default:
                throw new MifException($"dòng {t.Line}: đối tượng \"{t.Text}\" không hiểu.");
        }
        Styles(doc, o, toks, ref i);
        return o;
    }

    /// <summary>Reads the style clauses that follow an object, up to the next object keyword.</summary>
    private static void Styles(MifDocument doc, MifObject? o, List<Tok> toks, ref int i)
    {
        while (i < toks.Count)
        {
            var t = toks[i];
            string w = t.Quoted ? "" : t.Text.ToLowerInvariant();
            if (w is "pen" or "brush" or "symbol" or "font")
            {
                i++;
                var args = new List<Tok>();
                if (i < toks.Count && toks[i].Text == "(")
                    for (i++; i < toks.Count && toks[i].Text != ")"; i++) if (toks[i].Text != ",") args.Add(toks[i]);
                i++;
                if (o == null) continue;
                int N(int k) => k < args.Count && int.TryParse(args[k].Text, NumberStyles.Integer, Inv, out var v) ? v : 0;
                int? Opt(int k) => k < args.Count ? N(k) : null;
                switch (w)
                {
                    case "pen": o.Pen = new MifPen(N(0), N(1), N(2)); break;
                    case "brush": o.Brush = new MifBrush(N(0), N(1), Opt(2)); break;
                    case "font": o.Font = new MifFont(args.Count > 0 ? args[0].Text : "", N(1), N(2), N(3), Opt(4)); break;
                    default:
                        // Symbol (shape, color, size) or, for a font symbol, (shape, color, size, font, style, rotation).
                        o.Symbol = new MifSymbol(N(0), N(1), N(2), args.Count > 3 ? args[3].Text : "",
                            args.Count > 5 && double.TryParse(args[5].Text, NumberStyles.Float, Inv, out var r) ? r : 0);
                        break;
                }
            }
            else if (w == "smooth") { i++; if (o != null) o.Smooth = true; }
            else if (w == "center") { i++; double x = Num(toks, ref i), y = Num(toks, ref i); if (o != null) o.Center = (x, y); }
            else if (w == "angle") { i++; double a = Num(toks, ref i); if (o != null) o.Angle = a; }
            else if (w == "justify") { i += 2; if (o != null) o.Justify = toks[i - 1].Text; }
            else if (w is "spacing" or "label")
            {
                // Text spacing and label lines carry nothing the drawing needs.
                int line = t.Line;
                while (i < toks.Count && toks[i].Line == line) i++;
            }
            else if (w is "none" or "point" or "line" or "pline" or "region" or "rect" or "roundrect" or "ellipse" or "arc"
                or "text" or "multipoint" or "collection")
                return;
            else
            {
                doc.Warnings.Add($"dòng {t.Line}: bỏ qua \"{t.Text}\".");
                int line = t.Line;
                while (i < toks.Count && toks[i].Line == line) i++;
            }
        }
    }

    /// <summary>Gives each object its MID row, in order; empty ("None") objects take a row too.</summary>
    private static void Attributes(MifDocument doc, List<MifObject?> slots, string mid)
    {
        var rows = mid.Replace("\r", "").Split('\n').Where(l => l.Length > 0).Select(l => Split(l, doc.Delimiter)).ToList();
        if (rows.Count != slots.Count)
            doc.Warnings.Add($"Tệp MID có {rows.Count} dòng, tệp MIF có {slots.Count} đối tượng — thuộc tính gán theo thứ tự, có thể lệch.");
        for (int k = 0; k < Math.Min(rows.Count, slots.Count); k++)
            if (slots[k] is { } o) o.Attributes = rows[k];
    }

    private static string[] Split(string line, char delim)
    {
        var cells = new List<string>();
        var sb = new StringBuilder();
        bool quoted = false;
        for (int i = 0; i < line.Length; i++)
        {
            char c = line[i];
            if (c == '"' && quoted && i + 1 < line.Length && line[i + 1] == '"') { sb.Append('"'); i++; }
            else if (c == '"') quoted = !quoted;
            else if (c == delim && !quoted) { cells.Add(sb.ToString().Trim()); sb.Clear(); }
            else sb.Append(c);
        }
        cells.Add(sb.ToString().Trim());
        return cells.ToArray();
    }

    /// <summary>
    /// Đánh giá hệ toạ độ: cảnh báo (true) khi không phải hệ phẳng VN-2000 múi 3° đơn vị mét
    /// (kinh / vĩ độ, UTM, đơn vị khác); toạ độ không bị đổi.
    /// </summary>
    public static (bool Warn, string Message) Assess(MifDocument doc)
    {
        if (doc.NonEarth)
            return doc.NonEarthUnit.Equals("m", StringComparison.OrdinalIgnoreCase)
                ? (false, "Hệ toạ độ phẳng không địa lý (NonEarth, mét) — toạ độ giữ nguyên như tệp.")
                : (true, $"Hệ NonEarth đơn vị \"{doc.NonEarthUnit}\" (không phải mét) — toạ độ giữ nguyên, cần đổi đơn vị.");
        if (doc.CoordSys is not { } cs) return (true, "Tệp không ghi CoordSys — coi là toạ độ phẳng, kiểm lại hệ toạ độ.");
        if (cs.Projection == 1)
            return (true, "Toạ độ kinh / vĩ độ (Projection 1) — chuyển sang VN-2000 phẳng (ZALDELIA_TD_CHUYENDOI) hoặc xuất lại từ MapInfo trước khi dùng.");
        if (!cs.Unit.Equals("m", StringComparison.OrdinalIgnoreCase))
            return (true, $"Đơn vị toạ độ \"{cs.Unit}\" không phải mét — toạ độ giữ nguyên, cần đổi đơn vị.");
        if (cs.ScaleFactor is not { } k || cs.CentralMeridian is not { } lon)
            return (true, $"Phép chiếu {cs.Projection} không phải Transverse Mercator — kiểm lại hệ toạ độ.");
        if (Math.Abs(k - 0.9996) < 1e-6)
            return (true, $"Hệ UTM (k = 0,9996, kinh tuyến trục {lon:0.###}°) — không phải VN-2000 múi 3°; chuyển đổi toạ độ trước khi dùng.");
        if (Math.Abs(k - 0.9999) > 1e-6)
            return (true, $"Hệ TM k = {k:0.######} (kinh tuyến trục {lon:0.###}°) — không phải VN-2000 múi 3° (k = 0,9999).");
        return (false, $"Hệ VN-2000 phẳng múi 3°, kinh tuyến trục {lon:0.###}° — kiểm kinh tuyến trục trùng hệ bản vẽ.");
    }
}
