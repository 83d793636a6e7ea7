// Stand-in for more of Revit's document and element API that the vList add-in reads: the
// project information, an instance's placement, an element's parameters, points carried by a
// transform, face meshes, elements hidden in a view, and what a DocumentChanged event reports.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.DB
{
    /// <summary>The project's information element; its values are "param" lines of the document file.</summary>
    public class ProjectInfo : Element
    {
        internal ProjectInfo(Document document) : base(document, null) { }

        private string Text(string name) => LookupParameter(name)?.AsString() ?? "";

        public new string Name { get => Text("Project Name"); set => SetParameter("Project Name", value); }
        public string ClientName { get => Text("Client Name"); set => SetParameter("Client Name", value); }
        public string Address { get => Text("Project Address"); set => SetParameter("Project Address", value); }
        public string Number { get => Text("Project Number"); set => SetParameter("Project Number", value); }
        public string BuildingName { get => Text("Building Name"); set => SetParameter("Building Name", value); }
    }

    public partial class Document
    {
        private ProjectInfo projectInformation;

        public ProjectInfo ProjectInformation => projectInformation ??= Elements.OfType<ProjectInfo>().FirstOrDefault() ?? Add(new ProjectInfo(this));

        /// <summary>A document stays valid while it is open; the stand-in never closes one.</summary>
        public bool IsValidObject => true;
    }

    /// <summary>An element placed in the model with a transform of its own.</summary>
    public abstract class Instance : Element
    {
        internal Instance(Document document, BuiltInCategory? category) : base(document, category) { }

        /// <summary>At the instance's location point, along the model's axes.</summary>
        public Transform GetTransform() =>
            new Transform((Location as LocationPoint)?.Point ?? XYZ.Zero, new XYZ(1, 0, 0), new XYZ(0, 1, 0), new XYZ(0, 0, 1));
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

    public partial class Transform
    {
        public static Transform Identity { get; } = new Transform(XYZ.Zero, new XYZ(1, 0, 0), new XYZ(0, 1, 0), new XYZ(0, 0, 1));

        public XYZ OfPoint(XYZ point) =>
            Origin.Add(BasisX.Multiply(point.X)).Add(BasisY.Multiply(point.Y)).Add(BasisZ.Multiply(point.Z));

        /// <summary>This placement after the right one: a point is carried by right, then by this.</summary>
        public Transform Multiply(Transform right) =>
            new Transform(OfPoint(right.Origin), OfPoint(right.BasisX).Subtract(Origin), OfPoint(right.BasisY).Subtract(Origin), OfPoint(right.BasisZ).Subtract(Origin));
    }

    /// <summary>The triangles of a face.</summary>
    public class Mesh : GeometryObject
    {
        private readonly List<MeshTriangle> triangles = new List<MeshTriangle>();

        internal Mesh(IEnumerable<MeshTriangle> triangles) { this.triangles.AddRange(triangles); }

        public int NumTriangles => triangles.Count;
        public MeshTriangle get_Triangle(int index) => triangles[index];
    }

    public partial class Face
    {
        /// <summary>A stand-in face carries no boundary: no area and no triangles.</summary>
        public virtual double Area => 0;
        public Mesh Triangulate() => new Mesh(Enumerable.Empty<MeshTriangle>());
    }

    public partial class View
    {
        private readonly HashSet<ElementId> hidden = new HashSet<ElementId>();

        /// <summary>The elements hidden in the view for good (not temporarily).</summary>
        internal IReadOnlyCollection<ElementId> Hidden => hidden;

        public void HideElements(ICollection<ElementId> elementIds)
        {
            foreach (ElementId id in elementIds) hidden.Add(id);
        }

        public void UnhideElements(ICollection<ElementId> elementIds)
        {
            foreach (ElementId id in elementIds) hidden.Remove(id);
        }
    }
}

namespace Autodesk.Revit.DB.Events
{
    public partial class DocumentChangedEventArgs
    {
        internal List<ElementId> Modified { get; } = new List<ElementId>();
        internal List<ElementId> Deleted { get; } = new List<ElementId>();

        public ICollection<ElementId> GetModifiedElementIds() => Modified.ToList();
        public ICollection<ElementId> GetDeletedElementIds() => Deleted.ToList();
    }
}
