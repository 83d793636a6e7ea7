/*
 * Revit external command that stores commandData and a new RequestHandler with its ExternalEvent
 * in shared state, writes a tracking entry, and switches to the supply docked panel. It returns
 * the result of that panel switch.
 */
using Autodesk.Revit.Attributes;
using Autodesk.Revit.UI;
using BelsaVia.Network;
using configNameSpace;
using RevitCmdNameSpace; // HACommands

namespace Zenvizo
{
    [Transaction(TransactionMode.Manual)]
    [Regeneration(RegenerationOption.Manual)]
    public class cmdV03_ViewSource : IExternalCommand
    {
        public virtual Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
        {
            //set up external event to be used later.
            DalsaVia.appInfo.rt.commandData = commandData;
            // Each run replaces the handler and event held in DalsaVia.appInfo.rt, which the other
            // commands that set them also use.
            DalsaVia.appInfo.rt.Handler = new RevitCmdNameSpace.RequestHandler();
            // Nothing in this method is wrapped in try, so exceptions from the event setup,
            // tracking, or panel switch propagate to Revit.
            DalsaVia.appInfo.rt.ExEvent = ExternalEvent.Create(DalsaVia.appInfo.rt.Handler);

            // tracking revitvsource
            Tracking mytrack = new Tracking(configHA.TID, "R", "ViewSrc", "", DalsaVia.appInfo.rt.getProjectPath());

            //change panels
            return DalsaVia.appInfo.thisApp.goToDockedPanel(commandData, "cmdV03_Source", vCalcPanels.panel.panelId.Panel_Supply);
        }
    }
}
