namespace DraneVik.Plugin.Features.Passport.Logic;

/// <summary>Side of a roadway.</summary>
public enum Side
{
    /// <summary>Left.</summary>
    Trai,
    /// <summary>Right.</summary>
    Phai,
}
