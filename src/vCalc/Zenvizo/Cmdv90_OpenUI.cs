/*
 * Revit external command that writes a tracking entry and opens the application's main window with
 * commandData. Any exception becomes a Failed result carrying its message.
 */
using System;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.UI;
using BelsaVia.Network;
using configNameSpace;

namespace Zenvizo
{
    [Transaction(TransactionMode.Manual)]
    [Regeneration(RegenerationOption.Manual)]
    public class cmdv90_OpenUI : IExternalCommand
    {
        public virtual Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
        {
            try
            {
                Tracking mytrack = new Tracking(configHA.TID, "R", "OpenUI", "", DalsaVia.appInfo.rt.getProjectPath());
                // commandData is passed on, so the window code gets the running Revit application
                // and active document from the command.
                DalsaVia.appInfo.thisApp.ShowMainWindow(commandData);
                return Result.Succeeded;
            }
            catch (Exception exception)
            {
                // Revit shows this text when Failed is returned.
                message = exception.Message;
                return Result.Failed;
            }
        }
    }
}
