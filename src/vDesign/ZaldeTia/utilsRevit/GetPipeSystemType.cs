/*
 * Picks the piping system type to use for new fire protection pipes in a document, preferring a
 * fire protection classification and otherwise falling back to any piping system type.
 */
namespace ZaldeTia.utilsRevit
{
    class GetPipeSystemType
    {
        public static Autodesk.Revit.DB.ElementId get(Autodesk.Revit.DB.Document doc)
        {
            Autodesk.Revit.DB.FilteredElementCollector c = new Autodesk.Revit.DB.FilteredElementCollector(doc).OfClass(typeof(Autodesk.Revit.DB.Plumbing.PipingSystemType));

            Autodesk.Revit.DB.ElementId pipeSystemTypeId = null;



            foreach (Autodesk.Revit.DB.Element ct in c)
            {
                // The first type, in collector order, whose system classification reads "Fire
                // Protection Other" wins.
                if (ct.get_Parameter(Autodesk.Revit.DB.BuiltInParameter.RBS_SYSTEM_CLASSIFICATION_PARAM).AsString() == "Fire Protection Other")
                {
                    return ct.Id;
                }
            }

            if (pipeSystemTypeId == null)
            {
                // Fallback: the first piping system type the collector returns, whatever its
                // classification.
                pipeSystemTypeId = new Autodesk.Revit.DB.FilteredElementCollector(doc).OfClass(typeof(Autodesk.Revit.DB.Plumbing.PipingSystemType)).FirstElement().Id;
            }

            return pipeSystemTypeId;
        }
    }
}
