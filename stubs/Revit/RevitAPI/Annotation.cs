// Stand-in for Revit's annotation elements that the add-ins place: spot elevations with their
// types, reference arrays, and schedules (a view listing one category's elements by its fields).
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.DB
{
    public enum DimensionStyleType { Linear, Angular, Radial, ArcLength, SpotElevation, SpotCoordinate, SpotSlope, Diameter }

    public class SpotDimensionType : ElementType
    {
        internal SpotDimensionType(Document document, string name) : base(document, BuiltInCategory.OST_SpotElevations) { Name = name; }

        public DimensionStyleType StyleType { get; internal set; } = DimensionStyleType.SpotElevation;
    }

    /// <summary>A dimension along a line between the referenced points.</summary>
    public class Dimension : Element
    {
        internal Dimension(Document document, View view, Line line, ReferenceArray references) : base(document, BuiltInCategory.OST_Dimensions)
        {
            OwnerViewId = view.Id;
            Location = new LocationCurve(line);
            References = references;
        }

        public ReferenceArray References { get; }
    }

    /// <summary>A spot elevation: the height of a referenced point, shown in a view.</summary>
    public class SpotDimension : Element
    {
        internal SpotDimension(Document document, View view, Reference reference, XYZ origin, SpotDimensionType type) : base(document, BuiltInCategory.OST_SpotElevations)
        {
            OwnerViewId = view.Id;
            References = reference;
            Location = new LocationPoint(origin);
            TypeId = type?.Id ?? ElementId.InvalidElementId;
            SetParameter(DB.BuiltInParameter.SPOT_LEVEL_PARAM.ToString(), ElementId.InvalidElementId);
        }

        internal Reference References { get; }
        public SpotDimensionType SpotDimensionType => Document.GetElement(TypeId) as SpotDimensionType;
        public XYZ Origin => ((LocationPoint)Location).Point;
    }

    public class ReferenceArray : IEnumerable
    {
        private readonly List<Reference> references = new List<Reference>();

        public int Size => references.Count;
        public bool IsEmpty => references.Count == 0;
        public void Append(Reference reference) => references.Add(reference);
        public IEnumerator GetEnumerator() => references.GetEnumerator();
    }
}

namespace Autodesk.Revit.DB
{
    public enum ScheduleFieldType { Instance, ElementType, Count, RevitLinkType, Material = 10 }

    public enum ScheduleSortOrder { Ascending, Descending }

    /// <summary>A field the schedule can show: a parameter of its category's elements, or the count.</summary>
    public class SchedulableField
    {
        internal SchedulableField(ScheduleFieldType fieldType, ElementId parameterId, string name)
        {
            FieldType = fieldType;
            ParameterId = parameterId;
            Name = name;
        }

        public ScheduleFieldType FieldType { get; }
        public ElementId ParameterId { get; }
        internal string Name { get; }

        public string GetName(Document document) => Name;
    }

    public class ScheduleFieldId
    {
        internal ScheduleFieldId(int index) { Index = index; }

        internal int Index { get; }
    }

    public partial class ScheduleField
    {
        internal ScheduleField(SchedulableField field, int index)
        {
            Field = field;
            FieldId = new ScheduleFieldId(index);
        }

        internal SchedulableField Field { get; }
        public ScheduleFieldId FieldId { get; }
        public string GetName() => Field.Name;
    }

    public class ScheduleSortGroupField
    {
        public ScheduleSortGroupField(ScheduleFieldId fieldId, ScheduleSortOrder sortOrder)
        {
            FieldId = fieldId;
            SortOrder = sortOrder;
        }

        internal ScheduleFieldId FieldId { get; }
        internal ScheduleSortOrder SortOrder { get; }
    }

    /// <summary>What a schedule lists: its fields in order, how rows sort and group, itemized or not.</summary>
    public partial class ScheduleDefinition
    {
        private readonly ViewSchedule schedule;
        internal readonly List<ScheduleField> fields = new List<ScheduleField>();
        internal readonly List<ScheduleSortGroupField> sortGroupFields = new List<ScheduleSortGroupField>();

        internal ScheduleDefinition(ViewSchedule schedule) { this.schedule = schedule; }

        public bool IsItemized { get; set; } = true;

        /// <summary>The count, then every parameter that the category's elements carry, by name.</summary>
        public IList<SchedulableField> GetSchedulableFields()
        {
            var result = new List<SchedulableField> { new SchedulableField(ScheduleFieldType.Count, ElementId.InvalidElementId, "Count") };
            var category = (BuiltInCategory)schedule.CategoryId.Value;
            foreach (string name in new FilteredElementCollector(schedule.Document).OfCategory(category).WhereElementIsNotElementType()
                         .SelectMany(e => e.parameters.Keys).Distinct().OrderBy(n => n))
                result.Add(new SchedulableField(ScheduleFieldType.Instance, ElementId.InvalidElementId, name));
            return result;
        }

        public ScheduleField AddField(SchedulableField schedulableField)
        {
            var field = new ScheduleField(schedulableField, fields.Count);
            fields.Add(field);
            return field;
        }

        public ScheduleField AddField(ScheduleFieldType fieldType, ElementId parameterId) =>
            AddField(new SchedulableField(fieldType, parameterId, ((BuiltInParameter)parameterId.Value).ToString()));

        public void AddSortGroupField(ScheduleSortGroupField field) => sortGroupFields.Add(field);
    }

    /// <summary>A schedule view of one category.</summary>
    public partial class ViewSchedule : View
    {
        internal ViewSchedule(Document document, ElementId categoryId) : base(document, "Schedule")
        {
            CategoryId = categoryId;
            Definition = new ScheduleDefinition(this);
        }

        internal ElementId CategoryId { get; }
        public ScheduleDefinition Definition { get; }

        public static ViewSchedule CreateSchedule(Document document, ElementId categoryId, ElementId areaSchemeId) =>
            document.Add(new ViewSchedule(document, categoryId));
    }
}
