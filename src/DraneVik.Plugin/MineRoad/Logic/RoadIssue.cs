namespace DraneVik.Plugin.Features.MineRoad.Logic;

/// <summary>
/// One row of a road check: where it applies, the item, its value, the acceptable limit, the regulation
/// it comes from, whether it passes, and an optional note.
/// </summary>
public sealed record RoadIssue(string Where, string Item, string Value, string Limit, string Cite, bool Ok, string Note = "");
