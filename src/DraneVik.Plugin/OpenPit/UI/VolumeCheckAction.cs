/*
 * What the volume-check dialog was closed for.
 */
namespace DraneVik.Plugin.Features.OpenPit.UI;

public enum VolumeCheckAction
{
    Cancel,
    InsertTable
}
