namespace DraneVik.Plugin.Features.Survey.Logic;

/// <summary>How a drift's direction is given out.</summary>
public enum DirectionMethod
{
    /// <summary>Laser projector.</summary>
    Laser,
    /// <summary>Theodolite and plumb lines.</summary>
    Plumb,
    Optical = Plumb,
}
