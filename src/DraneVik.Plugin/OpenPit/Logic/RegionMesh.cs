/*
 * Turns closed regions picked on a TIN terrain into plan-view mesh data by selecting the TIN
 * triangles whose centroids lie inside them, building a regular grid of nodes on multiples of the
 * step over their union, and grouping faces into height bands. Both the triangle and grid paths
 * first drop any region that is null, has fewer than three vertices or encloses zero area. Grid
 * checks its node count before allocating anything; when the count is over the limit it returns a
 * message built from SuggestStep and the two number formatters at the end of the class.
 */
namespace DraneVik.Plugin.Features.OpenPit.Logic;

using System.Globalization;
using DraneVik.Plugin.Core.Geometry;
using DraneVik.Plugin.Features.OpenPit;

/// <summary>Sinh lưới mặt bằng cho vùng điều chỉnh (logic thuần).</summary>
public static class RegionMesh
{
    /// <summary>Số nút tối đa của một lưới; vượt mức thì báo lỗi kèm bước tối thiểu gợi ý
    /// (<see cref="SuggestStep"/>).</summary>
    public const int DefaultMaxNodes = 2_000_000;

    /// <summary>Vùng hình chữ nhật 4 đỉnh ngược chiều kim đồng hồ, xác định bởi 2 góc đối diện.</summary>
    public static List<(double X, double Y)> Rectangle((double X, double Y) p1, (double X, double Y) p2)
    {
        (double x0, double x1) = (Math.Min(p1.X, p2.X), Math.Max(p1.X, p2.X));
        (double y0, double y1) = (Math.Min(p1.Y, p2.Y), Math.Max(p1.Y, p2.Y));
        // The corners go (min,min), (max,min), (max,max), (min,max), which is counter-clockwise
        // with Y up; p1 = (5,8) and p2 = (1,2) give (1,2), (5,2), (5,8), (1,8).
        return [(x0, y0), (x1, y0), (x1, y1), (x0, y1)];
    }

    /// <summary>Z của bề mặt TIN tại (x, y) — null ngoài vùng dữ liệu.</summary>
    public static Func<double, double, double?> ZOf(TinModel tin) =>
        (x, y) => tin.TryGetZ(x, y, out double z) ? z : null;

    /// <summary>Vùng chọn chỉ tính được khi là đa giác kín có diện tích (≠0).</summary>
    private static List<IReadOnlyList<(double X, double Y)>> Valid(
        IReadOnlyList<IReadOnlyList<(double X, double Y)>> polygons) =>
        [.. polygons.Where(
            p => p is not null && p.Count >= 3 && Math.Abs(Polygon2D.SignedArea(p)) > 1e-12)];

    /// <summary>Các tam giác của TIN (local frame) nằm trong vùng chọn: trong vùng (tâm trọng
    /// tâm ở bên trong đa giác), đã khử trùng giữa các đa giác chồng nhau; thứ tự tăng.</summary>
    public static List<int> Triangles(TinModel tin,
        IReadOnlyList<IReadOnlyList<(double X, double Y)>> polygons)
    {
        var set = new HashSet<int>();
        if (tin.TriangleCount == 0) return [];
        foreach (IReadOnlyList<(double X, double Y)> valid in Valid(polygons))
        {
            double minX = valid.Min(p => p.X), maxX = valid.Max(p => p.X);
            double minY = valid.Min(p => p.Y), maxY = valid.Max(p => p.Y);
            // The polygon is shifted by the TIN offset so it shares a frame with tin.X and tin.Y,
            // which the centroids below use. The box passed to TrianglesNear stays unshifted.
            var reg = new PolygonIndex([.. valid.Select(
                p => (p.X - tin.OffsetX, p.Y - tin.OffsetY))]);
            foreach (int ti in tin.TrianglesNear(minX, minY, maxX, maxY))
            {
                if (set.Contains(ti)) continue;
                (int a, int b, int c) = tin.Triangle(ti);
                double cx = (tin.X[a] + tin.X[b] + tin.X[c]) / 3;
                double cy = (tin.Y[a] + tin.Y[b] + tin.Y[c]) / 3;
                // Only the centroid decides membership, so a triangle that straddles the boundary
                // is taken whole or not at all.
                if (reg.Contains(cx, cy)) set.Add(ti);
            }
        }
        var order = new List<int>(set);
        order.Sort();
        return order;
    }

    /// <summary>
    /// Sinh lưới đều bước <paramref name="step"/> trên hợp của các đa giác, nút tại tọa độ
    /// chẵn bội bước; chỉ giữ ô có đủ 4 nút trong vùng. Z nút lấy từ <paramref name="z"/>;
    /// ô có nút null (ngoài TIN) bị loại, không nội suy. Lỗi (bước ≤ 0, lưới quá nút) thì
    /// trả Error kèm danh sách rỗng.
    /// </summary>
    public static (List<P3> Nodes, List<(int A, int B, int C, int D)> Quads, string? Error) Grid(
        Func<double, double, double?> z,
        IReadOnlyList<IReadOnlyList<(double X, double Y)>> polygons,
        double step,
        int maxNodes = DefaultMaxNodes)
    {
        var nodes = new List<P3>();
        var quads = new List<(int A, int B, int C, int D)>();
        // The negated test also rejects NaN, because NaN > 0 is false.
        if (!(step > 0) || double.IsInfinity(step))
            return (nodes, quads, "Bước lưới phải lớn hơn 0.");
        List<IReadOnlyList<(double X, double Y)>> valid = Valid(polygons);
        if (valid.Count == 0)
            return (nodes, quads, "Vùng chọn không hợp lệ (cần đa giác kín có diện tích).");

        double xmin = valid.Min(p => p.Min(q => q.X)), xmax = valid.Max(p => p.Max(q => q.X));
        double ymin = valid.Min(p => p.Min(q => q.Y)), ymax = valid.Max(p => p.Max(q => q.Y));
        double eps = step * 1e-6;  // chống sai số dấu phẩy động khi tọa độ đỉnh nằm đúng lưới
        // Node column indices run from ic0 to ic1, and a node's x is its index times step.
        // Example: xmin = 0.3, xmax = 10 and step = 2 give ic0 = 1 and ic1 = 5, which is five
        // columns at x = 2, 4, 6, 8, 10.
        var ic0 = (long)Math.Ceiling((xmin - eps) / step);
        var ic1 = (long)Math.Floor((xmax + eps) / step);
        var ir0 = (long)Math.Ceiling((ymin - eps) / step);
        var ir1 = (long)Math.Floor((ymax + eps) / step);
        long cols = Math.Max(0, ic1 - ic0 + 1), rows = Math.Max(0, ir1 - ir0 + 1);
        double count = (double)cols * rows;
        if (count > maxNodes)
        {
            double w = xmax - xmin, h = ymax - ymin;
            return (nodes, quads, string.Format(CultureInfo.InvariantCulture,
                "Lưới bước {0} m trong khung vùng chọn {1:0.#} × {2:0.#} m có {3} nút (quá {4}). " +
                "Bước tối thiểu gợi ý: {5} m.",
                Num(step), w, h, Big(count), Big(maxNodes), Num(SuggestStep(w, h, maxNodes))));
        }
        // With fewer than two node rows or columns no cell can form, so this returns empty lists
        // and no error.
        if (cols < 2 || rows < 2) return (nodes, quads, null);   // không đủ một ô lọt vùng

        int C = (int)cols, R = (int)rows;
        // Z is row-major with index j·C + i. NaN means a node not yet evaluated, +∞ means one
        // evaluated without a usable height, and a finite value is the node's height.
        double[] Z = new double[C * R];
        for (int k = 0; k < Z.Length; k++) Z[k] = double.NaN;  // chưa tính

        // Quét theo hàng: cạnh đa giác cắt đường quét (y = hằng) tại các x → nút nằm giữa từng cặp.
        // Quét hai đường lệch ±eps quanh hàng → nút nằm đúng trên cạnh/đỉnh vẫn được tính.
        var band = new List<List<(int Poly, int Edge)>?>(R);
        for (int i = 0; i < R; i++) band.Add(null);
        for (int p = 0; p < valid.Count; p++)
        {
            IReadOnlyList<(double X, double Y)> poly = valid[p];
            int n = poly.Count;
            for (int e = 0; e < n; e++)
            {
                double ay = poly[e].Y, by = poly[(e + 1) % n].Y;
                // hàng nút có y trong [min, max] của cạnh nới eps, dư 1 hàng mỗi phía
                long jlo = (long)Math.Ceiling((Math.Min(ay, by) - eps) / step) - ir0 - 1;
                long jhi = (long)Math.Floor((Math.Max(ay, by) + eps) / step) - ir0 + 1;
                for (long j = Math.Max(0, jlo); j <= Math.Min(R - 1, jhi); j++)
                    (band[(int)j] ??= [])!.Add((p, e));
            }
        }
        var crossings = new List<(int Poly, double X)>();
        for (int j = 0; j < R; j++)
        {
            List<(int Poly, int Edge)>? list = band[j];
            if (list is null) continue;
            double rowY = (ir0 + j) * step;
            foreach (double qy in new[] { rowY - eps, rowY + eps })
            {
                crossings.Clear();
                foreach ((int pi, int ei) in list)
                {
                    IReadOnlyList<(double X, double Y)> poly = valid[pi];
                    (double ax, double ay) = poly[ei];
                    (double bx, double by) = poly[(ei + 1) % poly.Count];
                    // The half-open test counts a vertex on the scan line for only one of its two
                    // edges and never selects a horizontal edge, so by − ay is never zero in the
                    // division.
                    if ((ay > qy) != (by > qy))
                        crossings.Add((pi, ax + (qy - ay) * (bx - ax) / (by - ay)));
                }
                // Sorting by polygon and then by x makes each polygon's crossings pair up as
                // enter/leave spans under the even-odd rule, even where polygons overlap.
                crossings.Sort((a, b) => a.Poly != b.Poly ? a.Poly.CompareTo(b.Poly) : a.X.CompareTo(b.X));
                for (int x = 0; x + 1 < crossings.Count; x += 2)
                {
                    if (crossings[x].Poly != crossings[x + 1].Poly) { x--; continue; }  // cặp lệch đa giác → dịch 1
                    // For a square from 0 to 10 with step 5, row y = 0 gets no crossing at −eps
                    // but gets crossings at x = 0 and 10 at +eps, so nodes 0, 5 and 10 are kept.
                    long i0 = Math.Max(ic0, (long)Math.Ceiling((crossings[x].X - eps) / step));
                    long i1 = Math.Min(ic1, (long)Math.Floor((crossings[x + 1].X + eps) / step));
                    for (long i = i0; i <= i1; i++)
                    {
                        int k = j * C + (int)(i - ic0);
                        if (!double.IsNaN(Z[k])) continue;  // đã tính (đường quét kia hoặc đa giác chồng nhau)
                        Z[k] = z(i * step, rowY) is double v && !double.IsNaN(v) && !double.IsInfinity(v)
                            ? v : double.PositiveInfinity;  // null/NaN ngoài TIN thì đánh dấu loại
                    }
                }
            }
        }

        // map holds each grid node's output index, or −1 until a kept quad first uses it. As a
        // result nodes contains only corners of kept quads, numbered in first-use order.
        var map = new int[C * R];
        for (int k = 0; k < map.Length; k++) map[k] = -1;
        bool Has(int k) => !double.IsNaN(Z[k]) && !double.IsInfinity(Z[k]);  // +∞ = ngoài TIN
        int Node(int c, int r)
        {
            int k = r * C + c;
            if (map[k] >= 0) return map[k];
            map[k] = nodes.Count;
            nodes.Add(new P3((ic0 + c) * step, (ir0 + r) * step, Z[k]));
            return map[k];
        }
        for (int r = 0; r + 1 < R; r++)
            for (int c = 0; c + 1 < C; c++)
            {
                int i = r * C + c;
                // A cell is kept only when all four corners lie in a region and have a finite
                // height. Its corners are emitted counter-clockwise with Y up.
                if (Has(i) && Has(i + 1) && Has(i + C) && Has(i + C + 1))
                    quads.Add((Node(c, r), Node(c + 1, r), Node(c + 1, r + 1), Node(c, r + 1)));
            }
        return (nodes, quads, null);
    }

    /// <summary>Bước lưới nhỏ nhất (mét) sao cho <c>⌊w/b⌋+2</c> nhân <c>⌊h/b⌋+2</c> (số nút
    /// ≥ diện tích/bước²) không vượt <paramref name="maxNodes"/> — làm tròn theo bậc 1-2-2,5-5.</summary>
    public static double SuggestStep(double width, double height, int maxNodes)
    {
        width = Math.Max(width, 0);
        height = Math.Max(height, 0);
        double theoretical = Math.Max(Math.Sqrt(width * height / Math.Max(maxNodes, 1)), 1e-3);
        // Candidates are 1, 2, 2.5 and 5 times the largest power of ten at or below the guess,
        // then the same for each higher decade. Example: a 10 000 × 10 000 m box with 2 000 000
        // nodes gives a guess of about 7.07. Candidates 1, 2, 2.5 and 5 are skipped, and 10 passes
        // with 1002 × 1002 = 1 004 004 nodes.
        double decade = Math.Pow(10, Math.Floor(Math.Log10(theoretical)));
        double[] bases = [1, 2, 2.5, 5];
        for (int guard = 0; guard < 60; guard++)
        {
            foreach (double m in bases)
            {
                double b = m * decade;
                if (b < theoretical * (1 - 1e-12)) continue;  // dung sai làm tròn, tránh trượt bậc
                if ((Math.Floor(width / b) + 2) * (Math.Floor(height / b) + 2) <= maxNodes)
                    return Math.Round(b, 6);
            }
            decade *= 10;
        }
        return Math.Round(theoretical, 6);
    }

    /// <summary>Chỉ số các mặt xếp theo dải cao Z trong [minZ, maxZ];
    /// thứ tự tăng trong từng dải, dải không có mặt nào là null.</summary>
    public static List<int>[] ByBand(
        IReadOnlyList<double> faceZ, double minZ, double maxZ, int bands)
    {
        bands = Polyfills.Polyfill.Clamp(bands, 2, 30);
        var buckets = new List<int>[bands];
        for (int i = 0; i < faceZ.Count; i++)
            (buckets[ColorRamp.Band(faceZ[i], minZ, maxZ, bands)] ??= []).Add(i);
        return buckets;
    }

    /// <summary>
    /// Num writes up to three decimals with a decimal comma (2.5 → 2,5), and Big groups thousands
    /// with spaces (2000000 → 2 000 000).
    /// </summary>
    private static string Num(double v) => v.ToString("0.###", CultureInfo.InvariantCulture).Replace('.', ',');
    private static string Big(double v) => v.ToString("#,0", CultureInfo.InvariantCulture).Replace(',', ' ');
}
