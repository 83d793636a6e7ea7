/*
 * Reads and writes a borehole workbook made of a holes sheet, a strata sheet and optional
 * deviation-survey and measured-dip sheets, exchanged as plain string grids so the spreadsheet
 * library stays outside. Read finds columns by matching normalized header text and checks every
 * data row. It groups strata, stations and dips per hole in case-insensitive dictionaries, then
 * builds each hole, extends it to its stated bottom and interpolates deviation onto its rows.
 * Every problem becomes a BoreProblem flagged as error or warning, and a bad row is skipped rather
 * than stopping the read. Sheets writes the same four sheets back with these headers, adding a
 * guide sheet when there are no holes.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using DraneVik.Plugin.Features.Geology.Exploration.Logic;

namespace DraneVik.Plugin.Features.Geology.Logic;

/// <summary>
/// Dependency-free reader/writer for the shared borehole workbook.
/// One "Lỗ khoan" sheet owns the hole header + status; the "Lớp" sheet carries
/// the strata (hole, from/to, lithology code, seam). Optional "Đo nghiêng"
/// (deviation stations) and "Góc dốc" (measured dips) sheets.
///
/// Host-free: reading, validation and writing; problems come back as plain rows
/// for the pre-check preview — an unknown status is reported as a warning and
/// treated as "đã khoan", gaps and overlaps between strata are reported, and a
/// bottom depth below the last stratum extends the hole with a code 0 band.
/// </summary>
public static class BoreholeTable
{
    /// <summary>
    /// Sheet names are passed verbatim to the caller's sheet lookup and reused as the problem
    /// location, so renaming one changes which sheet Read finds.
    /// </summary>
    public const string ShHoles = "Lỗ khoan";
    public const string ShLayers = "Lớp";
    public const string ShSurvey = "Đo nghiêng";
    public const string ShDips = "Góc dốc";
    public const string ShGuide = "Hướng dẫn";

    /// <summary>
    /// Written header text, in the same column order as the matching key arrays below, so a
    /// workbook produced by Sheets maps back column for column when read.
    /// </summary>
    public static readonly string[] HoleHead = ["Tên", "X (Bắc)", "Y (Đông)", "Z miệng", "Chiều sâu đáy (m)", "Trạng thái", "Năm", "Ghi chú"];
    public static readonly string[] LayerHead = ["Lỗ khoan", "Từ (m)", "Đến (m)", "Mã nham thạch", "Vỉa"];
    public static readonly string[] SurveyHead = ["Lỗ khoan", "Chiều sâu (m)", "Độ lệch (°)", "Phương vị (°)"];
    public static readonly string[] DipHead = ["Lỗ khoan", "Góc dốc (°)", "Chiều sâu đo (m)"];

    /// <summary>
    /// One key list per column, compared against the normalized header: keys of three letters or
    /// fewer must equal the header or be followed by a space or "(", so "x" matches "x (bac)" but
    /// not "xa"; longer keys match anywhere in the header.
    /// </summary>
    private static readonly string[][] HoleKeys =
        [["ten", "lo khoan", "so hieu"], ["x"], ["y"], ["z", "cao do"],
         ["chieu sau", "sau day", "day"], ["trang thai"], ["nam"], ["ghi chu"]];
    private static readonly string[][] LayerKeys =
        [["lo khoan", "ten"], ["tu"], ["den"], ["ma"], ["via"]];
    private static readonly string[][] SurveyKeys =
        [["lo khoan", "ten"], ["chieu sau", "sau"], ["do lech", "lech"], ["phuong vi"]];
    private static readonly string[][] DipKeys =
        [["lo khoan", "ten"], ["goc doc", "goc"], ["chieu sau", "sau"]];
    /// <summary>
    /// Extensions IsExcel accepts at the end of a bare file name, compared case-insensitively.
    /// </summary>
    private static readonly string[] ExcelExtensions = [".xlsx", ".xlsm", ".xls"];

    // ---- Source tags ---------------------------------------------------

    public const string Origin = "Excel";

    /// <summary>
    /// Tag stored in Borehole.Source for holes read from a file; IsExcel recognizes it by its
    /// prefix.
    /// </summary>
    public static string SourceOf(string fileName) => $"{Origin}: {fileName}";

    public static bool IsExcel(string source)
    {
        // Accepts the bare origin tag, the prefixed tag from SourceOf, or a string whose last dot
        // starts a workbook extension, e.g. "Excel: lk.xlsx" and "holes.XLS" both return true.
        var s = source.Trim();
        if (s == Origin || s.StartsWith(Origin + ":", StringComparison.Ordinal)) return true;
        var dot = s.LastIndexOf('.');
        return dot >= 0 && ExcelExtensions.Contains(s[dot..], StringComparer.OrdinalIgnoreCase);
    }

    // ---- Read ----------------------------------------------------------

    /// <summary>Read holes from a workbook; <paramref name="sheet"/> returns a sheet's
    /// raw grid by exact name (header in row 0) or null. Problems are returned as plain
    /// rows and the preview decides whether to proceed.</summary>
    public static (List<Borehole> Holes, List<BoreProblem> Problems) Read(
        Func<string, IReadOnlyList<string[]>> sheet)
    {
        // Warnings carry error=false and mean the value was kept or adjusted; most errors mean the
        // row was dropped.
        var probs = new List<BoreProblem>();
        // Header rows keep the optional bottom depth and their sheet line so assembly can apply
        // the bottom and report against the right row.
        var heads = new List<(Borehole H, double? Bottom, int Line)>();

        // Map reads the header row; Data then yields only non-blank rows below it with their sheet
        // line numbers.
        var hk = Map(sheet(ShHoles), HoleKeys);
        foreach (var (r, line) in Data(sheet(ShHoles)))
        {
            var name = Cell(r, hk[0]);
            if (name.Length == 0) { probs.Add(P(ShHoles, line, "thiếu tên lỗ khoan — bỏ dòng")); continue; }
            var x = N(r, hk[1]); var y = N(r, hk[2]);
            if (x is null || y is null)
                { probs.Add(P(ShHoles, line, $"{name}: X, Y phải là số — bỏ dòng")); continue; }
            // Duplicates are found by trimmed, case-insensitive name, so "LK1" after "lk1" is
            // dropped and the first row wins.
            if (heads.Any(h => Same(h.H.Name, name)))
                { probs.Add(P(ShHoles, line, $"tên lỗ khoan {name} trùng dòng trước — bỏ dòng này")); continue; }
            // A missing collar elevation is only a warning and defaults to 0.
            if (N(r, hk[3]) is null) probs.Add(P(ShHoles, line, $"{name}: thiếu cao độ miệng (lấy 0)", false));
            var h = new Borehole { Name = name, X = x.Value, Y = y.Value, Z = N(r, hk[3]) ?? 0,
                Source = Origin, Note = Cell(r, hk[7]) };
            // An empty status cell leaves the Borehole default; an unrecognized one warns and also
            // keeps the default.
            var status = Cell(r, hk[5]);
            if (status.Length > 0)
            {
                var parsed = HoleStatuses.Parse(status);
                if (parsed is { } st) h.Status = st;
                else probs.Add(P(ShHoles, line, $"{name}: trạng thái \"{status}\" không nhận ra (đã khoan / thi công / phương án) — coi là đã khoan", false));
            }
            // Years outside 1901–2199 are ignored without a message; a fractional year is
            // truncated, e.g. 2019.6 becomes 2019.
            if (N(r, hk[6]) is { } year && year is > 1900 and < 2200) h.Year = (int)year;
            heads.Add((h, N(r, hk[4]), line));
        }

        // ---- Layers ----
        var byHole = new Dictionary<string, List<(ExpInterval I, int Line)>>(StringComparer.OrdinalIgnoreCase);
        // Layers are grouped by hole name case-insensitively, keeping line numbers for the later
        // gap and overlap messages.
        var lk = Map(sheet(ShLayers), LayerKeys);
        foreach (var (r, line) in Data(sheet(ShLayers)))
        {
            var name = Cell(r, lk[0]);
            // Name, from, to and code are required; the seam cell may be empty.
            if (name.Length == 0 || N(r, lk[1]) is not { } from || N(r, lk[2]) is not { } to || N(r, lk[3]) is not { } code)
                { probs.Add(P(ShLayers, line, "cần: lỗ khoan · từ (m) · đến (m) · mã nham thạch · vỉa — bỏ dòng")); continue; }
            // Layers whose hole header row was dropped or never written are reported and skipped.
            if (!heads.Any(h => Same(h.H.Name, name)))
                { probs.Add(P(ShLayers, line, $"không có lỗ khoan {name} ở sheet \"{ShHoles}\" — bỏ dòng")); continue; }
            // Zero or negative thickness, e.g. from 12 to 12, drops the row.
            if (to <= from)
                { probs.Add(P(ShLayers, line, $"{name}: đến {F(to)} ≤ từ {F(from)} — bỏ dòng")); continue; }
            // A non-integer code is kept with a warning and truncated by the int cast, e.g. 3.7
            // becomes code 3.
            if (code != Math.Floor(code))
                probs.Add(P(ShLayers, line, $"{name}: mã {F(code)} không nguyên — lấy {(int)code}", false));
            if (!byHole.TryGetValue(name, out var list)) byHole[name] = list = [];
            list.Add((new ExpInterval { From = from, To = to, Code = (int)code, Seam = Cell(r, lk[4]) }, line));
        }

        // ---- Survey stations ----
        var surveys = new Dictionary<string, List<(double L, double Dev, double Az)>>(StringComparer.OrdinalIgnoreCase);
        var sk = Map(sheet(ShSurvey), SurveyKeys);
        foreach (var (r, line) in Data(sheet(ShSurvey)))
        {
            var name = Cell(r, sk[0]);
            if (name.Length == 0 || N(r, sk[1]) is not { } l || N(r, sk[2]) is not { } dev || N(r, sk[3]) is not { } az)
                { probs.Add(P(ShSurvey, line, "cần: lỗ khoan · chiều sâu · độ lệch · phương vị — bỏ dòng")); continue; }
            if (!heads.Any(h => Same(h.H.Name, name)))
                { probs.Add(P(ShSurvey, line, $"không có lỗ khoan {name} — bỏ dòng")); continue; }
            // Deviation outside 0–90° is warned about but the station is still kept; azimuth needs
            // no range because At works through sine and cosine.
            if (dev < 0 || dev > 90) probs.Add(P(ShSurvey, line, $"{name}: độ lệch {F(dev)}° ngoài 0–90°", false));
            if (!surveys.TryGetValue(name, out var list)) surveys[name] = list = [];
            list.Add((l, dev, az));
        }

        // ---- Measured dips ----
        var dips = new Dictionary<string, List<DipReading>>(StringComparer.OrdinalIgnoreCase);
        var dk = Map(sheet(ShDips), DipKeys);
        foreach (var (r, line) in Data(sheet(ShDips)))
        {
            var name = Cell(r, dk[0]);
            if (name.Length == 0 || N(r, dk[1]) is not { } dp || N(r, dk[2]) is not { } dep)
                { probs.Add(P(ShDips, line, "cần: lỗ khoan · góc dốc · chiều sâu đo — bỏ dòng")); continue; }
            if (!heads.Any(h => Same(h.H.Name, name)))
                { probs.Add(P(ShDips, line, $"không có lỗ khoan {name} — bỏ dòng")); continue; }
            // Dips get no range check and are sorted by depth only when attached during assembly.
            if (!dips.TryGetValue(name, out var list)) dips[name] = list = [];
            list.Add(new DipReading { Dip = dp, Depth = dep });
        }

        // ---- Assemble ----
        var holes = new List<Borehole>();
        // Holes come out in holes-sheet order, and only holes that passed the header checks
        // appear.
        foreach (var (h, total, line) in heads)
        {
            // Sorting by From makes neighbours comparable; the 1e-6 m tolerance keeps rounding
            // noise from reporting touching layers as gaps or overlaps.
            var ivs = byHole.TryGetValue(h.Name, out var l)
                ? l.OrderBy(x => x.I.From).ToList() : [];
            for (var i = 1; i < ivs.Count; i++)
            {
                // Gaps and overlaps are only reported here; the intervals are passed to
                // ExpGeometry.ToBorehole unchanged.
                if (ivs[i].I.From < ivs[i - 1].I.To - 1e-6)
                    probs.Add(P(ShLayers, ivs[i].Line, $"{h.Name}: lớp {F(ivs[i].I.From)}–{F(ivs[i].I.To)} chồng lên lớp trước ({F(ivs[i - 1].I.From)}–{F(ivs[i - 1].I.To)}) — cắt bớt", false));
                else if (ivs[i].I.From > ivs[i - 1].I.To + 1e-6)
                    probs.Add(P(ShLayers, ivs[i].Line, $"{h.Name}: hở {F(ivs[i - 1].I.To)}–{F(ivs[i].I.From)} m — ghi lớp mã 0 (chưa có số liệu)", false));
            }
            // ToBorehole receives only name, coordinates and intervals, so source, status, year
            // and note are copied from the header row afterwards.
            var b = ExpGeometry.ToBorehole(h.Name, h.X, h.Y, h.Z, ivs.Select(x => x.I), [], "");
            b.Source = Origin; b.Status = h.Status; b.Year = h.Year; b.Note = h.Note;
            // With no rows the hole becomes a single code 0 band from 0 to the bottom; a deeper
            // bottom recodes the last row to 0 and adds a row, e.g. layers ending at 12.5 m with
            // bottom 15 m gain a code 0 band 12.5–15 m; a shallower bottom only warns and the
            // layers win.
            if (total is { } tot)
            {
                var last = b.Rows.Count > 0 ? b.Rows[^1].Depth : 0;
                if (b.Rows.Count == 0)
                    b.Rows = [new BoreRow { Depth = 0, Code = 0 }, new BoreRow { Depth = tot }];
                else if (tot > last + 1e-6)
                {
                    b.Rows[^1].Code = 0;
                    b.Rows.Add(new BoreRow { Depth = tot });
                }
                else if (tot < last - 1e-6)
                    probs.Add(P(ShHoles, line, $"{b.Name}: chiều sâu đáy {F(tot)} m nhỏ hơn đáy lớp cuối {F(last)} m — lấy theo lớp", false));
                // This shape is exactly the synthesized 0-to-bottom band, and only holes with
                // status HoleStatus.Da get the missing-layers warning.
                if (b.Rows.Count == 2 && b.Rows[0].Code == 0 && ivs.Count == 0
                    && b.Status == HoleStatus.Da)
                    probs.Add(P(ShHoles, line, $"{b.Name}: chưa có lớp nào ở sheet \"{ShLayers}\"", false));
            }
            else if (b.Rows.Count == 0)
                probs.Add(P(ShHoles, line, $"{b.Name}: chưa có lớp nào và chưa có chiều sâu đáy"));
            // Surveys run after the bottom extension so the added bottom row also receives
            // interpolated deviation and azimuth.
            if (surveys.TryGetValue(b.Name, out var s)) ApplySurvey(b, s);
            if (dips.TryGetValue(b.Name, out var d)) b.Dips = d.OrderBy(x => x.Depth).ToList();
            holes.Add(b);
        }
        return (holes, probs);
    }

    public static (List<Borehole> Holes, List<BoreProblem> Problems) ReadFile(
        Func<string, IReadOnlyList<string[]>> sheet, string fileName)
    {
        var (holes, probs) = Read(sheet);
        if (holes.Count == 0 && probs.Count == 0)
            probs.Add(P(fileName, 0, $"không thấy sheet \"{ShHoles}\" có số liệu (dùng \"Excel mẫu trống…\")"));
        foreach (var h in holes) h.Source = SourceOf(fileName);
        return (holes, probs);
    }

    /// <summary>Interpolate survey stations down to every row depth of the hole.</summary>
    public static void ApplySurvey(Borehole h, IEnumerable<(double L, double Dev, double Az)> stations)
    {
        // Stations are sorted because At scans them in depth order; with no stations the rows keep
        // their existing values.
        var st = stations.OrderBy(s => s.L).ToList();
        if (st.Count == 0) return;
        foreach (var row in h.Rows)
        {
            var (dev, az) = At(st, row.Depth);
            row.Deviation = Math.Round(dev, 4);
            row.Azimuth = Math.Round(az, 4);
        }
    }

    /// <summary>Linear blend between stations (azimuth by shortest turn).</summary>
    public static (double Dev, double Az) At(IReadOnlyList<(double L, double Dev, double Az)> st, double depth)
    {
        // Needs a non-empty list sorted by depth; depths above the first or below the last station
        // take that station's values without extrapolation.
        if (depth <= st[0].L) return (st[0].Dev, st[0].Az);
        for (var i = 1; i < st.Count; i++)
        {
            if (depth <= st[i].L)
            {
                var a = st[i - 1]; var b = st[i];
                // f is the fractional position between the bracketing stations; deviation blends
                // linearly by it.
                var f = b.L > a.L ? (depth - a.L) / (b.L - a.L) : 0.0;
                // Azimuth blends as weighted unit vectors through Atan2 so it turns the short way
                // across north: stations at 0 m (350°) and 100 m (10°) give 0° at 50 m, not 180°.
                var r1 = a.Az * Math.PI / 180; var r2 = b.Az * Math.PI / 180;
                var az = Math.Atan2(
                    (1 - f) * Math.Sin(r1) + f * Math.Sin(r2),
                    (1 - f) * Math.Cos(r1) + f * Math.Cos(r2)) * 180 / Math.PI;
                // Atan2 returns −180 to 180, so negative results get 360 added to stay in 0–360.
                return (a.Dev + f * (b.Dev - a.Dev), az < 0 ? az + 360 : az);
            }
        }
        return (st[^1].Dev, st[^1].Az);
    }

    // ---- Write ---------------------------------------------------------

    /// <summary>The sheets a workbook consists of: always 「Lỗ khoan」, 「Lớp」,
    /// 「Đo nghiêng」 and 「Góc dốc」 (empty ones just carry their headers), plus a
    /// guide sheet when there are no holes.</summary>
    public static List<ExpSheet> Sheets(IReadOnlyList<Borehole> holes)
    {
        var sheets = new List<ExpSheet>();
        // New adds the header as row 0 and registers the sheet at once, so call order fixes sheet
        // order.
        ExpSheet New(string name, string[] head)
        {
            var s = new ExpSheet(name, [head.Cast<object>().ToArray()]);
            sheets.Add(s);
            return s;
        }

        // A hole without a year writes an empty cell rather than a number.
        var hs = New(ShHoles, HoleHead);
        foreach (var h in holes)
            hs.Rows.Add([h.Name, h.X, h.Y, h.Z, h.Bottom, HoleStatuses.Name(h.Status),
                h.Year is { } y ? y : "", h.Note]);

        var ls = New(ShLayers, LayerHead);
        foreach (var h in holes)
            foreach (var iv in h.Intervals())
                ls.Rows.Add([h.Name, iv.From, iv.To, iv.Code, iv.Seam]);

        // Only holes flagged Deviated get survey rows, one per hole row with its stored deviation
        // and azimuth, so reading back turns every row into a station.
        var sv = New(ShSurvey, SurveyHead);
        foreach (var h in holes.Where(h => h.Deviated))
            foreach (var row in h.Rows)
                sv.Rows.Add([h.Name, row.Depth, row.Deviation, row.Azimuth]);

        var ds = New(ShDips, DipHead);
        foreach (var h in holes)
            foreach (var d in h.Dips)
                ds.Rows.Add([h.Name, d.Dip, d.Depth]);

        // The guide sheet is written only for an empty template, and Read never looks at it.
        if (holes.Count == 0)
        {
            var g = New(ShGuide, ["Sheet", "Cách ghi"]);
            g.Rows.Add([ShHoles, "Mỗi lỗ khoan một dòng: tên, X (Bắc), Y (Đông), cao độ miệng, chiều sâu đáy (m), trạng thái (đã khoan / thi công / phương án), năm, ghi chú."]);
            g.Rows.Add([ShLayers, "Các lớp theo chiều sâu thân lỗ: lỗ khoan, từ (m), đến (m), mã nham thạch (bảng mã ZALDELIA), tên vỉa (ghi ở mọi lớp thuộc vỉa, kể cả lớp kẹp)."]);
            g.Rows.Add([ShSurvey, "Tuỳ chọn — lỗ khoan cong: các trạm đo (chiều sâu, độ lệch so với phương thẳng đứng, phương vị); ZALDELIA nội suy cho từng lớp."]);
            g.Rows.Add([ShDips, "Tuỳ chọn — góc dốc lớp đo trên lõi khoan: lỗ khoan, góc dốc (°), chiều sâu đo (m)."]);
            g.Rows.Add(["Số", "Số thập phân dấu chấm hoặc dấu phẩy. Thứ tự cột đổi được, giữ tên cột ở dòng 1. Nhập lại tệp: lỗ khoan trùng tên được thay bằng bản mới."]);
        }
        return sheets;
    }

    // ---- Internals -----------------------------------------------------

    private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

    /// <summary>
    /// Key sets are matched in order and each column can be claimed once, by the first key set that
    /// matches it. Without a header or a found name column, positional indices 0..n-1 are used, as
    /// for the written order; otherwise unmatched columns become -1, which Cell reads as empty and
    /// N as missing.
    /// </summary>
    private static int[] Map(IReadOnlyList<string[]>? rows, string[][] keys)
    {
        var ix = Enumerable.Range(0, keys.Length).ToArray();
        if (rows == null || rows.Count == 0) return ix;
        var head = rows[0].Select(c => Plain(c ?? "")).ToArray();
        var used = new HashSet<int>();
        var hit = new int?[keys.Length];
        for (var k = 0; k < keys.Length; k++)
            for (var c = 0; c < head.Length; c++)
                if (!used.Contains(c) && head[c].Length > 0
                    && keys[k].Any(w => w.Length <= 3
                        ? head[c] == w || head[c].StartsWith(w + " ", StringComparison.Ordinal) || head[c].StartsWith(w + "(", StringComparison.Ordinal)
                        : head[c].Contains(w)))
                { hit[k] = c; used.Add(c); break; }
        if (hit[0] == null) return ix;
        for (var k = 0; k < keys.Length; k++) ix[k] = hit[k] ?? -1;
        return ix;
    }

    internal static string Plain(string s)
    {
        // Lower-case, drop diacritics and collapse spaces: "Lo khoan" == "Lỗ khoan".
        var e = s.Trim().ToLowerInvariant().Replace('đ', 'd').Normalize(NormalizationForm.FormD);
        // Non-spacing marks are dropped after FormD, and 'đ' is replaced first because it does not
        // decompose; splitting collapses spaces, so "  Chiều   sâu " becomes "chieu sau".
        var b = new StringBuilder(e.Length);
        foreach (var ch in e)
            if (System.Globalization.CharUnicodeInfo.GetUnicodeCategory(ch) != System.Globalization.UnicodeCategory.NonSpacingMark)
                b.Append(ch);
        return string.Join(" ", b.ToString().Normalize(NormalizationForm.FormC).Split([' '], StringSplitOptions.RemoveEmptyEntries));
    }

    /// <summary>Data rows (after the header) with their 1-based sheet line numbers.</summary>
    private static IEnumerable<(string[] Cells, int Line)> Data(IReadOnlyList<string[]>? rows)
    {
        // A null grid yields nothing; row index i is sheet line i + 1, and blank rows are skipped
        // but still count toward line numbers.
        if (rows == null) yield break;
        for (var i = 1; i < rows.Count; i++)
            if (rows[i].Any(c => c != null && c.Trim().Length > 0))
                yield return (rows[i], i + 1);
    }

    /// <summary>
    /// Index -1 from Map or a short row gives an empty string.
    /// </summary>
    private static string Cell(string[] r, int i) => i < 0 || i >= r.Length ? "" : (r[i] ?? "").Trim();
    /// <summary>
    /// An unmapped column (-1) is missing; other cells are parsed by ExplorationTable.N.
    /// </summary>
    private static double? N(string[] r, int i) => i < 0 ? null : ExplorationTable.N(r, i);

    /// <summary>
    /// Trimmed, ordinal case-insensitive comparison, matching the comparers of the layer, survey
    /// and dip dictionaries.
    /// </summary>
    private static bool Same(string a, string b) => string.Equals(a.Trim(), b.Trim(), StringComparison.OrdinalIgnoreCase);
    /// <summary>
    /// Up to three decimals in invariant culture, e.g. 12.5 prints "12.5" and 3.14159 prints
    /// "3.142".
    /// </summary>
    private static string F(double v) => v.ToString("0.###", Inv);

    /// <summary>
    /// Error defaults to true; callers pass false for warnings where the value is kept or adjusted.
    /// </summary>
    private static BoreProblem P(string sh, int line, string msg, bool error = true)
        => new BoreProblem(sh, line, msg, error);
}
