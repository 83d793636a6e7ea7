/*
 * Builds a horizontal alignment from intersection vertices and answers geometric queries on it.
 * FromPolyline turns a bulged polyline into vertices with radii, and Clean removes duplicate and
 * collinear points. Build computes deflections and tangent lengths and shrinks curves whose
 * tangents overlap. It then walks the vertices, emitting straight, arc and clothoid elements with
 * running stations, plus one curve data row per curved vertex. Apart from Issues, At, Offset,
 * Project, Samples and PlanVertices only read the station-ordered Elements list, in which each
 * element starts where the previous one ended.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace DraneVik.Plugin.Features.MineRoad.Logic
{
    /// <summary>
    /// Alignment built from intersection vertices: straights joined at each vertex by a circular arc of radius R,
    /// or by a clothoid entry and exit of length L with a core arc between them (L = 0 keeps a bare arc).
    /// All coordinates use the y-up math frame.
    /// </summary>
    public sealed class Alignment
    {
        /// <summary>
        /// Cleaned vertex list used for the geometry, so indices and the Đ labels may differ from
        /// the caller's input when duplicates or collinear points were dropped.
        /// </summary>
        public IReadOnlyList<(double X, double Y)> Vertices { get; }
        /// <summary>
        /// Ordered by station; straights carry curve index −1, while arcs and spirals carry the
        /// index of their row in Curves.
        /// </summary>
        public IReadOnlyList<AlignmentElement> Elements { get; }
        public IReadOnlyList<CurveInfo> Curves { get; }
        /// <summary>Accumulated remarks about requests that could not be honoured (capped spirals, reduced radii).</summary>
        public List<string> Issues { get; } = new List<string>();
        /// <summary>Station of the trace start (the first vertex).</summary>
        public double StartStation { get; }
        /// <summary>Total length of the trace (m).</summary>
        public double Length { get; }
        /// <summary>Station of the trace end.</summary>
        public double EndStation => StartStation + Length;

        /// <summary>
        /// Only Build creates instances, passing the cleaned vertices, the element and curve lists
        /// and the total length as the final station minus startStation.
        /// </summary>
        private Alignment(IReadOnlyList<(double X, double Y)> v, List<AlignmentElement> e, List<CurveInfo> c, double s0, double len)
        {
            Vertices = v; Elements = e; Curves = c; StartStation = s0; Length = len;
        }

        public static double Dist((double X, double Y) a, (double X, double Y) b) =>
            Math.Sqrt((b.X - a.X) * (b.X - a.X) + (b.Y - a.Y) * (b.Y - a.Y));

        /// <summary>
        /// Drop consecutive duplicates and the in-between points lying on the straight line of their neighbours.
        /// Radii follow their points.
        /// </summary>
        public static (List<(double X, double Y)> V, List<double> Radii) Clean(
            IReadOnlyList<(double X, double Y)> v, IReadOnlyList<double> radii)
        {
            // The first pass keeps a point only if it lies at least 1e-6 from the last kept one,
            // carrying its radius (0 when radii is shorter than the point list).
            var q = new List<(double X, double Y)>();
            var qr = new List<double>();
            for (int i = 0; i < v.Count; i++)
                if (q.Count == 0 || Dist(q[q.Count - 1], v[i]) >= 1e-6) { q.Add(v[i]); qr.Add(i < radii.Count ? radii[i] : 0); }
            // The pass runs backwards so RemoveAt does not shift indices still to be checked; the
            // first and last points are never tested and always survive. Example:
            // (0,0),(1,0),(2,0),(2,1) drops (1,0), whose turn is 0.
            for (int i = q.Count - 2; i >= 1; i--)                 // q[i] on straight q[i-1]–q[i+1]: drop
                if (Math.Abs(Deflection(q[i - 1], q[i], q[i + 1])) < 1e-7) { q.RemoveAt(i); qr.RemoveAt(i); }
            return (q, qr);
        }

        /// <summary>Signed turn angle (rad) at b going a → b → c: + turns left, − right.</summary>
        public static double Deflection((double X, double Y) a, (double X, double Y) b, (double X, double Y) c)
        {
            // u is the incoming leg and w the outgoing one; atan2 of their cross and dot products
            // gives the signed angle between them in (−π, π]. Example: (0,0)→(1,0)→(1,1) has cross
            // 1 and dot 0, giving π/2 (left).
            double ux = b.X - a.X, uy = b.Y - a.Y, wx = c.X - b.X, wy = c.Y - b.Y;
            return Math.Atan2(ux * wy - uy * wx, ux * wx + uy * wy);
        }

        /// <summary>
        /// Turn a polyline with bulges into intersection vertices with radii: each arc segment becomes the
        /// intersection point of its end tangents carrying the arc radius. Arcs sweeping more than 0.9π are split
        /// in halves first; arcs close to a semicircle stay plain chords.
        /// </summary>
        public static (List<(double X, double Y)> V, List<double> Radii) FromPolyline(
            IReadOnlyList<(double X, double Y)> pts, IReadOnlyList<double> bulges)
        {
            const double CircleLimit = 2.827433388230814;          // 0.9π – arcs sweeping more are split in halves
            const double ChordLimit = 3.1384510609362035;          // 0.999π – arcs sweeping more stay chords
            var v = new List<(double X, double Y)>();
            var bs = new List<double>();
            // The first pass expands the polyline. Bulge = tan(sweep/4), so sweep = 4·atan(bulge);
            // any piece sweeping more than CircleLimit is halved repeatedly so that each piece
            // later has a finite tangent intersection.
            for (int i = 0; i < pts.Count; i++)
            {
                v.Add(pts[i]);
                if (i + 1 >= pts.Count) break;
                double bu = i < bulges.Count ? bulges[i] : 0;
                var pend = new List<((double X, double Y) A, (double X, double Y) B, double Bl)>
                { (pts[i], pts[i + 1], bu) };
                var rs = new List<double>();
                var pcs = new List<(double X, double Y)>();
                // pend acts as a stack: both halves are inserted at the front in order, so pieces
                // come out from a to b and rs and pcs stay in travel order.
                while (pend.Count > 0)
                {
                    var (a, b, bl) = pend[0]; pend.RemoveAt(0);
                    if (Math.Abs(4 * Math.Atan(bl)) <= CircleLimit || Dist(a, b) < 1e-9)
                    { rs.Add(bl); pcs.Add(b); continue; }
                    // Split the arc at its midpoint into two halves.
                    double dx = b.X - a.X, dy = b.Y - a.Y, cd = Math.Sqrt(dx * dx + dy * dy);
                    // The sagitta is bulge·chord/2, and (dy, −dx)/cd is the right-hand normal of
                    // a→b, the side a positive (counter-clockwise) arc bulges to. Example: bulge 1
                    // on a chord of 2 gives sag 1, the midpoint of a semicircle.
                    double sag = bl * cd / 2;
                    var mid = ((a.X + b.X) / 2 + dy / cd * sag, (a.Y + b.Y) / 2 - dx / cd * sag);
                    // Since atan(bulge) is sweep/4, halving it halves the sweep. Example: bulge 1
                    // (sweep π) splits into two pieces of bulge tan(π/8) ≈ 0.414, each sweeping
                    // π/2.
                    double bHalf = Math.Tan(Math.Atan(bl) / 2);   // bulge of each half
                    pend.Insert(0, (mid, b, bHalf));
                    pend.Insert(0, (a, mid, bHalf));
                }
                // The first piece starts at the segment's own point, already added; every later
                // piece starts at the end point of the piece before it.
                bs.Add(rs[0]);
                for (int j = 1; j < rs.Count; j++) { v.Add(pcs[j - 1]); bs.Add(rs[j]); }
            }
            // The expanded lists replace the inputs for the second pass.
            pts = v;
            bulges = bs;
            var outV = new List<(double X, double Y)>();
            var outR = new List<double>();
            if (pts.Count == 0) return (outV, outR);
            // The start point is treated as a straight end with radius 0.
            outV.Add(pts[0]); outR.Add(0);
            for (int i = 0; i + 1 < pts.Count; i++)
            {
                var p0 = pts[i]; var p1 = pts[i + 1];
                double bu = i < bulges.Count ? bulges[i] : 0;
                double sweep = 4 * Math.Atan(bu), chord = Dist(p0, p1);
                // Straights, zero-length chords and arcs near a semicircle pass through as plain
                // points, because the tangent length r·tan(sweep/2) grows without bound as the
                // sweep nears π.
                if (Math.Abs(bu) < 1e-9 || chord < 1e-9 || Math.Abs(sweep) > ChordLimit)
                { outV.Add(p1); outR.Add(0); continue; }
                // Example: for the quarter arc from (1,0) to (0,1) with bulge tan(π/8), r =
                // √2/(2·sin 45°) = 1 and t = 1. The start tangent is the chord direction turned
                // back by half the sweep, 135° − 45° = 90°, so ip = (1,1).
                double r = chord / (2 * Math.Sin(Math.Abs(sweep) / 2));
                double t = r * Math.Tan(Math.Abs(sweep) / 2);      // tangent length from the arc start to the intersection
                double dir = Math.Atan2(p1.Y - p0.Y, p1.X - p0.X) - sweep / 2;
                (double X, double Y) ip = (p0.X + t * Math.Cos(dir), p0.Y + t * Math.Sin(dir));
                // The arc start lies on the straight of the previous point and the intersection: drop it.
                if (outV.Count >= 2 && Math.Abs(Deflection(outV[outV.Count - 2], p0, ip)) < 1e-6)
                { outV.RemoveAt(outV.Count - 1); outR.RemoveAt(outR.Count - 1); }
                // The arc end is kept as a radius-0 point. If the next segment is also an arc, the
                // check above removes that end, since it lies on the common tangent between the
                // two intersections.
                outV.Add(ip); outR.Add(r);
                outV.Add(p1); outR.Add(0);
            }
            // Clean drops any duplicates or leftover points lying on a straight.
            return Clean(outV, outR);
        }

        /// <summary>
        /// Build from an ordered vertex list. radii[i] is the basic-circle radius at vertex i (&gt;0 = curved,
        /// 0/missing = angle point); spirals[i] is the length L (m) of the clothoid transitions into and out of vertex i
        /// (0/missing = bare arc). startStation is the station of the first vertex.
        /// </summary>
        public static Alignment Build(IReadOnlyList<(double X, double Y)> vertices, IReadOnlyList<double> radii, double startStation,
            IReadOnlyList<double> spirals = null)
        {
            // Clean receives each vertex's own index as its radius, so staged[k] names the input
            // vertex that survived at position k. Radii and spirals are then looked up by that
            // original index, with missing entries read as 0.
            List<double> radii0 = Enumerable.Range(0, vertices.Count).Select(i => (double)i).ToList();
            var (v, staged) = Clean(vertices, radii0);
            var radiiF = staged.Select(k => (int)k < radii.Count ? radii[(int)k] : 0.0).ToList();
            var spiralsF = staged.Select(k => spirals != null && (int)k < spirals.Count ? spirals[(int)k] : 0.0).ToList();
            // Fewer than two distinct points cannot form a straight, so Build throws
            // ArgumentException.
            if (v.Count < 2) throw new ArgumentException("Tim tuyến cần ít nhất 2 đỉnh khác nhau.");

            int n = v.Count;
            var theta = new double[n]; var tg = new double[n];      // signed deflection, tangent length of C(i)
            var R = new double[n]; var LS = new double[n];          // radius and spiral length at each vertex
            var notes = new List<string>();

            // Only interior vertices get a deflection. The first and last vertices keep θ, R, L
            // and tangent 0, so no curve is placed there and they never shorten a leg.
            for (int i = 1; i < n - 1; i++)
            {
                theta[i] = Deflection(v[i - 1], v[i], v[i + 1]);
                // Negative radii count as 0.
                R[i] = Math.Max(0, radiiF[i]);
                LS[i] = R[i] > 0 ? Math.Max(0, spiralsF[i]) : 0;    // spirals without any arc are no transition either
                // A clothoid longer than R·α leaves no circular arc: cap it.
                if (LS[i] > 0 && LS[i] > Clothoid.MaxLength(R[i], theta[i]) + 1e-9)
                {
                    // Example: R = 200 m at θ = 0.1 rad caps L at 20 m. Each spiral then turns τ =
                    // 20/400 = 0.05 rad, and the core arc R·(θ − 2τ) is 0.
                    double cap = Clothoid.MaxLength(R[i], theta[i]);
                    notes.Add($"Đỉnh Đ{i}: chuyển tiếp L = {LS[i]:0.##} m dài hơn R·α = {cap:0.##} m "
                        + $"(góc chuyển hướng nhỏ) — dùng L = {cap:0.##} m, không còn cung tròn.");
                    LS[i] = cap;
                }
                tg[i] = R[i] > 0 ? Clothoid.Tangent(R[i], LS[i], Math.Abs(theta[i])) : 0;
            }

            // The tangents of two neighbouring curves must fit on the straight between them; otherwise both
            // curves are scaled down by the same quotient.
            var qtg = Enumerable.Repeat(1.0, n).ToArray();
            // Each leg i→i+1 needs tg[i] + tg[i+1]. If that exceeds the leg length beyond a small
            // tolerance, both end vertices take have/need, and a vertex between two short legs
            // keeps the smaller quotient. Example: tangents of 30 m and 50 m on a 60 m leg give q
            // = 0.75.
            for (int i = 0; i + 1 < n; i++)
            { double need = tg[i] + tg[i + 1], have = Dist(v[i], v[i + 1]);
                if (need <= have * (1 + 1e-9) + 1e-6 || need <= 0) continue;
                double q = have / need;
                qtg[i] = Math.Min(qtg[i], q); qtg[i + 1] = Math.Min(qtg[i + 1], q);
            }
            var Rm = R.ToArray(); var LSm = LS.ToArray();
            for (int i = 1; i < n - 1; i++) if (qtg[i] < 1 - 1e-12)
            { R[i] *= qtg[i] * (1 - 1e-9); LS[i] *= qtg[i] * (1 - 1e-9);
                tg[i] = Clothoid.Tangent(R[i], LS[i], Math.Abs(theta[i]));
                notes.Add($"Đỉnh Đ{i}: R = {Rm[i]:0.##} m{(LSm[i] > 0 ? $", L = {LSm[i]:0.##} m" : "")} làm tiếp tuyến chồng lên đường cong kề bên — tạm dùng R = {R[i]:0.##} m" + (LS[i] > 0 ? $", L = {LS[i]:0.##} m" : "") + " để dựng tuyến; giảm R hoặc dời đỉnh."); }

            var el = new List<AlignmentElement>();
            var curves = new List<CurveInfo>();
            // s is always the station of a, the start of the pending straight.
            double s = startStation;                             // straight a runs from the end of curve i-1 to the start of curve i
            var a = v[0];
            for (int i = 1; i < n; i++)
            {
                // Unit vector of the incoming leg. b is the curve start, tg[i] back from vertex i;
                // for the last vertex tg is 0, so b is the vertex itself.
                double hx = v[i].X - v[i - 1].X, hy = v[i].Y - v[i - 1].Y, hl = Math.Sqrt(hx * hx + hy * hy);
                double ux = hx / hl, uy = hy / hl;               // unit along the driving line
                (double X, double Y) b = (v[i].X - ux * tg[i], v[i].Y - uy * tg[i]);   // start of the curve
                double ln = Dist(a, b);
                // Straights shorter than 1e-9 are omitted, for example where two tangents meet
                // exactly.
                if (ln > 1e-9) el.Add(new AlignmentElement(s, ln, a.X, a.Y, b.X, b.Y, 0, 0, 0, 0, 0, -1, 0, 0, 0, 0));
                s += ln; a = b;
                // Angle points, the last vertex and zero deflections produce no curve; a stays at
                // the vertex, so the next straight starts there.
                if (i == n - 1 || R[i] <= 0 || Math.Abs(theta[i]) < 1e-9) continue;

                if (LS[i] > 0)                                     // compound curve: clothoid + core arc + clothoid, lengths TS→SC→CS→ST
                {
                    // AddSpiralCurve appends the entry spiral, core arc and exit spiral and
                    // returns the station past the exit spiral.
                    s = AddSpiralCurve(el, curves, v, i, theta[i], R[i], LS[i], tg[i], b, s, Rm[i]);
                    // The next straight starts T past the vertex on the outgoing direction.
                    double hx2 = v[i + 1].X - v[i].X, hy2 = v[i + 1].Y - v[i].Y, hl2 = Math.Sqrt(hx2 * hx2 + hy2 * hy2);
                    a = (v[i].X + hx2 / hl2 * tg[i], v[i].Y + hy2 / hl2 * tg[i]);
                    continue;
                }

                // Positive deflection turns left: the centre lies R to the left of the heading.
                double a1 = theta[i], aR = R[i], side = Math.Sign(a1);
                // (−uy, ux) is the left normal of the heading, so side +1 puts the centre on the
                // left and −1 on the right. a0 is the polar angle of b about the centre, and the
                // arc sweeps the signed a1 from there.
                double ccx = b.X - uy * aR * side, ccy = b.Y + ux * aR * side;
                double a0 = Math.Atan2(b.Y - ccy, b.X - ccx);
                double arcLen = aR * Math.Abs(a1);

                // c is the arc end, tg[i] from the vertex along the outgoing leg.
                double ex = v[i + 1].X - v[i].X, ey = v[i + 1].Y - v[i].Y, el2 = Math.Sqrt(ex * ex + ey * ey);
                (double X, double Y) c = (v[i].X + ex / el2 * tg[i], v[i].Y + ey / el2 * tg[i]);
                int curveIdx = curves.Count;
                el.Add(new AlignmentElement(s, arcLen, b.X, b.Y, c.X, c.Y, ccx, ccy, aR, a0, a1, curveIdx, 0, 0, 0, 0));
                a = c;

                double T = tg[i];
                // Example: R = 100 m and α = 90° give T = 100 m, arc 157.08 m, E = 100·(√2 − 1) =
                // 41.42 m and 2T − arc = 42.92 m.
                double E = aR * (1 / Math.Cos(Math.Abs(a1) / 2) - 1);   // external distance
                // The stations passed are the curve start s, its midpoint, its end and s + T. The
                // last three arguments are 0 here, where AddSpiralCurve passes L, p and xT.
                curves.Add(new CurveInfo(i, $"Đ{i}", v[i].X, v[i].Y, a1 * 180 / Math.PI, aR,
                    T, arcLen, E, 2 * T - arcLen,
                    s, s + arcLen / 2, s + arcLen, s + T, Rm[i], 0, 0, 0));
                s += arcLen;
            }

            // Length is the final running station minus the start, covering straights, arcs and
            // both spirals of each compound curve.
            var tr = new Alignment(v, el, curves, startStation, s - startStation);
            tr.Issues.AddRange(notes);
            return tr;
        }

        /// <summary>
        /// One compound curve: clothoid entry (SpiralA2 = R·L), core arc of the basic circle shifted by p,
        /// clothoid exit evaluated from its end; appends the elements and the curve's data row, returns the
        /// next station.
        /// </summary>
        private static double AddSpiralCurve(List<AlignmentElement> elements, List<CurveInfo> curves,
            List<(double X, double Y)> v, int i, double a, double R, double L, double T,
            (double X, double Y) ts, double s, double requested)
        {
            int side = Math.Sign(a);
            double absA = Math.Abs(a);
            // A² = R·L makes the curvature reach 1/R at length L, and tau = L/(2R) is the heading
            // turn of each spiral.
            double a2 = R * L;
            double tau = Clothoid.Tau(R, L);
            // ts is the start of the entry spiral on the incoming straight.
            double heading = Math.Atan2(v[i].Y - v[i - 1].Y, v[i].X - v[i - 1].X);
            // The outgoing heading is the incoming one turned by the signed deflection.
            double headOut = heading + a;
            double cH = Math.Cos(heading), sH = Math.Sin(heading);
            double uxp = -sH, uyp = cH;                          // +90° perpendicular of the heading
            // Shift works in the spiral's local frame (x along the straight, y toward the turn);
            // the values are rotated by heading and mirrored by side.
            var (p, xT, sx, sy) = Clothoid.Shift(R, L);
            // End of the entry spiral (SC): the spiral end point turned to the heading, on the side of the turn.
            (double X, double Y) cArc = (ts.X + sx * cH + side * sy * uxp, ts.Y + sx * sH + side * sy * uyp);
            // Arc centre: xT along the heading and R+p to the side of the turn from TS.
            double centreDist = R + p;
            double centreBack = ts.X + xT * cH + side * centreDist * uxp;
            double centreSide = ts.Y + xT * sH + side * centreDist * uyp;
            // Core arc left after both spirals have turned τ each.
            double arc = Math.Max(0, R * (absA - 2 * tau));
            // The core arc starts at the polar angle of cArc about the centre and turns
            // side·arc/R; sc is its end, where the exit spiral begins.
            double aTs = Math.Atan2(cArc.Y - centreSide, cArc.X - centreBack);
            double aSc = aTs + side * arc / R;
            (double X, double Y) sc = (centreBack + R * Math.Cos(aSc), centreSide + R * Math.Sin(aSc));
            // End of the exit spiral: T past the vertex on the outgoing heading.
            (double X, double Y) vertex = (v[i].X + T * Math.Cos(headOut), v[i].Y + T * Math.Sin(headOut));

            int curveIdx = curves.Count;
            // Entry spiral, core arc, exit spiral.
            elements.Add(new AlignmentElement(s, L, ts.X, ts.Y, cArc.X, cArc.Y, 0, 0, 0, 0, 0, curveIdx,
                1, a2, heading, side));
            // A core arc under 1e-9 is skipped, so a fully capped curve has only the two spirals,
            // meeting at cArc.
            if (arc > 1e-9)
                elements.Add(new AlignmentElement(s + L, arc, cArc.X, cArc.Y, sc.X, sc.Y,
                    centreBack, centreSide, R, aTs, side * arc / R, curveIdx, 0, 0, 0, 0));
            elements.Add(new AlignmentElement(s + L + arc, L, sc.X, sc.Y, vertex.X, vertex.Y, 0, 0, 0, 0, 0, curveIdx,
                2, a2, headOut, side));

            // The curve length is the core arc plus both spirals. The row passes stations start,
            // mid, end and s + T, then the requested radius, L, p and xT.
            double csLen = arc + 2 * L;
            double external = Clothoid.External(R, L, absA);     // external distance of the compound curve
            curves.Add(new CurveInfo(i, $"Đ{i}", v[i].X, v[i].Y, a * 180 / Math.PI, R,
                T, csLen, external, 2 * T - csLen,
                s, s + csLen / 2, s + csLen, s + T, requested, L, p, xT));
            return s + csLen;
        }

        /// <summary>
        /// Linear scan. Stations before the first element return the first element, and stations
        /// past the last return the last. Otherwise it returns the first element whose end reaches
        /// s within 1e-9, so a station on a shared boundary goes to the earlier element.
        /// </summary>
        private AlignmentElement ElementAt(double s)
        {
            if (Elements.Count == 0) throw new InvalidOperationException("Tuyến rỗng.");
            if (s <= Elements[0].S0) return Elements[0];
            foreach (var e in Elements) if (s <= e.S1 + 1e-9) return e;
            return Elements[Elements.Count - 1];
        }

        /// <summary>Evaluate the trace at station s — position, heading and curve sign (clamped to the trace ends).</summary>
        public StationPoint At(double station)
        {
            var e = ElementAt(station);
            // l is measured from the element start; spirals clamp it to their length.
            double l = station - e.S0;
            if (e.IsSpiral)
            {
                double ll = Math.Max(0, Math.Min(e.Length, l));
                return SpiralAt(e, ll);
            }
            int sign;
            double h;
            // Straights report curve sign 0 and curve index −1, and take their heading from their
            // own end points.
            if (!e.IsArc) { h = Math.Atan2(e.Y1 - e.Y0, e.X1 - e.X0); return new StationPoint(e.X0 + l * Math.Cos(h), e.Y0 + l * Math.Sin(h), h, 0, -1); }
            sign = Math.Sign(e.Sweep);
            // On an arc the polar angle advances by l/R in the sweep direction. The heading is
            // that angle plus sign·90°, the tangent of a counter-clockwise (+) or clockwise (−)
            // circle.
            double t = e.Start + sign * l / e.Radius;
            return new StationPoint(e.Cx + e.Radius * Math.Cos(t), e.Cy + e.Radius * Math.Sin(t),
                t + sign * Math.PI / 2, sign, e.Curve);
        }

        /// <summary>
        /// Position and heading of a spiral element at length d (0…Length) from the element start.
        /// Clothoid (x, y) → mirror the lateral coordinate to the turn side → rotate by the heading → shift to the fixed end.
        /// </summary>
        private static StationPoint SpiralAt(AlignmentElement e, double d)
        {
            // Turn is the side of the turn (+1 left, −1 right) and mirrors the local y.
            int t = e.Turn;
            if (e.SpiralKind == 1)
            {
                // Entry spiral: the local point at distance d from its start is rotated by the
                // incoming heading. The heading grows by d²/(2A²), reaching τ at d = L.
                var (px, py) = Clothoid.Point(d, e.SpiralA2);
                double c = Math.Cos(e.Heading), s = Math.Sin(e.Heading);
                return new StationPoint(e.X0 + px * c - t * py * s, e.Y0 + px * s + t * py * c,
                    e.Heading + t * d * d / (2 * e.SpiralA2), t, e.Curve);
            }
            // Exit spiral: run the clothoid back from its straight end (X1, Y1).
            double l = e.Length - d;
            // l is the length still left to the exit spiral's end. The heading is headOut minus
            // l²/(2A²), which gives headOut − τ at d = 0 and headOut at d = L.
            var (x, y) = Clothoid.Point(l, e.SpiralA2);
            double hc = Math.Cos(e.Heading), hs = Math.Sin(e.Heading);
            return new StationPoint(e.X1 - x * hc - t * y * hs, e.Y1 - x * hs + t * y * hc,
                e.Heading - t * l * l / (2 * e.SpiralA2), t, e.Curve);
        }

        /// <summary>Polyline of the trace: points with the bulge of the following segment; spirals are sampled at step.</summary>
        public List<(double X, double Y, double Bulge)> PlanVertices(double step = 1.0)
        {
            var pts = new List<(double X, double Y, double Bulge)>();
            foreach (var e in Elements)
            {
                if (e.IsSpiral)
                {
                    // Spirals become at least 4 zero-bulge chords of about step length, with steps
                    // below 0.1 counted as 0.1. Example: a 40 m spiral at step 1 gives 40 points.
                    // Each element adds only its start-side points; the next element or the final
                    // line adds the end.
                    int segs = Math.Max(4, (int)Math.Ceiling(e.Length / Math.Max(0.1, step)));
                    for (int j = 0; j < segs; j++)
                    {
                        var p = SpiralAt(e, e.Length * j / segs);
                        pts.Add((p.X, p.Y, 0));
                    }
                }
                else
                {
                    // The bulge sign follows the sweep, so positive bulges are counter-clockwise
                    // arcs, as FromPolyline reads them.
                    pts.Add((e.X0, e.Y0, e.IsArc ? Math.Tan(e.Sweep / 4) : 0));    // bulge of the next segment: tan(sweep/4)
                }
            }
            // The trace end closes the polyline.
            pts.Add((Elements[Elements.Count - 1].X1, Elements[Elements.Count - 1].Y1, 0));
            return pts;
        }

        /// <summary>Point at a station shifted by offset to the right side (negative offset for the left side).</summary>
        public (double X, double Y) Offset(double station, double offset)
        {
            var p = At(station);
            // (sin h, −cos h) is the unit normal to the right of heading h. Example: heading 0
            // (east) with offset 2 moves the point 2 m south.
            return (p.X + offset * Math.Sin(p.Heading), p.Y - offset * Math.Cos(p.Heading));
        }

        /// <summary>Project a point on the trace: station of the nearest point, signed side offset (+ to the right side) and distance.</summary>
        public (double Station, double Dev, double Dist) Project(double x, double y)
        {
            // Every element yields a candidate station and side offset. The distance is measured
            // to At(candidate), and the strictly smallest wins, so ties keep the earlier element.
            double bestS = StartStation, bestDev = 0, best = double.MaxValue;
            foreach (var e in Elements)
            {
                double l, dev;
                StationPoint q;
                if (e.IsSpiral)
                {
                    // Coarse scan then golden-section refine along the spiral.
                    int segs = Math.Max(8, (int)Math.Ceiling(e.Length));
                    double bestQ = double.MaxValue; double bestL = 0;
                    for (int j = 0; j <= segs; j++)
                    {
                        var sp = SpiralAt(e, e.Length * j / segs);
                        double dd = (x - sp.X) * (x - sp.X) + (y - sp.Y) * (y - sp.Y);
                        if (dd < bestQ) { bestQ = dd; bestL = e.Length * j / segs; }
                    }
                    double lo = Math.Max(0, bestL - (double)e.Length / segs);
                    double hi = Math.Min(e.Length, bestL + (double)e.Length / segs);
                    for (int it = 0; it < 60; it++)
                    {
                        double m1 = lo + (hi - lo) * 0.382, m2 = lo + (hi - lo) * 0.618;
                        var q1 = SpiralAt(e, m1); var q2 = SpiralAt(e, m2);
                        double d1 = (x - q1.X) * (x - q1.X) + (y - q1.Y) * (y - q1.Y);
                        double d2 = (x - q2.X) * (x - q2.X) + (y - q2.Y) * (y - q2.Y);
                        if (d1 < d2) hi = m2; else lo = m1;
                    }
                    l = e.S0 + (lo + hi) / 2;
                    q = SpiralAt(e, (lo + hi) / 2);
                    // The offset is projected onto the right normal of the spiral heading, so
                    // positive means right, as in Offset.
                    dev = (x - q.X) * Math.Sin(q.Heading) - (y - q.Y) * Math.Cos(q.Heading);
                }
                else if (!e.IsArc)
                {
                    double ux = e.X1 - e.X0, uy = e.Y1 - e.Y0, len = e.Length;
                    // t is clamped to the segment, so points beyond its ends map to the nearest
                    // end. dev is the cross product divided by len, positive on the right.
                    double t = Math.Max(0, Math.Min(len, ((x - e.X0) * ux + (y - e.Y0) * uy) / len));
                    l = e.S0 + t;
                    double qx = e.X0 + ux / len * t, qy = e.Y0 + uy / len * t;
                    dev = ((x - qx) * uy - (y - qy) * ux) / len;
                }
                else
                {
                    int sign = Math.Sign(e.Sweep);
                    // rel is the angle travelled from the arc start in the sweep direction, in [0,
                    // 2π). Past the sweep, the point snaps to the arc end if its overshoot is
                    // smaller than the angle remaining back to the start, and to the start
                    // otherwise.
                    double rel = Norm((Math.Atan2(y - e.Cy, x - e.Cx) - e.Start) * sign);
                    double relc = Math.Max(0, Math.Min(Math.Abs(e.Sweep), rel));
                    if (rel > Math.Abs(e.Sweep)) relc = rel - Math.Abs(e.Sweep) < 2 * Math.PI - rel ? Math.Abs(e.Sweep) : 0;
                    l = e.S0 + relc * e.Radius;
                    double r = Math.Sqrt((x - e.Cx) * (x - e.Cx) + (y - e.Cy) * (y - e.Cy));
                    // For a left arc (sign +) the centre is on the left, so points outside the
                    // circle lie on the right and get a positive dev; a right arc flips this.
                    dev = sign > 0 ? r - e.Radius : e.Radius - r;
                }
                q = At(l);
                double d = Math.Sqrt((x - q.X) * (x - q.X) + (y - q.Y) * (y - q.Y));
                if (d < best) { best = d; bestS = l; bestDev = dev; }
            }
            return (bestS, bestDev, best);
        }

        /// <summary>
        /// Wraps an angle into [0, 2π) by whole turns.
        /// </summary>
        private static double Norm(double a) { while (a < 0) a += 2 * Math.PI; while (a >= 2 * Math.PI) a -= 2 * Math.PI; return a; }

        /// <summary>Stations between s0 and s1: arcs and spirals sampled at step, straights at their ends.</summary>
        public List<double> Samples(double s0, double s1, double step)
        {
            // The list always starts with s0. Elements wholly outside the range are skipped.
            // Curved elements add n = ceil(length/step) evenly spaced stations, at least 1, and
            // straights add only their clipped end. Example: an arc clipped to 0–25 at step 10
            // adds 8.33, 16.67 and 25.
            var ss = new List<double> { s0 };
            foreach (var e in Elements)
            {
                if (e.S1 <= s0 || e.S0 >= s1) continue;
                double lo = Math.Max(s0, e.S0), hi = Math.Min(s1, e.S1);
                if (e.IsArc || e.IsSpiral)
                {
                    int n = Math.Max(1, (int)Math.Ceiling((hi - lo) / step));
                    for (int i = 1; i <= n; i++) ss.Add(lo + (hi - lo) * i / n);
                }
                else ss.Add(hi);
            }
            // s1 is appended when the elements stop short of it. Distinct merges only exactly
            // equal stations before sorting.
            if (ss[ss.Count - 1] < s1 - 1e-9) ss.Add(s1);
            return ss.Distinct().OrderBy(x => x).ToList();
        }

        /// <summary>Azimuth (°, clockwise from north, 0…360) of a heading measured counter-clockwise from the X axis.</summary>
        public static double Azimuth(double heading)
        {
            // Example: heading 0 (east) gives 90°, π/2 (north) gives 0°, and π (west) gives −90°,
            // which wraps to 270°.
            double a = 90 - heading * 180 / Math.PI;
            while (a < 0) a += 360;
            while (a >= 360) a -= 360;
            return a;
        }

        /// <summary>Angle as degrees, minutes and seconds (118°04'57").</summary>
        public static string Dms(double deg)
        {
            double d = Math.Abs(deg);
            int dd = (int)d;
            double mf = (d - dd) * 60;
            int m = (int)mf;
            // Works on |deg| with the sign prefixed. Seconds are rounded and carried: 10.99999°
            // gives 59' and 60", which becomes 11°00'00".
            double sec = Math.Round((mf - m) * 60);
            if (sec >= 60) { sec -= 60; m++; }
            if (m >= 60) { m -= 60; dd++; }
            return $"{(deg < 0 ? "-" : "")}{dd}°{m:00}'{sec:00}\"";
        }
    }
}
