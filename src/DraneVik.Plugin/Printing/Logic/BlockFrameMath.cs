/*
 * Pure helpers that turn a rotation in radians into degrees, classify it against quarter turns,
 * and use that to recover a block's unscaled frame size from its drawn rectangle. Every method
 * builds on NormalizeDegrees.
 */
using System;

namespace DraneVik.Plugin.Features.Printing.Logic;

/// <summary>
/// Toán khung chữ nhật của block theo góc quay trên bản vẽ: chuẩn hoá góc, kiểm tra quay
/// bội 90°, và đổi khung bao về kích thước gốc của block.
/// </summary>
public static class BlockFrameMath
{
    public const double QuarterToleranceDeg = 0.01;

    /// <summary>Góc quay (radian) đổi ra độ, đưa về [0, 360).</summary>
    public static double NormalizeDegrees(double rotationRad)
    {
        // In C# the % operator keeps the sign of the dividend, so −90° stays −90 here and the next
        // line lifts it to 270.
        var deg = rotationRad * 180.0 / Math.PI % 360.0;
        if (deg < 0) deg += 360.0;
        // A tiny negative angle such as −1e-14 plus 360 can round to exactly 360.0, so that case
        // is folded back to 0.
        return deg >= 360.0 ? 0.0 : deg;
    }

    /// <summary>Lệch so với bội của 90° gần nhất (269,4 → 0,6).</summary>
    public static double OffQuarterDegrees(double rotationRad)
    {
        double mod = NormalizeDegrees(rotationRad) % 90.0;
        // For example, 269.4 % 90 is 89.4, and min(89.4, 0.6) gives 0.6.
        return Math.Min(mod, 90.0 - mod);
    }

    public static bool IsQuarterTurn(double rotationRad)
        => OffQuarterDegrees(rotationRad) <= QuarterToleranceDeg;

    /// <summary>Khung phải đổi W↔H: quay gần 90° hoặc 270°. 0/180 giữ nguyên chiều.</summary>
    public static bool IsSideways(double rotationRad)
    {
        // Rounds to the nearest quarter. At 359.9°, 359.9/90 ≈ 3.999 rounds to 4 and % 4 gives 0,
        // so the frame is not sideways; 89.6° gives step 1.
        int step = (int)Math.Round(NormalizeDegrees(rotationRad) / 90.0) % 4;
        return step == 1 || step == 3;
    }

    public static double DisplayDegrees(double rotationRad)
    {
        double relative = NormalizeDegrees(rotationRad);
        // Maps the angle into (−180, 180], so 270 shows as −90.
        return Math.Round(relative > 180.0 ? relative - 360.0 : relative, 2);
    }

    /// <summary>
    /// Khung chữ nhật trên bản vẽ → kích thước gốc của block: chia cho |tỉ lệ|; khi quay
    /// 90/270 hai tỉ lệ hoán đổi. Trả false khi tỉ lệ gần 0 hoặc khung rỗng.
    /// </summary>
    public static bool TryNativeSize(double rectWidth, double rectHeight, double scaleX, double scaleY,
        double rotationRad, out double nativeWidth, out double nativeHeight)
    {
        nativeWidth = nativeHeight = 0;
        double sx = Math.Abs(scaleX), sy = Math.Abs(scaleY);
        // Negative (mirrored) scales count by magnitude, and a scale below 1e-12 is rejected to
        // avoid dividing by almost nothing.
        if (sx < 1e-12 || sy < 1e-12 || rectWidth <= 0 || rectHeight <= 0) return false;
        if (IsSideways(rotationRad))
        {
            // When sideways, the horizontal side runs along the block's Y axis, so it is divided
            // by sy. For a 420×297 rectangle at 90° with sx=2 and sy=1, the result is 420×148.5.
            nativeWidth = rectWidth / sy;
            nativeHeight = rectHeight / sx;
        }
        else
        {
            nativeWidth = rectWidth / sx;
            nativeHeight = rectHeight / sy;
        }
        return true;
    }
}
