/*
 * Checks a set of survey cross-sections against the spacing, scale, vertical-exaggeration, grid
 * and surface rules, and returns the breaches as warning sentences rather than throwing. It
 * measures how far two TIN surfaces keep differing outward from a pit edge, for excavation and for
 * fill. It splits an accepted volume between equipment and applies the day-shift correction. It
 * also averages density by volume and forms volume × density × distance products. Every method is
 * stateless and works only on its arguments, so any of them can be called alone and in any order.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace DraneVik.Plugin.Features.OpenPit.Logic;

/// <summary>
/// Rules and arithmetic of TT 34/2018/TT-BCT used by the open-pit acceptance tools.
/// </summary>
public static class Tt34
{
    public const string Doc = "TT 34/2018/TT-BCT";
    /// <summary>Elevation grid lines on a section are 20 m apart (Điều 10.4).</summary>
    public const double GridZ = 20;
    public const int MaxShiftDays = 5;
    public const double QuarterlyLimit = 10000;
    public const double EdgeMinDz = 0.2;

    /// <summary>Section spacing cap: 20 m at 1:1000, 10 m at 1:500; NaN for any other scale.</summary>
    public static double MaxSpacing(double scale)
    {
        // The 1:1000 cap reuses GridZ, so changing the elevation grid constant also changes the
        // spacing cap at that scale.
        if (Math.Abs(scale - 1000) < 1e-6) return GridZ;
        if (Math.Abs(scale - 500) < 1e-6) return 10;
        // NaN marks an unsupported scale; SectionWarnings tests for it and then skips the spacing
        // check altogether.
        return double.NaN;
    }

    /// <summary>
    /// Where the section set departs from TT Điều 10.4 / 12.1. This never throws; it lists
    /// what fell short.
    /// </summary>
    public static List<string> SectionWarnings(SectionSet set)
    {
        var warn = new List<string>();
        double cap = MaxSpacing(set.Scale);
        if (double.IsNaN(cap))
        {
            warn.Add($"Tỷ lệ 1:{set.Scale:0} — {Doc} Điều 12.1 chỉ quy định mặt cắt nghiệm thu tỷ lệ 1:1000 (cách ≤ 20 m) hoặc 1:500 (cách ≤ 10 m).");
        }
        else
        {
            // Sorting by station makes each gap lie between neighbouring lines whatever the input
            // order; two lines at the same station give a zero gap and never warn.
            var ordered = set.Lines.OrderBy(l => l.Station).ToList();
            var breaches = new List<string>();
            for (int i = 0; i + 1 < ordered.Count; i++)
            {
                double gap = ordered[i + 1].Station - ordered[i].Station;
                // A 0.05 m slack absorbs rounding: at 1:500 the cap is 10 m, so a 10.04 m gap
                // passes and a 10.06 m gap is reported.
                if (gap > cap + 0.05)
                    breaches.Add($"{ordered[i].Name}–{ordered[i + 1].Name} ({gap:0.#} m)");
            }
            // Only the first six offending pairs are named, and an ellipsis is added when there
            // are more.
            if (breaches.Count != 0)
                warn.Add($"Tỷ lệ 1:{set.Scale:0}: khoảng cách giữa các mặt cắt tối đa {cap:0} m ({Doc} Điều 12.1) — vượt ở {breaches.Count} cặp tuyến: " + string.Join(", ", breaches.Take(6)) + (breaches.Count > 6 ? "…" : "") + ". Thêm tuyến lẻ hoặc tạo hệ tuyến dày hơn.");
        }
        if (Math.Abs(set.VerticalExaggeration - 1) > 1e-9)
            warn.Add($"Phóng đại đứng ×{set.VerticalExaggeration:0.##} — {Doc} Điều 12.1: tỷ lệ ngang và tỷ lệ đứng của mặt cắt bằng nhau.");
        if (Math.Abs(set.GridZ - GridZ) > 1e-9)
            warn.Add($"Lưới cao độ {set.GridZ:0.#} m — {Doc} Điều 10.4: đường mức cao trên mặt cắt cách nhau 20 m.");
        // The message names whichever surface is missing, and joins the two names only when both
        // are empty.
        if (set.PlanSurface.Length == 0 || set.DesignSurface.Length == 0)
            warn.Add("Chưa chọn bề mặt " + (set.PlanSurface.Length == 0 ? "kế hoạch năm" : "") + (set.PlanSurface.Length == 0 && set.DesignSurface.Length == 0 ? " và " : "") + (set.DesignSurface.Length == 0 ? "thiết kế mỏ" : "") + " — " + Doc + " Điều 10.4: mặt cắt phải vẽ đường giới hạn kế hoạch năm, giới hạn thiết kế mỏ.");
        return warn;
    }

    /// <summary>
    /// Volume beyond the edge: stepping along the segment from the first to the last point of
    /// <paramref name="edge"/>, marches outward (away from <paramref name="inward"/>) while the
    /// two surfaces differ by more than <paramref name="minDz"/>, and sums the widths reached.
    /// Excavation (before above after) and fill are counted separately. When a
    /// <paramref name="boundary"/> is given, every sample outside it stops the march.
    /// </summary>
    public static EdgeExtent BeyondEdge(TinModel before, TinModel after,
        IReadOnlyList<(double X, double Y)> edge, (double X, double Y) inward,
        IReadOnlyList<(double X, double Y)>? boundary = null,
        double maxDist = 1000, double minDz = 0.2)
    {
        // A single point or no points gives no direction, so the result is all zeros.
        if (edge.Count < 2) return new EdgeExtent(0, 0, 0, 0);
        // Only the first and last points are used, so the edge is treated as the straight chord
        // between them and any middle vertices are ignored.
        double ex = edge[0].X, ey = edge[0].Y, tx = edge[edge.Count - 1].X - ex, ty = edge[edge.Count - 1].Y - ey;
        double len = Math.Sqrt(tx * tx + ty * ty);
        if (len < 1e-6) return new EdgeExtent(0, 0, 0, 0);
        // (nx, ny) is the unit tangent turned a quarter turn to the left.
        tx /= len; ty /= len; double nx = -ty, ny = tx;
        // The normal is flipped so that it points away from the inward point. If that point lies
        // on the chord line, the dot product is zero and the left normal is kept.
        if (nx * (inward.X - ex) + ny * (inward.Y - ey) > 0) { nx = -nx; ny = -ny; }
        // Example: a 300 m edge with maxDist 1000 gives 1000 / 2000 = 0.5 m; a 4000 m edge gives 2
        // m. The step is never below 0.5 m.
        double step = Math.Max(0.5, Math.Max(len, maxDist) / 2000);
        // Samples the outward ray at half-step offsets and stops at the first sample that fails.
        // The width returned is therefore only the unbroken run starting at the edge.
        double March(double px, double py, int sign)
        {
            double width = 0;
            for (double o = step / 2; o <= maxDist; o += step)
            {
                double x = px + nx * o, y = py + ny * o;
                if (boundary is { Count: >= 3 } && !Polygon2.Contains(boundary, x, y)) break;
                // With sign +1 the sample must have before − after > minDz (cut); with −1 it must
                // have after − before > minDz (fill). A point missing from either TIN ends the
                // run.
                if (!before.TryGetZ(x, y, out var a) || !after.TryGetZ(x, y, out var b) || (a - b) * sign <= minDz) break;
                width += step;
            }
            return width;
        }
        double cut = 0, cw = 0, fill = 0, fw = 0;
        // Each chord sample is the centre of a strip one step long. A strip adds reach × step to
        // the area, and step to the width, only when its reach is non-zero.
        for (double o = step / 2; o < len; o += step)
        {
            double x = ex + tx * o, y = ey + ty * o;
            double up = March(x, y, 1);   // outward: before above after = excavation
            double down = March(x, y, -1);
            // Because cw counts only the strips that reach outward, CutLength is the mean reach
            // over those strips. Example: step 1 with reaches 4 and 2 gives cut 6, cw 2 and a mean
            // of 3.
            if (up > 0) { cut += up * step; cw += step; }
            if (down > 0) { fill += down * step; fw += step; }
        }
        return new EdgeExtent(cut, cw, fill, fw);
    }

    /// <summary>
    /// Volume correction for a day shift: the statistical volume times the previous ratio,
    /// signed against the direction of the shift.
    /// </summary>
    public static double DayAdjustment(int shiftDays, double statVolume, double ratioPrev)
    {
        // A zero shift or a non-positive volume or ratio gives no correction.
        if (shiftDays == 0 || statVolume <= 0 || ratioPrev <= 0) return 0;
        // Only the sign of shiftDays is used. Example: shiftDays 3, volume 100 and ratio 0.5 give
        // −50; shiftDays −2 gives +50.
        return -Math.Sign(shiftDays) * statVolume * ratioPrev;
    }

    /// <summary>
    /// Splits the accepted volume between equipment: separately measured areas keep their own
    /// volume, the remainder is shared by statistic. Pure arithmetic so the rule — exact
    /// remainder, and the sentence when the shares cannot be worked — can be tested without
    /// AutoCAD.
    /// </summary>
    public static EquipmentSplit Split(double total, IReadOnlyList<EquipmentInput> eq)
    {
        // Negative measured values count as zero.
        double separate = eq.Where(e => e.Separate).Sum(e => Math.Max(e.Measured, 0));
        // Shared stays unclamped so the warning and the returned record can show an overrun; the
        // share itself uses the clamped toShare.
        double shared = total - separate;
        // Only the equipment costed by statistics take the remainder in its statistical ratio;
        // the ones with their own measured value are excluded entirely.
        double stat = eq.Where(e => !e.Separate).Sum(e => Math.Max(e.Statistic, 0));
        double toShare = Math.Max(shared, 0);
        // Volumes follow input order. Example: total 1000, one separate item measured at 300, and
        // shared statistics 2 and 3 give shared 700 and volumes 300, 280 and 420, which add back
        // exactly to 1000.
        var vols = eq.Select(e => e.Separate ? Math.Max(e.Measured, 0)
            : stat > 0 ? toShare / stat * Math.Max(e.Statistic, 0) : 0.0).ToList();
        string warn = "";
        // A 0.5 m³ tolerance applies, only one warning is chosen, and an empty string means no
        // warning.
        if (shared < -0.5) warn = "Tổng khối lượng các khu riêng (" + N(separate) + " m³) lớn hơn khối lượng nghiệm thu (" + N(total) + " m³) — kiểm tra polyline khu riêng, bề mặt đầu / cuối kỳ.";
        else if (shared > 0.5 && stat <= 0) warn = eq.Any(e => !e.Separate)
            ? "Các thiết bị làm chung chưa có số thống kê — không chia được phần làm chung."
            : "Còn " + N(shared) + " m³ chưa chia cho thiết bị nào (thêm thiết bị làm chung).";
        return new EquipmentSplit(vols, separate, shared, stat, warn);
    }

    /// <summary>Volume-weighted mean density of (volume, density) parts; parts without volume are skipped.</summary>
    public static double WeightedDensity(IEnumerable<(double Volume, double Density)> parts)
    {
        // Densities are not checked; the result is 0 when no part has a positive volume.
        double volume = 0, mass = 0;
        foreach (var (v, d) in parts)
        {
            if (v <= 0) continue;
            volume += v;
            mass += v * d;
        }
        return volume > 0 ? mass / volume : 0;
    }

    public static double TonneKm(double volume, double density, double haulKm) => volume * density * haulKm;

    /// <summary>
    /// The format uses spaces between groups of three digits and no decimals, independent of the
    /// current culture: 1234567.8 becomes "1 234 568".
    /// </summary>
    static readonly NumberFormatInfo Num = new() { NumberGroupSeparator = " ", NumberDecimalSeparator = ".", NumberGroupSizes = new[] { 3 } };
    public static string N(double v) => v.ToString("#,##0", Num);
}

public readonly record struct EdgeExtent(
    double CutArea, double CutWidth, double FillArea, double FillWidth)
{
    /// <summary>Average length of the cut range = area ÷ width.</summary>
    public double CutLength => CutWidth > 0 ? CutArea / CutWidth : 0;
    /// <summary>Average length of the fill range = area ÷ width.</summary>
    public double FillLength => FillWidth > 0 ? FillArea / FillWidth : 0;
}

public readonly record struct EquipmentInput(bool Separate, double Measured, double Statistic);

/// <summary>
/// Volumes is aligned index by index with the equipment list given to Split.
/// </summary>
public sealed record EquipmentSplit(
    IReadOnlyList<double> Volumes, double Separate, double Shared,
    double SharedStatistic, string Warning);
