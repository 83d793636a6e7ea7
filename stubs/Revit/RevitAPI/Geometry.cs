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

        /// <summary>A reference to the whole element.</summary>
        public Reference(Element element) : this(element.Id) { }

        public ElementId ElementId { get; }
        public XYZ GlobalPoint { get; }
        /// <summary>The element in a linked document, when the reference is to one.</summary>
        public ElementId LinkedElementId { get; internal set; } = ElementId.InvalidElementId;
        internal bool IsCenterline { get; }
    }
}

namespace Autodesk.Revit.DB
{
    /// <summary>A point of an element's geometry, such as a reference point's own.</summary>
    public class Point : GeometryObject
    {
        internal Point(XYZ coord, Reference reference) { Coord = coord; Reference = reference; }

        public XYZ Coord { get; }
        public Reference Reference { get; }
    }

    /// <summary>A model or detail line: an element along a curve.</summary>
    public class CurveElement : Element
    {
        internal CurveElement(Document document, Curve curve) : base(document, BuiltInCategory.OST_Lines) { Location = new LocationCurve(curve); }

        public Curve GeometryCurve => ((LocationCurve)Location).Curve;
    }

    /// <summary>A linked model placed in the document.</summary>
    public partial class RevitLinkInstance : Element
    {
        private readonly Document linked;

        internal RevitLinkInstance(Document document, Document linked) : base(document, BuiltInCategory.OST_RvtLinks)
        {
            this.linked = linked;
            linked.IsLinked = true;
        }

        public Document GetLinkDocument() => linked;
    }
}

namespace Autodesk.Revit.DB.Structure
{
    public enum StructuralType { NonStructural, Beam, Brace, Column, Footing, UnknownFraming }
}

namespace Autodesk.Revit.DB
{
    /// <summary>One triangle of a face's mesh, by its three corners.</summary>
    public class MeshTriangle
    {
        private readonly XYZ[] vertices;

        internal MeshTriangle(XYZ a, XYZ b, XYZ c) { vertices = new[] { a, b, c }; }

        public XYZ get_Vertex(int index) => vertices[index];
    }
}
