/*
 * Measures the burden of each blast hole against the bench crest and toe polylines and checks it
 * against user limits. For each hole, Nearest gives the horizontal distance c from the collar to
 * the crest, and a short iteration of AxisAt and Nearest gives the toe point and W_ct at toe
 * elevation. The outer row is then chosen, the face angle is derived, and FaceBurden optionally
 * ray-marches the surveyed surface for the smallest burden before the limit checks. Basis builds
 * the matching explanatory text. Nothing is stored between calls.
 */
namespace DraneVik.Plugin.Features.OpenPit.Logic;

using System;
using System.Collections.Generic;
using System.Linq;

/// <summary>
/// Check đường cản cho lỗ khoan nổ mìn: W_ct — khoảng cách ngang từ trục lỗ đến đường chân tầng
/// (giao của sườn tầng với cao độ chân tầng); c — khoảng cách ngang từ miệng lỗ đến đường mép tầng.
/// Tầng nghiêng: giao bằng raymarch trên mặt đất.
/// Logic THUẦN, chạy được ngoài AutoCAD.
/// </summary>
public static class BlastBurden
{
    /// <summary>
    /// Ray-march step for FaceBurden, in drawing units; each crossing is refined by bisection to
    /// 0.01, so this step only bounds how thin a bulge can be jumped over.
    /// </summary>
    private const double RayStep = 0.25;

    /// <summary>Điểm gần nhất trên đa đoạn (x,y) và tham số độ cao z nội suy theo độ cao đỉnh đầu hai điểm.</summary>
    public static (double dist, double x, double y, double z)? Nearest(IEnumerable<IReadOnlyList<P3>> lines, double x, double y)
    {
        (double dist, double x, double y, double z)? best = null;
        // Returns null when no polyline has two or more vertices; on equal distances the earlier
        // segment is kept because the comparison is strict.
        foreach (var line in lines)
            for (int i = 0; i + 1 < line.Count; i++)
            {
                var a = line[i];
                var b = line[i + 1];
                double vx = b.X - a.X, vy = b.Y - a.Y;
                double den = vx * vx + vy * vy;
                // Projects the point onto the segment and clamps t to [0,1], using vertex a for a
                // zero-length segment; e.g. a=(0,0), b=(10,0), point (4,3) gives t=0.4, closest
                // (4,0), d=3, while point (12,1) clamps to (10,0).
                double t = den < 1e-12 ? 0 : Polyfills.Polyfill.Clamp(((x - a.X) * vx + (y - a.Y) * vy) / den, 0, 1);
                double cx = a.X + t * vx, cy = a.Y + t * vy;
                double d = Math.Sqrt((x - cx) * (x - cx) + (y - cy) * (y - cy));
                if (best is null || d < best.Value.dist) best = (d, cx, cy, a.Z + t * (b.Z - a.Z));
            }
        return best;
    }

    /// <summary>Trục (tâm) lỗ tại cao độ z — dời ngang theo góc nghiêng lỗ.</summary>
    public static (double x, double y) AxisAt(BurdenHole h, double z, double ux, double uy)
    {
        // Inclination is in degrees from horizontal, clamped to [30,90]; near-vertical holes skip
        // the tangent so the offset stays zero.
        double inc = Polyfills.Polyfill.Clamp(h.Inclination, 30, 90);
        if (inc >= 89.999) return (h.X, h.Y);
        // For example, inclination 75°, CollarZ 100 and z 88 give 12 / 3.732 = 3.22 m along
        // (ux,uy); a zero direction leaves the axis at the collar.
        double horiz = (h.CollarZ - z) / Math.Tan(inc * Math.PI / 180.0);
        return (h.X + ux * horiz, h.Y + uy * horiz);
    }

    public static List<BurdenResult> Evaluate(IReadOnlyList<BurdenHole> holes,
        IReadOnlyList<IReadOnlyList<P3>> crest, IReadOnlyList<IReadOnlyList<P3>> toe,
        BurdenLimits lim, Func<double, double, double?>? surface = null)
    {
        var raw = new List<(BurdenHole h, double? cS, double? css, double? toeElev, (double x, double y)? axis, (double x, double y) collar, double ux, (double uy, P3? crest) dir)>();
        foreach (var h in holes)
        {
            // --- nửa miệng (mặt bằng): vị trí, khách quan ---
            double? cS = null;
            P3? crestPt = null;
            // cS is the plan distance from the collar to the crest, and crestPt keeps the crest
            // point with its interpolated Z for the face angle below.
            if (Nearest(crest, h.X, h.Y) is var ci && ci is not null)
            {
                cS = ci.Value.dist;
                crestPt = new P3(ci.Value.x, ci.Value.y, ci.Value.z);
            }

            // --- nửa đáy: lặp hội tụ giao mũi khoan ↔ đường chân tầng ---
            double brgX = 0, brgY = 0;
            (double x, double y) collar = (h.X, h.Y);
            double? toeElev = null, css = null;
            (double x, double y)? axis = null;
            if (Nearest(toe, h.X, h.Y) is { } toeP)
            {
                (double dist, double x, double y, double z) v;
                // Azimuth is clockwise from +Y (sin for X, cos for Y); without it, the direction
                // points at the nearest toe point, and if the collar sits on the toe line the
                // direction stays zero.
                if (h.Azimuth is double az)
                {
                    brgX = Math.Sin(az * Math.PI / 180.0);
                    brgY = Math.Cos(az * Math.PI / 180.0);
                }
                else if (toeP.dist > 1e-9)
                {
                    brgX = (toeP.x - h.X) / toeP.dist;
                    brgY = (toeP.y - h.Y) / toeP.dist;
                }
                v = toeP;
                // Up to three rounds: place the axis at the current toe elevation, then re-find
                // the nearest toe point from there, so W_ct is measured from the inclined axis
                // rather than the collar; collar ends up holding that axis point.
                for (int it = 0; it < 3; it++)
                {
                    collar = AxisAt(h, v.z, brgX, brgY);
                    if (Nearest(toe, collar.x, collar.y) is not { } tt) break;
                    v = tt;
                }
                // A manual W replaces the measured distance; the next check applies it even when
                // no toe line was found.
                css = h.WManual ?? v.dist;
                toeElev = v.z;
                axis = (v.x, v.y);
            }
            if (css is null && h.WManual is double wm) css = wm;
            raw.Add((h, cS, css, toeElev, axis, collar, brgX, (brgY, crestPt)));
        }

        // If any hole carries a row number, only row 1 is checked; otherwise the band holds holes
        // whose W_ct is within FrontBand of the smallest, e.g. W_ct 4.0, 4.8 and 7.5 with band 1.0
        // keep the first two.
        bool hasRow = holes.Any(h => h.Row > 0);
        double front = raw.Where(r => r.css is not null).Select(r => r.css!.Value).DefaultIfEmpty(double.NaN).Min();
        var res = new List<BurdenResult>();
        foreach (var r in raw)
        {
            bool inBand = hasRow
                ? r.h.Row == 1
                : r.css is double c && !double.IsNaN(front) && c <= front + lim.FrontBand + 1e-9;

            // Góc sườn tầng: chênh cao / khoảng cách ngang giữa mép và chân
            double? dRim = null, dToe = null, angle = null;
            if (r.toeElev is double toeZ && r.axis is { } ax)
            {
                // H runs from the crest point's Z, or from CollarZ when there is no crest, down to
                // the toe elevation.
                double rimZ = r.dir.crest is { } cp ? cp.Z : r.h.CollarZ;
                dRim = rimZ - toeZ;
                if (r.dir.crest is { } cr)
                {
                    // Plan distance from the crest point to the toe point; e.g. H=12 over 4 m
                    // gives α=71.6°, and a zero distance counts as a vertical face.
                    double dRimAxis = Math.Sqrt((cr.X - ax.x) * (cr.X - ax.x) + (cr.Y - ax.y) * (cr.Y - ax.y));
                    if (dRim > 1e-6)
                        angle = dRimAxis < 1e-6 ? 90 : Math.Atan2(dRim.Value, dRimAxis) * 180.0 / Math.PI;
                    // Since H/tan(atan2(H,d)) equals d, this reference value is the crest-to-toe
                    // distance plus c, e.g. 4 + 3 = 7.
                    if (angle is double a && r.cS is double cS && a > 1e-6)
                        dToe = dRim.Value / Math.Tan(a * Math.PI / 180.0) + cS;
                }
            }

            // W nhỏ nhất — quét DỌC SƯỜN bằng mặt đất
            double? minBrg = null, minBrgL = null;
            if (inBand && surface is not null && r.toeElev is double tz)
            {
                // Scans from toe elevation up to collar minus stemming (at least 0.05), with a
                // step of at least 0.1, reaching max(2.5·W_ct, 30), where W_ct defaults to 10;
                // W_ct 16 gives 40.
                var q = FaceBurden(r.h, tz, r.h.CollarZ - Math.Max(lim.Stemming, 0.05), r.ux, r.dir.uy, surface, Math.Max(lim.Step, 0.1), Math.Max((r.css ?? 10) * 2.5, 30));
                minBrg = q.b;
                minBrgL = q.law;
            }
            // Xét đạt: W (gồm cả đoạn cột thuốc khi có l_b) ≥ cận dưới, W_ct ≤ cận trên, c ≥ cận dưới (nếu có)
            var fails = new List<string>();
            bool checkable = false;
            if (inBand)
            {
                // With stemming set, the smaller of the face burden and W_ct is tested against
                // WMin; otherwise W_ct alone.
                double? w = (lim.Stemming > 0 && minBrg is double mb && r.css is double cw) ? Math.Min(mb, cw) : r.css;
                // checkable becomes true only when a positive limit has a value to test; a missing
                // toe adds a failure but never makes a hole checkable on its own.
                if (lim.WMin > 0 && w is double wv) { checkable = true; if (wv < lim.WMin - 1e-9) fails.Add(FormattableString.Invariant($"W nhỏ {wv:0.0} < {lim.WMin:0.0#} m")); }
                if (lim.WMax > 0 && r.css is double ww) { checkable = true; if (ww > lim.WMax + 1e-9) fails.Add(FormattableString.Invariant($"W lớn {ww:0.0} > {lim.WMax:0.0#} m")); }
                if (lim.CMin > 0 && r.cS is double cc) { checkable = true; if (cc < lim.CMin - 1e-9) fails.Add(FormattableString.Invariant($"gần mép tầng c = {cc:0.0} < {lim.CMin:0.0#} m")); }
                if (r.css is null) fails.Add("không có chân tầng");
            }
            // Passed is null when no limit could be applied, so unchecked holes read as neither
            // pass nor fail.
            res.Add(new BurdenResult(r.h, inBand, r.cS, r.css, r.toeElev, dRim, angle, dToe, minBrg, minBrgL, r.axis, r.collar, checkable ? fails.Count == 0 : null, fails));
        }
        return res;
    }

    /// <summary>Cản nhỏ nhất đọc từ bề mặt sườn tầng (mặt đất) — quét NGANG từ trục lỗ ở mỗi cao độ
    /// trong khoảng từ cos chân tới cos miệng − l_b, theo các tia cách nhau 5° trong ±90° quanh hướng lỗ.
    /// Trả về khoảng cách nhỏ nhất và cao độ tại đó.</summary>
    public static (double? b, double? law) FaceBurden(BurdenHole h, double toeZ, double topZ, double ux, double uy,
        Func<double, double, double?> surface, double step, double maxDist)
    {
        // Bearing in radians from +Y, matching AxisAt's direction; a zero direction scans around
        // north.
        double aBrg = Math.Abs(ux) + Math.Abs(uy) < 1e-9 ? 0 : Math.Atan2(ux, uy);
        double? best = null, bestZ = null;
        List<double> ts = [];
        // Elevations start at toeZ + min(step, 0.2) and end with topZ itself, e.g. toe 88, top 97,
        // step 1 gives 88.2 … 96.2 and 97; if topZ ≤ toeZ the list is empty and (null, null) is
        // returned.
        for (double t2 = toeZ + Math.Min(step, 0.2); t2 < topZ - 1e-6; t2 += step) ts.Add(t2);
        if (topZ > toeZ) ts.Add(topZ);
        foreach (var t in ts)
        {
            (double x, double y) = AxisAt(h, t, ux, uy);
            // 37 rays, 5° apart, covering ±90° about the hole bearing.
            for (int di = -18; di <= 18; di++)
            {
                double phi = aBrg + di * 5 * Math.PI / 180.0;
                double sx = Math.Sin(phi), sy = Math.Cos(phi);
                // reach is taken once per ray, so after a hit, later rays only search up to the
                // best distance so far.
                for (double reach = best ?? maxDist, rr = 0; rr <= reach + RayStep; rr += RayStep)
                {
                    if (surface(x + sx * rr, y + sy * rr) is not double zz) break; // tia ra ngoài vùng đo
                    // Ground below the slice elevation means the ray has left rock; the crossing
                    // is bisected between the previous step and this one.
                    if (zz < t - 1e-6)
                    {
                        double lo = Math.Max(0, rr - RayStep), hi = rr;
                        while (hi - lo > 0.01)
                        {
                            double mid = 0.5 * (lo + hi);
                            if (surface(x + sx * mid, y + sy * mid) is double m2 && m2 >= t - 1e-6) lo = mid;
                            else hi = mid;
                        }
                        // hi, the first point found below t, is kept; the strict comparison keeps
                        // the lowest elevation on ties.
                        if (best is null || hi < best) { best = hi; bestZ = t; }
                        break;
                    }
                }
            }
        }
        return (best, bestZ);
    }

    public static List<string> Basis(BurdenLimits lim, string userBasis, bool hasSurface)
    {
        // Invariant culture keeps the decimal point in limit values whatever the machine locale.
        var inv = System.Globalization.CultureInfo.InvariantCulture;
        var list = new List<string>
        {
            "Ký hiệu: W_ct = đường cản chân tầng — khoảng cách ngang từ trục lỗ (tại cao độ chân tầng) tới đường chân tầng; c = khoảng cách ngang từ miệng lỗ tới đường mép tầng; H = cao độ mép tầng − cao độ chân tầng; α = góc nghiêng sườn tầng = arctg(H / khoảng cách ngang mép – chân); lỗ nghiêng góc β so với mặt bằng: trục dời ngang (cos miệng − z) / tg β.",
            "Tham khảo hình học (sườn phẳng, lỗ thẳng đứng): W_ct = H · cotg α + c — cột \"H·cotgα + c\" để soát số liệu đường mép / chân tầng, không phải quy định.",
        };
        if (hasSurface)
            list.Add(lim.Stemming > 0
                ? "W nhỏ nhất dọc sườn: dò ngang từ trục lỗ ở mỗi cao độ từ chân tầng tới cos miệng − l_b (l_b = " + lim.Stemming.ToString("0.0#", inv) + " m, đoạn cột thuốc) tới mặt sườn trên bề mặt đo — phát hiện sườn lồi, đá treo làm đường cản nhỏ hơn W_ct; dùng cả hai khi kiểm W nhỏ."
                : "W nhỏ nhất dọc sườn: dò hết chiều cao tầng tới mặt sườn trên bề mặt đo — chỉ để xem (sát miệng lỗ nó ≈ c); nhập chiều dài bua l_b để kiểm đoạn cột thuốc.");
        list.Add("Hàng ngoài: hàng 1 của bãi nổ thiết kế; lỗ không có số hàng thì lỗ có W_ct ≤ W_ct nhỏ nhất + " + lim.FrontBand.ToString("0.#", inv) + " m. Chỉ hàng ngoài được kiểm.");
        // Only positive limits appear, joined with "; ", e.g. "W ≥ 3.0 m; c ≥ 2.5 m".
        string band = (lim.WMin > 0 ? "W ≥ " + lim.WMin.ToString("0.0#", inv) + " m" : "")
            + (lim.WMax > 0 ? (lim.WMin > 0 ? "; " : "") + "W_ct ≤ " + lim.WMax.ToString("0.0#", inv) + " m" : "")
            + (lim.CMin > 0 ? (lim.WMin > 0 || lim.WMax > 0 ? "; " : "") + "c ≥ " + lim.CMin.ToString("0.0#", inv) + " m" : "");
        // An empty band means only measurements are shown; otherwise the user's basis is cited, or
        // a note says none was given.
        list.Add(band.Length == 0
            ? "Khoảng cho phép: chưa nhập — chỉ tính số đo, không kết luận."
            : userBasis.Trim().Length > 0
                ? "Khoảng cho phép (" + band + ") theo: " + userBasis.Trim() + "."
                : "Khoảng cho phép (" + band + "): do người dùng nhập — CHƯA CÓ CĂN CỨ VĂN BẢN (chờ hộ chiếu khoan nổ mìn mẫu / quy định của Công ty; ghi vào ô Căn cứ khi có).");
        return list;
    }
}
