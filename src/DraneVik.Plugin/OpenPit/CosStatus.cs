/*
 * State of a spot-height block against its source data: in step, no source found, or the two disagree.
 */
namespace DraneVik.Plugin.Features.OpenPit;

public enum CosStatus
{
    Ok,
    NoSource,
    Conflict
}
