/*
 * Builds repeating hatch-pattern lines from a sample tile, reads and renders them, and offsets
 * polylines. FromTile turns each drawn segment into a PatLine: Ratio snaps the segment's direction
 * to a lattice vector of the tile, and Bezout finds the step to the next lattice row. Parse reads
 * the same PatLine shape from pattern text. Render turns PatLines back into line segments clipped
 * to a rectangle, using ClipLine and Slab for each row. OffsetOpen and Strip build mitred offsets
 * and edge strips, and PlanarFace gives a face's area minus its holes.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using Polyfills;

namespace DraneVik.Plugin.Features.Utilities.Logic;

/// <summary>
/// Pattern Maker — biến một ô mẫu vừa vẽ thành các nét pattern lặp được, đọc .pat,
/// và dựng lại nét theo pattern bằng tính toán.
/// </summary>
public static class PatternMaker
{
    /// <summary>
    /// Upper bound for each of a and b in Ratio. The search tries MaxRatio² pairs, and a larger
    /// value admits more directions at the cost of longer repeat periods.
    /// </summary>
    public const int MaxRatio = 40;
    static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

    // ==================================================== tile từ một ô mẫu
    // Đoạn đặt toạ độ trong phạm vi [0..W)×[0..H). Tìm cho mỗi đoạn tile-vector (a·W, b·H), a, b nguyên tố cùng
    // nhau, mỗi số ≤ MaxRatio, lệch góc ≤ angleTolDeg; chu kỳ lặp theo hướng = độ dài vector đó.
    public static PatternBuild FromTile(double w, double h, IEnumerable<(double x1, double y1, double x2, double y2)> segments, double angleTolDeg = .05)
    {
        var lines = new List<PatLine>();
        var notes = new List<string>();
        int skipped = 0;
        // Written as !(w > 0) so that NaN sizes are rejected too; the result is an empty build
        // with zero skipped.
        if (!(w > 0) || !(h > 0))
        {
            notes.Add("Ô mẫu phải có chiều rộng, chiều cao dương.");
            return new PatternBuild(lines, notes, 0);
        }
        foreach (var raw in segments)
        {
            var s = raw;
            double dx = s.x2 - s.x1, dy = s.y2 - s.y1;
            double seg = Math.Sqrt(dx * dx + dy * dy);
            // A segment shorter than a billionth of the larger tile side is treated as a point. It
            // becomes a row of dots at angle 0, with its origin wrapped into the tile, rows h
            // apart and a dot then a gap of w, so it repeats once per tile.
            if (seg < 1e-9 * Math.Max(w, h))
            {
                lines.Add(new PatLine(0, Wrap(s.x1, w), Wrap(s.y1, h), 0, h, new double[] { 0, -w }));
                continue;
            }
            // Pointing every segment upward, or rightward when horizontal, keeps its angle in [0,
            // π], which Ratio compares against without wrapping.
            if (dy < 0 || (Math.Abs(dy) < 1e-12 && dx < 0)) { s = (s.x2, s.y2, s.x1, s.y1); dx = -dx; dy = -dy; }
            double ang = Math.Atan2(dy, dx);
            // For a 2×1 tile and the segment (0,0)-(2,1), fx = fy = 1 and the angle is about
            // 26.57°, so Ratio returns (1,1) and the period is √5.
            var (a, b) = Ratio(dx / w, dy / h, angleTolDeg, ang, w, h);
            if (a == 0 && b == 0) { skipped++; continue; }

            double vx = a * w, vy = b * h;
            double period = Math.Sqrt(vx * vx + vy * vy);
            double ux = vx / period, uy = vy / period;                           // hướng lặp
            // Because a·d − b·c = 1, the cell spanned by (aW, bH) and (cW, dH) has area W·H, so
            // spanAcross equals W·H / period and is positive. For W = H = 1 and (1,1), Bezout
            // gives (−1,0), so spacing = −1/√2 and spanAcross = 1/√2.
            var (c, d) = Bezout(a, b);
            double wx = c * w, wy = d * h;                                       // bước lưới sang hàng kế
            double spacing = wx * ux + wy * uy;
            double spanAcross = -wx * uy + wy * ux;                              // bề rộng phủ kín ngang
            double drawLen = Math.Min(seg, period);
            double deg = Math.Atan2(uy, ux) * 180.0 / Math.PI;
            // Nét ngắn hơn chu kỳ lặp: nét vẽ rồi khe bù cho đủ chu kỳ
            var dashes = drawLen < period - 1e-9 ? (IReadOnlyList<double>)new double[] { drawLen, -(period - drawLen) } : Array.Empty<double>();
            lines.Add(new PatLine(deg, s.x1, s.y1, spacing, spanAcross, dashes));
            // A segment longer than its period would overlap its own copy, so it is drawn as a
            // solid line and only a note is added.
            if (seg > period + 1e-9)
                notes.Add($"Đoạn dài {seg:0.###} hơn chu kỳ lặp {period:0.###} — vẽ thành nét liền.");
        }
        if (skipped > 0)
            notes.Add($"Bỏ {skipped} đoạn có hướng không lặp khít ô mẫu (tỉ số dốc cần mẫu số > {MaxRatio}) — vẽ lại theo lưới ô hoặc tăng kích thước ô.");
        return new PatternBuild(lines, notes, skipped);
    }

    /// <summary>
    /// Modulo that stays in [0, p) for negative values: Wrap(−0.5, 2) = 1.5.
    /// </summary>
    static double Wrap(double v, double p) => ((v % p) + p) % p;

    // (a,b) nguyên có |a|+b nhỏ nhất, nguyên tố cùng nhau, mỗi số ≤ MaxRatio, hướng (a·W, b·H) lệch góc ≤ tolDeg.
    // Trả (0,0) nếu không tìm được.
    public static (int a, int b) Ratio(double fx, double fy, double tolDeg, double angle, double w, double h)
    {
        double tolRad = tolDeg * Math.PI / 180.0;
        if (Math.Abs(fy) < 1e-12 || Math.Abs(angle) <= tolRad) return (1, 0);
        if (Math.Abs(Math.PI - angle) <= tolRad) return (-1, 0);
        if (Math.Abs(fx) < 1e-12 || Math.Abs(angle - Math.PI / 2) <= tolRad) return (0, 1);
        // Only the sign of fx matters here. The axis-aligned cases have already returned, so pa
        // and pb both start at 1.
        int sgn = fx > 0 ? 1 : -1;
        int best = int.MaxValue;
        (int a, int b) res = (0, 0);
        for (int pa = 1; pa <= MaxRatio; pa++)
            for (int pb = 1; pb <= MaxRatio; pb++)
            {
                // Pairs whose sum cannot beat the best so far are skipped, so the smallest pa + pb
                // wins; on a tie, the pair with the smaller pa, found first, is kept.
                if (pa + pb >= best || Gcd(pa, pb) != 1) continue;
                double d = Math.Abs(Math.Atan2(pb * h, sgn * pa * w) - angle) * 180.0 / Math.PI;
                if (d <= tolDeg) { best = pa + pb; res = (sgn * pa, pb); }
            }
        return res;
    }

    static int Gcd(int a, int b) { a = Math.Abs(a); b = Math.Abs(b); while (b != 0) { (a, b) = (b, a % b); } return a; }

    // Cặp (c,d) sao cho a·d − b·c = 1.
    public static (int c, int d) Bezout(int a, int b)
    {
        // Because C# division and remainder truncate, g may come out as −1. Multiplying by g turns
        // a·x − b·y = g into a·d − b·c = g² = 1 for coprime a and b. Example: Bezout(1,1) gets g =
        // −1, x = 0, y = 1 and returns (−1, 0).
        var (g, x, y) = Ext(a, -b);   // a·x − b·y = g
        return (y * g, x * g);
    }

    static (int g, int x, int y) Ext(int a, int b)
    {
        // Recursive extended Euclid: it returns g, x and y with a·x + b·y = g, folding in the
        // quotient a / b at each level.
        if (b == 0) return (a, 1, 0);
        var (g, x, y) = Ext(b, a % b);
        return (g, y, x - a / b * y);
    }

    // ==================================================== .pat
    public static List<PatDefinition> Parse(string text)
    {
        var res = new List<PatDefinition>();
        string? name = null; string desc = "";
        var lines = new List<PatLine>();
        // A definition is kept only if it has a name and at least one line. The list is copied
        // because it is cleared for the next header.
        void Flush() { if (name != null && lines.Count > 0) res.Add(new PatDefinition(name, desc ?? "", lines.ToList())); lines.Clear(); }
        foreach (var raw in text.Replace("\r\n", "\n").Split('\n'))
        {
            var l = raw.Trim();
            int cmt = l.IndexOf(';'); if (cmt >= 0) l = l[..cmt].Trim();
            if (l.Length == 0) continue;
            // A '*' line flushes the previous definition and starts a new one. The name runs up to
            // the first comma and the rest is the description; lines before the first header are
            // ignored.
            if (l[0] == '*') { Flush(); int cm = l.IndexOf(','); name = (cm > 0 ? l[1..cm] : l[1..]).Trim(); desc = cm > 0 ? l[(cm + 1)..].Trim() : ""; }
            else if (name != null)
            {
                var nums = new List<double>();
                bool ok = true;
                foreach (var t in l.Split(','))
                    if (!double.TryParse(t.Trim(), NumberStyles.Float, Inv, out var d)) { ok = false; break; } else nums.Add(d);
                // Numbers use the invariant culture, so '.' is the decimal sign. A line with any
                // bad field or fewer than five numbers is dropped; the first five fill angle, x, y
                // and the two deltas, and any more become dashes.
                if (ok && nums.Count >= 5) lines.Add(new PatLine(nums[0], nums[1], nums[2], nums[3], nums[4], nums.Skip(5).ToList()));
            }
        }
        Flush();
        return res;
    }

    public static string SafeName(string name)
    {
        // đ and Đ are replaced first because they do not decompose; the other diacritics fall away
        // when combining marks are dropped after FormD decomposition.
        var s = (name ?? "").Replace('đ', 'd').Replace('Đ', 'D').Normalize(NormalizationForm.FormD);
        var sb = new StringBuilder();
        foreach (var c in s) if (CharUnicodeInfo.GetUnicodeCategory(c) != UnicodeCategory.NonSpacingMark) sb.Append(c);
        // Each run of other characters becomes one underscore and edge underscores are cut, so
        // "Gạch đỏ 1" becomes "GACH_DO_1".
        var clean = Regex.Replace(sb.ToString().Normalize(NormalizationForm.FormC).ToUpperInvariant(), @"[^A-Z0-9_\-]+", "_").Trim('_');
        // Empty stays empty; longer names are cut to 31 characters.
        return clean.Length == 0 ? clean : (clean.Length > 31 ? clean[..31] : clean);
    }

    // ==================================================== dựng lại nét theo pattern
    // Dựng các nét của pattern trong khung [0..w]×[0..h], dừng khi đã có từ max nét trở lên.
    public static List<(double x1, double y1, double x2, double y2)> Render(IEnumerable<PatLine> lines, double w, double h, double scale = 1, int max = 6000)
    {
        var res = new List<(double, double, double, double)>();
        foreach (var L in lines)
        {
            double th = L.Angle * Math.PI / 180;
            double ux = Math.Cos(th), uy = Math.Sin(th), nx = -uy, ny = ux;
            // DeltaX is the shift along the line from one row to the next, and DeltaY is the
            // distance between rows along the normal n.
            double x0 = L.X * scale, y0 = L.Y * scale, spacing = L.DeltaX * scale, span = L.DeltaY * scale;
            if (Math.Abs(span) < 1e-9) continue;
            // These are the normal offsets of the four box corners from the origin; dividing their
            // min and max by span bounds the row indices k. For angle 0, origin 0, a 10×10 box and
            // span 2, k runs from 0 to 5.
            var cs = new[] { (0 - x0) * nx + (0 - y0) * ny, (w - x0) * nx + (0 - y0) * ny, (0 - x0) * nx + (h - y0) * ny, (w - x0) * nx + (h - y0) * ny };
            int k0 = (int)Math.Floor(Polyfill.Min(cs) / span), k1 = (int)Math.Ceiling(Polyfill.Max(cs) / span);
            // A negative span flips which bound is the lower one.
            if (k0 > k1) (k0, k1) = (k1, k0);
            if (k1 - k0 > 2000) k1 = k0 + 2000;                 // chống treo khi pattern mở rộng quá cả vùng
            double period = L.Dashes.Sum(d => Math.Abs(d) * scale);   // chu kỳ duyệt D-A-S-H; dash >0 là vẽ, 0 là chấm, <0 là khe rỗng
            for (int k = k0; k <= k1; k++)
            {
                // Row k starts at the origin moved k times by spacing along u plus span along n; t
                // is the distance along u from this point.
                double cx = x0 + k * (spacing * ux + span * nx), cy = y0 + k * (spacing * uy + span * ny);
                if (!ClipLine(cx, cy, ux, uy, w, h, out double t0, out double t1)) continue;
                if (L.Dashes.Count == 0 || period < 1e-12) { res.Add((cx + ux * t0, cy + uy * t0, cx + ux * t1, cy + uy * t1)); if (res.Count >= max) return res; continue; }
                // --- nét đứt: duyệt từng chu kỳ, cắt theo phần giao [t0,t1] ---
                double s = Math.Floor(t0 / period) * period;
                // s starts at the last period boundary at or before t0, keeping the dashes in
                // phase with the row start. With dashes {0.5, −0.5}, period 1, t0 = 0.3 and t1 =
                // 2, the pieces drawn are [0.3, 0.5] and [1, 1.5].
                while (s < t1)
                {
                    double t = s;
                    foreach (double raw in L.Dashes)
                    {
                        double seg = Math.Abs(raw) * scale;
                        if (raw >= 0)
                        {
                            // A zero entry uses a tiny width only for the overlap test and is
                            // emitted as a zero-length segment at a.
                            double a = Math.Max(t, t0), b = Math.Min(t + Math.Max(seg, 1e-9), t1);
                            if (b >= a && (t + seg) >= t0 && t <= t1)
                                res.Add((cx + ux * a, cy + uy * a, cx + ux * (raw == 0 ? a : b), cy + uy * (raw == 0 ? a : b)));
                        }
                        t += seg;
                    }
                    // The limit is checked after each period and after each row, so the result can
                    // exceed max by a few pieces.
                    if (res.Count >= max) return res;
                    s += period;
                }
                if (res.Count >= max) return res;
            }
        }
        return res;
    }

    static bool ClipLine(double bx, double by, double ux, double uy, double w, double h, out double t0, out double t1)
    {
        t0 = double.NegativeInfinity; t1 = double.PositiveInfinity;
        // Clips the line b + t·u to [0,w]×[0,h] by intersecting the t-intervals of the x and y
        // slabs.
        if (!Slab(bx, ux, 0, w, ref t0, ref t1) || !Slab(by, uy, 0, h, ref t0, ref t1)) return false;
        return t1 > t0;                                          // chạm đúng mép (giao điểm) thì bỏ qua
    }

    static bool Slab(double p, double d, double lo, double hi, ref double t0, ref double t1)
    {
        // A direction parallel to the slab leaves the interval unchanged if p lies between the
        // bounds, and rejects the line otherwise.
        if (Math.Abs(d) < 1e-12) return p >= lo && p <= hi;
        double a = (lo - p) / d, b = (hi - p) / d;
        if (a > b) (a, b) = (b, a);
        t0 = Math.Max(t0, a); t1 = Math.Min(t1, b);
        return t1 >= t0;
    }

    // ==================================================== offset polyline kiểu mitre
    // d>0 dời sang bên trái hướng đi (+90°), d<0 dời sang bên phải.
    public static List<(double x, double y)> OffsetOpen(IReadOnlyList<(double, double)> pts, double d, bool closed = false)
    {
        int n = pts.Count;
        var res = new List<(double, double)>();
        // Fewer than two points or a near-zero distance returns a copy of the input. Otherwise,
        // split corners can make the result longer than the input.
        if (n < 2 || Math.Abs(d) < 1e-12) return pts.ToList();
        int m = closed ? n : n - 1;                              // số cạnh
        (double x, double y) edgeNormal(int i) { var a = pts[i]; var b = pts[(i + 1) % n]; double dx = b.Item1 - a.Item1, dy = b.Item2 - a.Item2; double q = Math.Sqrt(dx * dx + dy * dy); return q < 1e-12 ? (0, 0) : (-dy / q, dx / q); }
        for (int i = 0; i < n; i++)
        {
            bool hasPrev = closed || i > 0, hasNext = closed || i < n - 1;
            var p = pts[i];
            if (!hasPrev) { var nn = edgeNormal(i); res.Add((p.Item1 + nn.x * d, p.Item2 + nn.y * d)); continue; }
            if (!hasNext) { var np = edgeNormal((i - 1 + n) % n); res.Add((p.Item1 + np.x * d, p.Item2 + np.y * d)); continue; }
            // h is the normal of the edge entering point i and u that of the edge leaving it; in a
            // closed ring, point 0 takes edge m − 1 as its incoming edge.
            var h = edgeNormal((i - 1 + m) % m); var u = edgeNormal(i % m);
            double sx = h.x + u.x, sy = h.y + u.y, q2 = Math.Sqrt(sx * sx + sy * sy), dot = h.x * u.x + h.y * u.y;
            // When the normals nearly cancel (dot < −0.8, a turn sharper than about 143°), a mitre
            // would reach far out, so the corner gets one point on each edge's offset.
            if (q2 < 1e-9 || dot < -.8)
            {
                res.Add((p.Item1 + h.x * d, p.Item2 + h.y * d));
                res.Add((p.Item1 + u.x * d, p.Item2 + u.y * d));
            }
            else
            {
                // Since |h + u| = 2·cos(θ/2), d / (q2/2) is the mitre distance. The path
                // (0,0)→(1,0)→(1,1) with d = 0.1 gives q2 = √2 and the corner (0.9, 0.1).
                double len = (h.x == 0 && h.y == 0) || (u.x == 0 && u.y == 0) ? d : d / (q2 / 2.0);
                res.Add((p.Item1 + sx / q2 * len, p.Item2 + sy / q2 * len));
            }
        }
        return res;
    }

    // Dải mép: left về bên trái hướng đi, right về bên phải; trả mép trái rồi mép phải đảo chiều.
    public static List<(double, double)> Strip(IReadOnlyList<(double, double)> pts, double left, double right)
    {
        // A width of zero or less leaves that side on the original path.
        var a = left > 0 ? OffsetOpen(pts, left) : pts.ToList();                                    // trái = +n
        var b = right > 0 ? OffsetOpen(pts, -right) : pts.ToList();                                 // phải = −n
        // Reversing the right side joins the two sides into one outline that runs forward on the
        // left and back on the right.
        b.Reverse();
        var r = new List<(double, double)>(a.Count + b.Count);
        r.AddRange(a);
        r.AddRange(b);
        return r;
    }
}

public sealed class PlanarFace
{
    /// <summary>
    /// Absolute values make the result independent of each ring's sign; holes are simply
    /// subtracted, so they must lie inside Ring and must not overlap.
    /// </summary>
    public double Area => Math.Abs(AreaMath.SignedArea(Ring)) - Holes.Sum(h => Math.Abs(AreaMath.SignedArea(h)));
    public List<(double x, double y)> Ring { get; set; } = new();
    public List<List<(double x, double y)>> Holes { get; set; } = new();
}
