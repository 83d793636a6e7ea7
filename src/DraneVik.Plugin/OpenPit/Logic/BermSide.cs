namespace DraneVik.Plugin.Features.OpenPit.Logic;

/// <summary>Side of a berm that gets a bund or a ditch.</summary>
public enum BermSide
{
    None,
    /// <summary>The crest side.</summary>
    Left,
    /// <summary>The toe side of the bench above.</summary>
    Right,
    Both,
    High = Left,
    Low = Right,
    Trai = Left,
    Phai = Right,
}
