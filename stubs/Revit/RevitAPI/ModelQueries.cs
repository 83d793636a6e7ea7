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
    public enum UndoOperation { TransactionCommitted = 0, TransactionUndone = 1, TransactionRedone = 2, TransactionRolledBack = 3, TransactionCancelled = 4 }

    public partial class Document
    {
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
    }

    public partial class FamilyInstance
    {
        /// <summary>The directions the family's front and right hand point, (0,1,0) and (1,0,0) unless the file gives others.</summary>
        public XYZ FacingOrientation { get; internal set; } = new XYZ(0, 1, 0);
        public XYZ HandOrientation { get; internal set; } = new XYZ(1, 0, 0);
    }

    public partial class Transform
    {
        public static Transform Identity { get; } = new Transform(XYZ.Zero, new XYZ(1, 0, 0), new XYZ(0, 1, 0), new XYZ(0, 0, 1));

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
    public partial class FlexPipe
    {
        public FlexPipeType FlexPipeType => Document.GetElement(TypeId) as FlexPipeType;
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

namespace Autodesk.Revit.DB.Events
{
    public class DocumentOpenedEventArgs : EventArgs
    {
        internal DocumentOpenedEventArgs(Document document) { Document = document; }

        public Document Document { get; }
    }

    public class DocumentSavingAsEventArgs : EventArgs
    {
        internal DocumentSavingAsEventArgs(Document document, string pathName)
        {
            Document = document;
            PathName = pathName;
        }

        public Document Document { get; }
        public string PathName { get; }
    }
}

namespace Autodesk.Revit.ApplicationServices
{
    public partial class ControlledApplication
    {
        public event EventHandler<DB.Events.DocumentOpenedEventArgs> DocumentOpened;
        public event EventHandler<DB.Events.DocumentSavingAsEventArgs> DocumentSavingAs;
    }
}

namespace Autodesk.Revit.ApplicationServices
{
    public partial class Application
    {
        /// <summary>Raised after a transaction changed a document; the stand-in raises it for none.</summary>
        public event EventHandler<DB.Events.DocumentChangedEventArgs> DocumentChanged;
    }
}
