/*
 * What a map-symbol dialog was closed to do; CartographyCommands carries it out.
 */
namespace DraneVik.Plugin.Features.Cartography.UI;

public enum CartoAction
{
    Apply,
    Redraw,
    Restyle,
    Corners,
    Stats
}
