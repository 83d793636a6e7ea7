// Stand-in for AutoCAD's geometry collections (Point3dCollection, Point2dCollection,
// IntegerCollection, DoubleCollection): plain lists.
using System.Collections.Generic;
using System.Collections.ObjectModel;

namespace Autodesk.AutoCAD.Geometry
{
    public class Point3dCollection : Collection<Point3d>, System.IDisposable
    {
        public Point3dCollection() { }
        public Point3dCollection(Point3d[] points) : base(new List<Point3d>(points)) { }

        public Point3d[] ToArray() => new List<Point3d>(this).ToArray();
        public void Dispose() { }
    }

    public class Point2dCollection : Collection<Point2d>, System.IDisposable
    {
        public Point2dCollection() { }
        public Point2dCollection(Point2d[] points) : base(new List<Point2d>(points)) { }

        public Point2d[] ToArray() => new List<Point2d>(this).ToArray();
        public void Dispose() { }
    }

    public class IntegerCollection : Collection<int>, System.IDisposable
    {
        public IntegerCollection() { }
        public IntegerCollection(int[] values) : base(new List<int>(values)) { }

        public int[] ToArray() => new List<int>(this).ToArray();

        public void Dispose() { }
    }

    public class DoubleCollection : Collection<double>, System.IDisposable
    {
        public DoubleCollection() { }
        public DoubleCollection(double[] values) : base(new List<double>(values)) { }

        public double[] ToArray() => new List<double>(this).ToArray();
        public void Dispose() { }
    }
}
