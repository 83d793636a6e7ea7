// Stand-in for AutoCAD's 2D curves (Curve2d, LineSegment2d, CircularArc2d, EllipticalArc2d), as the
// edges of a hatch loop.
using System;

namespace Autodesk.AutoCAD.Geometry
{
    public abstract class Curve2d
    {
        public abstract Point2d StartPoint { get; }
        public abstract Point2d EndPoint { get; }

        /// <summary>Point at a fraction 0..1 along the curve.</summary>
        internal abstract Point2d At(double t);

        /// <summary>Evenly spaced points from start to end, both included.</summary>
        public Point2d[] GetSamplePoints(int numSample)
        {
            var n = Math.Max(2, numSample);
            var r = new Point2d[n];
            for (int i = 0; i < n; i++) r[i] = At(i / (double)(n - 1));
            return r;
        }
    }

    public class LineSegment2d : Curve2d
    {
        public LineSegment2d(Point2d start, Point2d end) { Start = start; End = end; }

        private Point2d Start { get; }
        private Point2d End { get; }
        public override Point2d StartPoint => Start;
        public override Point2d EndPoint => End;
        public double Length => Start.GetDistanceTo(End);
        public Point2d MidPoint => At(0.5);
        internal override Point2d At(double t) => Start + (End - Start) * t;
    }

    public class CircularArc2d : Curve2d
    {
        public CircularArc2d(Point2d center, double radius, double startAngle, double endAngle, Vector2d referenceVector, bool isClockWise)
        {
            Center = center;
            Radius = radius;
            StartAngle = startAngle;
            EndAngle = endAngle;
            ReferenceAngle = referenceVector.Angle;
            IsClockWise = isClockWise;
        }

        public Point2d Center { get; }
        public double Radius { get; }
        public double StartAngle { get; }
        public double EndAngle { get; }
        public bool IsClockWise { get; }
        private double ReferenceAngle { get; }
        public override Point2d StartPoint => At(0);
        public override Point2d EndPoint => At(1);

        internal override Point2d At(double t)
        {
            var sweep = EndAngle - StartAngle;
            var a = ReferenceAngle + (IsClockWise ? -1 : 1) * (StartAngle + sweep * t);
            return new Point2d(Center.X + Radius * Math.Cos(a), Center.Y + Radius * Math.Sin(a));
        }
    }

    public class EllipticalArc2d : Curve2d
    {
        public EllipticalArc2d(Point2d center, Vector2d majorAxis, Vector2d minorAxis, double majorRadius, double minorRadius,
            double startAngle, double endAngle)
        {
            Center = center;
            MajorAxis = majorAxis.GetNormal();
            MinorAxis = minorAxis.GetNormal();
            MajorRadius = majorRadius;
            MinorRadius = minorRadius;
            StartAngle = startAngle;
            EndAngle = endAngle;
        }

        public Point2d Center { get; }
        public Vector2d MajorAxis { get; }
        public Vector2d MinorAxis { get; }
        public double MajorRadius { get; }
        public double MinorRadius { get; }
        public double StartAngle { get; }
        public double EndAngle { get; }
        public override Point2d StartPoint => At(0);
        public override Point2d EndPoint => At(1);

        internal override Point2d At(double t)
        {
            var a = StartAngle + (EndAngle - StartAngle) * t;
            return Center + MajorAxis * (MajorRadius * Math.Cos(a)) + MinorAxis * (MinorRadius * Math.Sin(a));
        }
    }
}
