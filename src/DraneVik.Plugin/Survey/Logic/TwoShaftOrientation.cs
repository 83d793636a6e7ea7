/*
 * Holds a two-shaft orientation outcome: one record per traverse point with local, rotated and
 * final coordinates and a Cum value, and a result object gathering overall figures, points,
 * direction checks and warnings.
 */
using System;
using System.Collections.Generic;

namespace DraneVik.Plugin.Features.Survey.Logic;

/// <summary>
/// ตัดทิศทางพิกัด (two–shaft orientation) ให้ UG มองลง shaft สองจุด
/// ส่ง traverse ผ่าน shaft:
///   ใต้ดิน : Sta.1 →(Az1, H1)→ Sta.3Lx3L →(Az2, H2)→ Sta.2Lx2L → Sta.3
///   ผิว    : Sta.2 →(Az2', H2')→ Sta.3Lx3L → (Az1', H1') → Sta.1 → Sta.3
/// Az1)-(Az2' และ Az2)-(Az1' ปรับหมุนต่างกัน ทำให้คำนวณสองเที่ยว
/// แล้วนำค่า ณ ขา Az1-Az1' มาคำนวณรับ (FN,FE).
/// </summary>
public sealed record TwoShaftPoint(string Name, NE Local, NE Rotated, NE Final, double Cum);

public sealed class TwoShaftResult
{
    public double CSurface { get; init; }
    public double CUnder { get; init; }
    public double Rotation { get; init; }
    public double FN { get; init; }
    public double FE { get; init; }
    /// <summary>
    /// FS is worked out on each read from FN and FE rather than stored, so FN 0.003 and FE 0.004
    /// give 0.005.
    /// </summary>
    public double FS => Math.Sqrt(FN * FN + FE * FE);
    public double Length { get; init; }
    public double FirstAzimuth { get; init; }
    public double MAB { get; init; }
    public double MK { get; init; }
    /// <summary>
    /// These lists are get-only and created empty, so they are never null; items are added, not
    /// assigned.
    /// </summary>
    public List<TwoShaftPoint> Points { get; } = new();
    public List<DirectionCheck> Checks { get; } = new();
    public List<string> Warnings { get; } = new();
}
