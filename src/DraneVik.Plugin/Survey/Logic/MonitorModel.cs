/*
 * Data-only types for movement monitoring, with no calculation in them. A project holds dated
 * coordinate epochs of the same points along with velocity thresholds. A result gathers per-point
 * displacement rows, span strains, direction checks and warnings, which other code fills in.
 */
using System;
using System.Collections.Generic;

namespace DraneVik.Plugin.Features.Survey.Logic;

/// <summary>
/// MONITOR QUAN TRẮC — chuỗi epoch tọa độ của cùng bộ điểm ở các thời điểm khác nhau →
/// chuyển dịch, vận tốc, biến dạng, cảnh báo vượt ngưỡng. THUẦN: chỉ dữ liệu.
/// </summary>
public sealed record MonDisp( // Chuyển dịch một điểm giữa hai epoch (D*: gia tăng; *Total: dồn từ epoch đầu)
    string Point, DateTime Date, bool Fixed,
    double DN, double DE, double? DH, double Xi, double? Eta, double B, double Azimuth, double? Dip,
    double Days, double Velocity, double TotalXi, double? TotalEta, double TotalB,
    int Level); // 0 Ổn định · 1 Cảnh báo · 2 Vượt ngưỡng · 3 Bất thường

public sealed record MonStrain( // Biến dạng trên một nhịp hai điểm liên tiếp (ở epoch mới)
    string From, string To, double Length, double? Tilt, double Strain, double? Curvature,
    string CurvatureAt, int Level);

/// <summary>Dự án quan trắc: chuỗi epoch + ngưỡng + phóng đại hiển thị.</summary>
public sealed class MonitorProject
{
    public string Name { get; set; } = "Tuyến quan trắc 1";
    /// <summary>
    /// The settable lists start empty rather than null, so a new project can be filled directly.
    /// </summary>
    public List<string> FixedPoints { get; set; } = [];
    public List<MonEpoch> Epochs { get; set; } = [];
    public double WarnVelocity { get; set; } = 1.0; // mm/ngày
    public double AlarmVelocity { get; set; } = 10.0;
    public double Exaggeration { get; set; } = 200;
    /// <summary>
    /// Saved has no initializer, so it stays at DateTime.MinValue until it is set.
    /// </summary>
    public DateTime Saved { get; set; }
}

public sealed class MonResult
{
    /// <summary>
    /// The collections are get-only and start empty, so callers add to them instead of replacing
    /// them.
    /// </summary>
    public List<MonDisp> Rows { get; } = [];
    public List<MonStrain> Strains { get; } = [];
    public List<DirectionCheck> Checks { get; } = [];
    public List<string> Warnings { get; } = [];
    public double MaxVelocity { get; init; }
    /// <summary>
    /// This is nullable, so a result may carry no suggested interval.
    /// </summary>
    public double? NextIntervalDays { get; init; } // Khoảng đo kế tiếp gợi ý (ngày)
}
