namespace DraneVik.Plugin.Features.Text.Logic;

/// <summary>Legacy Vietnamese font encoding of a text or a font.</summary>
public enum VnLegacy
{
    None,
    Tcvn3,
    /// <summary>TCVN3 capital-letter fonts (names ending in H).</summary>
    Tcvn3Upper,
    Vni,
}
