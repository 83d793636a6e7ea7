/*
 * Turns each bulged polyline segment into a run of points on its circular arc, so later plan-view
 * sampling follows the curve instead of the chord. Densify walks the vertices in order. For every
 * segment with a nonzero bulge, it inserts the interior points from ArcInterior between the two
 * real vertices. Straight segments pass through unchanged, and empty input gives an empty list.
 */
using System;
using System.Collections.Generic;

namespace DraneVik.Plugin.Features.OpenPit.Logic
{
    /// <summary>
    /// Expande a posição dos vértices de uma LWPOLYLINE considerando o “bulge”
    /// em cada segmento. Em AutoCAD um polilinha elíptica (ex.: polilinha de
    /// estaca com LPA) NÃO armazena os picos das curvas — armazena apenas os
    /// vértices reais e os bulges dos segmentos. Ignorar o bulge faz a linha
    /// “cortar cantos” entre vértices, gerando picos espúrios/duplicados no
    /// perfil longitudinal. Aqui amostramos cada arco com passo angular
    /// constante para que a interseção com o modelo capture a curvatura.
    /// </summary>
    public static class PolyArc
    {
        /// <summary>
        /// Subdivide um segmento com bulge. Passo máximo de ~5° (≈0,087 rad)
        /// mantém fidelidade alta sem multiplicar muito a contagem de vértices.
        /// </summary>
        public const double MaxStep = 0.08726646259971647; // 5° em rad

        /// <summary>
        /// Densifica todos os segmentos de uma polilinha, retornando uma nova
        /// lista (2D, em planta). Segmentos sem bulge permanecem iguais.
        /// </summary>
        public static List<(double X, double Y)> Densify(
            IReadOnlyList<(double X, double Y)> pts,
            IReadOnlyList<double> bulges,
            bool closed,
            double maxStep = MaxStep)
        {
            var result = new List<(double, double)>(pts.Count);
            int n = pts.Count;
            for (int i = 0; i < n; i++)
            {
                result.Add(pts[i]);
                // A closed polyline also has the segment from the last vertex back to the first.
                // The first vertex is not appended again, so the result stays an open list
                // describing the same ring; a single-vertex ring has no segment.
                bool hasNext = i + 1 < n || (closed && n > 1);
                // Bulge i belongs to the segment that starts at vertex i. If the bulge list is
                // shorter, the remaining segments are treated as straight.
                double bulge = i < bulges.Count ? bulges[i] : 0.0;
                if (!hasNext || Math.Abs(bulge) < 1e-9) continue;

                foreach (var p in ArcInterior(pts[i], pts[(i + 1) % n], bulge, maxStep))
                    result.Add(p);
            }
            return result;
        }

        /// <summary>
        /// Pontos internos de um arco (sem os extremos) subdividido em passos
        /// angulares de <paramref name="maxStep"/>.
        /// </summary>
        public static IEnumerable<(double X, double Y)> ArcInterior(
            (double X, double Y) a, (double X, double Y) b, double bulge,
            double maxStep = MaxStep)
        {
            double dx = b.X - a.X, dy = b.Y - a.Y;
            double d = Math.Sqrt(dx * dx + dy * dy);
            if (d < 1e-12 || Math.Abs(bulge) < 1e-9) yield break;

            // Sweep is four times the arctangent of the bulge, so bulge 1 gives a half circle (π)
            // and a negative bulge runs clockwise.
            double sweep = 4.0 * Math.Atan(bulge);                  // sinal = sentido
            // Signed distance from the chord midpoint to the centre along the chord's left normal.
            // For bulge 1 it is zero, so the centre is the chord midpoint.
            double h = (d / 2.0) * (1.0 - bulge * bulge) / (2.0 * bulge);
            double smx = (a.X + b.X) / 2.0, smy = (a.Y + b.Y) / 2.0;
            double cx = smx - dy / d * h, cy = smy + dx / d * h;
            double r = Math.Sqrt((a.X - cx) * (a.X - cx) + (a.Y - cy) * (a.Y - cy));
            double a0 = Math.Atan2(a.Y - cy, a.X - cx);

            // With the default step, a half circle gives exactly 36 segments and 35 interior
            // points. The tiny subtraction keeps rounding from making it 37. The floor of 2 always
            // yields at least the arc midpoint, and the step is never taken below 1e-3.
            int segs = Math.Max(2, (int)Math.Ceiling(Math.Abs(sweep) / Math.Max(maxStep, 1e-3) - 1e-9));
            for (int k = 1; k < segs; k++)
            {
                double t = a0 + sweep * k / segs;
                yield return (cx + r * Math.Cos(t), cy + r * Math.Sin(t));
            }
        }
    }
}
