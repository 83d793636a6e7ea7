// Stand-in for Revit's families: a family, its types (symbols), instances placed in the model with
// their connectors, and the adaptive placement points that can be hosted on a pipe's centerline.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.DB
{
    public class Family : Element
    {
        internal Family(Document document, string name, BuiltInCategory? category) : base(document, null)
        {
            Name = name;
            FamilyCategory = category == null ? null : Category.Get(category.Value);
        }

        /// <summary>The category of the family's elements (the family element itself has none).</summary>
        public Category FamilyCategory { get; }

        public ISet<ElementId> GetFamilySymbolIds() =>
            new HashSet<ElementId>(Document.Elements.OfType<FamilySymbol>().Where(s => s.Family == this).Select(s => s.Id));
    }

    public class FamilySymbol : ElementType
    {
        internal FamilySymbol(Document document, Family family, BuiltInCategory? category, PartType partType) : base(document, category)
        {
            Family = family;
            PartType = partType;
        }

        public Family Family { get; }
        public override string FamilyName => Family.Name;

        /// <summary>The fitting kind the family is made for (its part type).</summary>
        internal PartType PartType { get; }

        /// <summary>Whether the type is ready to be placed.</summary>
        public bool IsActive { get; private set; }

        public void Activate() => IsActive = true;
    }

    public partial class FamilyInstance : Instance
    {
        internal FamilyInstance(Document document, FamilySymbol symbol, XYZ point) : base(document, null)
        {
            Symbol = symbol;
            Category = symbol.Category;
            Location = new LocationPoint(point);
            BuiltInCategory? category = symbol.Category?.BuiltInCategory;
            MEPModel = category == BuiltInCategory.OST_PipeFitting || category == BuiltInCategory.OST_PipeAccessory
                ? new MechanicalFitting(this, symbol.PartType)
                : new MEPModel(this);
        }

        public FamilySymbol Symbol { get; private set; }

        /// <summary>How far the instance is turned from its family's own axes, as a rotation of its ports.</summary>
        private (XYZ axis, double angle)[] turns = System.Array.Empty<(XYZ, double)>();

        internal void Turn(XYZ axis, double angle) => turns = turns.Append((axis, angle)).ToArray();

        /// <summary>The instance's hand (x) direction, turned as the instance is.</summary>
        public XYZ HandOrientation => Turned(new XYZ(1, 0, 0));

        private XYZ Turned(XYZ v)
        {
            foreach (var (axis, angle) in turns) v = ElementTransformUtils.Turn(v, axis, angle);
            return v;
        }

        public override ElementId GetTypeId() => Symbol.Id;

        /// <summary>The instance's placement points as references, for dimensions.</summary>
        public IList<FamilyPointPlacementReference> GetFamilyPointPlacementReferences() =>
            PlacementPoints.Select(id => new FamilyPointPlacementReference(new Reference(id, ((ReferencePoint)Document.GetElement(id)).Position))).ToList();

        public override ElementId ChangeTypeId(ElementId typeId)
        {
            Symbol = Document.GetElement(typeId) as FamilySymbol ?? throw new Exceptions.ArgumentException("The id is not a family type.");
            return Id;
        }
        public MEPModel MEPModel { get; private set; }
        public override string Name { get => Symbol.Name; set => Symbol.Name = value; }

        /// <summary>The adaptive placement points (reference points) of the instance.</summary>
        internal List<ElementId> PlacementPoints { get; private set; } = new List<ElementId>();

        /// <summary>Adds a port placed relative to the instance's location point.</summary>
        internal Connector AddConnector(XYZ offset, XYZ direction, double radius, ConnectorType type = ConnectorType.End, int id = -1) =>
            MEPModel.ConnectorManager.Add(type, () => Transform.FromZAxis(((LocationPoint)Location).Point.Add(Turned(offset)), Turned(direction)), () => radius, id);

        internal XYZ OffsetOf(XYZ point) => point.Subtract(((LocationPoint)Location).Point);

        internal override Element Clone()
        {
            var copy = (FamilyInstance)base.Clone();
            copy.MEPModel = MEPModel is MechanicalFitting m ? new MechanicalFitting(copy, m.PartType) : new MEPModel(copy);
            copy.PlacementPoints = new List<ElementId>();
            copy.turns = System.Array.Empty<(XYZ, double)>();
            foreach (Connector c in MEPModel.ConnectorManager.list)
            {
                Connector added = copy.AddConnector(OffsetOf(c.Origin), c.CoordinateSystem.BasisZ, c.Radius, c.ConnectorType, c.Id);
                added.Shape = c.Shape;
            }
            return copy;
        }

        internal override void Removed()
        {
            foreach (Connector c in MEPModel.ConnectorManager.list) c.DisconnectAll();
        }

        /// <summary>A body whose end faces lie at the End connectors, facing out.</summary>
        internal override IEnumerable<GeometryObject> Geometry(Options options)
        {
            var faces = new FaceArray();
            foreach (Connector c in MEPModel.ConnectorManager.list.Where(c => c.ConnectorType == ConnectorType.End))
                faces.Append(new PlanarFace(c.Origin, c.CoordinateSystem.BasisZ));
            yield return new GeometryInstance(new GeometryElement(new List<GeometryObject> { new Solid(faces) }));
        }

        internal override Parameter BuiltInParameter(BuiltInParameter parameterId) =>
            parameterId == DB.BuiltInParameter.RBS_CALCULATED_SIZE
                ? Parameter.Computed("Size", () => string.Join("-", MEPModel.ConnectorManager.list
                    .Where(c => c.ConnectorType == ConnectorType.End).Select(c => Units.FormatInches(c.Radius * 2))))
                : null;
    }

    public static class AdaptiveComponentInstanceUtils
    {
        public static bool IsAdaptiveComponentInstance(FamilyInstance familyInstance) => familyInstance.PlacementPoints.Count > 0;

        public static IList<ElementId> GetInstancePlacementPointElementRefIds(FamilyInstance familyInstance) => familyInstance.PlacementPoints.ToList();

        /// <summary>An adaptive instance of the type, its one placement point at the origin until the caller places it.</summary>
        public static FamilyInstance CreateAdaptiveComponentInstance(Document document, FamilySymbol familySymbol)
        {
            FamilyInstance instance = document.Add(new FamilyInstance(document, familySymbol, XYZ.Zero));
            ReferencePoint point = document.Add(new ReferencePoint(document, instance.Id, XYZ.Zero));
            instance.PlacementPoints.Add(point.Id);
            return instance;
        }
    }

    /// <summary>An adaptive placement point; it may be hosted on an edge, which then places it.</summary>
    public class ReferencePoint : Element
    {
        private Transform frame;

        internal ReferencePoint(Document document, ElementId ownerId, XYZ position) : base(document, null)
        {
            OwnerId = ownerId;
            frame = new Transform(position, new XYZ(1, 0, 0), new XYZ(0, 1, 0), new XYZ(0, 0, 1));
        }

        internal ElementId OwnerId { get; }
        internal PointElementReference Host { get; private set; }

        public XYZ Position { get => frame.Origin; internal set => frame = new Transform(value, frame.BasisX, frame.BasisY, frame.BasisZ); }

        public Transform GetCoordinateSystem() => new Transform(frame.Origin, frame.BasisX, frame.BasisY, frame.BasisZ);
        public void SetCoordinateSystem(Transform coordinateSystem) =>
            frame = new Transform(coordinateSystem.Origin, coordinateSystem.BasisX, coordinateSystem.BasisY, coordinateSystem.BasisZ);

        /// <summary>The host reference; reading one whose curve is gone fails as Revit's does.</summary>
        public PointElementReference GetPointElementReference()
        {
            if (Host is PointOnEdge edge && Document.GetElement(edge.Reference.ElementId)?.GetGeometryObjectFromReference(edge.Reference) == null)
                throw new Exceptions.InternalException("No curve");
            return Host;
        }

        public void SetPointElementReference(PointElementReference pointElementReference)
        {
            Host = pointElementReference;
            Document.Regenerate();
        }

        internal override IEnumerable<XYZ> PointsForBounds() { yield return Position; }

        internal override IEnumerable<GeometryObject> Geometry(Options options)
        {
            yield return new Point(Position, options.ComputeReferences ? new Reference(Id, Position) : null);
        }
    }

    public abstract class PointElementReference { }

    public class PointOnEdge : PointElementReference
    {
        internal PointOnEdge(Reference edgeReference, PointLocationOnCurve locationOnCurve)
        {
            Reference = edgeReference;
            LocationOnCurve = locationOnCurve;
        }

        internal Reference Reference { get; }
        internal PointLocationOnCurve LocationOnCurve { get; }

        public Reference GetEdgeReference() => Reference;

        internal XYZ Evaluate(Curve curve)
        {
            bool normalized = LocationOnCurve.MeasurementType == PointOnCurveMeasurementType.NormalizedCurveParameter;
            double value = LocationOnCurve.MeasurementValue;
            if (LocationOnCurve.MeasureFrom == PointOnCurveMeasureFrom.End) value = (normalized ? 1 : curve.Length) - value;
            return curve.Evaluate(value, normalized);
        }
    }

    public enum PointOnCurveMeasurementType { NonNormalizedCurveParameter, NormalizedCurveParameter, SegmentLength, NormalizedSegmentLength }

    public enum PointOnCurveMeasureFrom { Beginning, End }

    public class PointLocationOnCurve
    {
        public PointLocationOnCurve(PointOnCurveMeasurementType measurementType, double measurementValue, PointOnCurveMeasureFrom measureFrom)
        {
            MeasurementType = measurementType;
            MeasurementValue = measurementValue;
            MeasureFrom = measureFrom;
        }

        internal PointOnCurveMeasurementType MeasurementType { get; }
        internal double MeasurementValue { get; }
        internal PointOnCurveMeasureFrom MeasureFrom { get; }
    }
}

namespace Autodesk.Revit.DB
{
    public class FamilyPointPlacementReference
    {
        internal FamilyPointPlacementReference(Reference pointReference) { PointReference = pointReference; }

        public Reference PointReference { get; }
    }
}
