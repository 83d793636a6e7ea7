/*
 * The parts of the blast diagram to draw (ZALDELIA_NM_SODO); kept per user under the settings key
 * BlastingService.DiagramSettings, so the next diagram opens with the last choices.
 */
namespace DraneVik.Plugin.Features.Blasting;

public sealed class DiagramOptions
{
    /// <summary>Xoay cho hàng lỗ nằm ngang, mặt tự do ở dưới.</summary>
    public bool Rotate { get; set; } = true;
    /// <summary>Đấu nối kíp và thời điểm nổ.</summary>
    public bool Timing { get; set; } = true;
    /// <summary>Chiều sâu lỗ dưới tên lỗ.</summary>
    public bool Depth { get; set; } = true;
    /// <summary>Kích thước a, b, W.</summary>
    public bool Dims { get; set; } = true;
    public bool Legend { get; set; } = true;
    /// <summary>Bảng thông số bãi nổ.</summary>
    public bool Params { get; set; } = true;
}
