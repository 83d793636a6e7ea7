/*
 * Defines the ZALDELIA_KICHHOAT command, which opens the activation window and prints the current
 * licence description. It is in LicenseGuard's Free set, so it is never vetoed.
 */
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Runtime;
using DraneVik.Plugin.Core;

namespace DraneVik.Plugin.Core.Licensing;

public class LicenseCommands
{
    [CommandMethod("ZALDELIA_KICHHOAT")]
    public void ActivateCommand()
    {
        CommandGuard.Run("ZALDELIA_KICHHOAT", ed =>
        {
            ActivationWindow.Open();
            ed.WriteMessage("\n[ZALDELIA CAD] " + LicenseManager.Describe() + "\n");
        });
    }
}
