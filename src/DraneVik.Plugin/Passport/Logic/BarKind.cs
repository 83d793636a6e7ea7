namespace DraneVik.Plugin.Features.Passport.Logic;

/// <summary>Steel member of a support set.</summary>
public enum BarKind
{
    /// <summary>Left column.</summary>
    CotTrai,
    /// <summary>Right column.</summary>
    CotPhai,
    /// <summary>Cross member.</summary>
    Xa,
    ColumnLeft = CotTrai,
}
