namespace DraneVik.Plugin.Features.Passport.Logic;

/// <summary>Where a tie sits on the support outline.</summary>
public enum TiePlace
{
    /// <summary>Crown.</summary>
    Dinh,
    /// <summary>Left shoulder.</summary>
    VaiTrai,
    /// <summary>Right shoulder.</summary>
    VaiPhai,
    /// <summary>Left side wall.</summary>
    HongTrai,
    /// <summary>Right side wall.</summary>
    HongPhai,
}
