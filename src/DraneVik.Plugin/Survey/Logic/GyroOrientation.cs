/*
 * Holds gyro orientation data: input rows with two optional readings for each From–To line at a
 * level, and a result listing per-side values with checks and warnings.
 */
using System.Collections.Generic;

namespace DraneVik.Plugin.Features.Survey.Logic;

/// <summary>
/// ลานลง shaft ด้วย gyro ชุดเดียว: วาง North ของ gyro ขนานระนาบ shaft เทียบกับ North ของพิกัดก่อน
/// แล้วย้ายพิกัดไปยังจุดกลาง shaft (ลึก ↔ ถึงผิว)
/// </summary>
public sealed record GyroRow
{
    public string Level { get; init; } = "";
    public string From { get; init; } = "";
    public string To { get; init; } = "";
    public double? Read1 { get; init; }
    public double? Read2 { get; init; }
}

/// <summary>
/// Grid, difference, mean and Mid values are nullable, so a side can be reported even when some
/// readings are absent.
/// </summary>
public sealed record GyroSide(string Level, string From, string To, double Convergence,
                              double? Grid1, double? Grid2, double? DiffSec, double? Mean, NE? Mid);

public sealed class GyroResult
{
    public List<GyroSide> Sides { get; } = new();
    public List<DirectionCheck> Checks { get; } = new();
    public List<string> Warnings { get; } = new();
}
