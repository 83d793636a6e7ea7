/*
 * Designs a bench as pure geometry from a picked line, a terrain lookup and an offset routine,
 * with the lookup and the offset routine passed in as delegates. Levels sets the floor heights and
 * HillSide tells which side the ground rises on. Build offsets the line into two edges, then steps
 * cut rings up and fill rings down until each side passes the ground, and collects the breaklines,
 * bands, ring roles and warnings in one BenchShape. Data and Envelope turn those breaklines into
 * surface data and fold the levels' surfaces together. CutFillLength measures a line against the
 * same terrain.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace DraneVik.Plugin.Features.OpenPit.Logic
{
    /// <summary>
    /// KẾ HOẠCH BÃI / V CHÔN — a bench designed along one picked line, taken as the design's CENTRE
    /// (offset both ways by half the width) or as one of its SIDES (the full width on the hill side only).
    /// From both edges, cut slopes rise and fill slopes fall, level by level with their berms, until they
    /// reach the terrain. Pure: nothing is drawn here.
    /// </summary>
    public static class BenchPlan
    {
        /// <summary>How far (m) the down side's lines are laid below the floor.</summary>
        public const double FloorDrop = 0.001;

        /// <summary>The most levels one side is built with.</summary>
        public const int MaxLevels = 60;

        /// <summary>Offsets a polyline to one side (<paramref name="sign"/> = +1 / -1) by
        /// <paramref name="dist"/>; null when it cannot.</summary>
        public delegate List<(double X, double Y)> Offset(IReadOnlyList<(double X, double Y)> line, double dist, int sign);

        // ───────────────────────── the levels ──────────────────────────────────────────────────

        /// <returns>Each column's floor height for the chosen level mode.</returns>
        public static double[] Levels(double[] chain, BenchPlanOptions o, IReadOnlyList<double> ownZ)
        {
            switch (o.CosMode)
            {
                case BenchCosMode.Fixed:
                    // Fixed passes StartZ as both end heights, so the floor is flat at StartZ
                    // along the whole chain.
                    return TrenchDesign.Levels(chain, TrenchCosMode.EndPoints, o.StartZ, o.StartZ, 0, ownZ);
                case BenchCosMode.EndPoints:
                    return TrenchDesign.Levels(chain, TrenchCosMode.EndPoints, o.StartZ, o.EndZ, 0, ownZ);
                case BenchCosMode.Grade:
                    return TrenchDesign.Levels(chain, TrenchCosMode.Grade, o.StartZ, 0, o.Grade, ownZ);
                default:
                    // Any other mode keeps the picked points' own heights; StartZ, EndZ and Grade
                    // play no part here.
                    return TrenchDesign.Levels(chain, TrenchCosMode.Existing, 0, 0, 0, ownZ);
            }
        }

        /// <summary>Whether any of the picked points carries its own level (a non-zero Z).</summary>
        public static bool HasOwnCos(IEnumerable<P3> pts)
        {
            // The test is against zero within 1e-9, so a point placed exactly at level 0 reads as
            // having no level of its own.
            return pts.Any(p => Math.Abs(p.Z) > 1e-9);
        }

        // ───────────────────────── which side is the hill ──────────────────────────────────────

        /// <summary>Which side of the line is higher: +1 = LEFT, -1 = RIGHT (of the line's direction),
        /// 0 = flat. Sampled <paramref name="probe"/> across the line at each of its stations, both sides.</summary>
        public static int HillSide(IReadOnlyList<(double X, double Y)> line,
                                   Func<double, double, double?> terrain, double probe)
        {
            // Sums left-minus-right height differences over the stations where both probes hit the
            // terrain; a miss on either side skips that station.
            double diff = 0;
            int counted = 0;
            foreach (var (a, b) in BenchEdge.Stations(line, closed: false, count: 24))
            {
                var (dx, dy) = a;
                var (ux, uy) = b;
                double nx = -uy, ny = ux;          // the left normal of the direction
                if (!(terrain(dx + nx * probe, dy + ny * probe) is double zL)
                    || !(terrain(dx - nx * probe, dy - ny * probe) is double zR)) continue;
                diff += zL - zR;
                counted++;
            }
            // The mean difference must reach 0.05 m to pick a side. For example, two stations
            // giving 0.3 and -0.1 sum to 0.2, a mean of 0.1, so the result is +1 (left); 0.04 and
            // 0.02 give a mean of 0.03 and return 0.
            if (counted == 0 || Math.Abs(diff / counted) < 0.05) return 0;
            return diff > 0 ? +1 : -1;
        }

        // ───────────────────────── the build ───────────────────────────────────────────────────

        /// <summary>The bench's shape built from its design — <paramref name="baseLine"/> is the line as picked,
        /// its two edges offset from it and each side's rings stacked out from those edges. Nothing is drawn:
        /// the CAD wrapper draws the shape's breaklines.</summary>
        public static BenchShape Build(IReadOnlyList<P3> baseLine, BenchPlanOptions o, int hillSide,
                                       Offset offset, Func<double, double, double?> terrain)
        {
            var xy = baseLine.Select(p => (p.X, p.Y)).ToList();
            var chain = TrenchDesign.Chainage(xy);
            var z = baseLine.Select(p => p.Z).ToArray();
            Breakline Line(List<P3> pts, double dz) => new Breakline(
                Math.Abs(dz) < 1e-12 ? pts : pts.Select(p => new P3(p.X, p.Y, p.Z + dz)).ToList(),
                Closed: false);

            // A 0 from HillSide is mapped to the left, so a Side role still has one side to put
            // the full width on.
            if (hillSide == 0) hillSide = +1;    // a flat level: either side works

            // Centre puts half the width on each side; Side puts the whole width on the hill side
            // and 0 on the other. With Width 20, a Center line gives 10 and 10; a Side line with
            // the hill on the left gives 20 left and 0 right.
            double LevelDist(int side) => o.Role == BenchLineRole.Center ? o.Width / 2 : side == hillSide ? o.Width : 0;
            List<P3> Profile(int side, double dist, double rise)
            {
                // At zero distance the picked line itself is reused, raised by rise, so the
                // non-hill edge of a Side design is the picked line.
                if (dist < 1e-9)
                    return baseLine.Select(p => new P3(p.X, p.Y, p.Z + rise)).ToList();
                var raw = offset(xy, dist, side);
                if (raw == null || raw.Count < 2) return null;
                // The offset is densified at 5.0, then TrenchDesign.Lift gives each point a height
                // from the base line's chain and z, plus rise.
                return TrenchDesign.Lift(TrenchDesign.Densify(raw, 5.0), xy, chain, z, rise);
            }
            // Buries holds when every point with ground under it lies above that ground; points
            // off the terrain never block it, so a ring wholly off the terrain counts as having
            // reached the surface.
            bool Buries(List<P3> r) => r.All(p => !(terrain(p.X, p.Y) is double zg) || p.Z > zg);
            bool Clears(List<P3> r) => r.All(p => !(terrain(p.X, p.Y) is double zg) || p.Z < zg);

            var left = Profile(+1, LevelDist(+1), 0);
            var right = Profile(-1, LevelDist(-1), 0);
            if (left == null || right == null)
                throw new InvalidOperationException(FormattableString.Invariant(
                    $"Không offset được đường một đoạn B = {o.Width:0.##} m (đường tự cắt / cong gắt quá) — sửa đường rồi chạy lại."));

            // the edges, then both sides' rings; the down side is laid FloorDrop below the floor
            var shape = new BenchShape { Base = baseLine.ToList(), Chain = chain, LeftEdge = left, RightEdge = right };
            // The cut pass runs first, then the fill pass; Kind drops the pass it does not need.
            foreach (bool up in new[] { true, false })
            {
                if (up && o.Kind == BenchPlanKind.Fill) continue;
                if (!up && o.Kind == BenchPlanKind.Cut) continue;
                // slope is one face's horizontal run from BenchEdge.Run; gap is the berm width
                // added after each face.
                double rise = up ? o.CutHeight : o.FillHeight, slope = BenchEdge.Run(rise, up ? o.CutAngle : o.FillAngle),
                       gap = up ? o.CutBerm : o.FillBerm;
                var rings = up ? shape.UpRings : shape.DownRings;
                var lines = up ? shape.UpLines : shape.DownLines;
                // The fill pass lays its lines FloorDrop below the cut pass's, so the two passes'
                // copies of each edge do not coincide.
                double lift = up ? 0 : -FloorDrop;

                lines.Add(Line(shape.LeftEdge, lift)); lines.Add(Line(shape.RightEdge, lift));
                if (o.Role == BenchLineRole.Center) lines.Add(Line(shape.Base, lift));

                foreach (int side in new[] { 1, -1 })
                {
                    var inner = side == 1 ? shape.LeftEdge : shape.RightEdge;
                    double dist = LevelDist(side);
                    double innerDist = dist;
                    bool toSurface = false, clipped = false;
                    List<P3> last = null;
                    // Each level steps out one face run and one rise. With Width 20 on a centre
                    // line, face run s and berm 5, level 1's ring sits at 10 + s raised by
                    // CutHeight and its berm ring at 15 + s. Level 2's ring sits at 15 + 2s,
                    // raised by 2·CutHeight.
                    for (int level = 1; level <= MaxLevels; level++)
                    {
                        dist += slope;
                        double floorZ = (up ? 1 : -1) * level * rise;
                        var ring = Profile(side, dist, floorZ + lift);
                        if (ring == null) { clipped = true; break; }    // line too curved to offset further
                        last = ring;
                        bool below = up ? Buries(ring) : Clears(ring);
                        bool walled = gap > 1e-9;

                        // A ring that gets a berm or ends the slope closes a face, so it takes the
                        // face role (SoftSlope up, HardWall down); otherwise it is marked Both.
                        var role = walled || below ? (up ? BenchRingRole.SoftSlope : BenchRingRole.HardWall)
                                                   : BenchRingRole.Both;
                        rings.Add(new BenchRing(ring, role, side, up, level));
                        // A band spans from the last closed ring to this one, with width dist -
                        // innerDist. With no berm, no band is added until the final ring, so that
                        // one band covers every level from the edge out.
                        if (walled || below)
                        {
                            shape.Bands.Add(up ? new BenchBand(ring, inner, dist - innerDist, Up: true)
                                               : new BenchBand(inner, ring, dist - innerDist, Up: false));
                            inner = ring; innerDist = dist;
                        }
                        lines.Add(Line(ring, 0));
                        if (below) { toSurface = true; break; }   // past the terrain — done

                        if (walled)                              // mặt bằng beyond this ring …
                        {
                            dist += gap;
                            // The berm ring has the face ring's height, lies gap further out, and
                            // takes the role opposite the face ring's.
                            var flat = Profile(side, dist, floorZ + lift);
                            if (flat == null) { clipped = true; break; }
                            rings.Add(new BenchRing(flat, up ? BenchRingRole.HardWall : BenchRingRole.SoftSlope, side, up, level));
                            lines.Add(Line(flat, 0));
                            inner = flat; innerDist = dist;
                        }
                    }
                    // Clipped with no ring at all means the side could not start, and with rings
                    // it stopped partway; otherwise, not reaching the surface means MaxLevels ran
                    // out.
                    if (clipped)
                    {
                        string label = (side == 1 ? "bên trái" : "bên phải") + (up ? " (sườn đào)" : " (sườn đắp)");
                        shape.Warnings.Add(last == null
                            ? $"Không dựng được sườn {label} — đường cong gắt / tự cắt khi offset; bề mặt có vách ở đó."
                            : $"Sườn {label} dừng giữa chừng (offset ra ngoài không được nữa) — bề mặt có bậc ở mép.");
                    }
                    else if (!toSurface)
                    {
                        string label = (side == 1 ? "bên trái" : "bên phải") + (up ? " (sườn đào)" : " (sườn đắp)");
                        shape.Warnings.Add($"Sườn {label} đã {MaxLevels} tầng vẫn chưa {(up ? "lên hết" : "xuống hết")} địa hình — bề mặt có bậc ở mép.");
                    }
                }
            }
            return shape;
        }

        // ───────────────────────── the surface ─────────────────────────────────────────────────

        /// <returns>The breaklines with at least two points, as a surface's data.</returns>
        public static SurfaceData Data(IEnumerable<Breakline> lines)
        {
            var data = new SurfaceData();
            data.Breaklines.AddRange(lines.Where(l => l.Points.Count >= 2));
            return data;
        }

        /// <summary>Folds the levels' surfaces into one, pair by pair, composed one way for the up side and
        /// the other for the down side.</summary>
        public static SurfaceData Envelope(IReadOnlyList<SurfaceData> parts, bool up)
        {
            // An empty list throws; a single part is returned as it is, without building a TIN.
            if (parts.Count == 0) throw new InvalidOperationException("Không có tầng nào.");
            if (parts.Count == 1) return parts[0];
            var acc = parts[0];
            var tin = TinBuilder.Build(acc, new TinBuildOptions(0, FloorDrop, EdgeMode.KeepPoints)).Tin;
            for (int k = 1; k < parts.Count; k++)
            {
                var other = TinBuilder.Build(parts[k], new TinBuildOptions(0, FloorDrop, EdgeMode.KeepPoints)).Tin;
                // The running result is composed with the next part, in Envelope mode for the cut
                // side and Subtractive for the fill side. Its data and TIN then become the running
                // result, so part k meets the fold of every part before it.
                var c = SurfaceComposite.Build(tin, other, acc.Breaklines, parts[k].Breaklines,
                                               up ? ComposeMode.Envelope : ComposeMode.Subtractive, 0, true);
                acc = c.Data;
                tin = c.Tin;
            }
            return acc;
        }

        // ───────────────────────── the measured report ─────────────────────────────────────────

        /// <returns>The horizontal length (m) of the line that lies in cut and in fill: each segment's
        /// midpoint below / above the ground by more than <paramref name="tol"/>. Segments off the
        /// terrain count for neither.</returns>
        public static (double Cut, double Fill) CutFillLength(IReadOnlyList<P3> line,
            Func<double, double, double?> terrain, double tol = 0.01)
        {
            // Each segment is classed by its midpoint alone. From (0,0,98) to (10,0,100) the
            // midpoint is at 99; with ground at 100 and tol 0.01, 99 < 99.99, so 10 m goes to cut.
            // A midpoint within tol of the ground counts for neither.
            double cut = 0, fill = 0;
            for (int k = 1; k < line.Count; k++)
            {
                var a = line[k - 1]; var b = line[k];
                double mx = (a.X + b.X) / 2, my = (a.Y + b.Y) / 2, mz = (a.Z + b.Z) / 2;
                if (terrain(mx, my) is not double ground) continue;
                double len = Math.Sqrt((b.X - a.X) * (b.X - a.X) + (b.Y - a.Y) * (b.Y - a.Y));
                if (mz < ground - tol) cut += len; else if (mz > ground + tol) fill += len;
            }
            return (cut, fill);
        }
    }
}
