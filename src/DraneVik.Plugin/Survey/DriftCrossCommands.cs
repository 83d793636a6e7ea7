/*
 * Registers three AutoCAD commands that pass the active document to a drawing routine:
 * cross-sections, stakes along the drift axis, or the longwall seam grid. Each one runs inside
 * Core.CommandGuard.Run under its own command name.
 */
using Autodesk.AutoCAD.ApplicationServices.Core;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Runtime;

namespace DraneVik.Plugin.Features.Survey;

public class DriftCrossCommands
{
    /// <summary>
    /// The name given to CommandGuard.Run repeats the attribute's command name.
    /// </summary>
    [CommandMethod("ZALDELIA_TD_TRACNGANGLO")]
    public void CrossSections() => Core.CommandGuard.Run("ZALDELIA_TD_TRACNGANGLO", _ =>
        DriftCrossService.Run(Application.DocumentManager.MdiActiveDocument));

    [CommandMethod("ZALDELIA_TD_COCLO")]
    public void Stakes() => Core.CommandGuard.Run("ZALDELIA_TD_COCLO", _ =>
        DriftStakeService.Run(Application.DocumentManager.MdiActiveDocument));

    [CommandMethod("ZALDELIA_TD_LOCHOCTV")]
    public void LongwallSeam() => Core.CommandGuard.Run("ZALDELIA_TD_LOCHOCTV", _ =>
        LongwallSeamDrawer.Insert(Application.DocumentManager.MdiActiveDocument));
}
