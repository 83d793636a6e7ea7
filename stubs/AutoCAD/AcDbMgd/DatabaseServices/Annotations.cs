// Stand-in for AutoCAD's dimensions, leaders, multileaders, solids, faces, wipeouts, regions, 3D
// solids, viewports and proxies: the geometry they are given, their extents and moves.
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;

namespace Autodesk.AutoCAD.DatabaseServices
{
    public enum TextAttachmentType { AttachmentTopOfTop, AttachmentMiddleOfTop, AttachmentMiddle, AttachmentMiddleOfBottom, AttachmentBottomOfBottom, AttachmentBottomLine, AttachmentBottomOfTopLine, AttachmentBottomOfTop, AttachmentAllLine, AttachmentCenter, AttachmentLinedCenter }
    public enum LeaderDirectionType { UnknownLeader, LeftLeader, RightLeader, TopLeader, BottomLeader }
    public enum ContentType { NoneContent, BlockContent, MTextContent, ToleranceContent }

    public abstract class Dimension : Entity
    {
        public string DimensionText { get; set; } = "";
        public ObjectId DimensionStyle { get; set; }
        public Point3d TextPosition { get; set; }
        public double TextRotation { get; set; }
        public double Measurement => Measure();
        public double Dimscale { get; set; } = 1;
        public double Dimtxt { get; set; } = 2.5;
        public double Dimasz { get; set; } = 2.5;
        public int Dimdec { get; set; } = 2;
        public bool UsingDefaultTextPosition { get; set; } = true;
        public Vector3d Normal { get; set; } = Vector3d.ZAxis;
        public ObjectId TextStyleId { get; set; }
        public ObjectId DimBlockId => ObjectId.Null;
        public int Dimtad { get; set; }
        public double Dimgap { get; set; } = 0.625;
        public double Dimexo { get; set; } = 0.625;
        public double Dimexe { get; set; } = 1.25;
        public double Dimtsz { get; set; }
        public char Dimdsep { get; set; } = '.';
        public string Dimpost { get; set; } = "";
        public ObjectId Dimblk { get; set; }

        public string DimensionStyleName =>
            Database != null && Database.Find(DimensionStyle.HandleValue) is DimStyleTableRecord r ? r.Name : "Standard";

        /// <summary>Rebuilds the block that draws the dimension; the stand-in draws nothing, so there is none.</summary>
        public void RecomputeDimensionBlock(bool forceUpdate) { }

        internal abstract double Measure();

        internal override void OnAdded()
        {
            base.OnAdded();
            if (DimensionStyle.IsNull) DimensionStyle = Database.Dimstyle;
        }
    }

    public class AlignedDimension : Dimension
    {
        public AlignedDimension() { }
        public AlignedDimension(Point3d xLine1Point, Point3d xLine2Point, Point3d dimLinePoint, string dimText, ObjectId dimStyle)
        {
            XLine1Point = xLine1Point; XLine2Point = xLine2Point; DimLinePoint = dimLinePoint; DimensionText = dimText; DimensionStyle = dimStyle;
        }

        public Point3d XLine1Point { get; set; }
        public Point3d XLine2Point { get; set; }
        public Point3d DimLinePoint { get; set; }
        public double Oblique { get; set; }

        internal override double Measure() => XLine1Point.DistanceTo(XLine2Point);
        internal override IEnumerable<Point3d> ExtentPoints() => new[] { XLine1Point, XLine2Point, DimLinePoint };
        internal override void Transform(Matrix3d m) { XLine1Point = XLine1Point.TransformBy(m); XLine2Point = XLine2Point.TransformBy(m); DimLinePoint = DimLinePoint.TransformBy(m); }
    }

    public class RotatedDimension : Dimension
    {
        public RotatedDimension() { }
        public RotatedDimension(double rotation, Point3d line1Point, Point3d line2Point, Point3d dimensionLinePoint, string dimensionText, ObjectId dimensionStyle)
        {
            Rotation = rotation; XLine1Point = line1Point; XLine2Point = line2Point; DimLinePoint = dimensionLinePoint;
            DimensionText = dimensionText; DimensionStyle = dimensionStyle;
        }

        public double Rotation { get; set; }
        public Point3d XLine1Point { get; set; }
        public Point3d XLine2Point { get; set; }
        public Point3d DimLinePoint { get; set; }

        internal override double Measure() => Math.Abs((XLine2Point - XLine1Point).DotProduct(new Vector3d(Math.Cos(Rotation), Math.Sin(Rotation), 0)));
        internal override IEnumerable<Point3d> ExtentPoints() => new[] { XLine1Point, XLine2Point, DimLinePoint };
        internal override void Transform(Matrix3d m) { XLine1Point = XLine1Point.TransformBy(m); XLine2Point = XLine2Point.TransformBy(m); DimLinePoint = DimLinePoint.TransformBy(m); }
    }

    public class RadialDimension : Dimension
    {
        public RadialDimension() { }
        public RadialDimension(Point3d center, Point3d chordPoint, double leaderLength, string dimensionText, ObjectId dimensionStyle)
        {
            Center = center; ChordPoint = chordPoint; LeaderLength = leaderLength; DimensionText = dimensionText; DimensionStyle = dimensionStyle;
        }

        public Point3d Center { get; set; }
        public Point3d ChordPoint { get; set; }
        public double LeaderLength { get; set; }

        internal override double Measure() => Center.DistanceTo(ChordPoint);
        internal override IEnumerable<Point3d> ExtentPoints() => new[] { Center, ChordPoint };
        internal override void Transform(Matrix3d m) { Center = Center.TransformBy(m); ChordPoint = ChordPoint.TransformBy(m); }
    }

    public class Leader : Curve
    {
        private List<Point3d> _v = new List<Point3d>();

        public int NumVertices => _v.Count;
        public bool HasArrowHead { get; set; } = true;
        public bool IsSplined { get; set; }
        public ObjectId DimensionStyle { get; set; }
        public ObjectId Annotation { get; set; }

        public string DimensionStyleName =>
            Database != null && Database.Find(DimensionStyle.HandleValue) is DimStyleTableRecord r ? r.Name : "Standard";
        public bool AppendVertex(Point3d vertex) { _v.Add(vertex); return true; }
        public Point3d VertexAt(int index) => _v[index];
        public void SetVertexAt(int index, Point3d pt) => _v[index] = pt;

        internal override IList<Piece> Pieces()
        {
            var pieces = new List<Piece>();
            for (int i = 0; i + 1 < _v.Count; i++) pieces.Add(new LinePiece(_v[i], _v[i + 1], i, i + 1));
            if (pieces.Count == 0 && _v.Count == 1) pieces.Add(new LinePiece(_v[0], _v[0], 0, 0));
            return pieces;
        }

        internal override void Transform(Matrix3d m) => _v = _v.Select(p => p.TransformBy(m)).ToList();

        protected override void DeepCopyFields()
        {
            base.DeepCopyFields();
            _v = new List<Point3d>(_v);
        }
    }

    public class MLeader : Entity
    {
        private List<List<Point3d>> _lines = new List<List<Point3d>>();

        public ContentType ContentType { get; set; } = ContentType.MTextContent;
        public MText MText { get; set; }
        public ObjectId BlockContentId { get; set; }
        public Point3d BlockPosition { get; set; }
        public ObjectId MLeaderStyle { get; set; }
        public double ArrowSize { get; set; } = 2.5;
        public double LandingGap { get; set; }
        public bool EnableLanding { get; set; } = true;
        public bool EnableDogleg { get; set; } = true;
        public double DoglegLength { get; set; } = 2;
        public Point3d TextLocation { get => MText?.Location ?? default; set { if (MText != null) MText.Location = value; } }
        public TextAttachmentType TextAttachmentType { get; set; }
        public int LeaderCount => _lines.Count;

        public int AddLeader() => AddLeaderLine(0);

        public int AddLeaderLine(int leaderIndex)
        {
            _lines.Add(new List<Point3d>());
            return _lines.Count - 1;
        }

        public int AddLeaderLine(Point3d point)
        {
            var i = AddLeaderLine(0);
            _lines[i].Add(point);
            return i;
        }

        public void AddFirstVertex(int leaderLineIndex, Point3d point) => _lines[leaderLineIndex].Insert(0, point);
        public void AddLastVertex(int leaderLineIndex, Point3d point) => _lines[leaderLineIndex].Add(point);
        public void SetFirstVertex(int leaderLineIndex, Point3d point) { if (_lines[leaderLineIndex].Count == 0) _lines[leaderLineIndex].Add(point); else _lines[leaderLineIndex][0] = point; }
        public void SetLastVertex(int leaderLineIndex, Point3d point) { var l = _lines[leaderLineIndex]; if (l.Count == 0) l.Add(point); else l[l.Count - 1] = point; }
        public Point3d GetFirstVertex(int leaderLineIndex) => _lines[leaderLineIndex][0];
        public Point3d GetLastVertex(int leaderLineIndex) => _lines[leaderLineIndex][_lines[leaderLineIndex].Count - 1];
        public void SetDogleg(int leaderIndex, Vector3d vector) { }
        public void SetTextAttachmentType(TextAttachmentType type, LeaderDirectionType leaderDirection) => TextAttachmentType = type;

        internal override IEnumerable<Point3d> ExtentPoints() =>
            _lines.SelectMany(l => l).Concat(MText != null ? MText.ExtentPoints() : Enumerable.Empty<Point3d>());

        internal override void Transform(Matrix3d m)
        {
            _lines = _lines.Select(l => l.Select(p => p.TransformBy(m)).ToList()).ToList();
            MText?.Transform(m);
            BlockPosition = BlockPosition.TransformBy(m);
        }

        protected override void DeepCopyFields()
        {
            base.DeepCopyFields();
            _lines = _lines.Select(l => new List<Point3d>(l)).ToList();
        }
    }

    /// <summary>A filled triangle or quadrilateral (corner order 0, 1, 3, 2 around).</summary>
    public class Solid : Entity
    {
        private Point3d[] _p = new Point3d[4];

        public Solid() { }
        public Solid(Point3d pointer1, Point3d pointer2, Point3d pointer3) { _p = new[] { pointer1, pointer2, pointer3, pointer3 }; }
        public Solid(Point3d pointer1, Point3d pointer2, Point3d pointer3, Point3d pointer4) { _p = new[] { pointer1, pointer2, pointer3, pointer4 }; }

        public Point3d GetPointAt(short index) => _p[index];
        public void SetPointAt(short index, Point3d point) => _p[index] = point;
        public double Thickness { get; set; }
        public Vector3d Normal { get; set; } = Vector3d.ZAxis;

        internal override IEnumerable<Point3d> ExtentPoints() => _p;
        internal override void Transform(Matrix3d m) => _p = _p.Select(p => p.TransformBy(m)).ToArray();
        protected override void DeepCopyFields() { base.DeepCopyFields(); _p = (Point3d[])_p.Clone(); }
    }

    /// <summary>A wide line of four corners, stored like a solid.</summary>
    public class Trace : Entity
    {
        private Point3d[] _p = new Point3d[4];

        public Trace() { }
        public Trace(Point3d pointer1, Point3d pointer2, Point3d pointer3, Point3d pointer4) { _p = new[] { pointer1, pointer2, pointer3, pointer4 }; }

        public Point3d GetPointAt(short index) => _p[index];
        public void SetPointAt(short index, Point3d point) => _p[index] = point;
        public double Thickness { get; set; }

        internal override IEnumerable<Point3d> ExtentPoints() => _p;
        internal override void Transform(Matrix3d m) => _p = _p.Select(p => p.TransformBy(m)).ToArray();
        protected override void DeepCopyFields() { base.DeepCopyFields(); _p = (Point3d[])_p.Clone(); }
    }

    public class Face : Entity
    {
        private Point3d[] _p = new Point3d[4];

        public Face() { }
        public Face(Point3d pointer1, Point3d pointer2, Point3d pointer3, bool edge1Visibility, bool edge2Visibility, bool edge3Visibility, bool edge4Visibility)
        { _p = new[] { pointer1, pointer2, pointer3, pointer3 }; }
        public Face(Point3d pointer1, Point3d pointer2, Point3d pointer3, Point3d pointer4, bool edge1Visibility, bool edge2Visibility, bool edge3Visibility, bool edge4Visibility)
        { _p = new[] { pointer1, pointer2, pointer3, pointer4 }; }

        public Point3d GetVertexAt(short index) => _p[index];
        public void SetVertexAt(short index, Point3d point) => _p[index] = point;

        internal override IEnumerable<Point3d> ExtentPoints() => _p;
        internal override void Transform(Matrix3d m) => _p = _p.Select(p => p.TransformBy(m)).ToArray();
        protected override void DeepCopyFields() { base.DeepCopyFields(); _p = (Point3d[])_p.Clone(); }
    }

    /// <summary>A polygon that masks what lies under it.</summary>
    public class Wipeout : Entity
    {
        private List<Point2d> _boundary = new List<Point2d>();

        public bool Frame { get; set; }

        public void SetFrom(Point2dCollection points, Vector3d normal) => _boundary = points.Cast<Point2d>().ToList();

        public Point2dCollection GetClipBoundary() => new Point2dCollection(_boundary.ToArray());

        /// <summary>The boundary in world coordinates, closed (the last point repeats the first).</summary>
        public Point3dCollection GetVertices()
        {
            var pts = new Point3dCollection();
            foreach (var p in _boundary) pts.Add(new Point3d(p.X, p.Y, 0));
            if (_boundary.Count > 0 && !_boundary[0].IsEqualTo(_boundary[_boundary.Count - 1])) pts.Add(new Point3d(_boundary[0].X, _boundary[0].Y, 0));
            return pts;
        }

        internal override IEnumerable<Point3d> ExtentPoints() => _boundary.Select(p => new Point3d(p.X, p.Y, 0));
        internal override void Transform(Matrix3d m) => _boundary = _boundary.Select(p => { var q = new Point3d(p.X, p.Y, 0).TransformBy(m); return new Point2d(q.X, q.Y); }).ToList();
        protected override void DeepCopyFields() { base.DeepCopyFields(); _boundary = new List<Point2d>(_boundary); }
    }

    /// <summary>A closed planar area made from closed curves.</summary>
    public class Region : Entity
    {
        private List<Point3d> _outline = new List<Point3d>();

        public double Area { get; private set; }
        public double Perimeter { get; private set; }
        public Vector3d Normal { get; set; } = Vector3d.ZAxis;

        /// <summary>One region for each closed curve in the set.</summary>
        public static DBObjectCollection CreateFromCurves(DBObjectCollection curveSegments)
        {
            var result = new DBObjectCollection();
            foreach (var o in curveSegments)
            {
                if (!(o is Curve c) || !(c.Closed || c.StartPoint.IsEqualTo(c.EndPoint))) continue;
                var pieces = c.Pieces();
                var r = new Region { _outline = Geo.Sample(pieces), Area = Geo.Area(pieces, c.NormalOfPlane), Perimeter = Geo.Length(pieces) };
                r.CopyStyleFrom(c);
                result.Add(r);
            }
            if (result.Count == 0) throw new Runtime.Exception(ErrorStatus.InvalidInput, "No closed loop to make a region from");
            return result;
        }

        internal override IEnumerable<Point3d> ExtentPoints() => _outline;
        internal override void Transform(Matrix3d m) { _outline = _outline.Select(p => p.TransformBy(m)).ToList(); }
        protected override void DeepCopyFields() { base.DeepCopyFields(); _outline = new List<Point3d>(_outline); }
    }

    /// <summary>A 3D solid; the stand-in keeps the box it was given or extruded to.</summary>
    public class Solid3d : Entity
    {
        private List<Point3d> _corners = new List<Point3d>();

        /// <summary>A cone or cylinder along Z, centred on the origin.</summary>
        public void CreateFrustum(double height, double xRadius, double yRadius, double topXRadius)
        {
            var r = Math.Max(xRadius, topXRadius);
            _corners = new List<Point3d> { new Point3d(-r, -Math.Max(yRadius, topXRadius), -height / 2), new Point3d(r, Math.Max(yRadius, topXRadius), height / 2) };
        }

        public void CreateBox(double xLen, double yLen, double zLen)
        {
            _corners = new List<Point3d> { new Point3d(-xLen / 2, -yLen / 2, -zLen / 2), new Point3d(xLen / 2, yLen / 2, zLen / 2) };
        }

        public void Extrude(Region region, double height, double taperAngle)
        {
            _corners = region.ExtentPoints().SelectMany(p => new[] { p, p + Vector3d.ZAxis * height }).ToList();
        }

        internal override IEnumerable<Point3d> ExtentPoints() => _corners;
        internal override void Transform(Matrix3d m) => _corners = _corners.Select(p => p.TransformBy(m)).ToList();
        protected override void DeepCopyFields() { base.DeepCopyFields(); _corners = new List<Point3d>(_corners); }
    }

    /// <summary>A paper-space window onto model space.</summary>
    public class Viewport : Entity
    {
        public Point3d CenterPoint { get; set; }
        public double Width { get; set; } = 100;
        public double Height { get; set; } = 100;
        public Point2d ViewCenter { get; set; }
        public double ViewHeight { get; set; } = 100;
        public Point3d ViewTarget { get; set; }
        public Vector3d ViewDirection { get; set; } = Vector3d.ZAxis;
        public double TwistAngle { get; set; }
        public bool On { get; set; } = true;
        public bool Locked { get; set; }
        public int Number { get; internal set; } = 2;
        public double CustomScale { get => Height / ViewHeight; set => ViewHeight = Height / value; }
        public StandardScaleType StandardScale { get; set; }

        internal override IEnumerable<Point3d> ExtentPoints()
        {
            yield return CenterPoint - new Vector3d(Width / 2, Height / 2, 0);
            yield return CenterPoint + new Vector3d(Width / 2, Height / 2, 0);
        }

        internal override void Transform(Matrix3d m) => CenterPoint = CenterPoint.TransformBy(m);
    }

    public enum StandardScaleType { ScaleToFit, CustomScale, Scale1To1 = 16 }

    /// <summary>An entity of an application the host does not have; its data is kept but not understood.</summary>
    public class ProxyEntity : Entity
    {
        public string ApplicationDescription { get; set; } = "";
        public string OriginalClassName { get; set; } = "";
        public string OriginalDxfName { get; set; } = "";
        public int ProxyFlags { get; set; }

        internal override IEnumerable<Point3d> ExtentPoints() => Enumerable.Empty<Point3d>();
        internal override void Transform(Matrix3d m) { }
    }

    public class ProxyObject : DBObject
    {
        public string ApplicationDescription { get; set; } = "";
        public int ProxyFlags { get; set; }
        public string OriginalClassName { get; set; } = "";
        public string OriginalDxfName { get; set; } = "";
    }
}
