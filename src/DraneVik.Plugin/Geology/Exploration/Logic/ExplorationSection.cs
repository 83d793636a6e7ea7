/*
 * Projects exploration workings onto a section polyline and turns them into items that can be
 * plotted. Pits that have layers are rebuilt as boreholes with no deviation and passed to
 * GeoSection.Holes. PitMarks then matches those section holes back to their pits by name to place
 * attitude marks. A trench is kept only if its axis comes within maxOffset of the line; each of
 * its layers is split into strips at the axis vertices, and seam roof, floor and attitude marks
 * are placed along the axis. Outcrops are filtered by offset and sorted by chainage, and Levels
 * gathers every elevation from strips and marks.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DraneVik.Plugin.Features.Geology.Logic;

namespace DraneVik.Plugin.Features.Geology.Exploration.Logic;

/// <summary>
/// mặt cắt theo đường địa chất: giếng, hào, lộ vỉa/thế nằm chiếu lên đường.
/// </summary>
public static class ExplorationSection
{
    // ───── hình chiếu thế nằm ─────
    public static ApparentDip Apparent(double dip, double dipAzimuth, double lineAzimuth)
    {
        // c is the cosine of the angle between the dip direction and the line direction. For
        // example, a 45° dip with a 60° difference gives c = 0.5 and an apparent dip of atan(tan
        // 45° × 0.5) ≈ 26.6°. A 120° difference gives the same angle with sign −1.
        double c = Math.Cos((dipAzimuth - lineAzimuth) * Math.PI / 180);
        // A dip direction perpendicular to the line, or a dip that is zero or negative, yields
        // zero apparent dip and zero sign.
        if (Math.Abs(c) < 1e-9 || dip <= 0) return new ApparentDip(0, 0);
        int sign = c > 0 ? 1 : -1;
        // Vertical beds return 90° directly because tan is unbounded there, and the sign keeps
        // which way along the line the bed dips.
        return dip >= 90 ? new ApparentDip(90, sign)
            : new ApparentDip(Math.Atan(Math.Tan(dip * Math.PI / 180) * Math.Abs(c)) * 180 / Math.PI, sign);
    }

    /// <summary>azimuth của đoạn đường chứa lý trình s</summary>
    public static double LineAzimuthAt(
        IReadOnlyList<(double X, double Y)> line,
        double s)
    {
        // a0 is the chainage at the start of segment i. For example, with segments of length 10
        // and 20, s = 15 returns the second segment's azimuth.
        double a0 = 0;
        for (int i = 1; i < line.Count; i++)
        {
            double dx = line[i].X - line[i - 1].X, dy = line[i].Y - line[i - 1].Y;
            double seg = Math.Sqrt(dx * dx + dy * dy);
            // Chainages past the end fall on the last segment and negative ones on the first. A
            // line with fewer than two points falls through to the return of 0.
            if (s <= a0 + seg || i == line.Count - 1)
                return ExpGeometry.Azimuth(dy, dx);
            a0 += seg;
        }
        return 0;
    }

    // ───── khoảng cách tối thiểu giữa hai polyline ─────
    public static double MinDistance(
        IReadOnlyList<(double X, double Y)> line,
        IReadOnlyList<(double X, double Y)> poly)
    {
        // Empty input reports double.MaxValue, so any maxOffset comparison rejects it.
        if (line.Count == 0 || poly.Count == 0) return double.MaxValue;
        // Any crossing means the polylines meet, so the distance is 0. A poly with a single point
        // skips this test.
        if (poly.Count >= 2 && GeoSection.Crossings(line,
                poly.Select(p => (p.X, p.Y, (double?)null)).ToList()).Count > 0)
            return 0;
        // Otherwise the smallest absolute projection offset is taken in both directions, poly
        // vertices onto the line and line vertices onto the poly, because the closest vertex can
        // lie on either side.
        double best = poly.Min(p => Math.Abs(GeoSection.Project(line, p.X, p.Y).Offset));
        foreach (var p in line)
            best = Math.Min(best, Math.Abs(GeoSection.Project(poly, p.X, p.Y).Offset));
        return best;
    }

    // ───── lỗ giếng ─────

    /// <summary>
    /// Giếng có lớp → lỗ khoan ảo (không tính độ lệch), đưa qua GeoSection.Holes.
    /// </summary>
    /// <param name="line">đường mặt cắt [(X,Y)]</param>
    /// <param name="maxOffset">xa đường mặt cắt hơn ngưỡng: loại</param>
    public static List<SectionHole> Pits(
        GeoProject p, RockTable rocks,
        IReadOnlyList<(double X, double Y)> line,
        double maxOffset) =>
            GeoSection.Holes(new GeoProject
            {
                UseDeviation = false,
                SeamAliases = p.SeamAliases,
                Holes = p.Exploration.Pits.Where(x => x.Layers.Count > 0)
                    .Select(x => x.ToBorehole()).ToList()
            }, rocks, line, maxOffset);

    // ───── thế nằm tại giếng ─────
    public static List<SectionMark> PitMarks(
        GeoProject p,
        IReadOnlyList<SectionHole> pits,
        IReadOnlyList<(double X, double Y)> line)
    {
        var marks = new List<SectionMark>();
        foreach (var h in pits)
        {
            // Section holes carry only the borehole name, so the pit is found again by
            // case-insensitive name and the first match wins. Holes with no matching pit get no
            // marks.
            var pit = p.Exploration.Pits.FirstOrDefault(x =>
                string.Equals(x.Name, h.Hole.Name, StringComparison.OrdinalIgnoreCase));
            if (pit == null) continue;
            // Attitudes are placed at the collar's chainage and minimum offset, at elevation pit.Z
            // minus the attitude's depth.
            double lineAz = LineAzimuthAt(line, h.Collar.S);
            foreach (var a in pit.Attitudes)
                marks.Add(new SectionMark(
                    "Thế nằm", pit.Name, p.Canon(a.Seam), h.Collar.S,
                    pit.Z - a.At, h.MinOffset,
                    a.Dip, a.DipAzimuth,
                    Apparent(a.Dip, a.DipAzimuth, lineAz), true));
        }
        return marks;
    }

    // ───── hào: mỗi lớp chia dải tại các đỉnh tim ─────
    public static List<SectionTrench> Trenches(
        GeoProject p, RockTable rocks,
        IReadOnlyList<(double X, double Y)> line,
        double maxOffset)
    {
        (double S, double Offset) Proj(TrenchVertex v)
        {
            // Vertex Y is passed as the first coordinate and X as the second, which is the same
            // order used for the axis list and for outcrops.
            var pr = GeoSection.Project(line, v.Y, v.X);
            return (pr.S, pr.Offset);
        }

        var trenches = new List<SectionTrench>();
        foreach (var t in p.Exploration.Trenches.Where(t => t.Axis.Count >= 2))
        {
            var axis = t.Axis.Select(v => (v.Y, v.X)).ToList();
            double off = MinDistance(line, axis);
            if (off > maxOffset) continue;
            // chiều dài cộng dồn theo tim tại từng đỉnh
            var cs = new List<double> { 0 };
            // cs[i] is the axis length up to vertex i. For example, vertices (0,0), (3,4), (3,10)
            // give 0, 5 and 11.
            for (int i = 1; i < t.Axis.Count; i++)
                cs.Add(cs[cs.Count - 1] + Math.Sqrt(
                    Math.Pow(t.Axis[i].X - t.Axis[i - 1].X, 2)
                    + Math.Pow(t.Axis[i].Y - t.Axis[i - 1].Y, 2)));
            var strips = new List<TrenchStrip>();
            // Layers whose To is not greater than From are dropped.
            foreach (var l in t.Layers.Where(l => l.To > l.From).OrderBy(l => l.From))
            {
                var bl = new List<double> { l.From };
                // The breakpoints are the layer ends plus the vertex chainages that lie strictly
                // inside the layer. With cs of 0, 5, 11, a layer from 3 to 8 gives 3, 5, 8, so
                // each strip follows the bends of the axis.
                bl.AddRange(cs.Where(c => c > l.From + 1e-6 && c < l.To - 1e-6));
                bl.Add(l.To);
                var top = bl.Select(m =>
                {
                    var pt = t.PointAt(m);
                    return (S: Proj(pt).S, pt.Z);
                }).ToList();
                strips.Add(new TrenchStrip(l, top, t.Depth));
            }
            // mốc vách/trụ và thế nằm
            var tmarks = new List<SectionMark>();
            // The roof and floor of each coal seam, found by treating the trench as a borehole,
            // become marks at the trench bottom elevation (point Z minus trench depth) with no
            // dip.
            foreach (var h in t.AsBorehole().Seams(rocks.IsCoal, p.Canon))
                foreach (var (at, role) in new[] { (h.Roof, "Vách"), (h.Floor, "Trụ") })
                {
                    var pt = t.PointAt(at);
                    var (s, so) = Proj(pt);
                    tmarks.Add(new SectionMark(role, t.Name, h.Seam, s, pt.Z - t.Depth, so,
                        0, 0, default, false));
                }
            foreach (var a in t.Attitudes)
            {
                // Each attitude uses the azimuth of the line segment at its own projected
                // chainage.
                var pt = t.PointAt(a.At);
                var (s, so) = Proj(pt);
                tmarks.Add(new SectionMark(
                    "Thế nằm", t.Name, p.Canon(a.Seam), s,
                    pt.Z - t.Depth, so,
                    a.Dip, a.DipAzimuth,
                    Apparent(a.Dip, a.DipAzimuth, LineAzimuthAt(line, s)), true));
            }
            // s0 is the S of the first crossing when the axis crosses the line. Otherwise it is
            // the axis chainage of the vertex with the smallest absolute offset.
            var cross = GeoSection.Crossings(axis,
                line.Select(q => (q.X, q.Y, (double?)null)).ToList());
            // giao đầu → đại diện; không giao: đỉnh gần đường nhất
            double s0 = cross.Count > 0 ? cross[0].S
                : cs[Enumerable.Range(0, t.Axis.Count)
                    .OrderBy(i => Math.Abs(GeoSection.Project(line,
                        t.Axis[i].Y, t.Axis[i].X).Offset)).First()];
            trenches.Add(new SectionTrench(t, off, strips, tmarks, s0));
        }
        // Trenches are ordered by the section chainage where their first strip starts, and
        // trenches with no strips sort as 0.
        trenches.Sort((a, b) => (a.Strips.Count > 0 ? a.Strips[0].Top[0].S : 0)
                                 .CompareTo(b.Strips.Count > 0 ? b.Strips[0].Top[0].S : 0));
        return trenches;
    }

    /// <summary>
    /// Each outcrop within maxOffset becomes a mark at its own Z and projected chainage. The final
    /// flag is set only when the dip is positive, and the result is sorted by chainage.
    /// </summary>
    public static List<SectionMark> Outcrops(GeoProject p,
        IReadOnlyList<(double X, double Y)> line, double maxOffset)
    {
        var res = new List<SectionMark>();
        foreach (var o in p.Exploration.Outcrops)
        {
            var pr = GeoSection.Project(line, o.Y, o.X);
            if (Math.Abs(pr.Offset) > maxOffset) continue;
            res.Add(new SectionMark(
                "Lộ vỉa", o.Name, p.Canon(o.Seam), pr.S, o.Z, pr.Offset,
                o.Dip, o.DipAzimuth,
                Apparent(o.Dip, o.DipAzimuth, LineAzimuthAt(line, pr.S)), o.Dip > 0));
        }
        return res.OrderBy(m => m.S).ToList();
    }

    /// <summary>mức nền tham chiếu: khoảng cao độ các điểm đưa lên mặt cắt</summary>
    public static IEnumerable<double> Levels(
        IEnumerable<SectionTrench> trenches,
        IEnumerable<SectionMark> marks) =>
            trenches.SelectMany(t => t.Strips.SelectMany(s =>
                s.Top.SelectMany(q => new[] { q.Z, q.Z - s.Depth })))
            .Concat(marks.Select(m => m.Z));
}

/// <summary>
/// Pairs a sheet name with rows of untyped cell values.
/// </summary>
public sealed record ExpSheet(string Name, List<object[]> Rows);
