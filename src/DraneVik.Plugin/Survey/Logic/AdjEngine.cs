/*
 * Holds a survey adjustment project's settings and observation lists, and derives a reduced copy
 * of it. WithSlopesReduced deep-copies the project, then splits each enabled slope observation
 * into a horizontal distance and a height difference using PlanAdjust's distance correction and
 * its inverse. Static helpers give an angle sigma from an ISO value and an atmospheric ppm; Find
 * and Same match point names ignoring case and surrounding spaces.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;

namespace DraneVik.Plugin.Features.Survey.Logic;

/// <summary>
/// In WithSlopesReduced, Length is a kilometre value when HeightWeight is Distance and 1 otherwise.
/// </summary>
public sealed record HeightObs
{
    public string From { get; init; } = "";
    public string To { get; init; } = "";
    public double Dh { get; init; }
    public double Length { get; init; }
    public bool Off { get; init; }
}

public sealed class AdjProject
{
    public string Name { get; set; } = "Hồ sơ 1";
    public string Note { get; set; } = "";
    public AngleKind AngleKind { get; set; } = AngleKind.Left;
    public HeightWeight HeightWeight { get; set; }
    public bool UseApprox { get; set; }
    public string PlanGrade { get; set; } = "hamlo1";
    public string HeightGrade { get; set; } = "tc_hamlo1";
    public double MBeta { get; set; } = 15;
    public double DistA { get; set; } = 3;
    public double DistPpm { get; set; } = 2;
    public double MAzimuth { get; set; } = 10;
    public double GridFactor { get; set; } = 1;
    public double CenterInstrumentMm { get; set; } = 1;
    public double CenterTargetMm { get; set; } = 1;
    public int Sets { get; set; } = 2;
    public double IsoSec { get; set; } = 0;
    public double MDirection { get; set; } = 0;
    public double GyroConstantSec { get; set; } = 0;
    public double PrismMm { get; set; } = 0;
    public double AtmPpm { get; set; } = 0;
    public ReduceMode Reduce { get; set; }
    public double MeanH { get; set; } = 0;
    public bool ThreeD { get; set; } = false;
    public double MZenith { get; set; } = 0;
    /// <summary>
    /// Refraction coefficient k used in WithSlopesReduced's curvature-and-refraction term (1 −
    /// k)·D²/(2R).
    /// </summary>
    public double RefractionK { get; set; } = 0.13;
    public List<AdjPoint> Points { get; set; } = new();
    public List<AngleObs> Angles { get; set; } = new();
    public List<DistObs> Distances { get; set; } = new();
    public List<AzimuthObs> Azimuths { get; set; } = new();
    public List<DirectionObs> Directions { get; set; } = new();
    public List<SlopeObs> Slopes { get; set; } = new();
    public double MHeightMm { get; set; } = 1;
    public double MLevelPerKm { get; set; } = 10;
    public List<HeightObs> Heights { get; set; } = new();
    public List<List<string>> Routes { get; set; } = new();
    public DateTime Saved { get; set; }
    /// <summary>Có quan trắc mặt bằng nào bật hay không.</summary>
    public bool HasPlan => Angles.Any(a => !a.Off) || Distances.Any(d => !d.Off)
        || Azimuths.Any(a => !a.Off) || Directions.Any(d => !d.Off) || Slopes.Any(s => !s.Off);

    /// <summary>Bản sao của hồ sơ, trong đó mỗi cạnh nghiêng đang bật được quy thành một cạnh bằng và một chênh cao.
    /// Bản sao không còn cạnh nghiêng và tắt chế độ 3D; hồ sơ gốc không bị thay đổi.</summary>
    public AdjProject WithSlopesReduced()
    {
        // The loop reads this.Slopes and writes only to the copy, so the original lists never
        // change.
        var c = Clone();
        foreach (var s in Slopes.Where(s => !s.Off))
        {
            // The horizontal component is hd·sin z and the vertical one is hd·cos z; at zenith 90
            // these give sin 1 and cos 0, so the whole distance is horizontal.
            double z = Angle.ToRad(s.Zenith);
            double sin = Math.Sin(z), cos = Math.Cos(z);
            // The slope distance is corrected first, and the horizontal part is then passed back
            // through UncorrectDistance, so the stored Dist is that inverse value rather than
            // hd·sin z itself.
            double hd = PlanAdjust.CorrectDistance(this, s.SD);
            c.Distances.Add(new DistObs { From = s.From, To = s.To, Dist = PlanAdjust.UncorrectDistance(this, hd * sin) });
            // With D = 1000 m and k = 0.13 the last term is 0.87·1e6/12742000 ≈ 0.068 m. Length
            // has a floor of 1e-3 so that a near-vertical sight still gives a nonzero value.
            c.Heights.Add(new HeightObs
            {
                From = s.From, To = s.To,
                Dh = hd * cos + s.HI - s.HT + (1 - RefractionK) * hd * sin * hd * sin / (2.0 * 6371000),
                Length = HeightWeight == HeightWeight.Distance ? Math.Max(hd * sin / 1000.0, 1e-3) : 1
            });
        }
        // Clearing the slopes and ThreeD leaves each slope in the copy only once, as its distance
        // and height parts.
        c.Slopes = new List<SlopeObs>();
        c.ThreeD = false;
        return c;
    }

    /// <summary>Sigma góc từ dung sai ISO: sigma = sqrt(2)×iso/sqrt(sets), sets = số vòng quan trắc thực tế (0/&lt;1 coi = 1).</summary>
    public static double AngleSigmaFromIso(double isoSec, int sets)
        => Math.Sqrt(2.0) * isoSec / Math.Sqrt(Math.Max(sets, 1));

    /// <summary>Hiệu chỉnh khí quyển (ppm) theo nhiệt độ (°C), áp suất (hPa) và độ ẩm (%, mặc định 60).</summary>
    public static double AtmosphericPpm(double tempC, double pressureHpa, double humidityPct = 60)
    {
        // a is the power-of-ten exponent in the humidity term; m divides both the pressure and
        // humidity terms.
        double a = 7.5 * tempC / (237.3 + tempC) + 0.7857;
        double m = 1 + 0.0036609921288669233 * tempC;
        return 286.338 - 0.29535 * pressureHpa / m + 0.0004126 * humidityPct / m * Math.Pow(10, a);
    }

    public bool HasHeight => Heights.Any(h => !h.Off);

    /// <summary>
    /// Returns the first match when names repeat, and null when none matches.
    /// </summary>
    public AdjPoint? Find(string name) => Points.FirstOrDefault(p => Same(p.Name, name));
    public static bool Same(string a, string b) => string.Equals(a.Trim(), b.Trim(), StringComparison.OrdinalIgnoreCase);

    /// <summary>Góc trái; góc đo theo chiều khác được quy đổi 360 − góc, chuẩn hóa về [0,360).</summary>
    public double LeftAngle(AngleObs a) => AngleKind == AngleKind.Left ? a.Deg : Angle.Norm360(360.0 - a.Deg);

    /// <summary>
    /// A JSON round-trip gives a deep copy; only the get-only HasPlan and HasHeight are skipped,
    /// and they are recomputed from the lists.
    /// </summary>
    public AdjProject Clone() => JsonSerializer.Deserialize<AdjProject>(JsonSerializer.Serialize(this))!;
}
