/*
 * What a sheet-frame rule looks for: a block by name, closed polylines on a layer, the size of a
 * sample frame, or frames laid out like a sample layout.
 */
namespace DraneVik.Plugin.Features.Printing.Logic;

public enum FrameRuleKind
{
    Block,
    Layer,
    SampleSize,
    SampleLayout
}
