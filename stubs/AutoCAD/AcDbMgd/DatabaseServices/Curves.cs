// Stand-in for AutoCAD's curves: Curve and Line, Arc, Circle, Ellipse, Spline, Xline, Ray. Every
// curve gives its chain of pieces (CurveMath); lengths, parameters and points come from there.
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;

namespace Autodesk.AutoCAD.DatabaseServices
{
    public abstract class Curve : Entity
    {
        internal abstract IList<Piece> Pieces();

        internal override IEnumerable<Point3d> ExtentPoints() => Geo.Extent(Pieces());

        internal override IEnumerable<Point3d> GripPoints()
        {
            var pieces = Pieces();
            foreach (var p in pieces) yield return p.At(0);
            if (pieces.Count > 0 && !Closed) yield return pieces[pieces.Count - 1].At(1);
        }

        public virtual Point3d StartPoint
        {
            get => Pieces()[0].At(0);
            set => throw new Runtime.Exception(ErrorStatus.NotApplicable);
        }

        public virtual Point3d EndPoint
        {
            get { var p = Pieces(); return p[p.Count - 1].At(1); }
            set => throw new Runtime.Exception(ErrorStatus.NotApplicable);
        }

        public virtual double StartParam => Pieces()[0].P0;
        public virtual double EndParam { get { var p = Pieces(); return p[p.Count - 1].P1; } }
        public virtual bool Closed { get => false; set { } }
        public bool IsPeriodic => Closed;
        public virtual double Area => Closed ? Geo.Area(Pieces(), NormalOfPlane) : 0;
        internal virtual Vector3d NormalOfPlane => Vector3d.ZAxis;

        public Point3d GetPointAtParameter(double value)
        {
            var (piece, f) = Geo.AtParam(Pieces(), value);
            return piece.At(f);
        }

        public double GetParameterAtPoint(Point3d point) => Geo.ParamAtPoint(Pieces(), point);
        public double GetDistanceAtParameter(double value) => Geo.DistanceAtParam(Pieces(), value);
        public double GetParameterAtDistance(double dist) => Geo.ParamAtDistance(Pieces(), dist);
        public Point3d GetPointAtDist(double value) => GetPointAtParameter(GetParameterAtDistance(value));
        public double GetDistAtPoint(Point3d point) => GetDistanceAtParameter(GetParameterAtPoint(point));

        public Point3d GetClosestPointTo(Point3d givenPoint, bool extend) => Geo.Closest(Pieces(), givenPoint, extend).Point;

        /// <summary>Closest point seen along the direction: the curve and the point are flattened onto the plane normal to it.</summary>
        public Point3d GetClosestPointTo(Point3d givenPoint, Vector3d direction, bool extend)
        {
            var plane = new Plane(Point3d.Origin, direction);
            var flat = Pieces().Select(p => Flatten(p, plane)).ToList();
            var (piece, f, _) = Geo.Closest(flat, givenPoint.OrthoProject(plane), extend);
            var original = Pieces()[flat.IndexOf(piece)];
            return original.At(f);
        }

        private static Piece Flatten(Piece p, Plane plane) =>
            new LinePiece(p.At(0).OrthoProject(plane), p.At(1).OrthoProject(plane), p.P0, p.P1) is var l && p is ArcPiece a
                ? new PolyApprox(a, plane) : (Piece)l;

        /// <summary>A flattened arc, as a run of short chords over the same parameter range.</summary>
        private sealed class PolyApprox : Piece
        {
            private readonly List<Point3d> _pts;

            public PolyApprox(ArcPiece arc, Plane plane)
            {
                P0 = arc.P0; P1 = arc.P1;
                _pts = Enumerable.Range(0, 65).Select(i => arc.At(i / 64.0).OrthoProject(plane)).ToList();
            }

            public override double Length => Enumerable.Range(0, 64).Sum(i => _pts[i].DistanceTo(_pts[i + 1]));
            public override Point3d At(double f)
            {
                var x = Math.Max(0, Math.Min(64, f * 64));
                var i = Math.Min(63, (int)x);
                return _pts[i] + (_pts[i + 1] - _pts[i]) * (x - i);
            }
            public override Vector3d Tangent(double f) => (At(Math.Min(1, f + 1e-4)) - At(Math.Max(0, f - 1e-4))) / 2e-4;
            public override double Closest(Point3d p, bool extend)
            {
                double best = 0, bd = double.MaxValue;
                for (int i = 0; i < 64; i++)
                {
                    var seg = new LinePiece(_pts[i], _pts[i + 1], 0, 1);
                    var f = seg.Closest(p, false);
                    var d = seg.At(f).DistanceTo(p);
                    if (d < bd) { bd = d; best = (i + f) / 64; }
                }
                return best;
            }
        }

        public Vector3d GetFirstDerivative(double value)
        {
            var (piece, f) = Geo.AtParam(Pieces(), value);
            var span = piece.P1 - piece.P0;
            return span == 0 ? piece.Tangent(f) : piece.Tangent(f) / span;
        }

        public Vector3d GetFirstDerivative(Point3d point) => GetFirstDerivative(GetParameterAtPoint(point));

        public Vector3d GetSecondDerivative(double value)
        {
            const double h = 1e-6;
            var a = Math.Max(StartParam, value - h); var b = Math.Min(EndParam, value + h);
            return (GetFirstDerivative(b) - GetFirstDerivative(a)) / (b - a);
        }

        /// <summary>The curve moved sideways by the distance: to the right of its direction for positive values (outwards on circles and arcs).</summary>
        public virtual DBObjectCollection GetOffsetCurves(double offsetDist)
        {
            var poly = Polyline.FromPieces(Pieces(), NormalOfPlane, Closed);
            return poly.GetOffsetCurves(offsetDist);
        }

        /// <summary>The pieces between the given parameters, each as a new curve of the same kind where it can be.</summary>
        public virtual DBObjectCollection GetSplitCurves(DoubleCollection values)
        {
            var poly = Polyline.FromPieces(Pieces(), NormalOfPlane, Closed);
            return poly.GetSplitCurves(values);
        }

        public DBObjectCollection GetSplitCurves(Point3dCollection points)
        {
            var values = new DoubleCollection();
            foreach (Point3d p in points) values.Add(GetParameterAtPoint(GetClosestPointTo(p, false)));
            return GetSplitCurves(values);
        }

        public virtual void ReverseCurve() => throw new Runtime.Exception(ErrorStatus.NotApplicable);

        /// <summary>The curve flattened onto the plane along the direction.</summary>
        public Curve GetProjectedCurve(Plane planeToProjectOn, Vector3d projectionDirection)
        {
            var pts = Geo.Sample(Pieces()).Select(p => p.Project(planeToProjectOn, projectionDirection)).ToList();
            var pl = new Polyline3d(Poly3dType.SimplePoly, new Point3dCollection(pts.ToArray()), Closed);
            return pl;
        }

        public Curve GetOrthoProjectedCurve(Plane planeToProjectOn) => GetProjectedCurve(planeToProjectOn, planeToProjectOn.Normal);

        /// <summary>Moves the nearer end of the curve to the point.</summary>
        public virtual void Extend(bool extendStart, Point3d toPoint)
        {
            if (extendStart) StartPoint = toPoint;
            else EndPoint = toPoint;
        }

        public virtual void Extend(double newParameter) => throw new Runtime.Exception(ErrorStatus.NotApplicable);

        public override void Explode(DBObjectCollection entitySet)
        {
            foreach (var piece in Pieces()) entitySet.Add(PieceEntity(piece));
        }

        internal Entity PieceEntity(Piece piece)
        {
            Entity e;
            if (piece is ArcPiece a)
            {
                var full = Math.Abs(Math.Abs(a.Sweep) - Geo.Tau) < 1e-9;
                if (full) e = new Circle(a.Center, a.Normal, a.Radius);
                else
                {
                    var s = a.Sweep > 0 ? a.Start : a.Start + a.Sweep;
                    var arc = new Arc(a.Center, a.Normal, a.Radius, 0, 0);
                    var cs = new Plane(a.Center, a.Normal).GetCoordinateSystem();
                    var off = Math.Atan2(a.U.DotProduct(cs.Yaxis), a.U.DotProduct(cs.Xaxis));
                    arc.StartAngle = Geo.Norm(s + off);
                    arc.EndAngle = Geo.Norm(s + off + Math.Abs(a.Sweep));
                    e = arc;
                }
            }
            else e = new Line(piece.At(0), piece.At(1));
            e.CopyStyleFrom(this);
            return e;
        }
    }

    public class Line : Curve
    {
        public Line() { }
        public Line(Point3d pointer1, Point3d pointer2) { Start = pointer1; End = pointer2; }

        private Point3d Start, End;

        public override Point3d StartPoint { get => Start; set { UpgradeOpen(); Start = value; } }
        public override Point3d EndPoint { get => End; set { UpgradeOpen(); End = value; } }
        public Vector3d Delta => End - Start;
        public double Length => Start.DistanceTo(End);
        public double Angle => new Vector2d(End.X - Start.X, End.Y - Start.Y).Angle;
        public Vector3d Normal { get; set; } = Vector3d.ZAxis;
        public double Thickness { get; set; }

        internal override IList<Piece> Pieces() => new Piece[] { new LinePiece(Start, End, 0, Length) };
        internal override void Transform(Matrix3d m) { Start = Start.TransformBy(m); End = End.TransformBy(m); }
        public override void ReverseCurve() { UpgradeOpen(); (Start, End) = (End, Start); }
        public override DBObjectCollection GetOffsetCurves(double offsetDist)
        {
            var side = Normal.CrossProduct(End - Start).GetNormal() * -offsetDist;
            return new DBObjectCollection { new Line(Start + side, End + side) };
        }
    }

    public class Xline : Curve
    {
        public Point3d BasePoint { get; set; }
        public Point3d SecondPoint { get => BasePoint + UnitDir; set => UnitDir = (value - BasePoint).GetNormal(); }
        public Vector3d UnitDir { get; set; } = Vector3d.XAxis;

        internal override IList<Piece> Pieces() => new Piece[] { new LinePiece(BasePoint - UnitDir * 1e6, BasePoint + UnitDir * 1e6, -1e6, 1e6) };
        internal override void Transform(Matrix3d m) { BasePoint = BasePoint.TransformBy(m); UnitDir = UnitDir.TransformBy(m).GetNormal(); }
    }

    public class Ray : Curve
    {
        public Point3d BasePoint { get; set; }
        public Point3d SecondPoint { get => BasePoint + UnitDir; set => UnitDir = (value - BasePoint).GetNormal(); }
        public Vector3d UnitDir { get; set; } = Vector3d.XAxis;

        internal override IList<Piece> Pieces() => new Piece[] { new LinePiece(BasePoint, BasePoint + UnitDir * 1e6, 0, 1e6) };
        internal override void Transform(Matrix3d m) { BasePoint = BasePoint.TransformBy(m); UnitDir = UnitDir.TransformBy(m).GetNormal(); }
    }

    public class Circle : Curve
    {
        public Circle() { }
        public Circle(Point3d center, Vector3d normal, double radius) { Center = center; Normal = normal.GetNormal(); Radius = radius; }

        public Point3d Center { get; set; }
        public Vector3d Normal { get; set; } = Vector3d.ZAxis;
        public double Radius { get; set; }
        public double Diameter { get => 2 * Radius; set => Radius = value / 2; }
        public double Circumference { get => Geo.Tau * Radius; set => Radius = value / Geo.Tau; }
        public double Thickness { get; set; }
        public override bool Closed { get => true; set { } }
        internal override Vector3d NormalOfPlane => Normal;

        internal override IList<Piece> Pieces() => new Piece[] { new ArcPiece(Center, Radius, Normal, 0, Geo.Tau, 0, Geo.Tau) };
        internal override void Transform(Matrix3d m)
        {
            var rim = (Center + new Plane(Center, Normal).GetCoordinateSystem().Xaxis * Radius).TransformBy(m);
            Center = Center.TransformBy(m);
            Normal = Normal.TransformBy(m).GetNormal();
            Radius = Center.DistanceTo(rim);
        }

        public override DBObjectCollection GetOffsetCurves(double offsetDist) =>
            Radius + offsetDist <= 0 ? new DBObjectCollection() : new DBObjectCollection { new Circle(Center, Normal, Radius + offsetDist) };
    }

    public class Arc : Curve
    {
        public Arc() { }
        public Arc(Point3d center, double radius, double startAngle, double endAngle) : this(center, Vector3d.ZAxis, radius, startAngle, endAngle) { }
        public Arc(Point3d center, Vector3d normal, double radius, double startAngle, double endAngle)
        {
            Center = center; Normal = normal.GetNormal(); Radius = radius; StartAngle = startAngle; EndAngle = endAngle;
        }

        public Point3d Center { get; set; }
        public Vector3d Normal { get; set; } = Vector3d.ZAxis;
        public double Radius { get; set; }
        public double StartAngle { get; set; }
        public double EndAngle { get; set; }
        public double Thickness { get; set; }
        public double TotalAngle => Sweep;
        public double Length => Radius * Sweep;
        internal override Vector3d NormalOfPlane => Normal;

        private double Sweep
        {
            get
            {
                var s = Geo.Norm(EndAngle - StartAngle);
                return s == 0 ? Geo.Tau : s;
            }
        }

        internal override IList<Piece> Pieces() => new Piece[] { new ArcPiece(Center, Radius, Normal, StartAngle, Sweep, StartAngle, StartAngle + Sweep) };

        internal override void Transform(Matrix3d m)
        {
            var s = StartPoint.TransformBy(m);
            var e = EndPoint.TransformBy(m);
            var n = Normal.TransformBy(m);
            var mirrored = m.Determinant() < 0;
            Center = Center.TransformBy(m);
            Normal = (mirrored ? -n : n).GetNormal();
            Radius = Center.DistanceTo(s);
            var cs = new Plane(Center, Normal).GetCoordinateSystem();
            double Ang(Point3d p) { var v = p - Center; return Geo.Norm(Math.Atan2(v.DotProduct(cs.Yaxis), v.DotProduct(cs.Xaxis))); }
            if (mirrored) (s, e) = (e, s);
            StartAngle = Ang(s);
            EndAngle = Ang(e);
        }

        public override DBObjectCollection GetOffsetCurves(double offsetDist) =>
            Radius + offsetDist <= 0 ? new DBObjectCollection() : new DBObjectCollection { new Arc(Center, Normal, Radius + offsetDist, StartAngle, EndAngle) };
    }

    public class Ellipse : Curve
    {
        public Ellipse() { }
        public Ellipse(Point3d center, Vector3d unitNormal, Vector3d majorAxis, double radiusRatio, double startAngle, double endAngle)
        {
            Center = center; Normal = unitNormal.GetNormal(); MajorAxis = majorAxis; RadiusRatio = radiusRatio;
            StartAngle = startAngle; EndAngle = endAngle;
        }

        public Point3d Center { get; set; }
        public Vector3d Normal { get; set; } = Vector3d.ZAxis;
        public Vector3d MajorAxis { get; set; } = Vector3d.XAxis;
        public Vector3d MinorAxis => Normal.CrossProduct(MajorAxis).GetNormal() * (MajorAxis.Length * RadiusRatio);
        public double MajorRadius => MajorAxis.Length;
        public double MinorRadius => MajorAxis.Length * RadiusRatio;
        public double RadiusRatio { get; set; } = 1;
        public double StartAngle { get; set; }
        public double EndAngle { get; set; } = Geo.Tau;
        public override bool Closed => Math.Abs(Geo.Norm(EndAngle - StartAngle)) < 1e-12;
        internal override Vector3d NormalOfPlane => Normal;

        internal override IList<Piece> Pieces()
        {
            var sweep = Geo.Norm(EndAngle - StartAngle);
            if (sweep == 0) sweep = Geo.Tau;
            const int n = 96;
            var pieces = new List<Piece>();
            Point3d At(double t) => Center + MajorAxis * Math.Cos(t) + MinorAxis * Math.Sin(t);
            for (int i = 0; i < n; i++)
            {
                double t0 = StartAngle + sweep * i / n, t1 = StartAngle + sweep * (i + 1) / n;
                pieces.Add(new LinePiece(At(t0), At(t1), t0, t1));
            }
            return pieces;
        }

        internal override void Transform(Matrix3d m)
        {
            var minorEnd = (Center + MinorAxis).TransformBy(m);
            var major = MajorAxis.TransformBy(m);
            Center = Center.TransformBy(m);
            Normal = Normal.TransformBy(m).GetNormal();
            MajorAxis = major;
            RadiusRatio = Center.DistanceTo(minorEnd) / major.Length;
        }
    }

    public class Spline : Curve
    {
        private List<Point3d> _control = new List<Point3d>();
        private List<Point3d> _fit = new List<Point3d>();

        public Spline() { }
        public Spline(Point3dCollection fitPoints, int order, double fitTolerance) { _fit.AddRange(fitPoints.Cast<Point3d>()); Degree = Math.Max(1, order - 1); }
        public Spline(Point3dCollection point, Vector3d startTangent, Vector3d endTangent, int order, double fitTolerance) : this(point, order, fitTolerance) { }

        public int Degree { get; set; } = 3;
        public int NumControlPoints => _control.Count > 0 ? _control.Count : _fit.Count;
        public int NumFitPoints => _fit.Count;
        public bool HasFitData => _fit.Count > 0;
        public Point3d GetControlPointAt(int index) => _control.Count > 0 ? _control[index] : _fit[index];
        public void SetControlPointAt(int index, Point3d point) { if (_control.Count > 0) _control[index] = point; else _fit[index] = point; }
        public Point3d GetFitPointAt(int index) => _fit[index];
        public void SetFitPointAt(int index, Point3d point) => _fit[index] = point;
        public void InsertFitPointAt(int index, Point3d point) => _fit.Insert(index, point);
        public override bool Closed { get; set; }

        /// <summary>The stand-in draws a spline through its fit points (or its control points) as straight runs.</summary>
        private List<Point3d> Through => _fit.Count > 0 ? _fit : _control;

        internal override IList<Piece> Pieces()
        {
            var pts = Through.ToList();
            if (Closed && pts.Count > 1) pts.Add(pts[0]);
            var pieces = new List<Piece>();
            for (int i = 0; i + 1 < pts.Count; i++) pieces.Add(new LinePiece(pts[i], pts[i + 1], i, i + 1));
            if (pieces.Count == 0 && pts.Count == 1) pieces.Add(new LinePiece(pts[0], pts[0], 0, 0));
            return pieces;
        }

        internal override void Transform(Matrix3d m)
        {
            _control = _control.Select(p => p.TransformBy(m)).ToList();
            _fit = _fit.Select(p => p.TransformBy(m)).ToList();
        }

        /// <summary>Adds a knot at the parameter; the stand-in's spline runs through its points, so a point is added there.</summary>
        public void InsertKnot(double param)
        {
            var p = GetPointAtParameter(param);
            var list = _fit.Count > 0 ? _fit : _control;
            list.Insert(Math.Min(list.Count, (int)Math.Floor(param) + 1), p);
        }

        public NurbCurve3dData NurbsData => new NurbCurve3dData(Degree, false, Closed, false, Through, Enumerable.Range(0, Through.Count + Degree + 1).Select(i => (double)i).ToList(), new List<double>());

        public Curve ToPolyline() => ToPolyline(false, true);

        public Curve ToPolyline(bool convertAsArcs, bool flat) => Polyline.FromPieces(Pieces(), Vector3d.ZAxis, Closed);

        protected override void DeepCopyFields()
        {
            base.DeepCopyFields();
            _control = new List<Point3d>(_control);
            _fit = new List<Point3d>(_fit);
        }
    }
}

namespace Autodesk.AutoCAD.DatabaseServices
{
    /// <summary>A spline's NURBS data: degree, flags, control points, knots and weights.</summary>
    public class NurbCurve3dData
    {
        private readonly List<Point3d> _points;
        private readonly List<double> _knots, _weights;

        internal NurbCurve3dData(int degree, bool rational, bool closed, bool periodic, List<Point3d> points, List<double> knots, List<double> weights)
        {
            Degree = degree; Rational = rational; Closed = closed; Periodic = periodic;
            _points = new List<Point3d>(points); _knots = knots; _weights = weights;
        }

        public int Degree { get; }
        public bool Rational { get; }
        public bool Closed { get; }
        public bool Periodic { get; }
        public Point3dCollection GetControlPoints() => new Point3dCollection(_points.ToArray());
        public DoubleCollection GetKnots() => new DoubleCollection(_knots.ToArray());
        public DoubleCollection GetWeights() => new DoubleCollection(_weights.ToArray());
    }
}
