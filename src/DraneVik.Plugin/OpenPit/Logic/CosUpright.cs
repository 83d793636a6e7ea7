/*
 * Accepts a label only if its rotation is within a tiny angle of a whole turn, both scales are
 * positive and its normal points along +Z.
 */
using System;

namespace DraneVik.Plugin.Features.OpenPit.Logic;

/// <summary>
/// Перевірка, що мітка коти горизонтальна й пряма: поворот за модулем 2π у межах
/// допуску, додатні масштаби та нормаль уздовж +Z.
/// </summary>
public static class CosUpright
{
    private const double AngleTolerance = 1e-6;

    public static bool IsUpright(double rotation, double scaleX, double scaleY, double normalZ)
    {
        double r = Math.Abs(rotation) % (2 * Math.PI);
        // Distance to the nearest multiple of 2π, so 2π-1e-7 counts as upright.
        double dist = Math.Min(r, 2 * Math.PI - r);
        return dist < AngleTolerance && scaleX > 0 && scaleY > 0 && normalZ > 0.999999999;
    }
}
