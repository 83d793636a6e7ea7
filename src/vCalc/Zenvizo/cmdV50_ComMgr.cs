/*
 * Revit external command that writes a tracking entry and then opens a form under this command's
 * key using ShowForm. Any exception becomes a Failed result with its message.
 */
using Autodesk.Revit.Attributes;
using Autodesk.Revit.UI;

using BelsaVia.Network;
using configNameSpace;
using System;

namespace Zenvizo
{
    [Transaction(TransactionMode.Manual)]
    [Regeneration(RegenerationOption.Manual)]
    public class cmdV50_ComMgr : IExternalCommand
    {
        public virtual Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
        {
            try
            {
                Tracking mytrack = new Tracking(configHA.TID, "R", "ComMgr", "", DalsaVia.appInfo.rt.getProjectPath());

                // ShowForm is used rather than ShowWizard, with the key "cmdV50_ComMgr" coming
                // from nameof.
                DalsaVia.appInfo.thisApp.ShowForm(commandData, nameof(cmdV50_ComMgr));
                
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
