/*
 * Picks a piping system type id: the first PipingSystemType whose name parameter equals "Fire
 * Protection Other", otherwise the first piping system type the collector returns. With none in
 * the document, FirstElement gives null and reading Id throws.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Plumbing;

namespace FenmeRia
{
  public static class GetPipeSystemType
  {
    public static ElementId get(Document doc)
    {
        FilteredElementCollector elementCollector = new FilteredElementCollector(doc).OfClass(typeof(PipingSystemType));
        ElementId id = null;
        foreach (Element element in elementCollector)
        {
            if (element.get_Parameter(BuiltInParameter.SYMBOL_NAME_PARAM).AsString() == "Fire Protection Other")
            {
                return element.Id;
            }
        }
        if (id == null)
        {
            id = new FilteredElementCollector(doc).OfClass(typeof(PipingSystemType)).FirstElement().Id;
        }
        return id;
    }
  }
}
