// Stand-in for Revit's creation API: placing pipe fittings between connectors (the fitting type
// comes from the pipe type's routing rules, else from a loaded fitting family of the right kind),
// and making a point reference on an edge.
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Plumbing;

namespace Autodesk.Revit.Creation
{
    public partial class Document
    {
        private readonly DB.Document document;

        internal Document(DB.Document document) { this.document = document; }

        public FamilyInstance NewElbowFitting(Connector connector1, Connector connector2) =>
            NewFitting(RoutingPreferenceRuleGroupType.Elbows, new[] { PartType.Elbow }, connector1, connector2);

        public FamilyInstance NewTeeFitting(Connector connector1, Connector connector2, Connector connector3) =>
            NewFitting(RoutingPreferenceRuleGroupType.Junctions, new[] { PartType.Tee }, connector1, connector2, connector3);

        public FamilyInstance NewCrossFitting(Connector connector1, Connector connector2, Connector connector3, Connector connector4) =>
            NewFitting(RoutingPreferenceRuleGroupType.Crosses, new[] { PartType.Cross }, connector1, connector2, connector3, connector4);

        public FamilyInstance NewTransitionFitting(Connector connector1, Connector connector2) =>
            NewFitting(RoutingPreferenceRuleGroupType.Transitions, new[] { PartType.Transition }, connector1, connector2);

        public FamilyInstance NewUnionFitting(Connector connector1, Connector connector2) =>
            NewFitting(RoutingPreferenceRuleGroupType.Unions, new[] { PartType.Union }, connector1, connector2);

        /// <summary>A tap on the curve's side where the branch connector's axis meets it.</summary>
        public FamilyInstance NewTakeoffFitting(Connector connector, MEPCurve curve)
        {
            Line line = curve.Line;
            double along = line.Project(connector.Origin);
            if (along < 0 || along > line.Length) throw new Exceptions.InvalidOperationException("The branch does not meet the pipe.");
            XYZ toMain = connector.CoordinateSystem.BasisZ;
            FamilySymbol symbol = FittingType(RoutingPreferenceRuleGroupType.Junctions,
                new[] { PartType.TapPerpendicular, PartType.TapAdjustable, PartType.SpudPerpendicular, PartType.SpudAdjustable }, curve, connector.Radius * 2);
            XYZ at = line.Evaluate(along, false);
            FamilyInstance tap = document.Add(new FamilyInstance(document, symbol, at));
            tap.AddConnector(XYZ.Zero, toMain, curve.Diameter / 2).ConnectTo(curve.AddCurveConnector(along, toMain.Negate()));
            tap.AddConnector(tap.OffsetOf(connector.Origin), toMain.Negate(), connector.Radius).ConnectTo(connector);
            return tap;
        }

        /// <summary>A fitting at the first connector's point, with a port facing each connector and joined to it.</summary>
        private FamilyInstance NewFitting(RoutingPreferenceRuleGroupType group, PartType[] parts, params Connector[] connectors)
        {
            if (connectors.Any(c => c.IsConnected)) throw new Exceptions.ArgumentException("A connector is already connected.");
            FamilySymbol symbol = FittingType(group, parts, connectors.Select(c => c.Owner).OfType<MEPCurve>().FirstOrDefault(), connectors[0].Radius * 2);
            XYZ at = connectors[0].Origin;
            FamilyInstance fitting = document.Add(new FamilyInstance(document, symbol, at));
            foreach (Connector c in connectors)
                fitting.AddConnector(fitting.OffsetOf(c.Origin), c.CoordinateSystem.BasisZ.Negate(), c.Radius).ConnectTo(c);
            return fitting;
        }

        private FamilySymbol FittingType(RoutingPreferenceRuleGroupType group, PartType[] parts, MEPCurve curve, double diameter)
        {
            ElementId ruled = (curve as Pipe)?.PipeType?.RoutingPreferenceManager.PartFor(group, diameter);
            if (document.GetElement(ruled) is FamilySymbol symbol) return symbol;
            return new FilteredElementCollector(document).OfClass(typeof(FamilySymbol)).Cast<FamilySymbol>()
                       .FirstOrDefault(s => s.Category?.BuiltInCategory == BuiltInCategory.OST_PipeFitting && parts.Contains(s.PartType))
                   ?? throw new Exceptions.InvalidOperationException("No " + group + " fitting type is loaded for this pipe.");
        }
    }

    public partial class Application
    {
        internal Application() { }

        public PointOnEdge NewPointOnEdge(Reference edgeReference, PointLocationOnCurve locateOnCurve) => new PointOnEdge(edgeReference, locateOnCurve);
    }
}
