using Autodesk.Revit.Attributes;
using Autodesk.Revit.UI;
using SignificantNodes;

namespace Zenvizo
{
    [Transaction(TransactionMode.Manual)]
    [Regeneration(RegenerationOption.Manual)]
    public class cmd65_makeSignificant : IExternalCommand
    {
        /// <summary>
        /// Lets the user pick the nodes that are kept as significant when the simplified pipe sections are built.
        /// </summary>
        public virtual Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
        {
            try
            {
                DalsaVia.appInfo.rt.commandData = commandData;
                SignificantNode.AddSignificant(true);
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
