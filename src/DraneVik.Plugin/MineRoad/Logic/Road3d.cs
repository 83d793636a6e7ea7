/*
 * Samples stations along the alignment, computes a cross-section at each one against ground
 * sampled either side of the centre line, and turns the sections into 3-D polylines, ribs and a
 * closed outline. Stations feeds Build. Build then threads the same kind of side point across
 * consecutive sections into lines, breaking a line wherever a section lacks that point. The ribs
 * are stitched into a ring, and SelfIntersects tests that ring in plan. Sections stay in ascending
 * station order, and both the lines and the outline depend on that.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DraneVik.Plugin.Features.OpenPit.Logic;

namespace DraneVik.Plugin.Features.MineRoad.Logic;

/// <summary>
/// Build the 3-D lines of a road from its cross-sections. Each side gets the carriageway edge, the
/// shoulder edge, the ditch lines, the berm lines, the slope start and the daylight line. Each station
/// gets one rib from the left toe through the centre line to the right toe. The ribs are then joined into
/// a closed outline of the road strip. Pure (<see cref="Alignment"/> + <see cref="RoadResult"/> + a ground
/// sampler); the plugin draws the lines.
/// </summary>
public static class Road3d
{
    /// <summary>Default along-line step (m).</summary>
    public const double DefaultStep = 5;

    /// <summary>
    /// Stations to build sections at: both ends, every <c>step</c>, every stake, the TĐ/TC of each curve
    /// (plus points half the curve parameter either side of them when the curve has no spiral), and on
    /// circular arcs an extra point every min(<c>step</c>, arc/8) so the ribs bend with them.
    /// </summary>
    public static List<double> Stations(RoadResult r, double step)
    {
        Alignment al = r.Alignment;
        double s0 = al.StartStation, s1 = al.EndStation;
        // The 0.5 m floor keeps the loop below finite; a zero or negative step would otherwise
        // divide by zero or never advance.
        step = Math.Max(0.5, step);
        var stations = new List<double> { s0, s1 };
        // For example, s0 = 0, s1 = 23 and step 5 give n = 4, adding 5, 10, 15 and 20, while 23 is
        // already in the list.
        int n = (int)Math.Floor((s1 - s0) / step);
        for (int i = 1; i <= n; i++) stations.Add(s0 + i * step);
        stations.AddRange(r.Stakes.Select(k => k.Station));
        for (int i = 0; i < al.Curves.Count; i++)
        {
            CurveInfo c = al.Curves[i];
            // A curve with no matching CurveParams entry gets et = 0, so it adds no half-parameter
            // points.
            double et = i < r.CurveParams.Count ? r.CurveParams[i].Item2 : 0;
            stations.AddRange(new[] { c.StationTd, c.StationTc });
            if (!c.HasSpiral && et > 0)
                stations.AddRange(new[] { c.StationTd - et / 2, c.StationTd + et / 2, c.StationTc - et / 2, c.StationTc + et / 2 });
            double arc = c.StationTc - c.StationTd;
            // An 80 m arc with step 5 gives min(5, 10) = 5. A 2 m arc gives min(5, max(0.5, 0.25))
            // = 0.5. A non-positive arc adds nothing in the loop.
            double arcStep = Math.Min(step, Math.Max(0.5, arc / 8));
            // Stopping 1e-6 short of TC avoids a duplicate of the TC station already added.
            for (double s = c.StationTd + arcStep; s < c.StationTc - 1e-6; s += arcStep) stations.Add(s);
        }
        // Values within 1e-9 outside the range are clamped onto s0 or s1 rather than dropped, and
        // the list is sorted for the dedupe pass.
        stations = stations.Where(s => s >= s0 - 1e-9 && s <= s1 + 1e-9).Select(s => Math.Max(s0, Math.Min(s1, s))).OrderBy(s => s).ToList();
        // A station is kept only when it is more than 0.05 m past the last kept one, except that
        // s1 overwrites a close neighbour. For example, with 22.97 kept, 23 replaces it, so the
        // list always ends exactly at s1.
        var clean = new List<double>();
        foreach (double s in stations)
            if (clean.Count == 0 || s - clean[^1] > 0.05) clean.Add(s);
            else if (Math.Abs(s - s1) < 1e-9) clean[^1] = s1;
        return clean;
    }

    /// <summary>
    /// Build the lines. <c>ground</c> returns the ground profile along the section line between the two
    /// given points, one ground width either side of the alignment (plugin supplies it from a TIN); null → no surface and no slopes.
    /// </summary>
    public static Road3dResult Build(RoadResult r, Func<IReadOnlyList<(double Station, double Offset)>, Profile>? ground, double step)
    {
        Alignment al = r.Alignment;
        RoadDesign d = r.Design;
        // Ground is probed at least 5 m either side, even when the template asks for less.
        double w = Math.Max(5, d.Template.GroundWidth);                        // ground probe width either side
        List<double> sta = Stations(r, step);
        var secs = new List<CrossResult>();
        var res = new Road3dResult();
        // Maps a station, a signed offset and an elevation to a world point through the
        // alignment's offset function.
        P3 At(double s, OZ p) { var (x, y) = al.Offset(s, p.O); return new P3(x, y, p.Z); }
        foreach (double s in sta)
        {
            // The profile spans 2w. Returned S values are shifted by −w, so a sample at S = w
            // lands on offset 0. With no sampler the profile stays empty.
            var prof = new Profile { Length = 2 * w };
            if (ground != null)
                foreach (List<SZ> part in ground(new[] { al.Offset(s, -w), al.Offset(s, +w) }).Parts)
                    prof.Parts.Add(part.Select(p => new SZ(p.S - w, p.Z)).ToList());
            CrossResult x = CrossSection.Compute(s, r.Vertical.Elevation(s), prof, d.Template, r.StateAt(s), d.Vehicle.Tire);
            secs.Add(x);
            res.Stations.Add(s);
            // A section with either side off the surface counts once as outside. Open-slope counts
            // are taken only when both sides reached the surface.
            if (x.Left.Kind == SideKind.None || x.Right.Kind == SideKind.None) res.Outside++;   // road edge past the surface
            else { if (!x.Left.Closed) res.OpenLeft++; if (!x.Right.Closed) res.OpenRight++; }
        }
        res.Lines.Add(new Road3dLine(Road3dKind.Axis, 0, secs.Select(x => At(x.Station, new OZ(0, x.DesignZ))).ToList()));
        foreach (int side in new[] { -1, +1 })
        {
            // Walks the sections in order and collects the picked point of this side. A missing
            // point ends the current run, and runs shorter than two points are dropped. For
            // example, points at sections 1, 2 and 4 give one line of two points, and the lone
            // point at 4 is discarded.
            void line(Road3dKind kind, Func<CrossSide, OZ?> pick)
            {
                var pts = new List<P3>();
                foreach (CrossResult x in secs)
                {
                    // A side of −1 reads Left and +1 reads Right.
                    OZ? o = pick(side >= 0 ? x.Right : x.Left);
                    if (o is OZ p) pts.Add(At(x.Station, p));
                    else { if (pts.Count >= 2) res.Lines.Add(new Road3dLine(kind, side, pts)); pts = new List<P3>(); }
                }
                if (pts.Count >= 2) res.Lines.Add(new Road3dLine(kind, side, pts));
            }
            // The first section point of a side is taken as the carriageway edge.
            line(Road3dKind.Lane, c => c.Points.Count > 0 ? c.Points[0] : null);                                         // carriageway edge
            if (d.Template.Shoulder > 0) line(Road3dKind.Shoulder, c => Find(c, c.ShoulderEdge));                        // shoulder edge
            line(Road3dKind.Ditch, c => c.DitchIn.HasValue ? Find(c, c.DitchIn.Value) : null);                           // ditch: inner top, bottom, outer top
            // DitchBottom with first set takes the bottom point nearest the centre line, and the
            // next line takes the farthest one.
            line(Road3dKind.Ditch, c => c.DitchIn.HasValue && c.DitchOut.HasValue ? DitchBottom(c, first: true) : null);
            line(Road3dKind.Ditch, c => c.DitchIn.HasValue && c.DitchOut.HasValue ? DitchBottom(c, first: false) : null);
            line(Road3dKind.Ditch, c => c.DitchOut.HasValue ? Find(c, c.DitchOut.Value) : null);
            // A per-iteration copy of the index is used by the lambda. Berm points 1 to 3 are read
            // only when the berm has exactly four entries.
            for (int i = 1; i <= 3; i++) { int ii = i; line(Road3dKind.Berm, c => c.Berm.Count == 4 ? c.Berm[ii] : null); }
            // The slope-start line is skipped where it coincides with the catch point, since there
            // is no slope there.
            line(Road3dKind.SlopeStart, c => (c.Kind != SideKind.None && Math.Abs(c.SlopeStart - c.Catch) > 1e-6) ? Find(c, c.SlopeStart) : null);
            // The daylight line uses the last point, and only on sides whose slope closed with the
            // ground.
            line(Road3dKind.Catch, c => (c.Kind != SideKind.None && c.Closed && c.Points.Count > 0) ? c.Points[^1] : null);   // outer daylight / foot of slope
        }
        foreach (CrossResult x in secs)                                                                        // one rib per station, left toe to right toe
        {
            var rib = new List<P3>();
            List<OZ> left = SidePoints(x.Left);
            // The left points are reversed so the rib runs from the left toe inward to the centre
            // line, then outward to the right toe.
            for (int i = left.Count - 1; i >= 0; i--) rib.Add(At(x.Station, left[i]));
            rib.Add(At(x.Station, new OZ(0, x.DesignZ)));
            rib.AddRange(SidePoints(x.Right).Select(p => At(x.Station, p)));
            res.Ribs.Add(new Road3dLine(Road3dKind.Rib, 0, rib));
        }
        // The ring goes forward along the left ends, across the last rib, back along the right
        // ends, then across the first rib reversed. For example, n = 3 gives L1, rib 2 from L to
        // R, R1, then rib 0 from R to L.
        if (res.Ribs.Count >= 2)                                                                               // close the strip outline
        {
            int n = res.Ribs.Count;
            for (int i = 1; i < n - 1; i++) res.Outline.Add(res.Ribs[i].Points[0]);                             // left ends of the inner ribs
            res.Outline.AddRange(res.Ribs[n - 1].Points);                                                       // last rib, toe to toe
            for (int i = n - 2; i >= 1; i--) res.Outline.Add(res.Ribs[i].Points[^1]);                           // back along the right ends
            res.Outline.AddRange(res.Ribs[0].Points.AsEnumerable().Reverse());                                  // first rib, toe to toe
            if (SelfIntersects(res.Outline))
                res.Notes.Add("Biên dải đường tự cắt (taluy bụng cong rộng hơn bán kính, hoặc tim gấp) — bề mặt chỗ đó có thể sai, kiểm tra trên bình đồ.");
        }
        if (ground == null) res.Notes.Add("Chưa có bề mặt nền — chỉ có tim, mép đường, chưa có taluy.");
        if (res.Outside > 0) res.Notes.Add($"{res.Outside} / {secs.Count} mặt cắt có mép lề ngoài bề mặt nền — đoạn đó không có taluy.");
        int open = res.OpenLeft + res.OpenRight;
        if (open > 0)
            res.Notes.Add($"{open} mặt cắt có taluy không chạm nền trong dải {w:0} m mỗi bên (trái {res.OpenLeft}, phải {res.OpenRight}) — "
                + "đường đỉnh / chân taluy ngắt ở đó; tăng \"Lấy địa hình mỗi bên\" (thẻ Mặt cắt ngang) hoặc mở rộng bề mặt nền.");
        return res;
    }

    /// <summary>The side's section points, with the two inner berm points put in before the berm's outer point.</summary>
    internal static List<OZ> SidePoints(CrossSide c)
    {
        // The points are copied so that inserting berm points leaves the section itself unchanged.
        var pts = c.Points.ToList();
        if (c.Berm.Count == 4)
        {
            // The berm's outer point is found by offset and elevation within 1e-6. When it is not
            // found, nothing is inserted.
            int at = pts.FindIndex(p => Math.Abs(p.O - c.Berm[3].O) < 1e-6 && Math.Abs(p.Z - c.Berm[3].Z) < 1e-6);
            if (at >= 0) pts.InsertRange(at, new[] { c.Berm[1], c.Berm[2] });
        }
        return pts;
    }

    static OZ? Find(CrossSide c, double o)
    {
        // Returns the first point whose offset is within 1e-6. A null result breaks the line at
        // that section.
        foreach (OZ p in c.Points) if (Math.Abs(p.O - o) < 1e-6) return p;
        return null;
    }

    static OZ? DitchBottom(CrossSide c, bool first)
    {
        // The bounds do not depend on the order of the ditch offsets. Only points strictly inside
        // them count, sorted by distance from the centre line, so with one inner point both calls
        // return the same point.
        double lo = Math.Min(c.DitchIn!.Value, c.DitchOut!.Value), hi = Math.Max(c.DitchIn.Value, c.DitchOut.Value);
        var between = c.Points.Where(p => p.O > lo + 1e-6 && p.O < hi - 1e-6).OrderBy(p => Math.Abs(p.O)).ToList();
        if (between.Count == 0) return null;
        return first ? between[0] : between[^1];
    }

    /// <summary>True when two non-adjacent edges of the closed ring cross in plan.</summary>
    internal static bool SelfIntersects(IReadOnlyList<P3> ring)
    {
        int n = ring.Count;
        // Three or fewer points have no non-adjacent edge pair.
        if (n < 4) return false;
        for (int i = 0; i < n; i++)
        {
            P3 a = ring[i], b = ring[(i + 1) % n];
            double minX = Math.Min(a.X, b.X), maxX = Math.Max(a.X, b.X);
            double minY = Math.Min(a.Y, b.Y), maxY = Math.Max(a.Y, b.Y);
            // Starting at i + 2 skips the adjacent next edge.
            for (int j = i + 2; j < n; j++)
            {
                if (i == 0 && j == n - 1) continue;                                                            // closing edge touches the first
                P3 c = ring[j], e = ring[(j + 1) % n];
                // A bounding-box rejection avoids the orientation test for edges that are clearly
                // apart in plan.
                if (Math.Max(c.X, e.X) < minX || Math.Min(c.X, e.X) > maxX || Math.Max(c.Y, e.Y) < minY || Math.Min(c.Y, e.Y) > maxY) continue;
                if (Cross(a, b, c, e)) return true;
            }
        }
        return false;
    }

    static bool Cross(P3 a, P3 b, P3 c, P3 d)
    {
        // This is the z of the cross product of p→q and p→r, positive when r lies left of p→q.
        double O(P3 p, P3 q, P3 r) => (q.X - p.X) * (r.Y - p.Y) - (q.Y - p.Y) * (r.X - p.X);
        double o1 = O(c, d, a), o2 = O(c, d, b), o3 = O(a, b, c), o4 = O(a, b, d);
        // Both pairs must lie strictly on opposite sides beyond 1e-9. Touching or collinear edges,
        // such as a shared vertex, are therefore not counted as crossing.
        return ((o1 > 1e-9 && o2 < -1e-9) || (o1 < -1e-9 && o2 > 1e-9))
            && ((o3 > 1e-9 && o4 < -1e-9) || (o3 < -1e-9 && o4 > 1e-9));
    }
}
