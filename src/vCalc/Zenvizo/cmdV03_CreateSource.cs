/*
 * Revit external command that opens the application's wizard on the "cmdV03_GetSource" key.
 * Exceptions are returned as Failed with their message.
 */
using Autodesk.Revit.Attributes;
using Autodesk.Revit.UI;

namespace Zenvizo
{
    [Transaction(TransactionMode.Manual)]
    [Regeneration(RegenerationOption.Manual)]
    public class cmdV03_CreateSource : IExternalCommand
    {
        public virtual Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
        {
            try
            {
                // The key differs from the class name, so it is written as a literal rather than
                // with nameof.
                DalsaVia.appInfo.thisApp.ShowWizard(commandData, "cmdV03_GetSource");
                return Result.Succeeded;
            }
            catch (System.Exception ex)
            {
                // Revit shows this message when Failed is returned.
                message = ex.Message;
                return Result.Failed;
            }
        }
    }
}
