/*
 * Parses plain text from section drawings into a line name, an elevation value and a scale
 * denominator, and turns line names into keys and families. FitRuler tries each family's marks,
 * largest family first, and then all marks together. Fit searches point pairs for the line with
 * the most inliers, refines that line by least squares and snaps its slope. Stations groups
 * segments that share a family and a near-equal direction, numbers the groups by size, and
 * measures each segment's offset across its group's direction. The only shared state is read-only
 * patterns and the snap table, so calls do not depend on one another.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using Polyfills;

namespace DraneVik.Plugin.Features.Geology.Logic;

/// <summary>
/// Tường hiện trạng lấy từ chính tập bản vẽ kết quả (đồng bộ mặt 1:1
/// cả ngày lẫn chiều), tách khỏi COM/AutoCAD để kiểm thử được.
///
/// Nhận chuẩn đóng mặt của quy trình (src/drilling_logger.py
/// _odp_section_existing): tiêu đề "Mặt cắt địa chất TUYẾN …",
/// khổ/tỉ lệ "TỶ LỆ 1:… / KHỔ A…", cao độ:
///  - mốc trên cùng: "DƯƠNG LỊCH" cạnh ±h (như <c>±%%p5.25</c> giữ lại <c>5.25</c>);
///  - trục cao độ: nhãn số từng bước đều canh cùng x, đặt ĐỐI TƯƠNG vào
///    cạnh khổ;
///  - tọa độ mốc: MText gắn lỗ khoan đã đóng mặt (vạch + km + giá trị)
///    và Text/MText PHƯƠNG VỊ neo cuối tim gần nhất.
/// </summary>
public static class ExistingSection
{
    private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
    private static readonly Regex TitleRx = new(
        @"m[aặ]t\s*c[aắ]t\s*đ[iị]a\s*ch[aấ]t\s*tuy[eế]n\s*(.+)$",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
    /// <summary>
    /// The pattern is anchored, so a label with any text beyond an optional prefix and one number
    /// (dot or comma decimal) returns null.
    /// </summary>
    private static readonly Regex LevelRx = new(@"^(%%[pP]|±|[+\-])?\s*(\d+(?:[.,]\d+)?)$");

    /// <summary>
    /// Fit replaces a slope with one of these only when it is within 3% of it, so slopes far from
    /// the 1..10 range keep their raw value.
    /// </summary>
    private static readonly double[] Nice = new[] { 1d, 2d, 2.5d, 4d, 5d, 10d };

    private static readonly Regex Roman = new(@"^[IVX]+A?$");
    private static readonly Regex ScaleRx = new(
        @"t[ỷỉyi]?\s*l[ệeê]?\s*:?\s*1\s*[:/]\s*([\d.,\s]+)",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

    /// <summary>Tên tuyến trong tiêu đề (auto ghi "Tuyến ...", đoạn cũ "TUYẾN ...").</summary>
    public static string? TitleName(string plain)
    {
        var m = TitleRx.Match(plain.Trim());
        // Returns null both when no title matches and when the name part is blank after trimming.
        return m.Success && m.Groups[1].Value.Trim().Length > 0 ? m.Groups[1].Value.Trim() : null;
    }

    /// <summary>Đọc giá trị cao độ của nhãn (kể cả %%p5.25), - cho số âm.</summary>
    public static double? Level(string s)
    {
        var m = LevelRx.Match(s.Trim());
        if (!m.Success)
        {
            return null;
        }
        // A comma becomes a dot so invariant parsing reads both, e.g. "-3,5" gives 3.5 and then
        // -3.5; only a bare minus negates, while "+", "±" and the %%p prefix stay positive.
        var v = double.Parse(m.Groups[2].Value.Replace(',', '.'), Inv);
        return m.Groups[1].Value == "-" ? -v : v;
    }

    /// <summary>Mẫu số tý lệ <c>TỶ LỆ 1:…</c> / <c>TL 1:…</c>, ngoài 100..100000
    /// là nhiễu (1:50 mục, 1:20 biên bản…).</summary>
    public static double? Scale(string plain)
    {
        var m = ScaleRx.Match(plain);
        if (!m.Success)
        {
            return null;
        }
        // Separators are stripped before parsing, so "1:1.000" and "1: 1 000" both give 1000; a
        // value outside 100..100000, such as 50 from "1:50", gives null.
        var digits = Regex.Replace(m.Groups[1].Value, @"[\s.,]", "");
        return double.TryParse(digits, NumberStyles.Integer, Inv, out var d)
            && d >= 100 && d <= 100000 ? d : null;
    }

    /// <summary>Khóa tên tuyến: bỏ tiền tố "Tuyến/TUYẾN", làm sạch khoảng trắng,
    /// duy nhất hóa "KA1 – KA1'" thành "KA1" đúng kiểu xem mặt cắt.</summary>
    public static string LineKey(string name)
    {
        var key = name.ToUpperInvariant()
            .Replace("TUYẾN", "")
            .Replace("TUYEN", "");
        key = Regex.Replace(key, @"\s+", "");
        // Once spaces are gone, a leading T with an optional dot is dropped, so "T.KA1" becomes
        // "KA1".
        key = Regex.Replace(key, @"^T\.?", "");
        // The backreference collapses X-X or X-X' to X, e.g. "Tuyến KA1 - KA1'" becomes "KA1-KA1'"
        // and then "KA1"; other keys are returned as built.
        var m = Regex.Match(key, @"^(.+)-\1'?$");
        return m.Success ? m.Groups[1].Value : key;
    }

    /// <summary>Họ bố trí theo tên tuyến — trùng HỆT cách xếp của
    /// _odp_section_existing: "Tuyến KA01" → "KA" (ranh giới RẮN số 0 tách khỏi
    /// số sau), hậu tố vạch qua chữ số bỏ qua, "KV1–KV2" → "KV", số La Mã trơ
    /// "XIII" thành "La Mã" (trước khi bỏ dấu cách, tránh "IXI").</summary>
    public static string Family(string key)
    {
        if (Roman.IsMatch(key))
        {
            return "La Mã";                     // trước khi bỏ dấu cách!
        }
        // Takes the leading letters before a digit, allowing one dot between them: "KA01" and
        // "KA.0" give "KA", and "KV1" gives "KV"; a key with no digit after its letters, such as
        // "KA", is its own family.
        var m = Regex.Match(key, @"^([A-Z]+)\.?\d");
        return m.Success ? m.Groups[1].Value : key;
    }

    /// <summary>Khớp vạch thước cao độ: soi độ dốc các nhãn theo x
    /// rồi làm tròn về 1/2/2.5/4/5/10 nếu lệch không quá 3%.</summary>
    /// <param name="marks">Nhãn cao độ (x, giá trị, họ).</param>
    /// <param name="tol">Dung sai giá trị để nhận một nhãn vào đường khớp.</param>
    public static RulerFit? FitRuler(
        IReadOnlyList<(double x, double z, string fam)> marks, double tol)
    {
        // Ties in group size keep first-appearance order because OrderByDescending is stable; the
        // full list comes last as a fallback.
        var families = marks
            .GroupBy(m => m.fam)
            .OrderByDescending(g => g.Count())
            .Select(g => g.ToList())
            .Append(marks.ToList());       // toàn bộ (độ dốc như nhau)
        // The first set that fits wins; sets with fewer than three marks are skipped because Fit
        // could not accept them anyway.
        foreach (var pts in families.Where(f => f.Count >= 3))
        {
            var fit = Fit(pts, tol);
            if (fit is not null)
            {
                return fit;
            }
        }
        return null;
    }

    private static RulerFit? Fit(
        List<(double x, double z, string fam)> pts, double tol)
    {
        // Only the first 80 points seed pairs, which caps the search at 3160 pairs, but inliers
        // are still counted over all points.
        var cand = pts.Count > 80 ? pts.Take(80).ToList() : pts;
        List<(double x, double z, string fam)>? best = null;
        for (var i = 0; i < cand.Count; i++)
        {
            for (var j = i + 1; j < cand.Count; j++)
            {
                var dx = cand[j].x - cand[i].x;
                if (Math.Abs(dx) < 1e-9)
                {
                    continue;
                }
                var a = (cand[j].z - cand[i].z) / dx;     // K'=1/Scale > 0
                if (a <= 0)
                {
                    continue;
                }
                var b = cand[i].z - a * cand[i].x;
                var inl = pts.Where(p =>
                    Math.Abs(p.z - (b + a * p.x)) <= tol).ToList();
                // A strictly larger count is required, so on a tie the earliest pair is kept.
                if (best is null || inl.Count > best.Count)
                {
                    best = inl;
                }
            }
        }
        // The distinct-x check also keeps sxx below from being zero.
        if (best is null || best.Count < 3 || best.Select(p => p.x).Distinct().Count() < 2)
        {
            return null;          // ≥3 cọc (dốc có thể ra từ 2), ≥2 cọc phân biệt
        }
        var mx = best.Average(p => p.x);
        var mz = best.Average(p => p.z);
        var sxx = best.Sum(p => (p.x - mx) * (p.x - mx));
        var sxz = best.Sum(p => (p.x - mx) * (p.z - mz));
        // Least-squares slope over the inliers only, e.g. (0,0), (1,1.01), (2,1.98) give sxx 2 and
        // sxz 1.98, so kk is 0.99.
        var kk = sxz / sxx;
        var raw = kk;
        if (kk <= 0)
        {
            return null;
        }
        // 0.99 is within 3% of 1, so K becomes 1 and RawK keeps 0.99; 1.2 is 20% from its nearest
        // value and stays unsnapped.
        var near = Nice.OrderBy(n => Math.Abs(kk / n - 1)).First();
        if (Math.Abs(kk / near - 1) <= 0.03)
        {
            kk = near;
        }
        // The intercept is recomputed for the possibly snapped slope as the mean of z - K·x, and
        // the RMS is measured against that line.
        var aa = best.Average(p => p.z - kk * p.x);
        var rms = Math.Sqrt(best.Average(p =>
            Math.Pow(p.z - (aa + kk * p.x), 2)));
        var dominant = best.GroupBy(p => p.fam)
            .OrderByDescending(g => g.Count()).First().Key;
        // The inliers' smallest and largest x fill the MinZ and MaxZ positions; the family most
        // common among the inliers becomes Layer.
        return new RulerFit(aa, kk, best.Count, rms,
            best.Min(p => p.x), best.Max(p => p.x), dominant)
        { RawK = raw }
;
    }

    /// <summary>
    /// Returns one entry per segment in input order: a 1-based group number, the midpoint offset
    /// from the group's lowest offset, and the group direction in degrees; a non-null families list
    /// needs an entry for every segment index.
    /// </summary>
    public static List<(int interval, double chainage, double dirDeg)> Stations(
        IReadOnlyList<((double x, double y) a, (double x, double y) b)> lines,
        double angleTol = 15, IReadOnlyList<string>? families = null)
    {
        static double Ang(((double x, double y) a, (double x, double y) b) l)
        {
            // Folds the angle into [0, 180) so a segment and its reverse agree, e.g. -135 % 180 is
            // -135 and becomes 45.
            var d = Math.Atan2(l.b.y - l.a.y, l.b.x - l.a.x) * 180 / Math.PI % 180;
            return d < 0 ? d + 180 : d;
        }

        // The result is the gap on a 180° circle, so 175° and 5° are 10° apart.
        static double AngDiff(double a, double b)
        {
            var d = Math.Abs(a - b) % 180;
            return Math.Min(d, 180 - d);
        }

        var dir = lines.Select(Ang).ToList();
        // Gom vạch song song THEO CÙNG HỌ tên (KV1–KV2 và KV2–KV3 dù lệch
        // ~0.9° do quanh co vẫn thành một nhánh); tên khác họ giữ riêng dù
        // song song. Họ lấy theo bảng, ngữ nghĩa tên:
        //  - "KA0.0"/"KA"/"KA 1.5" → họ "KA" (số sau ranh giới RẮN = khoảng
        //    cọc, số 0 tách khỏi số sau — "Tuyến KA01" ≠ "Tuyến KA1");
        //  - khứ vạch qua chữ số "KA.0" → họ "KA";
        //  - gộp CHỈ nhãn-một-chữ-số "K0-K1" → "K" (K0…K7+ là khoảng cọc
        //    CŨNG trên một tuyến);
        //  - số La Mã trơn XIII…: khoảng cọc, họ "La Mã".
        var groups = new List<List<int>>();  // index vạch
        var gDir = new List<double>();       // hướng TB của nhóm
        // Segments are taken in ascending angle; each one joins the first group whose first member
        // has its family and whose mean direction is within angleTol.
        foreach (var i in Enumerable.Range(0, lines.Count)
                                    .OrderBy(i => dir[i]))
        {
            var fam = families?[i] ?? "";
            var g = Enumerable.Range(0, groups.Count).FirstOrDefault(k =>
                (families?[groups[k][0]] ?? "") == fam &&
                AngDiff(gDir[k], dir[i]) <= angleTol, -1);
            if (g < 0)
            {
                groups.Add(new List<int> { i });    // họ riêng
                gDir.Add(dir[i]);
            }
            else
            {
                groups[g].Add(i);
                // The mean uses doubled angles, so 179° and 1° average to 0° rather than 90°.
                var sc = groups[g].Sum(k => Math.Cos(2 * dir[k] * Math.PI / 180));
                var ss = groups[g].Sum(k => Math.Sin(2 * dir[k] * Math.PI / 180));
                var m = Math.Atan2(ss, sc) * 90 / Math.PI;   // gộp vòng tròn kép
                gDir[g] = m < 0 ? m + 180 : m;
            }
        }
        // The group with the most segments becomes interval 1, and ties are ordered by direction.
        var drawn = Enumerable.Range(0, groups.Count)
                              .OrderByDescending(g => groups[g].Count)
                              .ThenBy(g => gDir[g])
                              .ToList();

        var result = new (int, double, double)[lines.Count];
        for (var k = 0; k < drawn.Count; k++)
        {
            var g = drawn[k];
            var a = gDir[g] * Math.PI / 180;
            double nx = -Math.Sin(a), ny = Math.Cos(a);
            // The normal is turned to point toward +x, or +y for a 0° group, so offsets grow the
            // same way in every group.
            if (nx < -1e-9 || (Math.Abs(nx) <= 1e-9 && ny < 0))
            {
                nx = -nx;
                ny = -ny;
            }
            // For a 90° group the normal is (1, 0), so midpoints at x = 100 and x = 150 get
            // chainages 0 and 50.
            var pos = groups[g].ToDictionary(
                i => i,
                i => ((lines[i].a.x + lines[i].b.x) / 2) * nx +
                     ((lines[i].a.y + lines[i].b.y) / 2) * ny);
            var s0 = pos.Values.Min();
            foreach (var kv in pos)
            {
                result[kv.Key] = (k + 1, kv.Value - s0, gDir[g]);
            }
        }
        return result.ToList();
    }
}
