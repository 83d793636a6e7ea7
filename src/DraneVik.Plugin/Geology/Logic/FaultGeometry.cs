/*
 * Works out where a fault plane lies below its mapped trace and where it meets a vertical section.
 * PlaneZ gives the plane's elevation at one plan point from the nearest trace segment, the dip and
 * a single reference elevation. OnSection samples that along a section line, clips each step to a
 * depth band with Clip, and joins the pieces into polylines thinned by Simplify. Cuts and
 * Intersect test plan segments against traces using the Cross orientation sign. Check gathers
 * messages about bad fault records, and DipAzimuthToward derives a dip azimuth from a picked
 * point.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace DraneVik.Plugin.Features.Geology.Logic;

/// <summary>
/// Hình học đứt gãy: mặt kéo dài xuống sâu theo góc dốc và hướng cắm (công thức trực tiếp,
/// không tính lại lưới), giao với mặt cắt, kiểm tra đoạn bị vết cắt và kiểm tra dữ liệu đứt gãy.
/// </summary>
public static class FaultGeometry
{
    /// <summary>Vector đơn vị (hướng, azimut độ 0=B 90=Đ 180=N 270=Tây).</summary>
    public static (double n, double e) Dir(double azimuth)
    {
        double r = azimuth * Math.PI / 180.0;
        // Returns (sin, cos) of the azimuth; callers pair the first item with x and the second
        // with y, so 90° gives (1, 0) and 180° gives (0, -1).
        return (Math.Sin(r), Math.Cos(r));
    }

    /// <summary>
    /// Mặt phẳng kéo dài tại (x, y): đoạn vết gần nhất (ngoài hai đầu vết chấp nhận xa
    /// ≤ <paramref name="tolStrike"/>) cho zRef, hạ theo góc dốc khi đi theo hướng cắm.
    /// Null nếu không đủ vết hoặc dip ≤ 0, ≥ 89,5°.
    /// </summary>
    public static double? PlaneZ(GeoFault f, double x, double y, double tolStrike = 2.0)
    {
        var p = f.Points;
        // Near-vertical planes get no elevation here because the tangent would blow up; OnSection
        // draws them as vertical lines instead.
        if (p.Count < 2 || f.Dip <= 0.0 || f.Dip >= 89.5)
        {
            return null;
        }

        var (n, e) = Dir(f.DipAzimuth);
        double tan = Math.Tan(f.Dip * Math.PI / 180.0);
        // best keeps the smallest along-strike overrun seen so far; with >= below, a tie keeps the
        // earlier segment.
        double best = double.MaxValue, zBest = 0.0;
        bool ok = false;
        for (int i = 0; i < p.Count - 1; i++)
        {
            double px = p[i].x, py = p[i].y, qx = p[i + 1].x, qy = p[i + 1].y;
            double len = Math.Sqrt((qx - px) * (qx - px) + (qy - py) * (qy - py));
            if (len < 1e-9)
            {
                continue;
            }
            // Hệ đoạn: t dọc vết, v vuông góc vết về phía hướng cắm (xuống dốc).
            double tx = (qx - px) / len, ty = (qy - py) / len;
            double d = n * tx + e * ty;
            // Removing the along-trace part of the dip direction leaves the horizontal direction
            // square to the segment that points downdip.
            double vx = n - d * tx, vy = e - d * ty;
            double vn = Math.Sqrt(vx * vx + vy * vy);
            if (vn < 1e-6)
            {
                // Vết thẳng hàng hướng cắm: lấy hướng xuống dốc vuông góc vết.
                vx = -ty; vy = tx; vn = 1.0;
            }
            vx /= vn; vy /= vn;
            double dx = x - px, dy = y - py;
            // t is the distance along the segment from its start and v the signed offset across
            // it, positive on the downdip side.
            double t = dx * tx + dy * ty, v = dx * vx + dy * vy;
            // Ngoài đầu/cuối vết vẫn chấp nhận trong tolStrike.
            double dist = t < 0 ? -t : t > len ? t - len : 0.0;
            // Past the open ends of the whole trace only tolStrike is allowed. At inner joints the
            // overrun may be as large as the offset, so points beside a bend still find a segment.
            double allow = (i == 0 && t < 0) || (i == p.Count - 2 && t > len) ? tolStrike : Math.Max(tolStrike, Math.Abs(v));
            if (dist > allow || dist >= best)
            {
                continue;
            }
            best = dist;
            // Elevation drops by offset times tan(dip): with dip 45° and v = 10, z = ZRef − 10,
            // while points updip (negative v) lie above ZRef.
            zBest = f.ZRef - v * tan;
            ok = true;
        }
        return ok ? zBest : null;
    }

    /// <summary>
    /// Mặt kéo dài cắt mặt cắt: trả các đường z(s) liên tục trên mặt cắt, lấy mẫu theo bước
    /// <paramref name="step"/> m (50–4000 mẫu), cắt trong [zMin, zMax]. Mặt gần đứng cho
    /// đường thẳng đứng tại giao vết với tuyến.
    /// </summary>
    public static List<List<(double s, double z)>> OnSection(
        GeoFault f, IReadOnlyList<(double x, double y)> line, double zMin, double zMax, double step = 1.0)
    {
        var res = new List<List<(double s, double z)>>();
        var p = f.Points;
        if (p.Count < 2 || line.Count < 2 || zMax <= zMin)
        {
            return res;
        }
        if (f.Dip >= 89.5)
        {
            // Mặt đứng ⇒ đường thẳng đứng tại giao vết với tuyến mặt cắt.
            foreach (var (s, _) in GeoSection.Crossings(line, p.Select(q => (q.x, q.y, (double?)null)).ToList()))
            {
                // Each crossing of trace and section becomes a two-point vertical line spanning
                // the whole band.
                res.Add(new List<(double, double)> { (s, zMin), (s, zMax) });
            }
            return res;
        }

        double seg = GeoSection.Length(line);
        int n = (int)Math.Min(4000, Math.Max(50, Math.Ceiling(seg / Math.Max(step, 1e-3))));
        var cur = new List<(double s, double z)>();
        // Closes the current run, thinning it if it has at least two points, and always starts a
        // fresh one.
        void Flush()
        {
            if (cur.Count >= 2)
            {
                res.Add(Simplify(cur));
            }
            cur = new List<(double, double)>();
        }
        (double s, double z)? pend = null;
        for (int k = 0; k <= n; k++)
        {
            double s = seg * k / n;
            var xy = SeamSurface.PointAt(line, s);
            double? zd = PlaneZ(f, xy.Item1, xy.Item2);
            if (zd is null)
            {
                // With no plane elevation the run ends and the previous sample is dropped, so no
                // segment bridges the gap.
                Flush();
                pend = null;
                continue;
            }
            if (pend is not null)
            {
                // Cắt đoạn pend→(s,zd) bằng hai mặt phẳng z=zMin, zMax (Liang–Barsky).
                var hit = Clip(pend.Value, (s, zd.Value), zMin, zMax);
                if (hit is null)
                {
                    Flush();
                }
                else
                {
                    // If the clipped piece does not start where the run ended, the curve
                    // re-entered the band through zMin or zMax, so a new run begins.
                    if (cur.Count > 0 && (Math.Abs(cur[^1].s - hit.Value.a.s) > 1e-9 || Math.Abs(cur[^1].z - hit.Value.a.z) > 1e-9))
                    {
                        Flush();
                    }
                    if (cur.Count == 0)
                    {
                        cur.Add(hit.Value.a);
                    }
                    cur.Add(hit.Value.b);
                    // A clipped end short of the sample means the curve left the band, so the run
                    // ends there.
                    if (Math.Abs(hit.Value.b.s - s) > 1e-9)
                    {
                        Flush(); // hết trong (qua biên zMax/zMin)
                    }
                }
            }
            pend = (s, zd.Value);
        }
        Flush();
        return res;
    }

    /// <summary>Cắt đoạn AB vào [zMin, zMax]; null nếu nằm hẳn ngoài.</summary>
    private static ((double s, double z) a, (double s, double z) b)? Clip(
        (double s, double z) a, (double s, double z) b, double zMin, double zMax)
    {
        double t0 = 0, t1 = 1;
        double dz = b.z - a.z;
        (double s, double z) P(double t) => (a.s + t * (b.s - a.s), a.z + t * dz);
        if (Math.Abs(dz) < 1e-12)
        {
            // A level step is either wholly inside the band or wholly outside.
            return a.z < zMin || a.z > zMax ? null : (P(t0), P(t1));
        }
        // For example, a.z = 10, b.z = −10 and band [0, 20] give t_a = 0.5 and t_b = −0.5, so t0 =
        // 0 and t1 = 0.5, and the piece ends at the midpoint on z = 0.
        double t_a = (zMin - a.z) / dz, t_b = (zMax - a.z) / dz;
        t0 = Math.Max(t0, Math.Min(t_a, t_b));
        t1 = Math.Min(t1, Math.Max(t_a, t_b));
        return t0 > t1 ? null : (P(t0), P(t1));
    }

    /// <summary>Khử điểm giữa thẳng hàng.</summary>
    private static List<(double s, double z)> Simplify(List<(double s, double z)> p)
    {
        if (p.Count <= 2)
        {
            return p;
        }
        // Each middle point is tested against the line from the last kept point to the next input
        // point. It is dropped when within 1e-6 of that line or when those two points coincide,
        // and the endpoints are always kept.
        var o = new List<(double s, double z)> { p[0] };
        for (int i = 1; i < p.Count - 1; i++)
        {
            var a = o[^1];
            var c = p[i + 1];
            double cross = (p[i].s - a.s) * (c.z - a.z) - (p[i].z - a.z) * (c.s - a.s);
            double len = Math.Sqrt((c.s - a.s) * (c.s - a.s) + (c.z - a.z) * (c.z - a.z));
            if (len > 1e-12 && Math.Abs(cross) / len > 1e-6)
            {
                o.Add(p[i]);
            }
        }
        o.Add(p[^1]);
        return o;
    }

    /// <summary>Đoạn (a,b) có bị vết đứt gãy nào cắt qua thật sự không?</summary>
    public static bool Cuts(IEnumerable<IReadOnlyList<(double x, double y)>> faultLines, (double x, double y) a, (double x, double y) b)
    {
        foreach (var line in faultLines)
        {
            for (int i = 0; i + 1 < line.Count; i++)
            {
                if (Intersect(a, b, line[i], line[i + 1]))
                {
                    return true;
                }
            }
        }
        return false;
    }

    private static bool Intersect((double x, double y) p1, (double x, double y) p2,
                                  (double x, double y) p3, (double x, double y) p4)
    {
        double d1 = Cross(p3, p4, p1), d2 = Cross(p3, p4, p2), d3 = Cross(p1, p2, p3), d4 = Cross(p1, p2, p4);
        // Both sign tests must change strictly, and a or b lying on the fault line (d1 or d2 zero)
        // never counts, so a segment that merely ends on a trace is not cut. Collinear overlap
        // gives zeros and returns false.
        return (d1 > 0) != (d2 > 0) && (d3 > 0) != (d4 > 0) && Math.Abs(d1) > 1e-12 && Math.Abs(d2) > 1e-12;
    }

    /// <summary>Kiểm tra dữ liệu đứt gãy: tên trùng/trống, vết, góc dốc, hướng cắm.</summary>
    public static List<string> Check(IReadOnlyList<GeoFault> faults)
    {
        var bad = new List<string>();
        // Names are trimmed and compared ignoring case; several blank names also form a group
        // here, besides the per-record message below.
        var dup = faults.GroupBy(f => f.Name.Trim(), StringComparer.OrdinalIgnoreCase).Where(g => g.Count() > 1);
        foreach (var g in dup)
        {
            bad.Add($"Đứt gãy tên \"{g.Key}\" trùng {g.Count()} lần.");
        }
        foreach (var f in faults)
        {
            string who = f.Name.Trim().Length > 0 ? f.Name : "(chưa tên)";
            if (f.Name.Trim().Length == 0)
            {
                bad.Add("Có đứt gãy chưa có tên.");
            }
            if (f.Points.Count < 2)
            {
                bad.Add($"Đứt gãy {who}: vết cần ít nhất 2 đỉnh (lấy từ polyline trên bình đồ).");
            }
            // Dip 90 passes this check even though PlaneZ yields null from 89.5 on.
            if (f.Dip <= 0 || f.Dip > 90)
            {
                bad.Add($"Đứt gãy {who}: góc dốc {f.Dip:0.#}° ngoài (0, 90°].");
            }
            if (f.DipAzimuth < 0 || f.DipAzimuth >= 360)
            {
                bad.Add($"Đứt gãy {who}: phương vị hướng cắm {f.DipAzimuth:0.#}° ngoài 0–360°.");
            }
        }
        return bad;
    }

    /// <summary>Azimut xuống dốc: vuông góc đoạn vết gần nhất, về phía (x,y).</summary>
    public static double DipAzimuthToward(IReadOnlyList<(double x, double y)> trace, double x, double y)
    {
        double best = double.MaxValue, az = 0.0;
        for (int i = 0; i + 1 < trace.Count; i++)
        {
            double px = trace[i].x, py = trace[i].y, qx = trace[i + 1].x, qy = trace[i + 1].y;
            double dx = qx - px, dy = qy - py;
            double l2 = dx * dx + dy * dy;
            if (l2 < 1e-12)
            {
                continue;
            }
            // The projection is clamped to [0, 1] so the distance is to the nearest point of the
            // segment, not of its infinite line.
            double t = Math.Max(0, Math.Min(1, ((x - px) * dx + (y - py) * dy) / l2));
            double fx = px + t * dx, fy = py + t * dy;
            double d = Math.Sqrt((x - fx) * (x - fx) + (y - fy) * (y - fy));
            if (d >= best)
            {
                continue;
            }
            best = d;
            double l = Math.Sqrt(l2);
            double nx = -dy / l, ny = dx / l; // bên trái vết
            // The left normal is flipped to face (x, y); a point exactly on the trace keeps the
            // left side.
            if ((x - fx) * nx + (y - fy) * ny < 0)
            {
                nx = -nx; ny = -ny;
            }   // xuống dốc về (x,y)
            // Atan2(nx, ny) measures from +y toward +x. For trace (0,0)→(10,0) and point (5,−3)
            // the normal turns to (0,−1) and the azimuth is 180°. The result is 0 if every segment
            // is degenerate.
            double a = Math.Atan2(nx, ny) * 180.0 / Math.PI;
            az = a < 0 ? a + 360 : a;
        }
        return az;
    }

    /// <summary>
    /// Cross product of a→b and a→c: positive when c lies left of a→b, negative to the right, zero
    /// when collinear.
    /// </summary>
    internal static double Cross((double x, double y) a, (double x, double y) b, (double x, double y) c)
        => (b.x - a.x) * (c.y - a.y) - (b.y - a.y) * (c.x - a.x);
}
