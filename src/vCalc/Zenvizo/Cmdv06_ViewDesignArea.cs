/*
 * Revit external command that opens the application's wizard under the view-design-area key.
 * Exceptions are returned as Failed with their message.
 */
using Autodesk.Revit.Attributes;
using Autodesk.Revit.UI;

namespace Zenvizo
{
    [Transaction(TransactionMode.Manual)]
    [Regeneration(RegenerationOption.Manual)]
    public class cmdv06_ViewDesignArea : IExternalCommand
    {
        public virtual Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
        {
            try
            {
                // The key is "cmdv06_ViewDesignArea" through nameof, so it changes if the class is
                // renamed.
                DalsaVia.appInfo.thisApp.ShowWizard(commandData, nameof(cmdv06_ViewDesignArea));
                return Result.Succeeded;
            }
            catch (System.Exception ex)
            {
                // Revit shows this text when Failed is returned.
                message = ex.Message;
                return Result.Failed;
            }
        }
    }
}
