/*
 * Plain data records for a connection-triangle computation. LinkLevelObs holds the repeated angle
 * and side readings of one side, LinkRun pairs the surface and underground sides, LinkOptions
 * carries per-computation settings, and SheetBlock holds one printable table.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace DraneVik.Plugin.Features.Survey.Logic;

/// <summary>Một khối bảng: tiêu đề, hàng tiêu đề cột và các dòng dữ liệu.</summary>
public sealed record SheetBlock(string Title, string[] Header, List<string[]> Rows);

/// <summary>Số liệu đo tam giác liên hệ tại một phía (trạm, điểm ngắm, góc và các cạnh).</summary>
public sealed record LinkLevelObs
{
    /// <summary>Tên trạm máy. Rỗng khi chưa nhập.</summary>
    public string Station { get; init; } = "";
    /// <summary>Tên điểm ngắm. Rỗng khi chưa nhập.</summary>
    public string Target { get; init; } = "";
    /// <summary>
    /// Null means not entered. IsEmpty checks Delta but ignores Epsilon, Station and Target, so a
    /// side that has only those set still counts as empty.
    /// </summary>
    public double? Delta   { get; init; }
    public double? Epsilon { get; init; }
    /// <summary>Các lần đo góc γ.</summary>
    public List<double> Gamma { get; init; } = new();
    /// <summary>Các lần đo cạnh a.</summary>
    public List<double> SideA { get; init; } = new();
    public List<double> SideB { get; init; } = new();
    /// <summary>Các lần đo cạnh c.</summary>
    public List<double> SideC { get; init; } = new();
    /// <summary>
    /// JsonIgnore keeps this derived flag out of the serialized JSON.
    /// </summary>
    [JsonIgnore] public bool IsEmpty => Delta is null && Gamma.Count == 0 && SideA.Count == 0 && SideB.Count == 0 && SideC.Count == 0;
}

/// <summary>Một lượt đo = phía mặt đất + phía dưới hầm + khoảng cách điểm ngắm.</summary>
public sealed record LinkRun
{
    /// <summary>Số liệu phía mặt đất.</summary>
    public LinkLevelObs Top { get; init; } = new();
    /// <summary>Số liệu phía dưới hầm.</summary>
    public LinkLevelObs Bottom { get; init; } = new();
    public double? TargetDist { get; init; }

    [JsonIgnore] public bool IsEmpty => Top.IsEmpty && Bottom.IsEmpty; // TargetDist không tính vào IsEmpty
}

/// <summary>Tùy chọn cho một lần tính. Levels mặc định 1.</summary>
public sealed record LinkOptions
{
    /// <summary>
    /// Depth and ProjectionMm default to zero when not set, MGammaPrior to 5.0 and Levels to 1.
    /// </summary>
    public double Depth { get; init; }
    public double MGammaPrior { get; init; } = 5.0;
    public double ProjectionMm { get; init; }
    public int Levels { get; init; } = 1;
}
