/*
 * Turns a geology project's holes, trenches and pits into name-sorted quantity rows with totals
 * for a report. Compute reads the project, fills any missing trench or pit sizes from
 * ExpVolumeSettings and flags those rows as defaulted. The result record sums drilling depth per
 * status and the trench and pit volumes. Basis holds the fixed report notes that state the
 * formulas used here.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DraneVik.Plugin.Features.Geology.Logic;
using DraneVik.Plugin.Features.Survey.Logic;

namespace DraneVik.Plugin.Features.Geology.Exploration.Logic;

public sealed class ExpVolumeSettings
{
    public double TrenchWidth { get; set; } = 1.0;   // bề rộng đáy mặc định khi công trình không ghi D — đơn vị bản vẽ (m)
    public double TrenchSlope { get; set; }          // hệ số mái m (0 = vách đứng, mép trên rộng bề rộng đáy)
    public double PitA { get; set; } = 1.2;          // kích thước giếng mặc định khi công trình không ghi SIZE
    public double PitB { get; set; } = 1.5;
    public bool IncludePlanned { get; set; } = true;  // phương án khoan tính vào (giống Báo cáo khối lượng)
    public double TextHeight { get; set; } = 2.5;    // chiều cao chữ tên công trình trên hoạ tiết thi công
}

public sealed record DrillVolRow(string Name, HoleStatus Status, int? Year, double Depth, bool Deviated);
public sealed record TrenchVolRow(string Name, double Length, double Depth, double Width, double Slope, bool DefaultSize, double Area, double Volume);
public sealed record PitVolRow(string Name, double Depth, double A, double B, bool DefaultSize, double Volume);

public sealed record ExpVolumeResult(List<DrillVolRow> Drill, List<TrenchVolRow> Trenches, List<PitVolRow> Pits)
{
    /// <summary>
    /// Sums the Depth of every drilling row whose Status equals the one passed.
    /// </summary>
    public double DrillTotal(HoleStatus s) => Drill.Where(d => d.Status == s).Sum(d => d.Depth);
    public double TrenchTotal => Trenches.Sum(t => t.Volume);
    public double PitTotal => Pits.Sum(p => p.Volume);
}

public static class ExplorationVolume
{
    public static ExpVolumeResult Compute(GeoProject p, ExpVolumeSettings s)
    {
        // A hole with Real false is kept only when IncludePlanned is set; its drilled metres are
        // taken from Bottom.
        var drill = p.Holes.Where(h => s.IncludePlanned || h.Real)
            .Select(h => new DrillVolRow(h.Name, h.Status, h.Year, h.Bottom, h.Deviated))
            .OrderBy(d => d.Status).ThenBy(d => d.Name, NaturalComparer.Instance).ToList();
        var trenches = p.Exploration.Trenches.Select(t =>
        {
            bool def = t.Width <= 0;
            double w = def ? s.TrenchWidth : t.Width;
            // A trench's own positive slope always wins. The default slope applies only when the
            // width was also defaulted, otherwise the walls are vertical (0).
            double sl = t.Slope > 0 ? t.Slope : (def ? s.TrenchSlope : 0);
            // A negative depth is clamped to 0, so area and volume are never negative from depth
            // alone.
            double depth = Math.Max(0, t.Depth);
            double f = TrenchArea(w, sl, depth);
            return new TrenchVolRow(t.Name, t.Length, depth, w, sl, def, f, f * t.Length);
        }).OrderBy(t => t.Name, NaturalComparer.Instance).ToList();
        var pits = p.Exploration.Pits.Select(g =>
        {
            // The row is flagged as defaulted if either side is missing, but only the missing side
            // is replaced.
            bool def = g.SizeA <= 0 || g.SizeB <= 0;
            double a = g.SizeA > 0 ? g.SizeA : s.PitA, b = g.SizeB > 0 ? g.SizeB : s.PitB;
            return new PitVolRow(g.Name, g.Bottom, a, b, def, a * b * g.Bottom);
        }).OrderBy(g => g.Name, NaturalComparer.Instance).ToList();
        return new ExpVolumeResult(drill, trenches, pits);
    }

    /// <summary>
    /// Trapezoid area: b=1, m=0.5, h=2 gives (1+1)·2 = 4 m².
    /// </summary>
    public static double TrenchArea(double bottomWidth, double slope, double depth) => (bottomWidth + slope * depth) * depth;

    public static readonly string[] Basis = new[]
    {
        "Mét khoan: chiều sâu đáy lỗ khoan theo thân lỗ (m) — theo số liệu lỗ khoan của dự án địa chất (.thgdc); lỗ phương án ghi riêng (khối lượng dự kiến).",
        "Hào thăm dò: tiết diện hình thang F = (b + m·h)·h (m²), b bề rộng đáy, h chiều sâu hào, m hệ số mái (0 = vách đứng); V = F · L (m³), L chiều dài trục hào trên bình đồ.",
        "Giếng thăm dò: V = a · b · h (m³), a × b tiết diện giếng, h chiều sâu đáy giếng.",
        "Kích thước hào / giếng: theo số liệu từng công trình; công trình chưa ghi dùng kích thước mặc định của bảng tính (đề xuất ZALDELIA — theo thiết kế / hộ chiếu thi công được duyệt)."
    };
}
