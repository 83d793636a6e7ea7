/*
 * How one drawing of a batch print ended.
 */
namespace DraneVik.Plugin.Features.Printing;

public enum BatchItemState
{
    Cancelled,
    Printed,
    Skipped,
    Failed,
    Reduced
}
