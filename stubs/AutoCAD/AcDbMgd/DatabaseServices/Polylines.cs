// Stand-in for AutoCAD's polylines: Polyline (light-weight, with bulges and widths), Polyline2d and
// Polyline3d with their vertex objects, and the polygon and polyface meshes.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;

namespace Autodesk.AutoCAD.DatabaseServices
{
    public enum Poly3dType { SimplePoly, QuadSplinePoly, CubicSplinePoly }
    public enum Poly2dType { SimplePoly, FitCurvePoly, QuadSplinePoly, CubicSplinePoly }
    public enum Vertex3dType { SimpleVertex, ControlVertex, FitVertex, SplineFrameControlPoint = ControlVertex }
    public enum Vertex2dType { SimpleVertex, SplineControlVertex, SplineFitVertex, CurveFitVertex, SplineFrameControlPoint = SplineControlVertex }
    public enum SegmentType { Line, Arc, Coincident, Point, Empty }
    public enum PolyMeshType { SimpleMesh, QuadSurfaceMesh, CubicSurfaceMesh, BezierSurfaceMesh }

    public class Polyline : Curve
    {
        private struct Vx
        {
            public Point2d Pt;
            public double Bulge, StartWidth, EndWidth;
        }

        private List<Vx> _v = new List<Vx>();
        private bool _closed;

        public Polyline() { }
        public Polyline(int vertices) { _v.Capacity = vertices; }

        public int NumberOfVertices => _v.Count;
        public override bool Closed { get => _closed; set { UpgradeOpen(); _closed = value; } }
        public double Elevation { get; set; }
        public Vector3d Normal { get; set; } = Vector3d.ZAxis;
        public double Thickness { get; set; }
        public bool Plinegen { get; set; }
        public bool HasBulges => _v.Any(v => v.Bulge != 0);
        public bool HasWidth => _v.Any(v => v.StartWidth != 0 || v.EndWidth != 0);
        public bool IsOnlyLines => !HasBulges;
        public double Length => _v.Count < 2 ? 0 : Geo.Length(Pieces());
        internal override Vector3d NormalOfPlane => Normal;

        public double ConstantWidth
        {
            get => _v.Count == 0 ? 0 : _v[0].StartWidth;
            set
            {
                for (int i = 0; i < _v.Count; i++) { var v = _v[i]; v.StartWidth = v.EndWidth = value; _v[i] = v; }
            }
        }

        private Matrix3d Ocs => Normal.IsEqualTo(Vector3d.ZAxis) ? Matrix3d.Identity : Matrix3d.PlaneToWorld(Normal);

        public void AddVertexAt(int index, Point2d pt, double bulge, double startWidth, double endWidth)
        {
            if (index < 0 || index > _v.Count) throw new Runtime.Exception(ErrorStatus.InvalidIndex);
            _v.Insert(index, new Vx { Pt = pt, Bulge = bulge, StartWidth = startWidth, EndWidth = endWidth });
        }

        public void RemoveVertexAt(int index) { Check(index); _v.RemoveAt(index); }

        public void Reset(bool reuse, int vertices)
        {
            if (!reuse) _v.Clear();
            else if (vertices < _v.Count) _v.RemoveRange(vertices, _v.Count - vertices);
        }

        private void Check(int index)
        {
            if (index < 0 || index >= _v.Count) throw new Runtime.Exception(ErrorStatus.InvalidIndex, "Vertex " + index + " of " + _v.Count);
        }

        public Point2d GetPoint2dAt(int index) { Check(index); return _v[index].Pt; }
        public Point3d GetPoint3dAt(int index) { Check(index); return new Point3d(_v[index].Pt.X, _v[index].Pt.Y, Elevation).TransformBy(Ocs); }
        public void SetPointAt(int index, Point2d pt) { Check(index); var v = _v[index]; v.Pt = pt; _v[index] = v; }
        public double GetBulgeAt(int index) { Check(index); return _v[index].Bulge; }
        public void SetBulgeAt(int index, double bulge) { Check(index); var v = _v[index]; v.Bulge = bulge; _v[index] = v; }
        public double GetStartWidthAt(int index) { Check(index); return _v[index].StartWidth; }
        public double GetEndWidthAt(int index) { Check(index); return _v[index].EndWidth; }
        public void SetStartWidthAt(int index, double width) { Check(index); var v = _v[index]; v.StartWidth = width; _v[index] = v; }
        public void SetEndWidthAt(int index, double width) { Check(index); var v = _v[index]; v.EndWidth = width; _v[index] = v; }

        public SegmentType GetSegmentType(int index)
        {
            Check(index);
            if (!_closed && index == _v.Count - 1) return _v.Count == 1 ? SegmentType.Point : SegmentType.Empty;
            var next = _v[(index + 1) % _v.Count].Pt;
            if (next.IsEqualTo(_v[index].Pt)) return SegmentType.Coincident;
            return _v[index].Bulge == 0 ? SegmentType.Line : SegmentType.Arc;
        }

        internal override IList<Piece> Pieces()
        {
            var pieces = new List<Piece>();
            var n = _v.Count;
            var segs = _closed ? n : n - 1;
            for (int i = 0; i < segs; i++)
                pieces.Add(Geo.Segment(GetPoint3dAt(i), GetPoint3dAt((i + 1) % n), _v[i].Bulge, Normal, i, i + 1));
            if (pieces.Count == 0 && n == 1) pieces.Add(new LinePiece(GetPoint3dAt(0), GetPoint3dAt(0), 0, 0));
            return pieces;
        }

        public override Point3d StartPoint
        {
            get => GetPoint3dAt(0);
            set { UpgradeOpen(); SetPointAt(0, ToOcs(value)); }
        }

        public override Point3d EndPoint
        {
            get => _closed ? GetPoint3dAt(0) : GetPoint3dAt(_v.Count - 1);
            set { UpgradeOpen(); SetPointAt(_closed ? 0 : _v.Count - 1, ToOcs(value)); }
        }

        public override double EndParam => _closed ? _v.Count : Math.Max(0, _v.Count - 1);

        /// <summary>Area enclosed as if closed.</summary>
        public override double Area
        {
            get
            {
                if (_v.Count < 3 && !HasBulges) return 0;
                var wasClosed = _closed;
                _closed = true;
                try { return Geo.Area(Pieces(), Normal); }
                finally { _closed = wasClosed; }
            }
        }

        private Point2d ToOcs(Point3d world)
        {
            var p = world.TransformBy(Ocs.Inverse());
            return new Point2d(p.X, p.Y);
        }

        internal override void Transform(Matrix3d m)
        {
            var pts = Enumerable.Range(0, _v.Count).Select(i => GetPoint3dAt(i).TransformBy(m)).ToList();
            var n = Normal.TransformBy(m).GetNormal();
            var mirrored = m.Determinant() < 0;
            Normal = n;
            var inv = Ocs.Inverse();
            for (int i = 0; i < _v.Count; i++)
            {
                var local = pts[i].TransformBy(inv);
                var v = _v[i];
                v.Pt = new Point2d(local.X, local.Y);
                if (mirrored) v.Bulge = -v.Bulge;
                _v[i] = v;
                Elevation = local.Z;
            }
            var scale = m.GetScale();
            for (int i = 0; i < _v.Count; i++) { var v = _v[i]; v.StartWidth *= scale; v.EndWidth *= scale; _v[i] = v; }
        }

        public override void ReverseCurve()
        {
            UpgradeOpen();
            var n = _v.Count;
            if (n < 2) return;
            var segs = _closed ? n : n - 1;
            var bulges = _v.Select(v => v.Bulge).ToList();
            var widths = _v.Select(v => (v.StartWidth, v.EndWidth)).ToList();
            var pts = _v.Select(v => v.Pt).Reverse().ToList();
            var r = new List<Vx>();
            for (int i = 0; i < n; i++)
            {
                // Segment i of the reversed polyline is segment (n-2-i) of the original, run backwards.
                var orig = _closed ? (2 * n - 2 - i) % n : n - 2 - i;
                var b = i < segs && orig >= 0 ? -bulges[orig] : 0;
                var w = i < segs && orig >= 0 ? (widths[orig].EndWidth, widths[orig].StartWidth) : (0.0, 0.0);
                r.Add(new Vx { Pt = pts[i], Bulge = b, StartWidth = w.Item1, EndWidth = w.Item2 });
            }
            _v = r;
        }

        /// <summary>A polyline along the pieces, in the plane of the normal.</summary>
        internal static Polyline FromPieces(IList<Piece> pieces, Vector3d normal, bool closed)
        {
            var pl = new Polyline { Normal = normal.GetNormal() };
            var inv = pl.Ocs.Inverse();
            Point2d Local(Point3d p) { var q = p.TransformBy(inv); pl.Elevation = q.Z; return new Point2d(q.X, q.Y); }
            foreach (var piece in pieces)
            {
                var bulge = piece is ArcPiece a ? Math.Tan(a.Sweep / 4) * Math.Sign(a.Normal.DotProduct(pl.Normal)) : 0;
                pl.AddVertexAt(pl.NumberOfVertices, Local(piece.At(0)), bulge, 0, 0);
            }
            if (pieces.Count > 0 && !closed) pl.AddVertexAt(pl.NumberOfVertices, Local(pieces[pieces.Count - 1].At(1)), 0, 0, 0);
            pl._closed = closed;
            return pl;
        }

        public override DBObjectCollection GetOffsetCurves(double offsetDist)
        {
            var pieces = Pieces();
            var moved = new List<Piece>();
            foreach (var piece in pieces)
            {
                if (piece is ArcPiece a)
                {
                    var ccw = a.Sweep * a.Normal.DotProduct(Normal) > 0;
                    var r = a.Radius + (ccw ? offsetDist : -offsetDist);
                    if (r <= 0) continue;
                    moved.Add(new ArcPiece(a.Center, r, a.Normal, a.Start, a.Sweep, a.P0, a.P1));
                }
                else
                {
                    var d = piece.At(1) - piece.At(0);
                    if (d.IsZeroLength()) continue;
                    var right = d.CrossProduct(Normal).GetNormal() * offsetDist;
                    moved.Add(new LinePiece(piece.At(0) + right, piece.At(1) + right, piece.P0, piece.P1));
                }
            }
            // Neighbouring straight pieces meet at their crossing; other gaps are closed by a straight run.
            var joined = new List<Piece>();
            for (int i = 0; i < moved.Count; i++)
            {
                var cur = moved[i];
                if (joined.Count > 0)
                {
                    var prev = joined[joined.Count - 1];
                    if (prev is LinePiece lp && cur is LinePiece lc && Meet(lp, lc, out var x)) { lp.B = x; lc.A = x; }
                    else if (!prev.At(1).IsEqualTo(cur.At(0))) joined.Add(new LinePiece(prev.At(1), cur.At(0), 0, 0));
                }
                joined.Add(cur);
            }
            if (_closed && joined.Count > 1 && joined[joined.Count - 1] is LinePiece last && joined[0] is LinePiece first && Meet(last, first, out var y))
            {
                last.B = y; first.A = y;
            }
            var result = FromPieces(joined, Normal, _closed);
            result.CopyStyleFrom(this);
            return new DBObjectCollection { result };
        }

        private static bool Meet(LinePiece a, LinePiece b, out Point3d x)
        {
            x = default;
            double rX = a.B.X - a.A.X, rY = a.B.Y - a.A.Y, sX = b.B.X - b.A.X, sY = b.B.Y - b.A.Y;
            var den = rX * sY - rY * sX;
            if (Math.Abs(den) < 1e-12) return false;
            var t = ((b.A.X - a.A.X) * sY - (b.A.Y - a.A.Y) * sX) / den;
            x = a.A + (a.B - a.A) * t;
            return true;
        }

        public override DBObjectCollection GetSplitCurves(DoubleCollection values)
        {
            var cuts = values.Where(v => v > StartParam + 1e-9 && v < EndParam - 1e-9).Distinct().OrderBy(v => v).ToList();
            var bounds = new List<double> { StartParam };
            bounds.AddRange(cuts);
            bounds.Add(EndParam);
            var result = new DBObjectCollection();
            var pieces = Pieces();
            for (int k = 0; k + 1 < bounds.Count; k++)
            {
                double from = bounds[k], to = bounds[k + 1];
                var part = new List<Piece>();
                foreach (var p in pieces)
                {
                    if (p.P1 <= from + 1e-12 || p.P0 >= to - 1e-12) continue;
                    var f0 = Math.Max(0, p.FractionOf(from)); var f1 = Math.Min(1, p.FractionOf(to));
                    if (p is ArcPiece a)
                        part.Add(new ArcPiece(a.Center, a.Radius, a.Normal, a.AngleAt(f0), a.Sweep * (f1 - f0), p.ParamOf(f0), p.ParamOf(f1)));
                    else part.Add(new LinePiece(p.At(f0), p.At(f1), p.ParamOf(f0), p.ParamOf(f1)));
                }
                var pl = FromPieces(part, Normal, false);
                pl.CopyStyleFrom(this);
                result.Add(pl);
            }
            return result;
        }

        protected override void DeepCopyFields()
        {
            base.DeepCopyFields();
            _v = new List<Vx>(_v);
        }

        /// <summary>Turns a 2D polyline (simple vertices) into this kind.</summary>
        public void ConvertFrom(Entity entity, bool transferId)
        {
            if (!(entity is Polyline2d p2)) throw new Runtime.Exception(ErrorStatus.NotApplicable);
            _v.Clear();
            Normal = p2.Normal;
            Elevation = p2.Elevation;
            foreach (var v in p2.VertexList())
                AddVertexAt(_v.Count, new Point2d(v.Position.X, v.Position.Y), v.Bulge, v.StartWidth, v.EndWidth);
            _closed = p2.Closed;
            CopyStyleFrom(p2);
        }

        public Polyline2d ConvertTo(bool transferId)
        {
            var p2 = new Polyline2d { Normal = Normal, Elevation = Elevation, Closed = _closed };
            p2.CopyStyleFrom(this);
            for (int i = 0; i < _v.Count; i++)
                p2.AddPending(new Vertex2d(new Point3d(_v[i].Pt.X, _v[i].Pt.Y, Elevation), _v[i].Bulge, _v[i].StartWidth, _v[i].EndWidth, 0));
            return p2;
        }
    }

    /// <summary>Base of the polylines whose vertices are objects of their own.</summary>
    public abstract class VertexOwner<TVertex> : Curve, IEnumerable where TVertex : Entity
    {
        private List<ObjectId> _ids = new List<ObjectId>();
        private List<TVertex> _pending = new List<TVertex>();

        internal void AddPending(TVertex v) => _pending.Add(v);

        /// <summary>The vertices, in order, whether already in the database or waiting for it.</summary>
        internal List<TVertex> VertexList()
        {
            if (Database == null) return _pending.ToList();
            return _ids.Select(id => Database.Find(id.HandleValue)).OfType<TVertex>().Where(v => !v.IsErased).ToList();
        }

        public ObjectId AppendVertex(TVertex vertex)
        {
            if (Database == null) { _pending.Add(vertex); return ObjectId.Null; }
            UpgradeOpen();
            var id = Database.AddObject(vertex, ObjectId);
            _ids.Add(id);
            return id;
        }

        public ObjectId InsertVertexAt(ObjectId indexVertexId, TVertex newVertex)
        {
            UpgradeOpen();
            var id = Database.AddObject(newVertex, ObjectId);
            var i = _ids.IndexOf(indexVertexId);
            _ids.Insert(i < 0 ? _ids.Count : i + 1, id);
            return id;
        }

        internal override void OnAdded()
        {
            base.OnAdded();
            var list = _pending;
            _pending = new List<TVertex>();
            foreach (var v in list) { v.CopyStyleFrom(this); AppendVertex(v); }
        }

        internal override void ForgetChild(ObjectId child) => _ids.Remove(child);

        public IEnumerator GetEnumerator() => _ids.Where(id => id.IsValid && !id.IsErased).ToList().GetEnumerator();

        protected override void DeepCopyFields()
        {
            base.DeepCopyFields();
            _ids = new List<ObjectId>(_ids);
            _pending = new List<TVertex>(_pending);
        }

        public override object Clone()
        {
            var c = (VertexOwner<TVertex>)base.Clone();
            c._pending = VertexList().Select(v => (TVertex)v.Clone()).ToList();
            c._ids = new List<ObjectId>();
            return c;
        }

        internal override void Transform(Matrix3d m)
        {
            foreach (var v in VertexList()) v.Transform(m);
        }

        internal override IEnumerable<Point3d> ExtentPoints() => Pieces().Count == 0 ? Enumerable.Empty<Point3d>() : base.ExtentPoints();
    }

    public class Vertex2d : Entity
    {
        public Vertex2d() { }
        public Vertex2d(Point3d position, double bulge, double startWidth, double endWidth, double tangent)
        {
            Position = position; Bulge = bulge; StartWidth = startWidth; EndWidth = endWidth; Tangent = tangent;
        }

        public Point3d Position { get; set; }
        public double Bulge { get; set; }
        public double StartWidth { get; set; }
        public double EndWidth { get; set; }
        public double Tangent { get; set; }
        public bool TangentUsed { get; set; }
        public Vertex2dType VertexType { get; set; } = Vertex2dType.SimpleVertex;

        internal override IEnumerable<Point3d> ExtentPoints() { yield return Position; }
        internal override void Transform(Matrix3d m) => Position = Position.TransformBy(m);
    }

    public class Polyline2d : VertexOwner<Vertex2d>
    {
        private bool _closed;

        public Polyline2d() { }
        public Polyline2d(Poly2dType type, Point3dCollection vertices, double elevation, bool closed, double startWidth, double endWidth, DoubleCollection bulges)
        {
            PolyType = type; Elevation = elevation; _closed = closed;
            for (int i = 0; i < vertices.Count; i++)
                AddPending(new Vertex2d(new Point3d(vertices[i].X, vertices[i].Y, elevation), bulges != null && i < bulges.Count ? bulges[i] : 0, startWidth, endWidth, 0));
        }

        public Poly2dType PolyType { get; set; }
        public double Elevation { get; set; }
        public Vector3d Normal { get; set; } = Vector3d.ZAxis;
        public double Thickness { get; set; }
        public double DefaultStartWidth { get; set; }
        public double DefaultEndWidth { get; set; }
        public bool LinetypeGenerationOn { get; set; }
        public override bool Closed { get => _closed; set { UpgradeOpen(); _closed = value; } }
        public double Length => Geo.Length(Pieces());
        internal override Vector3d NormalOfPlane => Normal;

        /// <summary>Simple vertices only; fit and spline frame points are not on the drawn line.</summary>
        private List<Vertex2d> Simple => VertexList().Where(v => v.VertexType == Vertex2dType.SimpleVertex || v.VertexType == Vertex2dType.SplineFitVertex || v.VertexType == Vertex2dType.CurveFitVertex).ToList();

        internal override IList<Piece> Pieces()
        {
            var v = Simple;
            var pieces = new List<Piece>();
            var segs = _closed ? v.Count : v.Count - 1;
            for (int i = 0; i < segs; i++)
                pieces.Add(Geo.Segment(v[i].Position, v[(i + 1) % v.Count].Position, v[i].Bulge, Normal, i, i + 1));
            if (pieces.Count == 0 && v.Count == 1) pieces.Add(new LinePiece(v[0].Position, v[0].Position, 0, 0));
            return pieces;
        }

        public override double Area
        {
            get
            {
                var wasClosed = _closed;
                _closed = true;
                try { return Simple.Count < 3 ? 0 : Geo.Area(Pieces(), Normal); }
                finally { _closed = wasClosed; }
            }
        }

        /// <summary>A vertex's position in world coordinates (vertices are kept in the polyline's plane).</summary>
        public Point3d VertexPosition(Vertex2d vertex) =>
            Normal.IsEqualTo(Vector3d.ZAxis) ? vertex.Position : vertex.Position.TransformBy(Matrix3d.PlaneToWorld(Normal));

        public void ConvertToPolyType(Poly2dType newVal) => PolyType = newVal;
        public void Straighten() => PolyType = Poly2dType.SimplePoly;
    }

    public class PolylineVertex3d : Entity
    {
        public PolylineVertex3d() { }
        public PolylineVertex3d(Point3d point) { Position = point; }

        public Point3d Position { get; set; }
        public Vertex3dType VertexType { get; set; } = Vertex3dType.SimpleVertex;

        internal override IEnumerable<Point3d> ExtentPoints() { yield return Position; }
        internal override void Transform(Matrix3d m) => Position = Position.TransformBy(m);
    }

    public class Polyline3d : VertexOwner<PolylineVertex3d>
    {
        private bool _closed;

        public Polyline3d() { }
        public Polyline3d(Poly3dType type, Point3dCollection vertices, bool closed)
        {
            PolyType = type;
            _closed = closed;
            foreach (Point3d p in vertices) AddPending(new PolylineVertex3d(p));
        }

        public Poly3dType PolyType { get; set; }
        public override bool Closed { get => _closed; set { UpgradeOpen(); _closed = value; } }
        public double Length => Geo.Length(Pieces());

        private List<PolylineVertex3d> Simple => VertexList().Where(v => v.VertexType != Vertex3dType.ControlVertex).ToList();

        internal override IList<Piece> Pieces()
        {
            var v = Simple;
            var pieces = new List<Piece>();
            var segs = _closed ? v.Count : v.Count - 1;
            for (int i = 0; i < segs; i++) pieces.Add(new LinePiece(v[i].Position, v[(i + 1) % v.Count].Position, i, i + 1));
            if (pieces.Count == 0 && v.Count == 1) pieces.Add(new LinePiece(v[0].Position, v[0].Position, 0, 0));
            return pieces;
        }

        public override double Area
        {
            get
            {
                var wasClosed = _closed;
                _closed = true;
                try { return Simple.Count < 3 ? 0 : Geo.Area(Pieces(), Vector3d.ZAxis); }
                finally { _closed = wasClosed; }
            }
        }

        public void ConvertToPolyType(Poly3dType newVal) => PolyType = newVal;
        public void Straighten() => PolyType = Poly3dType.SimplePoly;
    }

    public class PolygonMeshVertex : Entity
    {
        public PolygonMeshVertex() { }
        public PolygonMeshVertex(Point3d position) { Position = position; }

        public Point3d Position { get; set; }
        public Vertex3dType VertexType { get; set; } = Vertex3dType.SimpleVertex;

        internal override IEnumerable<Point3d> ExtentPoints() { yield return Position; }
        internal override void Transform(Matrix3d m) => Position = Position.TransformBy(m);
    }

    /// <summary>An M by N grid of vertices.</summary>
    public class PolygonMesh : VertexOwner<PolygonMeshVertex>
    {
        public PolygonMesh() { }
        public PolygonMesh(PolyMeshType meshType, int mSize, int nSize, Point3dCollection vertices, bool isMClosed, bool isNClosed)
        {
            PolyMeshType = meshType; MSize = mSize; NSize = nSize; IsMClosed = isMClosed; IsNClosed = isNClosed;
            foreach (Point3d p in vertices) AddPending(new PolygonMeshVertex(p));
        }

        public PolyMeshType PolyMeshType { get; set; }
        public int MSize { get; set; }
        public int NSize { get; set; }
        public bool IsMClosed { get; set; }
        public bool IsNClosed { get; set; }

        internal override IList<Piece> Pieces()
        {
            var v = VertexList();
            var pieces = new List<Piece>();
            for (int i = 0; i + 1 < v.Count; i++) pieces.Add(new LinePiece(v[i].Position, v[i + 1].Position, i, i + 1));
            return pieces;
        }
    }

    public class PolyFaceMeshVertex : Entity
    {
        public PolyFaceMeshVertex() { }
        public PolyFaceMeshVertex(Point3d position) { Position = position; }

        public Point3d Position { get; set; }

        internal override IEnumerable<Point3d> ExtentPoints() { yield return Position; }
        internal override void Transform(Matrix3d m) => Position = Position.TransformBy(m);
    }

    /// <summary>A face of a polyface mesh: up to four 1-based vertex numbers (negative = invisible edge).</summary>
    public class FaceRecord : Entity
    {
        private short[] _v = new short[4];

        public FaceRecord() { }
        public FaceRecord(short vertex0, short vertex1, short vertex2, short vertex3) { _v = new[] { vertex0, vertex1, vertex2, vertex3 }; }

        public short GetVertexAt(int faceIndex) => _v[faceIndex];
        public void SetVertexAt(int faceIndex, short vertexIndex) => _v[faceIndex] = vertexIndex;
        public bool IsEdgeVisibleAt(int index) => _v[index] > 0;

        internal override IEnumerable<Point3d> ExtentPoints() => Enumerable.Empty<Point3d>();
        internal override void Transform(Matrix3d m) { }

        protected override void DeepCopyFields()
        {
            base.DeepCopyFields();
            _v = (short[])_v.Clone();
        }
    }

    public class PolyFaceMesh : Curve, IEnumerable
    {
        private List<ObjectId> _ids = new List<ObjectId>();

        public int NumVertices => Items().OfType<PolyFaceMeshVertex>().Count();
        public int NumFaces => Items().OfType<FaceRecord>().Count();

        private IEnumerable<Entity> Items() => Database == null ? Enumerable.Empty<Entity>() : _ids.Select(id => Database.Find(id.HandleValue)).OfType<Entity>().Where(e => !e.IsErased);

        public ObjectId AppendVertex(PolyFaceMeshVertex vertex) => Append(vertex);
        public ObjectId AppendFaceRecord(FaceRecord face) => Append(face);

        private ObjectId Append(Entity e)
        {
            if (Database == null) throw new Runtime.Exception(ErrorStatus.NotInDatabase);
            UpgradeOpen();
            var id = Database.AddObject(e, ObjectId);
            _ids.Add(id);
            return id;
        }

        internal override IList<Piece> Pieces()
        {
            var pts = Items().OfType<PolyFaceMeshVertex>().Select(v => v.Position).ToList();
            var pieces = new List<Piece>();
            foreach (var f in Items().OfType<FaceRecord>())
            {
                var idx = Enumerable.Range(0, 4).Select(i => Math.Abs((int)f.GetVertexAt(i))).Where(i => i > 0 && i <= pts.Count).ToList();
                for (int i = 0; i < idx.Count; i++)
                    pieces.Add(new LinePiece(pts[idx[i] - 1], pts[idx[(i + 1) % idx.Count] - 1], pieces.Count, pieces.Count + 1));
            }
            return pieces;
        }

        internal override void Transform(Matrix3d m)
        {
            foreach (var v in Items().OfType<PolyFaceMeshVertex>()) v.Transform(m);
        }

        internal override IEnumerable<Point3d> ExtentPoints() => Items().OfType<PolyFaceMeshVertex>().Select(v => v.Position);

        internal override void ForgetChild(ObjectId child) => _ids.Remove(child);

        public IEnumerator GetEnumerator() => _ids.Where(id => id.IsValid && !id.IsErased).ToList().GetEnumerator();

        protected override void DeepCopyFields()
        {
            base.DeepCopyFields();
            _ids = new List<ObjectId>(_ids);
        }
    }
}

namespace Autodesk.AutoCAD.DatabaseServices
{
    /// <summary>A subdivision mesh: vertices and a face list of [count, index, index, ...] runs.</summary>
    public class SubDMesh : Entity
    {
        private Point3dCollection _vertices = new Point3dCollection();
        private IntegerCollection _faces = new IntegerCollection();

        public Point3dCollection Vertices => new Point3dCollection(_vertices.ToArray());
        public IntegerCollection FaceArray => new IntegerCollection(_faces.ToArray());
        public int SmoothLevel { get; set; }

        public void SetSubDMesh(Point3dCollection vertexArray, IntegerCollection indexArray, int smoothLevel)
        {
            _vertices = new Point3dCollection(vertexArray.ToArray());
            _faces = new IntegerCollection(indexArray.ToArray());
            SmoothLevel = smoothLevel;
        }

        internal override IEnumerable<Point3d> ExtentPoints() => _vertices;
        internal override void Transform(Matrix3d m) => _vertices = new Point3dCollection(_vertices.Select(p => p.TransformBy(m)).ToArray());
    }
}
