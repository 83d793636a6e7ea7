namespace DraneVik.Plugin.Features.OpenPit.Logic;

/// <summary>Where a derived spot height came from.</summary>
public enum CosSourceKind
{
    None,
    Line,
    Triangle,
}
