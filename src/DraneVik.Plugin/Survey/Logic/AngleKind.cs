namespace DraneVik.Plugin.Features.Survey.Logic;

/// <summary>Which side of the traverse the measured angles lie on.</summary>
public enum AngleKind
{
    /// <summary>Left angle: backsight to foresight clockwise, as a total station reads it.</summary>
    Left,
    Right,
    /// <summary>Leica total stations read clockwise: left angles.</summary>
    Leica = Left,
}
