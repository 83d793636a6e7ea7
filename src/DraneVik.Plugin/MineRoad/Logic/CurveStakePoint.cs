/*
 * Record holding a named curve point's two coordinate pairs and station.
 */
namespace DraneVik.Plugin.Features.MineRoad.Logic;

public sealed record CurveStakePoint(string Curve, string From, double L, double Xl, double Yl,
    double X, double Y, double Station);
