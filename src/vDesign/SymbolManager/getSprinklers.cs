using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Plumbing;
using FenmeRia;

namespace SymbolManager
{
    /// <summary>
    /// Counts the document's sprinklers into the legend: one row per sprinkler type, orientation
    /// and connection, made when first met and given each further id. LegendItem.read (or reset)
    /// must have run, so that LegendItem.Sprinklers is set.
    /// </summary>
    public class getSprinklers
    {
        public getSprinklers(Document doc)
        {
            foreach (FamilyInstance sprinkler in new FilteredElementCollector(doc).OfCategory(BuiltInCategory.OST_Sprinklers)
                         .WhereElementIsNotElementType().OfType<FamilyInstance>())
            {
                Connector connector = ConnectorUtilities.getSprinklerConnector(sprinkler);
                if (connector == null) continue;
                LegendType.eOrientation orientation = ConnectorUtilities.isPendent(sprinkler) ? LegendType.eOrientation.Pendent
                    : ConnectorUtilities.isUpright(sprinkler) ? LegendType.eOrientation.Upright
                    : ConnectorUtilities.isHorizontal(sprinkler) ? LegendType.eOrientation.Sidewall
                    : LegendType.eOrientation.Angle;
                // A sprinkler on a flex drop is drawn as such; any other connection counts as rigid.
                LegendType.eConnectionType connection = connector.AllRefs.Cast<Connector>().Any(c => c.Owner is FlexPipe)
                    ? LegendType.eConnectionType.Flex : LegendType.eConnectionType.Rigid;

                string typeName = sprinkler.Symbol.FamilyName + " - " + sprinkler.Symbol.Name;
                var item = new LegendItem(typeName, sprinkler.Symbol.FamilyName, orientation, connection, sprinkler.Id.getElementId());
                if (LegendItem.Sprinklers.TryGetValue(item.key, out LegendItem existing))
                    existing.ElementIds.Add(sprinkler.Id.getElementId());
                else
                    LegendItem.Sprinklers[item.key] = item;
            }
        }
    }
}
