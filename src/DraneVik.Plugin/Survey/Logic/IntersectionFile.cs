/*
 * Holds the data of one intersection survey: two station names with their orientation points,
 * optional coordinates and heights, the shots read from both stations, and the error messages
 * gathered for it.
 */
namespace DraneVik.Plugin.Features.Survey.Logic;

/// <summary>Một dòng số liệu: tên điểm + hai góc đọc từ hai trạm (+ cột 4 tùy chọn, số dòng).</summary>
public sealed record IntersectionShot(string Name, double AngleA, double AngleB, double? Col4, int Line);

/// <summary>Tệp giao hội: trạm A, trạm B (kèm điểm định hướng), danh sách điểm đo.</summary>
public sealed class IntersectionFile
{
    public string A { get; set; } = "";
    public string BackA { get; set; } = "";
    public string B { get; set; } = "";
    public string BackB { get; set; } = "";
    /// <summary>
    /// Coordinates and heights are nullable, so a file can name points whose positions are not set.
    /// </summary>
    public NE? PA { get; set; }
    public NE? PBackA { get; set; }
    public NE? PB { get; set; }
    public NE? PBackB { get; set; }
    public double? HA { get; set; }
    public double? HB { get; set; }
    public List<IntersectionShot> Shots { get; } = new();
    public List<string> Errors { get; } = new();
}
