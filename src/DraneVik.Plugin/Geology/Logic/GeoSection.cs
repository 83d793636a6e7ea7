/*
 * Projects borehole data onto a section polyline and derives the lines a section drawing is built
 * from. Project turns plan coordinates into a chainage along the line and a signed offset from it.
 * Holes runs every trajectory point, interval and seam contact through Project and returns the
 * holes sorted by collar chainage. Bands walks those sorted holes to join each seam into roof and
 * floor lines, breaking at faults or at holes that passed the seam without recording it.
 * Crossings, ZAt, RoofBelowFloor and FitToDrift then work on those chainage–level lines to place
 * drifts and check that roofs stay above floors.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DraneVik.Plugin.Core.Geometry;

namespace DraneVik.Plugin.Features.Geology.Logic;

public static class GeoSection
{
    // ----- Geometry on the section line --------------------------------------

    /// <summary>Length of the section polyline.</summary>
    public static double Length(IReadOnlyList<(double X, double Y)> line)
    {
        // Sums the straight segment lengths, so a line with fewer than two points has length 0.
        var total = 0.0;
        for (int i = 1; i < line.Count; i++)
            total += Math.Sqrt(Sq(line[i].X - line[i - 1].X) + Sq(line[i].Y - line[i - 1].Y));
        return total;
    }

    static double Sq(double v) => v * v;

    /// <summary>Signed offset from the section line, plus the chainage along it.
    /// Positive when the point lies to the left of the direction of travel.</summary>
    public static StationOffset Project(IReadOnlyList<(double X, double Y)> line, double x, double y)
    {
        // With no line there is nothing to measure against, so chainage and offset are both 0.
        if (line.Count == 0) return new StationOffset(0, 0);
        // A single point has no direction, so the offset is the plain distance, never negative, at
        // chainage 0.
        if (line.Count == 1) return new StationOffset(0, Math.Sqrt(Sq(x - line[0].X) + Sq(y - line[0].Y)));

        // The nearest vertex is ambiguous at the joints of a multi-leg line — a
        // point that closest to B might lie on either segment. Judge offset sign
        // by the segment actually hit, not by whichever vertex turned up first.
        double best = double.MaxValue;
        // s holds the signed offset of the nearest segment so far, bestS its chainage, and lead
        // the total length of all earlier segments.
        double s = 0, bestS = 0, lead = 0;

        for (int i = 1; i < line.Count; i++)
        {
            var (px, py) = line[i - 1];
            var (qx, qy) = line[i];
            var dx = qx - px; var dy = qy - py;
            var L2 = dx * dx + dy * dy;
            var L = Math.Sqrt(L2);
            // u is the foot of the perpendicular along the segment, clamped to 0 at the start and
            // 1 at the end; a zero-length segment uses its start point. E.g. segment (0,0)-(10,0)
            // and point (4,3) give u=0.4, foot (4,0), distance 3, chainage lead+4, and
            // cross=10*3=30, so the offset is +3.
            var u = L2 > 0 ? Math.Max(0, Math.Min(1, ((x - px) * dx + (y - py) * dy) / L2)) : 0;

            var cx = px + u * dx;
            var cy = py + u * dy;
            var dist = Math.Sqrt(Sq(x - cx) + Sq(y - cy));
            // The strict comparison keeps the earlier segment when two are equally near, as
            // happens at a shared vertex.
            if (dist < best)
            {
                best = dist;
                bestS = lead + u * L;
                // Cross product of the direction of travel with the vector from
                // the line to the point — its sign alone tells the side.
                var cross = dx * (y - py) - dy * (x - px);
                s = cross >= 0 ? dist : -dist;
            }
            lead += L;
        }

        return new StationOffset(bestS, s);
    }

    // ----- Assembling a section ----------------------------------------------

    public static List<SectionHole> Holes(GeoProject p, RockTable rocks,
        IReadOnlyList<(double X, double Y)> line, double maxOffset)
    {
        var res = new List<SectionHole>();
        foreach (var h in p.Holes)
        {
            var traj = h.Trajectory(p.UseDeviation);
            // A hole without a trajectory can't be placed, so it is left out.
            if (traj.Count == 0) continue;

            var path = traj.Select(b =>
            {
                var pr = Project(line, b.Y, b.X);
                return new SectionPoint(b.Depth, pr.S, pr.Offset, b.Z);
            }).ToList();

            // A hole is kept when any trajectory point comes within maxOffset of the line on
            // either side, so a deviated hole can qualify even when its collar lies farther off.
            var offset = path.Min(t => Math.Abs(t.Offset));
            if (offset > maxOffset) continue;

            // Each interval's ends are found on the trajectory by depth through Borehole.At and
            // projected the same way as the path points.
            var strips = h.Intervals().Select(iv => new SectionStrip(iv,
                new SectionPoint(iv.From,
                    Project(line, Borehole.At(traj, iv.From).Y, Borehole.At(traj, iv.From).X).S,
                    Project(line, Borehole.At(traj, iv.From).Y, Borehole.At(traj, iv.From).X).Offset,
                    Borehole.At(traj, iv.From).Z),
                new SectionPoint(iv.To,
                    Project(line, Borehole.At(traj, iv.To).Y, Borehole.At(traj, iv.To).X).S,
                    Project(line, Borehole.At(traj, iv.To).Y, Borehole.At(traj, iv.To).X).Offset,
                    Borehole.At(traj, iv.To).Z)))
                .ToList();

            var seams = p.SeamsOf(h, rocks).Select(s =>
            {
                var roof = Borehole.At(traj, s.Roof);
                var floor = Borehole.At(traj, s.Floor);
                var ro = Project(line, roof.Y, roof.X);
                var fo = Project(line, floor.Y, floor.X);
                return new SectionSeam(s,
                    new SectionPoint(s.Roof, ro.S, ro.Offset, roof.Z),
                    new SectionPoint(s.Floor, fo.S, fo.Offset, floor.Z));
            }).ToList();

            // The collar is projected from the hole's own coordinates and stored at depth 0.
            var col = Project(line, h.Y, h.X);
            res.Add(new SectionHole(h,
                new SectionPoint(0, col.S, col.Offset, h.Z),
                offset, path, strips, seams));
        }
        // Sorting by collar chainage gives the left-to-right order that Bands relies on when it
        // links neighbouring holes.
        res.Sort((a, b) => a.Collar.S.CompareTo(b.Collar.S));
        return res;
    }

    // ----- Seam bands across boreholes ---------------------------------------

    /// <summary>
    /// Connect the same seam from one hole to the next. The band's roof is the
    /// seam's roof line, its floor is the seam's floor line, and a band ends
    /// where a fault cuts it or where a hole that went below it has no record of it.
    /// </summary>
    public static List<SeamBand> Bands(IReadOnlyList<SectionHole> holes,
        IReadOnlyList<IReadOnlyList<(double Chainage, double Depth)>> faults = null)
    {
        var res = new List<SeamBand>();
        // Only holes flagged Real take part; the others neither carry a band nor break one.
        holes = holes.Where(h => h.Hole.Real).ToList();
        // Seam names are matched ignoring case, so names that differ only in case join into one
        // band.
        foreach (var name in holes.SelectMany(h => h.Seams.Select(s => s.Hit.Seam)).Distinct(StringComparer.OrdinalIgnoreCase).ToList())
        {
            SectionSeam Find(SectionHole h) => h.Seams.FirstOrDefault(s =>
                string.Equals(s.Hit.Seam, name, StringComparison.OrdinalIgnoreCase));

            var run = new List<(SectionHole Hole, SectionSeam Seam)>();
            // Flush emits the run as a band only when it spans at least two holes, since one hole
            // gives nothing to connect. It always empties the run.
            void Flush()
            {
                if (run.Count >= 2)
                    res.Add(new SeamBand(run[0].Seam.Hit.Seam,
                        run.Select(l => (l.Seam.Roof.S, l.Seam.Roof.Z)).ToList(),
                        run.Select(n => (n.Seam.Floor.S, n.Seam.Floor.Z)).ToList(),
                        run.Select(t => t.Hole.Hole.Name).ToList()));
                run.Clear();
            }

            for (int n = 0; n < holes.Count; n++)
            {
                var s = Find(holes[n]);
                if (s != null)
                {
                    // A fault crossing either the roof piece or the floor piece between the
                    // previous hole and this one closes the band there, and this hole starts a new
                    // run.
                    if (run.Count > 0 && faults != null && faults.Count > 0
                        && (FaultGeometry.Cuts(faults, (run[^1].Seam.Roof.S, run[^1].Seam.Roof.Z), (s.Roof.S, s.Roof.Z))
                            || FaultGeometry.Cuts(faults, (run[^1].Seam.Floor.S, run[^1].Seam.Floor.Z), (s.Floor.S, s.Floor.Z))))
                        Flush();
                    run.Add((holes[n], s));
                    continue;
                }
                if (run.Count == 0) continue;

                // The seam is missing in this hole. That only ends the band where
                // the hole went deeper than the seam's expected floor; a hole that
                // stopped short of it says nothing about the seam.
                SectionSeam next = null;
                // Looks ahead for the next hole that has the seam, so the expected floor can be
                // interpolated between the holes on either side of this one.
                for (int m = n + 1; m < holes.Count && next == null; m++) next = Find(holes[m]);
                double floor = holes[n].Bottom.Z;
                // Example: a previous floor at chainage 100, level -50, a next floor at 200, level
                // -70, and this hole's bottom at chainage 150 give an expected floor of -60. A
                // bottom at -65 went below it and breaks the band; a bottom at -55 leaves the run
                // open, and the band passes over this hole.
                if (floor < ExpectedFloor(run[^1].Seam.Floor, next?.Floor, holes[n].Bottom.S))
                    Flush();
            }
            // Closes whatever run is still open after the last hole.
            Flush();
        }
        return res;
    }

    /// <summary>Where a seam running between two holes should have reached, judging by its floor line.</summary>
    public static double ExpectedFloor(SectionPoint prev, SectionPoint? next, double s)
    {
        // Without a next point, or when both points share a chainage, the previous floor level is
        // held flat.
        if (next == null || Math.Abs(next.Value.S - prev.S) < 1e-9) return prev.Z;
        // Because u is clamped to 0..1, a chainage outside the pair takes the level of the nearer
        // end.
        var u = Math.Max(0, Math.Min(1, (s - prev.S) / (next.Value.S - prev.S)));
        return prev.Z + u * (next.Value.Z - prev.Z);
    }

    /// <summary>
    /// How tall to draw a drift section. Never shorter than half the width.
    /// </summary>
    public static double DriftHeight(double height, double width) => Math.Max(height, width / 2);

    // ----- Drift cross-sections ----------------------------------------------

    /// <summary>
    /// Chainage of every place where a drift's path crosses the section line,
    /// with the path's level there when it is known.
    /// </summary>
    public static List<(double S, double? Z)> Crossings(
        IReadOnlyList<(double X, double Y)> line,
        IReadOnlyList<(double X, double Y, double? Z)> path)
    {
        var res = new List<(double, double?)>();
        double lead = 0;
        for (int i = 1; i < line.Count; i++)
        {
            var (px, py) = line[i - 1]; var (qx, qy) = line[i];
            var L = Math.Sqrt(Sq(qx - px) + Sq(qy - py));
            for (int j = 1; j < path.Count; j++)
            {
                var (ax, ay, az) = path[j - 1]; var (bx, by, bz) = path[j];
                // Intersection of this piece of the path with this piece of the
                // section line; the chainage is measured the same way as in Project().
                double dx = qx - px, dy = qy - py;
                double ex = bx - ax, ey = by - ay;
                // t is the position along the section segment and u the position along the path
                // piece, each from 0 to 1 within its piece. den is zero for parallel pieces, which
                // are skipped, so collinear overlaps yield no crossing.
                double den = dx * ey - dy * ex;
                if (Math.Abs(den) < 1e-12) continue;
                double t = ((ax - px) * ey - (ay - py) * ex) / den;
                double u = ((ax - px) * dy - (ay - py) * dx) / den;
                // The small tolerance keeps crossings that land exactly on a piece's end.
                if (t < -1e-9 || t > 1 + 1e-9 || u < -1e-9 || u > 1 + 1e-9) continue;
                double? z = null;
                // The level is interpolated along the path piece by u. With only one end known,
                // that end's level is used; with neither known, it stays null.
                if (az != null && bz != null) z = az.Value + u * (bz.Value - az.Value);
                else if (az != null) z = az;
                else if (bz != null) z = bz;
                // Chainage is the length of earlier section segments plus t along this one.
                // Results come in section-segment order, then path order, not sorted by chainage.
                res.Add((lead + t * L, z));
            }
            lead += L;
        }
        return res;
    }

    /// <summary>Level of a chainage along the section's polyline, or null outside it.</summary>
    public static double? ZAt(IReadOnlyList<(double S, double Z)> pts, double s)
    {
        // Expects pts in ascending chainage. The first segment containing s answers, with a small
        // tolerance at its ends; fewer than two points always give null.
        for (int i = 1; i < pts.Count; i++)
        {
            if (s < pts[i - 1].S - 1e-9 || s > pts[i].S + 1e-9) continue;
            var ds = pts[i].S - pts[i - 1].S;
            // A zero-length segment returns its first level. E.g. (0,10) and (20,30) at s=5 give
            // 10+5/20*20=15.
            return ds > 1e-12 ? pts[i - 1].Z + (s - pts[i - 1].S) / ds * (pts[i].Z - pts[i - 1].Z) : pts[i - 1].Z;
        }
        return null;
    }

    /// <summary>
    /// Where one polyline dips below another — the roof below the floor. Returns
    /// the smallest chainage where that happens, or null when it never does.
    /// </summary>
    public static double? RoofBelowFloor(IReadOnlyList<(double S, double Z)> roof,
        IReadOnlyList<(double S, double Z)> floor, double tol = 0.01)
    {
        // Both lines are sorted first because ZAt needs ascending chainage.
        var rp = roof.OrderBy(p => p.S).ToList();
        var fp = floor.OrderBy(p => p.S).ToList();
        var hits = new List<double>();
        // Test at every node of both lines.
        foreach (var (s, z) in rp)
        {
            // Nodes outside the other line's range get null and are skipped, so only the stretch
            // both lines cover is compared.
            var f = ZAt(fp, s);
            // tol lets the roof sit up to that much below the floor before it counts.
            if (f != null && z < f.Value - tol) hits.Add(s);
        }
        foreach (var (s, z) in fp)
        {
            var r = ZAt(rp, s);
            if (r != null && r.Value < z - tol) hits.Add(s);
        }
        return hits.Count == 0 ? null : (double?)hits.Min();
    }

    /// <summary>
    /// Make the roof and floor lines at chainage s enclose a drift standing on
    /// floorZ with the given height. Returns whether either line was changed.
    /// </summary>
    public static bool FitToDrift(List<(double S, double Z)> roof, List<(double S, double Z)> floor,
        double s, double floorZ, double height)
    {
        // Nothing changes when s lies outside either line.
        if (ZAt(roof, s) is not { } r || ZAt(floor, s) is not { } f) return false;
        const double tol = 1e-6;
        bool any = false;
        // Example: a drift floor of -100, height 3 and a roof level of -98 at s raise the roof to
        // -97, and a floor level of -99 there is lowered to -100. Lines already clear of the drift
        // stay as they are.
        if (r < floorZ + height - tol) { PlaceNode(roof, s, floorZ + height); any = true; }
        if (f > floorZ + tol) { PlaceNode(floor, s, floorZ); any = true; }
        return any;
    }

    /// <summary>Insert or pull a node to (s, z) in chainage order.</summary>
    internal static void PlaceNode(List<(double S, double Z)> pts, double s, double z)
    {
        // A node within 0.05 of s is reused: its level changes but its chainage stays, so the list
        // gains no near-duplicate nodes.
        int i = pts.FindIndex(p => Math.Abs(p.S - s) < 0.05);
        if (i >= 0) { pts[i] = (pts[i].S, z); return; }
        // Otherwise the new node goes before the first node farther along, or at the end; the
        // order holds only if the list was already sorted.
        int j = pts.FindIndex(p => p.S > s);
        pts.Insert(j < 0 ? pts.Count : j, (s, z));
    }

    /// <summary>Enclosed area of a polygon.</summary>
    public static double PolygonArea(IReadOnlyList<(double X, double Y)> pts) => Polygon2D.Area(pts);
}
