namespace DraneVik.Plugin.Features.OpenPit.Logic;

/// <summary>Side of the picked line the bench goes to; the order follows the dialog list.</summary>
public enum BenchSide
{
    /// <summary>Toward the lower terrain.</summary>
    Auto,
    /// <summary>Left of the drawing direction.</summary>
    Left,
    /// <summary>Right of the drawing direction.</summary>
    Right,
    Outside = Left,
    Inside = Right,
}
