/*
 * Computes cut and fill volumes between two TIN surfaces by sampling both at the centre of each
 * cell of a regular grid. The grid covers the overlap of their extents, optionally clipped to a
 * boundary polygon. Each grid row is scanned through the boundary's crossing intervals. In a cut
 * cell, the excavated column is split by material zone and by the coal seam between roof and
 * floor. Each slice is added to the totals, to the per-material sums, to the waste classes and to
 * the elevation bands. Fill goes only to the total and the bands. The local functions share
 * per-cell state (centre, limit heights, slide/dump flags, class lengths), so that state must be
 * set before AddCut runs. Warnings about coarse cells and stray points are gathered after the
 * loop.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace DraneVik.Plugin.Features.OpenPit.Logic;

/// <summary>Vật liệu đào từng vùng (đất bóc, than, đất phủ...).</summary>
public sealed class RockMaterial
{
    public string Name { get; set; } = "";
    /// <summary>Hệ số nở rời — khối rời = khối nguyên khối × Swell.</summary>
    public double Swell { get; set; } = 1.0;
    /// <summary>Tỉ trọng — tấn/m³.</summary>
    public double Density { get; set; } = 1.0;
    /// <summary>Cờ than — bật thì tấn tính theo công thức pha (đất kẹp + tỉ lệ thu hồi), không theo tỉ trọng.</summary>
    public bool IsCoal { get; set; }
    /// <summary>Đất kẹp thực tế — % khối lượng tổng. Chỉ dùng khi IsCoal.</summary>
    public double DirtActual { get; set; }
    /// <summary>Đất kẹp cho phép — % khối lượng tổng.</summary>
    public double DirtAllowed { get; set; }
    /// <summary>Tỉ trọng của phần đất kẹp, tấn/m³ (thường khác than sạch).</summary>
    public double DirtDensity { get; set; }
    /// <summary>Hệ số thu hồi (%/100).</summary>
    public double Recovery { get; set; } = 1;
    /// <summary>Khối đã nghiệm thu các kỳ trước, m³ — trừ ra để được khối kỳ này.</summary>
    public double AcceptedBefore { get; set; }
    /// <summary>Than có đất kẹp hoặc hệ số thu hồi khác 1 → áp công thức pha.</summary>
    public bool UsesFormula9 => IsCoal && (DirtActual != 0 || DirtAllowed != 0 || Math.Abs(Recovery - 1) > 1e-12);
    /// <summary>Tấn từ khối V: than = V·((1 − δa/100)·ρ + δn/100·ρd)·re; vật liệu khác = V·ρ.</summary>
    public double TonnesOf(double v)
        => IsCoal
            ? v * ((100 - DirtActual) / 100 * Density + DirtAllowed / 100 * DirtDensity) * Recovery
            : v * Density;
    /// <summary>
    /// MemberwiseClone makes a shallow copy, but every property is a string or a value type, so the
    /// copy shares no mutable state with the source.
    /// </summary>
    public RockMaterial Clone() => (RockMaterial)MemberwiseClone();
    /// <summary>Vật liệu mặc định: đất đá, than, đất phủ.</summary>
    public static List<RockMaterial> Defaults() => new()
    {
        new() { Name = "Đất đá", Swell = 1.45, Density = 2.5 },
        new() { Name = "Than", Swell = 1.35, Density = 1.6, IsCoal = true },
        new() { Name = "Đất phủ", Swell = 1.25, Density = 1.9 },
    };
}

/// <summary>Vùng mặt bằng gán một vật liệu riêng.</summary>
public sealed record MaterialZone(IReadOnlyList<(double X, double Y)> Polygon, int MaterialIndex);

/// <summary>
/// Settings read by GridVolume.Compute. A Boundary with fewer than three vertices is ignored. A
/// CellSize of 0 or less selects AutoCell. Non-empty LevelRanges take precedence over LevelStep,
/// and with no ranges and LevelStep at or below 0 no bands are built.
/// </summary>
public sealed class VolumeOptions
{
    /// <summary>Ranh giới tính — ngoài ranh không tính vào khối.</summary>
    public IReadOnlyList<(double X, double Y)>? Boundary { get; set; }
    /// <summary>Kích thước ô, m. 0 = tự chọn.</summary>
    public double CellSize { get; set; } = 0;
    /// <summary>Mốc chuẩn dải cao, m.</summary>
    public double LevelBase { get; set; } = 0;
    /// <summary>Chiều cao dải, m.</summary>
    public double LevelStep { get; set; } = 15;
    /// <summary>Dải cao không đều. Bỏ trống thì chia đều theo LevelStep.</summary>
    public IReadOnlyList<LevelRange>? LevelRanges { get; set; }
    /// <summary>Vật liệu — mặc định chỉ số 1 là than.</summary>
    public List<RockMaterial> Materials { get; set; } = RockMaterial.Defaults();
    /// <summary>
    /// Zones are tested in list order and the first one containing the cell centre wins.
    /// MaterialIndex must be a valid index into Materials.
    /// </summary>
    public List<MaterialZone> Zones { get; set; } = new();
    /// <summary>Vật liệu cho vùng không nằm trong vùng nào (chỉ số vào Materials).</summary>
    public int DefaultMaterial { get; set; } = 0;
    /// <summary>
    /// Material index that receives the cut between the seam surfaces. It applies only where both
    /// SeamRoof and SeamFloor are set and both return a height at the cell centre.
    /// </summary>
    public int SeamMaterial { get; set; } = 1;
    /// <summary>Mặt nóc & mặt đáy vỉa than đã dựng 3D — phần đào giữa hai mặt gán cho SeamMaterial.</summary>
    public TinModel? SeamRoof { get; set; }
    public TinModel? SeamFloor { get; set; }
    /// <summary>Gọi cho từng mảnh cắt: (x giữa ô, y giữa ô, khối m³, cao độ giữa, vật liệu).</summary>
    public Action<double, double, double, double, int>? OnCut { get; set; }
    /// <summary>Tách thải theo nhóm. Bỏ trống = không tách thải.</summary>
    public PlanClassOptions? Classify { get; set; }
}

/// <summary>
/// One elevation band, holding cut volume per material (Cut has one entry per material) and fill
/// volume.
/// </summary>
public sealed class LevelBand
{
    public double From { get; init; }
    public double To { get; init; }
    public double[] Cut { get; init; } = Array.Empty<double>();
    public double Fill { get; set; }
    public double CutTotal => Cut.Sum();
    /// <summary>
    /// Collects depth lying beyond every configured LevelRange. Its From is negative infinity, so
    /// it sorts last among the bands.
    /// </summary>
    public bool Outside { get; init; }   // khối nằm ngoài mọi dải đã chia
    public string Label => Outside ? "Ngoài các mức đã chia" : $"{LevelList.FormatLevel(From)} ÷ {LevelList.FormatLevel(To)}";
}

/// <summary>
/// Output of Compute. Materials is the same list object as the options' Materials, so index m means
/// the same material in both.
/// </summary>
public sealed class VolumeResult
{
    public double[] CutByMaterial { get; set; } = Array.Empty<double>();
    /// <summary>
    /// Sum of every slice volume, so it equals the sum of CutByMaterial.
    /// </summary>
    public double Cut { get; set; }
    public double Fill { get; set; }
    public double Area { get; set; }    // diện tích XY có giao (để tính chiều dày TB = Cut/Area)
    public double CellSize { get; set; }
    /// <summary>
    /// Counts every cell where both surfaces have a height, including cells with no height
    /// difference.
    /// </summary>
    public int Cells { get; set; }
    public List<LevelBand> Levels { get; } = new();
    public List<RockMaterial> Materials { get; set; } = new();
    public List<string> Warnings { get; } = new();
    /// <summary>Kết quả tính theo tam giác gốc (nếu có).</summary>
    public TinTinResult? Exact { get; set; }
    /// <summary>Độ lệch chuẩn chiều cao tổng hợp.</summary>
    public double SigmaH { get; set; }
    /// <summary>Khối cắt theo [nhóm thải][vật liệu] — chỉ có khi tách thải (Classify ≠ null).</summary>
    public double[][]? ClassCut { get; set; }
    /// <summary>Lưới nhóm theo từng ô. null khi không tách thải.</summary>
    public PlanClassGrid? ClassGrid { get; set; }
    /// <summary>Sai số đo lường của mặt; NaN khi chưa có.</summary>
    public double SigmaV { get; set; } = double.NaN;

    /// <summary>Khối nghiệm thu của vật liệu = tổng các nhóm được chấp nhận. Không tách thải → bằng CutByMaterial.</summary>
    public double AcceptedCut(int m) => ClassCut is not null
        ? PlanClassification.All.Where(PlanClassification.Accepted).Sum(c => ClassCut[(int)c][m])
        : CutByMaterial[m];
    /// <summary>
    /// Returns 0 when classification was off, instead of failing on a null array.
    /// </summary>
    public double ClassTotal(PlanClass c) => ClassCut is null ? 0 : ClassCut[(int)c].Sum();
    /// <summary>Khối cắt rời sau nở của vật liệu m (Vc = V × swell).</summary>
    public double Loose(int m) => CutByMaterial[m] * Materials[m].Swell;
    /// <summary>Tấn của vật liệu m.</summary>
    public double Tonnes(int m) => Materials[m].TonnesOf(CutByMaterial[m]);
    /// <summary>Khối kỳ này = hiện tại − đã nghiệm thu kỳ trước.</summary>
    public double? PeriodCut(int m) => Materials[m].AcceptedBefore > 0 ? CutByMaterial[m] - Materials[m].AcceptedBefore : null;
}

public static class GridVolume
{
    public const int MaxCells = 2_500_000;
    /// <summary>Ô lưới lớn hơn N lần cạnh trung vị TIN được coi là đại diện kém — cảnh báo.</summary>
    public const double CellWarnRatio = 20;

    /// <param name="afterZ">Cao độ mặt sau thay thế cho từng ô; trả null thì bỏ ô đó.</param>
    public static VolumeResult Compute(TinModel before, TinModel after, VolumeOptions o, Func<double, double, double?>? afterZ = null)
    {
        // The result takes the options' material list by reference, not a copy.
        int nm = o.Materials.Count;
        var r = new VolumeResult { Materials = o.Materials, CutByMaterial = new double[nm] };
        // Bounding-box intersection of the two surfaces; the grid is laid only where both may have
        // heights.
        double minX = Math.Max(before.MinX, after.MinX), maxX = Math.Min(before.MaxX, after.MaxX);
        double minY = Math.Max(before.MinY, after.MinY), maxY = Math.Min(before.MaxY, after.MaxY);
        // Giao bounding box của 2 TIN với ranh giới tính — lưới chỉ rải vào vùng người dùng khoanh.
        if (o.Boundary is { Count: >= 3 } bd)
        {
            minX = Math.Max(minX, bd.Min(p => p.X)); maxX = Math.Min(maxX, bd.Max(p => p.X));
            minY = Math.Max(minY, bd.Min(p => p.Y)); maxY = Math.Min(maxY, bd.Max(p => p.Y));
        }
        // No overlap returns an empty result: CellSize stays 0 and there are no warnings.
        if (maxX <= minX || maxY <= minY) return r;
        // AutoCell example: an area of 10,000,000 m² gives sqrt(4) = 2, so a 2 m cell; 1,000,000
        // m² gives 0.63, raised to the 1 m minimum.
        double cs = o.CellSize > 0 ? o.CellSize : AutoCell((maxX - minX) * (maxY - minY));
        // Ceiling makes the grid cover the full extent, so the last column or row may stick out.
        // Example: a width of 101 with cs 2 gives 51 columns.
        int nx = (int)Math.Ceiling((maxX - minX) / cs), ny = (int)Math.Ceiling((maxY - minY) / cs);
        // The product is taken as long so a huge count cannot overflow int before the limit check.
        if ((long)nx * ny > 10_000_000)
            throw new InvalidOperationException($"Ô lưới {cs} m quá nhỏ cho vùng này ({(long)nx * ny:N0} ô) — tăng kích thước ô.");
        r.CellSize = cs;
        double cellArea = cs * cs;
        // Keys are the uniform band index, the LevelRanges index, or int.MinValue for the outside
        // band.
        var bands = new Dictionary<int, LevelBand>();           // chỉ số = floor((lo − base)/step) để gom dải
        var ranges = o.LevelRanges is { Count: > 0 } lr ? lr : null;
        bool levels = ranges != null || o.LevelStep > 0;
        double cx = 0, cy = 0;
        var pc = o.Classify;
        // Lưới cao độ giới hạn kế hoạch/thiết kế — null nếu không khai.
        float[]? pg = null, dg = null;
        r.ClassCut = pc is null ? null : PlanClassification.All.Select(_ => new double[nm]).ToArray();
        // Cls starts at 255 for every cell; only cut cells that CellClass assigns a class get
        // overwritten.
        r.ClassGrid = pc is null ? null : new PlanClassGrid
        {
            X0 = minX, Y0 = minY, Cell = cs, Nx = nx, Ny = ny,
            Cls = Enumerable.Repeat((byte)255, nx * ny).ToArray()
        };
        if (pc is not null)
        {
            // Limit grids use the same origin, cell size and dimensions, so index j*nx+i refers to
            // the same cell in pg, dg and Cls.
            if (pc.Plan is { } pt) pg = PlanClassification.LimitGrid(pt, minX, minY, cs, nx, ny, pc.PlanToe, pc.PlanHeight);
            if (pc.Design is { } dt) dg = PlanClassification.LimitGrid(dt, minX, minY, cs, nx, ny, pc.DesignToe, 0);
        }
        var classVol = new double[PlanClassification.All.Length];
        // Per-cell values captured by AddSlice through the closure; they are only refreshed for
        // cut cells when classification is on.
        double pz = double.NaN, dz = double.NaN;
        bool inSlide = false, inTemp = false;

        for (int j = 0; j < ny; j++)
        {
            // Cell centre line, used for both the boundary crossings and the zone crossings.
            double y = minY + (j + 0.5) * cs;
            List<(double Lo, double Hi)> bIntervals;
            if (o.Boundary is { Count: >= 3 })
                bIntervals = Polygon2.Intervals(o.Boundary, y);
            else { bIntervals = new() { (minX, maxX) }; }
            // Polygon crossings are computed once per row and reused for every cell in it.
            var zIntervals = o.Zones.Select(z => Polygon2.Intervals(z.Polygon, y)).ToList();
            var slideRows = pc?.Slides.Select(z => Polygon2.Intervals(z, y)).ToList();
            var tempRows = pc?.TempDumps.Select(z => Polygon2.Intervals(z, y)).ToList();
            foreach (var (from, to) in bIntervals)
            {
                // Converts the interval ends to the columns whose centres fall inside the
                // interval. Example: minX 0, cs 2, from 3, to 9 gives i0 = ceil(1.5 − 0.5) = 1
                // (centre 3) and i1 = floor(4.5 − 0.5) = 4 (centre 9). Both are then clamped to
                // the grid.
                int i0 = Math.Max(0, (int)Math.Ceiling((from - minX) / cs - 0.5));
                int i1 = Math.Min(nx - 1, (int)Math.Floor((to - minX) / cs - 0.5));
                for (int i = i0; i <= i1; i++)
                {
                    double x = minX + (i + 0.5) * cs;
                    // cx and cy are read by AddSlice when it calls OnCut.
                    cx = x; cy = y;
                    // A cell missing a height on either surface is skipped and not counted in
                    // Cells or Area. When afterZ is given, it fully replaces the after surface,
                    // and a null from it skips the cell.
                    if (!before.TryGetZ(x, y, out var zb)) continue;
                    double za;
                    if (afterZ != null) { if (afterZ(x, y) is not { } wp) continue; za = wp; }
                    else if (!after.TryGetZ(x, y, out za)) continue;
                    r.Cells++;
                    // Before above after means material was removed.
                    if (zb > za)   // đào
                    {
                        int mat = o.DefaultMaterial;
                        for (int k = 0; k < o.Zones.Count; k++)
                            if (Polygon2.InIntervals(zIntervals[k], x)) { mat = o.Zones[k].MaterialIndex; break; }
                        // Vỉa than 3D — phần đào giữa nóc & đáy vỉa tách riêng
                        double coalLo = 0, coalHi = 0;
                        if (o.SeamRoof != null && o.SeamFloor != null
                            && o.SeamRoof.TryGetZ(x, y, out var rr) && o.SeamFloor.TryGetZ(x, y, out var rf))
                        {
                            // Clips the seam to the excavated column without assuming which
                            // surface is higher. Example: za 100, zb 120, roof 115, floor 108
                            // gives coal 108–115, leaving 100–108 and 115–120 as zone material. If
                            // the seam lies outside the column, coalHi ≤ coalLo.
                            coalLo = Math.Max(za, Math.Min(rr, rf));
                            coalHi = Math.Min(zb, Math.Max(rr, rf));
                        }
                        if (pc is not null)
                        {
                            int k = j * nx + i;
                            // NaN marks a missing plan or design limit for Split.
                            pz = pg is null ? double.NaN : pg[k];
                            dz = dg is null ? double.NaN : dg[k];
                            inSlide = slideRows!.Any(row => Polygon2.InIntervals(row, x));
                            inTemp = tempRows!.Any(row => Polygon2.InIntervals(row, x));
                            // classVol collects per-class heights for this cell only, so it is
                            // cleared before the slices are added.
                            Array.Clear(classVol, 0, classVol.Length);
                        }
                        AddCut(za, zb, mat, coalLo, coalHi);
                        if (pc is not null && PlanClassification.CellClass(classVol) is { } bc)
                            r.ClassGrid!.Cls[j * nx + i] = (byte)bc;
                    }
                    else if (za > zb)
                    {
                        // Fill is not split by material or waste class.
                        r.Fill += (za - zb) * cellArea;
                        if (levels) AddLevels(zb, za, (band, len) => band.Fill += len * cellArea);
                    }
                }
            }
        }

        r.Area = r.Cells * cellArea;
        // Bands are listed from the highest elevation down.
        r.Levels.AddRange(bands.Values.OrderByDescending(b => b.From));
        if (pc is not null) r.Warnings.AddRange(PlanClassification.ToleranceWarnings(pc, cs));
        // The extent passed is that of the grid before any boundary polygon clipping, only the
        // bounding box intersection.
        r.Warnings.AddRange(StrayWarnings(before, after, o, cs, maxX - minX, maxY - minY));
        return r;

        // --- Cắt một ô: tách vỉa than (nếu có) thành 3 miếng ---
        void AddCut(double lo, double hi, int mat, double coalLo, double coalHi)
        {
            // AddSlice discards any of the three pieces that is empty, for example when the seam
            // reaches the top or bottom of the column.
            if (coalHi > coalLo)            // vỉa than cắt qua → 3 miếng
            {
                AddSlice(lo, coalLo, mat);
                AddSlice(coalLo, coalHi, o.SeamMaterial);
                AddSlice(coalHi, hi, mat);
                return;
            }
            AddSlice(lo, hi, mat);
        }

        void AddSlice(double lo, double hi, int mat)
        {
            // Zero or negative thickness is ignored, so OnCut never receives a zero volume.
            if (hi <= lo) return;
            r.Cut += (hi - lo) * cellArea;
            r.CutByMaterial[mat] += (hi - lo) * cellArea;
            // OnCut receives the cell centre and the mid-height of this slice.
            o.OnCut?.Invoke(cx, cy, (hi - lo) * cellArea, (lo + hi) / 2, mat);
            if (pc is not null)
                PlanClassification.Split(lo, hi, pz, dz, inSlide, inTemp, (c, len) =>
                {
                    r.ClassCut![(int)c][mat] += len * cellArea;
                    classVol[(int)c] += len;
                });
            if (levels)
                AddLevels(lo, hi, (band, len) => band.Cut[mat] += len * cellArea);
        }

        void AddLevels(double lo, double hi, Action<LevelBand, double> add)
        {
            if (ranges != null)
            {
                // Split returns the overlap length for each range plus the remaining length
                // outside all ranges.
                var (len, over) = LevelList.Split(ranges, lo, hi);
                for (int k = 0; k < len.Length; k++)
                {
                    if (len[k] <= 0) continue;
                    if (!bands.TryGetValue(k, out var b))
                        bands[k] = b = new LevelBand { From = ranges[k].Lo, To = ranges[k].Hi, Cut = new double[nm] };
                    add(b, len[k]);
                }
                // A tiny tolerance keeps rounding leftovers from creating an outside band.
                if (over > 1e-12)
                {
                    if (!bands.TryGetValue(int.MinValue, out var b))
                        bands[int.MinValue] = b = new LevelBand { From = double.NegativeInfinity, To = double.NegativeInfinity, Cut = new double[nm], Outside = true };
                    add(b, over);
                }
                return;
            }
            // Uniform band k spans from base + k·step up to base + (k+1)·step. Example: base 0,
            // step 15, lo 100, hi 132 gives k0 = 6 and k1 = 8, with lengths 5, 15 and 12 (total
            // 32).
            int k0 = (int)Math.Floor((lo - o.LevelBase) / o.LevelStep), k1 = (int)Math.Floor((hi - o.LevelBase) / o.LevelStep);
            for (int k = k0; k <= k1; k++)
            {
                double from = o.LevelBase + k * o.LevelStep, to = from + o.LevelStep;
                double len = Math.Min(hi, to) - Math.Max(lo, from);
                // Zero length occurs when hi equals a band's lower edge exactly; such bands are
                // not created.
                if (len <= 0) continue;
                if (!bands.TryGetValue(k, out var b))
                    bands[k] = b = new LevelBand { From = from, To = to, Cut = new double[nm] };
                add(b, len);
            }
        }
    }

    /// <summary>Cảnh báo ô lưới tự động quá thô và điểm đo lạc.</summary>
    internal static List<string> StrayWarnings(TinModel before, TinModel after, VolumeOptions o, double cs, double width, double height)
    {
        var w = new List<string>();
        bool hasBoundary = o.Boundary is { Count: >= 3 };
        // With a boundary and a manual cell size, there is nothing to warn about.
        if (hasBoundary && o.CellSize > 0) return w;
        double eb = StrayPoints.MedianEdge(before), ea = StrayPoints.MedianEdge(after);
        // Uses the smaller of the two median edges, whichever is available, or NaN when neither
        // is.
        double med = double.IsNaN(eb) ? ea : double.IsNaN(ea) ? eb : Math.Min(eb, ea);
        // Không vẽ ranh: tìm điểm đo lạc trên cả hai mặt.
        var strays = new List<StrayPoints.Stray>();
        // Stray points are only searched when no boundary limits the area.
        if (!hasBoundary)
        {
            strays.AddRange(StrayPoints.Find(before).Concat(StrayPoints.Find(after)));
            // Points found on both surfaces are merged by coordinates rounded to 0.01 m. The list
            // is ordered by Gap, largest first, with unknown gaps at the front.
            strays = strays.GroupBy(s => (Math.Round(s.Point.X, 2), Math.Round(s.Point.Y, 2)))
                           .Select(g => g.First()).OrderByDescending(s => double.IsNaN(s.Gap) ? double.MaxValue : s.Gap).ToList();
        }
        string? sm = StrayPoints.Message(strays);
        // Warns only for an automatic cell larger than 1 m and more than 20 times the median edge.
        // Example: med 0.5 and cs 12 is 24 times, so it warns. The stray message, when present,
        // replaces the generic advice.
        if (o.CellSize <= 0 && cs > 1 && !double.IsNaN(med) && med > 0 && cs > CellWarnRatio * med)
            w.Add(FormattableString.Invariant($"Ô lưới tự động {cs:0.#} m lớn bất thường (gấp {cs / med:0} lần cạnh tam giác trung vị {med:0.##} m) vì phạm vi tính rộng ")
                + FormattableString.Invariant($"{width / 1000:0.###} × {height / 1000:0.###} km — khối lượng trên ô thô này không tin được. ")
                + (sm ?? (hasBoundary ? "Kiểm tra lại ranh giới tính hoặc nhập ô lưới nhỏ hơn." : "Có thể có điểm đo lạc xa — nên vẽ ranh giới tính hoặc xóa điểm (Kiểm tra số liệu → Vùng tách rời).")));
        else if (sm != null) w.Add(sm);
        return w;
    }

    /// <summary>Ô tự chọn: cạnh ≈ √(diện tích / 2 500 000), làm tròn lên nửa mét, không dưới 1 m.</summary>
    public static double AutoCell(double area) => Math.Ceiling(Math.Max(1, Math.Sqrt(area / 2_500_000)) * 2) / 2;
}
