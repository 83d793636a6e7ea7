/*
 * Revit external command that switches to the project docked panel and returns that call's Result
 * as its own.
 */
using Autodesk.Revit.Attributes;
using Autodesk.Revit.UI;

namespace Zenvizo
{
    [Transaction(TransactionMode.Manual)]
    [Regeneration(RegenerationOption.Manual)]
    public class cmdV02_Project : IExternalCommand
    {
        public virtual Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
        {
            // There is no try here, so exceptions from goToDockedPanel propagate to Revit
            // unchanged.
            return DalsaVia.appInfo.thisApp.goToDockedPanel(commandData, nameof(cmdV02_Project), vCalcPanels.panel.panelId.Panel_Project);
        }
    }
}
