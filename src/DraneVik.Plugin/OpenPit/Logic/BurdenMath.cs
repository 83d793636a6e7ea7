namespace DraneVik.Plugin.Features.OpenPit.Logic;

/// <summary>Default settings of the front-row burden check.</summary>
public static class BurdenMath
{
    /// <summary>Holes whose toe burden is within this of the smallest count as the outer row (m).</summary>
    public const double DefaultFrontBand = 1.0;
    /// <summary>Ray-march step of the face burden search (m).</summary>
    public const double DefaultStep = 0.25;
    /// <summary>Stemming length; 0 leaves the along-face burden check off (m).</summary>
    public const double DefaultStemming = 0;
}
