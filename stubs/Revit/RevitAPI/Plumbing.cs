// Stand-in for Revit's piping: pipes and flex pipes (a centerline with a connector at each end),
// pipe types with their routing preferences, segments, schedules and materials, and the breaking
// of a pipe in two.
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB.Plumbing;

namespace Autodesk.Revit.DB
{
    /// <summary>A pipe-like element along a line, with an End connector at each end.</summary>
    public abstract class MEPCurve : Element
    {
        internal MEPCurve(Document document, BuiltInCategory category, Line line, double diameter) : base(document, category)
        {
            Location = new LocationCurve(line);
            Diameter = diameter;
            ConnectorManager = new ConnectorManager(this);
            AddEnds();
        }

        public ConnectorManager ConnectorManager { get; private set; }
        public double Diameter { get; internal set; }
        internal Line Line => (Line)((LocationCurve)Location).Curve;
        internal ElementId SystemTypeId { get; set; } = ElementId.InvalidElementId;

        private void AddEnds()
        {
            ConnectorManager.Add(ConnectorType.End, () => Transform.FromZAxis(Line.GetEndPoint(0), Line.Direction.Negate()), () => Diameter / 2);
            ConnectorManager.Add(ConnectorType.End, () => Transform.FromZAxis(Line.GetEndPoint(1), Line.Direction), () => Diameter / 2);
        }

        /// <summary>A branch port on the pipe's side, where a tap joins it.</summary>
        internal Connector AddCurveConnector(double along, XYZ direction)
        {
            Connector c = ConnectorManager.Add(ConnectorType.Curve, () => Transform.FromZAxis(Line.Evaluate(along, false), direction), () => Diameter / 2);
            return c;
        }

        internal override Parameter BuiltInParameter(BuiltInParameter parameterId) => parameterId switch
        {
            DB.BuiltInParameter.RBS_PIPE_DIAMETER_PARAM => Parameter.Computed("Diameter", () => Diameter, v => Diameter = v),
            DB.BuiltInParameter.RBS_CALCULATED_SIZE => Parameter.Computed("Size", () => Units.FormatInches(Diameter)),
            DB.BuiltInParameter.RBS_PIPE_OUTER_DIAMETER => Parameter.Computed("Outside Diameter", () =>
                (this as Pipe)?.PipeSegment?.Sizes.FirstOrDefault(s => System.Math.Abs(s.NominalDiameter - Diameter) < 1e-9)?.OuterDiameter ?? Diameter),
            DB.BuiltInParameter.RBS_PIPING_SYSTEM_TYPE_PARAM => Parameter.Computed("System Type", () => SystemTypeId),
            DB.BuiltInParameter.CURVE_ELEM_LENGTH => Parameter.Computed("Length", () => Line.Length),
            _ => null,
        };

        /// <summary>The centerline, which is not visible and carries a reference when asked for.</summary>
        internal override IEnumerable<GeometryObject> Geometry(Options options)
        {
            if (!options.IncludeNonVisibleObjects) yield break;
            Line centerline = Line.CreateBound(Line.GetEndPoint(0), Line.GetEndPoint(1));
            if (options.ComputeReferences) centerline.Reference = new Reference(Id, null, true);
            yield return centerline;
        }

        internal override Element Clone()
        {
            var copy = (MEPCurve)base.Clone();
            copy.ConnectorManager = new ConnectorManager(copy);
            copy.AddEnds();
            return copy;
        }

        internal override void Removed()
        {
            foreach (Connector c in ConnectorManager.list) c.DisconnectAll();
        }
    }

    public class Material : Element
    {
        internal Material(Document document, string name) : base(document, BuiltInCategory.OST_Materials)
        {
            Name = name;
            SetParameter(DB.BuiltInParameter.MATERIAL_PARAM_COLOR.ToString(), 0);
            SetParameter(DB.BuiltInParameter.MATERIAL_COLOR.ToString(), 0);
        }

        public static ElementId Create(Document document, string name) => document.Add(new Material(document, name)).Id;
    }

    public class MEPSize
    {
        public MEPSize(double nominalDiameter, double innerDiameter, double outerDiameter, bool usedInSizeLists, bool usedInSizing)
        {
            NominalDiameter = nominalDiameter;
            InnerDiameter = innerDiameter;
            OuterDiameter = outerDiameter;
            UsedInSizeLists = usedInSizeLists;
            UsedInSizing = usedInSizing;
        }

        public double NominalDiameter { get; }
        public double InnerDiameter { get; }
        public double OuterDiameter { get; }
        internal bool UsedInSizeLists { get; }
        internal bool UsedInSizing { get; }
    }

    public enum PreferredJunctionType { Tee, Tap }

    public enum RoutingPreferenceRuleGroupType { Undefined = -1, Segments, Elbows, Junctions, Crosses, Transitions, Unions, MechanicalJoints, Caps }

    public abstract class RoutingCriterionBase
    {
        internal abstract bool Accepts(double diameter);
    }

    /// <summary>The size range, in feet, a rule applies to.</summary>
    public class PrimarySizeCriterion : RoutingCriterionBase
    {
        public PrimarySizeCriterion(double minimumSize, double maximumSize)
        {
            MinimumSize = minimumSize;
            MaximumSize = maximumSize;
        }

        public static PrimarySizeCriterion All() => new PrimarySizeCriterion(0, double.MaxValue);

        internal double MinimumSize { get; }
        internal double MaximumSize { get; }
        internal override bool Accepts(double diameter) => diameter >= MinimumSize - 1e-9 && diameter <= MaximumSize + 1e-9;
    }

    /// <summary>A routing rule: the part (segment or fitting type) to use, and the sizes it is for.</summary>
    public class RoutingPreferenceRule
    {
        internal readonly List<RoutingCriterionBase> criteria = new List<RoutingCriterionBase>();

        public RoutingPreferenceRule(ElementId mepPartId, string description)
        {
            MEPPartId = mepPartId;
            Description = description;
        }

        public ElementId MEPPartId { get; }
        internal string Description { get; }
        public void AddCriterion(RoutingCriterionBase criterion) => criteria.Add(criterion);
        internal bool Accepts(double diameter) => criteria.All(c => c.Accepts(diameter));
    }

    /// <summary>A pipe type's ordered rules per group; the first rule that fits a size wins.</summary>
    public class RoutingPreferenceManager
    {
        internal readonly Dictionary<RoutingPreferenceRuleGroupType, List<RoutingPreferenceRule>> groups =
            new Dictionary<RoutingPreferenceRuleGroupType, List<RoutingPreferenceRule>>();

        public PreferredJunctionType PreferredJunctionType { get; set; }

        private List<RoutingPreferenceRule> Group(RoutingPreferenceRuleGroupType group) =>
            groups.TryGetValue(group, out var rules) ? rules : groups[group] = new List<RoutingPreferenceRule>();

        public void AddRule(RoutingPreferenceRuleGroupType groupType, RoutingPreferenceRule rule) => Group(groupType).Add(rule);
        public int GetNumberOfRules(RoutingPreferenceRuleGroupType groupType) => Group(groupType).Count;
        public RoutingPreferenceRule GetRule(RoutingPreferenceRuleGroupType groupType, int index) => Group(groupType)[index];
        public void RemoveRule(RoutingPreferenceRuleGroupType groupType, int index) => Group(groupType).RemoveAt(index);

        internal ElementId PartFor(RoutingPreferenceRuleGroupType groupType, double diameter) =>
            Group(groupType).FirstOrDefault(r => r.Accepts(diameter))?.MEPPartId;

        internal RoutingPreferenceManager Copy()
        {
            var copy = new RoutingPreferenceManager { PreferredJunctionType = PreferredJunctionType };
            foreach (var pair in groups) copy.groups[pair.Key] = pair.Value.ToList();
            return copy;
        }
    }
}

namespace Autodesk.Revit.DB.Plumbing
{
    public class Pipe : MEPCurve
    {
        internal Pipe(Document document, Line line, double diameter) : base(document, BuiltInCategory.OST_PipeCurves, line, diameter) { }

        internal ElementId SegmentId { get; set; } = ElementId.InvalidElementId;

        public PipeType PipeType => Document.GetElement(TypeId) as PipeType;
        public PipeSegment PipeSegment => Document.GetElement(SegmentId) as PipeSegment;
        public Level ReferenceLevel => Document.GetElement(LevelId) as Level;

        /// <summary>The piping system the pipe belongs to; of the pipe's system type.</summary>
        public MEPSystem MEPSystem => Document.GetElement(SystemTypeId) is PipingSystemType ? new MEPSystem(Document, SystemTypeId) : null;
        public override string Name { get => PipeType?.Name ?? ""; set { } }

        /// <summary>A pipe of the type's first segment, one inch across until the caller sizes it.</summary>
        public static Pipe Create(Document document, ElementId systemTypeId, ElementId pipeTypeId, ElementId levelId, XYZ startPoint, XYZ endPoint)
        {
            if (document.GetElement(pipeTypeId) is not PipeType type) throw new Exceptions.ArgumentException("pipeTypeId is not a pipe type.");
            var pipe = new Pipe(document, Line.CreateBound(startPoint, endPoint), 1.0 / 12)
            {
                TypeId = pipeTypeId,
                SystemTypeId = systemTypeId,
                LevelId = levelId,
                SegmentId = type.RoutingPreferenceManager.PartFor(RoutingPreferenceRuleGroupType.Segments, 1.0 / 12) ?? ElementId.InvalidElementId,
            };
            return document.Add(pipe);
        }
    }

    public partial class FlexPipe : MEPCurve
    {
        internal FlexPipe(Document document, Line line, double diameter) : base(document, BuiltInCategory.OST_FlexPipeCurves, line, diameter) { }

        /// <summary>A flex pipe through the points (the stand-in runs it straight from the first to the last), one inch across.</summary>
        public static FlexPipe Create(Document document, ElementId systemTypeId, ElementId pipeTypeId, ElementId levelId, XYZ startTangent, XYZ endTangent, IList<XYZ> points) =>
            Create(document, systemTypeId, pipeTypeId, levelId, points);

        public static FlexPipe Create(Document document, ElementId systemTypeId, ElementId pipeTypeId, ElementId levelId, IList<XYZ> points)
        {
            if (document.GetElement(pipeTypeId) is not Plumbing.FlexPipeType) throw new Exceptions.ArgumentException("pipeTypeId is not a flex pipe type.");
            if (points.Count < 2) throw new Exceptions.ArgumentException("A flex pipe needs two points at least.");
            var flex = new FlexPipe(document, Line.CreateBound(points[0], points[points.Count - 1]), 1.0 / 12)
            {
                TypeId = pipeTypeId,
                SystemTypeId = systemTypeId,
                LevelId = levelId,
            };
            return document.Add(flex);
        }
    }

    public class PipeType : MEPCurveType
    {
        internal PipeType(Document document) : base(document, BuiltInCategory.OST_PipeCurves) { }
    }

    public class PipingSystemType : ElementType
    {
        internal PipingSystemType(Document document) : base(document, BuiltInCategory.OST_PipingSystem) { }
    }

    public class PipeScheduleType : ElementType
    {
        internal PipeScheduleType(Document document, string name) : base(document, BuiltInCategory.OST_PipeSchedules) { Name = name; }

        public static PipeScheduleType Create(Document document, string name) => document.Add(new PipeScheduleType(document, name));

        public static ElementId GetPipeScheduleId(Document document, string name) =>
            new FilteredElementCollector(document).OfClass(typeof(PipeScheduleType)).FirstOrDefault(s => s.Name == name)?.Id ?? ElementId.InvalidElementId;
    }

    /// <summary>A material and schedule with the sizes made in it; named "material - schedule".</summary>
    public class PipeSegment : Element
    {
        internal PipeSegment(Document document, string name) : base(document, BuiltInCategory.OST_PipeSegments) { Name = name; }

        internal List<MEPSize> Sizes { get; private set; } = new List<MEPSize>();

        public static PipeSegment Create(Document document, ElementId materialId, ElementId scheduleId, ICollection<MEPSize> sizes)
        {
            string name = document.GetElement(materialId).Name + " - " + document.GetElement(scheduleId).Name;
            return document.Add(new PipeSegment(document, name) { Sizes = sizes.ToList() });
        }
    }

    public static class PlumbingUtils
    {
        /// <summary>
        /// Breaks a pipe at a point on it: a new pipe takes the part from the start to the point,
        /// with the connections and taps of that part, and the pipe keeps the rest.
        /// </summary>
        public static ElementId BreakCurve(Document document, ElementId pipeId, XYZ ptBreak)
        {
            if (document.GetElement(pipeId) is not MEPCurve pipe) throw new Exceptions.ArgumentException("The element is not a pipe.");
            Line line = pipe.Line;
            double along = line.Project(ptBreak);
            if (line.Evaluate(along, false).DistanceTo(ptBreak) > Line.Tolerance || along <= Line.Tolerance || along >= line.Length - Line.Tolerance)
                throw new Exceptions.ArgumentException("The break point is not on the pipe, or lies at its end.");

            XYZ start = line.GetEndPoint(0), end = line.GetEndPoint(1);
            var taps = pipe.ConnectorManager.list.Where(c => c.ConnectorType == ConnectorType.Curve)
                .Select(c => (tap: c, position: c.Origin.Subtract(start).DotProduct(line.Direction))).ToList();
            var first = (MEPCurve)pipe.Clone();
            ((LocationCurve)first.Location).Curve = Line.CreateBound(start, ptBreak);
            document.Add(first);
            ((LocationCurve)pipe.Location).Curve = Line.CreateBound(ptBreak, end);

            // The start's connections, and taps before the point, go with the new part; taps past
            // it stay, measured from the pipe's new start.
            Connector oldStart = pipe.ConnectorManager.Find(0), newStart = first.ConnectorManager.Find(0);
            foreach (Connector other in oldStart.refs.ToList())
            {
                oldStart.DisconnectFrom(other);
                newStart.ConnectTo(other);
            }
            foreach (var (tap, position) in taps)
            {
                Connector moved = position <= along ? first.AddCurveConnector(position, tap.CoordinateSystem.BasisZ)
                    : pipe.AddCurveConnector(position - along, tap.CoordinateSystem.BasisZ);
                foreach (Connector other in tap.refs.ToList())
                {
                    tap.DisconnectFrom(other);
                    moved.ConnectTo(other);
                }
                pipe.ConnectorManager.list.Remove(tap);
            }
            return first.Id;
        }
    }
}
