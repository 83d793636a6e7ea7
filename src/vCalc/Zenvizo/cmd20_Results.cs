/*
 * Revit external command that writes a tracking entry and then switches the wizard to the results
 * key. Exceptions are reported as Failed with their message.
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
    public class cmd20_Results : IExternalCommand
    {
        public virtual Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
        {
            try
            {
                // Tracking runs before the wizard call, so an exception here means the wizard is
                // not opened.
                Tracking mytrack = new Tracking(configHA.TID, "R", "ViewResults", "", DalsaVia.appInfo.rt.getProjectPath());
                //change panels
                DalsaVia.appInfo.thisApp.ShowWizard(commandData, nameof(cmd20_Results));
                return Result.Succeeded;
            }
            catch (Exception exception)
            {
                // Revit shows this message when Failed is returned.
                message = exception.Message;
                return Result.Failed;
            }
        }
    }
}
