/*
 * Projects plan coordinates onto the face frame: Back measures against face direction F, Along
 * measures along R, and FaceAngle gives F's bearing in degrees.
 */
using System;

namespace DraneVik.Plugin.Features.Blasting.Logic;

/// <summary>
/// Khung hướng của bãi nổ: F là hướng mặt tự do, R là trục dọc theo hàng.
/// Back là khoảng cách lùi vào trong (ngược hướng F), Along là khoảng cách dọc theo R.
/// Known cho biết hướng đã được xác định hay chưa.
/// </summary>
public readonly record struct BlastFrame(double Fx, double Fy, double Rx, double Ry, bool Known)
{
    /// <summary>
    /// With F = (0, 1), point (2, −5) gives Back 5, so points behind the face are positive.
    /// </summary>
    public double Back(double x, double y) => -(x * Fx + y * Fy);
    public double Along(double x, double y) => x * Rx + y * Ry;
    /// <summary>Hướng mặt tự do (độ, gốc đông, CCW).</summary>
    public double FaceAngle => Math.Atan2(Fy, Fx) * 180.0 / Math.PI;
}
