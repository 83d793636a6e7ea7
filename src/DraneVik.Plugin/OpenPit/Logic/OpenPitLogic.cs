/*
 * Holds open-pit bench design settings. BenchParams keeps the single-bench defaults and the bund,
 * ditch and step sizes. It also holds either explicit BenchGroup ranges or, when Groups is empty,
 * one implicit range built from its own Height, FaceAngle, Berm and MaxBenches.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace DraneVik.Plugin.Features.OpenPit.Logic;

/// <summary>Một đường bậc: số bậc, loại đường, cao độ Z và độ lệch.</summary>
public readonly record struct BenchLine(int Bench, BenchLineKind Kind, double Z, double Offset);

/// <summary>
/// Khoảng bậc: Count bậc, cao Height, góc mặt FaceAngle, gờ Berm.
/// </summary>
public sealed class BenchGroup
{
    public int Count { get; set; } = 1;
    public double Height { get; set; } = 15;
    public double FaceAngle { get; set; } = 60;
    public double Berm { get; set; } = 10;

    /// <summary>
    /// MemberwiseClone copies every property, and all of them are value types, so the copy shares
    /// nothing with the original.
    /// </summary>
    public BenchGroup Clone() => (BenchGroup)MemberwiseClone();
}

public sealed class BenchParams
{
    public double BottomZ { get; set; }
    public double Height { get; set; } = 15;
    public double FaceAngle { get; set; } = 60;
    public double Berm { get; set; } = 10;

    /// <summary>Số bậc tối đa của khoảng ngầm khi Groups rỗng.</summary>
    public int MaxBenches { get; set; } = 10;

    public bool StopAtTerrain { get; set; } = true;

    /// <summary>Các khoảng bậc tùy chọn (mỗi khoảng Count bậc). Rỗng → 1 khoảng
    /// ngầm từ Height/Berm × MaxBenches (như trước).</summary>
    public List<BenchGroup> Groups { get; set; } = new();

    /// <summary>Khoảng bậc có hiệu lực: Groups hoặc 1 khoảng ngầm.</summary>
    public List<BenchGroup> EffectiveGroups()
        => Groups.Count > 0
            ? Groups
            : new List<BenchGroup> { new() { Count = Math.Max(1, MaxBenches), Height = Height, FaceAngle = FaceAngle, Berm = Berm } };

    /// <summary>
    /// Reads the groups through EffectiveGroups and counts a negative Count as 0. With Groups empty
    /// and MaxBenches 0, the implicit range is raised to 1 bench, so the total is 1. When Groups is
    /// not empty, EffectiveGroups returns that same list rather than a copy.
    /// </summary>
    public int TotalBenches => EffectiveGroups().Sum(g => Math.Max(0, g.Count));

    // --- Gờ/rãnh ---
    public double BundWidth { get; set; } = 2.0;
    public double BundHeight { get; set; } = 1.0;
    public double BundSlope { get; set; } = 1.0;

    public double DitchWidth { get; set; } = 1.0;
    public double DitchDepth { get; set; } = 0.5;
    public double DitchSlope { get; set; } = 1.0;

    public BenchDirection Direction { get; set; }
    public BermSide BundSide { get; set; }
    public BermSide DitchSide { get; set; }

    public double StepWidth { get; set; } = 2.0;
    public double StepHeight { get; set; } = 0;
    public double StepSlope { get; set; } = 0;
}
