// Stand-in for Revit's filled regions (a view's area bounded by closed curve loops), the 2D points
// (UV) of a face or a view plane, linked models, walls, and the triangle meshes of faces.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.DB
{
    public class UV
    {
        public UV(double u, double v) { U = u; V = v; }

        public double U { get; }
        public double V { get; }
        public override string ToString() => "(" + U + ", " + V + ")";
    }

    /// <summary>A closed chain of curves, each starting where the one before ends.</summary>
    public class CurveLoop : IEnumerable<Curve>
    {
        private readonly List<Curve> curves = new List<Curve>();

        public static CurveLoop Create(IList<Curve> curves)
        {
            var loop = new CurveLoop();
            foreach (Curve c in curves) loop.Append(c);
            return loop;
        }

        public void Append(Curve curve)
        {
            if (curves.Count > 0 && !curves[^1].GetEndPoint(1).IsAlmostEqualTo(curve.GetEndPoint(0), Line.Tolerance)) throw new Exceptions.ArgumentException("The curve does not start where the loop ends.");
            curves.Add(curve);
        }

        public bool IsOpen() => curves.Count == 0 || !curves[^1].GetEndPoint(1).IsAlmostEqualTo(curves[0].GetEndPoint(0), Line.Tolerance);
        public int NumberOfCurves() => curves.Count;
        public CurveLoopIterator GetCurveLoopIterator() => new CurveLoopIterator(curves);
        public IEnumerator<Curve> GetEnumerator() => curves.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    /// <summary>As Revit's, the iterator starts on the loop's first curve; MoveNext goes on to the next.</summary>
    public class CurveLoopIterator : IEnumerator<Curve>
    {
        private readonly List<Curve> curves;
        private int index;

        internal CurveLoopIterator(List<Curve> curves) { this.curves = curves; }

        public Curve Current => curves[index];
        object IEnumerator.Current => Current;
        public bool MoveNext() => ++index < curves.Count;
        public void Reset() => index = 0;
        public void Dispose() { }
    }

    /// <summary>A region drawn in a view: its boundary loops, the first the outer one.</summary>
    public class FilledRegion : Element
    {
        private readonly List<CurveLoop> boundaries;

        internal FilledRegion(Document document, ElementId viewId, IList<CurveLoop> boundaries) : base(document, BuiltInCategory.OST_DetailComponents)
        {
            OwnerViewId = viewId;
            this.boundaries = boundaries.ToList();
        }

        public ElementId OwnerViewId { get; }

        public IList<CurveLoop> GetBoundaries() => boundaries.ToList();

        public static FilledRegion Create(Document document, ElementId typeId, ElementId viewId, IList<CurveLoop> boundaries)
        {
            if (document.openTransaction == null) throw new Exceptions.InvalidOperationException("A filled region is created inside a transaction.");
            if (boundaries.Count == 0 || boundaries.Any(b => b.IsOpen())) throw new Exceptions.ArgumentException("The boundaries must be closed loops.");
            return document.Add(new FilledRegion(document, viewId, boundaries));
        }
    }

    public partial class Wall : Element
    {
        internal Wall(Document document) : base(document, BuiltInCategory.OST_Walls) { }

        /// <summary>The curtain grid of a curtain wall; null for a basic wall, as all the stand-in's walls are.</summary>
        public CurtainGrid CurtainGrid => null;
    }

    public class CurtainGrid
    {
        private readonly List<ElementId> panels = new List<ElementId>();

        public ICollection<ElementId> GetPanelIds() => panels.ToList();
    }
}

namespace Autodesk.Revit.DB
{
    public partial class RevitLinkInstance
    {
        public string UniqueId => "link-" + Id;

        /// <summary>Where the linked model stands in the host: the stand-in links models in place.</summary>
        public Transform GetTotalTransform() => Transform.Identity;
    }
}
