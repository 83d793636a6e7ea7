namespace DraneVik.Plugin.Features.OpenPit.Logic;

/// <summary>Outcome of comparing an actual value with its forecast.</summary>
public enum ForecastVerdict
{
    NotEntered,
    NoTolerance,
    Within,
    Under,
    Over,
    Miss = Under,
    Surplus = Over,
}
