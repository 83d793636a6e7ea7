namespace DraneVik.Plugin.Features.OpenPit.Logic;

/// <summary>How the automatic maximum edge of a TIN treats survey points.</summary>
public enum EdgeMode
{
    /// <summary>Peeling never strips the last triangle from a survey-only point.</summary>
    KeepPoints,
    /// <summary>The edge length is taken from the edges that touch survey-only points.</summary>
    ByPoints,
}
