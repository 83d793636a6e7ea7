namespace DraneVik.Plugin.Features.Passport.Logic;

/// <summary>Tie between neighbouring support sets.</summary>
public enum TieKind
{
    /// <summary>Steel brace.</summary>
    GiangThep,
    /// <summary>Timber strut.</summary>
    VangGo,
    Go = VangGo,
    Vang = VangGo,
}
