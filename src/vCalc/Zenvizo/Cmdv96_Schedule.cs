/*
 * Revit external command that opens the application's wizard on the schedule key. Exceptions are
 * returned to Revit as Failed with their message.
 */
using Autodesk.Revit.Attributes;
using Autodesk.Revit.UI;

namespace Zenvizo
{
    [Transaction(TransactionMode.Manual)]
    [Regeneration(RegenerationOption.Manual)]
    public class cmdv96_Schedule : IExternalCommand
    {
        public virtual Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
        {
            try
            {
                // The key is "cmdv96_Schedule" through nameof and follows any rename of the class.
                DalsaVia.appInfo.thisApp.ShowWizard(commandData, nameof(cmdv96_Schedule));
                return Result.Succeeded;
            }
            catch (System.Exception ex)
            {
                // Revit displays this message because Failed is returned.
                message = ex.Message;
                return Result.Failed;
            }
        }
    }
}
