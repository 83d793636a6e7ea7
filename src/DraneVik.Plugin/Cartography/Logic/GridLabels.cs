/*
 * Turns grid nodes into coordinate label texts with placement points and alignment, following the
 * spec's label mode; nothing is drawn here.
 */
using System.Globalization;
using DraneVik.Plugin.Features.Survey.Logic;

namespace DraneVik.Plugin.Features.Cartography.Logic;

/// <summary>Một số tọa độ — vị trí đặt chữ + điểm neo căn.</summary>
public sealed record GridLabel(string Text, double X, double Y, FrameAlign Align);

/// <summary>
/// Quy chế tính số tọa độ lưới (thuần). Số nguyên bỏ phần lẻ; số lẻ giữ tối đa 3 chữ số (mm).
/// <see cref="GridLabelMode.Edges"/>: dãy X ngoài biên có Bắc nhỏ nhất, dãy Y ngoài biên có Đông
/// nhỏ nhất; <see cref="GridLabelMode.Nodes"/>: X/Y cạnh từng nút.
/// </summary>
public static class GridLabels
{
    static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

    /// <summary>Số tọa độ: <c>4630</c>, <c>4590.5</c>; gần nguyên (lệch &lt; 1e-6) → làm tròn bỏ phần
    /// lẻ, còn lại giữ tối đa 3 chữ số lẻ.</summary>
    public static string Value(double v)
        => Math.Abs(v - Math.Round(v)) < 1e-6 ? Math.Round(v).ToString("0", Inv) : v.ToString("0.###", Inv);

    public static List<GridLabel> Build(GridSpec g, IReadOnlyList<(double N, double E)> nodes)
    {
        var list = new List<GridLabel>();
        // No label mode or no nodes gives an empty list, which also keeps Min below from throwing
        // on an empty sequence.
        if (g.Labels == GridLabelMode.None || nodes.Count == 0) return list;
        double th = g.TextH, arm = g.Arm;
        if (g.Labels == GridLabelMode.Nodes)
        {
            foreach (var n in nodes)
            {
                // For Scale 500, CrossMm 10 and TextMm 2 (arm 2.5, th 1), both labels of a node
                // share the first coordinate N + 0.75; the X line, which shows E, is placed at E +
                // 0.4 and the Y line, which shows N, at E − 1.4.
                list.Add(new($"X {Value(n.E)}", n.N + arm * 0.3, n.E + th * 0.4, FrameAlign.Left));
                list.Add(new($"Y {Value(n.N)}", n.N + arm * 0.3, n.E - th * 1.4, FrameAlign.Left));
            }
            return list;
        }
        // Edges — dãy X ngoài biên Bắc nhỏ nhất, dãy Y ngoài biên Đông nhỏ nhất.
        double minN = nodes.Min(n => n.N), minE = nodes.Min(n => n.E);
        // Distinct compares doubles exactly; with the same figures, X labels sit at minN − 3,
        // right-aligned, and Y labels at minE − 4, centred.
        foreach (double v in nodes.Select(n => n.E).Distinct().OrderBy(v => v))
            list.Add(new($"X {Value(v)}", minN - arm - th * 0.5, v - th / 2, FrameAlign.Right));
        foreach (double v in nodes.Select(n => n.N).Distinct().OrderBy(v => v))
            list.Add(new($"Y {Value(v)}", v, minE - arm - th * 1.5, FrameAlign.Center));
        return list;
    }
}
