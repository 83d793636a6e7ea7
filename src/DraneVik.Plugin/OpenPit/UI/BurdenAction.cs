/*
 * What the burden dialog was closed to do; Save only stores the project.
 */
namespace DraneVik.Plugin.Features.OpenPit.UI;

public enum BurdenAction
{
    Save,
    Draw,
    Insert,
    View3D,
    PickCrest,
    PickToe,
    PickHoles
}
