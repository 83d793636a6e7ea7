namespace DraneVik.Plugin.Features.Passport.Logic;

/// <summary>Which members of a support set are built.</summary>
public enum AssemblyState
{
    /// <summary>The whole set.</summary>
    Du,
    /// <summary>Columns only.</summary>
    ChiCot,
    /// <summary>Cross member only.</summary>
    ChiXa,
}
