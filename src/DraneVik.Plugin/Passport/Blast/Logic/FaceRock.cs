namespace DraneVik.Plugin.Features.Passport.Blast.Logic;

/// <summary>What the blasted face is in.</summary>
public enum FaceRock
{
    /// <summary>Coal.</summary>
    Than,
    /// <summary>Rock.</summary>
    Da,
}
