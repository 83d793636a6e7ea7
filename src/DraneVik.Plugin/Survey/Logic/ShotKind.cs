namespace DraneVik.Plugin.Features.Survey.Logic;

/// <summary>Kind of a shot in a field book.</summary>
public enum ShotKind
{
    /// <summary>Detail shot.</summary>
    Side,
    Backsight,
    Foresight,
    Shot = Side,
    OffZero = Foresight,
}
