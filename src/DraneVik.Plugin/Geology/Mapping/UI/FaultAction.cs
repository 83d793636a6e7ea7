/*
 * What the fault dialog was closed to do.
 */
namespace DraneVik.Plugin.Features.Geology.Mapping.UI;

public enum FaultAction
{
    Close,
    PickTrace,
    DrawOnSection,
    DrawSymbols
}
