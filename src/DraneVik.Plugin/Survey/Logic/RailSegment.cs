namespace DraneVik.Plugin.Features.Survey.Logic;

/// <summary>The grade of one level line between two stations; From and To index the stations of
/// the result.</summary>
public sealed class RailSegment
{
    public RailLine Line { get; set; }
    public int From { get; set; }
    public int To { get; set; }
    public double Length { get; set; }
    /// <summary>‰, positive rising along the chainage.</summary>
    public double Grade { get; set; }
    public bool Bad { get; set; }
    public string Message { get; set; } = "";
}
