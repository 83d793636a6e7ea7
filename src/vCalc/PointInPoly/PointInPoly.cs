namespace PointInPoly
{
    using Autodesk.Revit.DB;
    using System.Collections.Generic;
    using System.Linq;

    /// <summary>
    /// 2D view of a point list. It keeps X and Y as U and V and drops Z.
    /// </summary>
    public class UVArray
    {
        private List<UV> arrayPoints;

        public UVArray(List<XYZ> XYZArray)
        {
            arrayPoints = new List<UV>();

            foreach (XYZ p in XYZArray)
            {
                this.arrayPoints.Add(new UV(p.X, p.Y));
            }
        }

        public UV this[int i]
        {
            get { return this.arrayPoints[i]; }
        }

        public int Size
        {
            get { return this.arrayPoints.Count; }
        }
    }

    /// <summary>
    /// Point-in-polygon test by winding number. It counts quarter turns of the polygon around the
    /// point.
    /// </summary>
    public class PointInPoly
    {
        /// <summary>
        /// Quadrant of a vertex around p: 0 up-right, 1 up-left, 2 down-left, 3 down-right. Equal U
        /// counts as left and equal V counts as down, so no vertex lands between quadrants.
        /// </summary>
        private static int GetQuadrant(UV vertex, UV p)
        {
            if (vertex.U > p.U)
            {
                return (vertex.V > p.V) ? 0 : 3;
            }
            else
            {
                return (vertex.V > p.V) ? 1 : 2;
            }
        }

        // Returns X-intercept of line through points P and Q with a
        // horizontal line at height Y. The two points must not have the
        // same y-coordinate.
        private static double X_intercept(UV p, UV q, double y)
        {
            return q.U - (q.V - y) * ((p.U - q.U) / (p.V - q.V));
        }

        /// <summary>
        /// Turns a raw quadrant difference into a signed quarter-turn count. A step of 3 is really
        /// one step the other way across the 3/0 boundary, e.g. 0 to 3 gives -1.
        /// </summary>
        private static void AdjustDelta(ref int delta, UV vertex, UV next_vertex, UV p)
        {
            switch (delta)
            {
                case 3:
                    delta = -1;
                    break;
                case -3:
                    delta = 1;
                    break;
                // A jump of two quadrants is ambiguous. The crossing side decides the sign, and
                // both vertices then lie on opposite sides of the horizontal, so the intercept
                // never divides by zero.
                case 2:
                case -2:
                    // If the edge from vertex to next_vertex crosses the
                    // horizontal line through p to the right of p, then
                    // we want to reverse the sign of delta.
                    if (X_intercept(vertex, next_vertex, p.V) > p.U)
                    {
                        delta = -delta;
                    }
                    break;
            }
        }

        // Determine if a given UV is inside a polygon.
        public static bool PolygonContains(UVArray polygon, UV point)
        {
            // This algorithm is designed to work for both clockwise or
            // counter-clockwise wound arrays.

            // CAUTION: May sometimes mis-report as being on the border or outside
            // of the polygon, for points that are actually very, very close to the
            // border. Robust to handling duplicate vertices in a polygon.

            // To begin, take the quadrant of the first vertex.
            int prev_quadrant = GetQuadrant(polygon[0], point);
            // One full loop around the point adds up to +4 or -4 depending on winding. Outside
            // points sum to 0.
            int total_rotation = 0;

            for (int i = 0, size = polygon.Size; i < size; i++)
            {
                // Get the next polygon vertex, wrapping around to the first vertex if needed.
                UV vertex = polygon[i];
                UV next_vertex = (i + 1 < size) ? polygon[i + 1] : polygon[0];

                // Check the quadrant of the next vertex relative to the current point.
                int quadrant = GetQuadrant(next_vertex, point);
                int delta = quadrant - prev_quadrant;
                AdjustDelta(ref delta, vertex, next_vertex, point);

                total_rotation += delta;
                prev_quadrant = quadrant;
            }
            // Only one net loop counts as inside. A self-overlapping polygon winding twice, total
            // 8, reports outside.
            return (total_rotation == 4 || total_rotation == -4);
        }
    }
}
