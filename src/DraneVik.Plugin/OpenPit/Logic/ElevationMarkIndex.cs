/*
 * Sorts elevation marks into square grid cells so a label can be moved onto the nearest same-layer
 * mark whose radius reaches the label's reference point. The constructor fills the cells once.
 * Snap then scans only the cells around that point and returns the original position when no mark
 * qualifies.
 */
namespace DraneVik.Plugin.Features.OpenPit.Logic;

/// <summary>Chỉ mục điểm cao độ theo lưới ô 25 m để bắt nhãn tới điểm gần nhất
/// cùng lớp, trong bán kính của điểm.</summary>
public sealed class ElevationMarkIndex
{
    public const double MaxRadius = 50.0;
    public const double Cell = 25.0;

    private readonly Dictionary<(long cx, long cy), List<(string Layer, double X, double Y, double H)>> _cells = new();

    public ElevationMarkIndex(IEnumerable<(string Layer, double X, double Y, double H)> marks)
    {
        foreach (var m in marks)
        {
            // Marks with no radius, or with a radius above MaxRadius, are never indexed.
            if (m.H <= 0 || m.H > MaxRadius) { continue; }
            var k = ((long)Math.Floor(m.X / Cell), (long)Math.Floor(m.Y / Cell));
            if (!_cells.TryGetValue(k, out var list)) { _cells[k] = list = new(); }
            list.Add(m);
        }
    }

    public P3 Snap(P3 text, double height, string layer, double cx, double cy)
    {
        if (_cells.Count == 0) { return text; }
        double best = double.MaxValue;
        P3 bp = text;
        long kx = (long)Math.Floor(cx / Cell), ky = (long)Math.Floor(cy / Cell);
        // MaxRadius equals two cells, so scanning two cells each way covers every indexed mark
        // whose radius can reach the point.
        for (long ix = kx - 2; ix <= kx + 2; ix++)
        {
            for (long iy = ky - 2; iy <= ky + 2; iy++)
            {
                if (!_cells.TryGetValue((ix, iy), out var list)) { continue; }
                foreach (var m in list)
                {
                    if (!string.Equals(m.Layer, layer, StringComparison.OrdinalIgnoreCase)) { continue; }
                    // Bỏ qua điểm có bán kính quá lớn so với chiều cao chữ.
                    if (height > 0 && m.H > Math.Max(10 * height, 5.0)) { continue; }
                    double d = Math.Sqrt((m.X - cx) * (m.X - cx) + (m.Y - cy) * (m.Y - cy));
                    // A mark counts only if the point lies within its radius. On equal distance
                    // the first mark found is kept, and the text's Z is retained.
                    if (!(d <= m.H && d < best)) { continue; }
                    best = d; bp = new P3(m.X, m.Y, text.Z);
                }
            }
        }
        return bp;
    }
}
