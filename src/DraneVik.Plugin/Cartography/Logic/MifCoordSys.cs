/*
 * A parsed coordinate system clause, keeping the raw text beside its numeric parts.
 */
namespace DraneVik.Plugin.Features.Cartography.Logic;

public sealed record MifCoordSys(
    string Raw,
    bool Earth,
    int Projection,
    int Datum,
    string Unit,
    double[] Params,
    double[] Shift,
    int Ellipsoid)
{
    /// <summary>
    /// Used only for earth systems with projection 8 or 24, reading Params index 0, 2 and 3;
    /// otherwise, or if Params is too short, null.
    /// </summary>
    public double? CentralMeridian => Earth && (Projection == 8 || Projection == 24) && Params.Length >= 1 ? Params[0] : null;
    public double? ScaleFactor => Earth && (Projection == 8 || Projection == 24) && Params.Length >= 3 ? Params[2] : null;
    public double? FalseEasting => Earth && (Projection == 8 || Projection == 24) && Params.Length >= 4 ? Params[3] : null;
}
