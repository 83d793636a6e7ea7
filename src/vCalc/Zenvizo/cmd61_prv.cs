using Autodesk.Revit.Attributes;
using Autodesk.Revit.UI;

namespace Zenvizo
{
    [Transaction(TransactionMode.Manual)]
    [Regeneration(RegenerationOption.Manual)]
    public class cmd61_prv : IExternalCommand
    {
        /// <summary>
        /// Opens the pressure reducing valve page of the wizard.
        /// </summary>
        public virtual Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
        {
            try
            {
                DalsaVia.appInfo.thisApp.ShowWizard(commandData, nameof(cmd61_prv));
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
