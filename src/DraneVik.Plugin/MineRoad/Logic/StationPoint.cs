/*
 * Immutable value record whose generated equality and hash code compare all five positional
 * values.
 */
using ClosedXML.Excel;

namespace DraneVik.Plugin.Features.MineRoad.Logic
{
    public readonly record struct StationPoint(
        double X,
        double Y,
        double Heading,
        int Turn,
        int Curve);
}
