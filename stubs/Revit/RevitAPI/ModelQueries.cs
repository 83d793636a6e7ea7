// Stand-in for more of Revit's document and element API: the display unit system, the category
// settings, collectors handed back as lists, an element's parameters, a family instance's facing
// and hand directions, flex pipe types, points carried by a transform, face areas, and what a
// DocumentChanged event reports.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.DB
{
    public enum DisplayUnit { IMPERIAL = 0, METRIC = 1 }

    public enum UndoOperation { TransactionCommitted = 0, TransactionUndone = 1, TransactionRedone = 2, TransactionRolledBack = 3, TransactionCancelled = 4 }

    public partial class Document
    {
        /// <summary>Metric when the document file says units=metric.</summary>
        public DisplayUnit DisplayUnitSystem =>
            GetUnits().GetFormatOptions(SpecTypeId.Length).GetUnitTypeId().Equals(UnitTypeId.Millimeters) ? DisplayUnit.METRIC : DisplayUnit.IMPERIAL;

        public Settings Settings { get; } = new Settings();
    }

    public class Settings
    {
        public Categories Categories { get; } = new Categories();
    }

    public class Categories
    {
        public Category get_Item(BuiltInCategory categoryId) => Category.Get(categoryId);
    }

    public class CategorySet : IEnumerable<Category>
    {
        private readonly List<Category> categories = new List<Category>();

        public bool Insert(Category category)
        {
            if (categories.Contains(category)) return false;
            categories.Add(category);
            return true;
        }

        public int Size => categories.Count;
        public IEnumerator<Category> GetEnumerator() => categories.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public partial class FilteredElementCollector
    {
        public IList<Element> ToElements() => this.ToList();
        public ICollection<ElementId> ToElementIds() => this.Select(e => e.Id).ToList();
    }

    public class ParameterSet : IEnumerable<Parameter>
    {
        private readonly List<Parameter> parameters;

        internal ParameterSet(IEnumerable<Parameter> parameters) { this.parameters = parameters.ToList(); }

        public int Size => parameters.Count;
        public IEnumerator<Parameter> GetEnumerator() => parameters.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public partial class Element
    {
        public ParameterSet Parameters => new ParameterSet(parameters.Values);
        public ElementId LevelId { get; internal set; } = ElementId.InvalidElementId;
    }

    public partial class Parameter
    {
        /// <summary>The value as Revit shows it: numbers in the stand-in's plain invariant form.</summary>
        public string AsValueString() => Value switch
        {
            double d => d.ToString("0.####", System.Globalization.CultureInfo.InvariantCulture),
            int i => i.ToString(System.Globalization.CultureInfo.InvariantCulture),
            ElementId id => id.ToString(),
            _ => Value as string,
        };
    }

    public partial class FamilyInstance
    {
        /// <summary>The directions the family's front and right hand point, (0,1,0) and (1,0,0) unless the file gives others.</summary>
        public XYZ FacingOrientation { get; internal set; } = new XYZ(0, 1, 0);
        public XYZ HandOrientation { get; internal set; } = new XYZ(1, 0, 0);
    }

    public partial class Transform
    {
        public XYZ OfPoint(XYZ point) =>
            Origin.Add(BasisX.Multiply(point.X)).Add(BasisY.Multiply(point.Y)).Add(BasisZ.Multiply(point.Z));
    }

    public partial class Face
    {
        /// <summary>A stand-in face carries no boundary: no area and no triangles.</summary>
        public virtual double Area => 0;
        public Mesh Triangulate() => new Mesh(Enumerable.Empty<MeshTriangle>());
    }
}

namespace Autodesk.Revit.DB.Plumbing
{
    public class FlexPipeType : ElementType
    {
        internal FlexPipeType(Document document, string name) : base(document, BuiltInCategory.OST_FlexPipeCurves) { Name = name; }
    }

    public partial class FlexPipe
    {
        internal ElementId FlexTypeId { get; set; } = ElementId.InvalidElementId;

        /// <summary>The flex pipe's type; one named "Default" when the file gives none.</summary>
        public FlexPipeType FlexPipeType => Document.GetElement(FlexTypeId) as FlexPipeType ?? new FlexPipeType(Document, "Default");
    }
}

namespace Autodesk.Revit.DB.Events
{
    public partial class DocumentChangedEventArgs
    {
        internal List<ElementId> Added { get; } = new List<ElementId>();
        internal List<ElementId> Modified { get; } = new List<ElementId>();
        internal List<string> TransactionNames { get; } = new List<string>();

        public UndoOperation Operation { get; internal set; } = UndoOperation.TransactionCommitted;
        public ICollection<ElementId> GetAddedElementIds() => Added.ToList();
        public ICollection<ElementId> GetModifiedElementIds() => Modified.ToList();
        public IList<string> GetTransactionNames() => TransactionNames.ToList();
    }
}

namespace Autodesk.Revit.DB.IFC
{
    /// <summary>Stand-in for RevitAPIIFC's ExporterIFCUtils: the area inside curve loops.</summary>
    public static class ExporterIFCUtils
    {
        /// <summary>The outer loop's area (shoelace formula on its end points in plan) less the inner loops'.</summary>
        public static double ComputeAreaOfCurveLoops(IList<CurveLoop> curveLoops)
        {
            double area = 0;
            for (int i = 0; i < curveLoops.Count; i++)
            {
                List<XYZ> points = curveLoops[i].Select(c => c.GetEndPoint(0)).ToList();
                double twice = 0;
                for (int k = 0; k < points.Count; k++)
                {
                    XYZ a = points[k], b = points[(k + 1) % points.Count];
                    twice += a.X * b.Y - b.X * a.Y;
                }
                area += (i == 0 ? 1 : -1) * Math.Abs(twice) / 2;
            }
            return area;
        }
    }
}

namespace Autodesk.Revit.Creation
{
    public partial class Application
    {
        public DB.CategorySet NewCategorySet() => new DB.CategorySet();
    }
}

namespace Autodesk.Revit.ApplicationServices
{
    public partial class Application
    {
        public string VersionNumber => new ControlledApplication().VersionNumber;
    }

    public partial class ControlledApplication
    {
        public event EventHandler<DB.Events.DocumentClosingEventArgs> DocumentClosing;
    }
}

namespace Autodesk.Revit.DB
{
    public partial class XYZ
    {
        public static XYZ operator -(XYZ point) => new XYZ(-point.X, -point.Y, -point.Z);
    }
}
