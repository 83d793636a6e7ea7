/*
 * Works on plain vertex lists and coordinate pairs for plan-view polylines, with no drawing
 * objects involved. The sign helpers turn the z direction of a plan normal into a ±1 factor that
 * mirrors x, bulge and elevation between world and OCS terms; because the factor is ±1, applying
 * the same mirror twice gives back the original values. Join relies on Reverse to orient both
 * inputs so that the matched ends meet. It uses the private distance D both to choose those ends
 * and to test for closing. Every method builds new lists and leaves its inputs untouched.
 */
namespace DraneVik.Plugin.Features.Survey.Logic;

/// <summary>
/// Shared vertex for LwPolyline / Polyline2d: planar coordinate pair, the bulge
/// value of the segment STARTING at that vertex (0 = straight segment to the
/// next vertex, non-zero = arc), and per-vertex widths.
/// </summary>
public readonly record struct PlanVertex(double X, double Y, double Bulge = 0, double StartWidth = 0, double EndWidth = 0);

/// <summary>
/// Pure math for plan-orientation polyline editing: normal check, vertex
/// reversal with correct bulge re-association, and "join at nearest endpoint".
/// No Autodesk.AutoCAD references.
/// </summary>
public static class PlanPolyline
{
    /// <summary>True iff (nx,ny,nz) is a plan normal: after normalizing, the x and y
    /// components are both below 1e-9 in magnitude.</summary>
    public static bool IsPlanNormal(double nx, double ny, double nz)
    {
        double len = Math.Sqrt(nx * nx + ny * ny + nz * nz);
        // A zero or near-zero vector has no direction, so it is rejected before the division;
        // (0,0,-2) instead normalizes to (0,0,-1) and passes.
        if (len < 1e-12) return false;
        return Math.Abs(nx / len) < 1e-9 && Math.Abs(ny / len) < 1e-9;
    }

    /// <summary>-1 for nz &lt; 0, otherwise +1 (nz is +-1 plan normal).</summary>
    public static double Sign(double nz) => nz < 0 ? -1 : 1;

    /// <summary>World (x,y) -> OCS vertex coordinate pair: (sign*x, y).</summary>
    public static (double X, double Y) ToOcs(double x, double y, double sign) => (sign * x, y);

    /// <summary>OCS vertex coordinate pair -> world pair: (sign*x, y).</summary>
    public static (double X, double Y) ToWorld(double x, double y, double sign) => (sign * x, y);

    /// <summary>Bulge Y-mirror: bulge -> sign*bulge, so a stored signed bulge and a flipped OCS bulge agree.</summary>
    public static double Bulge(double bulge, double sign) => sign * bulge;

    /// <summary>Elevation: sign*elevation.</summary>
    public static double Elevation(double value, double sign) => sign * value;

    /// <summary>
    /// Reverse a vertex list so traversal direction flips while the polyline's
    /// visual shape stays identical. After reversal, bulge i belongs to segment
    /// i->i+1: b'_i = -b_(n-2-i) (sign negation for the new direction), with that
    /// segment's widths swapped. The last new vertex gets bulge 0 and the
    /// preceding end width as both of its widths.
    /// </summary>
    public static List<PlanVertex> Reverse(IReadOnlyList<PlanVertex> v)
    {
        // For v0,v1,v2 the result is v2 carrying -v1.Bulge with v1's widths swapped, then v1
        // carrying -v0.Bulge with v0's widths swapped, then v0 with bulge 0 and v0.StartWidth as
        // both widths; v2's own bulge and widths are not carried over, and an empty list gives an
        // empty result.
        int n = v.Count;
        var r = new List<PlanVertex>(n);
        for (int i = 0; i < n; i++)
        {
            var src = v[n - 1 - i];
            if (i < n - 1)
            {
                // New bulge i (segment new_i -> new_{i+1}) = -(old bulge on the
                // same visual segment) = -v[n-2-i].Bulge. Widths just swap.
                var seg = v[n - 2 - i];
                r.Add(new PlanVertex(src.X, src.Y, -seg.Bulge, seg.EndWidth, seg.StartWidth));
            }
            else
            {
                // Last new vertex: no segment after it, bulge 0; both widths from the preceding end width.
                double w = n >= 2 ? r[i - 1].EndWidth : src.StartWidth;
                // A one-vertex list never enters the other branch, so r is still empty and the
                // vertex's own start width is used instead.
                r.Add(new PlanVertex(src.X, src.Y, 0, w, w));
            }
        }
        return r;
    }

    /// <summary>
    /// "Join at nearest endpoint" stitching: of the A.end-B.start, A.end-B.end,
    /// A.start-B.start and A.start-B.end combos, pick the nearest (distance on
    /// stored planar X/Y). A is reversed when the match is on its start, B when
    /// the match is on its end, so the result runs A then B. When the gap is
    /// below 1e-6, B's duplicated entry vertex is dropped and its bulge/width
    /// pair moves onto A's last vertex; otherwise a straight gap segment joins
    /// A's last vertex to B's first. When the result has more than 3 vertices
    /// and its ends meet within 1e-6, the last vertex is removed and the result
    /// is reported as closed.
    /// </summary>
    public static (List<PlanVertex> Vertices, double Gap, bool Closed) Join(
        IReadOnlyList<PlanVertex> a, IReadOnlyList<PlanVertex> b)
    {
        // An empty side returns a copy of the other with gap 0 and skips both orientation and the
        // closing test, so no ring is reported in that case.
        if (a.Count == 0) return (b.ToList(), 0, false);
        if (b.Count == 0) return (a.ToList(), 0, false);

        // Endpoint orientation combos, nearest wins.
        var combos = new[]
        {
            (reverseA: false, reverseB: false, d: D(a[^1], b[0])), // A.end - B.start
            (reverseA: false, reverseB: true,  d: D(a[^1], b[^1])), // A.end - B.end
            (reverseA: true,  reverseB: false, d: D(a[0], b[0])),   // A.start - B.start
            (reverseA: true,  reverseB: true,  d: D(a[0], b[^1])),  // A.start - B.end
        };
        // The comparison is strict, so ties keep the earlier combo and equal distances prefer
        // A.end to B.start with no reversal.
        var best = combos[0];
        foreach (var c in combos)
            if (c.d < best.d) best = c;

        // Both branches yield a fresh list, so the edits below never touch the caller's a or b.
        var x = best.reverseA ? Reverse(a) : a.ToList();
        var y = best.reverseB ? Reverse(b) : b.ToList();

        // Now x ends at the joint, y starts at the joint.
        var jx = x[^1];
        if (best.d < 1e-6)
        {
            // At the join: the partner's entry vertex (start of y) is a duplicate
            // of x[^1]; it is dropped and its bulge/width pair moves onto x[^1],
            // whose segment now leaves the joint.
            var h = y[0];
            y.RemoveAt(0); // duplicate joint vertex
            // Example: A ends at (5,0) and B starts at (5,0) with bulge 0.5; the joined list then
            // has a single (5,0) vertex with bulge 0.5, so B's first arc keeps its shape.
            x[^1] = jx with { Bulge = h.Bulge, StartWidth = h.StartWidth, EndWidth = h.EndWidth };
        }
        else
        {
            // The gap segment x[^1] -> y[0] becomes straight (bulge 0). It starts
            // with the preceding segment's end width (or x[^1]'s own start width
            // when x has a single vertex) and ends with y[0]'s start width.
            double startWidth = x.Count < 2 ? jx.StartWidth : x[^2].EndWidth;
            // Example: A runs (0,0)->(5,0) and B starts at (6,0); vertex (5,0) gets bulge 0, and a
            // straight 1-unit segment to (6,0) is kept.
            x[^1] = jx with { Bulge = 0, StartWidth = startWidth, EndWidth = y[0].StartWidth };
        }
        x.AddRange(y);

        // Closing step: only when n>3 AND the ends meet within 1e-6.
        bool closed = false;
        // Requiring more than three vertices means the removal leaves at least three; the returned
        // gap is still the joint distance, not the closing distance.
        if (x.Count > 3 && D(x[0], x[^1]) < 1e-6)
        {
            x.RemoveAt(x.Count - 1);
            closed = true;
        }
        return (x, best.d, closed);
    }

    // True iff no bulge is non-zero and the points, after dropping consecutive
    // duplicates within tol and a closing repeat of the first point, form exactly
    // 4 corners whose edges alternate between horizontal and vertical.
    public static bool IsAxisRectangle(IReadOnlyList<(double X, double Y)> pts, IReadOnlyList<double> bulges, double tol)
    {
        // A null bulge list counts as all straight segments.
        if (bulges is not null && bulges.Any(b => Math.Abs(b) > 1e-9)) return false;
        var d = new List<(double X, double Y)>();
        // Two points count as the same when both x and y differ by at most tol, which is a square
        // tolerance box rather than a circle.
        foreach (var p in pts)
            if (d.Count == 0 || Math.Abs(p.X - d[^1].X) > tol || Math.Abs(p.Y - d[^1].Y) > tol)
                d.Add(p);
        // For (0,0),(4,0),(4,2),(0,2),(0,0) this drops the repeated origin, leaving four corners.
        if (d.Count > 1 && Math.Abs(d[0].X - d[^1].X) <= tol && Math.Abs(d[0].Y - d[^1].Y) <= tol)
            d.RemoveAt(d.Count - 1);
        // Sequence of "horizontal vs vertical" edge flags.
        if (d.Count != 4) return false;
        bool? first = null;
        for (int i = 0; i < 4; i++)
        {
            var (p, q) = (d[i], d[(i + 1) % 4]);
            bool hx = Math.Abs(q.Y - p.Y) <= tol;   // horizontal edge
            bool vx = Math.Abs(q.X - p.X) <= tol;
            // Both flags true means a zero-length edge; both false means a slanted one.
            if (hx == vx) return false;             // edge not axis-parallel, or degenerate
            // Adjacent edges with the same orientation, such as three collinear corners, fail
            // here. Four alternating edges force the corners to share x and y in pairs, which is
            // exactly an axis-aligned rectangle.
            if (first is not null && first == hx) return false;
            first = hx;
        }
        return true;
    }

    /// <summary>
    /// Only the stored X and Y are used, so bulges and widths never affect which ends count as
    /// nearest.
    /// </summary>
    private static double D(PlanVertex p, PlanVertex q) => Math.Sqrt((p.X - q.X) * (p.X - q.X) + (p.Y - q.Y) * (p.Y - q.Y));
}
