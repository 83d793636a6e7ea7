/*
 * Turns polylines and outlines into scene meshes draped on the TIN ground model. Walls and
 * conveyors go through Sweep: Runs densifies each polyline at the drape step and splits it
 * wherever the TIN has no ground. A per-kind callback turns each ground Z into bottom and top
 * elevations. AddBox, plus AddPiers for conveyors, then appends triangles into one mesh per layer.
 * Ribbon triangulates each ring, samples ground at every vertex and compacts orphans with
 * DropUnused, while PowerLines builds a line mesh with parabolic sag. TIN lookups use the input
 * coordinates, and only the written vertices pass through origin.Local.
 */
using System.Collections.Generic;
using System.Linq;
using DraneVik.Plugin.Features.OpenPit.Logic;

namespace DraneVik.Plugin.Features.Scene3D.Logic;

/// <summary>
/// Strips built from POLYLINEs that follow the surveyed ground. Each polyline is sampled
/// at the drape step so the strip follows the real contour. Walls and conveyors are one
/// box per segment, from a shallow foundation buried into the terrain at every station up
/// to the wall/deck top. Ribbons are flat surfaces draped on the ground, and power lines
/// are sagging line chains.
/// </summary>
public static class StripMesher
{
    /// <summary>Foundation depth below the draped ground (m).</summary>
    public const double FootDepth = 0.20;
    /// <summary>Conveyor deck thickness (m).</summary>
    public const double ConveyorThickness = 0.30;
    /// <summary>
    /// Target distance between piers along a conveyor run (m). AddPiers rounds the run length to a
    /// whole number of bays, so the actual spacing varies around this value.
    /// </summary>
    public const double ConveyorPierSpacing = 12.0;
    /// <summary>
    /// Side of the square pier cross-section (m). It is also the U extent of each pier face.
    /// </summary>
    public const double ConveyorPierSize = 0.30;
    /// <summary>Line segments per power-line span (the sag curve).</summary>
    public const int SpanDivisions = 8;
    /// <summary>
    /// Upper bound on the drape step (m). It is also the step used when the TIN has no triangles.
    /// </summary>
    public const double MaxDrapeStep = 5.0;

    /// <summary>Drape step: a quarter of the TIN's index cell, clamped to
    /// [0.5, <see cref="MaxDrapeStep"/>]; <see cref="MaxDrapeStep"/> for an empty TIN.</summary>
    public static double DrapeStep(TinModel tin)
        => tin.TriangleCount > 0 ? System.Math.Min(MaxDrapeStep, System.Math.Max(0.5, tin.IndexCell / 4.0)) : MaxDrapeStep;

    // ------------------------------------------------------------------
    // WALL — tuong rao 3D theo dia hinh: tu mong (FootDepth duoi dat) len `height`.
    // ------------------------------------------------------------------
    public static List<SceneMesh> Walls(IEnumerable<RawLine> lines, double height, double thickness, TinModel tin, SceneOrigin origin,
        SceneRole role, string material)
    {
        // Half-thickness is floored at 5 mm, so a zero or negative thickness still gives a box
        // whose sides do not collapse onto each other.
        double half = System.Math.Max(0.005, thickness / 2.0);
        // At each station the wall runs from FootDepth below the ground to height above it. Bottom
        // faces and piers are off because the foot is buried.
        return Sweep(lines, tin, origin, role, material, (l, z) => (z - FootDepth, z + height), half, false, false,
            m =>
            {
                // Metadata is rounded to the millimetre.
                m.Extras["height"] = System.Math.Round(height, 3);
                m.Extras["thickness"] = System.Math.Round(thickness, 3);
            });
    }

    // ------------------------------------------------------------------
    // CONVEYOR — bang tai co ban + tru do.
    // `height` la do cao mat tren bang tai so voi dat, khong phai do day ban.
    // ------------------------------------------------------------------
    public static List<SceneMesh> Conveyor(IEnumerable<RawLine> lines, TinModel tin, SceneOrigin origin, double height, double width)
    {
        // Half-width is floored at 5 cm.
        double half = System.Math.Max(0.05, width / 2.0);
        // The deck top is at least one deck thickness above ground, so the deck bottom never dips
        // below it. For example, height 0.1 gives top 0.3 with the bottom exactly at ground, and
        // AddPiers then places no piers.
        double top = System.Math.Max(ConveyorThickness, height);
        // The deck slab spans ConveyorThickness below its top. A bottom face and piers are
        // requested because it floats above the ground.
        return Sweep(lines, tin, origin, SceneRole.Conveyor, "ZALDELIA_bang_tai", (l, z) => (z + top - ConveyorThickness, z + top), half, true, true,
            m =>
            {
                m.Extras["height"] = System.Math.Round(top, 3);
                m.Extras["width"] = System.Math.Round(width, 3);
            });
    }

    /// <summary>
    /// Shared sweep: drape each polyline into runs, then emit one box per segment into a
    /// mesh per layer. <paramref name="zOf"/> returns the bottom and top face elevations
    /// given the ground Z at each station.
    /// </summary>
    static List<SceneMesh> Sweep(IEnumerable<RawLine> lines, TinModel tin, SceneOrigin origin, SceneRole role, string material,
        System.Func<RawLine, double, (double Z0, double Z1)> zOf, double half, bool bottom, bool piers, System.Action<SceneMesh> extras)
    {
        // Layer names compare case-insensitively, so lines on "Wall" and "WALL" share one mesh.
        Dictionary<string, SceneMesh> byLayer = new(System.StringComparer.OrdinalIgnoreCase);
        // Records first-seen layer order so the output list follows input order rather than
        // dictionary enumeration.
        List<string> order = new();
        // Per layer, counts only the lines that actually added triangles.
        Dictionary<string, int> drawn = new(System.StringComparer.OrdinalIgnoreCase);
        double step = DrapeStep(tin);

        foreach (RawLine line in lines)
        {
            // Null lines and lines with fewer than two points produce nothing.
            if (line?.Points == null || line.Points.Count < 2) continue;
            // A null layer is grouped with lines whose layer name is empty.
            string layer = line.Layer ?? "";
            if (!byLayer.TryGetValue(layer, out SceneMesh? mesh))
            {
                mesh = new SceneMesh
                {
                    Name = SceneRoles.Name(role) + " – " + layer,
                    Role = role,
                    Material = material,
                };
                mesh.Extras["layer"] = layer;
                // Per-kind metadata is stamped once, when the layer's mesh is first created.
                extras(mesh);
                byLayer[layer] = mesh;
                order.Add(layer);
            }

            // Index count before this line, used to tell whether any of its runs produced
            // geometry. All runs may be off the ground.
            int before = mesh.Indices.Count;
            foreach ((List<P3> run, bool closed) in Runs(line, tin, step))
            {
                // One section per draped station: local XY, bottom and top Z from the callback,
                // and the raw ground Z kept for piers.
                List<Sample> sections = run.Select(p =>
                {
                    (double x, double y) = origin.Local(p.X, p.Y);
                    (double z0, double z1) = zOf(line, p.Z);
                    return new Sample { X = x, Y = y, Z0 = z0, Z1 = z1, Ground = p.Z };
                }).ToList();
                // AddBox fills each Sample's arc length S, and AddPiers reads it. AddBox must
                // therefore run first.
                AddBox(mesh, sections, half, closed, bottom);
                if (piers) AddPiers(mesh, sections, closed);
            }
            if (mesh.Indices.Count > before) drawn[layer] = drawn.TryGetValue(layer, out int c) ? c + 1 : 1;
        }

        List<SceneMesh> result = new();
        foreach (string layer in order)
        {
            SceneMesh m = byLayer[layer];
            // Drops layers whose lines all fell outside the ground.
            if (m.Indices.Count == 0) continue;
            m.Extras["lines"] = drawn.TryGetValue(layer, out int c) ? c : 0;
            result.Add(m);
        }
        return result;
    }

    /// <summary>Drape one polyline: drop NaN and duplicate vertices, sample every span at
    /// about <paramref name="step"/>, and return the maximal stretches that have ground under
    /// them. A closed ring fully on the ground stays one closed run; otherwise it is re-rooted
    /// at its first gap so the open stretches end cleanly. A stretch under 2 vertices is dropped.</summary>
    internal static List<(List<P3> Run, bool Closed)> Runs(RawLine line, TinModel tin, double step)
    {
        List<(double X, double Y)> verts = [];
        foreach (P3 p in line.Points)
        {
            if (double.IsNaN(p.X) || double.IsNaN(p.Y)) continue;
            // Vertices within 1e-6 of the previous one are merged so zero-length spans never
            // produce coincident samples.
            if (verts.Count == 0 || Dist(verts[^1], (p.X, p.Y)) > 1e-6) verts.Add((p.X, p.Y));
        }
        // A ring counts as closed only with at least three distinct vertices. An explicit repeat
        // of the first vertex is removed so the seam span is not drawn twice, and the count is
        // re-checked afterwards.
        bool closed = line.Closed && verts.Count > 2;
        if (closed && Dist(verts[^1], verts[0]) <= 1e-6) verts.RemoveAt(verts.Count - 1);
        closed = closed && verts.Count > 2;

        List<(List<P3> Run, bool Closed)> result = [];
        if (verts.Count < 2) return result;

        List<(double X, double Y)> dense = [];
        // A closed ring has one extra span, from the last vertex back to the first.
        int spans = closed ? verts.Count : verts.Count - 1;
        for (int i = 0; i < spans; i++)
        {
            (double X, double Y) a = verts[i], b = verts[(i + 1) % verts.Count];
            // Each span contributes its start vertex only; its end vertex is the next span's
            // start.
            dense.Add(a);
            // A span is cut into ceil(length/step) pieces, and the −1e-9 keeps an exact multiple
            // from rounding up. For length 12 and step 5, seg is 3, adding points at t = 1/3 and
            // 2/3, 4 m apart. The count is capped at 100 000 per span.
            int seg = System.Math.Min(100_000, (int)System.Math.Ceiling(Dist(a, b) / step - 1e-9));
            for (int k = 1; k < seg; k++) { double t = (double)k / seg; dense.Add((a.X + (b.X - a.X) * t, a.Y + (b.Y - a.Y) * t)); }
        }
        // An open line appends its final vertex. A closed ring does not repeat its first.
        if (!closed) dense.Add(verts[^1]);

        double[] z = new double[dense.Count];
        bool[] onGround = new bool[dense.Count];
        // A false TryGetZ marks a sample with no ground under it.
        for (int i = 0; i < dense.Count; i++) onGround[i] = tin.TryGetZ(dense[i].X, dense[i].Y, out z[i]);

        // A ring lying entirely on the ground stays a single closed run.
        if (closed && onGround.All(g => g))
        {
            result.Add((dense.Select((p, i) => new P3(p.X, p.Y, z[i])).ToList(), true));
            return result;
        }

        // For a partly covered ring, the walk starts at the first sample with no ground, so no
        // stretch straddles the seam. FindIndex cannot return −1 here because the all-on-ground
        // case has already returned.
        int root = closed ? System.Array.FindIndex(onGround, g => !g) : 0;
        // A closed walk goes one step past the full circle and lands back on the root gap, which
        // flushes the stretch running up to the seam.
        int loopEnd = closed ? dense.Count + 1 : dense.Count;
        List<P3> stretch = [];
        for (int k = 0; k < loopEnd; k++)
        {
            int j = (root + k) % dense.Count;
            if (onGround[j]) { stretch.Add(new P3(dense[j].X, dense[j].Y, z[j])); continue; }
            // A stretch needs at least two samples to form a segment; shorter ones are discarded.
            if (stretch.Count >= 2) result.Add((stretch, false));
            stretch = [];
        }
        // Flushes an open line's final stretch when it ends on the ground.
        if (stretch.Count >= 2) result.Add((stretch, false));
        return result;
    }

    /// <summary>One box per segment: mitred side faces, a top face, an optional bottom face,
    /// and end caps on an open run. Side UVs run along the arc length.</summary>
    static void AddBox(SceneMesh m, List<Sample> s, double half, bool closed, bool bottom)
    {
        int n = s.Count;
        if (n < 2) return;
        // Cumulative arc length in local XY, starting from S = 0 at the first section.
        for (int i = 1; i < n; i++)
            s[i].S = s[i - 1].S + System.Math.Sqrt((s[i].X - s[i - 1].X) * (s[i].X - s[i - 1].X) + (s[i].Y - s[i - 1].Y) * (s[i].Y - s[i - 1].Y));

        double[] lx = new double[n], ly = new double[n], rx = new double[n], ry = new double[n];
        for (int k = 0; k < n; k++)
        {
            (double X, double Y)? prev = k > 0 ? Dir(s[k - 1], s[k]) : closed ? Dir(s[n - 1], s[k]) : null;
            (double X, double Y)? next = k < n - 1 ? Dir(s[k], s[k + 1]) : closed ? Dir(s[k], s[0]) : null;
            (double X, double Y) din = prev ?? next ?? (1.0, 0.0);
            (double X, double Y) dout = next ?? din;
            // Left normals of the incoming and outgoing directions. Ends of an open run use their
            // single neighbour's direction, and a station with no distinct neighbour falls back to
            // +X.
            double n0x = -din.Y, n0y = din.X, n1x = -dout.Y, n1y = dout.X;
            // The mitre direction is the bisector of the two normals.
            double mx = n0x + n1x, my = n0y + n1y;
            double len = System.Math.Sqrt(mx * mx + my * my);
            double w = half;
            // The normals cancel on a full reversal, a 180° turn. The incoming normal is then used
            // at plain half-width.
            if (len < 1e-9) { mx = n0x; my = n0y; }
            else
            {
                mx /= len; my /= len;
                // The offset is divided by the cosine of half the turn angle so the side walls
                // stay half apart. For a 90° turn the dot is about 0.707 and w is about
                // 1.414·half. The divisor is floored at 0.25, which caps the mitre at four times
                // half.
                w = half / System.Math.Max(0.25, mx * n0x + my * n0y);
            }
            lx[k] = s[k].X + mx * w;
            ly[k] = s[k].Y + my * w;
            rx[k] = s[k].X - mx * w;
            ry[k] = s[k].Y - my * w;
        }

        // A closed run adds a final segment from the last section back to the first.
        int segments = closed ? n : n - 1;
        // Total length includes the closing segment. It becomes the end U of that segment so side
        // UVs do not jump back to 0 at the seam.
        double total = s[n - 1].S + (closed ? System.Math.Sqrt((s[0].X - s[n - 1].X) * (s[0].X - s[n - 1].X) + (s[0].Y - s[n - 1].Y) * (s[0].Y - s[n - 1].Y)) : 0);
        for (int i = 0; i < segments; i++)
        {
            int j = (i + 1) % n;
            Sample a = s[i], b = s[j];
            double u0 = a.S, u1 = j == 0 ? total : b.S;
            BuildingMesher.Quad(m, (rx[i], ry[i]), (rx[j], ry[j]), a.Z0, a.Z1, b.Z0, b.Z1, u0, u1, true);
            BuildingMesher.Quad(m, (lx[i], ly[i]), (lx[j], ly[j]), a.Z0, a.Z1, b.Z0, b.Z1, u0, u1, false);

            int t0 = BuildingMesher.V(m, lx[i], ly[i], a.Z1, lx[i], ly[i]);
            int t1 = BuildingMesher.V(m, rx[i], ry[i], a.Z1, rx[i], ry[i]);
            int t2 = BuildingMesher.V(m, rx[j], ry[j], b.Z1, rx[j], ry[j]);
            int t3 = BuildingMesher.V(m, lx[j], ly[j], b.Z1, lx[j], ly[j]);
            // Two triangles over the top face's four corners.
            m.Indices.AddRange([t0, t1, t2, t0, t2, t3]);

            if (bottom)
            {
                int b0 = BuildingMesher.V(m, lx[i], ly[i], a.Z0, lx[i], ly[i]);
                int b1 = BuildingMesher.V(m, rx[i], ry[i], a.Z0, rx[i], ry[i]);
                int b2 = BuildingMesher.V(m, rx[j], ry[j], b.Z0, rx[j], ry[j]);
                int b3 = BuildingMesher.V(m, lx[j], ly[j], b.Z0, lx[j], ly[j]);
                // Bottom triangles use the reverse vertex order of the top, so the bottom faces
                // the opposite way.
                m.Indices.AddRange([b0, b2, b1, b0, b3, b2]);
            }
        }
        // A closed run has no ends to cap.
        if (closed) return;

        Sample first = s[0], last = s[n - 1];
        // The start and end caps span the full width, with U from 0 to 2·half.
        BuildingMesher.Quad(m, (lx[0], ly[0]), (rx[0], ry[0]), first.Z0, first.Z1, first.Z0, first.Z1, 0, 2 * half, true);
        BuildingMesher.Quad(m, (rx[n - 1], ry[n - 1]), (lx[n - 1], ly[n - 1]), last.Z0, last.Z1, last.Z0, last.Z1, 0, 2 * half, true);
    }

    /// <summary>Square piers under the deck at about <see cref="ConveyorPierSpacing"/>, from
    /// <see cref="FootDepth"/> under the ground up to the deck bottom. No pier where the deck
    /// does not clear the ground.</summary>
    static void AddPiers(SceneMesh m, List<Sample> s, bool closed)
    {
        int n = s.Count;
        // Pier stations are measured along S as filled by AddBox, plus a closed run's closing
        // segment.
        double length = s[n - 1].S + (closed ? Dist((s[0].X, s[0].Y), (s[n - 1].X, s[n - 1].Y)) : 0);
        List<double> stations = [];
        if (!closed) stations.Add(0);
        // Bays are length divided by spacing, rounded to even, with at least one. Length 30 gives
        // 2.5, which rounds to 2, so stations fall at 0, 15 and 30.
        int bays = System.Math.Max(1, (int)System.Math.Round(length / ConveyorPierSpacing));
        for (int i = 1; i < bays; i++) stations.Add(length * i / bays);
        // An open run always gets piers at both ends. A closed run gets one pier at the seam, where
        // its end station meets its start.
        stations.Add(length);

        double h = ConveyorPierSize / 2;
        int seg = 0;
        foreach (double at in stations)
        {
            while (seg < n - 2 && s[seg + 1].S < at) seg++;
            Sample a = s[seg], b = s[System.Math.Min(seg + 1, n - 1)];
            double span = b.S - a.S;
            if (closed && at > s[n - 1].S) { a = s[n - 1]; b = s[0]; span = length - a.S; }
            // Interpolation parameter on the found segment, clamped to [0, 1]. It is 0 on a
            // zero-length segment.
            double t = span > 0 ? System.Math.Max(0, System.Math.Min(1, (at - a.S) / span)) : 0;
            double x = a.X + (b.X - a.X) * t;
            double y = a.Y + (b.Y - a.Y) * t;
            double ground = a.Ground + (b.Ground - a.Ground) * t;
            // The deck underside is the interpolated Z0 at the station.
            double deck = a.Z0 + (b.Z0 - a.Z0) * t;
            // No pier where the deck underside is at or below the ground.
            if (deck <= ground) continue;

            (double X, double Y)[] corners = [(x - h, y - h), (x + h, y - h), (x + h, y + h), (x - h, y + h)];
            for (int k = 0; k < 4; k++)
                BuildingMesher.Quad(m, corners[k], corners[(k + 1) % 4], ground - FootDepth, deck, ground - FootDepth, deck, 0, ConveyorPierSize, true);
        }
    }

    // ------------------------------------------------------------------
    // RIBBON — mat phang phu theo dia hinh, khong co mat ben.
    // ------------------------------------------------------------------
    /// <summary>One mesh for all rings: each clean, simple ring is densified, triangulated
    /// with an inner grid and draped onto the per-vertex ground Z, lifted by
    /// <paramref name="zOffset"/>. Vertices with no ground are dropped together with their
    /// triangles; broken rings are skipped and reported in <paramref name="warnings"/>.</summary>
    public static List<SceneMesh> Ribbon(IEnumerable<IReadOnlyList<(double X, double Y)>> rings, TinModel tin,
                                         SceneOrigin origin, double zOffset, SceneRole role, string material, string name,
                                         List<string>? warnings = null)
    {
        SceneMesh m = new()
        {
            Name = name,
            Role = role,
            Material = material,
        };
        double step = DrapeStep(tin);
        int drawn = 0, skipped = 0;

        foreach (IReadOnlyList<(double X, double Y)>? outline in rings)
        {
            if (outline is null) continue;
            List<(double X, double Y)> clean = TerrainImprint.CleanRing(outline);
            // Skips rings with fewer than three points, near-zero area, or self-crossings.
            if (clean.Count < 3 || Core.Geometry.Polygon2D.Area(clean) < 1e-6 || !RegionClip.IsSimple(clean))
            { skipped++; continue; } // degenerate or self-crossing ring

            List<(double X, double Y)> pts = RingTriangulator.Densify(RingTriangulator.Ccw(clean), step);
            List<(double X, double Y)>? grid = RingTriangulator.InnerGrid(pts, step, step * 0.25, 200_000);
            RingTriangulator.Result? res = RingTriangulator.Triangulate(pts, null, grid)
                                           ?? RingTriangulator.Triangulate(pts); // retry without the inner grid
            // Both triangulation attempts failed.
            if (res is null) { skipped++; continue; }

            // Every vertex samples its own ground Z; vertices with no ground are dropped.
            int[] idx = new int[res.Points.Count];
            for (int k = 0; k < idx.Length; k++)
            {
                (double X, double Y) p = res.Points[k];
                // −1 marks a vertex with no ground under it.
                idx[k] = -1;
                if (!tin.TryGetZ(p.X, p.Y, out double z)) continue;
                (double lx, double ly) = origin.Local(p.X, p.Y);
                idx[k] = BuildingMesher.V(m, lx, ly, z + zOffset, lx, ly);
            }

            int before = m.Indices.Count;
            // The t + 2 bound ignores a trailing partial triangle.
            for (int t = 0; t + 2 < res.Triangles.Count; t += 3)
            {
                int a = idx[res.Triangles[t]], b = idx[res.Triangles[t + 1]], c = idx[res.Triangles[t + 2]];
                // A triangle is kept only when all three of its corners have ground.
                if (a >= 0 && b >= 0 && c >= 0) m.Indices.AddRange([a, b, c]);
            }
            // Counts only rings that contributed at least one triangle.
            if (m.Indices.Count > before) drawn++;
        }
        // Skipped rings are reported only when a warnings list was passed.
        if (skipped > 0) warnings?.Add($"{name}: {skipped} vòng hỏng (tự cắt / dưới 3 đỉnh) — bỏ qua.");
        if (m.Indices.Count == 0) return [];
        // Removes vertices that were added but whose triangles were all dropped.
        DropUnused(m);

        m.Extras["rings"] = drawn;
        m.Extras["z_offset"] = System.Math.Round(zOffset, 3);
        return [m];
    }

    // ------------------------------------------------------------------
    // POWERLINE — day dien tren khong, vong xuong giua moi nhip.
    // ------------------------------------------------------------------
    /// <summary>
    /// Each polyline -> a chain of line segments, <see cref="SpanDivisions"/> per span, from
    /// ground Z + <paramref name="height"/> with <paramref name="sag"/> m of mid-span dip.
    /// A span with an end off the ground is skipped and the chain restarts after it.
    /// </summary>
    public static List<SceneMesh> PowerLines(IEnumerable<RawLine> lines, TinModel tin, SceneOrigin origin,
                                             double height, double sag)
    {
        SceneMesh m = new()
        {
            Name = SceneRoles.Name(SceneRole.PowerLine),
            Role = SceneRole.PowerLine,
            Material = "ZALDELIA_day_dien",
            IsLines = true,
        };
        int drawn = 0, spans = 0;
        foreach (RawLine line in lines)
        {
            if (line?.Points == null || line.Points.Count < 2) continue;
            // Drop consecutive duplicates and close an unclosed ring's seam.
            List<(double X, double Y)> verts = [];
            foreach (P3 p in line.Points)
                if (!double.IsNaN(p.X) && !double.IsNaN(p.Y) && (verts.Count == 0 || Dist(verts[^1], (p.X, p.Y)) > 1e-6)) verts.Add((p.X, p.Y));
            // A closed polyline gets its first vertex appended so the closing span is drawn.
            if (line.Closed && verts.Count > 2 && Dist(verts[^1], verts[0]) > 1e-6) verts.Add(verts[0]);
            if (verts.Count < 2) continue;

            double?[] z = new double?[verts.Count];
            // Each vertex's Z is ground plus height, or null where there is no ground.
            for (int i = 0; i < verts.Count; i++) z[i] = tin.TryGetZ(verts[i].X, verts[i].Y, out double g) ? g + height : null;
            int before = spans;
            // Holds the index of the previous span's last vertex, so consecutive spans share their
            // joint. −1 means the chain is broken.
            int chain = -1;
            for (int i = 0; i + 1 < verts.Count; i++)
            {
                // A span with either end off the ground is skipped and breaks the chain.
                if (z[i] is not double h0 || z[i + 1] is not double h1) { chain = -1; continue; }
                (double x0, double y0) = origin.Local(verts[i].X, verts[i].Y);
                (double x1, double y1) = origin.Local(verts[i + 1].X, verts[i + 1].Y);
                int cur = chain >= 0 ? chain : m.AddVertex(x0, y0, h0);
                for (int k = 1; k <= SpanDivisions; k++)
                {
                    double t = (double)k / SpanDivisions;
                    // Linear height minus the parabola 4·sag·t·(1−t), which is 0 at both ends and
                    // exactly sag at t = 0.5, the k = 4 point with 8 divisions.
                    int next = m.AddVertex(x0 + (x1 - x0) * t, y0 + (y1 - y0) * t,
                        h0 + (h1 - h0) * t - 4 * sag * t * (1 - t));
                    // In this line mesh, each index pair is one segment.
                    m.Indices.Add(cur);
                    m.Indices.Add(next);
                    cur = next;
                }
                chain = cur;
                spans++;
            }
            // Counts polylines that drew at least one span.
            if (spans > before) drawn++;
        }
        if (m.Indices.Count == 0) return [];
        m.Extras["height"] = System.Math.Round(height, 3);
        m.Extras["sag"] = System.Math.Round(sag, 3);
        m.Extras["lines"] = drawn;
        m.Extras["spans"] = spans;
        m.Extras["span_divisions"] = SpanDivisions;
        return [m];
    }

    static double Dist((double X, double Y) a, (double X, double Y) b) => System.Math.Sqrt((a.X - b.X) * (a.X - b.X) + (a.Y - b.Y) * (a.Y - b.Y));

    /// <summary>Unit direction in local XY, or null for a duplicate section.</summary>
    static (double X, double Y)? Dir(Sample a, Sample b)
    {
        double dx = b.X - a.X, dy = b.Y - a.Y;
        double d = System.Math.Sqrt(dx * dx + dy * dy);
        // Null for sections closer than 1e-12, so callers fall back to the other neighbour's
        // direction.
        return d > 1e-12 ? (dx / d, dy / d) : null;
    }

    /// <summary>
    /// Drop a mesh's orphan vertices — ones no triangle references — and compact the
    /// position and UV arrays, remapping the indices.
    /// </summary>
    internal static void DropUnused(SceneMesh m)
    {
        int n = m.VertexCount;
        bool[] used = new bool[n];
        // Marks every vertex that some index references.
        foreach (int i in m.Indices) used[i] = true;
        // Nothing to compact when every vertex is used.
        if (used.All(u => u)) return;

        int[] remap = new int[n];
        // Old arrays are copied before the originals are cleared and rebuilt in place.
        var pos = new System.Collections.Generic.List<float>(m.Positions);
        var uvs = new System.Collections.Generic.List<float>(m.Uvs);
        // UVs are carried over only when there is exactly one UV pair per vertex. Otherwise Uvs
        // stays empty after the clear.
        bool hasUv = uvs.Count == 2 * n;
        m.Positions.Clear(); m.Uvs.Clear();
        int w = 0;
        for (int v = 0; v < n; v++)
        {
            if (!used[v]) { remap[v] = -1; continue; }
            // Surviving vertices keep their relative order, and remap maps each old index to its
            // new one.
            remap[v] = w++;
            m.Positions.AddRange([pos[3 * v], pos[3 * v + 1], pos[3 * v + 2]]);
            if (hasUv) m.Uvs.AddRange([uvs[2 * v], uvs[2 * v + 1]]);
        }
        // Every index points at a used vertex, so no −1 from remap reaches the mesh.
        for (int k = 0; k < m.Indices.Count; k++) m.Indices[k] = remap[m.Indices[k]];
    }

    sealed class Sample
    {
        /// <summary>
        /// S is arc length, set by AddBox. Ground is the raw ground Z, used by AddPiers.
        /// </summary>
        public double X, Y, Z0, Z1, Ground, S;
    }
}
