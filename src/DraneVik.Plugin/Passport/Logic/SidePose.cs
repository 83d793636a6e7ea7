/*
 * Places a tilted support leg from its foot point and tilt angle, and derives the column and
 * crosswise directions and points up the column.
 */
using System;

namespace DraneVik.Plugin.Features.Passport.Logic;

/// <summary>
/// Tư thế của chân vì nghiêng: điểm chân <c>Foot</c> và góc nghiêng <c>Tilt</c> (radian).
///
/// <para><c>Up = (−sin Tilt, cos Tilt)</c> là hướng dọc cột, <c>Along = (cos Tilt, sin Tilt)</c>
/// là hướng ngang; <c>At(h)</c> là điểm cao <c>h</c> dọc cột: <c>Foot + Up·h</c>.</para>
/// </summary>
public readonly record struct SidePose(V2 Foot, double Tilt)
{
    /// <summary>
    /// At Tilt 0, Up is (0, 1), so At(h) lies h straight above Foot.
    /// </summary>
    public V2 Up => new(-Math.Sin(Tilt), Math.Cos(Tilt));
    public V2 Along => new(Math.Cos(Tilt), Math.Sin(Tilt));
    public V2 At(double h) => Foot + Up * h;
}
