/*
 * Revit external command that opens the mappings wizard, but only after a pipe trace exists.
 * Without a trace, it shows an information message and stops. Otherwise it writes a tracking entry
 * and switches the wizard to the mappings key. Exceptions are returned as Failed with their
 * message.
 */
using Autodesk.Revit.Attributes;
using Autodesk.Revit.UI;
using BelsaVia;
using ZenbeRel;
using System.Windows.Forms;
using RevitCmdNameSpace; // HACommands
using BelsaVia.Network;
using configNameSpace;

namespace Zenvizo
{
    [Transaction(TransactionMode.Manual)]
    [Regeneration(RegenerationOption.Manual)]
    public class cmd07_Mappings : IExternalCommand
    {
        public virtual Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
        {
            // Check if pipe trace has been created before trying to open mappings wizard
            try
            {
                // HACommands.pipeTrace is the static state that a trace must fill in before this
                // command does anything more.
                if (HACommands.pipeTrace == null)
                {
                    // Returning Succeeded after the message keeps Revit from showing its own
                    // failure dialog on top of this one.
                    MsgBox.Show(res.Str("Trace the pipe network before viewing mappings."), MessageBoxButtons.OK,
                        MessageBoxIcon.Asterisk);
                    return Result.Succeeded;
                }
                // tracking revit view map
                Tracking mytrack = new Tracking(configHA.TID, "R", "ViewMap", "", DalsaVia.appInfo.rt.getProjectPath());
                //change panels
                DalsaVia.appInfo.thisApp.ShowWizard(commandData, nameof(cmd07_Mappings));
                // nameof gives "cmd07_Mappings" as the wizard key.
                return Result.Succeeded;
            }
            catch (System.Exception ex)
            {
                // Exceptions from the trace check, tracking, or wizard all end here.
                message = ex.Message;
                return Result.Failed;
            }
        }
    }
}
