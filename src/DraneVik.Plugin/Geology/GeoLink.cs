/*
 * Holds one settable path string, which starts empty rather than null.
 */
namespace DraneVik.Plugin.Features.Geology;

public sealed class GeoLink
{
    public string Path { get; set; } = "";
}
