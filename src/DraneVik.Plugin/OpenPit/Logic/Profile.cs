/*
 * Builds a long profile by walking a plan polyline across a triangulated terrain, recording
 * distance along the line against interpolated elevation. ProfileSampler.Sample collects candidate
 * stations where the line crosses triangle edges and evaluates elevation at each. It splits the
 * result into separate parts wherever the line leaves the surface. Profile stores those parts and
 * answers elevation lookups by distance, which the comparison code uses at the stations of both
 * profiles.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace DraneVik.Plugin.Features.OpenPit.Logic
{
    /// <summary>Um ponto do perfil: coordenadas horizontal (S) e vertical (Z).</summary>
    public readonly record struct SZ(double S, double Z);

    /// <summary>
    /// Perfil longitudinal: uma ou mais "partes" (polilinhas), cada uma é uma
    /// sequência de pontos S (acumulado) × Z (cota interpolada). Mantemos as
    /// partes separadas porque a linha pode ditar pisos descontínuos — dois
    /// poligonais segmentos OU trechos onde nenhum ponto caiu dentro do modelo.
    /// </summary>
    public sealed class Profile
    {
        public List<List<SZ>> Parts { get; } = new();
        public double Length { get; init; }

        /// <summary>
        /// A part with fewer than two points has no segment. Sample already drops such parts, so
        /// this is true only when nothing was sampled.
        /// </summary>
        public bool IsEmpty => Parts.All(p => p.Count < 2);
        /// <summary>
        /// With no points at all, DefaultIfEmpty supplies a default SZ, so MinZ and MaxZ return 0
        /// instead of throwing.
        /// </summary>
        public double MinZ => Parts.SelectMany(p => p).DefaultIfEmpty().Min(p => p.Z);
        public double MaxZ => Parts.SelectMany(p => p).DefaultIfEmpty().Max(p => p.Z);

        /// <summary>
        /// Retorna a cota Z em um ponto S específico, escolhendo o segmento
        /// que o contém e interpolando linearmente. Falso se S está fora de
        /// qualquer parte.
        /// </summary>
        public bool TryZ(double s, out double z)
        {
            foreach (var p in Parts)
            {
                if (p.Count < 2) continue;
                // Parts are checked in order, and the first whose S range covers s (within 1e-9)
                // answers. The binary search relies on S strictly increasing inside a part, which
                // Sample ensures.
                if (s < p[0].S - 1e-9 || s > p[^1].S + 1e-9) continue;
                // Binária: último ponto com S ≤ s.
                int lo = 0;
                int hi = p.Count - 1;
                while (hi - lo > 1)
                {
                    int mid = (lo + hi) / 2;
                    if (p[mid].S <= s) lo = mid; else hi = mid;
                }
                var a = p[lo]; var b = p[hi];
                double span = b.S - a.S;
                // Example: points at S 10 (Z 100) and S 20 (Z 110) give Z 105 at s = 15. A
                // zero-length span returns the left point's Z.
                double t = span < 1e-12 ? 0 : (s - a.S) / span;
                z = a.Z + t * (b.Z - a.Z);
                return true;
            }
            z = 0;
            return false;
        }

        /// <summary>Pontos S em que alguma parte quebra (para alinhar seção x longi).</summary>
        public IEnumerable<double> Breaks => Parts.SelectMany(p => p).Select(p => p.S);
    }

    /// <summary>
    /// Amostragem do modelo ao longo de uma linha poligonal 2D (em planta).
    /// Cortamos os triângulos do TIN pelo segmento e subdividimos cada
    /// segmento em sub-intervalos, garantindo que cada sub-intervalo esteja
    /// inteiramente dentro de um único triângulo. Nos parâmetros da interseção
    /// (t em [0,1] dentro do segmento), interpolamos Z com a cota do triângulo.
    /// </summary>
    public static class ProfileSampler
    {
        public static Profile Sample(TinModel tin, IReadOnlyList<(double X, double Y)> line)
        {
            double total = 0;
            // Length is the full plan length of the line, including stretches that later fall off
            // the surface.
            for (int i = 0; i + 1 < line.Count; i++) total += Dist(line[i], line[i + 1]);

            var prof = new Profile { Length = total };
            if (line.Count < 2 || tin.TriangleCount == 0) return prof;

            // Amostras em S crescente com a posição em planta.
            var raw = new List<(double s, double px, double py)>();
            double accS = 0;
            // Each segment is queried in chunks of about twice IndexCell, so every TrianglesNear
            // call covers a short span. The 1.0 floor bounds the chunk count when IndexCell is
            // tiny.
            double gate = Math.Max(tin.IndexCell * 2, 1.0);

            for (int seg = 0; seg + 1 < line.Count; seg++)
            {
                var (ax, ay) = line[seg];
                var (bx, by) = line[seg + 1];
                double segLen = Dist(line[seg], line[seg + 1]);
                // A zero-length segment adds nothing to S and produces no samples.
                if (segLen < 1e-9) continue;

                // Both segment ends are always sampled, so a segment that crosses no edge still
                // contributes its endpoints.
                var ts = new List<double> { 0, 1 };
                int chunks = Math.Max(1, (int)Math.Ceiling(segLen / gate));
                for (int c = 0; c < chunks; c++)
                {
                    double t0 = c / (double)chunks, t1 = (c + 1) / (double)chunks;
                    foreach (int t in tin.TrianglesNear(
                                 ax + t0 * (bx - ax), ay + t0 * (by - ay),
                                 ax + t1 * (bx - ax), ay + t1 * (by - ay)))
                    {
                        var (i0, i1, i2) = tin.Triangle(t);
                        var verts = new[] { (i0, i1), (i1, i2), (i2, i0) };
                        foreach (var (va, vb) in verts)
                        {
                            double px = tin.X[va] + tin.OffsetX, py = tin.Y[va] + tin.OffsetY;
                            double qx = tin.X[vb] + tin.OffsetX, qy = tin.Y[vb] + tin.OffsetY;
                            // The intersection parameter is measured on the whole segment. It is
                            // kept only when it falls in the current chunk (with slack), and
                            // duplicates from edges shared by two triangles are merged after
                            // sorting.
                            if (!SegmentIntersect(ax, ay, bx, by, px, py, qx, qy, out double tt)) continue;
                            if (tt > t0 - 1e-9 && tt < t1 + 1e-9) ts.Add(tt);
                        }
                    }
                }

                ts.Sort();
                double lastT = -1;
                foreach (double t in ts)
                {
                    // Parameters closer than 1e-9 divided by the segment length are one station,
                    // which means stations less than 1e-9 apart in S collapse into one.
                    if (t - lastT < 1e-9 / segLen) continue;
                    lastT = t;
                    raw.Add((accS + t * segLen,
                             ax + t * (bx - ax), ay + t * (by - ay)));
                }
                accS += segLen;
            }

            // Agrupa amostras consecutivas com Z presente; trechos ausentes
            // viram quebra de parte (piso descontínuo).
            List<SZ>? cur = null;
            (double, double, double)? prev = null;
            foreach (var r in raw)
            {
                bool ok = TryZ(tin, r.px, r.py, out double z);
                // Se o ponto médio entre a amostra anterior e a atual cai fora
                // do modelo, a parte atual é encerrada.
                if (ok && cur != null && prev.HasValue && !TryZ(tin, (prev.Value.Item2 + r.px) / 2,
                        (prev.Value.Item3 + r.py) / 2, out _))
                    cur = null;
                // A sample with no elevation ends the current part but still becomes prev, so the
                // next midpoint test starts from it.
                if (!ok) { cur = null; prev = r; continue; }
                if (cur == null)
                {
                    cur = new List<SZ>();
                    prof.Parts.Add(cur);
                }
                // The end of one segment and the start of the next share the same S. The 1e-6 gap
                // keeps only the first, so S is strictly increasing within a part.
                if (cur.Count == 0 || r.s - cur[^1].S > 1e-6) cur.Add(new SZ(r.s, z));
                prev = r;
            }
            // A part holding a single station cannot form a segment, so it is dropped.
            prof.Parts.RemoveAll(p => p.Count < 2);
            return prof;
        }

        /// <summary>
        /// Cota Z em (px,py). Se o ponto não está num triângulo, tentamos
        /// perturbação de 1e-4 m (≈0,1 mm) para absorver desencontros de
        /// arredondamento no limite exato.
        /// </summary>
        private static bool TryZ(TinModel tin, double x, double y, out double z)
        {
            // Tries the exact point first, then offsets of +X, −X, +Y and −Y in that order,
            // returning the first elevation found.
            if (tin.TryGetZ(x, y, out z)) return true;
            foreach (var (dx, dy) in new (double, double)[] {
                         (1e-4, 0), (-1e-4, 0), (0, 1e-4), (0, -1e-4) })
                if (tin.TryGetZ(x + dx, y + dy, out z)) return true;
            return false;
        }

        private static double Dist((double X, double Y) a, (double X, double Y) b)
            => Math.Sqrt((b.X - a.X) * (b.X - a.X) + (b.Y - a.Y) * (b.Y - a.Y));

        /// <summary>Interseção 2D de dois segmentos; t é o parâmetro em AB.</summary>
        internal static bool SegmentIntersect(
            double ax, double ay, double bx, double by,
            double cx, double cy, double dx, double dy,
            out double t)
        {
            t = 0;
            double rx = bx - ax, ry = by - ay;
            double sx = dx - cx, sy = dy - cy;
            double denom = rx * sy - ry * sx;
            // Parallel or collinear segments report no intersection, so an edge lying along the
            // line adds no stations of its own.
            if (Math.Abs(denom) < 1e-12) return false;
            double qx = cx - ax, qy = cy - ay;
            // This is the cross-product solution: t places the hit on AB and u places it on CD,
            // and both must lie in [0,1] within 1e-12. Example: AB from (0,0) to (10,0) and CD
            // from (4,−1) to (4,1) give denom 20, t = 0.4 and u = 0.5.
            t = (qx * sy - qy * sx) / denom;
            double u = (qx * ry - qy * rx) / denom;
            return t >= -1e-12 && t <= 1 + 1e-12 && u >= -1e-12 && u <= 1 + 1e-12;
        }
    }
}
