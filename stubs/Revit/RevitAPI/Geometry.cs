// Stand-in for Revit's element geometry: what get_Geometry returns (a pipe's centerline, a
// fitting's end faces), the options that ask for it, and references to picked or hosted geometry.
using System.Collections;
using System.Collections.Generic;

namespace Autodesk.Revit.DB
{
    public enum ViewDetailLevel { Undefined, Coarse, Medium, Fine }

    public class Options
    {
        public bool ComputeReferences { get; set; }
        public bool IncludeNonVisibleObjects { get; set; }
        public ViewDetailLevel DetailLevel { get; set; } = ViewDetailLevel.Medium;
        public View View { get; set; }
    }

    public abstract class GeometryObject { }

    public class GeometryElement : GeometryObject, IEnumerable<GeometryObject>
    {
        private readonly List<GeometryObject> objects;

        internal GeometryElement(List<GeometryObject> objects) { this.objects = objects; }

        public IEnumerator<GeometryObject> GetEnumerator() => objects.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    /// <summary>A family's geometry placed in the model.</summary>
    public class GeometryInstance : GeometryObject
    {
        private readonly GeometryElement geometry;

        internal GeometryInstance(GeometryElement geometry) { this.geometry = geometry; }

        public GeometryElement GetInstanceGeometry() => geometry;
    }

    public class Solid : GeometryObject
    {
        internal Solid(FaceArray faces) { Faces = faces; }

        public FaceArray Faces { get; }
    }

    public abstract partial class Face : GeometryObject { }

    public class PlanarFace : Face
    {
        internal PlanarFace(XYZ origin, XYZ normal) { Origin = origin; FaceNormal = normal; }

        public XYZ Origin { get; }
        public XYZ FaceNormal { get; }
    }

    public class FaceArray : IEnumerable
    {
        private readonly List<Face> faces = new List<Face>();

        internal void Append(Face face) => faces.Add(face);
        public IEnumerator GetEnumerator() => faces.GetEnumerator();
    }

    /// <summary>A reference to an element, or to a curve of its geometry, with the point picked on it.</summary>
    public partial class Reference
    {
        internal Reference(ElementId elementId, XYZ globalPoint = null, bool centerline = false)
        {
            ElementId = elementId;
            GlobalPoint = globalPoint;
            IsCenterline = centerline;
        }

        public ElementId ElementId { get; }
        public XYZ GlobalPoint { get; }
        internal bool IsCenterline { get; }
    }
}
