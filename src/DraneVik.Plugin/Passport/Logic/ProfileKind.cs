namespace DraneVik.Plugin.Features.Passport.Logic;

/// <summary>Shape of a roadway support profile.</summary>
public enum ProfileKind
{
    /// <summary>Arch.</summary>
    Vom,
    /// <summary>Trapezoid.</summary>
    HinhThang,
}
