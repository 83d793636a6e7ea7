/*
 * Returns the id of the piping system type whose system-type parameter reads "Fire Protection
 * Other". If no type matches, it returns the id of the first piping system type the collector
 * yields.
 */
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Selection;
using Autodesk.Revit.DB.Plumbing;



namespace ZaldeTia.utilsRevit
{
    class GetPipeSystemType
    {

        public static Autodesk.Revit.DB.ElementId get(Autodesk.Revit.DB.Document doc)
        {

            FilteredElementCollector fec =
                    new FilteredElementCollector(doc)
                .OfClass(typeof(Autodesk.Revit.DB.Plumbing.PipingSystemType));
            ElementId PipeSystemType = null;
            foreach (Element e in fec)
            {
                // The match is an exact, case-sensitive string comparison, and the first matching
                // element wins.
                if (e.get_Parameter(BuiltInParameter.RBS_PIPING_SYSTEM_TYPE_PARAM).AsString() == "Fire Protection Other")
                {
                    return e.Id;
                }
            }
            if (PipeSystemType == null)
            {
                // This fallback runs a fresh collector and takes the first piping system type in
                // collector order, which is not necessarily fire-related.
                PipeSystemType = new FilteredElementCollector(doc)
                .OfClass(typeof(Autodesk.Revit.DB.Plumbing.PipingSystemType)).FirstElement().Id;
            }
            return PipeSystemType;
        }
    }
}
