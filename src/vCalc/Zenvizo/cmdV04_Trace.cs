/*
 * Revit external command that resolves the supply node to a Revit element and traces the pipe
 * network from it through HACommands.tracePipe. It first replaces the shared commandData,
 * RequestHandler, and ExternalEvent, then reports supply or trace failures to the user in message
 * boxes. When it fails this way, it returns Failed without setting message.
 */
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using BelsaVia;
using ZenbeRel;
using System.Windows.Forms;
using FenmeRia;
using RevitCmdNameSpace; // HACommands
using vCalcData;
using Autodesk.Revit.UI.Selection;

namespace Zenvizo
{
    [Transaction(TransactionMode.Manual)]
    [Regeneration(RegenerationOption.Manual)]
    public class cmdV04_Trace : IExternalCommand
    {
        public virtual Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
        {
            //Set up external event to be used later.
            DalsaVia.appInfo.rt.commandData = commandData;
            // The handler and event are rebuilt on every run. An exception in this setup is not
            // caught here.
            DalsaVia.appInfo.rt.Handler = new RequestHandler();
            DalsaVia.appInfo.rt.ExEvent = ExternalEvent.Create(DalsaVia.appInfo.rt.Handler);
            Element element;
            try
            {
                // A missing table.supply or an unusable NodeId throws and is handled by the catch
                // below.
                ElementId id = GetElementId.createElementId(table.supply.NodeId);
                element = DalsaVia.appInfo.rt.doc.GetElement(id);
                // A stale id for a deleted element gives null rather than an exception.
                if (element == null)
                {
                    // This path shows a shorter message than the catch below and writes no log
                    // entry.
                    MsgBox.Show(res.Str("Supply is not defined or is no longer valid."), MessageBoxButtons.OK, MessageBoxIcon.Information);
                    return Result.Failed;
                }
            }
            catch (System.Exception ex)
            {
                // Only the exception path logs, tagged with the command name.
                MsgBox.Show(res.Str("Supply is not defined or is no longer valid. Use the vCalc ribbon button 'Set Supply' to define the supply and try again."), MessageBoxButtons.OK,
                    MessageBoxIcon.Information);
                log.info(log.eApp.REVIT, "cmdV04_Trace exception:" + ex.Message);
                return Result.Failed;
            }
            try
            {
                // element is definitely assigned here, because every path that leaves it unset has
                // already returned.
                HACommands.tracePipe(element);
            }
            catch (System.Exception ex)
            {
                // The trace failure text is combined with the exception message for the user.
                MsgBox.Show(res.Str("Trace / pipe creation failed with error: ") + ex.Message, MessageBoxButtons.OK, MessageBoxIcon.Information);
                return Result.Failed;
            }
            // No tracking entry is written in this command.
            return Result.Succeeded;
        }
    }
}
