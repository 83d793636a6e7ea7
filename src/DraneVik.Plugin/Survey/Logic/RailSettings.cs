namespace DraneVik.Plugin.Features.Survey.Logic;

/// <summary>Checks of a rail profile: the band of rail grades (‰), the least drain grade (‰, 0 = only
/// flat and reversed drains are flagged) and the drain flow (+1 toward the last peg, −1 toward the
/// first, 0 = from the drain levels).</summary>
public sealed class RailSettings
{
    public bool CheckRail { get; set; } = true;
    public double RailMin { get; set; } = 3;
    public double RailMax { get; set; } = 5;
    public double DrainMin { get; set; }
    public int DrainFlow { get; set; }
    public RailStyle Style { get; set; } = new();
}
