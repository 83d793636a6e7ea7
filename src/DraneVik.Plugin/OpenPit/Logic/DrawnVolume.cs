/*
 * Turns an ordered list of drawn section areas into volume steps, warnings and band totals. Steps
 * walks each pair of neighbouring sections and computes cut, fill and per-layer volumes through
 * SectionVolume. It can also add head and tail edge steps, or replace the last pair with a closing
 * slice. MissingEdges and UncountedEdges test the same edge conditions to report edges left out,
 * and DensityLayers keeps the layers with a positive density. Bands spreads each step's volume
 * over bands using per-section band areas, which must be in the same section order that Steps
 * used.
 */
using System.Globalization;

namespace DraneVik.Plugin.Features.OpenPit.Logic;

/// <summary>Diện tích đào/đắp (m²) của một mặt cắt vẽ tay, khoảng cách tới mặt cắt sau và diện tích theo lớp.</summary>
public sealed record DrawnArea(string Name, double Cut, double Fill,
                               double Distance,
                               IReadOnlyDictionary<string, double> Layers);

/// <summary>
/// Một bước tính khối lượng giữa hai mặt cắt vẽ tay liền kề (hoặc ven rìa):
/// diện tích hai đầu, khối đào/đắp (m³) và khối theo lớp.
/// </summary>
public sealed record DrawnStep(string From, string To, double L,
    double C1, double C2, double F1, double F2,
    double Cut, double Fill,
    IReadOnlyDictionary<string, double> LayerVolumes,
    bool Edge = false, bool Closed = false, double RuleCut = 0, double RuleFill = 0);

/// <summary>
/// Tính khối lượng đào/đắp từ các mặt cắt vẽ tay liền kề.
/// </summary>
public static class DrawnVolume
{
    /// <summary>
    /// Step name used for the absent neighbour of an edge step; Bands compares From against it to
    /// tell a head edge from a tail edge.
    /// </summary>
    public const string EdgeName = "Ven rìa";

    /// <summary>
    /// Từng đoạn tính khối lượng giữa hai mặt cắt vẽ tay liền kề, theo thứ tự
    /// mặt cắt. <paramref name="edgeHead"/>/<paramref name="edgeTail"/> &gt; 0
    /// thêm khối ven rìa ở đầu/cuối. <paramref name="closeTail"/> = true thì
    /// đoạn cuối tính lát đóng (S/3 · L) thay cho khối ven rìa cuối.
    /// </summary>
    public static List<DrawnStep> Steps(IReadOnlyList<DrawnArea> s,
                                        SectionVolumeMethod method,
                                        double edgeHead = 0, double edgeTail = 0,
                                        bool closeTail = false,
                                        Logic.CustomVolumeFormula? custom = null)
    {
        var steps = new List<DrawnStep>();
        // An empty list yields no steps, which also keeps the s[0] and s[^1] reads below from
        // throwing.
        if (s.Count == 0) { return steps; }
        // Union of layer names over all sections, so every step gets the same keys; a section
        // lacking a layer contributes 0 through Layer.
        var layers = s.SelectMany(a => a.Layers.Keys).Distinct().ToList();
        // The head edge is added only when a height is given and the first section has some cut or
        // fill area.
        if (edgeHead > 0 && (s[0].Cut > 0 || s[0].Fill > 0))
        {
            steps.Add(new DrawnStep(EdgeName, s[0].Name, edgeHead, 0,
                s[0].Cut, 0, s[0].Fill, SectionVolume.Edge(s[0].Cut, edgeHead, method, custom),
                SectionVolume.Edge(s[0].Fill, edgeHead, method, custom),
                layers.ToDictionary(k => k,
                    k => SectionVolume.Edge(Layer(s[0], k), edgeHead, method, custom)),
                Edge: true));
        }
        for (int i = 0; i + 1 < s.Count; i++)
        {
            var a = s[i]; var b = s[i + 1];
            // The distance stored on a section is the length to the next section, so the last
            // section's Distance is never read here.
            double L = a.Distance;
            // With three sections, i=0 gives an ordinary step and i=1 (i+2 == 3) gives the closed
            // step, after which the loop stops.
            if (closeTail && i + 2 == s.Count)
            {
                // Lát đóng tại đoạn cuối; khối theo công thức thường được giữ ở RuleCut/RuleFill.
                steps.Add(new DrawnStep(a.Name, b.Name, L, a.Cut, b.Cut, a.Fill, b.Fill,
                    Closing(a.Cut, L), Closing(a.Fill, L),
                    layers.ToDictionary(k => k,
                        k => Closing(Layer(a, k), L)),
                    Closed: true,
                    RuleCut: SectionVolume.Between(a.Cut, b.Cut, L, method, custom),
                    RuleFill: SectionVolume.Between(a.Fill, b.Fill, L, method, custom)));
                break;
            }
            steps.Add(new DrawnStep(a.Name, b.Name, L, a.Cut, b.Cut, a.Fill, b.Fill,
                SectionVolume.Between(a.Cut, b.Cut, L, method, custom),
                SectionVolume.Between(a.Fill, b.Fill, L, method, custom),
                layers.ToDictionary(k => k,
                    k => SectionVolume.Between(Layer(a, k), Layer(b, k), L, method, custom))));
        }
        // With a single section this is also the first section, so head and tail edges can both
        // come from it.
        var last = s[^1];
        // The tail edge is skipped whenever a closing slice was made; with one section no slice
        // exists, so the edge test still runs.
        if (closeTail && s.Count > 1) { /* đóng tại trạm cuối: không khối ven rìa cuối */ }
        else if (edgeTail > 0 && (last.Cut > 0 || last.Fill > 0))
        {
            steps.Add(new DrawnStep(last.Name, EdgeName, edgeTail, last.Cut,
                0, last.Fill, 0, SectionVolume.Edge(last.Cut, edgeTail, method, custom),
                SectionVolume.Edge(last.Fill, edgeTail, method, custom),
                layers.ToDictionary(k => k,
                    k => SectionVolume.Edge(Layer(last, k), edgeTail, method, custom)),
                Edge: true));
        }
        return steps;
    }

    /// <summary>
    /// Cảnh báo khi mặt cắt đầu/cuối có diện tích mà chưa nhập chiều cao
    /// ven rìa tương ứng.
    /// </summary>
    public static List<string> MissingEdges(IReadOnlyList<DrawnArea> s,
                                            double edgeHead, double edgeTail,
                                            bool closeTail = false)
    {
        // Describes only the areas present: Cut 12.5 and Fill 3 give "đào 12.5 m², đắp 3 m²", and
        // a zero part is dropped together with the separator.
        string Det(DrawnArea c) =>
            (c.Cut > 0 ? $"đào {c.Cut.ToString("0.##", CultureInfo.InvariantCulture)} m²" : "")
            + (c.Cut > 0 && c.Fill > 0 ? ", " : "")
            + (c.Fill > 0 ? $"đắp {c.Fill.ToString("0.##", CultureInfo.InvariantCulture)} m²" : "");
        var w = new List<string>();
        if (s.Count == 0) { return w; }
        // This is the Steps head-edge condition with the height test reversed, so a warning
        // appears exactly where Steps would add no head edge.
        if (edgeHead <= 0 && (s[0].Cut > 0 || s[0].Fill > 0))
        {
            w.Add($"Chưa tính khối ven rìa trước {s[0].Name} ({Det(s[0])}) — TT 34/2018 Điều 12.1c: V = h'/3 · S, nhập h' ven rìa đầu.");
        }
        var last = s[^1];
        // Cuối tuyến chỉ cảnh báo khi không bật lát đóng tại trạm cuối.
        if (!closeTail && edgeTail <= 0 && (last.Cut > 0 || last.Fill > 0)
            && s.Count > 1
           ) /* chỉ tuyến 2+ mặt cắt mới có cuối tuyến → cảnh báo */
        {
            w.Add($"Chưa tính khối ven rìa sau {last.Name} ({Det(last)}) — TT 34/2018 Điều 12.1c: V = h'/3 · S, nhập h' ven rìa cuối.");
        }
        return w;
    }

    /// <summary>
    /// Ven rìa bỏ qua (cùng điều kiện với cảnh báo): "đầu"/"cuối", dùng cho
    /// ghi chú trên bản in.
    /// </summary>
    public static List<string> UncountedEdges(IReadOnlyList<DrawnArea> s,
                                               double edgeHead, double edgeTail)
    {
        // Ven rìa cuối chỉ xét khi tuyến có từ 2 mặt cắt.
        var w = new List<string>();
        if (s.Count == 0) { return w; }
        // Returns at most two entries, head first.
        if (edgeHead <= 0 && (s[0].Cut > 0 || s[0].Fill > 0)) { w.Add("đầu"); }
        if (s.Count > 1 && edgeTail <= 0 && (s[^1].Cut > 0 || s[^1].Fill > 0)) { w.Add("cuối"); }
        return w;
    }

    /// <summary>Các lớp có khối lượng riêng &gt; 0 (so tên lớp không phân biệt hoa thường).</summary>
    public static List<(string Layer, double Density)> DensityLayers(
        IEnumerable<string> layers, IReadOnlyDictionary<string, double> density)
    {
        var list = new List<(string Layer, double Density)>();
        if (density == null || density.Count == 0) { return list; }
        foreach (var l in layers)
        {
            // A name that is not found yields the default pair, whose Value is 0, so the test
            // below drops it. If several keys differ only in case, the first in enumeration order
            // is used.
            double d = density.FirstOrDefault(kv =>
                string.Equals(kv.Key, l, StringComparison.OrdinalIgnoreCase)).Value;
            if (d > 0) { list.Add((l, d)); }
        }
        return list;
    }

    /// <summary>Phân bổ khối đào/đắp của từng bước vào các dải theo tỉ lệ diện tích
    /// dải của mặt cắt hai đầu; bước ven rìa dùng mặt cắt đầu hoặc cuối.</summary>
    public static (double[] Cut, double[] Fill) Bands(IReadOnlyList<DrawnStep> steps,
        IReadOnlyList<double[]> cutBands, IReadOnlyList<double[]> fillBands)
    {
        // cutBands holds one band-area array per section, in section order. The band count comes
        // from the first array, so all arrays should share its length.
        int n = cutBands.Count == 0 ? 0 : cutBands[0].Length;
        int stations = cutBands.Count;
        var cut = new double[n];
        var fill = new double[n];
        // ai is the section index where the current non-edge step starts; edge steps do not
        // advance it, so a head edge does not shift the pairing.
        int ai = 0;
        foreach (var st in steps)
        {
            if (st.Edge)
            {
                // A head edge has From equal to EdgeName and uses the first section's bands; a
                // tail edge uses the last section's bands.
                int station = st.From == EdgeName ? 0 : stations - 1;
                Accumulate(st.Cut, cutBands[station], null, cut);
                Accumulate(st.Fill, fillBands[station], null, fill);
                continue;
            }
            // An ordinary step splits its volume by both end sections. A closed step's volume
            // comes only from its start section, so only that section's bands are used.
            Accumulate(st.Cut, cutBands[ai], st.Closed ? null : cutBands[ai + 1], cut);
            Accumulate(st.Fill, fillBands[ai], st.Closed ? null : fillBands[ai + 1], fill);
            ai++;
        }
        return (cut, fill);
    }

    /// <summary>
    /// A layer missing from the section counts as zero area.
    /// </summary>
    internal static double Layer(DrawnArea a, string k) => a.Layers.TryGetValue(k, out var v) ? v : 0;

    // Lát đóng: V = S/3 · L; L không dương → 0.
    internal static double Closing(double area, double L) => L > 0 ? area / 3 * L : 0;

    /// <summary>Cộng khối v vào các dải theo tỉ lệ diện tích dải của hai mặt cắt
    /// (hoặc một mặt cắt khi <paramref name="b"/> là null).</summary>
    internal static void Accumulate(double v, double[] a, double[]? b, double[] acc)
    {
        // Each band is weighted by its area summed over the given sections. For v=100, a=[2,0] and
        // b=[1,1], denom is 4 and the bands receive 75 and 25.
        double denom = a.Sum() + (b is null ? 0 : b.Sum());
        // A near-zero total area leaves acc unchanged instead of dividing by zero, so that volume
        // goes to no band.
        if (denom < 1e-12 || v == 0) { return; }
        for (int i = 0; i < acc.Length; i++)
        {
            acc[i] += v * (a[i] + (b is null ? 0 : b[i])) / denom;
        }
    }
}
