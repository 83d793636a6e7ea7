/*
 * State of a surveyed point against its source record: as measured, moved by hand, or without a height.
 */
namespace DraneVik.Plugin.Features.Survey;

public enum SourceState
{
    Measured,
    MovedByHand,
    NoHeight
}
