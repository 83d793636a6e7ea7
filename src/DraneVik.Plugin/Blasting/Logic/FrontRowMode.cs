namespace DraneVik.Plugin.Features.Blasting.Logic;

/// <summary>Which pattern distance the free-face burden W replaces for a front-row hole.</summary>
public enum FrontRowMode
{
    /// <summary>Volume A · W · H.</summary>
    ReplaceBurden,
    /// <summary>Volume W · B · H.</summary>
    ReplaceSpacing,
}
