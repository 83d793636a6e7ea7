/*
 * What the hole-through dialog was closed to do.
 */
namespace DraneVik.Plugin.Features.Survey.UI;

public enum HoleThroughAction
{
    Close,
    Insert
}
