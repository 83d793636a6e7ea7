using Autodesk.Revit.DB;
using BelsaVia;
using FenmeRia;

namespace RevitCmdNameSpace
{
    /// <summary>
    /// Places a family of the clean agent library (a cylinder, cabinet or nozzle) where the user
    /// points, loading the family first when the document lacks it.
    /// </summary>
    class xPlaceContainer
    {
        /// <summary>
        /// Returns 0 when placed, 1 when the family or its type can't be had, 2 when the user
        /// cancels. family is the family file name (".rfa").
        /// </summary>
        public int placeFamily(string reqName, string family, string typeName)
        {
            Document doc = DalsaVia.appInfo.rt.doc;
            FamilySymbol symbol = LoadFamily.loadFamilySymbol(doc, "CleanAgent", typeName, family, true);
            if (symbol == null)
            {
                log.warn(log.eApp.vInertRevit, reqName + ": " + family + " " + typeName + " not found");
                return 1;
            }
            try
            {
                DalsaVia.appInfo.rt.uidoc.PromptForFamilyInstancePlacement(symbol);
            }
            catch (Autodesk.Revit.Exceptions.OperationCanceledException)
            {
                return 2;
            }
            return 0;
        }
    }
}
