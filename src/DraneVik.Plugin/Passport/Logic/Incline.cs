/*
 * Maps a distance s along a floor sloping slopeDeg degrees to a point, its rise, and the floor's
 * unit normal (the direction rotated 90 degrees counterclockwise).
 */
namespace DraneVik.Plugin.Features.Passport.Logic;

public static class Incline
{
    public static double Rad(double deg) => deg * Math.PI / 180;

    public static V2 Floor(double s, double slopeDeg) => new(s * Math.Cos(Rad(slopeDeg)), s * Math.Sin(Rad(slopeDeg)));

    public static V2 Up(double slopeDeg) => new(-Math.Sin(Rad(slopeDeg)), Math.Cos(Rad(slopeDeg)));

    public static double Rise(double s, double slopeDeg) => s * Math.Sin(Rad(slopeDeg));
}
