/*
 * Revit external command that refreshes the shared external-event setup and marks the hydraulic
 * calculation state as out of date from the ribbon. Only an exception from that assignment is
 * caught and shown to the user in a message box.
 */
using Autodesk.Revit.Attributes;
using Autodesk.Revit.UI;
using FenmeRia;
using RevitCmdNameSpace; // HACommands
using vCalc;
using vCalc.Calculations; // hydraulicCalculation
using BelsaVia; // MsgBox
using ZenbeRel; // res
using System.Windows.Forms; // because of MessageBoxButtons, MessageBoxIcon...
using System; // exception

namespace Zenvizo
{
    [Transaction(TransactionMode.Manual)]
    [Regeneration(RegenerationOption.Manual)]
    public class cmdV04_Calc : IExternalCommand
    {
        public virtual Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
        {
            //Set up external event to be used later.
            DalsaVia.appInfo.rt.commandData = commandData;
            // The handler and ExternalEvent are created outside the try, so a failure here reaches
            // Revit without the message box.
            DalsaVia.appInfo.rt.Handler = new RequestHandler();
            DalsaVia.appInfo.rt.ExEvent = ExternalEvent.Create(DalsaVia.appInfo.rt.Handler);
            //Since manual calc was pressed
            try
            {
                // Only the status is set here; the calculation itself is not called in this
                // method.
                hydraulicCalculation.calcState = eCalcStatus.outofDateRibbon;
            }
            catch (System.Exception ex)
            {
                // The message box reports the failure and message is left unset, so Revit adds no
                // dialog of its own.
                MsgBox.Show(res.Str("Unexpected error while running calculations: ") + ex.Message, MessageBoxButtons.OK, MessageBoxIcon.Information);
                return Result.Failed;
            }
            return Result.Succeeded;
        }
    }
}
