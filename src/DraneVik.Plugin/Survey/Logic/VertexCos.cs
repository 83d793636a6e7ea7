/*
 * Works out where a 2D pick falls on a polyline, given as 3D points with optional per-span bulges,
 * and turns that into a height edit. Locate runs Project over every span and returns a VertexHit:
 * an existing vertex, an insert on a span, or a miss. Apply or Flatten then take that hit and
 * write the new height, and Flatten also replaces arcs with straight runs through SplitBulge.
 * DivisionPoints, SegmentLength and PointAt share one centre-and-radius arc construction to step
 * along spans, while IsFlat, Range and Format report heights. Every method is static and holds no
 * state.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DraneVik.Plugin.Features.OpenPit.Logic;

namespace DraneVik.Plugin.Features.Survey.Logic;

/// <summary>
/// Locates a pick on a polyline by orthogonal projection onto each segment (straight or arc) instead
/// of by its nearest vertex — vertices are too small an entity to snap to, so the pick almost never
/// lands on them. A hit on a vertex edits it in place; a hit mid-span inserts a new elevation there.
/// </summary>
public static class VertexCos
{
    // A pick this far past the snap tolerance is a miss; keeps an idle cursor from editing things.
    public const double MissFactor = 5.0;

    // Height spread up to which a line counts as flat.
    public const double FlatTolerance = 0.001;

    /// <summary>
    /// Threshold below which a length or bulge counts as zero: shorter spans are skipped and
    /// smaller bulges are handled as straight.
    /// </summary>
    const double TinyLength = 1e-12;

    /// <summary>
    /// Snap tolerance in drawing units for a pick of pickBox pixels, on a view showing viewSize
    /// drawing units over screenHeight screen pixels. Falls back to 1e-6 when the result is not a
    /// usable positive finite size.
    /// </summary>
    public static double SnapTolerance(double pickBox, double viewSize, double screenHeight)
    {
        // Drawing units per pixel times the pick box size: a 3 pixel box on a view 100 units tall
        // shown over 600 pixels gives 0.5. A zero screen height yields infinity or NaN, and NaN
        // fails the comparison, so both fall back to 1e-6.
        var tol = pickBox * viewSize / screenHeight;
        return tol > 1e-6 && !double.IsInfinity(tol) ? tol : 1e-6;
    }

    /// <summary>
    /// Same as the full overload with no bulges, so every span is treated as straight.
    /// </summary>
    public static VertexHit Locate(IReadOnlyList<P3> pts, bool closed, (double X, double Y) pick, double snapTol)
        => Locate(pts, null, closed, pick, snapTol);

    /// <summary>
    /// Where a pick lands on a polyline — on one of its vertices, on one of its sides, or nowhere.
    /// pts are the polyline's vertices, bulges their per-segment arc bulges.
    /// </summary>
    public static VertexHit Locate(IReadOnlyList<P3> pts, IReadOnlyList<double>? bulges, bool closed, (double X, double Y) pick, double snapTol)
    {
        int n = pts.Count;
        // An empty polyline is always a miss, reported at the pick position with infinite
        // distance.
        if (n == 0) return new VertexHit(VertexHitKind.Miss, -1, 0, pick.X, pick.Y, 0, double.PositiveInfinity);

        // Written as a negated comparison so NaN is caught along with zero and negative
        // tolerances.
        if (!(snapTol > 0)) snapTol = 1e-6;

        // Exactly on a vertex edits in place — keeps a click on a real node from trying to insert
        // a near-coincident duplicate under it.
        int nearest = -1;
        double nearestDist = double.PositiveInfinity;
        for (int i = 0; i < n; i++)
        {
            var d = Dist(pts[i].X, pts[i].Y, pick.X, pick.Y);
            if (d < nearestDist) { nearestDist = d; nearest = i; }
        }
        if (nearestDist <= snapTol) return ExistingHit(pts, nearest, nearestDist);

        // A closed line with three or more points gets the closing span from the last vertex back
        // to the first; a two-point line has one span either way, and a single point has none.
        int segs = closed && n > 2 ? n : n - 1;
        int seg = -1;
        double segDist = double.PositiveInfinity;
        double segT = 0, segX = 0, segY = 0;
        bool segInside = false;
        for (int s = 0; s < segs; s++)
        {
            var a = pts[s];
            var b = pts[(s + 1) % n];
            double bulge = bulges != null && s < bulges.Count ? bulges[s] : 0;
            // Zero-length spans are skipped, so seg stays -1 when every span is degenerate.
            if (!Project(a, b, bulge, pick, out var t, out var px, out var py, out var inside)) continue;
            // Distances within 1e-9*(1+d) count as equal: at d = 2 a later span must beat the best
            // by more than 3e-9 to replace it, and on a tie it wins only if it projects strictly
            // inside and the current best does not.
            var d = Dist(px, py, pick.X, pick.Y);
            // A projection landing outside the span is the nearest point of whichever vertex it
            // overflowed past, i.e. the same spot as that vertex. Interior beats extension at a tie,
            // or hovering a vertex would flip to one segment and back as the mouse moves along it.
            if (d < segDist - 1e-9 * (1 + d) || (Math.Abs(d - segDist) <= 1e-9 * (1 + d) && (inside && !segInside)))
            {
                seg = s; segDist = d; segT = t; segX = px; segY = py; segInside = inside;
            }
        }

        // Only degenerate spans were found, so the nearest vertex is used, accepted out to
        // MissFactor times the tolerance rather than the tolerance itself.
        if (seg < 0)
            return nearestDist <= MissFactor * snapTol
                ? ExistingHit(pts, nearest, nearestDist)
                : new VertexHit(VertexHitKind.Miss, -1, 0, pick.X, pick.Y, 0, nearestDist);

        // With a tolerance of 0.5, a foot more than 2.5 from the pick is a miss; anything closer
        // still edits the best span.
        if (segDist > MissFactor * snapTol)
            return new VertexHit(VertexHitKind.Miss, -1, 0, pick.X, pick.Y, 0, segDist);

        // A foot within the snap tolerance of a span end is taken as that vertex.
        var a0 = pts[seg];
        var b0 = pts[(seg + 1) % n];
        var da = Dist(segX, segY, a0.X, a0.Y);
        var db = Dist(segX, segY, b0.X, b0.Y);
        // These distances run from the foot, not the pick, so a pick off to the side of a span but
        // level with its end still takes the vertex; the reported distance is then recomputed from
        // the pick.
        if (da <= snapTol || db <= snapTol)
        {
            int vi = da <= db ? seg : (seg + 1) % n;
            return ExistingHit(pts, vi, Dist(pts[vi].X, pts[vi].Y, pick.X, pick.Y));
        }

        // Height is interpolated linearly in t, which on an arc is the fraction of the swept
        // angle: ends at 10 and 20 with t = 0.25 give 12.5.
        var z = a0.Z + segT * (b0.Z - a0.Z);
        return new VertexHit(VertexHitKind.Insert, seg, segT, segX, segY, z, segDist);
    }

    static VertexHit ExistingHit(IReadOnlyList<P3> pts, int i, double d)
        => new(VertexHitKind.Existing, i, 0, pts[i].X, pts[i].Y, pts[i].Z, d);

    /// <summary>
    /// Nearest point of a pick on one span: its XY and parameter t from a (0) to b (1). inside is
    /// whether the pick projects strictly between the ends; off the span the point is clamped to the
    /// nearer end. False on a zero-length span, which has no direction to project on.
    /// </summary>
    public static bool Project(
        P3 a, P3 b, double bulge,
        (double X, double Y) pick,
        out double t, out double x, out double y, out bool inside)
    {
        // These defaults are what a zero-length span returns: the point a with t = 0.
        t = 0;
        x = a.X;
        y = a.Y;
        inside = false;
        var dx = b.X - a.X;
        var dy = b.Y - a.Y;
        var chord = Math.Sqrt(dx * dx + dy * dy);
        if (!(chord > TinyLength)) return false;

        if (Math.Abs(bulge) < TinyLength)
        {
            var u = ((pick.X - a.X) * dx + (pick.Y - a.Y) * dy) / (chord * chord);
            inside = u > 0 && u < 1;
            t = Math.Max(0, Math.Min(1, u));
            x = a.X + t * dx;
            y = a.Y + t * dy;
            return true;
        }

        // Bulge is tan(included angle / 4), positive bulging to the left of the travel direction a->b.
        // Radius R = chord*(1+b^2)/(4*|b|); the centre sits perpendicular to the chord, on the left
        // for a positive bulge and the right for a negative one.
        var sagitta = chord / 2 * (1 - bulge * bulge) / (2 * bulge);
        // The value named sagitta is the signed offset from the chord midpoint to the centre along
        // the left normal, and a bulge of 1 makes it 0. For a = (0,0), b = (2,0) and bulge 1, the
        // centre is (1,0), R = 1 and the included angle is pi.
        var cx = (a.X + b.X) / 2 - dy / chord * sagitta;
        var cy = (a.Y + b.Y) / 2 + dx / chord * sagitta;
        var R = Dist(cx, cy, a.X, a.Y);
        var included = 4 * Math.Atan(bulge);
        var inc = Math.Abs(included);
        // sweep is +1 for a positive bulge, so angles grow from a toward b (counterclockwise), and
        // -1 for a negative bulge.
        var sweep = Math.Sign(included);

        // Angle swept from the start along the arc's own direction; 0..inc is between the two ends.
        var a0 = Math.Atan2(a.Y - cy, a.X - cx);
        // Multiplying by sweep measures a clockwise arc as a positive angle too. For the
        // semicircle above and pick (1,-1): a0 = pi, the pick's angle is -pi/2, and the difference
        // -3pi/2 normalizes to pi/2, so t = 0.5 and the foot is (1,-1).
        double swept = Normalize((Math.Atan2(pick.Y - cy, pick.X - cx) - a0) * sweep);
        // A pick exactly at the centre has no defined angle, so it falls through to the
        // nearest-end rule.
        if (swept <= inc && Dist(pick.X, pick.Y, cx, cy) > TinyLength)
        {
            t = swept / inc;
            inside = t > 0 && t < 1;
            var ang = a0 + sweep * swept;
            x = cx + R * Math.Cos(ang);
            y = cy + R * Math.Sin(ang);
            return true;
        }

        // Outside the arc's sweep the point goes to whichever end is nearer the pick.
        bool past = Dist(pick.X, pick.Y, b.X, b.Y) < Dist(pick.X, pick.Y, a.X, a.Y);
        t = past ? 1 : 0;
        x = past ? b.X : a.X;
        y = past ? b.Y : a.Y;
        return true;
    }

    /// <summary>
    /// Bulge of the two sub-arcs made by inserting a point a parameter t along a bulged span.
    /// Each keeps the original direction; only their endpoints change.
    /// </summary>
    public static (double First, double Second) SplitBulge(double bulge, double t)
    {
        if (Math.Abs(bulge) < TinyLength) return (0, 0);
        // Here included is a quarter of the arc's angle, so each part gets the tangent of its
        // share. A semicircle (bulge 1) split at t = 0.5 gives tan(pi/8), about 0.414, for both
        // halves; t is the angle fraction that Project returns.
        var included = Math.Atan(bulge);
        return (Math.Tan(t * included), Math.Tan((1 - t) * included));
    }

    /// <summary>
    /// Copy of the points with the hit applied: an existing vertex takes height z, an insert adds a
    /// vertex at height z after the start of its span. A miss leaves the copy unchanged.
    /// </summary>
    public static List<P3> Apply(IReadOnlyList<P3> pts, VertexHit hit, double z)
    {
        var res = pts.ToList();
        switch (hit.Kind)
        {
            case VertexHitKind.Existing:
                res[hit.Index] = res[hit.Index] with { Z = z };
                break;
            case VertexHitKind.Insert:
                // The new vertex goes right after the span's start. On a closed line's closing
                // span (Index n-1) that appends it at the end, which still lies between the last
                // and first vertices.
                res.Insert(hit.Index + 1, new P3(hit.X, hit.Y, z));
                break;
        }
        return res;
    }

    /// <summary>
    /// Replaces each arc span with straight segments through interior points along the arc, and
    /// applies the hit at height z — editing an existing vertex or inserting a new one. Returns the
    /// flattened points and the index of the edited or inserted vertex among them, or -1.
    /// </summary>
    public static (List<P3> Pts, int KeepIndex) Flatten(IReadOnlyList<P3> pts, IReadOnlyList<double>? bulges, bool closed, VertexHit hit, double z)
    {
        int n = pts.Count;
        var work = pts.ToList();

        // The height is set before the loop, so the edited vertex with its new height is the
        // endpoint that both the output and the neighbouring arc spans receive.
        if (hit.Kind == VertexHitKind.Existing && hit.Index >= 0 && hit.Index < n)
        {
            work[hit.Index] = work[hit.Index] with { Z = z };
        }

        var res = new List<P3>();
        int keep = -1;
        int segs = closed && n > 2 ? n : n - 1;

        for (int i = 0; i < n; i++)
        {
            // keep is read before the add, so it is the vertex's index in the flattened list,
            // which shifts as arcs ahead of it add points.
            if (hit.Kind == VertexHitKind.Existing && hit.Index == i) keep = res.Count;
            res.Add(work[i]);

            // An open line's last vertex has no span after it.
            if (i >= segs) continue;

            var a = work[i];
            var b = work[(i + 1) % n];
            double bulge = bulges != null && i < bulges.Count ? bulges[i] : 0;

            if (hit.Kind == VertexHitKind.Insert && hit.Index == i)
            {
                var ins = new P3(hit.X, hit.Y, z);
                // The span is split at the hit's t into two arcs, and each is flattened on its
                // own, so the new vertex lies exactly on the chain.
                var (b1, b2) = SplitBulge(bulge, hit.T);
                AddInterior(res, a, ins, b1);
                keep = res.Count;
                res.Add(ins);
                AddInterior(res, ins, b, b2);
            }
            else
            {
                AddInterior(res, a, b, bulge);
            }
        }

        // The result carries no bulges, because every span in it is straight.
        return (res, keep);
    }

    static void AddInterior(List<P3> res, P3 a, P3 b, double bulge)
    {
        if (Math.Abs(bulge) < TinyLength) return;   // straight: no interior vertices
        var chain = PolylineArcs.Tessellate(new[] { a, b }, new[] { bulge }, false);
        // Only this one span is tessellated; the chain's first and last points are dropped, since
        // Flatten's own loop adds the ends.
        for (int i = 1; i < chain.Count - 1; i++) res.Add(chain[i]);
    }

    /// <summary>
    /// Points dividing a polyline, or the stretch between two hits, along its path. Each span is cut
    /// on its own into equal pieces no longer than step, measured along the arc on a bulged span.
    /// When both hits are given, the points of the two hits are included as the first and last point.
    /// </summary>
    public static List<(double X, double Y)> DivisionPoints(
        IReadOnlyList<P3> pts, IReadOnlyList<double>? bulges, bool closed, double step,
        VertexHit? from = null, VertexHit? to = null)
    {
        var outPts = new List<(double X, double Y)>();
        int n = pts.Count;
        int segs = closed && n > 2 ? n : n - 1;
        // A zero, negative, NaN or infinite step gives no points, as does a line with fewer than
        // two points.
        if (segs < 1 || !(step > 0) || double.IsInfinity(step)) return outPts;

        bool wrap = closed && n > 2;
        var rs = (S: 0, T: 0.0);
        var re = (S: segs - 1, T: 1.0);
        int count = segs;
        // The run is limited only when both hits are real; if either is absent or a miss, the
        // whole line is divided.
        if (from is { Kind: not VertexHitKind.Miss } && to is { Kind: not VertexHitKind.Miss })
        {
            rs = Position(from.Value, n, segs, wrap);
            re = Position(to.Value, n, segs, wrap);

            // Run the whole ring when the ends pair up; reversed on a plain run the ends swap.
            bool reversed = re.S < rs.S || (re.S == rs.S && re.T < rs.T);
            // On an open line the hits may come in either order. On a ring the order sets the
            // direction, running forward from from to to, through the closing span if needed.
            if (!wrap && reversed) { (rs, re) = (re, rs); }
            if (rs.S == re.S && Math.Abs(rs.T - re.T) < TinyLength) return outPts;

            // Spans visited, counting start and end. On a ring of 4 spans from span 3 to span 1
            // this is ((1-3)%4+4)%4+1 = 3, covering spans 3, 0 and 1.
            count = wrap
                ? ((re.S - rs.S) % segs + segs) % segs + 1
                : re.S - rs.S + 1;
            // Both hits on one span with the end before the start means going all the way round,
            // so the start span is visited again at the end.
            if (wrap && reversed && rs.S == re.S) count = segs + 1;

            outPts.Add(PointAt(pts, bulges, n, rs.S, rs.T));
        }

        // Vertices are never added here: without hits only interior division points are returned,
        // and with hits only the two hit points join them.
        for (int g = 0; g < count; g++)
        {
            int s = (rs.S + g) % segs;
            double t0 = g == 0 ? rs.T : 0;
            double t1 = g == count - 1 ? re.T : 1;
            // t is proportional to arc length, since on an arc it is the angle fraction, so the
            // full length scaled by t1 - t0 is the length of the part covered.
            double len = SegmentLength(pts[s], pts[(s + 1) % n], Bulge(bulges, s)) * (t1 - t0);
            if (len <= TinyLength) continue;

            // The 1e-9 keeps an exact multiple from gaining an extra piece through rounding. A
            // part 10 long with step 3 gives 4 pieces of 2.5 and 3 points; one 9 long gives 3
            // pieces of 3.
            int cnt = (int)Math.Ceiling(len / step - 1e-9);
            for (int k = 1; k < cnt; k++) outPts.Add(PointAt(pts, bulges, n, s, t0 + (t1 - t0) * k / cnt));
        }

        if (from is { Kind: not VertexHitKind.Miss } && to is { Kind: not VertexHitKind.Miss })
            outPts.Add(PointAt(pts, bulges, n, re.S, re.T));

        return outPts;
    }

    /// <summary>
    /// Span and parameter of a hit — a vertex sits at the start of its span. On an open line a vertex
    /// past the last span reads as the end of the last span.
    /// </summary>
    static (int S, double T) Position(VertexHit h, int n, int segs, bool wrap)
    {
        if (h.Kind == VertexHitKind.Insert) return (h.Index, h.T);
        int i = h.Index;
        // The last vertex of an open line reads as the end of the last span.
        if (!wrap && i >= segs) return (segs - 1, 1);
        return (i % segs, 0);
    }

    static double Bulge(IReadOnlyList<double>? bulges, int i) => bulges != null && i < bulges.Count ? bulges[i] : 0;

    /// <summary>
    /// Length of a segment along its path — chord for a straight one, the arc through the bulge
    /// otherwise.
    /// </summary>
    public static double SegmentLength(P3 a, P3 b, double bulge)
    {
        var chord = Dist(a.X, a.Y, b.X, b.Y);
        if (Math.Abs(bulge) < TinyLength || chord <= TinyLength) return chord;
        var included = 4 * Math.Atan(bulge);
        // Radius is chord / (2 sin(theta/2)) and length is radius times theta: chord 2 with bulge
        // 1 gives theta = pi, radius 1 and length pi.
        return chord / (2 * Math.Abs(Math.Sin(included / 2))) * Math.Abs(included);
    }

    /// <summary>
    /// Point a parameter t along span s, on its arc when bulged.
    /// </summary>
    static (double X, double Y) PointAt(IReadOnlyList<P3> pts, IReadOnlyList<double>? bulges, int n, int s, double t)
    {
        var a = pts[s];
        var b = pts[(s + 1) % n];
        double bulge = Bulge(bulges, s);
        var dx = b.X - a.X;
        var dy = b.Y - a.Y;
        var chord = Math.Sqrt(dx * dx + dy * dy);
        if (Math.Abs(bulge) < TinyLength || chord <= TinyLength)
            return (a.X + t * dx, a.Y + t * dy);

        // Same centre and radius Project uses; t scales the included angle.
        double sagitta = chord / 2 * (1 - bulge * bulge) / (2 * bulge);
        double cx = (a.X + b.X) / 2 - dy / chord * sagitta;
        double cy = (a.Y + b.Y) / 2 + dx / chord * sagitta;
        double R = Dist(cx, cy, a.X, a.Y);
        // On the semicircle from (0,0) to (2,0), t = 0.5 gives angle pi + pi/2 and the point
        // (1,-1).
        double angle = Math.Atan2(a.Y - cy, a.X - cx) + 4 * Math.Atan(bulge) * t;
        return (cx + R * Math.Cos(angle), cy + R * Math.Sin(angle));
    }

    /// <summary>True if the heights of the points spread no more than tol.</summary>
    public static bool IsFlat(IReadOnlyList<P3> pts, double tol = FlatTolerance)
    {
        // Empty and single-point lists count as flat.
        if (pts.Count < 2) return true;
        var (lo, hi) = Range(pts);
        // The 1e-12 slack absorbs rounding in the subtraction, so heights 10.001 and 10.000 with
        // tol 0.001 count as flat.
        return hi - lo <= tol + TinyLength;
    }

    public static (double Min, double Max) Range(IReadOnlyList<P3> pts)
    {
        // An empty list has no range; IsFlat never reaches this case.
        if (pts.Count == 0) return (double.NaN, double.NaN);
        double min = double.PositiveInfinity, max = double.NegativeInfinity;
        foreach (var p in pts)
        {
            if (p.Z < min) min = p.Z;
            if (p.Z > max) max = p.Z;
        }
        return (min, max);
    }

    public static string Format(double z)
    {
        // Rounded first, then written with at most three decimals and a dot separator in any
        // culture: 12.3456 gives "12.346" and 5.1 gives "5.1". A negative value that rounds to
        // zero reads as "0".
        var s = Math.Round(z, 3).ToString("0.###", System.Globalization.CultureInfo.InvariantCulture);
        return s == "-0" ? "0" : s;
    }

    static double Dist(double x1, double y1, double x2, double y2)
    {
        var dx = x1 - x2;
        var dy = y1 - y2;
        return Math.Sqrt(dx * dx + dy * dy);
    }

    /// <summary>Angle mapped onto [0, 2pi).</summary>
    static double Normalize(double a)
    {
        const double tau = 2 * Math.PI;
        // % keeps the sign of a, so a negative remainder is raised by one turn: -3pi/2 becomes
        // pi/2.
        a %= tau;
        if (a < 0) a += tau;
        return a;
    }
}
