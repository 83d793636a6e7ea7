/*
 * Holds the settings and result records for assembling one support set. AssemblyOptions carries
 * clamp, tie and brace settings with fixed defaults, SupportBar describes one steel bar as an axis
 * and its boundary paths, and SupportGong places one clamp.
 */
using System;
using System.Collections.Generic;
using DraneVik.Plugin.Core.Geometry;

namespace DraneVik.Plugin.Features.Passport.Logic;

/// <summary>Tham số ráp bộ sóng.</summary>
public sealed record AssemblyOptions
{
    /// <summary>
    /// A shared default instance; its properties are init-only, so From builds variants from it
    /// with a with expression instead of changing it.
    /// </summary>
    public static readonly AssemblyOptions Default = new();

    public int JointGongs { get; init; } = 3;              // số gog tại mỗi mối nối giữa các thanh thép
    public bool CrownGong { get; init; } = true;           // gog đỉnh
    public bool ColumnGong { get; init; } = true;          // gog cột
    public double SideTieRatio { get; init; } = 0.39;      // tỷ lệ vị trí gog cột trên thép (0–1)
    public bool Vang { get; init; } = true;                // văng
    public bool Giang { get; init; } = true;               // giằng
    public double VangGap { get; init; } = 65.0;           // khe chừa (mm)
    public double NestRatio { get; init; } = 9.0 / 44.0;   // tỷ lệ móc-vào-lòng-thép
    public double LipRatio { get; init; } = 9.0 / 44.0;    // tỷ lệ mép-đuôi-đến-mép-vòm
    public double GiangWidth { get; init; } = 50.0;        // giằng: bề rộng (mm)
    public double GiangThick { get; init; } = 8.0;         // giằng: bề dày thanh (mm)

    /// <summary>
    /// Only the joint count, crown and column clamps, vang and giang come from the profile; the
    /// ratios, gap and giang sizes keep their defaults. JointGongs is limited to 0–6, so 9 becomes
    /// 6 and −2 becomes 0.
    /// </summary>
    public static AssemblyOptions From(SupportProfile p) =>
        Default with
        {
            JointGongs = Math.Max(0, Math.Min(6, p.JointGongs)),
            CrownGong = p.CrownGong,
            ColumnGong = p.ColumnGong,
            Vang = p.Vang,
            Giang = p.Giang,
        };
}

/// <summary>Một thanh thép của bộ sóng: trục, biên trong, biên ngoài và biên cắt.</summary>
public sealed record SupportBar(BarKind Kind, List<PathSeg> Axis, List<PathSeg> Inner, List<PathSeg> Outer, List<PathSeg> Outline)
{
    /// <summary>Phần mép nở của thanh; mặc định rỗng.</summary>
    public List<PathSeg> Lip { get; init; } = new();

    public double Length => PathOps.Length(Axis);
    /// <summary>
    /// Start and End read the first and last axis segments, so Axis must hold at least one segment
    /// or these throw.
    /// </summary>
    public V2 Start => Axis[0].A;
    public V2 End => Axis[^1].B;
}

/// <summary>Một cái gog: loại, tâm, pháp tuyến và phía.</summary>
public sealed record SupportGong(GongKind Kind, V2 Center, V2 Normal, int Side)
{
    /// <summary>Vùng giữ gog trên thép (mm) — <c>0</c> nếu không giữ.</summary>
    public double Grip { get; init; }
}
