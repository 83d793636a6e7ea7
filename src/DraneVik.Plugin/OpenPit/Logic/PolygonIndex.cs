/*
 * Answers point-in-polygon queries by even-odd ray casting. The polygon's edges are pre-sorted
 * into horizontal bands, so each query only tests edges that overlap its Y. The constructor fills
 * the bands once. Contains then picks the band for y and toggles on every edge the rightward ray
 * crosses.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace DraneVik.Plugin.Features.OpenPit.Logic
{
    /// <summary>
    /// Indexação de um polígono por faixas de Y para teste row-a-row eficiente.
    /// Algoritmo de ray casting horizontal a +X: para cada linha de varredura
    /// itera apenas às bordas que atravessam aquela Y, em vez de todas.
    ///
    /// Para grids M×N com P vértices no poly, o laço simples seria M*N*P; este
    /// vira M*N * (P/nBands).
    ///
    /// Regras do ray casting:
    /// - inclusão estrita (y0 <= y &lt; y1 ou y1 <= y &lt; y0): bordas que cruzam
    ///   as duas alturas. Evita contagem dupla em vértices duplicados.
    /// - sem bordas horizontais a partir da interseção.
    /// </summary>
    public sealed class PolygonIndex
    {
        private readonly List<(double X0, double Y0, double X1, double Y1)>[] _bands;
        private readonly double _minY, _maxY, _h;

        public PolygonIndex(IReadOnlyList<(double X, double Y)> poly)
        {
            int n = poly.Count;
            _minY = n == 0 ? 0 : poly.Min(p => p.Y);
            _maxY = n == 0 ? 0 : poly.Max(p => p.Y);
            // There is one band per vertex, up to 2048. An empty polygon still gets one band. The
            // tiny floor on the band height keeps Band from dividing by zero when all vertices
            // share one Y.
            int bands = Math.Max(1, Math.Min(n, 2048));
            _h = Math.Max((_maxY - _minY) / bands, 1e-12);
            _bands = new List<(double X0, double Y0, double X1, double Y1)>[bands];
            for (int i = 0; i < bands; i++) _bands[i] = new List<(double X0, double Y0, double X1, double Y1)>();

            // j trails i, so each edge joins the previous vertex to the current one, and the first
            // edge closes the ring from the last vertex.
            int j = n - 1;
            for (int i = 0; i < n; j = i++)
            {
                var (x0, y0) = poly[j];
                var (x1, y1) = poly[i];
                int bMin = Band(Math.Min(y0, y1));
                int bMax = Band(Math.Max(y0, y1));
                // An edge is copied into every band its Y range touches, so any query inside that
                // range finds it regardless of which band it falls in.
                for (int b = bMin; b <= bMax; b++)
                    _bands[b].Add((x1, y1, x0, y0));
            }
        }

        private int Band(double y) =>
            Math.Max(0, Math.Min(_bands.Length - 1, (int)Math.Floor((y - _minY) / _h)));

        public bool Contains(double x, double y)
        {
            // The negated comparisons also reject a NaN y, and any point above or below the
            // polygon's extent returns false without scanning edges.
            if (!(y >= _minY) || !(y <= _maxY)) return false;
            bool inside = false;
            foreach (var s in _bands[Band(y)])
            {
                if ((s.Y0 > y) == (s.Y1 > y)) continue;
                if (x < (s.X1 - s.X0) * (y - s.Y0) / (s.Y1 - s.Y0) + s.X0) inside = !inside;
            }
            return inside;
        }
    }
}
