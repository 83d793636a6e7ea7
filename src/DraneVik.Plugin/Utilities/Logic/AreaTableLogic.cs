/*
 * Turns closed boundaries into rows of an area takeoff. AreaItem carries one region with its outer
 * ring, holes and computed values, AreaTableSettings carries the user's choices, and AreaMath
 * supplies geometry, unit conversion, ordering and naming. Label points must be set before
 * PickName, which breaks ties by distance to them, and before Arrange, whose row order groups by
 * them. PickName may leave a name empty, and Arrange then fills every blank name, so naming must
 * come before arranging.
 */
using ClosedXML.Excel;
using DraneVik.Plugin.Core.Geometry;
using Excel = ClosedXML.Excel;

namespace DraneVik.Plugin.Features.Utilities.Logic;

/// <summary>Một vùng: vòng ngoài, các lỗ, diện tích, chu vi, điểm nhãn, tên.</summary>
public sealed class AreaItem
{
    /// <summary>
    /// Holes are subtracted from the ring wherever a point test is made. Area and Perimeter are
    /// plain stored values that nothing here recomputes.
    /// </summary>
    public List<(double X, double Y)> Ring { get; set; } = new();
    public List<List<(double X, double Y)>> Holes { get; set; } = new();
    public double Area { get; set; }
    public double Perimeter { get; set; }
    public (double X, double Y) LabelPoint { get; set; }
    public string Name { get; set; } = "";
    public string Layer { get; set; } = "";
    public string Kind { get; set; } = "";
    public string Handle { get; set; } = "";
}

/// <summary>
/// AreaMath reads only DrawingMillimeter and Unit for conversion factors, and Order and DefaultName
/// for the sequence and fallback names.
/// </summary>
public sealed class AreaTableSettings
{
    public string LayerFilter { get; set; } = "";
    public double Scale { get; set; } = 1000;             // 1:1000
    public int Decimals { get; set; } = 2;                // chữ số thập phân diện tích
    public AreaUnit Unit { get; set; }

    public bool NameFromText { get; set; } = true;        // ghi vào TÊN VÙNG nội dung chữ nằm bên trong đường bao
    public string TextLayerFilter { get; set; } = "";     // để trống là mọi lớp

    public AreaOrder Order { get; set; }
    public string DefaultName { get; set; } = "Vùng";     // không gọi được tên thì tự đánh Vùng 1, Vùng 2…

    public bool Perimeter { get; set; } = true;
    public bool LayerColumn { get; set; } = true;
    public string Title { get; set; } = "BẢNG DIỆN TÍCH";

    public bool InsertTable { get; set; } = true;          // dựng bảng ngay trong bản vẽ
    public bool ExportExcel { get; set; } = false;         // và/hoặc ra Excel
    public bool OpenExcel { get; set; } = true;

    public bool Label { get; set; } = false;               // ghi diện tích lên từng vùng
    public bool LabelName { get; set; } = true;            // có ghi tên vùng cùng dòng không
    public double TextMm { get; set; } = 2.5;              // cao chữ nhãn, đơn vị bản vẽ
    public string LabelLayer { get; set; } = "GC-DIEN_TICH";
    public bool DrawingMillimeter { get; set; } = false;   // bản vẽ vẽ bằng mm thì bật — ra diện tích đúng đơn vị
}

/// <summary>
/// Hình học cho bảng diện tích: diện tích, chu vi, tâm, điểm đặt nhãn, đổi đơn vị, xếp thứ tự, gọi tên vùng.
/// </summary>
public static class AreaMath
{
    public static double SignedArea(IReadOnlyList<(double X, double Y)> ring) => Polygon2D.SignedArea(ring);

    public static double Perimeter(IReadOnlyList<(double X, double Y)> ring, bool closed = true)
    {
        double p = 0; int n = ring.Count;
        // A closed ring adds the edge from the last point back to the first through the modulo; an
        // open one stops a step earlier. Example: the unit square gives 4 closed and 3 open, and
        // an empty list gives 0.
        int steps = closed ? n : n - 1;
        for (int i = 0; i < steps; i++)
        {
            var a = ring[i]; var b = ring[(i + 1) % n];
            p += Math.Sqrt((b.X - a.X) * (b.X - a.X) + (b.Y - a.Y) * (b.Y - a.Y));
        }
        return p;
    }

    public static (double X, double Y) Centroid(IReadOnlyList<(double X, double Y)> ring)
    {
        double a = SignedArea(ring); int n = ring.Count;
        if (n == 0) return (0, 0);
        // A ring with near-zero area would divide by zero below, so the plain mean of its vertices
        // is used instead.
        if (Math.Abs(a) < 1e-12) return (ring.Average(p => p.X), ring.Average(p => p.Y));
        double cx = 0, cy = 0;
        for (int i = 0; i < n; i++)
        {
            var p = ring[i]; var q = ring[(i + 1) % n];
            double c = p.X * q.Y - q.X * p.Y;
            cx += (p.X + q.X) * c; cy += (p.Y + q.Y) * c;
        }
        // Dividing by the signed area cancels orientation, so clockwise and counter-clockwise
        // rings give the same point. Example: the square (0,0),(2,0),(2,2),(0,2) has area 4 and
        // sums 24 and 24, giving (1, 1).
        return (cx / (6 * a), cy / (6 * a));
    }

    public static bool Inside(IReadOnlyList<(double X, double Y)> ring, double x, double y) => Polygon2D.Contains(ring, x, y);

    public static bool InsideRegion(IReadOnlyList<(double X, double Y)> ring, IEnumerable<IReadOnlyList<(double X, double Y)>> holes, double x, double y)
        => Inside(ring, x, y) && !holes.Any(h => Inside(h, x, y));

    /// <summary>
    /// Điểm đặt nhãn: tâm nếu nằm trong vùng, nếu không lấy giữa đoạn cắt ngang dài nhất nằm trong vùng.
    /// </summary>
    public static (double X, double Y) LabelPoint(IReadOnlyList<(double X, double Y)> ring, IReadOnlyList<IReadOnlyList<(double X, double Y)>>? holes = null)
    {
        holes ??= Array.Empty<IReadOnlyList<(double X, double Y)>>();
        var c = Centroid(ring);
        // The centroid of a concave or holed region can fall outside it or inside a hole, so it is
        // kept only when it tests inside the region.
        if (InsideRegion(ring, holes, c.X, c.Y)) return c;
        double minY = ring.Min(p => p.Y), maxY = ring.Max(p => p.Y);
        var best = c; double bestLen = -1;
        // Scan lines are tried from mid-height outwards, alternating below and above.
        foreach (double fr in new[] { 0.5, 0.4, 0.6, 0.3, 0.7, 0.2, 0.8 })
        {
            double y = minY + (maxY - minY) * fr;
            var xs = new List<double>();
            foreach (var r in new[] { ring }.Concat(holes))
            {
                int n = r.Count;
                for (int i = 0, j = n - 1; i < n; j = i++)
                {
                    var a = r[i]; var b = r[j];
                    // The half-open test counts a vertex on the line once and never takes a
                    // horizontal edge, so the division cannot be by zero. Hole edges are crossed
                    // too.
                    if (a.Y > y != b.Y > y) xs.Add((b.X - a.X) * (y - a.Y) / (b.Y - a.Y) + a.X);
                }
            }
            // Sorted crossings pair up as inside spans by the even-odd rule, so a hole splits a
            // span. Example: ring crossings at 0 and 10 with a hole from 4 to 6 give spans 0–4 and
            // 6–10; the first one found wins the tie, giving x = 2.
            xs.Sort();
            for (int i = 0; i + 1 < xs.Count; i += 2)
            {
                double len = xs[i + 1] - xs[i];
                if (len > bestLen)
                {
                    bestLen = len;
                    best = ((xs[i] + xs[i + 1]) / 2.0, y);
                }
            }
            // Only the middle line may return early, and only if its span midpoint tests inside.
            // Otherwise the longest span over all seven lines wins, and the centroid is returned
            // if no span is found.
            if (bestLen > 0 && fr == 0.5 && InsideRegion(ring, holes, best.X, best.Y)) return best;
        }
        return best;
    }

    // ---------- đổi đơn vị ----------

    /// <summary>
    /// Thừa số đổi diện tích và chiều dài: bản vẽ vẽ bằng mm thì chiều dài nhân 0.001; ra hecta thì diện tích nhân thêm 0.0001.
    /// </summary>
    public static (double Area, double Len) Factors(AreaTableSettings s)
    {
        // Example: a millimetre drawing reported in hectares gives a length factor of 0.001 and an
        // area factor of 0.001 × 0.001 × 0.0001 = 1e-10. So 1,000,000 drawing units² becomes
        // 0.0001 ha.
        double len = s.DrawingMillimeter ? 0.001 : 1.0;
        return (len * len * (s.Unit == AreaUnit.Hectare ? 0.0001 : 1.0), len);
    }

    public static string UnitText(AreaUnit u) => u == AreaUnit.Hectare ? "ha" : "m²";

    // ---------- xếp thứ tự ----------

    /// <summary>
    /// Xếp theo tên, theo diện tích giảm dần, hoặc theo hàng: trên xuống rồi trái sang theo điểm nhãn,
    /// lệch nhau không quá nửa chiều cao trung bình thì xếp cùng hàng.
    /// </summary>
    public static List<AreaItem> Arrange(IEnumerable<AreaItem> items, AreaTableSettings s)
    {
        var list = items.ToList();
        IOrderedEnumerable<AreaItem> ordered = s.Order switch
        {
            AreaOrder.Name => list.OrderBy(i => i.Name.Length == 0 ? 1 : 0).ThenBy(i => i.Name, NaturalComparer.Instance),
            AreaOrder.AreaDesc => list.OrderByDescending(i => i.Area),
            _ => null!
        };
        if (ordered != null) list = ordered.ToList();
        else list = RowOrder(list);
        // tên không tách ra được thì tự đánh số theo thứ tự hiện hành, không để trống
        int n = 0;
        foreach (var i in list)
        {
            n++;
            // The counter advances for named items too, so a generated name carries the item's
            // position in the final list; for example, the third row becomes Vùng 3. A blank
            // DefaultName falls back to Vùng. Names are overwritten on the items themselves.
            if (i.Name.Trim().Length == 0) i.Name = $"{(s.DefaultName.Trim().Length > 0 ? s.DefaultName.Trim() : "Vùng")} {n}";
        }
        return list;
    }

    private static List<AreaItem> RowOrder(List<AreaItem> list)
    {
        if (list.Count == 0) return list;
        // The band is half the average ring height, with empty rings counting as 0 and a tiny
        // floor so it is never zero. Example: heights 8 and 12 give a band of 5.
        double band = Math.Max(list.Select(i => i.Ring.Count == 0 ? 0 : i.Ring.Max(p => p.Y) - i.Ring.Min(p => p.Y)).DefaultIfEmpty(0).Average() / 2, 1e-6);
        var sorted = list.OrderByDescending(i => i.LabelPoint.Y).ToList();
        var rows = new List<List<AreaItem>>();
        foreach (var it in sorted)
        {
            // Each item is compared with the first item of the current row, not the last, so a row
            // cannot drift downwards. Example: with a band of 5, labels at Y 100, 97 and 94 give
            // rows {100, 97} and {94}, since 94 is 6 below 100.
            if (rows.Count > 0 && Math.Abs(rows[^1][0].LabelPoint.Y - it.LabelPoint.Y) <= band)
                rows[^1].Add(it);
            else rows.Add(new List<AreaItem> { it });
        }
        return rows.SelectMany(r => r.OrderBy(i => i.LabelPoint.X)).ToList();
    }

    // ---------- gọi tên ----------

    /// <summary>
    /// Chữ nằm trong vòng ngoài, không trong lỗ nào thì được chọn; chữ cao nhất thắng, cùng cỡ thì gần điểm nhãn nhất.
    /// </summary>
    public static string PickName(AreaItem item, IEnumerable<(double X, double Y, string Text, double Height)> texts)
    {
        var holes = item.Holes.Cast<IReadOnlyList<(double X, double Y)>>().ToList();
        // Blank texts are ignored, and a text that lies inside a hole does not count.
        var cand = texts.Where(t => t.Text.Trim().Length > 0 && InsideRegion(item.Ring, holes, t.X, t.Y)).ToList();
        // An empty result leaves the name for Arrange to fill.
        if (cand.Count == 0) return "";
        var lp = item.LabelPoint;
        // Heights are rounded to six decimals so tiny float differences do not override distance
        // as the tie-break. Distance is compared squared, which keeps the same order.
        var pick = cand.OrderByDescending(t => Math.Round(t.Height, 6))
            .ThenBy(t => (t.X - lp.X) * (t.X - lp.X) + (t.Y - lp.Y) * (t.Y - lp.Y)).First();
        return pick.Text.Trim();
    }
}
