namespace DraneVik.Plugin.Features.OpenPit;

/// <summary>Geometric tolerances of the section drawings.</summary>
internal static class Geom
{
    /// <summary>Two stations closer than this are the same station.</summary>
    public const double FsEps = 1e-6;
}
