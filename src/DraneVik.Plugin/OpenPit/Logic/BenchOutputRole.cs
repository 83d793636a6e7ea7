namespace DraneVik.Plugin.Features.OpenPit.Logic;

/// <summary>Role of a drawn bench-edge output, kept in its tag.</summary>
public enum BenchOutputRole
{
    Crest,
    Toe,
    Tick,
    ShortTick,
    /// <summary>The edge drawn on the picked line.</summary>
    Line = Crest,
    /// <summary>The edge derived from it.</summary>
    Plan = Toe,
}
