/*
 * Names the kinds of request that commands can raise. None is the first member, so it is the value
 * 0 that an unset field of this type holds.
 */
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Calculations;
using System.Windows;
using BelsaVia.Network;
using BelsaVia.xMath.Unit;
using xDesignManagerData;

namespace RevitCmdNameSpace
{
    public enum xRequestId
    {
        None,
        Delete,
        FlipLeftRight,
        FlipInOut,
        MakeRight,
        MakeLeft,
        TurnOut,
        TurnIn,
        Rotate,
        GetVolume,
        PlaceContainer,
        TracePipe,
        CreateManifold,
        UpdatePipeDiameter,
        UpdateAllPipeDiameters,
        TagElements,
        LoadFamilies,
        DrawPipe,
        CreateSchedule,
        goToDockedPanel,
        showMe
    }
}
