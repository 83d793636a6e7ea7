/*
 * Builds a per-stake earthwork table along the road and writes the notes that justify it. Both
 * Compute overloads sort the sections by station and give the first stake a row with zero length
 * and zero volumes. Every later stake gets the volume between it and the previous stake, from
 * SectionVolume.Between with the chosen method. The total properties just sum the rows. Basis
 * builds fixed notes from BasisCore and, when a template has pavement layers or stripping, swaps
 * the last note for the Pavement.Basis notes.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using DraneVik.Plugin.Features.OpenPit.Logic;

namespace DraneVik.Plugin.Features.MineRoad.Logic;

/// Bảng khối lượng dọc tuyến — tính giữa từng cọc theo SectionVolume.
public sealed class RoadVolumeTable
{
    private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

    public SectionVolumeMethod Method { get; init; }
    public List<VolumeRow> Rows { get; } = new();
    /// Tên lớp kết cấu theo thứ tự cột; trống = không có lớp kết cấu.
    public List<string> LayerNames { get; init; } = new();
    /// Bảng có tính khối lượng dải quét giữa các cọc.
    public bool HasStrip { get; init; }
    /// <summary>
    /// Totals include the first row, which adds zero because its interval volumes are zero.
    /// </summary>
    public double Cut => Rows.Sum(r => r.VCut);
    public double Fill => Rows.Sum(r => r.VFill);
    public double Ditch => Rows.Sum(r => r.VDitch);
    public double Berm => Rows.Sum(r => r.VBerm);
    public double Strip => Rows.Sum(r => r.VStrip);
    /// Tổng khối lượng lớp kết cấu thứ i — = Rows.Sum(r => r.VLayers[i]).
    public double LayerTotal(int i) => Rows.Sum(r => i < r.VLayers.Length ? r.VLayers[i] : 0);

    /// Tính bảng khối lượng kèm các lớp kết cấu và dải quét.
    public static RoadVolumeTable Compute(IReadOnlyList<VolumeInput> sections,
        SectionVolumeMethod method, List<string> layerNames, bool strip)
    {
        // Lay pads or cuts each section's layer areas to nl entries, using 0 where Layers is null
        // or too short, so lp[k] and lc[k] below stay in range.
        int nl = layerNames.Count;
        double[] Lay(VolumeInput x) => Enumerable.Range(0, nl).Select(i =>
            x.Layers is not null && i < x.Layers.Length ? x.Layers[i] : 0).ToArray();
        // LayerNames keeps the caller's list itself, so later changes to that list show in the
        // table.
        var t = new RoadVolumeTable { Method = method, LayerNames = layerNames, HasStrip = strip };
        // Sorting makes every interval length zero or positive whatever the input order; two
        // sections at the same station give L = 0.
        var present = sections.OrderBy(x => x.Station).ToList();
        for (int i = 0; i < present.Count; i++)
        {
            var d = present[i];
            double[] lc = Lay(d);
            // The first stake has no previous section, so only its own areas are stored and its
            // interval values stay zero.
            if (i == 0) { t.Rows.Add(new VolumeRow(d.Name, d.Station, d.Cut, d.Fill, d.Ditch, d.Berm, 0, 0, 0, 0, 0) { Strip = d.Strip, Layers = lc, VLayers = new double[nl] }); continue; }
            var p = present[i - 1];
            // Example: stakes at 20 and 40 m give L = 20; with Average, which the basis notes give
            // as (F1 + F2)/2 · L, cut areas 10 and 14 m² give 240 m³.
            double L = d.Station - p.Station;
            double[] lp = Lay(p);
            t.Rows.Add(new VolumeRow(d.Name, d.Station, d.Cut, d.Fill, d.Ditch, d.Berm, L,
                SectionVolume.Between(p.Cut, d.Cut, L, method), SectionVolume.Between(p.Fill, d.Fill, L, method),
                SectionVolume.Between(p.Ditch, d.Ditch, L, method), SectionVolume.Between(p.Berm, d.Berm, L, method))
            { Strip = d.Strip, VStrip = SectionVolume.Between(p.Strip, d.Strip, L, method), Layers = lc,
                VLayers = Enumerable.Range(0, nl).Select(k => SectionVolume.Between(lp[k], lc[k], L, method)).ToArray() });
        }
        return t;
    }

    /// Tính bảng khối lượng dọc tuyến từ danh sách mặt cắt (station, cut, fill, ditch, berm).
    public static RoadVolumeTable Compute(IEnumerable<(string Name, double Station, double Cut, double Fill, double Ditch, double Berm)> sections,
        SectionVolumeMethod method)
    {
        var t = new RoadVolumeTable { Method = method };
        // Same stepping as the overload above, without layer or strip columns.
        var present = sections.OrderBy(x => x.Station).ToList();
        for (int i = 0; i < present.Count; i++)
        {
            var d = present[i];
            if (i == 0) { t.Rows.Add(new VolumeRow(d.Name, d.Station, d.Cut, d.Fill, d.Ditch, d.Berm, 0, 0, 0, 0, 0)); continue; }
            var p = present[i - 1];
            double L = d.Station - p.Station;
            t.Rows.Add(new VolumeRow(d.Name, d.Station, d.Cut, d.Fill, d.Ditch, d.Berm, L,
                SectionVolume.Between(p.Cut, d.Cut, L, method), SectionVolume.Between(p.Fill, d.Fill, L, method),
                SectionVolume.Between(p.Ditch, d.Ditch, L, method), SectionVolume.Between(p.Berm, d.Berm, L, method)));
        }
        return t;
    }

    /// Tên cách tính khối lượng giữa cọc.
    public static string MethodName(SectionVolumeMethod m) => m switch
    {
        SectionVolumeMethod.Frustum => "Chóp cụt",
        SectionVolumeMethod.Auto => "Tự động TT 34/2018 (tỷ số 2/3)",
        SectionVolumeMethod.Auto40 => "Theo chênh lệch 40 %",
        _ => "Trung bình cộng",
    };

    /// Căn cứ tính khối lượng đào/đắp.
    public static List<string> Basis(SectionVolumeMethod method, double tire, CrossTemplate? template = null)
    {
        var b = BasisCore(method, tire);
        // With no pavement layers and a strip depth of zero or less, the plain notes stay, ending
        // with the note that pavement and stripping are not deducted.
        if (template is null || (template.Pavement.Count == 0 && template.StripDepth <= 0)) return b;
        // This drops that last note, so BasisCore must keep it as its final entry.
        b.RemoveAt(b.Count - 1);
        b.AddRange(Pavement.Basis(template));
        return b;
    }

    /// <summary>
    /// BermHeight is only read when tire is above zero; the note then shows the required berm
    /// height for that tire.
    /// </summary>
    private static List<string> BasisCore(SectionVolumeMethod method, double tire) => new()
    {
        "Căn cứ thiết kế: QCVN 04:2009/BCT Quy chuẩn kỹ thuật quốc gia về an toàn trong khai thác mỏ lộ thiên (ban hành kèm Thông tư 20/2009/TT-BCT) (bắt buộc); TCVN 4054:2005 Đường ô tô — Yêu cầu thiết kế (vận dụng: mục 1.1 xếp đường công nghiệp vào tiêu chuẩn ngành).",
        "Diện tích đào / đắp trên trắc ngang tại mỗi cọc: tổng các hình thang giữa đường tự nhiên (lấy trên bề mặt địa hình) và đường thiết kế — F = Σ (Δz_i + Δz_i+1)/2 · (o_i+1 − o_i); Δz = z tự nhiên − z thiết kế (dương = đào), o = khoảng cách tới tim (m).",
        $"Khối lượng giữa 2 cọc liền kề: {(method == SectionVolumeMethod.Average ? "V = (F1 + F2)/2 · L — trung bình cộng diện tích hai mặt cắt (thông lệ tính khối lượng đào đắp nền đường)" : $"{SectionVolume.Describe(method)} (chọn khác thông lệ trung bình cộng của thiết kế đường)")}.",
        "Trong đó: F1, F2 — diện tích đào (đắp) tại hai cọc liền kề (m²); L — khoảng cách hai cọc đo theo tim tuyến (m); trong đường cong chưa hiệu chỉnh độ lệch tâm diện tích.",
        "Đào rãnh tính riêng: F rãnh = d·b + d²·(m1 + m2)/2 (rãnh hình thang TCVN 4054:2005, điều 9.3.2 – 9.3.4; d sâu, b rộng đáy, m1, m2 mái) — đã trừ khỏi đào nền.",
        $"Đắp bờ an toàn tính riêng: F = h·(a + B)/2, h ≥ 2/3 đường kính lốp xe lớn nhất (QCVN 04:2009/BCT Điều 45 khoản 4{(tire > 0 ? $"; lốp {tire.ToString("0.##", Inv)} m → h ≥ {RoadStandard.BermHeight(tire)!.Value.ToString("0.##", Inv)} m" : "")}); a rộng đỉnh, B rộng chân.",
        "Chưa trừ kết cấu áo đường, chưa tính bóc lớp hữu cơ; đắp chưa nhân hệ số đầm nén / tơi xốp.",
    };
}
