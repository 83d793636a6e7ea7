/*
 * Turns the text of a point file into survey points plus a list of lines it could not read. Parse
 * drops blank and comment lines, picks a separator from the first 50 lines, and splits each line
 * into trimmed cells. When the separator is not a comma, it rewrites decimal commas as points.
 * Column roles come from the caller when X, Y and Z are all given; otherwise they come from a
 * header row or from the numbers in up to 200 rows. Each row then becomes a point or an error, and
 * north and east are exchanged when asked or when the value averages call for it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using DraneVik.Plugin.Features.Survey.Logic;

namespace DraneVik.Plugin.Features.OpenPit.Logic;

public static class PointFileParser
{
    /// <summary>
    /// Column indexes are 0-based and -1 means unset; a null SwapNorthEast leaves the choice to
    /// ShouldSwap.
    /// </summary>
    public sealed record Options(int NameCol = -1, int XCol = -1, int YCol = -1, int ZCol = -1, int CodeCol = -1,
        bool? SwapNorthEast = null);

    public sealed record Result(List<SurveyPoint> Points, List<string> Errors, Options Detected, bool Swapped)
    {
        // "Tên=c1, X (Bắc)=c2, Y (Đông)=c3, Z=c4, Mã=c5" — swap đã áp, 1-based
        public string Mapping
        {
            get
            {
                var o = Detected;
                // When Swapped, the North label goes to XCol, otherwise to YCol; e.g. Name=0, X=1,
                // Y=2, Z=3 unswapped gives "Tên=c1, Y (Đông)=c2, X (Bắc)=c3, Z=c4".
                var (cx, cy) = Swapped ? (o.XCol, o.YCol) : (o.YCol, o.XCol);
                var all = new List<(int c, string role)>
                    { (o.NameCol, "Tên"), (cx, "X (Bắc)"), (cy, "Y (Đông)"), (o.ZCol, "Z"), (o.CodeCol, "Mã") };
                return string.Join(", ", all.Where(p => p.c >= 0).OrderBy(p => p.c)
                    .Select(p => $"{p.role}=c{p.c + 1}"));
            }
        }
    }

    // Dấu phẩy thập phân ("432981,7287") trong cột toạ độ
    static readonly Regex DecimalComma = new(@"^-?\d+,\d+$", RegexOptions.Compiled);

    public static Result ParseFile(string path, Options? options = null) =>
        Parse(AdjustFile.DecodeText(File.ReadAllBytes(path)), options);

    public static Result Parse(string text, Options? options = null)
    {
        // Splitting on both '\r' and '\n' with empty entries removed handles any line ending;
        // lines and rows stay index-aligned, so error numbers count kept lines, not raw file
        // lines.
        var lines = text.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries)
            .Select(l => l.Trim())
            .Where(l => l.Length > 0 && !l.StartsWith('#') && !l.StartsWith("//"))
            .ToList();

        var seps = DetectSeparators(lines);
        var rows = lines.Select(l => TextSplit.SplitTrim(l, seps, true)).ToList();

        // ',' không phải dấu ngăn cách → dấu phẩy thập phân đổi thành '.' trước khi detect/parse
        if (seps[0] != ',')
            rows = rows.Select(r => r.Select(s => DecimalComma.IsMatch(s) ? s.Replace(',', '.') : s).ToArray()).ToList();

        // Caller columns are used only when X, Y and Z are all set; otherwise the options act only
        // as a hint.
        var detected = options is { XCol: >= 0, YCol: >= 0, ZCol: >= 0 } ? options : Detect(rows, options);

        var errors = new List<string>();
        var points = new List<SurveyPoint>();
        for (var i = 0; i < rows.Count; i++)
        {
            var r = rows[i];
            if (!TryNum(r, detected.XCol, out var x) || !TryNum(r, detected.YCol, out var y) ||
                !TryNum(r, detected.ZCol, out var z))
            {
                // A failing first row with fewer than two numbers is taken as a header and skipped
                // silently; every other failure is reported.
                if (i > 0 || !LooksLikeHeader(r))
                    errors.Add($"Dòng {i + 1}: không đọc được \"{lines[i]}\"");
                continue;
            }

            // Without a name column, points are numbered by how many were accepted so far, so
            // skipped rows leave no gaps.
            var name = detected.NameCol >= 0 && detected.NameCol < r.Length
                ? r[detected.NameCol]
                : (points.Count + 1).ToString(System.Globalization.CultureInfo.InvariantCulture);
            var code = detected.CodeCol >= 0 && detected.CodeCol < r.Length ? r[detected.CodeCol] : "";
            points.Add(new SurveyPoint(name, x, y, z, code));
        }

        // An explicit SwapNorthEast wins; Detected records the value used, so passing it back
        // fixes both the columns and the swap.
        var swapped = detected.SwapNorthEast ?? ShouldSwap(points);
        return new Result(swapped ? points.Select(p => p with { X = p.Y, Y = p.X }).ToList() : points, errors,
            detected with { SwapNorthEast = swapped }, swapped);
    }

    /// <summary>
    /// Example: mean |X| 1,500,000 and mean |Y| 500,000 pass all three tests (1.5e6 &gt; 1e6, 5e5
    /// &lt; 1e6, 1.5e6 &gt; 750,000), so the swap happens; an empty list never swaps.
    /// </summary>
    internal static bool ShouldSwap(IReadOnlyList<SurveyPoint> pts) =>
        pts.Count > 0 && pts.Average(p => Math.Abs(p.X)) > 1_000_000 &&
        pts.Average(p => Math.Abs(p.Y)) < 1_000_000 &&
        pts.Average(p => Math.Abs(p.X)) > pts.Average(p => Math.Abs(p.Y)) * 1.5;

    static Options Detect(List<string[]> rows, Options? hint)
    {
        if (rows.Count > 1 && LooksLikeHeader(rows[0]))
        {
            var fromHeader = FromHeader(rows[0], hint);
            if (fromHeader is not null)
                return fromHeader;
        }

        // A column counts as numeric when at least 90% of the non-header sample rows parse in it,
        // and its mean absolute value decides whether it may hold a coordinate.
        var sample = rows.Take(200).Where(r => !LooksLikeHeader(r)).ToList();
        var maxCols = sample.Count == 0 ? 0 : sample.Max(r => r.Length);
        var numericCols = Enumerable.Range(0, maxCols)
            .Where(c => sample.Count(r => TryNum(r, c, out _)) >= sample.Count * 0.9).ToList();
        var magnitude = numericCols.ToDictionary(c => c,
            c => sample.Where(r => TryNum(r, c, out _)).Average(r =>
            {
                TryNum(r, c, out var v);
                return Math.Abs(v);
            }));
        var coordCols = numericCols.Where(c => magnitude[c] > 10000).ToList();

        // Bỏ cột đếm/phân loại số nguyên / chỉ số dòng tuần tự (thường cột #) khỏi các cột toạ độ
        var dropped = new List<int>();
        // While more than two candidates remain, sequential index columns go first and then
        // integer-only columns; each is recorded in dropped, and removal stops at two.
        if (coordCols.Count > 2)
            foreach (var c in coordCols.Where(c => IsIndexColumn(sample, c))
                         .Concat(coordCols.Where(c => IsIntegerColumn(sample, c))).Distinct().ToList())
            {
                if (coordCols.Count <= 2) break;
                coordCols.Remove(c);
                dropped.Add(c);
            }

        // With fewer than two large columns, the first two numeric columns are taken, skipping the
        // first one when it is a sequence and at least three exist.
        if (coordCols.Count < 2)
        {
            var eligible = numericCols.Count >= 3 && IsIndexColumn(sample, numericCols[0])
                ? numericCols.Skip(1).ToList()
                : numericCols;
            coordCols = eligible.Take(2).ToList();
        }

        var xCol = coordCols.Count > 0 ? coordCols[0] : -1;
        var yCol = coordCols.Count > 1 ? coordCols[1] : -1;
        // Z prefers the first unused numeric column right of Y, then any numeric column other than
        // X and Y.
        var zCol = numericCols.FirstOrDefault(c => c > yCol && !coordCols.Contains(c) && !dropped.Contains(c), -1);
        if (zCol < 0) zCol = numericCols.FirstOrDefault(c => c != xCol && c != yCol && !dropped.Contains(c), -1);

        // A dropped column becomes the name when column 0 is numeric; otherwise column 0 is the
        // name only if X does not occupy it.
        var nameCol = dropped.Count > 0 && numericCols.Contains(0) ? dropped.Min() : (xCol > 0 ? 0 : -1);
        // Code is the first column right of Z; rows too short to reach it get an empty code.
        var codeCol = Enumerable.Range(0, maxCols)
            .FirstOrDefault(c => c != nameCol && c != xCol && c != yCol && c != zCol && c > zCol, -1);

        return new Options(nameCol, xCol, yCol, zCol, codeCol, hint?.SwapNorthEast);
    }

    static readonly char[] Candidates = { '\t', ';', ',' };

    static char[] DetectSeparators(List<string> lines)
    {
        var sample = lines.Take(50).ToList();
        var best = Candidates.Select(c => (c, score: sample.Count(l => l.Contains(c))))
            .OrderByDescending(x => x.score).First();
        // A candidate wins when it appears in at least half of the first 50 lines, and ties go to
        // the earlier of tab, ';' and ','. Otherwise cells are split on spaces.
        return sample.Count > 0 && best.score >= sample.Count * 0.5 ? new[] { best.c } : new[] { ' ' };
    }

    static bool TryNum(string[] r, int c, out double v)
    {
        v = 0;
        // Out-of-range or negative indexes fail instead of throwing; the invariant culture makes
        // '.' the only decimal mark.
        return c >= 0 && c < r.Length && double.TryParse(r[c],
            System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out v);
    }

    // Dòng tiêu đề nhận vai trò cột bằng Survey.Logic.ColumnHeaders
    static Options? FromHeader(string[] header, Options? hint)
    {
        var roles = ColumnHeaders.Classify(header);
        int Col(HeaderRole r) => Array.IndexOf(roles, r);
        var n = Col(HeaderRole.North);
        var e = Col(HeaderRole.East);
        var z = Col(HeaderRole.Z);
        var name = Col(HeaderRole.Name);
        var code = Col(HeaderRole.Code);

        // Without a Z column the header is not used, and Detect falls back to the cell contents.
        if (z < 0) return null;

        // Named north and east columns take precedence over X and Y, and default SwapNorthEast to
        // true unless the hint sets it.
        if (n >= 0 && e >= 0)
            return new Options(NameCol: name, XCol: n, YCol: e, ZCol: z, CodeCol: code,
                SwapNorthEast: hint?.SwapNorthEast ?? true);

        var x = Col(HeaderRole.X);
        var y = Col(HeaderRole.Y);
        return x < 0 || y < 0 ? null : new Options(NameCol: name, XCol: x, YCol: y, ZCol: z, CodeCol: code, SwapNorthEast: hint?.SwapNorthEast);
    }

    static bool IsIntegerColumn(List<string[]> sample, int c)
    {
        int vals = 0;
        foreach (var r in sample)
            if (TryNum(r, c, out var v))
            {
                if (v != Math.Floor(v)) return false;
                vals++;
            }

        // True when at least two values parse and none has a fraction.
        return vals >= 2;
    }

    static bool IsIndexColumn(List<string[]> sample, int c)
    {
        double last = double.NegativeInfinity;
        int vals = 0;
        foreach (var r in sample)
            if (TryNum(r, c, out var v))
            {
                // Values must be whole and strictly increasing: 1,2,3 passes, while 1,3,2 or 1,1
                // fail.
                if (v != Math.Floor(v) || v <= last) return false;
                last = v;
                vals++;
            }

        return vals >= 2;
    }

    /// <summary>
    /// A row with fewer than two invariant-culture numbers counts as a header.
    /// </summary>
    static bool LooksLikeHeader(string[] r) =>
        r.Count(s => double.TryParse(s, System.Globalization.NumberStyles.Float,
            System.Globalization.CultureInfo.InvariantCulture, out _)) < 2;
}
