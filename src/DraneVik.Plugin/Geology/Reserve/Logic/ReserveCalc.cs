/*
 * Turns a closed block outline and the borehole seam records into one reserve row: plan area,
 * effective dip, true area, thickness, volume, density, tonnes and thickness-weighted quality,
 * plus a list of issues for anything missing. Compute does the work; the caller passes the
 * polygon, the seam quality rows, the settings, a dip already taken from a TIN by SurfaceDip, the
 * set of deviated hole names and a density from the code table. Each stage feeds the next, so a
 * null at one stage leaves every later value null and adds an issue. Totals then sums only the
 * issue-free rows by seam and category, and NextName and LabelPoint name and place the block
 * labels.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DraneVik.Plugin.Features.Geology.Logic;
using DraneVik.Plugin.Features.Survey.Logic;
using DraneVik.Plugin.Features.OpenPit.Logic;
using DraneVik.Plugin.Core.Geometry;

namespace DraneVik.Plugin.Features.Geology.Reserve.Logic;

#if RESERVE_RECORDS_IN_CALC // an older copy of ReserveRow and ReserveTotal: the build takes ReserveRow.cs and ReserveTotal.cs
/// <summary>Kết quả tính một khối.</summary>
public sealed record ReserveRow(
    ReserveBlock Block,
    double PlanArea,                 // S_ngang (m²)
    double? Dip,                     // α (độ, hiệu dụng)
    string DipSource,
    double? TrueArea,                // S_thật (m²)
    double? Thickness,               // m (m)
    string ThicknessSource,
    double? Volume,                  // V (m³)
    double? Density,                 // d (t/m³)
    string DensitySource,
    double? Tonnes,                  // Q (t)
    double? Ash,                     // A,χ (hiệu dụng)
    IReadOnlyList<BlockHole> Holes,
    IReadOnlyList<string> Issues,    // thiếu/ghi chú
    IReadOnlyDictionary<string, double> ExtraAvg)
{
    /// <summary>
    /// Compute adds an issue wherever area, dip, thickness or density ends up missing, so an Ok row
    /// always has non-null TrueArea, Volume and Tonnes.
    /// </summary>
    public bool Ok => Issues.Count == 0;
}

/// <summary>Tổng theo vỉa/cấp (hoặc tổng toàn mỏ).</summary>
public sealed record ReserveTotal(
    string Seam, string Category, int Count,
    double PlanArea, double TrueArea, double Volume, double Tonnes);
#endif

public static class ReserveCalc
{
    /// <summary>
    /// Keeps the digits in generated block names free of the user's regional settings.
    /// </summary>
    private static readonly System.Globalization.CultureInfo Inv = System.Globalization.CultureInfo.InvariantCulture;

    /// <summary>
    /// Returns a new list on each call, so a caller can change it without affecting later calls.
    /// </summary>
    public static List<string> DefaultCategories() => new()
    { "111", "121", "122", "211", "221", "222", "331", "332", "333", "334a", "334b" };

    /// <summary>Đề xuất phương pháp (hiển thị khi mở bảng).</summary>
    public static readonly string[] Basis =
    {
        "Phương pháp khối địa chất; cấp trữ lượng theo TT 60/2017/TT-BTNMT; chỉ tiêu theo báo cáo thăm dò được duyệt.",
        "S bằng: diện tích hình chiếu bằng của khối (polyline kín trên bình đồ, m²). S thật = S bằng / cos α (α: góc dốc vỉa trong khối, độ).",
        "V = S thật · m (m³); m: chiều dày thật tính trữ lượng bình quân của khối (m) = bình quân cộng chiều dày tại các lỗ khoan trong (và sát) khối; chiều dày tại lỗ khoan = chiều dày tính trữ lượng (chung − lớp kẹp, theo thân lỗ khoan) × cos α khi quy về chiều dày thật (lỗ khoan thẳng đứng).",
        "Q = V · d (tấn); d: thể trọng than (t/m³) — nhập tay theo báo cáo thăm dò được duyệt hoặc theo bảng mã nham thạch.",
        "α lấy từ bề mặt vách / trụ vỉa (TIN qua lỗ khoan — ZALDELIA_DC_BEMATVIA; chưa dựng thì TIN tạm qua các lỗ khoan gặp vỉa, ghi rõ ở nguồn α):" +
        "α_tb = arccos(Σ S bằng tam giác / Σ S nghiêng tam giác) trong khối; hoặc bình quân góc dốc đo trên lõi khoan; hoặc nhập tay. " +
        "Độ tro / chỉ tiêu chất lượng khối: bình quân gia quyền theo chiều dày tại các lỗ khoan (Σ Ak·m / Σ m).",
        "Số nhập tay (chiều dày, góc dốc, thể trọng, độ tro) thay số tự tính — ghi rõ nguồn ở cột \"Nguồn\". Đề xuất ZALDELIA: các chỉ tiêu, cấp, thể trọng theo báo cáo thăm dò / thiết kế được duyệt.",
    };

    #region Hình học

    public static double Area(IReadOnlyList<(double x, double y)> poly)
        => GeoSection.PolygonArea(poly);

    /// <summary>Điểm trong đa giác (gồm cạnh); poly cùng hệ lỗ khoan.</summary>
    public static bool Inside(IReadOnlyList<(double x, double y)> poly, double x, double y)
        => Polygon2D.Contains(poly, x, y);

    /// <summary>Khoảng cách từ điểm tới cạnh đa giác.</summary>
    public static double DistanceToEdge(IReadOnlyList<(double x, double y)> poly, double x, double y)
    {
        double best = double.MaxValue;
        // Checks every edge, including the closing edge from the last vertex back to the first; an
        // empty polygon returns double.MaxValue.
        for (int i = 0; i < poly.Count; i++)
        {
            var (x1, y1) = poly[i];
            var (x2, y2) = poly[(i + 1) % poly.Count];
            double dx = x2 - x1, dy = y2 - y1, len2 = dx * dx + dy * dy;
            // t is the point's projection onto the segment, clamped to 0..1 so the nearest point
            // stays on the segment; a zero-length segment uses t = 0, which is the distance to
            // that vertex.
            double t = len2 > 0 ? Math.Max(0, Math.Min(1, ((x - x1) * dx + (y - y1) * dy) / len2)) : 0;
            double px = x1 + t * dx, py = y1 + t * dy;
            best = Math.Min(best, Math.Sqrt((x - px) * (x - px) + (y - py) * (y - py)));
        }
        return best;
    }

    #endregion

    #region TIN bề mặt vách / trụ vỉa ((ZALDELIA_DC_BEMATVIA))

    /// <summary>
    /// α_tb của khối từ TIN bề mặt vách/trụ vỉa: cos α_tb = ΣS_bằng / ΣS_nghiêng trên các tam giác
    /// có tâm nằm trong khối (α = arccos(Σ S_bằng / Σ S_nghiêng) tổng qua khối).
    /// Không có tam giác đáng kể trong khối thì lấy độ dốc TIN tại tâm khối; null khi không tra được.
    /// </summary>
    public static double? SurfaceDip(TinModel tin, IReadOnlyList<(double x, double y)> poly)
    {
        double sFlat = 0, sSlope = 0;
        double x1 = poly.Min(p => p.x), x2 = poly.Max(p => p.x), y1 = poly.Min(p => p.y), y2 = poly.Max(p => p.y);
        // The polygon's bounding box only narrows the candidate triangles; the centroid test below
        // decides which ones count.
        foreach (var t in tin.TrianglesNear(x1, y1, x2, y2))
        {
            var (a, b, c) = tin.Triangle(t);
            // TIN coordinates are stored relative to OffsetX/OffsetY, so the offset is added back
            // before testing against the polygon; the edge vectors below are differences, so they
            // need no offset.
            double cx = (tin.X[a] + tin.X[b] + tin.X[c]) / 3 + tin.OffsetX;
            double cy = (tin.Y[a] + tin.Y[b] + tin.Y[c]) / 3 + tin.OffsetY;
            if (!Inside(poly, cx, cy)) continue;
            double ex1 = tin.X[b] - tin.X[a], ey1 = tin.Y[b] - tin.Y[a], ez1 = tin.Z[b] - tin.Z[a];
            double ex2 = tin.X[c] - tin.X[a], ey2 = tin.Y[c] - tin.Y[a], ez2 = tin.Z[c] - tin.Z[a];
            // (nx, ny, nz) is the cross product of two edges, and half its length is the
            // triangle's sloped area. Half of |nz| is its plan area, so the ratio of the two is
            // cos of its dip. Example: on the plane z = x the ratio is 0.707, which gives 45°.
            double nx = ey1 * ez2 - ez1 * ey2, ny = ez1 * ex2 - ex1 * ez2, nz = ex1 * ey2 - ey1 * ex2;
            sFlat += Math.Abs(nz) / 2;
            sSlope += Math.Sqrt(nx * nx + ny * ny + nz * nz) / 2;
        }
        // Summing the areas before dividing weights each triangle by its size; the Min(1, …) stops
        // rounding from pushing the ratio above 1, where Acos would return NaN.
        if (sSlope > 1e-9 && sFlat > 1e-9)
            return Math.Acos(Math.Min(1, sFlat / sSlope)) * 180 / Math.PI;

        // Fallback: dốc riêng tại tâm khối (tam giác nghiêng ngay dưới đúng tâm).
        double cxm = poly.Average(p => p.x), cym = poly.Average(p => p.y);
        // The slope from TryGetSlope is treated as a tangent and turned into degrees; null is
        // returned when no slope can be read at the vertex mean of the outline.
        if (!tin.TryGetSlope(cxm, cym, out _, out double slope, out _)) return null;
        return Math.Atan(slope) * 180 / Math.PI;
    }

    #endregion
    #region Tính trữ lượng

    public static ReserveRow Compute(ReserveBlock b, IReadOnlyList<(double x, double y)> poly,
        IReadOnlyList<SeamQualityRow> quality, ReserveSettings s,
        double? surfaceDip,
        ISet<string> deviated,
        double tableDensity,
        string surfaceNote = "")
    {
        var issues = new List<string>();

        double area = poly.Count >= 3 ? Area(poly) : 0;
        if (area <= 0) issues.Add("ranh giới khối không kín / diện tích 0");

        if (b.Seam.Trim().Length == 0) issues.Add("chưa chọn vỉa");
        if (b.Category.Trim().Length == 0) issues.Add("chưa chọn cấp trữ lượng");

        // --- Lỗ khoan va vỉa: bên trong hoặc sát khối (≤ buffer) ---
        var hits = new List<(SeamQualityRow q, bool inside, double dist)>();
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // Rows are ordered by Roof and the HashSet keeps only the first row per hole name, so a
        // hole that hits the seam more than once contributes only its row with the smallest Roof
        // value.
        foreach (var q in quality.Where(q => string.Equals(q.Seam, b.Seam.Trim(), StringComparison.OrdinalIgnoreCase)).OrderBy(q => q.Roof))
        {
            if (!seen.Add(q.Hole)) continue;
            double qx = q.MidPt.Y, qy = q.MidPt.X;
            bool inside = poly.Count >= 3 && Inside(poly, qx, qy);
            double dist = inside ? 0 : (poly.Count >= 2 ? DistanceToEdge(poly, qx, qy) : double.MaxValue);
            // A hole outside the block is kept only when NearDistance is positive and the hole
            // lies within that distance of an edge; with NearDistance 0 only holes inside the
            // block are used.
            if (inside || (s.NearDistance > 0 && dist <= s.NearDistance))
                hits.Add((q, inside, dist));
        }

        // --- Góc dốc ---
        double? dip = null;
        string dipSrc = "";
        // Average on an empty sequence would throw, so DefaultIfEmpty supplies NaN, and the next
        // line turns that into null.
        double? boreMeanDip = hits.Where(h => h.q.Dip.HasValue).Select(h => h.q.Dip!.Value).DefaultIfEmpty(double.NaN).Average();
        if (boreMeanDip.HasValue && double.IsNaN(boreMeanDip.Value)) boreMeanDip = null;
        // Dip priority is a manual block value first, then the surface dip (only under the Auto or
        // Surface source), then the mean core dip (under any source except Manual). Under Core the
        // surface dip is ignored, and under Manual only the block value counts.
        if (b.Dip is double m)
        {
            dip = m;
            dipSrc = "nhập tay";
        }
        else if (s.DipSource is ReserveDipSource.Auto or ReserveDipSource.Surface
                  && surfaceDip is double sd)
        {
            dip = sd;
            dipSrc = (s.DipSource == ReserveDipSource.Auto ? "bề mặt trụ vỉa" : "bề mặt vách vỉa")
                   + (surfaceNote.Trim().Length > 0 ? " (" + surfaceNote.Trim() + ")" : "");
        }
        else if (s.DipSource != ReserveDipSource.Manual && boreMeanDip is double bm)
        {
            dip = bm;
            dipSrc = $"lõi khoan ({hits.Count(h => h.q.Dip.HasValue)} lỗ)";
        }

        if (dip is null)
            issues.Add(s.DipSource == ReserveDipSource.Manual
                ? "chưa nhập góc dốc"
                : s.DipSource == ReserveDipSource.Core
                    ? "lỗ khoan trong khối không có góc dốc đo — nhập tay"
                    : "chưa có bề mặt vách / trụ vỉa (ZALDELIA_DC_BEMATVIA) phủ khối, lỗ khoan cũng không có góc dốc đo — nhập tay");
        else if (dip is (< 0 or >= 89))
        {
            issues.Add($"góc dốc {dip:0.#}° ngoài 0–89°");
            dip = null;
        }

        // With no valid dip, cos is 1, but trueArea is still null below because it checks dip, not
        // cos.
        double cos = dip is double d ? Math.Cos(d * Math.PI / 180) : 1;

        // --- Chiều dày ---
        var holes = hits.OrderBy(h => h.q.Hole, Survey.Logic.NaturalComparer.Instance).Select(h =>
        {
            double t = h.q.Thickness;
            // When true thickness is asked for and a dip is known, the along-hole thickness is
            // projected by cos α, for example 2.0 m at 30° gives 1.732 m; otherwise TrueThickness
            // holds the along-hole value.
            double tt = s.TrueThickness && dip is not null ? t * cos : t;
            return new BlockHole(h.q.Hole, t, tt, h.q.Ash, h.q.Dip, h.inside, h.dist, h.q.Extra,
                deviated.Contains(h.q.Hole));
        }).ToList();

        double? thickness = null;
        string thickSrc = "";
        if (b.Thickness is double th)
        {
            thickness = th;
            thickSrc = "nhập tay";
        }
        else if (holes.Count > 0)
        {
            // Plain mean over all hits, inside and near alike, for example holes at 1.8, 2.0 and
            // 2.5 m give 2.1 m.
            thickness = holes.Average(h => h.TrueThickness);
            int ins = holes.Count(h => h.Inside);
            thickSrc = $"TB {holes.Count} lỗ khoan"
                       + (holes.Count > ins ? $" ({ins} trong, {holes.Count - ins} sát)" : "")
                       + (s.TrueThickness && dip is not null ? " × cos α" : " theo thân lỗ");
            if (s.TrueThickness && dip is not null && holes.Any(h => h.Deviated))
                issues.Add("có lỗ khoan cong — quy về chiều dày thật theo cos α là gần đúng, kiểm lại");
        }
        if (thickness is null)
            issues.Add("không có lỗ khoan gặp vỉa trong / sát khối — nhập chiều dày tay hoặc tăng khoảng \"sát khối\"");
        else if (thickness is <= 0)
        {
            issues.Add("chiều dày ≤ 0");
            thickness = null;
        }

        // --- Chất lượng (bình quân gia quyền theo chiều dày) ---
        double? ash = b.Ash;
        // A manual ash value on the block replaces the computed one entirely.
        if (ash is null)
        {
            var withAsh = holes.Where(h => h.Ash is not null && h.TrueThickness > 0).ToList();
            double w = withAsh.Sum(h => h.TrueThickness);
            // Holes without ash or with thickness 0 are left out of both sums, for example 2 m at
            // 20 and 1 m at 35 give (40 + 35) / 3 = 25.
            ash = w > 0 ? withAsh.Sum(h => h.Ash!.Value * h.TrueThickness) / w : null;
        }
        var extras = new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase);
        foreach (var ek in holes.SelectMany(h => h.Extra.Keys).Distinct(StringComparer.OrdinalIgnoreCase))
        {
            // Each extra indicator is averaged only over the holes that carry that key, so every
            // key can have a different set of weights.
            var withEx = holes.Where(h => h.Extra.ContainsKey(ek) && h.TrueThickness > 0).ToList();
            double w = withEx.Sum(h => h.TrueThickness);
            if (w > 0) extras[ek] = withEx.Sum(h => h.Extra[ek] * h.TrueThickness) / w;
        }

        // --- Thể trọng ---
        double? density = null;
        string densSrc = "";
        // Density priority is the block value, then the sheet default, then the code-table
        // density; a value of zero or less at any level falls through to the next.
        if (b.Density is double dn && dn > 0)
        {
            density = dn;
            densSrc = "nhập tay";
        }
        else if (s.DefaultDensity > 0)
        {
            density = s.DefaultDensity;
            densSrc = "mặc định của bảng tính";
        }
        else if (tableDensity > 0)
        {
            density = tableDensity;
            densSrc = "bảng mã (than)";
        }
        else
            issues.Add("chưa có thể trọng — nhập ở khối, ở \"thể trọng mặc định\" hoặc tỷ trọng mã than trong bảng mã");

        // --- Kết quả ---
        double? trueArea = dip is null || area <= 0 ? null : area / cos;  // S = S_bằng / cos α
        double? volume = trueArea is null || thickness is null ? null : trueArea.Value * thickness.Value;
        // Volume and tonnes are null as soon as any input is null, and Compute has already added
        // an issue for that input.
        double? tonnes = volume is null || density is null ? null : volume.Value * density.Value;

        return new ReserveRow(b, area, dip, dipSrc, trueArea, thickness, thickSrc, volume,
            density, densSrc, tonnes, ash, holes, issues, extras);
    }

    public static List<ReserveTotal> Totals(IReadOnlyList<ReserveRow> rows)
    {
        // Rows that have issues are left out of every total.
        var ok = rows.Where(r => r.Ok).ToList();
        var res = new List<ReserveTotal>();
        // Seams are grouped without regard to case and sorted in natural order, so "V2" comes
        // before "V10"; each group key keeps the spelling of its first row.
        foreach (var g in ok.GroupBy(r => r.Block.Seam.Trim(), StringComparer.OrdinalIgnoreCase)
                            .OrderBy(g => g.Key, Survey.Logic.NaturalComparer.Instance))
        {
            // For each seam the result holds one row per category in ordinal order, then the seam
            // sum under "Cộng". After all seams come the per-category sums over all seams, and
            // then a grand total if any row is Ok.
            foreach (var c in g.GroupBy(r => r.Block.Category.Trim(), StringComparer.OrdinalIgnoreCase)
                               .OrderBy(c => c.Key, StringComparer.Ordinal))
                res.Add(MakeTotal(g.Key, c.Key, c));
            res.Add(MakeTotal(g.Key, "Cộng", g)); // tổng vỉa
        }
        foreach (var c in ok.GroupBy(r => r.Block.Category.Trim(), StringComparer.OrdinalIgnoreCase)
                            .OrderBy(c => c.Key, StringComparer.Ordinal))
            res.Add(MakeTotal("Mọi vỉa", c.Key, c));
        if (ok.Count > 0) res.Add(MakeTotal("Tổng", "", ok));
        return res;
    }

    internal static ReserveTotal MakeTotal(string seam, string cat, IEnumerable<ReserveRow> rs)
    {
        var l = rs.ToList();
        // Null values count as 0; Totals passes only Ok rows, which have no nulls, so this matters
        // only for other callers.
        return new ReserveTotal(seam, cat, l.Count,
            l.Sum(r => r.PlanArea), l.Sum(r => r.TrueArea ?? 0),
            l.Sum(r => r.Volume ?? 0), l.Sum(r => r.Tonnes ?? 0));
    }
    #endregion

    #region Tiện ích

    /// <summary>Tên khối tự tăng K1, K2, … (bỏ qua tên đã có).</summary>
    public static string NextName(IEnumerable<string> names)
    {
        // The first number from 1 whose "K" name is not used is returned, with names compared
        // without regard to case, for example existing K1 and k3 give K2.
        var used = new HashSet<string>(names, StringComparer.OrdinalIgnoreCase);
        for (int i = 1; ; i++)
            if (!used.Contains("K" + i.ToString(Inv))) return "K" + i.ToString(Inv);
    }

    /// <summary>Chọn điểm ghi tên khối bên trong vùng phức hợp.</summary>
    public static (double x, double y) LabelPoint(IReadOnlyList<(double x, double y)> poly)
    {
        if (poly.Count == 0) return (0, 0);
        // Trọng tâm diện tích; suy biến thì lấy trung bình các đỉnh.
        double a = 0, cx = 0, cy = 0;
        for (int i = 0; i < poly.Count; i++)
        {
            var (x1, y1) = poly[i];
            var (x2, y2) = poly[(i + 1) % poly.Count];
            double cr = x1 * y2 - x2 * y1;
            a += cr; cx += (x1 + x2) * cr; cy += (y1 + y2) * cr;
        }
        // A zero-area outline, such as collinear points, would divide by zero, so the mean of its
        // vertices is used instead.
        if (Math.Abs(a) < 1e-12) return (poly.Average(p => p.x), poly.Average(p => p.y));
        cx /= 3 * a; cy /= 3 * a;
        if (Inside(poly, cx, cy)) return (cx, cy);

        // Trọng tâm nằm ngoài (hình lõm): quét đường y = cy, lấy đoạn trong dài nhất.
        var xs = new List<double>();
        for (int i = 0; i < poly.Count; i++)
        {
            var (x1, y1) = poly[i];
            var (x2, y2) = poly[(i + 1) % poly.Count];
            // This half-open test counts a vertex that lies on the line y = cy only once and skips
            // horizontal edges, so y2 − y1 is never zero in the division.
            if ((y1 > cy) != (y2 > cy))
                xs.Add(x1 + (cy - y1) / (y2 - y1) * (x2 - x1));
        }
        xs.Sort();
        double best = 0, bx = cx;
        // After sorting, each pair of crossings bounds one stretch inside the outline; the
        // midpoint of the widest stretch is used, and if there are no crossings x stays at the
        // centroid.
        for (int i = 0; i + 1 < xs.Count; i += 2)
            if (xs[i + 1] - xs[i] > best) { best = xs[i + 1] - xs[i]; bx = (xs[i] + xs[i + 1]) / 2; }
        return (bx, cy);
    }
    #endregion
}
