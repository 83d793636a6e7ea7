/*
 * Works out, once in the PipeAttributes constructor, the direction, endpoints, plan
 * perpendiculars, slope angle, radius and junction preference of a straight pipe, and exposes them
 * as public fields.
 */
using System;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Plumbing;
using Autodesk.Revit.DB.Architecture;
using ConnectorUtilities = FenmeRia.ConnectorUtilities;

namespace RevitUtilsNameSpace
{
    internal class PipeUtils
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
                // The location curve is cast to Line, so the pipe must be straight; Evaluate at
                // normalized parameters 0 and 1 gives its start and end.
                Line pipe_line = (Line)((LocationCurve)pipe.Location).Curve;
                pipe_direction = pipe_line.Direction;
                pipe_origin = pipe_line.Evaluate(0, true);
                pipe_end = pipe_line.Evaluate(1, true);
                normal_direction = ConnectorUtilities.getConnectorNormalDirection(pipe);

                old_length = pipe_origin.DistanceTo(pipe_end);
                // A point 1/12 of a unit behind the origin, opposite pipe_direction; in Revit's
                // internal unit of feet that is one inch.
                test_negative = pipe_origin.Add(pipe_direction.Multiply(-1.0 / 12.0));

                // Direction turned 90° counterclockwise in plan, so (1,0,0) becomes (0,1,0);
                // inter_flip keeps the original Z.
                flat_inter_flip = new XYZ(pipe_direction.Y * -1, pipe_direction.X, 0);
                inter_flip = new XYZ(pipe_direction.Y * -1, pipe_direction.X, pipe_direction.Z);

                this.radius = pipe.Diameter / 2.0;

                // Slope is computed only for a rise or fall over 0.01. For example, length 10 with
                // the end 5 higher gives asin(0.5) ≈ 0.524, negated to −0.524 because the end is
                // higher. Flatter pipes keep angle 0.
                if (Math.Abs(pipe_end.Z - pipe_origin.Z) > 0.01)
                {
                    double totalLength = pipe_origin.DistanceTo(pipe_end);
                    double diff = pipe_end.Z - pipe_origin.Z;
                    this.angle = Math.Asin(Math.Abs(diff) / totalLength);
                    if (diff > 0) { this.angle *= -1; }
                }

                if (pipe.PipeType.RoutingPreferenceManager.PreferredJunctionType == PreferredJunctionType.Tap) { this.use_taps = true; }
            }
        }
    }
}
