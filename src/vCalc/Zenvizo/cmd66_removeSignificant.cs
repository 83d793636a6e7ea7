using Autodesk.Revit.Attributes;
using Autodesk.Revit.UI;
using SignificantNodes;

namespace Zenvizo
{
    [Transaction(TransactionMode.Manual)]
    [Regeneration(RegenerationOption.Manual)]
    public class cmd66_removeSignificant : IExternalCommand
    {
        /// <summary>
        /// Lets the user pick the significant nodes whose override is removed.
        /// </summary>
        public virtual Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
        {
            try
            {
                DalsaVia.appInfo.rt.commandData = commandData;
                SignificantNode.AddSignificant(false);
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
