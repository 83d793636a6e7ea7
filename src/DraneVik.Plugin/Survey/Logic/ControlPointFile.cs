/*
 * Parses control point text into records, works out whether the two coordinate columns are
 * northing-easting or easting-northing, and writes points back out. Parse splits each non-comment
 * line into fields, takes a leading digit-free or non-numeric line as the heading, and collects
 * numeric rows with an optional height, kind and note. After every line is read, a magnitude test
 * and any heading roles decide the swap. The rows then become ControlPoint records, and duplicate
 * names are reported and collapsed. Format writes N before E, the order Parse reads when no swap
 * is detected.
 */
using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.Json.Serialization;
using Polyfills;

namespace DraneVik.Plugin.Features.Survey.Logic;

/// <summary>
/// Record that Parse fills and Format writes; when a row names no standard kind, Parse gives it the
/// same default Kind label used here.
/// </summary>
public sealed record ControlPoint
{
    public string Name { get; init; } = "";
    public double N { get; init; }
    public double E { get; init; }
    public double? H { get; init; }
    public string Kind { get; init; } = "Đường chuyền";
    public string Grade { get; init; } = "";
    public string Note { get; init; } = "";
    [JsonIgnore]           // computed — keep it off the wire
    public NE Pos => new(N, E);
}

/// <summary>Reads a control point file: name, two coordinates, optional height, optional point kind
/// and a free note. Tab/semicolon/comma/space columns; empty lines and comment lines (# or //) are skipped.
/// <para>Columns may be N,E or E,N. A heading row before the data names the column order; without one
/// the magnitude of the values decides.</para></summary>
public static class ControlPointFile
{
    public sealed record Result(List<ControlPoint> Points, List<string> Errors, bool Swapped);

    /// <summary>
    /// Reads raw bytes so that AdjustFile.DecodeText chooses how the text is decoded before
    /// parsing.
    /// </summary>
    public static Result Read(string path) => Parse(AdjustFile.DecodeText(File.ReadAllBytes(path)));

    public static Result Parse(string text)
    {
        var errors = new List<string>();
        // Rows keep the first and second coordinates unassigned as a and b, because the N/E order
        // is only decided after every line has been seen.
        var rows = new List<(int line, string name, double a, double b, double? h, string kind, string note)>();

        // Column roles from a heading row, if the file has one.
        var headerMap = default(HeaderRole[]);

        // Splitting on '\n' and trimming '\r' per line handles both LF and CRLF files, and the
        // one-based i + 1 is the line number used in error messages.
        var lines = text.Split('\n');
        for (var i = 0; i < lines.Length; i++)
        {
            var raw = lines[i].Trim().TrimEnd('\r');
            if (raw.Length == 0 || raw.StartsWith('#') || raw.StartsWith("//")) continue;

            var f = Split(raw);
            if (f.Length < 3)
            {
                // Before any data or error, a line without digits is taken as the heading row.
                if (rows.Count > 0 || errors.Count > 0 || raw.Any(char.IsDigit))
                    errors.Add($"Dòng {i + 1}: thiếu cột — \"{raw}\"");
                else if (headerMap is null)
                    headerMap = ColumnHeaders.Classify(HeaderFields(raw));
            }
            else if (!Num(f[1], out var a) || !Num(f[2], out var b))
            {
                // Before any data, error or heading, a line with neither coordinate numeric is taken as the heading row.
                if (rows.Count > 0 || errors.Count > 0 || headerMap is not null || Num(f[1], out _) || Num(f[2], out _))
                    errors.Add($"Dòng {i + 1}: không đọc được toạ độ — \"{raw}\"");
                else
                    headerMap = ColumnHeaders.Classify(HeaderFields(raw));
            }
            else
            {
                // k is the index of the kind column: 3 without a height, 4 when field 3 is a
                // number or blank, so an empty height cell keeps the later columns aligned.
                double? h = null; var k = 3;
                if (f.Length > 3 && Num(f[3], out var hv)) { h = hv; k = 4; }
                else if (f.Length > 3 && string.IsNullOrWhiteSpace(f[3])) k = 4;

                var kind = f.Length > k ? f[k] : "";
                var noteAt = k + 1;
                // A kind split across two fields by space separators is rejoined when the pair is
                // a known kind, and the note then starts one field later.
                if (f.Length > k + 1 && PointKinds.All.Contains($"{kind} {f[k + 1]}", StringComparer.OrdinalIgnoreCase))
                {
                    kind = $"{kind} {f[k + 1]}";
                    noteAt++;
                }
                // The remaining fields are joined with single spaces, so the original separators
                // inside the note are not kept.
                var note = f.Length > noteAt ? string.Join(" ", f.Skip(noteAt)) : "";
                // No standard kind → the file carried no type column: keep that whole on the COMMENT.
                if (kind.Length > 0 && !PointKinds.All.Contains(kind, StringComparer.OrdinalIgnoreCase)) { note = $"{kind} {note}".Trim(); kind = ""; }

                rows.Add((i + 1, f[0], a, b, h, kind, note));
            }
        }

        // Magnitude test: a small first column with a large second one means E,N order; the reverse
        // means N,E order.
        var swapped = rows.Count > 0 && rows.Average(r => Math.Abs(r.a)) < 1e6 && rows.Average(r => Math.Abs(r.b)) > 1e6;
        // Example: averages of 600000 and 2300000 set swapped; averages of 2300000 and 600000 set
        // reversed; two averages on the same side of 1e6 leave both false, so the data stays N,E.
        var reversed = rows.Count > 0 && rows.Average(r => Math.Abs(r.a)) > 1e6 && rows.Average(r => Math.Abs(r.b)) < 1e6;

        // Headings that name the order decide when they name the first coordinate column, or when the
        // magnitude test is not conclusive.
        if (headerMap is { Length: >= 3 }
            && ColumnHeaders.FirstIsNorth(headerMap[1], headerMap[2], true) is { } firstIsNorth
            && (headerMap[1] is HeaderRole.Easting or HeaderRole.HEasting || !(swapped || reversed)))
        {
            // When a heading decides, its answer replaces the magnitude result, and reversed is
            // not used after this point.
            swapped = !firstIsNorth;
        }

        var points = rows.Select(r => new ControlPoint
        {
            Name = r.name,
            N = swapped ? r.b : r.a,
            E = swapped ? r.a : r.b,
            H = r.h,
            Kind = r.kind.Length > 0 ? PointKinds.Normalize(r.kind) : "Đường chuyền",
            Note = r.note,
        }).ToList();

        // Duplicate names confuse setout (which point do you stand on?) — keep the last, flag it.
        foreach (var g in points.GroupBy(p => p.Name, StringComparer.OrdinalIgnoreCase).Where(g => g.Count() > 1))
            errors.Add($"Tên trùng: {g.Key} ({g.Count()} dòng) — giữ dòng cuối");
        // GroupBy keeps names in the order they first appear, and Last takes the final row in file
        // order; names are compared case-insensitively.
        points = points.GroupBy(p => p.Name, StringComparer.OrdinalIgnoreCase).Select(g => g.Last()).ToList();

        // Swapped tells the caller whether the columns were read as E,N.
        return new Result(points, errors, swapped);
    }

    /// <summary>Writes points in the same shape Read parses (Ten, X, Y, H, Loai, GhiChu). The
    /// separator follows the extension (.csv → comma), so what you export reads back cleanly.</summary>
    public static string Format(IEnumerable<ControlPoint> points, char sep = '\t')
    {
        var sb = new StringBuilder();
        // The heading contains no digits, so Parse takes it as the heading row when this output is
        // read back.
        sb.Append($"Ten{sep}X{sep}Y{sep}H{sep}Loai{sep}GhiChu\r\n");

        foreach (var p in points)
            sb.Append(p.Name).Append(sep)
              .Append(F(p.N)).Append(sep)        // X = northing
              .Append(F(p.E)).Append(sep)        // Y = easting
              .Append(p.H is double h ? F(h) : "").Append(sep)
              .Append(p.Kind).Append(sep)
              .Append(p.Note).Append("\r\n");
        return sb.ToString();
    }

    /// <summary>
    /// The text is written with a UTF-8 byte order mark; .csv files use commas and every other
    /// extension uses tabs.
    /// </summary>
    public static void Write(string path, IEnumerable<ControlPoint> points)
        => File.WriteAllText(path, Format(points, path.EndsWith(".csv", StringComparison.OrdinalIgnoreCase) ? ',' : '\t'),
                             new UTF8Encoding(true));

    /// <summary>
    /// The invariant culture always writes a period as the decimal mark, so it cannot clash with a
    /// comma separator.
    /// </summary>
    private static string F(double v) => v.ToString("0.000", CultureInfo.InvariantCulture);

    /// <summary>Splits a heading line on its own delimiter (tab, semicolon or comma, else spaces).</summary>
    private static string[] HeaderFields(string line)
    {
        // Unlike Split, a comma always wins here, because a heading has no numbers to test.
        foreach (var d in new[] { '\t', ';', ',' })
            if (line.Contains(d)) {
                return TextSplit.SplitTrim(line, d, false);
            }
        return line.Split(new[] {' '}, StringSplitOptions.RemoveEmptyEntries);
    }

    internal static string[] SplitColumns(string l) => Split(l);

    // A comma line is split on commas only when its second and third fields read as numbers;
    // otherwise it is split on spaces.
    private static string[] Split(string l) =>
        l.Contains('\t') ? TextSplit.SplitTrim(l, '\t', true)
        : l.Contains(';') ? TextSplit.SplitTrim(l, ';', false)
        : l.Contains(',')
            ? (TextSplit.SplitTrim(l, ',', false) is { Length: >= 3 } c && Num(c[1], out _) && Num(c[2], out _) ? c : l.Split(new[] {' '}, StringSplitOptions.RemoveEmptyEntries))
        : l.Split(new[] {' '}, StringSplitOptions.RemoveEmptyEntries);

    internal static bool Num(string s, out double v) => Core.Numbers.TryParse(s, out v);
}
