/*
 * Turns pasted peg text into a checked longitudinal profile. Split and FromCells read the cells
 * into pegs. Compute then works out each peg's chainage and drops pegs that are out of order. It
 * builds rail, drain and floor segments between consecutive pegs that carry a level, and marks
 * rail grades outside the set band and drains that are reversed, flat or too shallow for the flow
 * direction. All results go into one RailResult, and each segment's From and To are indices into
 * its Stations. SuggestDesign fits a grade to those stations, and Write emits pegs in the column
 * order FromCells reads.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using Polyfills;

namespace DraneVik.Plugin.Features.Survey.Logic;

/// <summary>Bình đồ – mặt cắt dọc + đường ray trong lò vận tải đường ray (hầm mỏ):
/// cọc theo chiều lý trình, đỉnh ray + mặt cống + nền, độ dốc GIỮA 2 CỌC
/// (‰ = Δh / khoảng cách × 1000).
///
/// Dải kiểm (ray min/max, dốc cống tối thiểu) là NGƯỠNG THIẾT LẬP. Mọi trị phải đối chiếu
/// hộ chiếu đào lò / thiết kế được duyệt của công trình đang thi công.</summary>
public static class RailProfile
{
    /// <summary>
    /// Header order matches the cell indices FromCells reads and Write emits: 0 name, 1 chainage, 2
    /// odd distance, 3 rail, 4 drain, 5 floor, 6 note. All three must change together.
    /// </summary>
    public static readonly string[] Columns = new[]
    { "Tên cọc", "Lý trình (m)", "KC lẻ (m)", "Cao độ đỉnh ray (m)", "Cao độ mặt cống (m)",
      "Cao độ nền (m)", "Ghi chú" };

    private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

    /// <summary>
    /// Tolerance in ‰ applied on the outer side of each grade limit, so with RailMin 3 a grade of
    /// 2.96‰ passes and 2.9‰ is flagged. AutoGridStep also uses it as its smallest step.
    /// </summary>
    public const double GradeEps = 0.05;

    /// <summary>Tính mặt cắt dọc + kiểm ray + mặt cống. err: dòng không tính được.</summary>
    public static RailResult Compute(IReadOnlyList<RailPeg> pegs, RailSettings set,
        double? designStart, IReadOnlyList<(double, double)> designGrades, List<string> err)
    {
        var res = new RailResult();
        // cur is the chainage of the last accepted station, so a Step is added to that, never to a
        // rejected peg.
        double cur = 0;
        for (int i = 0; i < pegs.Count; i++)
        {
            var p = pegs[i];
            double l;
            // Chainage is taken in this order: an explicit value, then 0 for the first row, then
            // the previous accepted chainage plus Step. Rows (0), (step 20), (chain 50) give 0, 20
            // and 50, and a first row with only a Step still starts at 0.
            if (p.Chain != null)
                l = p.Chain.Value;
            else if (i == 0)
                l = 0;
            else if (p.Step != null)
                l = cur + p.Step.Value;
            else
            { err.Add($"Cọc {Label(p, i)}: thiếu lý trình và khoảng cách lẻ."); continue; }

            // Only strictly increasing chainage is kept (margin 1e-6 m), so every segment built
            // later has a positive length. A duplicate or backward peg is reported and skipped
            // rather than reordered.
            if (res.Stations.Count > 0 && l <= cur + 1e-6)
            {
                err.Add($"Cọc {Label(p, i)}: lý trình {l.ToString("0.###", Inv)} không lớn hơn cọc trước " +
                        $"({cur.ToString("0.###", Inv)}) — cọc phải xếp theo chiều lý trình tăng.");
                continue;
            }
            // Step is recomputed from accepted chainages, so the example above stores 0, 20 and
            // 30.
            res.Stations.Add(new RailStation
            {
                Peg = p, Chain = l,
                Step = res.Stations.Count > 0 ? l - cur : 0,
            });
            cur = l;
        }
        // The steps below read Stations[0], so an empty list must return here.
        if (res.Stations.Count == 0) return res;

        // ── tuyến thiết kế dựng theo chiều dài, quy đổi cho mỗi cọc
        if (designStart is { } s0)
        {
            // Design break chainages are shifted to distance from the first station, and breaks
            // before it are clamped to 0. Each station then passes its own distance to
            // LongProfile.DesignAt.
            double cs = res.Stations[0].Chain;
            var grades = designGrades.Select(g => (Math.Max(0, g.Item1 - cs), g.Item2)).ToList();
            foreach (var s in res.Stations)
                s.Design = LongProfile.DesignAt(s0, grades, s.Chain - cs);
        }

        // ── đoạn: ray / cống / nền — độ dốc GIỮA 2 CỌC, không phụ thuộc chiều nhập
        foreach (var line in new[] { RailLine.Rail, RailLine.Drain, RailLine.Floor })
            res.Segments.AddRange(Segments(res.Stations, line));

        // ── ray: giữa 2 cọc RailMin ≤ |i| ≤ RailMax (thiết lập)
        if (set.CheckRail)
            foreach (var s in res.Of(RailLine.Rail))
            {
                // The band is checked on the absolute grade, so it applies to rising and falling
                // track alike. With limits 3–5‰, a grade of −6‰ is flagged as above the maximum.
                double ai = Math.Abs(s.Grade);
                if (ai < set.RailMin - GradeEps)
                    Flag(res, s, $"độ dốc ray {Fmt(s.Grade)}‰ nhỏ hơn {Fmt(set.RailMin)}‰");
                else if (ai > set.RailMax + GradeEps)
                    Flag(res, s, $"độ dốc ray {Fmt(s.Grade)}‰ lớn hơn {Fmt(set.RailMax)}‰");
            }

        // ── mặt cống: giữa 2 cọc, chiều dốc so nước chảy.
        // Thiết lập chiều chảy → dùng chiều đó; không thiết lập → suy chiều chảy từ
        // mặt cống đầu→cuối.
        res.Flow = set.DrainFlow != 0 ? Math.Sign(set.DrainFlow) : AutoFlow(res);
        // Flow is +1 toward the last peg and −1 toward the first. It comes from the sign of
        // DrainFlow, or from AutoFlow when DrainFlow is 0. With 0, no drain segment is judged, and
        // only a general issue is raised if drain levels exist.
        if (res.Flow != 0)
        {
            foreach (var s in res.Of(RailLine.Drain))
            {
                // With flow +1, a drain falling 2‰ along the chainage has grade −2 and along +2.
                // Below −GradeEps is reversed and up to GradeEps is flat. Only then is a positive
                // DrainMin applied, so DrainMin 3 flags along 2.
                double along = -s.Grade * res.Flow;          // ‰ theo chiều nước chảy
                if (along < -GradeEps)
                    Flag(res, s, $"cống dốc ngược {Fmt(Math.Abs(s.Grade))}‰ — nước không chảy về " +
                                 $"{(res.Flow > 0 ? "cọc cuối" : "cọc đầu")}");
                else if (along <= GradeEps)
                    Flag(res, s, "cống bằng (0‰) — nước đọng");
                else if (set.DrainMin > 0 && along < set.DrainMin - GradeEps)
                    Flag(res, s, $"cống dốc {Fmt(along)}‰ nhỏ hơn {Fmt(set.DrainMin)}‰");
            }
        }
        else if (res.Of(RailLine.Drain).Any())
            res.Issues.Add("Cao độ mặt cống đầu – cuối bằng nhau: không xác định được chiều nước chảy " +
                           "— chọn chiều chảy trong thẻ Thiết kế & kiểm tra.");

        // ── mặt cống không được vượt đỉnh ray — cống CAO HƠN ray là lỗi số liệu.
        foreach (var s in res.Stations)
            if (s.Peg.Rail is { } r && s.Peg.Drain is { } d && d > r)
                res.Issues.Add($"Cọc {s.Name}: mặt cống cao hơn đỉnh ray " +
                               $"({Fmt3(d)} > {Fmt3(r)}) — kiểm tra lại số liệu.");

        return res;
    }

    /// <summary>
    /// From and To index res.Stations, so only segments built by Segments over that same list may
    /// be passed here.
    /// </summary>
    private static void Flag(RailResult res, RailSegment s, string msg)
    {
        s.Bad = true;
        s.Message = msg;
        res.Issues.Add($"Đoạn {res.Stations[s.From].Name} – {res.Stations[s.To].Name}: {msg}.");
    }

    /// <summary>Chiều nước chảy suy từ cao độ mặt cống đầu → cuối: 1 = từ cọc đầu sang
    /// cuối, −1 = ngược lại, 0 = không xác định được.</summary>
    public static int AutoFlow(RailResult res)
    {
        // Only the first and last drain levels decide, so dips in between do not count. A drop
        // toward the end gives +1, and a difference under 1e-6 m or fewer than two drain levels
        // gives 0.
        var drains = res.Stations.Where(s => s.Peg.Drain != null).ToList();
        if (drains.Count < 2) return 0;
        double diff = drains[^1].Peg.Drain!.Value - drains[0].Peg.Drain!.Value;
        if (Math.Abs(diff) < 1e-6) return 0;
        return diff < 0 ? +1 : -1;
    }

    /// <summary>Đoạn nối cọc đặt cao độ của làn <paramref name="l"/>, xếp theo chiều
    /// lý trình, độ dốc đo giữa 2 CỌC.</summary>
    public static IEnumerable<RailSegment> Segments(IReadOnlyList<RailStation> sts, RailLine l)
    {
        // Stations without a level on this line are skipped, so a segment spans the gap. Rail
        // 100.000 at 0 m and 100.150 at 50 m give Length 50 and Grade 0.15 / 50 × 1000 = 3‰. The
        // sequence is built only when enumerated.
        int prev = -1;
        for (int i = 0; i < sts.Count; i++)
        {
            if (Value(sts[i].Peg, l) is not { } v) continue;
            if (prev >= 0)
            {
                // A distance of 1e-9 m or less gives grade 0 instead of dividing. Compute's
                // ordering never produces one, but other callers might.
                double dist = sts[i].Chain - sts[prev].Chain;
                yield return new RailSegment
                {
                    Line = l, From = prev, To = i, Length = dist,
                    Grade = dist > 1e-9 ? (v - Value(sts[prev].Peg, l)!.Value) / dist * 1000 : 0,
                };
            }
            // prev only moves to stations that have a value, which is why the previous level is
            // read without a null check.
            prev = i;
        }
    }

    /// <summary>
    /// Every line other than Rail and Drain reads the floor level.
    /// </summary>
    public static double? Value(RailPeg p, RailLine l) => l switch
    {
        RailLine.Rail => p.Rail,
        RailLine.Drain => p.Drain,
        _ => p.Floor
    };

    /// <summary>Gợi ý đoạn dốc tuyến thiết kế (‰): hồi quy tuyến tính cao độ đỉnh ray theo
    /// lý trình (đã trừ cọc đầu), làm tròn 0.1‰. Dốc hồi quy vượt dải ray
    /// min/max thì chốt lại ở biên gần nhất. Cao độ đầu tuyến lấy từ hồi quy.
    /// Null nếu ít hơn 2 cọc ray.</summary>
    public static (double H, double Grade)? SuggestDesign(IReadOnlyList<RailStation> sts, RailSettings set)
    {
        // Distances are measured from sts[0] even if it has no rail level, and H refers to that
        // chainage.
        var pts = sts.Where(s => s.Peg.Rail != null)
            .Select(s => (s.Chain - sts[0].Chain, s.Peg.Rail!.Value)).ToList();
        if (pts.Count < 2) return null;
        double mx = pts.Average(p => p.Item1), my = pts.Average(p => p.Item2);
        double den = pts.Sum(p => (p.Item1 - mx) * (p.Item1 - mx));
        // A near-zero spread means every rail level sits at one chainage, so no slope can be
        // fitted.
        if (den < 1e-12) return null;
        // This is the least-squares slope in m/m, scaled to ‰. For (0, 100.000) and (100,
        // 100.300): mx 50, my 100.15, den 5000, numerator 15, so g = 3‰.
        double g = pts.Sum(p => (p.Item1 - mx) * (p.Item2 - my)) / den * 1000;
        if (set.CheckRail && set.RailMax >= set.RailMin)
        {
            // The sign is kept and only the magnitude is clamped. A fitted 0 counts as positive,
            // so it becomes +RailMin.
            double ag = Math.Abs(g), sgn = g < 0 ? -1 : 1;
            if (ag < set.RailMin) g = sgn * set.RailMin;
            else if (ag > set.RailMax) g = sgn * set.RailMax;
        }
        g = Math.Round(g, 1);
        // H uses the rounded grade so the line still passes through the mean point. In the
        // example, 100.15 − 0.003 × 50 = 100.000.
        return (Math.Round(my - g / 1000 * mx, 3), g);
    }

    // ════════════════════════════ Nhập dữ liệu

    /// <summary>Tách khối văn bản thành dòng ô. Tự nhận dấu tách (tab mặc định từ Excel,
    /// ,  ;  hoặc khoảng trắng); bỏ dòng trống/chú thích.</summary>
    public static List<string[]> Split(string text)
    {
        var rows = new List<string[]>();
        foreach (var raw in text.Replace("\r", "").Split('\n'))
        {
            var line = raw.TrimEnd();
            var t = line.TrimStart();
            if (line.Trim().Length == 0 || t.StartsWith("#") || t.StartsWith("//") ||
                line.StartsWith("sep=")) continue;
            // Each line picks its own delimiter in the order tab, semicolon, comma, then runs of
            // spaces, so a line with any tab splits only on tabs. Commas that only sit between
            // digits inside space-separated cells are decimal marks, so such a line splits on spaces.
            string[] c = line.Contains('\t') ? TextSplit.SplitTrim(line, '\t', false)
                       : line.Contains(';') ? TextSplit.SplitTrim(line, ';', false)
                       : line.Contains(',') && !DecimalCommas(line) ? TextSplit.SplitTrim(line, ',', false)
                       : line.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            rows.Add(c);
        }
        return rows;
    }

    internal static bool DecimalCommas(string line)
    {
        var parts = line.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
        return parts.Length > 1 && parts.All(p =>
        {
            int k = p.IndexOf(',');
            return k < 0 || (p.LastIndexOf(',') == k && k > 0 && k < p.Length - 1 &&
                             char.IsDigit(p[k - 1]) && char.IsDigit(p[k + 1]));
        });
    }

    /// <summary>Đọc các dòng ô thành danh sách cọc; <paramref name="err"/> nhận các dòng
    /// không đọc được.</summary>
    public static List<RailPeg> FromCells(IEnumerable<string[]> rows, List<string> err)
    {
        var pegs = new List<RailPeg>();
        // n also counts blank rows, so messages cite the position in the pasted block.
        int n = 0;
        foreach (var raw in rows)
        {
            n++;
            var c = raw;
            if (c.All(x => x.Trim().Length == 0)) continue;
            // A row counts as data only if one of columns 1–5 parses as a number. Text rows before
            // the first peg are silently treated as headers, and later ones are reported.
            if (!Enumerable.Range(1, 5).Any(Num))
            {
                if (pegs.Count == 0) continue;
                err.Add($"Dòng {n}: không có số liệu ({string.Join(" ", c)}).");
                continue;
            }
            var p = new RailPeg { Name = S(0), Note = S(6) };
            // One bad cell drops the whole peg. Every cell is still read, so all faults on the row
            // get reported.
            bool bad = false;
            p.Chain = NumAt(1, "lý trình");
            p.Step = NumAt(2, "khoảng cách lẻ");
            p.Rail = NumAt(3, "cao độ đỉnh ray");
            p.Drain = NumAt(4, "cao độ mặt cống");
            p.Floor = NumAt(5, "cao độ nền");
            // Unnamed pegs get their 1-based position among kept pegs in two digits, e.g. "03".
            if (p.Name.Length == 0) p.Name = (pegs.Count + 1).ToString("00", Inv);
            if (!bad) pegs.Add(p);

            string S(int i) => i < c.Length ? c[i].Trim() : "";
            bool Num(int i) => TryNum(S(i), out _);
            double? NumAt(int i, string what)
            {
                var t = S(i);
                // Empty and "-" both mean no level at this peg. Only column 1 accepts the K form.
                if (t.Length == 0 || t == "-") return null;
                if (i == 1 && TryChain(t, out var ch)) return ch;
                if (TryNum(t, out var v)) return v;
                err.Add($"Dòng {n} ({p.Name}): {what} \"{t}\" không phải số.");
                bad = true;
                return null;
            }
        }
        return pegs;
    }

    /// <summary>Tách khối văn bản thành danh sách cọc.</summary>
    public static List<RailPeg> Parse(string text, List<string> err) => FromCells(Split(text), err);

    /// <summary>Ô lý trình dạng <c>K0+500</c> / <c>K0+500.000</c> / số thường →
    /// mét: “K1+10.5” = 1010.5 m. Không khớp thì rơi về số thường.</summary>
    public static bool TryChain(string s, out double v)
    {
        // Leading K, k, M and m and spaces are stripped, and the text is split at the first plus
        // sign after position 0. "K0+565.174" gives 565.174. Any mismatch falls back to TryNum on
        // the original text.
        var t = s.Trim().TrimStart('K', 'k', 'M', 'm', ' ');
        int plus = t.IndexOf('+');
        if (plus > 0 && TryNum(t[..plus], out double km) && TryNum(t[(plus + 1)..], out double m))
        { v = km * 1000 + m; return true; }                 // “K0+565.174” = 565.174 m
        return TryNum(s, out v);
    }

    public static bool TryNum(string s, out double v)
    {
        // Spaces are dropped, so "1 234.5" gives 1234.5. By the comma rule, "12,5" gives 12.5,
        // "1,234" gives 1.234 and "1,234.5" gives 1234.5. The result must also pass
        // DoubleCompat.IsFinite.
        var t = s.Trim().Replace(" ", "");
        if (t.Length == 0) { v = 0; return false; }
        // Chỉ có dấu phẩy → phẩy thập phân; có cả dấu chấm → phẩy là nhóm ngàn.
        if (t.Contains(',') && !t.Contains('.'))
            t = t.Replace(',', '.');
        else t = t.Replace(",", "");
        return double.TryParse(t, NumberStyles.Float, Inv, out v) && DoubleCompat.IsFinite(v);
    }

    // ════════════════════════════ Xuất ra văn bản (khung dán lại)

    public static string Write(IEnumerable<RailPeg> pegs, char sep)
    {
        var sb = new StringBuilder();
        // The header has no numbers in columns 1–5, so FromCells skips it when the text is pasted
        // back. Pegs are written as entered, so a chainage derived from Step stays empty.
        sb.AppendLine(string.Join(sep.ToString(), Columns.Select(Esc)));
        foreach (var p in pegs)
            sb.AppendLine(string.Join(sep.ToString(), new[] { Esc(p.Name), N(p.Chain), N(p.Step), N(p.Rail),
                N(p.Drain), N(p.Floor), Esc(p.Note) }));
        return sb.ToString();

        // With a comma separator, a cell holding a comma or quote is quoted with its inner quotes
        // doubled. With other separators, the separator inside a cell becomes a space.
        string Esc(string s) => sep == ',' && (s.Contains(',') || s.Contains('"'))
            ? "\"" + s.Replace("\"", "\"\"") + "\"" : s.Replace(sep, ' ');
    }

    /// <summary>
    /// A null level becomes an empty cell, which FromCells reads back as missing.
    /// </summary>
    private static string N(double? v) => v is { } d ? d.ToString("0.###", Inv) : "";

    public static string Fmt(double v) => v.ToString("0.#", Inv);
    public static string Fmt3(double v) => v.ToString("0.000", Inv);

    /// <summary>“+0.5” hoặc “0.5”; 0 → “0.0”.</summary>
    public static string GradeText(double g, bool signed)
        => signed ? g.ToString("+0.0;-0.0;0.0", Inv) : Math.Abs(g).ToString("0.0", Inv);

    /// <summary>Độ lệch (m) ghi ra mm dạng +x / −x.</summary>
    public static string ShiftText(double m) => Math.Round(m * 1000).ToString("+0;-0;0", Inv);

    /// <summary>Bước lưới trục: bước nhỏ nhất (≥ minStep) để dải chia không quá 10 bước.</summary>
    public static double AutoGridStep(double range, double minStep = 0)
    {
        // Returns the first ascending step that splits the range into at most ten parts and is not
        // below minStep. Range 3 passes 0.05, 0.1, 0.2 and 0.25 and gets 0.5. If no step fits, 100
        // is returned.
        foreach (double s in new double[] { GradeEps, 0.1, 0.2, 0.25, 0.5, 1, 2, 5, 10, 20, 50 })
            if (range / s <= 10 && s >= minStep - 1e-9) return s;
        return 100;
    }

    /// <summary>Dòng căn cứ kiểm tra: dải dốc ray, chiều nước chảy và dốc cống tối thiểu.</summary>
    public static string Basis(RailSettings set, int flow)
    {
        string side = set.CheckRail
            ? $"độ dốc đỉnh ray {Fmt(set.RailMin)}‰ ≤ |i| ≤ {Fmt(set.RailMax)}‰ (thiết lập — đề xuất cho lò vận tải đường ray, theo hộ chiếu / thiết kế được duyệt)"
            : "không kiểm độ dốc ray";
        // Pass RailResult.Flow here. Positive means toward the last peg.
        string fl = flow > 0 ? "về phía cọc cuối" : flow < 0 ? "về phía cọc đầu" : "chưa xác định";
        // DrainMin is shown only when positive, just as Compute applies it only then.
        string drain = $"mặt cống: nước chảy {fl}" + (set.DrainMin > 0 ? $", i ≥ {Fmt(set.DrainMin)}‰" : ", không được bằng / dốc ngược");
        return $"Kiểm tra: {side}; {drain}. Đoạn tô đỏ = vi phạm. i = Δh / l × 1000 (‰).";
    }

    /// <summary>
    /// The fallback is the 1-based index in the peg list, not the line in the pasted text.
    /// </summary>
    private static string Label(RailPeg p, int i) => p.Name.Length > 0 ? p.Name : $"dòng {i + 1}";
}
