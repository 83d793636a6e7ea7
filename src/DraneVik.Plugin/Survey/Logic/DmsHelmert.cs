/*
 * Plain data records for the survey logic: control point pairs that feed the Helmert fit, traverse
 * branches made of named points with optional coordinates, and accuracy settings with defaults.
 * All are immutable records, so changes are made by copying with a with-expression.
 */
namespace DraneVik.Plugin.Features.Survey.Logic;

using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;

/// <summary>
/// 1 điểm trùng: tọa độ gốc (Source) và tọa độ đích (Target).
/// Use=false để loại ra khi tính Helmert. Dùng C# record (init-only).
/// </summary>
public sealed record CommonPoint(string Name, NE Source, NE Target, bool Use = true);

/// <summary>
/// Tọa độ của 1 điểm đo. Dùng C# record (init-only).
/// </summary>
public sealed record HtPoint
{
    public string  Name { get; init; } = "";
    public double? N    { get; init; }   // bắc (m)
    public double? E    { get; init; }   // đông (m)

    /// <summary>
    /// Pos is null unless both N and E are set. JsonIgnore keeps this derived value out of the
    /// serialized form, so only N and E round-trip.
    /// </summary>
    [JsonIgnore]
    public NE? Pos => N.HasValue && E.HasValue ? new NE(N.Value, E.Value) : null;
}

/// <summary>
/// 1 nhánh đo HT: một chuỗi điểm đo nối tiếp. MAlpha0Sec là sai số góc
/// định hướng ban đầu của nhánh.
/// </summary>
public sealed record HtBranch
{
    public string         Name { get; init; } = "";
    /// <summary>
    /// Starts as an empty list, so a branch built without points never has a null Points.
    /// </summary>
    public List<HtPoint>  Points { get; init; } = new();
    public double         MAlpha0Sec { get; init; }   // sai số góc định hướng (giây)
}

/// <summary>
/// Tham số ước lượng độ chính xác HT. DistA/DistPpm = sai số đo dài
/// (mm + ppm); MhPerSqrtKm = sai số độ cao (mm / √km).
/// </summary>
public sealed record HtOptions
{
    public double MBeta       { get; init; } = 15;
    public double DistA       { get; init; } = 3;    // mm
    public double DistPpm     { get; init; } = 2;    // ppm
    public double MhPerSqrtKm { get; init; } = 7.5;  // mm/√km
}
