/*
 * Turns borehole seam hits and cross-section control points into a seam roof or floor surface.
 * HolePoints takes one point per real borehole that hits the seam. SectionPoints adds section
 * points, skipping stations that lie next to a hole projected onto the line. Check merges both
 * lists into the final point set and decides whether a surface can be built. BuildTin needs at
 * least three points and assumes Check already passed. It triangulates them, clips to an optional
 * boundary and can then remove triangles that cross faults.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DraneVik.Plugin.Features.Geology.Reserve.Logic;
using DraneVik.Plugin.Features.Layers.Logic;
using DraneVik.Plugin.Features.OpenPit.Logic;

namespace DraneVik.Plugin.Features.Geology.Logic;

/// <summary>Điểm một mặt bao vỉa: (E,N) + cao độ Z, kèm nguồn gốc (tên lỗ / "MC &lt;tuyến&gt; #n").</summary>
/// <param name="Source">Tên lỗ khoan hoặc "MC &lt;tuyến&gt; #&lt;n&gt;" để báo lỗi/ghi layer.</param>
/// <param name="FromSection">True nếu điểm suy từ mặt cắt (không có lỗ).</param>
public sealed record SeamSurfacePoint(string Source, double E, double N, double Z, bool FromSection = false);

/// <summary>Kết quả kiểm bộ điểm một bề mặt bao vỉa.</summary>
/// <param name="Points">Điểm đạt (đã loại trùng + điểm mặt cắt sát lỗ + cao độ 0).</param>
/// <param name="Holes">Số lỗ khoan gặp vỉa (điểm "thật", cần ≥ 3).</param>
/// <param name="SectionPoints">Số điểm còn lại lấy trên mặt cắt.</param>
/// <param name="Warnings">Cảnh báo không chặn (ít lỗ, đã tự bỏ điểm trùng/sát…).</param>
/// <param name="Errors">Lỗi chặn (ít điểm, thẳng hàng…).</param>
public sealed record SeamPointCheck(List<SeamSurfacePoint> Points, int Holes, int SectionPoints,
    List<string> Warnings, List<string> Errors)
{
    /// <summary>
    /// Only blocking errors make this false; any number of warnings still leaves the check passing.
    /// </summary>
    public bool Ok => Errors.Count == 0;
}

public static class SeamSurface
{
    public const double KeepHullEdge = 100000d;

    /// <summary>
    /// Roof maps to "vách" and every other side value maps to "trụ".
    /// </summary>
    public static string SideName(SeamSide s) => s == SeamSide.Roof ? "vách" : "trụ";
    /// <summary>Tên số của lớp vỉa trong tên layer/mặt (bỏ dấu chấm: "I.2" → "I2").</summary>
    public static string SeamToken(string seam) => LayerStandard.ToToken(seam.Replace(".", ""));
    /// <summary>Tên bề mặt theo quy chuẩn: VIA_&lt;vỉa&gt;_&lt;VACH|TRU&gt;.</summary>
    public static string SurfaceName(string seam, SeamSide side) =>
        $"VIA_{SeamToken(seam)}_{(side == SeamSide.Roof ? "VACH" : "TRU")}";
    /// <summary>
    /// Point layer name is "DC-" followed by the surface name, so points and surface share one
    /// seam/side token.
    /// </summary>
    public static string PointLayer(string seam, SeamSide side) => "DC-" + SurfaceName(seam, side);

    /// <summary>Điểm lỗ khoan: mỗi lỗ **thật** gặp vỉa → mặt <paramref name="side"/>
    /// tại độ sâu tương ứng (hoặc bỏ qua nếu lỗ không gặp vỉa đó). Nếu lỗ gặp cùng vỉa nhiều lần
    /// (đứt gãy / vỉa lặp) thì lấy lần gặp ĐẦU và ghi cảnh báo.</summary>
    public static List<SeamSurfacePoint> HolePoints(GeoProject p, RockTable rocks, string seam,
        SeamSide side, List<string>? notes = null)
    {
        var pts = new List<SeamSurfacePoint>();
        // Holes whose Real flag is false never contribute points.
        foreach (var h in p.Holes.Where(x => x.Real))
        {
            // Seam names match case-insensitively, so "i.2" and "I.2" are the same seam.
            var hits = p.SeamsOf(h, rocks).Where(x => string.Equals(x.Seam, seam, StringComparison.OrdinalIgnoreCase)).ToList();
            if (hits.Count == 0) continue;
            if (hits.Count > 1) notes?.Add($"{h.Name} gặp vỉa {seam} {hits.Count} lần (đứt gãy / lặp vỉa?) — lấy lần gặp đầu.");
            // Roof takes the roof depth of the first hit and Floor takes its floor depth;
            // p.UseDeviation decides which trajectory the depth is located on.
            var bp = Borehole.At(h.Trajectory(p.UseDeviation), side == SeamSide.Roof ? hits[0].Roof : hits[0].Floor);
            pts.Add(new SeamSurfacePoint(h.Name, bp.Y, bp.X, bp.Z));  // E = Y (đông), N = X (bắc)
        }
        return pts;
    }

    /// <summary>Điểm (E,N) trên tuyến tại chiều tuyến <paramref name="s"/> (ngoại suy ra ngoài đầu/cuối).</summary>
    public static (double E, double N) PointAt(IReadOnlyList<(double S, double Y)> line, double s)
    {
        // An empty line gives the origin, and a single vertex is returned for every station.
        if (line.Count == 0) return (0, 0);
        if (line.Count == 1) return (line[0].S, line[0].Y);
        double acc = 0;
        for (int k = 1; k < line.Count; k++)
        {
            var (ax, ay) = line[k - 1];
            var (bx, by) = line[k];
            double seg = Math.Sqrt((bx - ax) * (bx - ax) + (by - ay) * (by - ay));
            bool last = k == line.Count - 1;
            // Takes the first non-zero segment whose end lies at or past s. A negative s uses the
            // first segment and s past the end uses the last, so t leaves 0..1 and the point is
            // extrapolated. Example: vertices (0,0),(3,4),(3,10) and s=7. The first segment has
            // length 5, so the second (length 6) gives t=1/3 and (3,6). With s=-5, t=-1 gives
            // (-3,-4).
            if (seg > 0 && (s <= acc + seg || last || (k == 1 && s < 0)))
            {
                double t = (s - acc) / seg;
                return (ax + t * (bx - ax), ay + t * (by - ay));
            }
            acc += seg;
        }
        // Reached only when the final segment has zero length (or all do); then the last vertex is
        // returned without extrapolation.
        return (line[line.Count - 1].S, line[line.Count - 1].Y);
    }

    /// <summary>Các điểm vỉa lấy từ một mặt cắt: mỗi điểm (chiều tuyến, cao độ) trong
    /// <paramref name="control"/> mà KHÔNG có lỗ khoan gốc nào trong <paramref name="holeTolS"/> mét
    /// (theo chiều tuyến, lỗ cách tuyến ≤ <paramref name="maxOffset"/>) thì thành điểm mặt cắt.</summary>
    public static List<SeamSurfacePoint> SectionPoints(string lineName, IReadOnlyList<(double S, double Y)> line,
        IReadOnlyList<(double S, double Z)> control, IReadOnlyList<SeamSurfacePoint> holes,
        double holeTolS = 1.0, double maxOffset = 200.0)
    {
        // Lỗ gốc theo chiều tuyến (bỏ điểm mặt cắt).
        var holeS = holes.Where(h => !h.FromSection)
            .Select(h => GeoSection.Project(line, h.E, h.N))
            .Where(so => Math.Abs(so.Offset) <= maxOffset)
            .Select(so => so.S).ToList();
        // Holes further than maxOffset from the line are ignored, so they never suppress section
        // points.
        var res = new List<SeamSurfacePoint>();
        int idx = 0;
        foreach (var (s, z) in control)
        {
            // The counter also advances for skipped points, so names keep their position in
            // control, e.g. "#3" stays "#3" when #2 was dropped.
            idx++;
            // Example: hole projected at station 250.4 and control point at 251.2; the difference
            // 0.8 is within 1.0, so the point is skipped.
            if (holeS.Any(hs => Math.Abs(hs - s) <= holeTolS)) continue; // sát lỗ → lấy điểm lỗ
            // Stations outside the line's length are placed by extrapolation along the end
            // segments.
            var (e, n) = PointAt(line, s);
            res.Add(new SeamSurfacePoint($"MC {lineName} #{idx}", e, n, z, true));
        }
        return res;
    }

    /// <summary>Kiểm bộ điểm: BỎ ĐIỂM TRÙNG tọa độ trước (giữ một, cảnh báo), bỏ điểm mặt cắt sát
    /// lỗ khoan (&lt;1 m, lấy điểm lỗ), nâng cao độ 0 lên 0,1 mm (Lộ thiên bỏ cao độ 0 khi dựng bề mặt).
    /// Lỗi chặn (còn lại): &lt;3 điểm, thẳng hàng. Không đủ 3 lỗ khoan thì cảnh báo (không chặn).</summary>
    public static SeamPointCheck Check(IReadOnlyList<SeamSurfacePoint> pts, string seam, SeamSide side,
        double dupTol = 0.01)
    {
        var warnings = new List<string>();
        var errors = new List<string>();
        var distinct = new List<SeamSurfacePoint>();
        var dups = new List<string>();
        int droppedNearHole = 0, nudged = 0;
        // Hole points go first, and the sort keeps the input order within each group. A hole
        // therefore wins over a coincident section point, and every hole is already in the list
        // before any section point is tested for nearness.
        foreach (var p in pts.OrderBy(q => q.FromSection ? 1 : 0))
        {
            var q = p;
            // Duplicates are judged on horizontal distance only, and Z is ignored; the earlier
            // point is kept.
            var existing = distinct.FirstOrDefault(k => Dist(k, q) < dupTol);
            if (existing is not null) { dups.Add($"{q.Source} trùng {existing.Source}"); continue; }
            // The 1 m near-hole distance is fixed and does not follow dupTol.
            if (q.FromSection && distinct.Any(k => !k.FromSection && Dist(k, q) < 1.0)) { droppedNearHole++; continue; }
            // The record is copied with a new Z, so the caller's list is left unchanged.
            if (Math.Abs(q.Z) < 1e-9) { q = q with { Z = 0.0001 }; nudged++; }
            distinct.Add(q);
        }
        // Counts holes after deduplication, so two holes at one location count once.
        int holes = distinct.Count(q => !q.FromSection);
        int sec = distinct.Count(q => q.FromSection);
        string what = $"{SideName(side)} vỉa {seam}";
        if (dups.Count > 0)
            warnings.Add($"{dups.Count} điểm trùng vị trí (< {dupTol * 100:0.#} cm) — chỉ lấy một: {string.Join("; ", dups.Take(5))}{(dups.Count > 5 ? "…" : "")}.");
        if (droppedNearHole > 0)
            warnings.Add($"Bỏ {droppedNearHole} điểm mặt cắt nằm sát lỗ khoan (< 1 m) — lấy điểm lỗ khoan.");
        if (nudged > 0)
            warnings.Add($"{nudged} điểm cao độ đúng 0 — nâng 0,1 mm (Lộ thiên bỏ điểm cao độ 0 khi dựng bề mặt).");
        // A low hole count only warns; a blocking error comes from the point count or collinearity
        // below.
        if (holes < 3)
            warnings.Add($"Chỉ có {holes} lỗ khoan gặp {what} (ít hơn 3) — bề mặt "
                + (distinct.Count >= 3 ? "dựa nhiều vào điểm trên mặt cắt, kiểm kỹ." : "không đủ điểm để dựng."));
        if (distinct.Count < 3)
            errors.Add($"Cần ít nhất 3 điểm để dựng bề mặt {what} (mới có {distinct.Count}: {holes} lỗ khoan, {sec} điểm mặt cắt).");
        else if (Collinear(distinct))
            errors.Add($"Các điểm {what} nằm trên một đường thẳng — không dựng được mặt (cần lỗ khoan ngoài đường đó).");
        return new SeamPointCheck(distinct, holes, sec, warnings, errors);
    }

    /// <summary>TIN của bề mặt vỉa: dựng từ các điểm, cắt theo bao ranh <paramref name="boundary"/>
    /// (null = không cắt). <paramref name="maxEdge"/> = cạnh tam giác dài nhất (0 → không giới hạn).
    /// <paramref name="faults"/> khác null và không rỗng → bỏ tam giác cắt ngang qua đứt gãy
    /// (<see cref="IsoMap.CutFaults"/>).</summary>
    public static (TinModel Tin, int Cut, List<string> Warnings) BuildTin(IReadOnlyList<SeamSurfacePoint> pts,
        IReadOnlyList<(double X, double Y)>? boundary = null,
        IReadOnlyList<IReadOnlyList<(double, double)>>? faults = null, double maxEdge = 0)
    {
        // Throws instead of returning an error, so callers are expected to run Check first.
        if (pts.Count < 3) throw new InvalidOperationException($"Cần ít nhất 3 điểm để dựng bề mặt (mới có {pts.Count}).");
        var data = new SurfaceData { Boundary = boundary };
        data.Points.AddRange(pts.Select(p => new P3(p.E, p.N, p.Z)));
        // A maxEdge of 0 or below becomes 1e12, which in practice removes the edge-length limit.
        var result = TinBuilder.Build(data,
            new TinBuildOptions(maxEdge > 0 ? maxEdge : 1e12, 0.01, EdgeMode.KeepPoints));
        var warnings = new List<string>(result.Warnings);
        var tin = result.Tin;
        int cut = 0;
        // Null or empty faults skip the cut, and Cut stays 0.
        if (faults is { Count: > 0 })
        {
            (tin, cut) = IsoMap.CutFaults(tin, faults);
            // A surface with no triangles left after the cut is treated as a failure, not
            // returned.
            if (tin.TriangleCount == 0)
                throw new InvalidOperationException("Mọi tam giác đều cắt qua đứt gãy — kiểm lại đường đứt gãy đã chọn.");
        }
        return (tin, cut, warnings);
    }
    /// <summary>
    /// Horizontal (E,N) distance only; elevation never affects duplicate or near-hole tests.
    /// </summary>
    private static double Dist(SeamSurfacePoint a, SeamSurfacePoint b) =>
        Math.Sqrt((a.E - b.E) * (a.E - b.E) + (a.N - b.N) * (a.N - b.N));

    /// <summary>Thẳng hàng nếu mọi điểm nằm trong 0,01 m của đường nối điểm đầu với điểm xa nó nhất.</summary>
    private static bool Collinear(IReadOnlyList<SeamSurfacePoint> pts)
    {
        // Uses the first point as anchor and the point farthest from it as the line end, so the
        // baseline is as long as possible.
        var a = pts[0];
        var b = pts.OrderByDescending(q => Dist(a, q)).First();
        double len = Dist(a, b);
        // All points coinciding horizontally counts as collinear.
        if (len < 1e-9) return true;
        // The cross product divided by len is the perpendicular distance to line a-b. Example:
        // a(0,0), b(100,0), q(50,0.005) gives 0.5/100=0.005, which is under 0.01, so q counts as
        // on the line.
        return pts.All(q => Math.Abs((b.E - a.E) * (q.N - a.N) - (b.N - a.N) * (q.E - a.E)) / len < 0.01);
    }
}

/// <summary>Một mặt cắt: tên tuyến + chiều tuyến + {tên mặt: diện tích ngang} — một điểm không
/// có diện tích ở một mặt nghĩa là tại đó không có mặt đó.</summary>
public sealed record SeamSectionArea(string Line, double Station, IReadOnlyDictionary<string, double> Areas);
