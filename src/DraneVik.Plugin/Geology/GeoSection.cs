/*
 * Holds the options and per-line results for drawing geological sections along survey lines, and
 * the frame that maps between drawing coordinates and (station S, elevation Z) on one drawn
 * section. The frame stores the origin, vertical factor and elevation range of the section. It
 * also stores a plan polyline that turns a station back into a plan position. ToXy and ToSz are
 * inverses, so a point written through one reads back through the other.
 */
namespace DraneVik.Plugin.Features.Geology;

using System;
using System.Collections.Generic;
using System.Linq;
using DraneVik.Plugin.Features.Geology.Logic;

public sealed class GeoSectionStyle
{
    public double MaxOffset { get; set; } = 50d;
    public double GridZ { get; set; } = 20d;
    public double Vertical { get; set; } = 1d;
    public double ColumnWidth { get; set; } = 4d;
    public bool ColumnWidthSet { get; set; }
    public bool SurfaceNone { get; set; }

    public string Surface { get; set; } = "";
    public string Set { get; set; } = "";

    /// <summary>Tên tuyến muốn vẽ; bỏ trống thì lấy tất cả tuyến trên bình đồ — nhiều tuyến vẽ chung một lần.</summary>
    public List<string> Lines { get; set; } = new();

    public int Columns { get; set; } = 2;
    public bool Drifts { get; set; } = true;
    public double DriftHeight { get; set; } = 3d;
    public bool Exploration { get; set; } = true;
    public bool Faults { get; set; } = true;
    public bool PlannedHoles { get; set; } = true;

    public bool AutoSeams { get; set; }
    public bool ResetSeams { get; set; }
    public bool AutoRocks { get; set; }

    /// <summary>Bề rộng ô mặc định theo tỷ lệ 1:<c>scale</c> (tỷ lệ ≤ 0 coi như 1:1000).</summary>
    public static double DefaultColumnWidth(double scale) => Math.Round(4.0 * (scale > 0 ? scale : 1000.0) / 1000.0, 2);
}

public sealed record GeoSectionReport(string Line, double Length, List<SectionHole> Holes, List<SeamBand> Bands, List<string> Drifts, IReadOnlyDictionary<string, double> Areas, int Kept);

/// <summary>
/// Khung mặt cắt trên bản vẽ: đổi giữa toạ độ bản vẽ và (lý trình S, cao độ Z) theo gốc Ox / Oy,
/// hệ số phóng đứng K và cao độ đáy Bottom.
/// </summary>
public sealed class GeoSectionFrame
{
    public string Set { get; set; } = "";
    public string Line { get; set; } = "";
    public double Station { get; set; }
    public double Ox { get; set; }
    public double Oy { get; set; }
    public double K { get; set; } = 1d;
    public double Bottom { get; set; }
    public double Top { get; set; }
    public double Length { get; set; }
    public Dictionary<string, double> Areas { get; set; } = new();
    public Dictionary<string, int> Codes { get; set; } = new();

    public bool StationKnown { get; set; } = true;
    public double Scale { get; set; } = 1000d;
    public Dictionary<string, double> Crossed { get; set; } = new();

    public List<double[]> PlanLine { get; set; } = new();

    public bool External { get; set; }
    public double PlanOffset { get; set; }
    public bool PlanReversed { get; set; }
    public bool PlanConfirmed { get; set; }

    /// <summary>
    /// Maps a station on the frame back onto the plan line. PlanOffset is subtracted first; when
    /// PlanReversed is set, the result is mirrored against the length computed for the polyline.
    /// With PlanOffset 20, sFrame 70 gives 50, and on a reversed 300 m line that becomes 250.
    /// </summary>
    public (double X, double Y) PlanAt(double sFrame)
    {
        var line = PlanXy();
        var s = sFrame - PlanOffset;
        if (PlanReversed) s = Logic.GeoSection.Length(line) - s;
        return SeamSurface.PointAt(line, s);
    }

    /// <summary>
    /// Entries with fewer than two values are dropped and only the first two values are kept. The
    /// list is rebuilt on every PlanAt call.
    /// </summary>
    public List<(double X, double Y)> PlanXy() => PlanLine
        .Where(p => p.Length >= 2).Select(p => (p[0], p[1])).ToList();

    /// <summary>
    /// Example: with Ox 1000, Oy 500, Bottom −200 and K 2, the point s 150, z −100 gives (1150,
    /// 700).
    /// </summary>
    public (double X, double Y) ToXy(double s, double z) => (Ox + s, Oy + (z - Bottom) * K);

    public string SectionTag => $"DCMC|{Set}|{Line}";

    /// <summary>
    /// The box spans Length across and (Top − Bottom)·K upward from the origin. The 1e-6 tolerance
    /// keeps points lying exactly on an edge inside.
    /// </summary>
    public bool Contains(double x, double y) =>
        x >= Ox - 1e-6 && x <= Ox + Length + 1e-6 && y >= Oy - 1e-6 && y <= Oy + (Top - Bottom) * K + 1e-6;

    /// <summary>
    /// Inverts ToXy: with the same frame, (1150, 700) returns S 150 and Z 200/2 − 200 = −100. K
    /// must be nonzero.
    /// </summary>
    public (double S, double Z) ToSz(double x, double y) => (x - Ox, (y - Oy) / K + Bottom);
}
