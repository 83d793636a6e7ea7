/*
 * Keeps survey points and breaklines that lie inside a polygon or within a margin of its boundary,
 * and drops the rest. The constructor builds a padded bounding box and a square grid whose cells
 * are as wide as the margin, mapping each cell to the boundary edges a point in it could be near.
 * Keeps checks the box first, then the polygon, then only that cell's edges. Lines cuts breaklines
 * at dropped vertices, and for lines with no kept vertex it uses Crosses to sample each edge.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DraneVik.Plugin.Core.Geometry;

namespace DraneVik.Plugin.Features.OpenPit.Logic
{
    // Loc diem do va duong gay theo *vung* da ve tren ban ve, co them dai ranh (margin) quanh vung;
    // phan nam ngoai vung + ranh bi bo, khong vao TIN.
    public sealed class RegionFilter
    {
        public const double DefaultMargin = 50; // don vi ban ve (m)

        // Ranh = lon hon giua DefaultMargin va canh dai nhat.
        public static double MarginFor(double maxEdge) => System.Math.Max(DefaultMargin, maxEdge);

        private readonly PolygonIndex _inside;   // kiem tra diem nam trong vung
        private readonly double _margin;
        private readonly double _cell;
        private readonly double _x0, _y0, _x1, _y1; // bounding box dem ranh
        private readonly Dictionary<long, List<(double Ax, double Ay, double Bx, double By)>> _near;

        public RegionFilter(IReadOnlyList<(double X, double Y)> region, double margin)
        {
            if (region.Count < 3)
                throw new ArgumentException("Vùng cần ít nhất 3 đỉnh.", "region");
            _inside = new PolygonIndex(region);
            // Clamped above zero because it is also the cell size, which Cell divides by.
            _margin = System.Math.Max(margin, 1e-6);
            _cell = _margin;

            _x0 = region.Min(p => p.X) - _margin; _y0 = region.Min(p => p.Y) - _margin;
            _x1 = region.Max(p => p.X) + _margin; _y1 = region.Max(p => p.Y) + _margin;

            // Luoi o co canh = ranh: moi o giu cac canh vung cach tam o khong qua ranh + mot o,
            // nen Keeps chi can xet cac canh cua o chua diem.
            _near = new Dictionary<long, List<(double, double, double, double)>>();
            // j trails i, so the pair (last, first) is also visited and the closing edge is
            // indexed.
            for (int i = 0, j = region.Count - 1; i < region.Count; j = i++)
            {
                var (ax, ay) = region[j];
                var (bx, by) = region[i];
                long cx0 = Cell(System.Math.Min(ax, bx) - _margin), cx1 = Cell(System.Math.Max(ax, bx) + _margin);
                long cy0 = Cell(System.Math.Min(ay, by) - _margin), cy1 = Cell(System.Math.Max(ay, by) + _margin);
                for (long cx = cx0; cx <= cx1; cx++)
                    for (long cy = cy0; cy <= cy1; cy++)
                    {
                        double qx = (cx + 0.5) * _cell, qy = (cy + 0.5) * _cell;
                        // A point inside a cell lies at most about 0.71 cell from its centre.
                        // Testing the centre against margin + cell therefore never drops an edge
                        // that a point in the cell could be near.
                        if (Polygon2D.DistanceToSegment(qx, qy, ax, ay, bx, by) > _margin + _cell) continue;
                        var key = Key(cx, cy);
                        if (!_near.TryGetValue(key, out var list))
                            _near[key] = list = new List<(double, double, double, double)>();
                        list.Add((ax, ay, bx, by));
                    }
            }
        }

        private long Cell(double v) => (long)System.Math.Floor(v / _cell);
        /// <summary>
        /// Puts cx in the high 32 bits and the low 32 bits of cy in the low half, giving one key
        /// per cell.
        /// </summary>
        private static long Key(long cx, long cy) => (cx << 32) ^ (cy & 0xFFFFFFFFL);

        public bool Keeps(double x, double y)
        {
            if (x < _x0 || x > _x1 || y < _y0 || y > _y1) return false;  // ngoai hop bao + ranh
            if (_inside.Contains(x, y)) return true;
            // A cell with no entry has no edge within reach, so the point lies outside both region
            // and margin.
            if (!_near.TryGetValue(Key(Cell(x), Cell(y)), out var segs)) return false;
            foreach (var (ax, ay, bx, by) in segs)
                if (Polygon2D.DistanceToSegment(x, y, ax, ay, bx, by) <= _margin) return true;
            return false;
        }

        // Chi giu diem trong vung + ranh.
        public List<P3> Points(IEnumerable<P3> points) => points.Where(p => Keeps(p.X, p.Y)).ToList();

        // Cat duong gay theo vung: giu cac doan co dinh trong vung + ranh, moi doan
        // keo them dinh ngay ngoai ranh o hai dau; doan cat ra luon la duong ho.
        public List<Breakline> Lines(IEnumerable<Breakline> lines)
        {
            var result = new List<Breakline>();
            foreach (var line in lines)
            {
                var p = line.Points; int n = p.Count;
                if (n == 0) continue;
                var keep = new bool[n]; int kept = 0;
                for (int i = 0; i < n; i++)
                    if (keep[i] = Keeps(p[i].X, p[i].Y)) kept++;

                // A fully kept line is passed on unchanged, keeping its closed flag; every cut
                // piece below is open.
                if (kept == n) { result.Add(line); continue; }
                if (kept == 0)
                {
                    // Khong dinh nao trong vung + ranh: van giu tung canh di qua vung + ranh.
                    int segs = line.Closed ? n : n - 1;
                    for (int i = 0; i < segs; i++)
                    {
                        var a = p[i]; var b = p[(i + 1) % n];
                        // Each crossing edge becomes its own two-point open line.
                        if (Crosses(a, b)) result.Add(new Breakline(new[] { a, b }, false));
                    }
                    continue;
                }

                // Closed: bat dau tu mot dinh bi bo de doan giu lai khong bi tach doi.
                int start = 0;
                // Starting at a dropped vertex means no kept run wraps past the end of the array.
                // A closed line always has one here, because fully kept lines returned earlier.
                if (line.Closed) for (int i = 0; i < n; i++) if (!keep[i]) { start = i; break; }
                int passes = line.Closed ? n + 1 : n; // closed: quet them 1 lan de dong doan cuoi voi dau
                var cur = new List<P3>();
                // Example: an open line with keep F T T F F. At s = 1 the run gets p0 and p1, at s
                // = 2 p2, and at s = 3 p3 is added and p0..p3 is emitted; s = 4 starts nothing.
                for (int s = 0; s < passes; s++)
                {
                    int i = (start + s) % n;
                    if (keep[i])
                    {
                        // s > 0 stops an open line from borrowing a vertex before index 0.
                        if (cur.Count == 0 && s > 0) cur.Add(p[(start + s - 1) % n]); // them dinh ngay truoc, nam ngoai ranh
                        cur.Add(p[i]);
                    }
                    else if (cur.Count > 0)
                    {
                        cur.Add(p[i]); // dinh ngay ngoai ranh: giu de doan cham toi mep ranh
                        if (cur.Count >= 2) result.Add(new Breakline(cur, false));
                        cur = new List<P3>();
                    }
                }
                // A run that reaches the last vertex of an open line has no dropped vertex after
                // it, so it is emitted here.
                if (cur.Count >= 2) result.Add(new Breakline(cur, false));
            }
            return result;
        }

        // Canh co hai dinh ngoai vung + ranh co di qua vung + ranh khong: lay mau doc canh moi nua ranh.
        private bool Crosses(P3 a, P3 b)
        {
            double len = System.Math.Sqrt((b.X - a.X) * (b.X - a.X) + (b.Y - a.Y) * (b.Y - a.Y));
            // An edge whose box misses the padded box cannot touch region or margin.
            if (System.Math.Max(a.X, b.X) < _x0 || System.Math.Min(a.X, b.X) > _x1 ||
                System.Math.Max(a.Y, b.Y) < _y0 || System.Math.Min(a.Y, b.Y) > _y1) return false;
            // Samples every half margin, capped at 100000 steps; a zero-length edge gives zero
            // steps and returns false. Example: length 120 with margin 50 gives 5 steps, testing t
            // = 0.2 to 0.8.
            int steps = (int)System.Math.Min(100000d, System.Math.Ceiling(len / (_margin / 2)));
            for (int k = 1; k < steps; k++)
            {
                double t = (double)k / steps;
                if (Keeps(a.X + (b.X - a.X) * t, a.Y + (b.Y - a.Y) * t)) return true;
            }
            return false;
        }
    }
}
