#nullable enable
namespace DraneVik.Plugin.Features.OpenPit;

/// <summary>
/// Short description of a section set: its name, line count and drawn state.
/// </summary>
/// <param name="Name">The section set's name.</param>
/// <param name="Lines">The number of lines.</param>
/// <param name="Drawn">The drawn-state text.</param>
public sealed record SectionSetBrief(string Name, int Lines, string Drawn);
