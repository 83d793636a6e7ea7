using Autodesk.Revit.Attributes;
using Autodesk.Revit.UI;

namespace Zenvizo
{
    [Transaction(TransactionMode.Manual)]
    [Regeneration(RegenerationOption.Manual)]
    public class cmd60_fixedFlows : IExternalCommand
    {
        /// <summary>
        /// Opens the fixed flow page of the wizard.
        /// </summary>
        public virtual Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
        {
            try
            {
                DalsaVia.appInfo.thisApp.ShowWizard(commandData, nameof(cmd60_fixedFlows));
                return Result.Succeeded;
            }
            catch (System.Exception ex)
            {
                message = ex.Message;
                return Result.Failed;
            }
        }
    }
}
