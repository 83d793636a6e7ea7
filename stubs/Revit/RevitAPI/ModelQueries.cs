// Stand-in for more of Revit's document and element API: the category settings, a family
// instance's facing direction, flex pipe types, the area inside curve loops, and the operation and
// transaction names that a DocumentChanged event reports.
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

    public partial class FamilyInstance
    {
        /// <summary>The instance's facing (y) direction, turned as the instance is.</summary>
        public XYZ FacingOrientation => Turned(new XYZ(0, 1, 0));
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
        internal List<string> TransactionNames { get; } = new List<string>();

        public UndoOperation Operation { get; internal set; } = UndoOperation.TransactionCommitted;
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
