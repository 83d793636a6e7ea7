/*
 * Names three ways a connection can face: side, top or bottom.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Plumbing;

namespace ZaldeTia.UtilitiesLibrary.xFlex2Sprinkler;

public enum ConnectionOrientation
{
    SIDE,
    TOP,
    BOTTOM
}
