/*
 * Fills a land area with symbols: Build checks scale and size, turns millimetre style values into
 * drawing units with k, and passes the spacing and edge clearance to Place. Place scans a grid
 * tied to multiples of dx and dy, which may be staggered, and keeps only points inside the outer
 * ring and outside the holes. Shapes then copies every style primitive to every kept point. All
 * coordinates stay raw, and the only errors are argument exceptions.
 */
using DraneVik.Plugin.Features.Survey.Logic;

namespace DraneVik.Plugin.Features.Cartography.Logic;

/// <summary>Một hình tô điểm trong vùng (hình hoặc đoạn thẳng) đã đặt theo a0/dx/dy/tỷ lệ.</summary>
public sealed record CartoShape(ShapeKind Kind, IReadOnlyList<(double X, double Y)> Points, bool Closed = false,
    double Width = 0, double Radius = 0, string Text = "", double Height = 0, double Rotation = 0, bool Center = false, bool Main = false);

/// <summary>Tô điểm VẼ.SỐ ĐỒ: lưới ký hiệu trong vùng + dựng hình theo a0/dx/dy (pure).</summary>
public static class AreaSymbolBuilder
{
    /// <summary>
    /// Build passes this as the cap to Place, whose early estimate check allows up to twenty times
    /// this many bounding-box cells before throwing.
    /// </summary>
    public const int MaxSymbols = 20000;

    /// <summary>Lưới ký hiệu trong vùng (outer, lỗ holes), mọi toạ độ thô: pha a0 = tâm gốc, dòng xô-lệch dx/2,
    /// chỉ giữ ký hiệu có tâm trong vùng, và nếu có clearance — tâm ≥ clearance so mọi cạnh. Vùng
    /// không có ký hiệu nào đủ điều kiện (quá nhỏ) → 1 điểm tô tại nhãn vùng. Trần ký hiệu (tránh tô triệu).</summary>
    public static List<(double X, double Y)> Place(
        IReadOnlyList<(double X, double Y)> outer,
        IReadOnlyList<IReadOnlyList<(double X, double Y)>> holes,
        double dx, double dy, bool stagger, double clearance, int max = 20000)
    {
        var pts = new List<(double X, double Y)>();
        if (outer.Count < 3 || dx <= 0 || dy <= 0) return pts;
        var minx = outer.Min(p => p.X); var maxx = outer.Max(p => p.X);
        var miny = outer.Min(p => p.Y); var maxy = outer.Max(p => p.Y);
        // Counts the grid cells over the bounding box, not the area itself; a 100 by 50 box with
        // dx = dy = 1 gives 5000, well under 20 × 20000.
        var est = (maxx - minx) / dx * ((maxy - miny) / dy);
        if (est > max * 20) // ước lượng trước khi quét (an toàn vùng to/tỷ lệ lớn) → nói nguyên do thay vì timeout
            throw new ArgumentException($"Vùng cần khoảng {est:0} ký hiệu — quá nhiều (tối đa {max}); kiểm tỷ lệ bản đồ hoặc chọn tô nét.");
        var rings = new List<IReadOnlyList<(double X, double Y)>> { outer };
        rings.AddRange(holes);

        // Rows sit on whole multiples of dy inside [miny, maxy]; the 1e-9 slack keeps a row lying
        // exactly on a bound despite rounding, e.g. miny = 2.0, dy = 0.5 gives j0 = 4.
        long j0 = (long)Math.Ceiling(miny / dy - 1e-9), j1 = (long)Math.Floor(maxy / dy + 1e-9);
        for (long j = j0; j <= j1; j++)
        {
            var yj = j * dy;
            // Odd rows move by half a column; the bit test also catches negative odd j, since -1 &
            // 1 is 1.
            var xOff = stagger && (j & 1) != 0 ? dx / 2 : 0;
            long i0 = (long)Math.Ceiling((minx - xOff) / dx - 1e-9), i1 = (long)Math.Floor((maxx - xOff) / dx + 1e-9);
            for (long i = i0; i <= i1; i++)
            {
                var xi = i * dx + xOff;
                if (!CartoGeometry.InRegion(xi, yj, outer, holes)) continue;
                // A clearance of zero or less skips the edge-distance test entirely.
                if (clearance > 0 && CartoGeometry.EdgeDist(xi, yj, rings) < clearance) continue;
                pts.Add((xi, yj));
                // The check runs after the add, so exactly max points are allowed and the next one
                // aborts the whole placement.
                if (pts.Count > max) throw new ArgumentException($"Vùng cần hơn {max} ký hiệu — quá nhiều; kiểm tỷ lệ bản đồ hoặc chọn tô nét.");
            }
        }
        // The label-point fallback must pass the same region and clearance tests, so the result
        // can still be empty.
        if (pts.Count == 0)
        {
            var (lx, ly) = CartoGeometry.LabelPoint(outer, holes);
            if (CartoGeometry.InRegion(lx, ly, outer, holes) && CartoGeometry.EdgeDist(lx, ly, rings) >= clearance)
                pts.Add((lx, ly));
        }
        return pts;
    }

    /// <summary>Mọi hình tô nhân theo điểm (thô): primitive a0=p, dx=dx/1000·k, dy=dy/1000·k.
    /// k (tỷ lệ·cỡ/1000) do caller truyền.</summary>
    public static List<CartoShape> Shapes(AreaStyle st, IEnumerable<(double X, double Y)> at, double k) =>
        [.. at.SelectMany(p => st.Prims.Select(prim => LineSymbolBuilder.Place(prim, p.X, p.Y, 0, k, 1, 0)))];

    /// <summary>Dựng cả vùng end-to-end (thô + mọi vòng kín): ký hiệu trong vùng (pha/lưới/clearance theo
    /// style, k = scale/1000·cỡ) + mọi hình tô nhân theo điểm. Pure.</summary>
    public static (List<(double X, double Y)> Points, List<CartoShape> Shapes) Build(
        AreaStyle st, IReadOnlyList<(double X, double Y)> outer, IReadOnlyList<IReadOnlyList<(double X, double Y)>> holes,
        int scale, double size = 1)
    {
        if (scale <= 0 || size <= 0) // guard ở lõi pure
            throw new ArgumentException("Tỷ lệ và hệ số cỡ phải dương.");
        // With scale 500 and size 1, k is 0.5, so a 4 mm spacing becomes 2 drawing units.
        var k = scale / 1000.0 * size;
        if (st.Prims.Count == 0 || st.DxMm <= 0 || st.DyMm <= 0) return ([], []);
        var at = Place(outer, holes, st.DxMm * k, st.DyMm * k, st.Stagger, st.ReachMm * k, MaxSymbols);
        return (at, Shapes(st, at, k));
    }
}
