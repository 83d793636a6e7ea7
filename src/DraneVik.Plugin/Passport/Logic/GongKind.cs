namespace DraneVik.Plugin.Features.Passport.Logic;

/// <summary>Clamp of a support set.</summary>
public enum GongKind
{
    /// <summary>At a joint.</summary>
    MoiNoi,
    /// <summary>At the crown.</summary>
    Dinh,
    /// <summary>On a column.</summary>
    ThanCot,
}
