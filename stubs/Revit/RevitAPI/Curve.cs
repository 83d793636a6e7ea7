// Stand-in for Revit's Curve and Line with curve intersection, in both forms that Revit versions
// offer (the out IntersectionResultArray one and the CurveIntersectResult one).
using System;
using System.Collections.Generic;

namespace Autodesk.Revit.DB
{
    public enum SetComparisonResult { LeftEmpty = 2, RightEmpty = 4, BothEmpty = 6, Subset = 8, Superset = 16, Overlap = 32, Disjoint = 64, Equal = 128 }

    public enum CurveIntersectResultOption { Simple, Detailed }

    public abstract class Curve : GeometryObject
    {
        public abstract bool IsBound { get; }
        public abstract double Length { get; }
        public abstract XYZ GetEndPoint(int index);
        public abstract XYZ Evaluate(double parameter, bool normalized);

        /// <summary>The geometry reference, set on curves read from an element with ComputeReferences.</summary>
        public Reference Reference { get; internal set; }

        public SetComparisonResult Intersect(Curve curve, out IntersectionResultArray resultArray)
        {
            SetComparisonResult result = Compare(curve, out List<XYZ> points);
            resultArray = null;
            if (points.Count > 0)
            {
                resultArray = new IntersectionResultArray();
                foreach (XYZ point in points) resultArray.Append(new IntersectionResult { XYZPoint = point });
            }
            return result;
        }

        public CurveIntersectResult Intersect(Curve curve, CurveIntersectResultOption resultOption)
        {
            SetComparisonResult result = Compare(curve, out List<XYZ> points);
            var overlaps = new List<CurveOverlapPoint>();
            if (resultOption == CurveIntersectResultOption.Detailed)
            {
                foreach (XYZ point in points) overlaps.Add(new CurveOverlapPoint(point));
            }
            return new CurveIntersectResult(result, overlaps);
        }

        internal abstract SetComparisonResult Compare(Curve other, out List<XYZ> points);

        public double ApproximateLength => Length;

        /// <summary>
        /// Project, ComputeDerivatives and CreateOffset work only on a Line in this stub and throw
        /// NotSupportedException for any other curve, unlike Revit, which provides them for every
        /// curve type.
        /// </summary>
        private Line AsLine => this as Line ?? throw new NotSupportedException("The stand-in has lines only.");

        /// <summary>The nearest point of the curve, with its parameter along it and its distance.</summary>
        public IntersectionResult Project(XYZ point)
        {
            Line line = AsLine;
            double along = line.Project(point);
            if (line.IsBound) along = Math.Max(0, Math.Min(line.Length, along));
            XYZ nearest = line.Evaluate(along, false);
            return new IntersectionResult { XYZPoint = nearest, Parameter = along, Distance = nearest.DistanceTo(point) };
        }

        /// <summary>The point at the parameter, with the first derivative (for a line, its direction times length) as BasisX.</summary>
        public Transform ComputeDerivatives(double parameter, bool normalized)
        {
            Line line = AsLine;
            return new Transform(line.Evaluate(parameter, normalized), line.Direction.Multiply(line.IsBound ? line.Length : 1), XYZ.Zero, XYZ.Zero);
        }

        public IList<XYZ> Tessellate() => new List<XYZ> { GetEndPoint(0), GetEndPoint(1) };

        /// <summary>The curve moved sideways by the distance, in the plane normal to the reference vector.</summary>
        public Curve CreateOffset(double offsetDist, XYZ referenceVector) =>
            AsLine.Moved(referenceVector.CrossProduct(AsLine.Direction).Normalize().Multiply(offsetDist));
    }

    public class Line : Curve
    {
        internal const double Tolerance = 1e-6;
        private readonly bool bound;
        private readonly double length;

        private Line(XYZ origin, XYZ direction, bool bound, double length)
        {
            Origin = origin;
            Direction = direction.Normalize();
            this.bound = bound;
            this.length = length;
        }

        public static Line CreateBound(XYZ endpoint1, XYZ endpoint2)
        {
            double length = endpoint1.DistanceTo(endpoint2);
            if (length < Tolerance) throw new Exceptions.ArgumentsInconsistentException("Curve length is too small.");
            return new Line(endpoint1, endpoint2.Subtract(endpoint1), true, length);
        }

        public static Line CreateUnbound(XYZ origin, XYZ direction) => new Line(origin, direction, false, double.PositiveInfinity);

        public XYZ Origin { get; }
        public XYZ Direction { get; }
        public override bool IsBound => bound;
        public override double Length => length;

        public override XYZ GetEndPoint(int index)
        {
            if (!bound) throw new Exceptions.InvalidOperationException("The curve is unbound.");
            return index == 0 ? Origin : Origin.Add(Direction.Multiply(length));
        }

        public override XYZ Evaluate(double parameter, bool normalized) =>
            Origin.Add(Direction.Multiply(normalized ? parameter * length : parameter));

        internal Line Moved(XYZ translation) => bound
            ? CreateBound(GetEndPoint(0).Add(translation), GetEndPoint(1).Add(translation))
            : CreateUnbound(Origin.Add(translation), Direction);

        /// <summary>Where along this line (from its origin) a point projects.</summary>
        internal double Project(XYZ point) => point.Subtract(Origin).DotProduct(Direction);

        internal override SetComparisonResult Compare(Curve other, out List<XYZ> points)
        {
            points = new List<XYZ>();
            // This stub intersects lines only and throws for any other curve, unlike Revit, which
            // also intersects arcs and other curve types.
            if (other is not Line line) throw new NotSupportedException("The stand-in intersects lines only.");
            double min1 = bound ? 0 : double.NegativeInfinity, max1 = bound ? length : double.PositiveInfinity;
            double cos = Direction.DotProduct(line.Direction);
            XYZ between = Origin.Subtract(line.Origin);
            if (1 - Math.Abs(cos) < 1e-12)
            {
                // Parallel: apart, or on one line, where the overlap of the two ranges decides.
                if (between.Subtract(line.Direction.Multiply(between.DotProduct(line.Direction))).GetLength() > Tolerance)
                    return SetComparisonResult.Disjoint;
                double a = line.bound ? Project(line.GetEndPoint(0)) : double.NegativeInfinity;
                double b = line.bound ? Project(line.GetEndPoint(1)) : double.PositiveInfinity;
                double min2 = Math.Min(a, b), max2 = Math.Max(a, b);
                double low = Math.Max(min1, min2), high = Math.Min(max1, max2);
                if (low > high + Tolerance) return SetComparisonResult.Disjoint;
                bool sameStart = SameEnd(min1, min2), sameEnd = SameEnd(max1, max2);
                if (sameStart && sameEnd) return SetComparisonResult.Equal;
                if (high - low <= Tolerance)
                {
                    points.Add(Evaluate(low, false));
                    return SetComparisonResult.Overlap;
                }
                if (min1 >= min2 - Tolerance && max1 <= max2 + Tolerance) return SetComparisonResult.Subset;
                if (min2 >= min1 - Tolerance && max2 <= max1 + Tolerance) return SetComparisonResult.Superset;
                points.Add(Evaluate(low, false));
                points.Add(Evaluate(high, false));
                return SetComparisonResult.Overlap;
            }

            // Closest points of the two lines; they meet where those points coincide.
            double d = Direction.DotProduct(between), e = line.Direction.DotProduct(between);
            double denominator = 1 - cos * cos;
            double s = (cos * e - d) / denominator;
            double t = (e - cos * d) / denominator;
            XYZ p = Evaluate(s, false), q = line.Evaluate(t, false);
            if (p.DistanceTo(q) > Tolerance) return SetComparisonResult.Disjoint;
            if (s < min1 - Tolerance || s > max1 + Tolerance) return SetComparisonResult.Disjoint;
            if (line.bound && (t < -Tolerance || t > line.length + Tolerance)) return SetComparisonResult.Disjoint;
            points.Add(p);
            return SetComparisonResult.Overlap;
        }

        private static bool SameEnd(double a, double b) => a == b || Math.Abs(a - b) <= Tolerance;
    }

    public class IntersectionResult
    {
        public XYZ XYZPoint { get; internal set; }
        public double Parameter { get; internal set; }
        public double Distance { get; internal set; }
    }

    public class IntersectionResultArray
    {
        private readonly List<IntersectionResult> results = new List<IntersectionResult>();

        public int Size => results.Count;
        public IntersectionResult this[int index] => results[index];
        internal void Append(IntersectionResult result) => results.Add(result);
    }

    public class CurveIntersectResult : IDisposable
    {
        private readonly IList<CurveOverlapPoint> overlaps;

        internal CurveIntersectResult(SetComparisonResult result, IList<CurveOverlapPoint> overlaps)
        {
            Result = result;
            this.overlaps = overlaps;
        }

        public SetComparisonResult Result { get; }
        public IList<CurveOverlapPoint> GetOverlaps() => overlaps;
        /// <summary>
        /// Dispose does nothing in this stub, unlike Revit, where it frees the native object behind
        /// the result.
        /// </summary>
        public void Dispose() { }
    }

    public class CurveOverlapPoint : IDisposable
    {
        internal CurveOverlapPoint(XYZ point) { Point = point; }

        public XYZ Point { get; }
        public void Dispose() { }
    }
}
