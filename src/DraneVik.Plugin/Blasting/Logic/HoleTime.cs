/*
 * Holds one hole's timing: when the signal reaches its collar, plus its in-hole delay.
 */
namespace DraneVik.Plugin.Features.Blasting.Logic;

/// <summary>
/// Thời điểm nổ của một lỗ: tín hiệu tới miệng lỗ + kíp trong lỗ. Fire == null
/// khi tín hiệu chưa tới miệng lỗ — không bịa giờ nổ.
/// </summary>
public sealed record HoleTime(BlastHoleRec Hole, double? Surface, double InHole,
                              string? InHoleName, string? From, string? Via)
{
    /// <summary>
    /// For example, Surface 42 and InHole 500 give 542; a null Surface gives null.
    /// </summary>
    public double? Fire => Surface is { } s ? s + InHole : null;
}
