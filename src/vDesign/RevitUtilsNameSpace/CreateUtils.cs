using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Plumbing;

namespace RevitUtilsNameSpace
{
    public static class CreateUtils
    {
        /// <summary>
        /// Puts a coupling (a union fitting) at each joint of the element with a pipe, where there
        /// is none yet: the joint is opened and the union placed between its two connectors. The
        /// caller must have a transaction open.
        /// </summary>
        public static void addCouplingsToElement(Document doc, Element e)
        {
            ConnectorManager manager = e is MEPCurve curve ? curve.ConnectorManager : (e as FamilyInstance)?.MEPModel?.ConnectorManager;
            if (manager == null) return;
            foreach (Connector c in manager.Connectors.Cast<Connector>().Where(c => c.ConnectorType == ConnectorType.End).ToList())
            {
                foreach (Connector other in c.AllRefs.Cast<Connector>().Where(o => o.ConnectorType == ConnectorType.End).ToList())
                {
                    // A joint of two fittings, or one that already has a union, gets none.
                    if (!(c.Owner is Pipe || other.Owner is Pipe) || isUnion(c.Owner) || isUnion(other.Owner)) continue;
                    c.DisconnectFrom(other);
                    doc.Create.NewUnionFitting(c, other);
                }
            }
        }

        private static bool isUnion(Element e) =>
            e is FamilyInstance fi && fi.MEPModel is MechanicalFitting fitting && fitting.PartType == PartType.Union;
    }
}
