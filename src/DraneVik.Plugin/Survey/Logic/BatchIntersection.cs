/*
 * Turns field text into blocks of two known stations with their back-sight points plus measurement
 * lines, and computes one intersected point per measurement. ParseAll slices the text at BEGIN
 * lines and hands each slice to Block, which records bad lines as errors and throws only when
 * station points or measurements are missing. SolveAll runs Solve per block, adding each measured
 * angle to the station's back-sight azimuth, intersecting the two rays by Cramer's rule and
 * attaching geometry warnings instead of raising.
 */
using System.Globalization;
using DraneVik.Plugin.Core;

namespace DraneVik.Plugin.Features.Survey.Logic;

/// <summary>Một điểm giao hội đã tính.</summary>
/// <param name="H">Giá trị cột ④ của dòng đo, chỉ khi chọn dùng cột ④ làm cao độ.</param>
public sealed record IntersectionPoint(
    string Name, NE P, double? H, double Gamma,
    double DistA, double DistB, string Warning);

/// <summary>
/// Tính điểm giao hội thuận từ hai trạm đã biết.
///
/// Từ phương vị tới điểm định hướng và góc đo ở hai trạm
/// (cột góc D.MMSSss hoặc D.ddd):
///   α₁h = az(PA→Back₁) + góc₁ ; α₂h = az(PB→Back₂) + góc₂.
///   a, b = Cramer từ PA + a·d(α₁h) = PB + b·d(α₂h).
///   a &lt; 0 hoặc b &lt; 0 = giao phía sau trạm → ghi cảnh báo.
///   Góc giao hội γ = |hiệu(az(P→A) − az(P→B))|; γ &lt; 30° hoặc &gt; 150° ghi cảnh báo.
///
/// Hai tia song song = trả điểm kèm cảnh báo, không tung ngoại lệ.
/// </summary>
public static class BatchIntersection
{
    /// <summary>
    /// Invariant culture keeps D.MM.SS parsing in Angle independent of the machine's number format.
    /// </summary>
    private static readonly System.Globalization.CultureInfo Inv = System.Globalization.CultureInfo.InvariantCulture;

    /// <summary>Tách theo dòng <c>BEGIN</c>; không có BEGIN thì cả tệp là một khối.</summary>
    public static List<IntersectionFile> ParseAll(string text)
    {
        // Bỏ dòng trống nhưng giữ số dòng gốc để báo lỗi.
        var lines = text.Replace("\r", "").Split('\n').Select((l, i) => (Text: l.Trim(), Line: i + 1))
            .Where(x => x.Text.Length > 0).ToList();
        // These are positions in the filtered non-blank list, not file line numbers, so Skip/Take
        // below slice that list directly.
        var begins = lines.Select((t, i) => (i, t.Text))
            .Where(t => t.Text.Equals("BEGIN", StringComparison.OrdinalIgnoreCase))
            .Select(t => t.i).ToList();
        // Without BEGIN, oldFormat is false, so no three-number line after the station points is
        // skipped.
        if (begins.Count == 0) return [Block(lines, oldFormat: false)];

        var result = new List<IntersectionFile>();
        for (var k = 0; k < begins.Count; k++)
        {
            var end = k + 1 < begins.Count ? begins[k + 1] : lines.Count;
            // Each slice starts after its BEGIN and stops before the next one; text before the
            // first BEGIN is dropped, and two BEGIN lines in a row give an empty slice that Block
            // rejects.
            result.Add(Block(lines.Skip(begins[k] + 1).Take(end - begins[k] - 1).ToList(), oldFormat: true));
        }
        return result;
    }

    /// <summary>Khối đầu tiên của tệp.</summary>
    public static IntersectionFile Parse(string text) => ParseAll(text)[0];

    /// <summary>
    /// Một khối: 4 dòng điểm gốc (trạm A, định hướng A, trạm B, định hướng B), sau đó các dòng đo
    /// «tên, góc A, góc B[, cột ④]». Ở khối có BEGIN, một dòng chỉ gồm 3 số ngay sau điểm gốc được bỏ qua.
    /// </summary>
    private static IntersectionFile Block(List<(string Text, int Line)> lines, bool oldFormat)
    {
        var f = new IntersectionFile();
        var idx = 0;
        var known = new List<(string Name, NE P, double? H)>();
        // Every line read here is consumed even when it fails, so a malformed point line becomes
        // an error and the next line is tried for the same slot.
        while (idx < lines.Count && known.Count < 4)
        {
            var c = Split(lines[idx].Text);
            idx++;
            if (c.Length >= 3 && Num(c[1], out var x) && Num(c[2], out var y))
            {
                double? h = c.Length > 3 && Num(c[3], out var hv) ? hv : null;
                known.Add((c[0], new NE(x, y), h));
            }
            else
                f.Errors.Add($"Dòng {lines[idx - 1].Line}: cần \"tên, X, Y, H\" của trạm / điểm định hướng.");
        }
        if (known.Count < 4)
            throw new ArgumentException("Tệp cần 4 dòng điểm gốc: trạm A, định hướng A, trạm B, định hướng B (mỗi dòng: tên, X, Y, H).");

        (f.A, f.PA, f.HA) = known[0];
        f.BackA = known[1].Name;
        f.PBackA = known[1].P;
        (f.B, f.PB, f.HB) = known[2];
        f.BackB = known[3].Name;
        f.PBackB = known[3].P;

        if (oldFormat && idx < lines.Count)
        {
            var head = Split(lines[idx].Text);
            // A line of exactly three numbers, each with at most one dot, is skipped once; D.MM.SS
            // angles carry two dots, so a measurement written that way is never taken for it.
            if (head.Length == 3 && head.All(v => Num(v, out _) && v.Count(ch => ch == '.') <= 1))
                idx++;
        }

        for (; idx < lines.Count; idx++)
        {
            var m = Split(lines[idx].Text);
            // Bad measurement lines are logged with their original line number and skipped, so the
            // remaining shots are still solved.
            if (m.Length < 3)
                f.Errors.Add($"Dòng {lines[idx].Line}: cần \"tên, góc A, góc B\".");
            else if (!Angle(m[1], out var angA, out _) || !Angle(m[2], out var angB, out _))
                f.Errors.Add($"Dòng {lines[idx].Line}: góc không đọc được.");
            else
            {
                double? col4 = m.Length > 3 && Num(m[3], out var q) ? q : null;
                f.Shots.Add(new IntersectionShot(m[0], angA, angB, col4, lines[idx].Line));
            }
        }

        // The reported line is the block's first non-blank line, the one right after BEGIN in a
        // BEGIN block.
        if (f.Shots.Count == 0)
            throw new ArgumentException($"Khối bắt đầu ở dòng {lines.FirstOrDefault().Line} không có dòng điểm đo nào (tên, góc A, góc B).");
        return f;
    }

    /// <summary>Giải mọi khối; khi có hơn một khối, tên điểm được thêm tiền tố số thứ tự khối.</summary>
    public static List<IntersectionPoint> SolveAll(IReadOnlyList<IntersectionFile> blocks,
        IntersectionColumn4 col4)
    {
        var result = new List<IntersectionPoint>();
        for (var k = 0; k < blocks.Count; k++)
        {
            // With several blocks the 1-based block number is prefixed, so P5 of the second block
            // becomes 2.P5.
            result.AddRange(Solve(blocks[k], col4)
                .Select(p => blocks.Count > 1 ? p with { Name = $"{k + 1}.{p.Name}" } : p));
        }
        return result;
    }

    /// <summary>Một khối → danh sách điểm giao, mỗi dòng đo một điểm.</summary>
    public static List<IntersectionPoint> Solve(IntersectionFile f, IntersectionColumn4 col4)
    {
        var az1 = SurveyMath.Azimuth(f.PA.Value, f.PBackA.Value);   // phương vị trạm 1 tới điểm định hướng
        var az2 = SurveyMath.Azimuth(f.PB.Value, f.PBackB.Value);   // phương vị trạm 2 tới điểm định hướng
        var result = new List<IntersectionPoint>();

        foreach (var s in f.Shots)
        {
            var dir1 = Logic.Angle.Norm360(az1 + s.AngleA);
            var dir2 = Logic.Angle.Norm360(az2 + s.AngleB);
            var du1 = Dir(dir1);
            var du2 = Dir(dir2);
            // For these unit vectors det equals sin(dir2 − dir1), so it is zero when the rays
            // point the same way or exactly opposite.
            var det = du1.N * du2.E - du1.E * du2.N;
            // A parallel pair still yields one row per shot, at PA with zero gamma and distances.
            if (Math.Abs(det) < 1e-12)
            { result.Add(new IntersectionPoint(s.Name, f.PA.Value, null, 0, 0, 0, "2 tia song song — không giao hội được")); continue; }

            // PA + a·du1 = PB + b·du2 : giải Cramer trên d = PB − PA
            var dst = f.PB.Value - f.PA.Value;
            // Because du1 and du2 are unit vectors, a and b are distances along the rays. Example
            // in (N,E): PA=(0,0), PB=(0,100), dir1=45°, dir2=315° give det=−1, a=b=70.71,
            // p=(50,50).
            var a = (dst.N * du2.E - dst.E * du2.N) / det;
            var b = (dst.N * du1.E - dst.E * du1.N) / det;
            var p = f.PA.Value + du1 * a;
            var warn = new List<string>();
            if (a < 0 || b < 0) warn.Add("giao phía sau trạm (kiểm lại chiều góc / điểm định hướng)");

            // Góc giao hội tính từ phương vị tại điểm giao.
            var gamma = GammaAtPoint(f.PA.Value, f.PB.Value, p);
            if (gamma < 30 || gamma > 150) warn.Add($"góc giao hội {gamma:0}° (nên 30° – 150°)");

            // Distances are stored as absolute values, so a behind-station point shows only
            // through its warning; H is filled only when column four is chosen as height.
            result.Add(new IntersectionPoint(s.Name, p,
                col4 is IntersectionColumn4.Height ? s.Col4 : null,
                gamma, Math.Abs(a), Math.Abs(b), string.Join("; ", warn)));
        }
        return result;
    }

    /// <summary>Góc giao hội γ tại P: |hiệu(phương vị P→A − P→B)|, ∈[0,180].</summary>
    public static double GammaAtPoint(NE a, NE b, NE p)
        => Math.Abs(Logic.Angle.Norm180(SurveyMath.Azimuth(p, a) - SurveyMath.Azimuth(p, b)));

    private static NE Dir(double az) => new(Math.Cos(Logic.Angle.ToRad(az)), Math.Sin(Logic.Angle.ToRad(az)));

    /// <summary>
    /// Semicolon or tab takes priority over comma; empty fields are kept in the first four
    /// positions so columns stay aligned, and dropped after that.
    /// </summary>
    private static string[] Split(string l)
        => (l.Contains(';') || l.Contains('\t') ? TextSplit.SplitTrim(l, [';', '\t']) : TextSplit.SplitTrim(l, [','])).Where((v, i) => v.Length > 0 || i < 4).ToArray();

    private static bool Num(string s, out double v)
        => Core.Numbers.TryParse(s, out v);

    /// <returns>góc ở dạng độ thập phân; <paramref name="carried"/> = giây bằng 60</returns>
    internal static bool Angle(string s, out double deg, out bool carried)
    {
        carried = false;
        var p = s.Trim().Split('.');   // D.MM.SS hoặc dạng thập phân

        // Three parts are read as D.MM.SS with minutes 0–59 and seconds 0–60, exactly 60 setting
        // carried; 12.30.36 gives 12.51°. The sign comes from a leading minus, so -0.30.00 gives
        // −0.5°.
        if (p.Length == 3 && int.TryParse(p[0], NumberStyles.Integer, Inv, out var d)
            && int.TryParse(p[1], NumberStyles.Integer, Inv, out var mm) && double.TryParse(p[2], NumberStyles.Float, Inv, out var ss)
            && mm is >= 0 and < 60 && ss is >= 0 and <= 60)
        { carried = ss >= 60; deg = Math.Abs(d) + mm / 60.0 + ss / 3600.0; if (s.TrimStart().StartsWith('-')) deg = -deg; return true; }
        // Other shapes, or a D.MM.SS string failing the range checks, fall back to
        // Logic.Angle.TryParse.
        return Logic.Angle.TryParse(s, out deg);
    }
}
