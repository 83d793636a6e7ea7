/*
 * Compares two long profiles on the same S axis and integrates where the first lies above the
 * second (cut) or below it (fill). Compute merges both profiles' stations and builds runs of
 * stations where both have elevation, inserting zero-crossing points. It hands each finished run
 * to Classify. Classify sums trapezoid areas and groups consecutive segments of equal sign into
 * outline rings built by FlushPolygon.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace DraneVik.Plugin.Features.OpenPit.Logic
{
    /// <summary>
    /// Área de corte/aterro em seção longitudinal. Cada
    /// <paramref name="CutPolygons"/>/<paramref name="FillPolygons"/>
    /// traz os contornos preenchidos para visualização.
    /// </summary>
    public sealed record CutFill(
        double CutArea,
        double FillArea,
        List<List<SZ>> CutPolygons,
        List<List<SZ>> FillPolygons,
        double From,
        double To);

    public static class SectionMath
    {
        /// <summary>
        /// Compara dois perfis longitudinais no mesmo eixo S. Retorna área de
        /// corte (prof_before &gt; prof_after) e aterro, além dos polígonos
        /// classificados em corte e aterro.
        /// </summary>
        public static CutFill Compute(Profile before, Profile after)
        {
            // Distinct removes only exactly equal S values, so near-equal stations from the two
            // profiles both remain in the list.
            var breaks = before.Breaks.Concat(after.Breaks)
                               .Distinct()
                               .OrderBy(s => s)
                               .ToList();

            var cutPolys = new List<List<SZ>>();
            var fillPolys = new List<List<SZ>>();
            double cut = 0, fill = 0;
            // From and To hold the first and last stations where both profiles exist. They stay
            // NaN until such a station is found and are reported as 0 if none is.
            double from = double.NaN, to = double.NaN;

            // Acumula trechos contínuos (run) em que os dois perfis existem;
            // fora disso ninguém tem seção, e o polígono de aterro/corte pegaria
            // uma aresta fantasma.
            var run = new List<(double s, double b, double a)>();
            // A run needs at least two stations to enclose area, so shorter runs are dropped
            // without output.
            void Flush()
            {
                if (run.Count >= 2) Classify(run, ref cut, ref fill, cutPolys, fillPolys);
                run.Clear();
            }

            for (int i = 0; i < breaks.Count; i++)
            {
                double s = breaks[i];
                // The non-short-circuit & makes both lookups run, so zb and za are always assigned
                // even when the first fails.
                bool ok = before.TryZ(s, out double zb) & after.TryZ(s, out double za);
                // Break em S = região onde uma parte da polilinha termina e
                // outra começa (ou a cota mudou). O polígono prisma é fechado,
                // então se a borda "sobreviver" a um break ele fecha onde pular
                // o trecho — fazendo a seção do fundo do pit virar aterro.
                if (ok && run.Count > 0)
                {
                    double mid = (run[^1].s + s) / 2;
                    if (!before.TryZ(mid, out _) || !after.TryZ(mid, out _)) Flush();
                }
                if (!ok) { Flush(); continue; }
                // Quando o sinal de (zb − za) muda entre dois S adjacentes, o
                // contorno cruza zero. Inserimos o ponto de cruzamento, obtido
                // por interpolação linear, com as duas cotas iguais, para que
                // corte e aterro se separem exatamente nele.
                if (run.Count > 0)
                {
                    var last = run[^1];
                    double dLast  = last.b - last.a;
                    double dCurr  = zb   - za;
                    if (dLast * dCurr < 0)
                    {
                        double denom = dLast - dCurr;
                        // Example: a difference of 2 at S 10 and −2 at S 20 gives t = 0.5. The
                        // crossing at S 15 is added with both elevations set to the before
                        // profile's interpolated value, so its difference is exactly zero.
                        double t     = dLast / denom;
                        double sX    = last.s + t * (s - last.s);
                        double zbX   = last.b + t * (zb - last.b);
                        run.Add((sX, zbX, zbX));
                    }
                }
                run.Add((s, zb, za));
                if (double.IsNaN(from)) from = s;
                to = s;
            }
            Flush();

            return new CutFill(
                CutArea: cut,
                FillArea: fill,
                CutPolygons: cutPolys,
                FillPolygons: fillPolys,
                From: double.IsNaN(from) ? 0 : from,
                To: double.IsNaN(to) ? 0 : to);
        }

        /// <summary>
        /// Divide o trecho em sub-segmentos pelo sinal de (zb − za): corte onde
        /// positivo, aterro onde negativo. Cada sub-segmento vira um polígono.
        /// </summary>
        private static void Classify(
            List<(double s, double b, double a)> r,
            ref double cut, ref double fill,
            List<List<SZ>> cutPolys, List<List<SZ>> fillPolys)
        {
            List<(double s, double b, double a)>? poly = null;
            int sign = 0;

            for (int i = 0; i + 1 < r.Count; i++)
            {
                (double s1, double b1, double a1) = r[i];
                (double s2, double b2, double a2) = r[i + 1];
                double dl = s2 - s1;

                // Área = dl × trapezoidal média da diferença de profundidade.
                double areaSeg = ((b1 - a1) + (b2 - a2)) / 2.0 * dl;
                int sg = Math.Sign((b1 - a1) + (b2 - a2));
                // Fill is accumulated as a positive number by subtracting the negative area.
                if (sg > 0) cut += areaSeg;
                else if (sg < 0) fill -= areaSeg;

                // A sign change closes the current ring and starts a new one at the shared
                // station. A segment with zero difference at both ends belongs to no ring.
                if (sg != sign)
                {
                    FlushPolygon(poly, sign, cutPolys, fillPolys);
                    poly = sg == 0 ? null : new List<(double, double, double)> { r[i] };
                    sign = sg;
                }
                poly?.Add(r[i + 1]);
            }
            FlushPolygon(poly, sign, cutPolys, fillPolys);
        }

        private static void FlushPolygon(
            List<(double s, double b, double a)>? poly,
            int sign,
            List<List<SZ>> cutPolys,
            List<List<SZ>> fillPolys)
        {
            if (poly == null || poly.Count < 2 || sign == 0) return;

            // Polígono fechado seção = (cima, cordão lateral cima) + (cordão
            // lateral baixo, fundo); close implícito SZ[0]→SZ[^1].
            var top = poly.Select(p => new SZ(p.s, Math.Max(p.b, p.a))).ToList();
            top.AddRange(poly.AsEnumerable().Reverse().Select(p => new SZ(p.s, Math.Min(p.b, p.a))));
            // A positive sign means before is above after, so the ring goes to the cut list; a
            // negative sign sends it to fill.
            var target = sign > 0 ? cutPolys : fillPolys;
            target.Add(top);
        }
    }
}
