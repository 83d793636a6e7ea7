namespace DraneVik.Plugin.Features.Geology.Logic;

/// <summary>State of a borehole; the values are the codes 0, 1, 2 that the tables accept.</summary>
public enum HoleStatus
{
    Drilled,
    InProgress,
    Planned,
    Da = Drilled,
    Normal = Drilled,
}
