/*
 * Turns a sequence position into label text and decides which existing label gets which position.
 * Format combines the start/step arithmetic of ValueAt with the zero padding of Pad and the fixed
 * prefix and suffix. ReplaceLastNumber puts that text into a label and keeps everything around the
 * label's last digit run. Order sorts label anchor points into reading order and returns indices
 * into the anchor list; it uses Station when the order follows a polyline.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;

namespace DraneVik.Plugin.Features.Utilities.Logic;

/// <summary>
/// Đánh số Text/MText tự động: thứ tự dãy số, bố trí theo hướng, giữ định dạng. Thuần,
/// không đụng CAD, kiểm được bằng mẫu. CatCAD "Đánh số": thứ tự + prefix/start/increment/digit
/// + bố trí (theo X / theo Y / theo từng hàng) + khoảng cách + số chữ số + tiếp tục số.
/// </summary>
public sealed class NumberingSettings
{
    public string Prefix { get; set; } = "";
    public string Suffix { get; set; } = "";
    public int Start { get; set; } = 1;
    public int Step { get; set; } = 1;
    /// <summary>
    /// A value of 1 or less means Pad adds no zeros.
    /// </summary>
    public int Digits { get; set; } = 1;

    public string AttributeTag { get; set; } = "";

    public double TextHeight { get; set; } = 2.5;
    public NumberTarget Target { get; set; }

    public NumberOrder Order { get; set; }

    public bool ReplaceNumberOnly { get; set; }
    public bool UseMText { get; set; }
    public bool Continue { get; set; } = true;
    public bool ExportCoordinates { get; set; }
}

public static class AutoNumber
{
    /// <summary>Dãy chữ số cuối cùng trong chuỗi.</summary>
    static readonly Regex LastNumber = new Regex(@"\d+(?!.*\d)", RegexOptions.Compiled | RegexOptions.Singleline);

    /// <summary>Giá trị thứ i của dãy số (Start + Step*i).</summary>
    public static int ValueAt(int start, int step, int index) => start + step * index;

    /// <summary>Bù 0 theo độ dài (CatCAD "Số chữ số"): bù khi ngắn hơn độ dài mong muốn.</summary>
    public static string Pad(int value, int digits)
    {
        // The cast to long lets Math.Abs handle int.MinValue, whose magnitude does not fit in an
        // int. Padding applies to the magnitude only, so -5 with 3 digits gives -005.
        string mag = Math.Abs((long)value).ToString(CultureInfo.InvariantCulture);
        if (digits > 1 && mag.Length < digits) mag = new string('0', digits - mag.Length) + mag;
        return value < 0 ? "-" + mag : mag;
    }

    /// <summary>Chuỗi hiển thị: prefix + số đã pad + suffix.</summary>
    public static string Format(NumberingSettings s, int index)
        => s.Prefix + Pad(ValueAt(s.Start, s.Step, index), s.Digits) + s.Suffix;

    /// <summary>Tem xem trước: 3 mã đầu + dấu tiếp.</summary>
    public static string Preview(NumberingSettings s)
        => string.Join(", ", Enumerable.Range(0, 3).Select(i => Format(s, i))) + ", …";

    /// <summary>Thay số cuối trong chuỗi (giữ prefix A-). Không có số thì nối vào đuôi.</summary>
    public static string ReplaceLastNumber(string text, string number)
    {
        text ??= "";
        Match m = LastNumber.Match(text);
        // With no digits, trailing whitespace is dropped and the number is appended after one
        // space: "Beam " with "07" gives "Beam 07". Empty text gives just "07".
        if (!m.Success) return text.Length == 0 ? number : text.TrimEnd() + " " + number;
        // Only the matched run is replaced: "A-12b" with "07" gives "A-07b".
        return text.Substring(0, m.Index) + number + text.Substring(m.Index + m.Length);
    }

    /// <summary>
    /// Thứ tự bố trí của các mã (chỉ số vào mảng đầu vào). <paramref name="anchors"/> là điểm
    /// chèn mỗi mã (X/Y). ByX = cột trước rồi trên→dưới; ByY = hàng trên→dưới; Rows = trên→dưới,
    /// những mã cách nhau trong <paramref name="rowTolerance"/> thì ngang hàng rồi sắp X.
    /// Ổn định: mã cùng vị trí giữ thứ tự gốc.
    /// </summary>
    public static List<int> Order(
        IReadOnlyList<(double x, double y)> anchors,
        NumberOrder order,
        double rowTolerance = 0,
        IReadOnlyList<(double x, double y)>? path = null)
    {
        IEnumerable<int> all = Enumerable.Range(0, anchors.Count);
        switch (order)
        {
            case NumberOrder.ByX:
                // ByX goes left to right, and points with the same X go from top to bottom.
                return all.OrderBy(i => anchors[i].x).ThenByDescending(i => anchors[i].y).ToList();
            case NumberOrder.ByY:
                return all.OrderByDescending(i => anchors[i].y).ThenBy(i => anchors[i].x).ToList();
            case NumberOrder.Rows:
            {
                // Rows takes the highest remaining point, gathers every point no more than
                // rowTolerance below it into one row, sorts that row by X, then repeats on what is
                // left. With tolerance 0.5 and Y values 10, 9.8 and 5, the first row holds the
                // points at 10 and 9.8 and the second holds the point at 5.
                var remaining = all.OrderByDescending(i => anchors[i].y).ToList();
                var result = new List<int>();
                while (remaining.Count > 0)
                {
                    double top = anchors[remaining[0]].y;
                    // The 1e-9 slack keeps points that differ from the top only by rounding in the
                    // same row when rowTolerance is 0.
                    var band = remaining.Where(i => top - anchors[i].y <= rowTolerance + 1e-9).ToList();
                    result.AddRange(band.OrderBy(i => anchors[i].x));
                    remaining = remaining.Except(band).ToList();
                }
                return result;
            }
            case NumberOrder.AlongPolyline:
            {
                // Theo độ dài trên đường vẽ. Bằng nhau thì theo khoảng vuông.
                if (path is null || path.Count < 2)
                    throw new ArgumentException("Cần polyline có ít nhất 2 đỉnh.", nameof(path));
                // Points are ordered by distance travelled along the path to their nearest
                // projection. Points at the same station are ordered by how far they sit off the
                // path.
                return all.OrderBy(i => Station(path, anchors[i]).s)
                          .ThenBy(i => Station(path, anchors[i]).dist).ToList();
            }
            default:
                // Any other order keeps the input order.
                return all.ToList();
        }
    }

    /// <summary>
    /// Vị trí của điểm trên polyline: (độ dài dọc theo tuyến đến hình chiếu gần nhất, khoảng vuông
    /// tới tuyến). Hình chiếu vuông góc lên từng đoạn; chọn đoạn gần nhất. Thuần.
    /// </summary>
    public static (double s, double dist) Station(IReadOnlyList<(double x, double y)> path, (double x, double y) p)
    {
        double bestDist = double.MaxValue;
        double bestS = 0;
        double run = 0;
        for (int i = 0; i + 1 < path.Count; i++)
        {
            var (ax, ay) = path[i];
            var (bx, by) = path[i + 1];
            double dx = bx - ax, dy = by - ay;
            double segLen2 = dx * dx + dy * dy;
            double segLen = Math.Sqrt(segLen2);
            // t is the projection parameter clamped to the segment ends. A zero-length segment
            // projects to its start point.
            double t = segLen2 < 1e-18 ? 0 : Math.Max(0, Math.Min(1, ((p.x - ax) * dx + (p.y - ay) * dy) / segLen2));
            double px = ax + t * dx, py = ay + t * dy;
            double dist = Math.Sqrt((p.x - px) * (p.x - px) + (p.y - py) * (p.y - py));
            // A later segment must be closer by more than 1e-12 to win, so on ties the earlier
            // segment is kept. For path (0,0)-(10,0)-(10,10) and point (12,5), the first segment
            // gives a distance of about 5.39. The second gives 2 at station 10+5, so the result is
            // (15, 2).
            if (dist < bestDist - 1e-12)
            {
                bestDist = dist;
                bestS = run + t * segLen;
            }
            run += segLen;
        }
        return (bestS, bestDist);
    }
}
