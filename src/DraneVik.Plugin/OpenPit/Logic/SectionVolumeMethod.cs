namespace DraneVik.Plugin.Features.OpenPit.Logic;

/// <summary>Formula for the volume between two cross-sections; values 0..3 are the road design's stored choices.</summary>
public enum SectionVolumeMethod
{
    /// <summary>Mean of the two areas times the distance.</summary>
    Average,
    /// <summary>Frustum (S1 + S2 + √(S1·S2)) / 3 · L for every pair.</summary>
    Frustum,
    /// <summary>Circular TT 34/2018: frustum when the smaller area is at most 2/3 of the larger, else the mean.</summary>
    Auto,
    /// <summary>Frustum only when the areas differ by more than 40 %.</summary>
    Auto40,
    /// <summary>The user's own CustomVolumeFormula.</summary>
    Custom,
    /// <summary>The circular's rule under its own name.</summary>
    Tt34 = Auto,
}
