/*
 * Drawing-wide settings stored as JSON: whether a station change recalculates without asking, and
 * the XY and Z limits for flagging points to review.
 */
using System.Text.Json.Serialization;
using DraneVik.Plugin.Features.Survey.Logic;

namespace DraneVik.Plugin.Features.Survey;

/// <summary>
/// Tuỳ chỉnh bảng "Nguồn đo" — CẤU HÌNH CHUNG của bản vẽ, không thuộc riêng nguồn đo nào
/// (vì vậy không nằm trên <see cref="SourceBook"/>): tự tính lại điểm cos đo từ trạm khi trạm
/// đổi toạ độ trong danh mục mốc, và ngưỡng phát hiện điểm đo cần xem lại.
/// </summary>
public sealed record SourceSettings
{
    /// <summary>Tự tính lại không cần hỏi; tắt = hỏi "Tính lại?" khi trạm đổi.</summary>
    public bool AutoRecalc { get; init; }
    public double MaxXY { get; init; } = 0.5;
    public double MaxZ { get; init; } = 0.2;

    /// <summary>
    /// Excluded from JSON so only MaxXY and MaxZ are stored; a new thresholds object is built on
    /// each read.
    /// </summary>
    [JsonIgnore] public SourceThresholds Thresholds => new() { MaxXY = MaxXY, MaxZ = MaxZ };
}
