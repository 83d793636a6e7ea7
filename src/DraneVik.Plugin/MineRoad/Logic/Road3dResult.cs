/*
 * Maps points on a drawn profile sheet to stations and elevations, and counts the points that fall
 * outside the sheet with a margin. ProfileFrame is stored as a 5-value array, or as a 7-value
 * array when both upper bounds exist. The result types gather the 3D lines, ribs, outline,
 * stations, notes and counters of a road model.
 */
using DraneVik.Plugin.Features.OpenPit.Logic;

namespace DraneVik.Plugin.Features.MineRoad.Logic;

/// <summary>
/// Frame of a drawn profile sheet: X maps to station (1:1 from S0 at X0), Y maps to
/// elevation (ZBase at Y0, K drawing units per metre). S1 / ZTop optionally bound the sheet.
/// </summary>
public sealed record ProfileFrame(double X0, double Y0, double ZBase, double K, double S0,
    double? S1 = null, double? ZTop = null)
{
    public static ProfileFrame From(double[] f)
    {
        // Rejects arrays with fewer than five values and any K that is not positive. The negated
        // comparison also rejects NaN. A 6-value array yields no bounds.
        if (f == null || f.Length < 5 || !(f[3] > 0))
        {
            return null;
        }

        double? s1 = f.Length < 7 ? null : f[5];
        double? zTop = f.Length < 7 ? null : f[6];
        return new ProfileFrame(f[0], f[1], f[2], f[3], f[4], s1, zTop);
    }

    public double[] ToArray()
    {
        // Bounds are written only when both are set, so From reads back exactly what this
        // produces.
        if (S1 is double s1 && ZTop is double zTop)
        {
            return [X0, Y0, ZBase, K, S0, s1, zTop];
        }

        return [X0, Y0, ZBase, K, S0];
    }

    public double Station(double x) => S0 + (x - X0);

    /// <summary>
    /// Example: ZBase 100, Y0 0 and K 10 put y = 50 at elevation 105.
    /// </summary>
    public double Elevation(double y) => ZBase + (y - Y0) / K;

    /// <summary>Counts the points lying outside the frame (with a 5 % / at least 1 unit margin).</summary>
    public int Outside(IEnumerable<(double X, double Y)> pts, double endStation)
    {
        double end = S1 ?? endStation;
        double len = Math.Max(0, end - S0);
        double padX = Math.Max(1, 0.05 * len);
        // Height is null when ZTop is unset. The vertical margin then scales with the length, and
        // no upper limit is checked. Example: a length of 200 gives padX 10.
        double? height = (ZTop - ZBase) * K;
        double padY = Math.Max(1, 0.05 * (height ?? len));
        int count = 0;
        foreach (var (px, py) in pts)
        {
            bool inX = px >= X0 - padX && px <= X0 + len + padX;
            bool inY = py >= Y0 - padY && (!height.HasValue || py <= Y0 + height.Value + padY);
            if (!inX || !inY)
            {
                count++;
            }
        }

        return count;
    }
}

/// <summary>A 3D polyline of the road model, by kind and side.</summary>
public sealed record Road3dLine(Road3dKind Kind, int Side, List<P3> Points);

public sealed class Road3dResult
{
    public List<Road3dLine> Lines { get; } = new();

    public List<Road3dLine> Ribs { get; } = new();

    public List<P3> Outline { get; } = new();
    public List<double> Stations { get; } = new();
    public List<string> Notes { get; } = new();
    public int OpenLeft { get; set; }
    public int OpenRight { get; set; }
    public int Outside { get; set; }
}
