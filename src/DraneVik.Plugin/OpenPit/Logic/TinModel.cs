/*
 * Interpolates terrain elevation over a triangle mesh whose vertex coordinates are held as
 * parallel arrays relative to a world origin, turning world inputs into local ones before every
 * lookup. Point queries (TryGetZ, TryGetSlope) and area queries (TrianglesNear, MinZInside) all
 * depend on a spatial hash of cells that EnsureGrid builds on first use and then reuses. Find
 * picks the containing triangle from a hash bucket plus the separate list of oversized triangles,
 * and Barycentric supplies the weights that elevation and slope both use.
 */
using System.Windows;
using Polyfills;
using WinPath = System.Windows.Shapes.Path;

namespace DraneVik.Plugin.Features.OpenPit.Logic;

/// <summary>
/// Mặt TIN: cao độ tại mọi điểm bằng nội suy tuyến tính trên tam giác chứa điểm.
///
/// Một tam giác là ba chỉ số đỉnh; tọa độ giữ bằng các mảng song song, tương đối so với gốc
/// (OffsetX, OffsetY).
///
/// Lưới ô (spatial hash) để tra nhanh: ô lưới cỡ hai lần kích thước tam giác, mỗi tam giác được gắn
/// vào mọi ô nó chạm khi chạm không quá 256 ô. Tam giác vượt 256 ô đi vào một danh sách riêng,
/// quét theo bao.
/// </summary>
public sealed class TinModel
{
    /// <summary>
    /// Flat index list with three consecutive entries per triangle, so TriangleCount is its length
    /// divided by three.
    /// </summary>
    private readonly int[] _tri;
    /// <summary>
    /// Null until EnsureGrid runs. Maps keys from Cell to the triangles whose bounding box touches
    /// that cell; each list is in ascending order because triangles are inserted in order.
    /// </summary>
    private Dictionary<(long, long), List<int>> _grid;

    /// <summary>Gốc tọa độ cục bộ: X, Y lưu tương đối so với gốc này.</summary>
    public double OffsetX { get; }
    public double OffsetY { get; }
    /// <summary>
    /// Local coordinates: add OffsetX/OffsetY to get world values, as World does. Z carries no
    /// offset.
    /// </summary>
    public double[] X { get; }
    public double[] Y { get; }
    public double[] Z { get; }
    public int VertexCount => X.Length;
    public int TriangleCount => _tri.Length / 3;
    /// <summary>
    /// Taken only over vertices some triangle references, and left at 0 when there are no
    /// triangles.
    /// </summary>
    public double MinZ { get; }
    public double MaxZ { get; }

    public double MinX { get; }
    public double MaxX { get; }
    public double MinY { get; }
    public double MaxY { get; }

    /// <summary>
    /// The arrays are kept by reference, and every triangle index must be a valid position in x, y
    /// and z.
    /// </summary>
    public TinModel(double offsetX, double offsetY, double[] x, double[] y, double[] z, int[] triangles)
    {
        OffsetX = offsetX;
        OffsetY = offsetY;
        X = x;
        Y = y;
        Z = z;
        _tri = triangles;
        if (triangles.Length > 0)
        {
            var used = triangles.Distinct().ToList();
            MinZ = used.Min(i => z[i]);
            MaxZ = used.Max(i => z[i]);
            MinX = used.Min(i => x[i]) + offsetX;
            MaxX = used.Max(i => x[i]) + offsetX;
            MinY = used.Min(i => y[i]) + offsetY;
            MaxY = used.Max(i => y[i]) + offsetY;
        }
    }

    /// <summary>Tam giác t: ba chỉ số đỉnh.</summary>
    public (int A, int B, int C) Triangle(int t) => (_tri[3 * t], _tri[3 * t + 1], _tri[3 * t + 2]);

    public P3 World(int i) => new(X[i] + OffsetX, Y[i] + OffsetY, Z[i]);

    /// <summary>Tổng diện tích mặt bằng các tam giác (m²).</summary>
    public double PlanArea()
    {
        double a = 0.0;
        for (int t = 0; t < TriangleCount; t++)
        {
            var (na, nb, nc) = Triangle(t);
            // Half the absolute cross product of two edges, so winding does not matter. For
            // example, (0,0), (4,0), (0,3) give |4·3 − 0·0| / 2 = 6.
            a += Math.Abs((X[nb] - X[na]) * (Y[nc] - Y[na]) - (X[nc] - X[na]) * (Y[nb] - Y[na])) / 2.0;
        }
        return a;
    }

    /// <summary>
    /// Cao độ nhỏ nhất của mặt TIN bên trong đa giác poly (tọa độ WORLD); không có điểm nào thì null.
    /// </summary>
    /// <remarks>
    /// Ba tập thử cùng nhau: đỉnh tam giác nằm trong đa giác, đỉnh của đa giác, và giao điểm giữa
    /// cạnh đa giác với cạnh tam giác.
    /// </remarks>
    public double? MinZInside(IReadOnlyList<(double X, double Y)> poly)
    {
        // A linear surface reaches its minimum over a polygon at a corner of the clipped region,
        // so only three kinds of candidate are tried. result holds the running minimum.
        double? result = null;
        if (poly.Count == 0 || TriangleCount == 0) return null;
        double qx0 = poly.Min(p => p.X), qy0 = poly.Min(p => p.Y), qx1 = poly.Max(p => p.X), qy1 = poly.Max(p => p.Y);
        var candidates = TrianglesNear(qx0, qy0, qx1, qy1);
        // A vertex shared by several candidate triangles is tested only once.
        var everVertex = new HashSet<int>();
        foreach (var t in candidates)
        {
            var (tia, tib, tic) = Triangle(t);
            foreach (var ni in new[] { tia, tib, tic })
            {
                if (!everVertex.Add(ni)) continue;
                // The cheap elevation comparison runs first, so vertices that cannot lower the
                // minimum skip the point-in-polygon test.
                if (result.HasValue && !(Z[ni] < result.Value)) continue;
                if (!TinBuilder.PointInPolygon(X[ni] + OffsetX, Y[ni] + OffsetY, poly)) continue;
                result = Z[ni];
            }
        }
        // Đỉnh của đa giác: z của TIN tại đó.
        foreach (var (vx, vy) in poly)
        {
            if (TryGetZ(vx, vy, out double z))
            {
                if (result.HasValue && !(z < result.Value)) continue;
                result = z;
            }
        }
        // Giao cạnh đa giác với cạnh tam giác.
        for (int i = 0; i < poly.Count; i++)
        {
            var a = poly[i];
            var b = poly[(i + 1) % poly.Count];
            double ax = a.X - OffsetX, ay = a.Y - OffsetY, dx = b.X - a.X, dy = b.Y - a.Y;
            if (dx * dx + dy * dy < 1e-18) continue;   // cạnh degenerate (đa giác lặp đỉnh)
            foreach (var t in TrianglesNear(Math.Min(a.X, b.X), Math.Min(a.Y, b.Y), Math.Max(a.X, b.X), Math.Max(a.Y, b.Y)))
            {
                var (ia, ib, ic) = Triangle(t);
                for (int e = 0; e < 3; e++)
                {
                    int ei = e == 0 ? ia : (e == 1 ? ib : ic), ej = e == 0 ? ib : (e == 1 ? ic : ia);
                    double ex = X[ej] - X[ei], ey = Y[ej] - Y[ei];
                    // Solves a + s·d = ei + u·e with 2D cross products. A denominator near zero
                    // means the two edges are parallel and have no single crossing.
                    double denom = dx * ey - dy * ex;
                    if (Math.Abs(denom) < 1e-12) continue;
                    double lax = X[ei] - ax, lay = Y[ei] - ay;
                    double s = (lax * ey - lay * ex) / denom;
                    double u = (lax * dy - lay * dx) / denom;
                    // s places the crossing on the polygon edge and u places it on the triangle
                    // edge. The tolerance keeps crossings that fall exactly on endpoints.
                    if (s < -1e-9 || s > 1 + 1e-9 || u < -1e-9 || u > 1 + 1e-9) continue;
                    // Clamping keeps the interpolated elevation between the edge's end values when
                    // u lies just outside 0…1 within the tolerance.
                    double z = Z[ei] + Polyfill.Clamp(u, 0.0, 1.0) * (Z[ej] - Z[ei]);
                    if (result.HasValue && !(z < result.Value)) continue;
                    result = z;
                }
            }
        }
        return result;
    }

    /// <summary>Cao độ tại điểm WORLD (barycentric trên tam giác chứa điểm).</summary>
    public bool TryGetZ(double worldX, double worldY, out double z)
    {
        z = 0;
        if (TriangleCount == 0) return false;
        double x = worldX - OffsetX, y = worldY - OffsetY;
        int t = Find(x, y, out double u, out double v, out double w);
        if (t < 0) return false;
        var (a, b, c) = Triangle(t);
        z = u * Z[a] + v * Z[b] + w * Z[c];
        return true;
    }

    /// <summary>
    /// Returns the lowest-index triangle that contains the local point, or −1 if there is none. The
    /// bucket is in ascending order, so its first hit is its lowest index, and the ascending
    /// oversized list only needs scanning below that index. u, v and w end up holding the chosen
    /// triangle's weights.
    /// </summary>
    private int Find(double x, double y, out double u, out double v, out double w)
    {
        u = v = w = 0;
        EnsureGrid();
        int best = -1;
        // Only the cell holding the point is checked, because every triangle whose bounds cover
        // the point was inserted into that cell.
        if (_grid.TryGetValue(Cell(x, y), out var cand))
        {
            foreach (int t in cand)
            {
                var (a, b, c) = Triangle(t);
                if (Barycentric(x, y, a, b, c, out u, out v, out w))
                {
                    best = t;
                    break;
                }
            }
        }
        // Danh sách tam giác lớn: chỉ nhận tam giác có chỉ số nhỏ hơn ứng viên đã tìm được.
        foreach (int t in _big)
        {
            if (best >= 0 && t >= best) break;
            var (a, b, c) = Triangle(t);
            if (Barycentric(x, y, a, b, c, out double uu, out double vv, out double ww))
            {
                best = t;
                u = uu; v = vv; w = ww;
                break;
            }
        }
        return best;
    }

    /// <summary>
    /// Cao độ, độ dốc và hướng xuống dốc tại điểm WORLD, theo mặt phẳng của tam giác chứa điểm.
    ///
    /// Mặt phẳng z = P·x + Q·y + c:
    ///     slope = sqrt(P²+Q²),  down_azimuth = atan2(−P, −Q)   (0=Bắc, 90=Đông)
    /// </summary>
    public bool TryGetSlope(double worldX, double worldY, out double z, out double slope, out double downAzimuth)
    {
        z = slope = downAzimuth = 0;
        if (TriangleCount == 0) return false;
        double x = worldX - OffsetX, y = worldY - OffsetY;
        int t = Find(x, y, out double u, out double v, out double w);
        if (t < 0) return false;
        var (a, b, c) = Triangle(t);
        z = u * Z[a] + v * Z[b] + w * Z[c];

        // Mặt phẳng qua 3 đỉnh (cross product của 2 cạnh).
        double e1x = X[b] - X[a], e1y = Y[b] - Y[a], e1z = Z[b] - Z[a];
        double e2x = X[c] - X[a], e2y = Y[c] - Y[a], e2z = Z[c] - Z[a];
        double nx = e1y * e2z - e1z * e2y;
        double ny = e1z * e2x - e1x * e2z;
        double nc = e1x * e2y - e1y * e2x;
        if (Math.Abs(nc) < 1e-12) return true;   // tam giác suy biến (thẳng hàng)
        // The normal (nx, ny, nc) gives z = P·x + Q·y + c with P = −nx/nc and Q = −ny/nc. For
        // example, A(0,0,0), B(1,0,1), C(0,1,0) give normal (−1,0,1), so P = 1, Q = 0 and slope =
        // 1, which is a gradient rather than degrees.
        double p = -nx / nc, q = -ny / nc;
        slope = Math.Sqrt(p * p + q * q);
        if (slope > 1e-12)
        {
            // Downhill points along (−P, −Q), and putting the east component first yields a
            // bearing clockwise from north. For P = 1, Q = 0, Atan2(−1, 0) is −90°, which is
            // shifted to 270° (west). Flat triangles keep azimuth 0.
            double az = Math.Atan2(-p, -q) * 180.0 / Math.PI;
            downAzimuth = az < 0 ? az + 360.0 : az;
        }
        return true;
    }

    /// <summary>
    /// Takes a world box, with corners in any order, and returns candidate triangles. These are
    /// every triangle in the overlapping cells plus each oversized triangle whose bounding box
    /// overlaps the box, so some returned triangles may not actually touch it.
    /// </summary>
    public HashSet<int> TrianglesNear(double wx0, double wy0, double wx1, double wy1)
    {
        var set = new HashSet<int>();
        if (TriangleCount == 0) return set;
        EnsureGrid();
        double qx0 = Math.Min(wx0, wx1) - OffsetX, qy0 = Math.Min(wy0, wy1) - OffsetY;
        double qx1 = Math.Max(wx0, wx1) - OffsetX, qy1 = Math.Max(wy0, wy1) - OffsetY;
        var (ix0, iy0) = Cell(qx0, qy0);
        var (ix1, iy1) = Cell(qx1, qy1);
        for (long ix = ix0; ix <= ix1; ix++)
            for (long iy = iy0; iy <= iy1; iy++)
                if (_grid.TryGetValue((ix, iy), out var list))
                    set.UnionWith(list);
        foreach (int t in _big)
        {
            var (a, b, c) = Triangle(t);
            if (Math.Max(X[a], Math.Max(X[b], X[c])) < qx0 ||
                Math.Min(X[a], Math.Min(X[b], X[c])) > qx1 ||
                Math.Max(Y[a], Math.Max(Y[b], Y[c])) < qy0 ||
                Math.Min(Y[a], Math.Min(Y[b], Y[c])) > qy1) continue;
            set.Add(t);
        }
        return set;
    }

    // ── Lưới ô ────────────────────────────────────────────────

    public double IndexCell
    {
        // Returns the area-based first estimate, which differs from the cell size used for lookups
        // when the median rule shrank it.
        get { EnsureGrid(); return _legacyCell; }
    }

    /// <summary>
    /// Gives weight u to a, v to b and w to c, and returns false for a zero-area triangle or an
    /// outside point. For example, a(0,0), b(1,0), c(0,1) and point (0.25, 0.25) give d = 1, u =
    /// 0.5, v = 0.25, w = 0.25.
    /// </summary>
    private bool Barycentric(double x, double y, int a, int b, int c, out double u, out double v, out double w)
    {
        double d = (Y[b] - Y[c]) * (X[a] - X[c]) + (X[c] - X[b]) * (Y[a] - Y[c]);
        if (Math.Abs(d) < 1e-12) { u = v = w = 0; return false; }
        u = ((Y[b] - Y[c]) * (x - X[c]) + (X[c] - X[b]) * (y - Y[c])) / d;
        v = ((Y[c] - Y[a]) * (x - X[c]) + (X[a] - X[c]) * (y - Y[c])) / d;
        w = 1 - u - v;
        const double eps = 1e-9;
        // The small negative tolerance accepts points on edges, so a point on a shared edge
        // matches both neighbours and Find keeps the lower index.
        return u >= -eps && v >= -eps && w >= -eps;
    }

    /// <summary>
    /// Floor rather than truncation places negative coordinates correctly: −0.5 with a cell size of
    /// 1 goes to cell −1.
    /// </summary>
    private (long, long) Cell(double x, double y) => ((long)Math.Floor(x / _cell), (long)Math.Floor(y / _cell));
    private double _cell;
    // Kích thước ô ước tính ban đầu theo diện tích bao và số tam giác.
    private double _legacyCell;

    private const int MaxCellsPerTriangle = 256;
    // Tam giác chạm quá 256 ô: giữ trong danh sách riêng, không chèn vào lưới.
    private List<int> _big = new();

    private void EnsureGrid()
    {
        if (_grid != null) return;

        double areaH = Math.Max((MaxX - MinX) * (MaxY - MinY), 1.0), cell;
        // Twice the side length of the average triangle's plan area, with floors for flat or empty
        // extents. For example, a 1000 × 1000 extent with 10 000 triangles gives √100 · 2 = 20.
        cell = Math.Max(Math.Sqrt(areaH / Math.Max(TriangleCount, 1)) * 2.0, 1e-3);
        _legacyCell = cell;

        // Ô lưới quá lớn so với kích thước tam giác trung vị thì thu về theo trung vị.
        if (TriangleCount > 0)
        {
            var sizes = new double[TriangleCount];
            for (int t = 0; t < TriangleCount; t++)
            {
                var (a, b, c) = Triangle(t);
                sizes[t] = Math.Max(Math.Max(X[a], Math.Max(X[b], X[c])) - Math.Min(X[a], Math.Min(X[b], X[c])),
                                    Math.Max(Y[a], Math.Max(Y[b], Y[c])) - Math.Min(Y[a], Math.Min(Y[b], Y[c])));
            }
            Array.Sort(sizes);
            // Uses the median of each triangle's larger bounding side, doubled. Continuing the
            // example, a median side of 2 gives med = 4, and because 20 > 16 the cell drops to 4.
            // This stops a few huge triangles from inflating cells that hold many small ones.
            double med = Math.Max(2.0 * sizes[TriangleCount / 2], 1e-3);
            if (cell > 4.0 * med) cell = med;
        }

        _cell = cell;
        _grid = new Dictionary<(long, long), List<int>>();
        _big = new List<int>();
        for (int t = 0; t < TriangleCount; t++)
        {
            var (a, b, c) = Triangle(t);
            var (ixMin, iyMin) = Cell(Math.Min(X[a], Math.Min(X[b], X[c])), Math.Min(Y[a], Math.Min(Y[b], Y[c])));
            var (ixMax, iyMax) = Cell(Math.Max(X[a], Math.Max(X[b], X[c])), Math.Max(Y[a], Math.Max(Y[b], Y[c])));
            // The cell span is inclusive. With a cell size of 4, a triangle 80 × 80 spans about 21
            // × 21 = 441 cells and goes to _big instead.
            if ((ixMax - ixMin + 1) * (iyMax - iyMin + 1) > MaxCellsPerTriangle)
            {
                _big.Add(t);
                continue;
            }
            for (long ix = ixMin; ix <= ixMax; ix++)
                for (long iy = iyMin; iy <= iyMax; iy++)
                {
                    if (!_grid.TryGetValue((ix, iy), out var list)) _grid[(ix, iy)] = list = new();
                    list.Add(t);
                }
        }
    }
}
