/*
 * Models a 3D line segment with a diameter and finds points along it. A point can be placed at a
 * fraction of the length from either end, pushed 0.5 further and clamped to the far end, or
 * shifted sideways by a fixed axis vector. GetDistData picks which endpoint pairing between two
 * lines lies closest. Start and End are public fields, so Direction and Length are recomputed on
 * every read.
 */
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
namespace vList.Managers
{

    internal class BasicLine
    {
        public Vector3 Start;
        public Vector3 End;

        public double Diameter;
        public BasicLine(Vector3 start, Vector3 end, double diameter)
        {
            Start = start;
            End = end;
            Diameter = diameter;
        }
        public Vector3 Direction { get { return Vector3.Normalize(End - Start); } }
        public Vector3 ReverseDirection { get { return Vector3.Normalize(Start - End); } }
        public double Length { get { return DistanceTo(Start, End); } }
        public enum DISTDATA
        {
            CS_NS, CE_NS, CE_NE, CS_NE
        }

        /// <summary>
        /// Computes the four endpoint distances to next and returns the tag of the smallest.
        /// OrderBy is stable, so on a tie the earlier array entry wins. For example, when End
        /// touches next.Start the CE_NS distance is 0 and CE_NS is returned.
        /// </summary>
        public DISTDATA GetDistData (BasicLine next)
        {
           return new KeyValuePair<double, DISTDATA>[] {
                new KeyValuePair<double, DISTDATA>(DistanceTo(Start, next.Start) , DISTDATA.CS_NS),
                new KeyValuePair<double, DISTDATA>(DistanceTo(End, next.Start) , DISTDATA.CE_NS),
                new KeyValuePair<double, DISTDATA>(DistanceTo(Start, next.End) , DISTDATA.CS_NE),
                new KeyValuePair<double, DISTDATA>(DistanceTo(End, next.End) , DISTDATA.CE_NE),
            }.OrderBy(item => item.Key).First().Value;
        }
        private double DistanceTo(Vector3 s, Vector3 e)
        {
            return System.Math.Sqrt(System.Math.Pow(e.X - s.X, 2) + System.Math.Pow(e.Z - s.Z, 2) + System.Math.Pow(e.Y - s.Y, 2));
        }

        /// <summary>
        /// The offset is +Z by default, but +X when Z dominates both X and Y in the direction, so a
        /// near-vertical line is shifted sideways rather than along itself. For example, direction
        /// (0,0,1) with offsetDistance 2 adds (2,0,0).
        /// </summary>
        public Vector3 OffsetPointAt(float scale, bool start = true, float offsetDistance = 1)
        {
            
            Vector3 dir = start == true ? (Direction) : (ReverseDirection);
            Vector3 offsetVec = new Vector3(0, 0, 1);

            if (System.Math.Abs(dir.Z) > System.Math.Abs(dir.X) && System.Math.Abs(dir.Z) > System.Math.Abs(dir.Y))
            {
                offsetVec = new Vector3(1, 0, 0);
            }
           return PointAt(scale, start) + offsetVec * offsetDistance;
        }

        public Vector3 PointAt(float scale, bool start = true)
        {
            // A scale outside 0..1 falls back to 0, which gives Start, or End when start is false.
            // With start false the fraction is measured from End towards Start.
            float usedScale = 0;
            if (scale >=0 && scale <= 1)
            {
                usedScale = scale;
            }
            Vector3 dir = start == true ? (Direction) : (ReverseDirection);
            double distance = DistanceTo(Start, End);
            double targetDistance = distance * usedScale;
            if (start == true)
            {
                return Start + dir * (float)targetDistance;
            }
            else
            {
                return End + dir * (float)targetDistance;
            }
        }

        public Vector3 EndPointAt(float scale, bool start = true)
        {
            float usedScale = 0;
            if (scale >= 0 && scale <= 1)
            {
                usedScale = scale;
            }
            Vector3 dir = start == true ? (Direction) : (ReverseDirection);
            double distance = DistanceTo(Start, End);
            double targetDistance = distance * usedScale;
            // Moves the point 0.5 further but never past the far end. On a length-3 line, scale
            // 0.5 gives 2.0, while scale 0.9 gives 3.2, which is clamped to 3.0.
            if ((targetDistance + 0.5) > distance)
            {
                targetDistance = distance;
            }
            else
            {
                targetDistance = targetDistance + 0.5;
            }
            
            if (start == true)
            {
                return Start + dir * (float)targetDistance;
            }
            else
            {
                return End + dir * (float)targetDistance;
            }
        }
    }
}
