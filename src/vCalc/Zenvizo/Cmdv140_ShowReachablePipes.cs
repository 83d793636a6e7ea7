/*
 * Revit external command that resolves the supply node into a Revit element and opens a
 * pipe-colouring dialog for it. Before anything else, it stores commandData and a fresh
 * RequestHandler with its ExternalEvent in shared DalsaVia.appInfo.rt state. The supply lookup
 * must succeed before tracking or the dialog run. If the lookup fails, the user gets an
 * information box rather than a Revit error message.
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
using BelsaVia.Network;
using configNameSpace;
using vCalc.Dialogs;

namespace Zenvizo
{
    [Transaction(TransactionMode.Manual)]
    [Regeneration(RegenerationOption.Manual)]
    public class cmdv140_ShowReachablePipes : IExternalCommand
    {
        public virtual Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
        {
            //Set up external event to be used later.
            DalsaVia.appInfo.rt.commandData = commandData;
            // A new handler and event replace any earlier ones on every run. This setup is outside
            // any try, so exceptions here go straight to Revit.
            DalsaVia.appInfo.rt.Handler = new RequestHandler();
            // ExternalEvent.Create ties the event to this handler, so a later Raise runs the
            // handler inside a valid Revit API context.
            DalsaVia.appInfo.rt.ExEvent = ExternalEvent.Create(DalsaVia.appInfo.rt.Handler);
            Element element;
            try
            {
                // If table.supply is null or its NodeId cannot be converted, the exception lands
                // in the catch below with the same user message.
                ElementId id = GetElementId.createElementId(table.supply.NodeId);
                element = DalsaVia.appInfo.rt.doc.GetElement(id);
                // A stored id whose element has been deleted returns null here instead of
                // throwing.
                if (element == null)
                {
                    MsgBox.Show(res.Str("Supply is not defined or is no longer valid. Use the vCalc ribbon button 'Set Supply' to define the supply and try again."), MessageBoxButtons.OK,
                        MessageBoxIcon.Information);
                    return Result.Failed;
                }
            }
            catch (System.Exception ex)
            {
                // Unlike the null case, this path also logs the exception text. message is left
                // unset, so Revit adds no error dialog of its own.
                MsgBox.Show(res.Str("Supply is not defined or is no longer valid. Use the vCalc ribbon button 'Set Supply' to define the supply and try again."), MessageBoxButtons.OK,
                    MessageBoxIcon.Information);
                log.info(log.eApp.REVIT, "cmdShowReachable exception:" + ex.Message);
                return Result.Failed;
            }
            
            try
            {
                Tracking mytrack = new Tracking(configHA.TID, "R", "ShowReachable", "", DalsaVia.appInfo.rt.getProjectPath());
                // The dialog is kept in the static HACommands.pipeColorDialog, which replaces any
                // reference from an earlier run.
                RevitCmdNameSpace.HACommands.pipeColorDialog = new PromptForColorPipes(element);
                RevitCmdNameSpace.HACommands.pipeColorDialog.Show();
                
                return Result.Succeeded;
            }
            catch (System.Exception ex)
            {
                // Only failures from tracking or from building and showing the dialog reach here.
                // Supply problems returned earlier.
                message = ex.Message;
                return Result.Failed;
            }
        }
    }
}
