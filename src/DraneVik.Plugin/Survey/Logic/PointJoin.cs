/*
 * Turns typed join scripts into ordered lists of point names, matches those names to coordinates,
 * and includes a few geometry and tag helpers. Parse reads the text line by line, splits each line
 * with Tokens and expands ranges with TryRange, which gives JoinLine entries that can be closed.
 * Lookup builds the name dictionary, keyed by Key, that Resolve needs. NumberedPoint writes
 * numbered points into a pipe-separated tag and reads them back. PolylineArcs turns bulge arcs
 * into point runs.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using DraneVik.Plugin.Features.OpenPit.Logic;

namespace DraneVik.Plugin.Features.Survey.Logic;

/// <summary>NỐI ĐIỂM bằng TÊN theo kịch bản: <c>A,B,C,A</c> = đa-giác khép kín A,B,C · <c>SD2,SD347</c>
/// = đường THẲNG · <c>SD5,SD7,SD2</c> = ĐƯỜNG GẤP KHÚC (nhiều đoạn) · <c>SD111:SD123</c> = dải liên tiếp
/// (tối đa <c>MaxRange</c> điểm/dải). Mỗi DÒNG là một bộ tên theo thứ tự đi; dòng trống hoặc bắt đầu
/// bằng <c>#</c> bị bỏ qua. Dải được mở rộng thành nhiều tên ngay lúc đọc. Thiếu tên → báo, KHÔNG
/// nội suy.</summary>
public static class PointJoin
{
    /// <summary>Một dải token tối đa 5.000 điểm — chặn dải quá lớn gây treo/hết bộ nhớ.</summary>
    public const int MaxRange = 5000;

    /// <summary>Dải: tiền tố + số đầu, dấu <c>:</c>, tiền tố (tùy chọn) + số cuối.</summary>
    static readonly Regex RangeRx = new(@"^(?<p>.*?)(?<a>\d+)\s*:\s*(?<q>.*?)(?<b>\d+)$",
        RegexOptions.CultureInvariant);

    /// <summary>Parse ô nhập → các bộ tên. Dải (RangeRx) nở thành nhiều token NGAY Ở ĐÂY,
    /// trước mọi phép toán.</summary>
    public static List<JoinLine> Parse(string? text, List<string>? errors = null)
    {
        var lines = new List<JoinLine>();
        // Removing carriage returns first means CRLF and LF input split into the same rows.
        var rows = (text ?? "").Replace("\r", "").Split('\n');
        for (int i = 0; i < rows.Length; i++)
        {
            var s = rows[i].Trim();
            // Rows are still counted when they are skipped, so row numbers in errors and in
            // JoinLine always match the one-based row of the original text.
            if (s.Length == 0 || s.StartsWith("#", StringComparison.Ordinal)) continue;
            var raw = new List<string>();
            foreach (var tok in Tokens(s))
            {
                if (TryRange(tok, out var exp, out var rerr))
                {
                    // A bad range only drops that token, so the rest of the line is still built
                    // from its other names.
                    if (rerr != null) errors?.Add($"Dòng {i + 1}: {rerr}");
                    else raw.AddRange(exp); // bành dải → từng tên
                }
                else raw.Add(tok);
            }
            // The closing check runs after range expansion, so "A,B:B3,A" can also close. "A,B,A"
            // becomes closed A,B, while "A,A" stays an open two-name line.
            bool closed = false;
            // 3 tên trở lên mà tên đầu = tên cuối (so không phân hoa-thường) ⇒ đa-giác kín
            //                                  / đường vẽ vòng kiểu A,B,C,A.
            if (raw.Count >= 3 && string.Equals(raw[0], raw[^1], StringComparison.OrdinalIgnoreCase))
            { closed = true; raw.RemoveAt(raw.Count - 1); }
            // This catches lines that have too few names left, including a closed loop cut down
            // below two names.
            if (raw.Count < 2) { errors?.Add($"Dòng {i + 1}: cần ít nhất 2 tên điểm — \"{s}\""); continue; }
            lines.Add(new JoinLine(i + 1, raw, closed));
        }
        return lines;
    }

    /// <summary>Token từ một dòng. Có bất kỳ phẩy / space / tab / <c>;</c> / <c>&gt;</c> ⇒
    /// tách theo các dấu đó (dấu gạch ngang GIỮ trong tên như <c>PT-12</c>). Không có dấu tách
    /// nào ⇒ "A-B-C" tách theo gạch ngang.</summary>
    public static List<string> Tokens(string line)
    {
        // If any separator appears, the line is split only on those characters. "PT-12,PT-13"
        // keeps its hyphens, "A -> B" gives A, "->" and B, and the arrow token is then dropped.
        const string Seps = ",; \t>";
        return (line.IndexOfAny(Seps.ToCharArray()) >= 0
                ? line.Split(Seps.ToCharArray(), System.StringSplitOptions.RemoveEmptyEntries)
                : line.Split('-'))
            .Select(t => t.Trim())
            .Where(t => t.Length > 0 && t != "-" && t != "->")
            .ToList();
    }

    /// <summary>Nở token RangeRx ("SD111:SD123") thành tên liên tiếp. Trả <c>false</c> = không phải
    /// dải (tên thường); <c>true</c> = là dải: <paramref name="error"/> != null khi quá chặn/sai tiền
    /// tố, ngược lại <paramref name="names"/> = nhiều tên (zero-pad theo chữ số đầu, nghịch dải OK).</summary>
    public static bool TryRange(string token, out List<string> names, out string? error)
    {
        names = new List<string>(); error = null;
        // The prefix group is lazy and the digit group is greedy, so "SD111" splits as "SD" plus
        // "111". A token with no ':' followed by a trailing number is treated as a plain name.
        var m = RangeRx.Match(token.Trim());
        if (!m.Success) return false;
        var p1 = m.Groups["p"].Value.Trim();
        var p2 = m.Groups["q"].Value.Trim();
        var ds = m.Groups["a"].Value; var de = m.Groups["b"].Value;
        // An empty second prefix is allowed, so "SD111:123" means the same as "SD111:SD123".
        if (p2.Length > 0 && !string.Equals(p1, p2, StringComparison.OrdinalIgnoreCase))
        { error = $"dải \"{token}\" khác tiền tố"; return true; }
        // The nine-digit cap keeps both numbers below one billion, so long.Parse cannot overflow.
        if (ds.Length > 9 || de.Length > 9) { error = $"dải \"{token}\" số quá lớn"; return true; }
        long lo = long.Parse(ds, CultureInfo.InvariantCulture), hi = long.Parse(de, CultureInfo.InvariantCulture);
        // The count is inclusive. For example, 111..123 gives 13 names, and 1..5001 fails.
        if (Math.Abs(hi - lo) + 1 > MaxRange)
        { error = $"dải \"{token}\" quá {MaxRange} điểm"; return true; }
        // Zero padding is used only when the start number has a leading zero. "SD007:SD012" gives
        // SD007…SD012, while "SD7:SD12" gives SD7…SD12.
        int pad = ds.Length > 1 && ds[0] == '0' ? ds.Length : 0;
        long step = hi >= lo ? 1 : -1;
        // The loop stops on equality instead of comparing against the end, so one loop handles
        // both rising and falling ranges, with both ends included.
        for (long v = lo; ; v += step)
        {
            names.Add(p1 + (pad > 0 ? v.ToString(CultureInfo.InvariantCulture).PadLeft(pad, '0')
                                    : v.ToString(CultureInfo.InvariantCulture)));
            if (v == hi) break;
        }
        return true;
    }

    /// <summary>Khớp tên → tọa độ; thiếu tên ⇒ lên danh sách thiếu (KHÔNG nội suy).</summary>
    public static JoinResolved Resolve(JoinLine line, IReadOnlyDictionary<string, (double N, double E, double Z)> lookup)
    {
        var pts = new List<(string, double, double, double)>();
        var missing = new List<string>();
        foreach (var name in line.Names)
        {
            // Lookup keys must be built with Key, as Lookup does. Missing names are reported in
            // their original spelling, and found points keep the order of travel with the gaps
            // closed up.
            if (lookup.TryGetValue(Key(name), out var c)) pts.Add((name, c.N, c.E, c.Z));
            else missing.Add(name);
        }
        return new JoinResolved(line, pts, missing);
    }

    /// <summary>So khóa tên không phân hoa-thường (MN-1 = mn-1).</summary>
    public static string Key(string name) => name.Trim().ToUpperInvariant();

    /// <summary>Từ điển tên→(N,E,Z). Tên TRỐNG bỏ qua; tên TRÙNG giữ bản ghi ĐẦU, bản sau bỏ —
    /// nếu tọa độ khác nhau (quá 1e-4) thì tên được thêm vào danh sách trùng.</summary>
    public static Dictionary<string, (double X, double Y, double Z)> Lookup(
        IEnumerable<(string, double, double, double)> pts, List<string>? duplicates = null)
    {
        // The tuple names here are X,Y,Z, but the order stored is (N,E,Z), which is how Resolve
        // reads it.
        var d = new Dictionary<string, (double, double, double)>();
        foreach (var (name, n1, e, z) in pts)
        {
            // Blank names are skipped because their key would be empty and would collide.
            if (name.Trim().Length == 0) continue;
            var k = Key(name);
            if (d.TryGetValue(k, out var prev))
            { if (Math.Abs(prev.Item1 - n1) > 1e-4 || Math.Abs(prev.Item2 - e) > 1e-4) duplicates?.Add(name.Trim()); continue; }
            else d[k] = (n1, e, z);
        }
        return d;
    }

    /// <summary>Chỉ số các điểm không trùng nhau trong dung sai <paramref name="tol"/> (theo hai tọa
    /// độ đầu) — giữ bản ghi ĐẦU, bỏ các bản sau. Dùng lưới không gian (ô = 2·tol); các điểm trong
    /// <paramref name="existing"/> được coi như đã có sẵn.</summary>
    public static List<int> UniqueVertices(IReadOnlyList<(double, double, double)> pts, double tol,
        IEnumerable<(double, double)>? existing = null)
    {
        // Each cell is at least tol wide, so any point within tol lies in the 3×3 block of cells
        // around it. The 1e-6 floor stops division by zero when tol is 0.
        double cell = Math.Max(tol, 1e-6) * 2.0;
        var grid = new Dictionary<(long, long), List<(double, double)>>();
        (long, long) hash(double x, double y) => ((long)Math.Floor(x / cell), (long)Math.Floor(y / cell));
        bool nhanGhi(double x, double y)
        {
            var (hx, hy) = hash(x, y);
            for (long a = hx - 1; a <= hx + 1; a++)
                for (long b = hy - 1; b <= hy + 1; b++)
                {
                    // The test is inclusive. With tol 0.01, point (0.015,0) is dropped when
                    // (0.005,0) is already stored, because the distance is exactly 0.01.
                    if (grid.TryGetValue((a, b), out var lst)
                        && lst.Any(q => (q.Item1 - x) * (q.Item1 - x) + (q.Item2 - y) * (q.Item2 - y) <= tol * tol)) return true;
                }
            return false;
        }
        void ghi(double x, double y)
        {
            var k = hash(x, y); if (!grid.TryGetValue(k, out var l)) grid[k] = l = new();
            l.Add((x, y));
        }
        // Existing points are stored before anything else, so they can reject new points, but they
        // never appear among the returned indices.
        if (existing != null) foreach (var (x, y) in existing) ghi(x, y);
        var keep = new List<int>();
        // Indices are returned in ascending order, and a kept point then blocks every later point
        // near it.
        for (int i = 0; i < pts.Count; i++) { if (nhanGhi(pts[i].Item1, pts[i].Item2)) continue; ghi(pts[i].Item1, pts[i].Item2); keep.Add(i); }
        return keep;
    }

    /// <summary>Xếp chỉ số theo mã hiệu: dòng CÓ mã lên đầu theo thứ tự tự nhiên, dòng không có
    /// mã về cuối; bằng nhau thì giữ vị trí gốc.</summary>
    public static List<int> OrderBySerial(IReadOnlyList<string> serials) =>
        Enumerable.Range(0, serials.Count)
            .OrderBy(i => serials[i].Trim().Length == 0 ? 1 : 0)
            .ThenBy(i => serials[i].Trim(), NaturalComparer.Instance)
            // thứ tự tự nhiên: 9 < 11 (so ký tự thuần sẽ
            //                    cho 19 < 2); tie-break theo vị trí để sort BỀN.
            .ThenBy(i => i).ToList();
}

/// <summary>Điểm đánh số: mã = tiền tố + số (LK08 + 12), kèm tọa độ N/E, cao độ H (tùy chọn) và
/// ghi chú. Mã hóa vào tag dạng <c>TD:SO|tiền tố|số|N|E|H|ghi chú</c>.</summary>
public sealed record NumberedPoint(string Prefix, int Number, double N, double E, double? H, string? Mark)
{
    // InvariantCulture: tránh dấu phẩy thập phân theo vùng khi ghi/đọc tag.
    private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

    /// <summary>Đầu tag nhận diện điểm đánh số.</summary>
    public const string TagHead = "TD:SO";
    /// <summary>
    /// The label is the prefix followed by the plain number, so prefix "LK08" with number 12 reads
    /// "LK0812".
    /// </summary>
    public string Label => Prefix + Number.ToString(Inv);
    /// <summary>
    /// Example: LK08, 12, N 100.5, E 200, with no H and no mark, gives "TD:SO|LK08|12|100.5|200||".
    /// The "R" format lets Decode read back the same doubles.
    /// </summary>
    public string Encode()
    {
        return TagHead + "|" + Clean(Prefix) + "|" + Number.ToString(Inv) + "|" +
            N.ToString("R", Inv) + "|" + E.ToString("R", Inv) + "|" + (H?.ToString("R", Inv) ?? "") + "|" + Clean(Mark ?? "");
    }
    /// <summary>
    /// The tag needs at least six parts. An empty or unreadable H becomes null, an empty seventh
    /// part becomes a null mark, and any parts after the seventh are ignored.
    /// </summary>
    public static NumberedPoint? Decode(string? tag)
    {
        if (tag == null || !tag.StartsWith(TagHead + "|", StringComparison.Ordinal)) return null;
        var parts = tag.Split('|');
        if (parts.Length < 6) return null;
        return int.TryParse(parts[2], NumberStyles.Integer, Inv, out int n)
            && double.TryParse(parts[3], NumberStyles.Float, Inv, out double x)
            && double.TryParse(parts[4], NumberStyles.Float, Inv, out double y)
            ? new NumberedPoint(parts[1], n, x, y,
                double.TryParse(parts[5], NumberStyles.Float, Inv, out double h) ? h : null,
                parts.Length > 6 && parts[6].Length > 0 ? parts[6] : null)
            : null;
    }
    /// <summary>Số kế: số lớn nhất cùng tiền tố (không phân hoa-thường) + 1; chưa có thì 1.</summary>
    public static int Next(IEnumerable<NumberedPoint> existing, string prefix) =>
        existing.Where(p => string.Equals(p.Prefix, prefix, StringComparison.OrdinalIgnoreCase))
                .Select(p => p.Number).DefaultIfEmpty(0).Max() + 1;
    /// <summary>Sắp theo tiền tố (không phân hoa-thường) rồi số tăng dần; trả kèm các nhãn trùng
    /// (so không phân hoa-thường).</summary>
    public static (List<NumberedPoint> Order, List<string> Dup) Order(IEnumerable<NumberedPoint> points)
    {
        // Points with prefixes that differ only in case are sorted together, and numbers are
        // compared as integers, so 9 comes before 11.
        var sorted = points.OrderBy(p => p.Prefix, StringComparer.OrdinalIgnoreCase).ThenBy(p => p.Number).ToList();
        // Each repeated label is reported once, using the key of its group.
        var dup = sorted.GroupBy(p => p.Label, StringComparer.OrdinalIgnoreCase)
                        .Where(g => g.Count() > 1).Select(g => g.Key).ToList();
        return (sorted, dup);
    }
    /// <summary>"|" là phân cách tag — trong giá trị đổi thành "/".</summary>
    private static string Clean(string s) => s.Replace("|", "/");

    /// <summary>Tên trong bảng: nhãn, kèm " (ghi chú)" nếu có ghi chú.</summary>
    public string TableName => string.IsNullOrEmpty(Mark) ? Label : Label + " (" + Mark + ")";
}

/// <summary>Nở polyline có BULGE (cung tròn) thành dãy điểm. <c>bulge</c> = tan(góc ở tâm/4);
/// bulge = 0 là đoạn THẲNG.</summary>
public static class PolylineArcs
{
    /// <summary>Mặc định: độ võng tối đa 0.01 và bước góc tối đa 5°.</summary>
    public const double DefaultSagitta = 0.01, DefaultStepDeg = 5.0;

    /// <summary>Số đoạn tối đa cho một cung.</summary>
    private const int MaxSegments = 4096;

    /// <summary>Số đoạn chia một cung theo bước góc và độ võng tối đa; đoạn thẳng trả 1;
    /// kết quả trong khoảng 1..<c>MaxSegments</c>.</summary>
    public static int SegmentCount(double chord, double bulge, double maxSagitta = DefaultSagitta,
        double maxStepDeg = DefaultStepDeg)
    {
        // A bulge near zero or a chord of zero length is treated as one straight segment, so no
        // radius is computed.
        if (Math.Abs(bulge) < 1e-12 || chord < 1e-12) return 1;
        // For example, bulge 1 gives theta = π, a semicircle. With chord 2 the radius is 1.
        double theta = 4.0 * Math.Atan(Math.Abs(bulge));
        double r = chord / (2.0 * Math.Sin(theta / 2.0));
        double step = Math.Max(maxStepDeg, PolylineArcs.DefaultSagitta) * Math.PI / 180.0;
        // The sagitta limit applies only when it is smaller than the radius. That keeps 1 − s/r in
        // (0,1), so Acos is defined. With r 1 and s 0.01 the limit is 2·acos(0.99) ≈ 0.283 rad,
        // which is larger than 5°, so the 5° step wins.
        if (maxSagitta > 0 && maxSagitta < r) step = Math.Min(step, 2.0 * Math.Acos(1.0 - maxSagitta / r));
        // The −1e-9 stops rounding noise from adding an extra segment when theta/step is a whole
        // number. The semicircle example gives π / 5° = 36 segments.
        return Math.Max(1, Math.Min(MaxSegments, (int)Math.Ceiling(theta / step - 1e-9)));
    }

    /// <summary>Nở cả polyline <c>pts</c> với <c>bulges</c> song song (thiếu thì coi là 0);
    /// <c>closed</c> ⇒ nối đỉnh cuối về đỉnh đầu bằng <c>bulges[count-1]</c>, không lặp lại đỉnh đầu.</summary>
    public static List<OpenPit.Logic.P3> Tessellate(IReadOnlyList<OpenPit.Logic.P3> pts,
        IReadOnlyList<double> bulges, bool closed, double maxSagitta = DefaultSagitta,
        double maxStepDeg = DefaultStepDeg)
    {
        var res = new List<OpenPit.Logic.P3>();
        int count = pts.Count; if (count == 0) return res;
        // A closed polyline has as many edges as vertices, and the last edge wraps to pts[0]. A
        // single open point returns just that point.
        int segLast = closed ? count : count - 1;
        res.Add(pts[0]);
        for (int i = 0; i < segLast; i++)
        {
            var a = pts[i]; var b = pts[(i + 1) % count];
            // Bulge i belongs to the edge that starts at vertex i.
            double bulge = i < bulges.Count ? bulges[i] : 0.0;
            AddArc(res, a, b, bulge, maxSagitta, maxStepDeg);
            bool isLastEdge = closed && i == count - 1;
            // On the closing edge the end point is pts[0], which is already the first item, so it
            // is not added again.
            if (!isLastEdge) res.Add(b);
        }
        return res;
    }

    /// <summary>Chèn các điểm trung gian của cung giữa <paramref name="a"/> và <paramref name="b"/>
    /// (không gồm hai đầu); Z nội suy tuyến tính. Đoạn thẳng không thêm điểm nào.</summary>
    private static void AddArc(List<OpenPit.Logic.P3> res, OpenPit.Logic.P3 a, OpenPit.Logic.P3 b,
        double bulge, double maxSagitta, double maxStepDeg)
    {
        double dx = b.X - a.X, dy = b.Y - a.Y, chord = Math.Sqrt(dx * dx + dy * dy);
        int n = SegmentCount(chord, bulge, maxSagitta, maxStepDeg);
        if (n <= 1) return;
        // This distance is signed. The sign of the bulge chooses which side of the chord the
        // centre lies on, and a bulge of ±1 puts the centre on the chord.
        double s = chord / 2.0 * (1.0 - bulge * bulge) / (2.0 * bulge); // khoảng từ trung điểm dây cung tới tâm
        // The centre is the chord midpoint shifted along the left normal (−dy, dx)/chord by s.
        double cx = (a.X + b.X) / 2.0 - (dy / chord) * s, cy = (a.Y + b.Y) / 2.0 + (dx / chord) * s;
        double r = Math.Sqrt((a.X - cx) * (a.X - cx) + (a.Y - cy) * (a.Y - cy));
        // The sweep is signed, and positive means counterclockwise. For a = (0,0), b = (2,0) and
        // bulge 1, the centre is (1,0), a0 = π and the sweep is π, so the midpoint comes out at
        // (1,−1).
        double a0 = Math.Atan2(a.Y - cy, a.X - cx), sweep = 4.0 * Math.Atan(bulge);
        for (int j = 1; j < n; j++)
        {
            // j runs from 1 to n−1, so the endpoints are left out. Z follows the same fraction t
            // as the angle, so height changes evenly along the arc.
            double t = (double)j / n, ang = a0 + sweep * t;
            res.Add(new OpenPit.Logic.P3(cx + r * Math.Cos(ang), cy + r * Math.Sin(ang), a.Z + (b.Z - a.Z) * t));
        }
    }
}

/// <summary>
/// Holds one row of a profile table as six text cells, all starting empty.
/// </summary>
public sealed class ProfileTableRow
{
    public string Name { get; set; } = "";
    public string Distance { get; set; } = "";
    public string Grade { get; set; } = "";
    public string Floor { get; set; } = "";
    public string Azimuth { get; set; } = "";
    public string Height { get; set; } = "";
    /// <summary>Hàng trống (tất cả ô rỗng).</summary>
    public bool IsEmpty => (Name + Distance + Grade + Floor + Azimuth + Height).Trim().Length == 0;
}
