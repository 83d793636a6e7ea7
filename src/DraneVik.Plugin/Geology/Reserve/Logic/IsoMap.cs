/*
 * Turns borehole seam rows into contour lines. Points picks one value per hole for the chosen map
 * kind. Build triangulates those points with TinBuilder and, when fault polylines are given, drops
 * triangles whose edges cross them via CutFaults. It then hands the remaining mesh to
 * ContourBuilder. CutFaults relies on the segment test Cross, which counts only crossings where
 * the edge strictly straddles the fault line. KindName, DefaultInterval, Unit and Label supply the
 * name, default spacing and label text for each map kind.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using DraneVik.Plugin.Features.Geology.Logic;
using DraneVik.Plugin.Features.OpenPit.Logic;

namespace DraneVik.Plugin.Features.Geology.Reserve.Logic;

/// <summary>Điểm khoan + giá trị đẳng.</summary>
public readonly record struct IsoPoint(string Hole, double X, double Y, double Value, double? Dip);

/// <summary>Kết quả nội suy: lưới đã cắt đứt gãy, các đường đẳng, số liệu kèm.</summary>
public sealed record IsoResult(TinModel Tin, List<ContourLine> Lines, int FaultCut,
                               List<string> Warnings);

/// <summary>Lưới đẳng: chuẩn bị số liệu từ vỉa, cắt đứt gãy, dựng đường đẳng.</summary>
public static class IsoMap
{
    public static string KindName(IsoKind k) => k switch
    {
        IsoKind.Roof => "đẳng vách",
        IsoKind.Floor => "đẳng trụ",
        IsoKind.Thickness => "đồng chiều dày",
        _ => "đồng độ tro"
    };

    /// <summary>
    /// Roof and floor elevation maps, and any kind not listed, fall to the 10 m default.
    /// </summary>
    public static double DefaultInterval(IsoKind k) => k switch
    {
        IsoKind.Thickness => 1.0,
        IsoKind.Ash => 5.0,
        _ => 10.0                                      // cao độ
    };

    public static string Unit(IsoKind k) => k is IsoKind.Ash ? "%" : "m";

    /// <summary>Nhãn giá trị — tối thiểu 1 chữ số để ngấn nhỏ (vd 4,5%) không bị làm tròn thành 0;
    /// ngấn nguyên thì bỏ số lẻ.</summary>
    public static string Label(double level, double interval)
    {
        // Decimal places come from the interval, not the level. Interval 5 gives 0 places.
        // Intervals 2.5 or 0.5 give 1 place, so level 4.5 prints as 4.5. Interval 0.05 gives 2
        // places.
        int dp = interval >= 1 && Math.Abs(interval - Math.Round(interval)) < 1e-9 ? 0 : interval >= 0.1 ? 1 : 2;
        // InvariantCulture keeps a dot as the decimal separator whatever the machine locale.
        return level.ToString(dp == 0 ? "0" : "0." + new string('0', dp), CultureInfo.InvariantCulture);
    }

    /// <summary>Số liệu lỗ tới vỉa → điểm + giá trị (cao độ vách/trụ, chiều dày, tro).
    /// Bỏ lỗ không lấy được giá trị.</summary>
    public static List<IsoPoint> Points(IEnumerable<SeamQualityRow> rows, string seam, IsoKind kind,
                                        List<string>? skipped = null)
    {
        var pts = new List<IsoPoint>();
        // Holes are compared case-insensitively, and only the first matching row per hole is used.
        // A later row for the same hole is ignored even when the first one had no value.
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var r in rows)
        {
            if (!string.Equals(r.Seam, seam, StringComparison.OrdinalIgnoreCase)) continue;
            if (!seen.Add(r.Hole)) continue;
            // Roof and floor maps take the roof or floor point position; thickness and ash maps
            // take the mid point.
            var pt = kind switch { IsoKind.Roof => r.RoofPt, IsoKind.Floor => r.FloorPt, _ => r.MidPt };
            double? v = kind switch { IsoKind.Roof => r.RoofPt.Z, IsoKind.Floor => r.FloorPt.Z,
                                      IsoKind.Thickness => r.Thickness, _ => r.Ash };
            // A null value drops the hole and, when a list is passed, records it there for
            // reporting.
            if (v is null) { skipped?.Add($"{r.Hole}: chưa có độ tro vỉa {seam}"); continue; }
            pts.Add(new IsoPoint(r.Hole, pt.Y, pt.X, v.Value, r.Dip));
        }
        return pts;
    }

    /// <summary>Nội suy + cắt tam giác nào đi qua đường đứt gãy + dựng đẳng.</summary>
    public static IsoResult Build(IReadOnlyList<IsoPoint> pts, double interval, int majorEvery,
                                  IReadOnlyList<(double X, double Y)>? boundary = null,
                                  IReadOnlyList<IReadOnlyList<(double X, double Y)>>? faults = null,
                                  double maxEdge = 0)
    {
        if (interval <= 0) throw new ArgumentException("Khoảng đều phải lớn hơn 0.");
        // At least three points are required before any build work starts.
        if (pts.Count < 3)
            throw new InvalidOperationException(
                $"Cần ít nhất 3 lỗ khoan có số liệu để nội suy (mới có {pts.Count}).");

        var data = new SurfaceData { Boundary = boundary };
        data.Points.AddRange(pts.Select(p => new P3(p.X, p.Y, p.Value)));
        // A maxEdge of 0 or less becomes 1e12, so no practical edge limit is applied.
        var opt = new TinBuildOptions(maxEdge > 0 ? maxEdge : 1e12, 0.01, EdgeMode.KeepPoints);

        var build = TinBuilder.Build(data, opt);
        // Builder warnings are copied into a new list so the duplicate-hole notice can be appended
        // to it.
        var warnings = new List<string>(build.Warnings);
        if (build.MergedDuplicates > 0)
            warnings.Add($"{build.MergedDuplicates} lỗ khoan trùng vị trí (< 1 cm) với lỗ khác — chỉ lấy một điểm.");
        var tin = build.Tin;
        int faultCut = 0;

        // Without faults the mesh goes to contouring unchanged and FaultCut stays 0.
        if (faults is { Count: > 0 })
        {
            (tin, faultCut) = CutFaults(tin, faults);
            // An empty mesh would yield no contours, so this case is raised as an error instead.
            if (tin.TriangleCount == 0)
                throw new InvalidOperationException("Mọi tam giác đều cắt qua đứt gãy — kiểm lại đường đứt gãy đã chọn.");
        }
        var lines = ContourBuilder.Build(tin, interval, majorEvery);
        return new IsoResult(tin, lines, faultCut, warnings);
    }

    /// <summary>Bỏ tam giác nào có cạnh cắt đoạn đứt gãy (bản đồ qua đứt gãy).</summary>
    public static (TinModel Tin, int Cut) CutFaults(TinModel tin,
        IReadOnlyList<IReadOnlyList<(double X, double Y)>> faults)
    {
        // Fault vertices are shifted by the mesh offset so they share the frame of the vertex
        // coordinates. A polyline with fewer than two vertices adds no segment.
        var segs = new List<((double X, double Y) A, (double X, double Y) B)>();
        foreach (var f in faults)
            for (int i = 0; i + 1 < f.Count; i++)
                segs.Add(((f[i].X - tin.OffsetX, f[i].Y - tin.OffsetY),
                          (f[i + 1].X - tin.OffsetX, f[i + 1].Y - tin.OffsetY)));
        var tris = new List<int>(tin.TriangleCount * 3);
        int cut = 0;
        for (int t = 0; t < tin.TriangleCount; t++)
        {
            var (a, b, c) = tin.Triangle(t);
            bool hit = false;
            // Each of the three edges is tested against every fault segment, and the first
            // crossing marks the triangle.
            foreach (var (e1, e2) in new[] { (a, b), (b, c), (c, a) })
            {
                var p1 = (tin.X[e1], tin.Y[e1]); var p2 = (tin.X[e2], tin.Y[e2]);
                if (segs.Any(s => Cross(p1, p2, s.A, s.B))) { hit = true; break; }
            }
            // Kept triangles are appended as three vertex indices; cut triangles only raise the
            // count.
            if (hit) cut++; else tris.AddRange([a, b, c]);
        }
        // The new model gets the same offset and vertex arrays and differs only in its triangle
        // index list, so the vertex indices stay valid.
        var sub = new TinModel(tin.OffsetX, tin.OffsetY, tin.X, tin.Y, tin.Z, tris.ToArray());
        return (sub, cut);
    }

    /// <summary>Hai đoạn cắt nhau (cả hai phía).</summary>
    public static bool Cross((double X, double Y) p1, (double X, double Y) p2,
                             (double X, double Y) p3, (double X, double Y) p4)
    {
        // d1 and d2 place the edge ends against the fault line; d3 and d4 place the fault ends
        // against the edge line. Edge (0,0)-(2,0) with fault (1,-1)-(1,1) gives d1=2, d2=-2,
        // d3=-2, d4=2, so they cross. An edge end within 1e-12 of the fault line never counts,
        // while a fault end on the edge line counts as the non-negative side.
        double d1 = Cross(p3, p4, p1), d2 = Cross(p3, p4, p2);
        double d3 = Cross(p1, p2, p3), d4 = Cross(p1, p2, p4);
        return (d1 > 0) != (d2 > 0) && Math.Abs(d1) > 1e-12 && Math.Abs(d2) > 1e-12
            && !((d3 >= 0) == (d4 >= 0));
    }
    /// <summary>
    /// Z component of (b-a)×(c-a): positive when c lies left of the direction from a to b, zero
    /// when the three points are collinear.
    /// </summary>
    internal static double Cross((double X, double Y) a, (double X, double Y) b, (double X, double Y) c)
        => (b.X - a.X) * (c.Y - a.Y) - (b.Y - a.Y) * (c.X - a.X);
}
