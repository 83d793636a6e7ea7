// Stand-in for Revit's Element, ElementType, Category, Parameter and Location: an element is a
// record in its document's in-memory set, with a category, a name, named parameters and a location.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.DB
{
    public partial class Element
    {
        internal Dictionary<string, Parameter> parameters = new Dictionary<string, Parameter>();
        private string name;

        internal Element(Document document, BuiltInCategory? category)
        {
            Document = document;
            if (category != null) Category = Category.Get(category.Value);
        }

        public ElementId Id { get; internal set; } = ElementId.InvalidElementId;
        public Document Document { get; internal set; }
        public Category Category { get; internal set; }
        public Location Location { get; internal set; }
        public ElementId LevelId { get; internal set; } = ElementId.InvalidElementId;
        public ElementId OwnerViewId { get; internal set; } = ElementId.InvalidElementId;
        internal ElementId TypeId { get; set; } = ElementId.InvalidElementId;

        public virtual ElementId GetTypeId() => TypeId;

        /// <summary>Gives the element another type of its kind.</summary>
        public virtual ElementId ChangeTypeId(ElementId typeId)
        {
            if (Document.GetElement(typeId) is not ElementType) throw new Exceptions.ArgumentException("The id is not an element type.");
            TypeId = typeId;
            return Id;
        }

        public virtual string Name { get => name ?? ""; set => name = value; }

        /// <summary>False once the element is deleted from its document.</summary>
        public bool IsValidObject => Document != null && Document.GetElement(Id) == this;

        public Parameter get_Parameter(BuiltInParameter parameterId) =>
            BuiltInParameter(parameterId) ?? LookupParameter(parameterId.ToString());

        public Parameter get_Parameter(Definition definition) => LookupParameter(definition.Name);

        public Parameter LookupParameter(string name) => parameters.TryGetValue(name, out Parameter p) ? p : null;

        /// <summary>Parameters that Revit computes from the element itself; the rest are stored.</summary>
        internal virtual Parameter BuiltInParameter(BuiltInParameter parameterId) => null;

        internal void SetParameter(string name, object value)
        {
            if (value is Parameter p) parameters[name] = p;
            else parameters[name] = new Parameter(name, value);
        }

        public BoundingBoxXYZ get_BoundingBox(View view)
        {
            List<XYZ> points = PointsForBounds().ToList();
            if (points.Count == 0) return null;
            return new BoundingBoxXYZ
            {
                Min = new XYZ(points.Min(p => p.X), points.Min(p => p.Y), points.Min(p => p.Z)),
                Max = new XYZ(points.Max(p => p.X), points.Max(p => p.Y), points.Max(p => p.Z)),
            };
        }

        internal virtual IEnumerable<XYZ> PointsForBounds()
        {
            if (Location is LocationPoint lp) yield return lp.Point;
            if (Location is LocationCurve lc && lc.Curve.IsBound)
            {
                yield return lc.Curve.GetEndPoint(0);
                yield return lc.Curve.GetEndPoint(1);
            }
        }

        public GeometryElement get_Geometry(Options options) => new GeometryElement(Geometry(options).ToList());

        internal virtual IEnumerable<GeometryObject> Geometry(Options options) => Enumerable.Empty<GeometryObject>();

        public GeometryObject GetGeometryObjectFromReference(Reference reference) =>
            Geometry(new Options { ComputeReferences = true, IncludeNonVisibleObjects = true })
                .FirstOrDefault(g => g is Curve c && c.Reference is { } r && r.ElementId == reference.ElementId && r.IsCenterline == reference.IsCenterline);

        /// <summary>The elements that depend on this one: points hosted on it and what owns them.</summary>
        public ICollection<ElementId> GetDependentElements(ElementFilter filter) =>
            Document.DependentsOf(this).Where(e => filter == null || filter.PassesElement(e)).Select(e => e.Id).ToList();

        /// <summary>A copy with the same data, not yet in a document.</summary>
        internal virtual Element Clone()
        {
            var copy = (Element)MemberwiseClone();
            copy.Id = ElementId.InvalidElementId;
            copy.parameters = new Dictionary<string, Parameter>();
            foreach (var pair in parameters) copy.parameters[pair.Key] = new Parameter(pair.Key, pair.Value.Value, pair.Value.StorageType);
            if (Location is LocationCurve lc) copy.Location = new LocationCurve(lc.Curve);
            if (Location is LocationPoint lp) copy.Location = new LocationPoint(lp.Point);
            return copy;
        }

        /// <summary>Called after the element or a copy of it enters a document.</summary>
        internal virtual void Added() { }

        /// <summary>Called when the element leaves its document.</summary>
        internal virtual void Removed() { }
    }

    public class ElementType : Element
    {
        internal ElementType(Document document, BuiltInCategory? category) : base(document, category)
        {
            SetParameter(DB.BuiltInParameter.ALL_MODEL_MANUFACTURER.ToString(), "");
        }

        public virtual string FamilyName => "";

        public ElementType Duplicate(string name)
        {
            var copy = (ElementType)Clone();
            copy.Name = name;
            Document.Add(copy);
            return copy;
        }

        internal override Parameter BuiltInParameter(BuiltInParameter parameterId) => parameterId switch
        {
            DB.BuiltInParameter.SYMBOL_NAME_PARAM => Parameter.Computed("Type Name", () => Name),
            DB.BuiltInParameter.SYMBOL_FAMILY_NAME_PARAM => Parameter.Computed("Family Name", () => FamilyName),
            _ => null,
        };
    }

    /// <summary>Selects elements; the collector and GetDependentElements take one.</summary>
    public abstract class ElementFilter
    {
        internal abstract bool PassesElement(Element element);
    }

    public class Category
    {
        private static readonly Dictionary<BuiltInCategory, Category> categories = new Dictionary<BuiltInCategory, Category>();

        private Category(BuiltInCategory category)
        {
            Id = new ElementId(category);
            Name = category.ToString().Substring(4);
            BuiltInCategory = category;
        }

        internal static Category Get(BuiltInCategory category)
        {
            lock (categories)
            {
                if (!categories.TryGetValue(category, out Category c)) categories[category] = c = new Category(category);
                return c;
            }
        }

        public ElementId Id { get; }
        public string Name { get; }
        internal BuiltInCategory BuiltInCategory { get; }
    }

    public enum StorageType { None, Integer, Double, String, ElementId }

    public class Definition
    {
        internal Definition(string name) { Name = name; }

        public string Name { get; }
    }

    /// <summary>A parameter value; one that Revit computes reads (and may write) its element.</summary>
    public partial class Parameter
    {
        private object value;
        private readonly Func<object> read;
        private readonly Action<object> write;

        internal Parameter(string name, object value, StorageType? storage = null)
        {
            Definition = new Definition(name);
            this.value = value;
            StorageType = storage ?? StorageOf(value?.GetType());
        }

        private Parameter(string name, StorageType storage, Func<object> read, Action<object> write)
        {
            Definition = new Definition(name);
            StorageType = storage;
            this.read = read;
            this.write = write;
        }

        internal static Parameter Computed<T>(string name, Func<T> read, Action<T> write = null) =>
            new Parameter(name, StorageOf(typeof(T)), () => read(), write == null ? null : v => write((T)v));

        private static StorageType StorageOf(Type type) =>
            type == typeof(int) ? StorageType.Integer
            : type == typeof(double) ? StorageType.Double
            : type == typeof(string) ? StorageType.String
            : type == typeof(ElementId) ? StorageType.ElementId
            : StorageType.None;

        public Definition Definition { get; }
        public StorageType StorageType { get; }
        public bool IsReadOnly => read != null && write == null;
        internal object Value => read != null ? read() : value;

        public double AsDouble() => Value is double d ? d : 0;
        public int AsInteger() => Value is int i ? i : 0;
        public string AsString() => Value as string;
        public ElementId AsElementId() => Value as ElementId ?? ElementId.InvalidElementId;

        public bool Set(double v) => Store(StorageType.Double, v);
        public bool Set(int v) => Store(StorageType.Integer, v);
        public bool Set(string v) => Store(StorageType.String, v);
        public bool Set(ElementId v) => Store(StorageType.ElementId, v);

        /// <summary>The value as the user sees it: a number as entered, an id as its number.</summary>
        public string AsValueString() => Value is double d ? d.ToString(System.Globalization.CultureInfo.InvariantCulture) : Value?.ToString();

        private bool Store(StorageType storage, object v)
        {
            if (storage != StorageType) throw new Exceptions.InvalidOperationException("The parameter's storage type is " + StorageType + ", not " + storage + ".");
            if (IsReadOnly) throw new Exceptions.InvalidOperationException("The parameter is read-only.");
            if (write != null) write(v);
            else value = v;
            return true;
        }
    }

    /// <summary>The element of a family or shared parameter.</summary>
    public class ParameterElement : Element
    {
        internal ParameterElement(Document document, string name) : base(document, null) { Name = name; }

        public Definition GetDefinition() => new Definition(Name);
    }

    public abstract class Location { }

    public class LocationPoint : Location
    {
        internal LocationPoint(XYZ point) { Point = point; }

        public XYZ Point { get; set; }
    }

    public class LocationCurve : Location
    {
        internal LocationCurve(Curve curve) { Curve = curve; }

        public Curve Curve { get; set; }
    }
}
