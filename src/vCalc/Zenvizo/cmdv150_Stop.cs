using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Selection;
using FenmeRia;
using vCalcData;
using ZenbeRel;

namespace Zenvizo
{
    [Transaction(TransactionMode.Manual)]
    [Regeneration(RegenerationOption.Manual)]
    public class cmdv150_Stop : IExternalCommand
    {
        /// <summary>
        /// The picked element becomes a stop, where the pipe trace ends, or stops being one if it
        /// was. Esc ends the command without a change.
        /// </summary>
        public virtual Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
        {
            try
            {
                DalsaVia.appInfo.rt.commandData = commandData;
                Reference picked = DalsaVia.appInfo.rt.uidoc.Selection.PickObject(ObjectType.Element, res.Str("Select the element to add or remove as a stop"));
                long id = GetElementId.getElementId(picked.ElementId);
                if (table.vikingStopElements.getStopElements().Contains(id))
                    table.vikingStopElements.deleteElement(id);
                else
                    table.vikingStopElements.insert(DalsaVia.appInfo.rt.doc.GetElement(picked).Name, id);
                return Result.Succeeded;
            }
            catch (Autodesk.Revit.Exceptions.OperationCanceledException)
            {
                return Result.Cancelled;
            }
            catch (System.Exception ex)
            {
                message = ex.Message;
                return Result.Failed;
            }
        }
    }
}
