/*
 * Geometric helpers for pipes and taps. PipeAttributes precomputes a pipe's direction, endpoints,
 * length, slope angle, perpendicular vectors, radius and tap routing preference from its location
 * line. GetReferenceCenterline searches the pipe's geometry for a referenceable line matching that
 * location line, trying the active view before model-wide geometry, with IsSameCenterline deciding
 * the match. The remaining methods give a direction relative to a connector and the point where a
 * tap meets a pipe.
 */
using System;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Plumbing;

namespace FenmeRia
{
    public class PipeUtils
    {

        public class PipeAttributes
        {
            public XYZ pipe_direction;
            public XYZ pipe_origin;
            public XYZ pipe_end;
            public XYZ normal_direction;
            public double old_length;
            public XYZ test_negative;
            public double max_length;
            public double min_length;
            public XYZ inter_flip;
            public XYZ flat_inter_flip;
            public double angle;
            public bool use_taps;
            public double radius;

            public PipeAttributes(Pipe pipe)
            {
                // Casts assume a line-based pipe location and throw InvalidCastException
                // otherwise.
                Line line = (Line)((LocationCurve)pipe.Location).Curve;
                pipe_direction = line.Direction;
                // Normalized parameters 0 and 1 give the start and end points of the line.
                pipe_origin = line.Evaluate(0.0, true);
                pipe_end = line.Evaluate(1.0, true);
                normal_direction = ConnectorUtilities.getConnectorNormalDirection(pipe);
                old_length = pipe_origin.DistanceTo(pipe_end);
                // A point 1/12 unit behind the start, against the pipe direction.
                test_negative = pipe_origin.Add(pipe_direction.Multiply(-(1.0 / 12.0)));
                // Rotates the direction by 90 degrees in plan, e.g. (1,0,0) becomes (0,1,0);
                // inter_flip below does the same but copies Z unchanged.
                flat_inter_flip = new XYZ(pipe_direction.Y * -1, pipe_direction.X, 0);
                inter_flip = new XYZ(pipe_direction.Y * -1, pipe_direction.X, pipe_direction.Z);
                radius = pipe.Diameter / 2;

                // The angle is set only when end heights differ by more than 0.01 and otherwise
                // stays 0; a rise of 3 over length 5 gives asin(0.6) ≈ 0.6435, negated to −0.6435
                // because the end is higher.
                if (Math.Abs(pipe_end.Z - pipe_origin.Z) > 0.01)
                {
                    double hypotenuse = pipe_origin.DistanceTo(pipe_end);
                    double offset_z = pipe_end.Z - pipe_origin.Z;

                    angle = Math.Asin(Math.Abs(offset_z) / hypotenuse);
                    if (offset_z > 0)
                    {
                        angle = angle * -1.0;
                    }
                }

                PipeType ptype = pipe.PipeType;
                // use_taps is true only when the routing preference's junction type is Tap.
                if (ptype.RoutingPreferenceManager.PreferredJunctionType == PreferredJunctionType.Tap)
                {
                    use_taps = true;
                }
            }
        }

        /// <summary>
        /// Returns a referenceable completed centerline line.
        /// </summary>
        public static Line GetReferenceCenterline(Element pipe)
        {
            var locationCurve = pipe.Location as LocationCurve;
            // Pipes whose location is not a line have no centerline result.
            if (locationCurve?.Curve is not Line centerline) return null;
            // View-specific geometry first; a model-wide reference is then the fallback.
            if (pipe.Document.ActiveView is View activeView)
            {
                // IncludeNonVisibleObjects is set so centerline lines hidden in the view are still
                // returned.
                Line viewSpecific = FindReferenceCenterline(pipe, centerline, new Options { ComputeReferences = true, IncludeNonVisibleObjects = true, View = activeView });
                if (viewSpecific is not null) return viewSpecific;
            }
            return FindReferenceCenterline(pipe, centerline, new Options { ComputeReferences = true, IncludeNonVisibleObjects = true });
        }

        private static Line FindReferenceCenterline(Element pipe, Line centerline, Options options)
        {
            GeometryElement geometry = pipe.get_Geometry(options);
            if (geometry is null) return null;
            foreach (GeometryObject geometryObject in geometry)
            {
                // Only a referenceable line coinciding with the pipe's centerline qualifies.
                if (geometryObject is Line line && line.Reference is not null &&
                    IsSameCenterline(centerline, line))
                {
                    // The first matching line is returned; geometry order decides between
                    // duplicates.
                    return line;
                }
            }
            return null;
        }

        internal static bool IsSameCenterline(Line first, Line second)
        {
            // Null or unbound lines never match.
            if (first is null || second is null || !first.IsBound || !second.IsBound) return false;
            XYZ a = first.GetEndPoint(0);
            XYZ b = first.GetEndPoint(1);
            // Endpoints must coincide within 0.000001 in the same or reversed order, so a line
            // from (0,0,0) to (5,0,0) matches one from (5,0,0) to (0,0,0).
            return (a.DistanceTo(second.GetEndPoint(0)) <= 0.000001 && b.DistanceTo(second.GetEndPoint(1)) <= 0.000001) ||
                   (a.DistanceTo(second.GetEndPoint(1)) <= 0.000001 && b.DistanceTo(second.GetEndPoint(0)) <= 0.000001);
        }

        public static XYZ GetContiguousPipeDirection(Connector c, Pipe p)
        {
            Line pipeLine = (Line)((LocationCurve)p.Location).Curve;
            XYZ pipeOrigin = pipeLine.Evaluate(0.0, true);
            XYZ pipeEnd = pipeLine.Evaluate(1.0, true);
            XYZ dir = pipeLine.Direction;
            XYZ connectorOrigin = c.Origin;
            // The line direction is returned when the connector is nearer the start, otherwise its
            // negation, so the result points from the connector's end into the pipe.
            if (connectorOrigin.DistanceTo(pipeOrigin) < connectorOrigin.DistanceTo(pipeEnd))
            {
                return dir;
            }
            else
            {
                return dir.Negate();
            }
        }

        public static XYZ GetContiguousPipeDirection(Connector c, XYZ dir_point)
        {
            // Unit vector from the connector toward dir_point.
            return c.Origin.Subtract(dir_point).Normalize().Negate();
        }

        public static XYZ GetRealTapLocation(Element e)
        {
            // Elements that are not taps get null.
            if (!ElementTypeUtils.isTap(e)) return null;

            ConnectorSetIterator csi = ConnectorUtilities.getConnectorSetIterator(e, false);

            while (csi.MoveNext())
            {
                Connector connector = ConnectorUtilities.getNextConnector((Connector)csi.Current);

                if (connector is not null)
                {
                    // Returns the origin of the first neighbouring connector owned by a pipe with
                    // connector type Curve.
                    if (ElementTypeUtils.isPipe(connector.Owner) && connector.ConnectorType == ConnectorType.Curve)
                    {
                        return connector.Origin;
                    }
                }

            }
            // Without such a connector, the tap's own point location is used.
            return (e.Location as LocationPoint).Point;
        }
    }
}
