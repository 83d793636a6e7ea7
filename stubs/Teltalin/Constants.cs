// Stand-in for the outside library constant Teltalin.Calculations.Constants.csDToRadian (degrees to
// radians, π/180), which Passport/Logic/VerticalFan.cs reads. The library is not served; this one
// file is compiled into DraneVik.Plugin.
namespace Teltalin.Calculations;

internal static class Constants
{
    public const double csDToRadian = System.Math.PI / 180.0;
}
