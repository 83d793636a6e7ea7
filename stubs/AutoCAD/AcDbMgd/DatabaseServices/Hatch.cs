// Stand-in for AutoCAD's Hatch: boundary loops (polyline loops of bulge vertices, or chains of 2D
// curves), pattern settings, and the hatched area (nested loops alternate in and out).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;

namespace Autodesk.AutoCAD.DatabaseServices
{
    public enum HatchPatternType { UserDefined = 0, PreDefined = 1, CustomDefined = 2 }

    [Flags]
    public enum HatchLoopTypes
    {
        Default = 0, External = 1, Polyline = 2, Derived = 4, Textbox = 8, Outermost = 16,
        NotClosed = 32, SelfIntersecting = 64, TextIsland = 128, Duplicate = 256
    }

    public enum HatchStyle { Normal, Outer, Ignore }

    public struct BulgeVertex
    {
        public BulgeVertex(Point2d vertex, double bulge) { Vertex = vertex; Bulge = bulge; }

        public Point2d Vertex { get; set; }
        public double Bulge { get; set; }
    }

    public class BulgeVertexCollection : CollectionBase
    {
        public BulgeVertex this[int index] { get => (BulgeVertex)List[index]; set => List[index] = value; }
        public int Add(BulgeVertex value) => List.Add(value);
    }

    public class Curve2dCollection : CollectionBase, IEnumerable<Curve2d>
    {
        public Curve2d this[int index] => (Curve2d)List[index];
        public int Add(Curve2d value) => List.Add(value);
        public new IEnumerator<Curve2d> GetEnumerator() => InnerList.Cast<Curve2d>().GetEnumerator();
    }

    public class HatchLoop
    {
        public HatchLoop(HatchLoopTypes loopType) { LoopType = loopType; }

        public HatchLoopTypes LoopType { get; set; }
        public bool IsPolyline => (LoopType & HatchLoopTypes.Polyline) != 0;
        public BulgeVertexCollection Polyline { get; } = new BulgeVertexCollection();
        public Curve2dCollection Curves { get; } = new Curve2dCollection();

        /// <summary>The loop as points in the hatch plane, arcs cut into short chords.</summary>
        internal List<Point2d> Outline()
        {
            var pts = new List<Point2d>();
            if (IsPolyline)
            {
                var v = Polyline.Cast<BulgeVertex>().ToList();
                for (int i = 0; i < v.Count; i++)
                {
                    var a = new Point3d(v[i].Vertex.X, v[i].Vertex.Y, 0);
                    var b = new Point3d(v[(i + 1) % v.Count].Vertex.X, v[(i + 1) % v.Count].Vertex.Y, 0);
                    var piece = Geo.Segment(a, b, v[i].Bulge, Vector3d.ZAxis, 0, 1);
                    var n = piece is ArcPiece arc ? Math.Max(1, (int)Math.Ceiling(Math.Abs(arc.Sweep) / (Math.PI / 32))) : 1;
                    for (int k = 0; k < n; k++) { var p = piece.At(k / (double)n); pts.Add(new Point2d(p.X, p.Y)); }
                }
            }
            else
                foreach (Curve2d c in Curves)
                {
                    var s = c is LineSegment2d ? c.GetSamplePoints(2) : c.GetSamplePoints(33);
                    pts.AddRange(s.Take(s.Length - 1));
                }
            return pts;
        }

        internal static double Area(List<Point2d> p)
        {
            double a = 0;
            for (int i = 0; i < p.Count; i++) { var q = p[(i + 1) % p.Count]; a += p[i].X * q.Y - q.X * p[i].Y; }
            return Math.Abs(a) / 2;
        }

        internal static bool Inside(List<Point2d> ring, Point2d p)
        {
            var inside = false;
            for (int i = 0, j = ring.Count - 1; i < ring.Count; j = i++)
                if ((ring[i].Y > p.Y) != (ring[j].Y > p.Y) && p.X < (ring[j].X - ring[i].X) * (p.Y - ring[i].Y) / (ring[j].Y - ring[i].Y) + ring[i].X)
                    inside = !inside;
            return inside;
        }
    }

    public class Hatch : Entity
    {
        private List<HatchLoop> _loops = new List<HatchLoop>();

        public string PatternName { get; private set; } = "SOLID";
        public HatchPatternType PatternType { get; private set; } = HatchPatternType.PreDefined;
        public double PatternScale { get; set; } = 1;
        public double PatternAngle { get; set; }
        public double PatternSpace { get; set; } = 1;
        public bool PatternDouble { get; set; }
        public bool IsSolidFill => string.Equals(PatternName, "SOLID", StringComparison.OrdinalIgnoreCase);
        public bool Associative { get; set; }
        public HatchStyle HatchStyle { get; set; }
        public Vector3d Normal { get; set; } = Vector3d.ZAxis;
        public double Elevation { get; set; }
        public Point2d Origin { get; set; }
        public Colors.Color BackgroundColor { get; set; }
        public int NumberOfLoops => _loops.Count;
        public int NumberOfHatchLines => 0;

        public void SetHatchPattern(HatchPatternType patType, string patName)
        {
            PatternType = patType;
            PatternName = patName;
        }

        public void SetDatabaseDefaults(bool unused) => SetDatabaseDefaults();

        public bool IsGradient { get; private set; }
        public string GradientName { get; private set; } = "";
        public double GradientAngle { get; set; }
        public float GradientShift { get; set; }

        public void SetGradient(GradientPatternType gradientType, string gradientName)
        {
            IsGradient = true;
            GradientName = gradientName;
        }

        /// <summary>Pattern lines: a user-defined pattern has one line family (two when doubled); the stand-in reads no .pat file for the others.</summary>
        public int NumberOfPatternDefinitions => PatternType == HatchPatternType.UserDefined && !IsSolidFill ? (PatternDouble ? 2 : 1) : 0;

        public PatternDefinition GetPatternDefinitionAt(int index)
        {
            if (index < 0 || index >= NumberOfPatternDefinitions) throw new Runtime.Exception(ErrorStatus.InvalidIndex);
            var a = PatternAngle + index * Math.PI / 2;
            return new PatternDefinition(a, 0, 0, -Math.Sin(a) * PatternSpace, Math.Cos(a) * PatternSpace, new DoubleCollection());
        }

        /// <summary>A polyline loop from its vertices (the last repeating the first) and their bulges.</summary>
        public void AppendLoop(HatchLoopTypes loopType, Point2dCollection vertices, DoubleCollection bulges)
        {
            var loop = new HatchLoop(loopType | HatchLoopTypes.Polyline);
            var n = vertices.Count;
            if (n > 1 && vertices[0].IsEqualTo(vertices[n - 1])) n--;
            for (int i = 0; i < n; i++) loop.Polyline.Add(new BulgeVertex(vertices[i], bulges != null && i < bulges.Count ? bulges[i] : 0));
            _loops.Add(loop);
        }

        public HatchLoop GetLoopAt(int loopIndex)
        {
            if (loopIndex < 0 || loopIndex >= _loops.Count) throw new Runtime.Exception(ErrorStatus.InvalidIndex);
            return _loops[loopIndex];
        }

        public HatchLoopTypes LoopTypeAt(int loopIndex) => GetLoopAt(loopIndex).LoopType;

        public void AppendLoop(HatchLoop loop) => _loops.Add(loop);

        public void InsertLoopAt(int loopIndex, HatchLoop loop) => _loops.Insert(loopIndex, loop);

        public void RemoveLoopAt(int loopIndex) => _loops.RemoveAt(loopIndex);

        /// <summary>A loop made from closed boundary curves of the drawing.</summary>
        public void AppendLoop(HatchLoopTypes loopType, ObjectIdCollection dbObjIds)
        {
            var loop = new HatchLoop(loopType);
            foreach (ObjectId id in dbObjIds)
            {
                if (!(id.Database.Find(id.HandleValue) is Curve c)) throw new Runtime.Exception(ErrorStatus.InvalidInput, "A hatch boundary must be a curve");
                if (c is Polyline pl && dbObjIds.Count == 1)
                {
                    loop.LoopType |= HatchLoopTypes.Polyline;
                    for (int i = 0; i < pl.NumberOfVertices; i++) loop.Polyline.Add(new BulgeVertex(pl.GetPoint2dAt(i), pl.GetBulgeAt(i)));
                    continue;
                }
                foreach (var piece in c.Pieces())
                {
                    if (piece is ArcPiece a)
                    {
                        var ccw = a.Normal.Z >= 0;
                        var start = a.At(0); var end = a.At(1);
                        var s = Math.Atan2(start.Y - a.Center.Y, start.X - a.Center.X);
                        loop.Curves.Add(new CircularArc2d(new Point2d(a.Center.X, a.Center.Y), a.Radius, 0, Math.Abs(a.Sweep),
                            new Vector2d(Math.Cos(s), Math.Sin(s)), (a.Sweep > 0) != ccw));
                    }
                    else loop.Curves.Add(new LineSegment2d(new Point2d(piece.At(0).X, piece.At(0).Y), new Point2d(piece.At(1).X, piece.At(1).Y)));
                }
            }
            _loops.Add(loop);
        }

        /// <summary>Works out the hatch from its loops; the stand-in keeps loops, so nothing more is needed.</summary>
        public void EvaluateHatch(bool underEstimateNumLines)
        {
            if (_loops.Count == 0) throw new Runtime.Exception(ErrorStatus.InvalidInput, "A hatch needs a boundary loop");
        }

        /// <summary>Hatched area: each loop counts in or out by how many other loops hold it.</summary>
        public double Area
        {
            get
            {
                var rings = _loops.Select(l => l.Outline()).Where(r => r.Count >= 3).ToList();
                double area = 0;
                foreach (var r in rings)
                {
                    var depth = rings.Count(o => o != r && HatchLoop.Inside(o, r[0]));
                    area += (depth % 2 == 0 ? 1 : -1) * HatchLoop.Area(r);
                }
                return Math.Abs(area);
            }
        }

        internal override IEnumerable<Point3d> ExtentPoints() =>
            _loops.SelectMany(l => l.Outline()).Select(p => new Point3d(p.X, p.Y, Elevation));

        internal override void Transform(Matrix3d m)
        {
            var moved = new List<HatchLoop>();
            foreach (var l in _loops)
            {
                var nl = new HatchLoop(l.LoopType | HatchLoopTypes.Polyline);
                var mirrored = m.Determinant() < 0;
                if (l.IsPolyline)
                    foreach (BulgeVertex v in l.Polyline)
                    {
                        var p = new Point3d(v.Vertex.X, v.Vertex.Y, Elevation).TransformBy(m);
                        nl.Polyline.Add(new BulgeVertex(new Point2d(p.X, p.Y), mirrored ? -v.Bulge : v.Bulge));
                    }
                else
                    foreach (var p2 in l.Outline())
                    {
                        var p = new Point3d(p2.X, p2.Y, Elevation).TransformBy(m);
                        nl.Polyline.Add(new BulgeVertex(new Point2d(p.X, p.Y), 0));
                    }
                moved.Add(nl);
            }
            _loops = moved;
            PatternScale *= m.GetScale();
        }

        protected override void DeepCopyFields()
        {
            base.DeepCopyFields();
            _loops = new List<HatchLoop>(_loops);
        }
    }
}

namespace Autodesk.AutoCAD.DatabaseServices
{
    public enum GradientPatternType { PreDefinedGradient, UserDefinedGradient }

    /// <summary>One line family of a hatch pattern: angle, base point, offset to the next line, dashes.</summary>
    public struct PatternDefinition
    {
        private readonly DoubleCollection _dashes;

        internal PatternDefinition(double angle, double baseX, double baseY, double offsetX, double offsetY, DoubleCollection dashes)
        {
            Angle = angle; BaseX = baseX; BaseY = baseY; OffsetX = offsetX; OffsetY = offsetY; _dashes = dashes;
        }

        public double Angle { get; }
        public double BaseX { get; }
        public double BaseY { get; }
        public double OffsetX { get; }
        public double OffsetY { get; }
        public DoubleCollection GetDashes() => new DoubleCollection(_dashes.ToArray());
    }
}
