/*
 * Dated survey epochs: each epoch holds a list of point observations with N, E and an optional
 * height.
 */
namespace DraneVik.Plugin.Features.Survey.Logic;

public sealed record MonObs
{
    public string Point { get; init; } = "";
    public double N { get; init; }
    public double E { get; init; }
    public double? H { get; init; }
}

public sealed record MonEpoch
{
    public DateTime Date { get; init; }
    public string Note { get; init; } = "";
    /// <summary>
    /// Init-only stops the property from being replaced, not the list from being changed; record
    /// equality compares this list by reference.
    /// </summary>
    public List<MonObs> Obs { get; init; } = new();
}
