// Stand-in for Revit's Document, Transaction, FilteredElementCollector and ElementTransformUtils.
// A document is an in-memory set of elements keyed by id; a collector filters that set.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.DB
{
    public partial class Document
    {
        private readonly SortedDictionary<long, Element> elements = new SortedDictionary<long, Element>();
        private Units units = new Units(UnitSystem.Imperial);
        internal Transaction openTransaction;

        internal Document(ApplicationServices.Application application)
        {
            Application = application;
            Create = new Creation.Document(this);
        }

        public ApplicationServices.Application Application { get; }
        public Creation.Document Create { get; }
        public string PathName { get; internal set; } = "";
        public bool IsFamilyDocument { get; internal set; }
        /// <summary>True while a transaction is open.</summary>
        public bool IsModifiable => openTransaction != null;
        public View ActiveView { get; internal set; }

        /// <summary>The names of the transactions committed, in order.</summary>
        internal List<string> CommittedTransactions { get; } = new List<string>();

        /// <summary>What the user picks when a command asks: element ids, and the point picked.</summary>
        internal Queue<(List<ElementId> ids, XYZ point)> Picks { get; } = new Queue<(List<ElementId>, XYZ)>();

        internal IEnumerable<Element> Elements => elements.Values;

        public Element GetElement(ElementId id) =>
            id != null && elements.TryGetValue(id.Value, out Element e) ? e : null;

        public Element GetElement(Reference reference) => GetElement(reference.ElementId);

        /// <summary>
        /// Loads a family file, which in this stand-in lists the family's types as "symbol" lines of
        /// the document format; false when a family of that name is loaded already.
        /// </summary>
        public bool LoadFamily(string filename, out Family family)
        {
            family = null;
            if (!System.IO.File.Exists(filename)) throw new Exceptions.ArgumentException("The family file " + filename + " does not exist.");
            // Revit runs on Windows, so either slash separates the folders of a family path.
            string name = System.IO.Path.GetFileNameWithoutExtension(filename.Split('/', '\\').Last());
            if (elements.Values.OfType<Family>().Any(f => f.Name == name)) return false;
            family = DocumentFile.ReadFamily(this, name, System.IO.File.ReadAllLines(filename));
            return true;
        }

        public Units GetUnits() => units.Copy();
        public void SetUnits(Units newUnits) => units = newUnits.Copy();

        /// <summary>Puts an element in the document, under its own id or the next free one.</summary>
        internal T Add<T>(T element, long id = 0) where T : Element
        {
            if (id <= 0) id = elements.Count == 0 ? 1 : Math.Max(elements.Keys.Max() + 1, 1);
            if (elements.ContainsKey(id)) throw new Exceptions.ArgumentException("Element id " + id + " is already used.");
            element.Id = new ElementId(id);
            element.Document = this;
            elements[id] = element;
            if (openTransaction != null) AddedInTransaction.Add(element.Id);
            element.Added();
            return element;
        }

        public ICollection<ElementId> Delete(ElementId elementId)
        {
            Element element = GetElement(elementId) ?? throw new Exceptions.ArgumentException("The element does not exist in the document.");
            var deleted = new List<ElementId> { elementId };
            elements.Remove(elementId.Value);
            element.Removed();
            if (element is FamilyInstance instance)
            {
                foreach (ElementId pointId in instance.PlacementPoints.Where(p => GetElement(p) != null))
                    deleted.AddRange(Delete(pointId));
            }
            return deleted;
        }

        /// <summary>Moves each hosted point to where its reference now puts it.</summary>
        public void Regenerate()
        {
            foreach (ReferencePoint point in elements.Values.OfType<ReferencePoint>().ToList())
            {
                if (point.Host is PointOnEdge edge && GetElement(edge.Reference.ElementId) is Element host &&
                    host.GetGeometryObjectFromReference(edge.Reference) is Curve curve)
                {
                    point.Position = edge.Evaluate(curve);
                }
            }
        }

        internal IEnumerable<Element> DependentsOf(Element element)
        {
            foreach (ReferencePoint point in elements.Values.OfType<ReferencePoint>().ToList())
            {
                if (point.Host is PointOnEdge edge && edge.Reference.ElementId == element.Id)
                {
                    yield return point;
                    if (GetElement(point.OwnerId) is Element owner) yield return owner;
                }
            }
        }
    }

    public enum TransactionStatus { Uninitialized, Started, RolledBack, Committed, Error }

    public class Transaction : IDisposable
    {
        private readonly Document document;
        private string name;
        private TransactionStatus status = TransactionStatus.Uninitialized;

        public Transaction(Document document, string name)
        {
            this.document = document;
            this.name = name;
        }

        public Transaction(Document document) : this(document, null) { }

        public TransactionStatus Start(string transactionName)
        {
            name = transactionName;
            return Start();
        }

        public TransactionStatus Start()
        {
            if (document.openTransaction != null) throw new Exceptions.InvalidOperationException("A transaction is already open in the document.");
            document.openTransaction = this;
            document.AddedInTransaction.Clear();
            return status = TransactionStatus.Started;
        }

        public TransactionStatus GetStatus() => status;
        public bool IsValidObject => true;

        /// <summary>Ends the transaction unrecorded. The stand-in keeps no undo: what it changed stays.</summary>
        public TransactionStatus RollBack()
        {
            if (status != TransactionStatus.Started) throw new Exceptions.InvalidOperationException("The transaction has not been started.");
            document.openTransaction = null;
            return status = TransactionStatus.RolledBack;
        }

        public TransactionStatus Commit()
        {
            if (status != TransactionStatus.Started) throw new Exceptions.InvalidOperationException("The transaction has not been started.");
            document.openTransaction = null;
            document.CommittedTransactions.Add(name);
            document.Application.RaiseDocumentChanged(new Events.DocumentChangedEventArgs(document, document.AddedInTransaction.ToList()) { TransactionNames = { name } });
            return status = TransactionStatus.Committed;
        }

        public void Dispose()
        {
            if (document.openTransaction == this) document.openTransaction = null;
        }
    }

    /// <summary>Filters the document's elements; each call narrows the set, which is read afresh every time.</summary>
    public partial class FilteredElementCollector : IEnumerable<Element>
    {
        private readonly Document document;
        private readonly List<Func<Element, bool>> filters = new List<Func<Element, bool>>();

        public FilteredElementCollector(Document document) { this.document = document; }

        public FilteredElementCollector OfClass(Type type) => Where(type.IsInstanceOfType);

        public FilteredElementCollector OfCategory(BuiltInCategory category) =>
            Where(e => e.Category != null && e.Category.BuiltInCategory == category);

        public FilteredElementCollector WhereElementIsElementType() => Where(e => e is ElementType);
        public FilteredElementCollector WhereElementIsNotElementType() => Where(e => e is not ElementType);

        public Element FirstElement() => this.FirstOrDefault();
        public IList<Element> ToElements() => this.ToList();
        public ICollection<ElementId> ToElementIds() => this.Select(e => e.Id).ToList();
        public FilteredElementCollector WherePasses(ElementFilter filter) => Where(filter.PassesElement);
        public int GetElementCount() => this.Count();

        private FilteredElementCollector Where(Func<Element, bool> filter)
        {
            filters.Add(filter);
            return this;
        }

        public IEnumerator<Element> GetEnumerator() =>
            document.Elements.Where(e => filters.All(f => f(e))).ToList().GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public static class ElementTransformUtils
    {
        public static void MoveElement(Document document, ElementId elementToMove, XYZ translation)
        {
            Element element = document.GetElement(elementToMove);
            if (element.Location is LocationCurve lc && lc.Curve is Line line) lc.Curve = line.Moved(translation);
            else if (element.Location is LocationPoint lp) lp.Point = lp.Point.Add(translation);
            else throw new Exceptions.ArgumentException("The element cannot be moved.");
        }

        public static void MoveElements(Document document, ICollection<ElementId> elementsToMove, XYZ translation)
        {
            foreach (ElementId id in elementsToMove) MoveElement(document, id, translation);
        }

        /// <summary>Turns the element about the axis by the angle (radians, right-handed).</summary>
        public static void RotateElement(Document document, ElementId elementToRotate, Line axis, double angle)
        {
            Element element = document.GetElement(elementToRotate);
            XYZ origin = axis.Origin, direction = axis.Direction;
            if (element.Location is LocationCurve lc && lc.Curve is Line line)
                lc.Curve = Line.CreateBound(Rotate(line.GetEndPoint(0), origin, direction, angle), Rotate(line.GetEndPoint(1), origin, direction, angle));
            else if (element.Location is LocationPoint lp)
            {
                lp.Point = Rotate(lp.Point, origin, direction, angle);
                if (element is FamilyInstance instance) instance.Turn(direction, angle);
            }
            else throw new Exceptions.ArgumentException("The element cannot be rotated.");
        }

        public static void RotateElements(Document document, ICollection<ElementId> elementsToRotate, Line axis, double angle)
        {
            foreach (ElementId id in elementsToRotate) RotateElement(document, id, axis, angle);
        }

        /// <summary>A point turned about the axis through origin (Rodrigues' formula).</summary>
        internal static XYZ Rotate(XYZ point, XYZ origin, XYZ axis, double angle) => Turn(point.Subtract(origin), axis, angle).Add(origin);

        internal static XYZ Turn(XYZ v, XYZ axis, double angle)
        {
            XYZ u = axis.Normalize();
            double cos = System.Math.Cos(angle), sin = System.Math.Sin(angle);
            return v.Multiply(cos).Add(u.CrossProduct(v).Multiply(sin)).Add(u.Multiply(u.DotProduct(v) * (1 - cos)));
        }

        /// <summary>Copies the element, unconnected, moved by the translation.</summary>
        public static ICollection<ElementId> CopyElement(Document document, ElementId elementToCopy, XYZ translation)
        {
            Element copy = document.GetElement(elementToCopy).Clone();
            document.Add(copy);
            if (!translation.IsAlmostEqualTo(XYZ.Zero)) MoveElement(document, copy.Id, translation);
            return new List<ElementId> { copy.Id };
        }
    }
}

namespace Autodesk.Revit.DB
{
    /// <summary>A set of elements, as handed to a command for the elements it should act on.</summary>
    public class ElementSet : System.Collections.Generic.List<Element> { }
}
