/*
 * Turns longwall face survey records into computed stations and warnings, and reads and writes
 * them as text. ParseText splits each line with SplitLine and passes the cells to FromRows, which
 * sorts them into header-block labels, the column header and data rows of a LongwallImport. Apply
 * copies that import onto a face and a survey, and ToText writes the same labels back so its
 * output parses again. Compute walks the non-empty survey rows in order, carrying the floor
 * elevation and running lengths from one station to the next, and returns stations, errors and
 * issues. Key normalises every label before it is matched.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using DraneVik.Plugin.Core;

namespace DraneVik.Plugin.Features.Survey.Logic;

/// <summary>
/// Trắc dọc lò chợ: đọc/ghi số liệu đo dọc gương chợ, tính đoạn nghiêng/bằng, góc dốc,
/// cao độ nền, chiều cao khấu trung bình và cảnh báo. Không dính CAD → kiểm thử.
/// </summary>
public static class Longwall
{
    private static readonly System.Globalization.CultureInfo Inv = System.Globalization.CultureInfo.InvariantCulture;

    /// <summary>
    /// Column order matches the default column map in FromRows and the row fields ToText writes;
    /// HeaderMap also recognises each of these labels.
    /// </summary>
    public static readonly string[] Header =
        { "Tên điểm", "Khoảng cách (m)", "Cao độ nền (m)", "Góc dốc", "Chiều cao (m)", "Ghi chú" };

    // ---------------- giải bảng ----------------

    public static bool Num(string s, out double v) =>
        DraneVik.Plugin.Core.Numbers.TryParse(s, out v) && !double.IsNaN(v) && !double.IsInfinity(v);

    /// <summary>
    /// Ghi chú đánh dấu đứt gãy — "F26"/"F.5"... hoặc chữ "đứt gãy"/"dut gay".
    /// </summary>
    public static bool IsFault(string note)
    {
        // Key strips diacritics, so both "đứt gãy" and "dut gay" match anywhere in the note.
        string k = Key(note ?? "");
        if (k.Contains("dut gay")) return true;
        string t = (note ?? "").Trim();
        // Otherwise the note must start with F or f followed by a digit, or by a dot and a digit:
        // "F26" and "F.5" match, "F." and "Fa" do not.
        if (t.Length < 2) return false;
        return (t[0] is 'F' or 'f') && (char.IsDigit(t[1]) || (t[1] == '.' && t.Length > 2 && char.IsDigit(t[2])));
    }

    /// <summary>
    /// Góc (độ) → chuỗi độ/phút, làm tròn đến phút; dấu âm đặt trước.
    /// </summary>
    public static string AngleText(double deg, string degree = "°")
    {
        bool neg = deg < 0;
        // The absolute value is rounded to whole minutes before the split, so 59.9999 minutes
        // carries into the next degree; 25.5 gives 1530, printed as 25°30'.
        long sec = (long)Math.Round(Math.Abs(deg) * 60.0, MidpointRounding.AwayFromZero);
        // The sign is dropped when the rounded value is zero, so -0.004 prints as 0°00' rather
        // than -0°00'.
        return (neg && sec > 0 ? "-" : "") + (sec / 60) + degree + (sec % 60).ToString("00") + "'";
    }

    // ---------------- tính ----------------

    /// <summary>
    /// <paramref name="designLength"/>: chiều dài thiết kế chợ — đo lệch thiết kế > 2 % thì cảnh báo.
    /// </summary>
    public static LongwallResult Compute(LongwallSurvey s, double? designLength = null)
    {
        // Errors leave the result without stations; issues are warnings that come with a full
        // result.
        var r = new LongwallResult { DesignLength = designLength };
        // Blank rows are dropped first, so indices and default names count only non-empty rows.
        var rows = s.Rows.Where(x => !x.IsEmpty).ToList();
        if (rows.Count < 2) { r.Errors.Add("Cần ít nhất 2 điểm đo dọc gương chợ."); return r; }

        // chain is the last distance as entered (cumulative mode) or the summed segment lengths;
        // sumSlope and sumH are running slope and horizontal lengths; floor is the running floor
        // elevation.
        double chain = 0, sumSlope = 0, sumH = 0, floor = 0;
        var names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        for (int i = 0; i < rows.Count; i++)
        {
            var row = rows[i];
            // A blank name becomes the 1-based position among non-empty rows, so the third row is
            // named 3.
            string name = row.Name.Trim().Length > 0 ? row.Name.Trim() : (i + 1).ToString(Inv);
            // A duplicate name, compared without case, only adds an issue; the row is still
            // computed.
            if (!names.Add(name)) r.Issues.Add(new LongwallIssue(name, "tên điểm trùng"));

            double d = 0;
            // Only the first row may leave the distance blank, and then d stays 0.
            if (row.Distance.Trim().Length > 0 && !Num(row.Distance, out d))
                r.Errors.Add($"Điểm {name}: khoảng cách \"{row.Distance}\" không phải số.");
            else if (row.Distance.Trim().Length == 0 && i > 0)
                r.Errors.Add($"Điểm {name}: thiếu khoảng cách.");
            else
            {
                double? h = null;
                if (row.Height.Trim().Length > 0)
                {
                    // A failed height, floor, grade or segment check records an error and skips
                    // the row with continue, so later rows are still checked and every bad row is
                    // reported in one pass.
                    if (!Num(row.Height, out double hh) || hh < 0)
                    { r.Errors.Add($"Điểm {name}: chiều cao \"{row.Height}\" phải là số ≥ 0."); continue; }
                    h = hh;
                }
                double? floorIn = null;
                if (row.Floor.Trim().Length > 0)
                {
                    if (!Num(row.Floor, out double f0)) { r.Errors.Add($"Điểm {name}: cao độ nền \"{row.Floor}\" không phải số."); continue; }
                    floorIn = f0;
                }
                var st = new LongwallStation { Name = name, Height = h, Note = row.Note.Trim(),
                    Fault = IsFault(row.Note) };
                if (i == 0)
                {
                    // The first station anchors all elevations, so without its floor value the
                    // computation stops at once.
                    if (floorIn is null) { r.Errors.Add($"Điểm đầu {name}: phải có cao độ nền."); return r; }
                    floor = floorIn.Value;
                    // In cumulative mode the first distance offsets both running lengths; totals
                    // are later taken as last minus first, so the offset cancels.
                    double first = s.Cumulative ? d : 0;
                    chain = d; sumSlope = first; sumH = first;
                }
                else
                {
                    // ds is the segment from the previous station: the difference of cumulative
                    // readings, or the reading itself. Cumulative 12.5 after 4.0 gives 8.5.
                    double ds = s.Cumulative ? d - chain : d;
                    if (ds <= 1e-9)
                    { r.Errors.Add(s.Cumulative ? $"Điểm {name}: khoảng cách cộng dồn {d.ToString("0.###", Inv)} phải lớn hơn điểm trước ({chain.ToString("0.###", Inv)})." : $"Điểm {name}: khoảng cách lẻ phải > 0."); continue; }
                    double? gradeIn = null;
                    if (row.Slope.Trim().Length > 0)
                    {
                        // The parsed grade is used below as a tangent (rise per horizontal run),
                        // through Atan and sqrt(1 + g²).
                        if (!ProfileTable.TryGrade(row.Slope, out double gi))
                        { r.Errors.Add($"Điểm {name}: góc dốc \"{row.Slope}\" không đọc được (vd 25, 25.30.00, 450‰)."); continue; }
                        gradeIn = gi;
                    }
                    double step, dh, slope;
                    // A measured floor takes precedence: dh comes from elevations and the grade
                    // column is only cross-checked.
                    if (floorIn is not null)
                    {
                        dh = floorIn.Value - floor;
                        if (s.SlopeDistance)
                        {
                            // For a slope distance the horizontal step is sqrt(ds² − dh²), which
                            // needs |dh| < ds; ds 10 and dh 6 give step 8 and an angle of 36.87°.
                            if (Math.Abs(dh) >= ds)
                            { r.Errors.Add($"Điểm {name}: chênh cao nền {dh.ToString("0.###", Inv)} m ≥ khoảng cách nghiêng {ds.ToString("0.###", Inv)} m."); continue; }
                            step = Math.Sqrt(ds * ds - dh * dh);
                            slope = ds;
                        }
                        else { step = ds; slope = Math.Sqrt(ds * ds + dh * dh); }
                        // A recorded grade more than 1° away from the elevation-derived angle adds
                        // an issue but does not change the result.
                        if (gradeIn is not null)
                        {
                            double gEff  = gradeIn.GetValueOrDefault();
                            double gGap  = Math.Atan(gEff) * 180 / Math.PI;
                            double gCalc = Math.Atan2(dh, step) * 180 / Math.PI;
                            if (Math.Abs(gGap - gCalc) > 1)
                                r.Issues.Add(new LongwallIssue(name, "góc dốc ghi " + AngleText(gGap) +
                                    " khác góc tính từ cao độ nền " + AngleText(gCalc) + " (lấy theo cao độ)"));
                        }
                    }
                    else if (gradeIn is not null)
                    {
                        // Without a floor value the grade alone sets the geometry: g 0.75 with
                        // slope distance 10 gives step 10 / 1.25 = 8 and dh 6.
                        double g = gradeIn.GetValueOrDefault();
                        if (s.SlopeDistance)
                        { step = ds / Math.Sqrt(1 + g * g); slope = ds; }
                        else { step = ds; slope = ds * Math.Sqrt(1 + g * g); }
                        dh = step * g;
                    }
                    else { r.Errors.Add($"Điểm {name}: thiếu cao độ nền hoặc góc dốc đoạn."); continue; }
                    // The floor accumulates from the previous station, so a grade-only row still
                    // gets an elevation and every later row builds on it.
                    floor += dh;
                    sumSlope += slope;
                    sumH += step;
                    chain = s.Cumulative ? d : chain + ds;
                    st.StepSlope = slope; st.StepH = step;
                    st.AngleDeg = Math.Atan2(dh, step) * 180 / Math.PI;
                    // Segments steeper than 8° may be up to 20 m of slope length, others up to 10
                    // m; longer ones raise an issue tagged with the matching code string.
                    double maxSeg = Math.Abs(st.AngleDeg!.Value) > 8 ? 20 : 10;
                    if (slope > maxSeg + 1e-6)
                        r.Issues.Add(new LongwallIssue(name,
                            $"đoạn dài {slope.ToString("0.0", Inv)} m > {maxSeg:0} m giữa 2 điểm đo",
                            Math.Abs(st.AngleDeg!.Value) > 8 ? "8.4.4" : "8.4.2"));
                }
                // The first station never gets StepSlope or AngleDeg, which is why the averages
                // below skip it.
                st.Floor = floor; st.ChainSlope = sumSlope; st.ChainH = sumH;
                r.Stations.Add(st);
            }
        }
        // Any error discards all stations, so callers get either a complete profile or none.
        if (r.Errors.Count > 0) { r.Stations.Clear(); return r; }

        var st_ = r.Stations;
        for (int i = 0; i < st_.Count; i++)
        {
            if (st_[i].Height is double t)
            {
                // Chiều cao vuông góc vỉa: quy về thẳng đứng theo góc dốc trung bình hai đoạn kề điểm.
                double meanGrade = s.HeightNormal
                    ? new[] { st_[i].AngleDeg, i + 1 < st_.Count ? st_[i + 1].AngleDeg : null }
                        .Where(x => x is not null).Select(x => Math.Abs(x!.Value)).DefaultIfEmpty(0).Average()
                    : 0;
                // Roof = Floor + height / cos(mean |angle| of the segments ending and starting
                // here), with cos floored at 0.2 so steep dips scale a height by at most 5. Height
                // 2 m between 30° and 40° gives 35°, cos 0.819, roof 2.44 m above floor; in
                // vertical mode the height is added unchanged.
                st_[i].Roof = st_[i].Floor + t / Math.Max(0.2, Math.Cos(meanGrade * Math.PI / 180.0));
            }
        }
        // Totals run from the first to the last station, which cancels the cumulative offset of
        // the first row.
        r.LengthSlope = st_[^1].ChainSlope - st_[0].ChainSlope;
        r.LengthH = st_[^1].ChainH - st_[0].ChainH;
        r.Rise = st_[^1].Floor - st_[0].Floor;
        // With no horizontal length the chord angle is set to 0 instead of an undefined value.
        r.ChordAngleDeg = r.LengthH > 1e-9 ? Math.Atan2(r.Rise, r.LengthH) * 180 / Math.PI : 0;

        // Số góc dốc vỉa bq = Σ aᵢ lᵢ / Σ lᵢ
        double sum = st_.Skip(1).Sum(x => x.StepSlope);
        // Angles keep their sign, so rises and dips along the face offset each other in the mean.
        r.MeanAngleDeg = sum > 0 ? st_.Skip(1).Sum(x => x.AngleDeg!.Value * x.StepSlope) / sum : 0;
        // Chiều cao trung bình: trọng số = đoạn nghiêng, chiều cao đoạn = TB hai đầu đoạn.
        double totalLen = 0, weighted = 0;
        // Only segments with heights at both ends count; if none do, the plain mean of entered
        // heights is used, and with no heights MeanHeight stays null.
        for (int i = 1; i < st_.Count; i++)
            if (st_[i-1].Height is double h0 && st_[i].Height is double h1)
            { totalLen += st_[i].StepSlope; weighted += ((h0 + h1) / 2.0) * st_[i].StepSlope; }
        var heights = st_.Where(x => x.Height is not null).Select(x => x.Height!.Value).ToList();
        r.MeanHeight = totalLen > 0 ? weighted / totalLen : (heights.Count > 0 ? heights.Average() : null);

        // With no heights at all one general issue is added; otherwise each station lacking a
        // height gets its own.
        if (heights.Count == 0) r.Issues.Add(new LongwallIssue("", "chưa nhập chiều cao khấu — không vẽ nóc, không tô vỉa"));
        else
            foreach (var x in st_.Where(x => x.Height is null))
                r.Issues.Add(new LongwallIssue(x.Name, "chưa có chiều cao khấu"));
        // A height more than 30 % from the mean is flagged, so a 2.00 m mean flags anything
        // outside 1.40–2.60 m.
        if (r.MeanHeight is double mh && mh > 0)
            foreach (var x in st_)
                if (x.Height is double v && Math.Abs(v - mh) > 0.3 * mh)
                    r.Issues.Add(new LongwallIssue(x.Name, "chiều cao " + v.ToString("0.00", Inv) + " m lệch > 30 % trung bình " + mh.ToString("0.00", Inv) + " m"));

        // Đối chiếu chiều dài thiết kế: lệch > 2 % thì cảnh báo.
        if (r.DesignDiffPercent is double pct && Math.Abs(pct) > 2)
            r.Issues.Add(new LongwallIssue("", "chiều dài chợ thực " + r.LengthSlope.ToString("0.00", Inv) + " m lệch thiết kế " + designLength!.Value.ToString("0.00", Inv) + " m: " + r.DesignDiff!.Value.ToString("+0.00;-0.00", Inv) + " m (" + pct.ToString("+0.0;-0.0", Inv) + " %)"));
        return r;
    }

    // ---------------- nhập/xuất ----------------

    /// <summary>
    /// Bỏ dấu, đổi đ/Đ → d, chữ thường, gộp khoảng trắng — nhận diện nhãn cột/dòng tiêu đề.
    /// </summary>
    public static string Key(string s)
    {
        // Chỉ bỏ UnicodeCategory.NonSpacingMark (dấu thanh, dấu mũ, dấu móc); đ/Đ đổi riêng.
        var sb = new StringBuilder();
        // FormD splits accented letters into a base letter plus combining marks, which the loop
        // drops; đ and Đ do not split this way and are mapped by hand.
        string d = s.Normalize(NormalizationForm.FormD);
        for (int i = 0; i < d.Length; i++)
        {
            char c = d[i];
            if (CharUnicodeInfo.GetUnicodeCategory(c) == UnicodeCategory.NonSpacingMark) continue;
            sb.Append(c == '\u0111' || c == '\u0110' ? 'd' : char.ToLowerInvariant(c));
        }
        // "(m)" is removed and spaces, tabs and colons collapse, so "Chiều cao (m):" becomes
        // "chieu cao".
        return string.Join(" ", sb.ToString().Replace("(m)", " ")
            .Split(new[] { ' ', '\t', ':' }, StringSplitOptions.RemoveEmptyEntries));
    }

    private enum Meta { None, Name, Seam, Date, Head, Tail, Design, DistMode, HeightMode }
    /// <summary>
    /// Labels match on the whole normalised cell, so "Vỉa than" matches but "Vỉa than chính" does
    /// not.
    /// </summary>
    private static Meta MetaOf(string cell) => Key(cell) switch
    {
        "lo cho" or "ten lo cho" => Meta.Name,
        "via" or "via than" => Meta.Seam,
        "ngay" or "ngay do" => Meta.Date,
        "lo dau" or "lo dau cho" or "lo van tai" => Meta.Head,
        "lo cuoi" or "lo cuoi cho" or "lo thong gio" => Meta.Tail,
        "chieu dai thiet ke" or "chieu dai cho thiet ke" => Meta.Design,
        "khoang cach" or "kieu khoang cach" => Meta.DistMode,
        "chieu cao do" or "chieu cao" or "kieu chieu cao" => Meta.HeightMode,
        _ => Meta.None
    };

    public static LongwallImport FromRows(IEnumerable<string[]> rows)
    {
        var r = new LongwallImport();
        // Until a header row is seen, cells are read in the fixed order of Header.
        int[] map = new[] { 0, 1, 2, 3, 4, 5 };
        // lineNo counts every input row, blank and comment rows included, so messages point at the
        // source line.
        int lineNo = 0;
        bool started = false;
        foreach (string[] raw in rows)
        {
            lineNo++;
            var c = raw.Select(x => (x ?? "").Trim()).ToArray();
            // Testing All first also covers an empty row before c[0] is read.
            if (c.All(x => x.Length == 0) || c[0].StartsWith("#", StringComparison.Ordinal)) continue;
            string h = Key(c[0]);
            Meta m = MetaOf(c[0]);
            // After the header every row is data; before it, a row counts as data only with three
            // or more cells, a numeric second cell and something after it, so a station named like
            // a label is not taken as one.
            bool data = started || c.Length > 2 && Num(c[1], out _) && c.Skip(2).Any(x => x.Length > 0);
            // The header starts with a name label that is not itself a header-block label; "Tên lò
            // chợ" is a face-name label, not a column header.
            if (!started && m == Meta.None && (h.StartsWith("ten", StringComparison.Ordinal) || h == "diem"))
            {
                map = HeaderMap(c);
                started = true;
                continue;
            }
            if (m != Meta.None && !data)
            {
                // A label's value is all later non-empty cells joined with spaces.
                string v = c.Length > 1 ? string.Join(" ", c.Skip(1).Where(x => x.Length > 0)) : "";
                switch (m)
                {
                    case Meta.Name: r.Name = v; break;
                    case Meta.Seam: r.Seam = v; break;
                    case Meta.Date: r.Date = v; break;
                    case Meta.Head: r.HeadGate = v; break;
                    case Meta.Tail: r.TailGate = v; break;
                    case Meta.Design:
                        // A zero or negative design length is ignored without an error; only
                        // non-numbers are reported.
                        if (Num(v, out double dz) && dz > 0) r.DesignLength = dz;
                        else if (v.Length > 0) r.Errors.Add($"Dòng {lineNo}: chiều dài thiết kế \"{v}\" không phải số.");
                        break;
                    case Meta.DistMode:
                        // One text sets both modes, for example "nghiêng, cộng dồn"; "le" must be
                        // a whole word so it is not found inside other words.
                        string kvm = Key(v);
                        if (kvm.Contains("bang")) r.SlopeDistance = false;
                        else if (kvm.Contains("nghieng")) r.SlopeDistance = true;
                        if (kvm.Contains("cong don")) r.Cumulative = true;
                        else if (kvm.Split(new[] { ' ', ',' }).Contains("le")) r.Cumulative = false;
                        break;
                    case Meta.HeightMode:
                        string ke = Key(v);
                        // The normal-height words are tested first, so text containing both
                        // phrasings selects normal.
                        if (ke.Contains("vuong goc") || ke.Contains("phap")) r.HeightNormal = true;
                        else if (ke.Contains("thang dung") || ke.Contains("dung")) r.HeightNormal = false;
                        break;
                }
                continue;
            }
            // Columns the header lacks map to -1 and read as blank, as do cells past the row's
            // end.
            string Get(int col) => map[col] < 0 || map[col] >= c.Length ? "" : c[map[col]];
            var row = new LongwallRow { Name = Get(0), Distance = Get(1), Floor = Get(2),
                Slope = Get(3), Height = Get(4), Note = Get(5) };
            // A non-numeric distance drops the row with an error; a blank one is kept for Compute
            // to judge.
            if (row.Distance.Length > 0 && !Num(row.Distance, out _))
            { r.Errors.Add($"Dòng {lineNo}: \"{string.Join(" | ", c)}\" — khoảng cách không phải số, bỏ qua."); continue; }
            r.Rows.Add(row);
        }
        return r;
    }

    private static int[] HeaderMap(string[] c)
    {
        var map = new[] { -1, -1, -1, -1, -1, -1 };
        for (int i = 0; i < c.Length; i++)
        {
            string k = Key(c[i]);
            // Tests run in order and the leftmost column passing a slot's test wins it: "Tên | KC
            // | Cos | Góc | Chiều dày | Ghi chú" maps to slots 0 to 5 in that order.
            int col = k.StartsWith("ten", StringComparison.Ordinal) || k == "diem" ? 0
                : k.Contains("ghi chu") ? 5
                : k.Contains("chieu cao") || k.Contains("chieu day") || k.Contains("khau") ? 4
                : k.Contains("khoang cach") || k == "kc" || k.StartsWith("kc ", StringComparison.Ordinal) ? 1
                : k.Contains("goc") || k.Contains("do doc") ? 3
                : k.Contains("cao do") || k.Contains("cos") || k.Contains("nen") ? 2
                : -1;
            if (col >= 0 && map[col] < 0) map[col] = i;
        }
        return map;
    }

    public static string[] SplitLine(string line)
    {
        string t = line.TrimEnd('\r');
        // Comment lines stay one cell so FromRows skips them.
        if (t.TrimStart().StartsWith("#", StringComparison.Ordinal)) return new[] { t.Trim() };
        // Dòng "nhãn: giá trị" của phần đầu sổ tách làm hai ô.
        int colon = t.IndexOf(':');
        // Only a recognised label before the first colon splits the line, so data rows with a
        // colon in the note fall through to the other separators.
        if (colon > 0 && MetaOf(t.Substring(0, colon)) != Meta.None)
            return new[] { t.Substring(0, colon).Trim(), t.Substring(colon + 1).Trim() };
        // The first separator present wins, in the order tab, semicolon, comma, so a comma inside
        // a tab-separated line stays in its cell. Commas that only sit between digits inside
        // space-separated cells are decimal marks, so such a line splits on spaces.
        if (t.Contains('\t')) return t.Split('\t');
        if (t.Contains(';')) return t.Split(';');
        if (t.Contains(',') && !RailProfile.DecimalCommas(t)) return t.Split(',');
        string[] ws = t.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
        // A space-separated header becomes a comment, so space-separated data keeps the default
        // column order.
        if (ws.Length > 0 && Key(ws[0]).StartsWith("ten", StringComparison.Ordinal))
            return new[] { "# " + t.Trim() };
        // With more than six words the first five are fields and the rest is joined as the note,
        // so notes may contain spaces.
        if (ws.Length > 6)
        {
            var list = new List<string>();
            list.AddRange(ws.Take(5));
            list.Add(string.Join(" ", ws.Skip(5)));
            return list.ToArray();
        }
        return ws;
    }
    public static LongwallImport ParseText(IEnumerable<string> lines) => FromRows(lines.Select(SplitLine));

    public static string ToText(LongwallFace f, LongwallSurvey s)
    {
        var sb = new StringBuilder();
        // Every label written here is one MetaOf recognises, and SplitLine cuts it at the colon,
        // so ParseText reads the text back into the same values.
        sb.AppendLine("# ZALDELIA CAD - số liệu đo trắc dọc lò chợ (gương chợ)");
        sb.AppendLine("Lò chợ: " + f.Name);
        if (f.Seam.Length > 0) sb.AppendLine("Vỉa: " + f.Seam);
        sb.AppendLine("Ngày đo: " + s.Date);
        if (f.HeadGate.Length > 0) sb.AppendLine("Lò đầu: " + f.HeadGate);
        if (f.TailGate.Length > 0) sb.AppendLine("Lò cuối: " + f.TailGate);
        if (f.DesignLength is double dz) sb.AppendLine("Chiều dài thiết kế: " + dz.ToString("0.###", Inv));
        sb.AppendLine("Khoảng cách: " + DistModeText(s));
        sb.AppendLine("Chiều cao: " + (s.HeightNormal ? "vuông góc vỉa" : "thẳng đứng"));
        sb.AppendLine(string.Join("\t", Header));
        foreach (var x in s.Rows.Where(x => !x.IsEmpty))
            sb.AppendLine(string.Join("\t", new[] { x.Name, x.Distance, x.Floor, x.Slope, x.Height, x.Note }.Select(x => x.Replace('\t', ' ').Trim())));
        return sb.ToString();
    }

    public static string DistModeText(LongwallSurvey s) =>
        (s.SlopeDistance ? "nghiêng" : "bằng") + ", " + (s.Cumulative ? "cộng dồn từ đầu chợ" : "lẻ từ điểm trước");

    public static void Apply(LongwallImport im, LongwallFace f, LongwallSurvey s)
    {
        // Blank or absent imported values leave the existing settings unchanged; rows are always
        // replaced.
        if (!string.IsNullOrWhiteSpace(im.Name)) f.Name = im.Name.Trim();
        if (!string.IsNullOrWhiteSpace(im.Seam)) f.Seam = im.Seam.Trim();
        if (!string.IsNullOrWhiteSpace(im.HeadGate)) f.HeadGate = im.HeadGate.Trim();
        if (!string.IsNullOrWhiteSpace(im.TailGate)) f.TailGate = im.TailGate.Trim();
        if (im.DesignLength is { } dz) f.DesignLength = dz;
        if (!string.IsNullOrWhiteSpace(im.Date)) s.Date = im.Date.Trim();
        if (im.SlopeDistance is { } sd) s.SlopeDistance = sd;
        if (im.Cumulative is { } cu) s.Cumulative = cu;
        if (im.HeightNormal is { } hn) s.HeightNormal = hn;
        // A new list keeps later changes to the import's list out of the survey; the row objects
        // themselves are shared.
        s.Rows = new List<LongwallRow>(im.Rows);
    }

    // ---------------- hình học ----------------

    /// <summary>Bước lưới 1-2-5 × 10ⁿ sao cho ≤ 10 khoảng; lớn hơn nữa thì 200.</summary>
    public static double AutoGridStep(double range)
    {
        // Returns the first step giving at most 10 intervals: 130 gives 20 (6.5 intervals), and
        // ranges above 1000 get 200.
        foreach (double g in new double[] { 1, 2, 5, 10, 20, 50, 100 })
            if (range / g <= 10) return g;
        return 200;
    }
}
