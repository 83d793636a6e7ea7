using System.Linq;
using Autodesk.Revit.DB;
using FenmeRia;

namespace RevitCmdNameSpace
{
    /// <summary>
    /// The clean agent families in the document.
    /// </summary>
    static class xRevit
    {
        /// <summary>
        /// The nozzle type whose "Part Number" is partNumber, loading the nozzle families when the
        /// document lacks it; null when no family has it. Runs inside the caller's transaction.
        /// </summary>
        public static FamilySymbol getNozzle(long partNumber)
        {
            Document doc = DalsaVia.appInfo.rt.doc;
            FamilySymbol symbol = findNozzle(doc, partNumber);
            if (symbol != null)
                return symbol;
            foreach (string family in SystemConfiguration.Nozzle.allRevitFamilyNames)
                LoadFamily.loadFamily(doc, "CleanAgent", family, family + ".rfa", false, true, true);
            return findNozzle(doc, partNumber);
        }

        private static FamilySymbol findNozzle(Document doc, long partNumber) =>
            new FilteredElementCollector(doc).OfClass(typeof(FamilySymbol)).Cast<FamilySymbol>()
                .FirstOrDefault(s => s.LookupParameter("Part Number")?.AsString() == partNumber.ToString());
    }
}
