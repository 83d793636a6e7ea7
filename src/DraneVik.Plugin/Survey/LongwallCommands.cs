/*
 * Registers the AutoCAD command ZALDELIA_TD_LOCHO, which hands the active document to
 * LongwallService.Run, called through CommandGuard.Run under the same command name.
 */
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.Runtime;

namespace DraneVik.Plugin.Features.Survey;

/// <summary>Lệnh vẽ trắc dọc lò chợ.</summary>
public class LongwallCommands
{
    [CommandMethod("ZALDELIA_TD_LOCHO")]
    public void LongwallProfile()
    {
        DraneVik.Plugin.Core.CommandGuard.Run("ZALDELIA_TD_LOCHO", _ => LongwallService.Run(Application.DocumentManager.MdiActiveDocument));
    }
}
