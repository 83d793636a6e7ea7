/*
 * Holds one drilling project (holes, seam aliases, samples, seam values, exploration data, quality
 * indicators and faults) and turns it to and from indented JSON through one shared options
 * instance. Merge adds or replaces holes by name and re-sorts them. Canon maps raw seam names
 * through SeamAliases, and SeamsOf and Check both rely on it. RawSeamNames feeds both
 * SuggestSeamAliases and the seam check in Check. Check only gathers readable messages, and an
 * empty list means the project passed.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using DraneVik.Plugin.Features.Geology.Exploration.Logic;
using DraneVik.Plugin.Features.Geology.Reserve.Logic;
using DraneVik.Plugin.Features.Survey;
using DraneVik.Plugin.Features.Survey.Logic;

namespace DraneVik.Plugin.Features.Geology.Logic;

/// <summary>
/// Đồ án địa chất — gom dữ liệu lỗ khoan của một khu vực, lưu thành file .thgdc (JSON).
/// Mỗi lỗ gắn với tệp nguồn của nó: tệp txt, bảng Excel hoặc giếng thăm dò.
/// </summary>
public sealed class GeoProject
{
    public const string Extension = ".thgdc";

    private static readonly JsonSerializerOptions Options = new() { WriteIndented = true, Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping };

    public int Version { get; set; } = 1;
    public string Name { get; set; } = "";
    public bool UseDeviation { get; set; } = true;
    public List<Borehole> Holes { get; set; } = [];

    /// <summary>Tên tự nhận diện vỉa trong tệp nguồn → tên chuẩn trong bản đồ. Không khớp thì giữ nguyên tên nguồn.</summary>
    public Dictionary<string, string> SeamAliases { get; set; } = [];

    /// <summary>Công tác phân tích vỉa — mẫu VCK/Ash/Wad/Qvc theo lỗ khoan.</summary>
    public List<AshSample> Samples { get; set; } = [];

    /// <summary>Giá trị phân tích bình quân theo vỉa — đầu vào bảng tính trữ lượng tỉ mỉ.</summary>
    public List<SeamValue> SeamValues { get; set; } = [];

    /// <summary>Dữ liệu công trình thăm dò.</summary>
    public ExplorationSet Exploration { get; set; } = new();

    /// <summary>Bảng chỉ tiêu chất lượng trữ lượng.</summary>
    public List<QualityIndicator> Indicators { get; set; } = QualityIndicator.Defaults();

    /// <summary>Đứt gãy của đồ án.</summary>
    public List<GeoFault> Faults { get; set; } = [];

    /// <summary>Sau khi đo, miệng một số txt bị đổi chỗ x;y → dùng "Đổi chỗ X/Y" để sửa hàng loạt.</summary>
    public bool SwapXY { get; set; }

    /// <summary>
    /// Every property is assigned, so a new property must be added here too. The lists, dictionary
    /// and Exploration are reference types, so afterwards both projects share the same instances.
    /// </summary>
    public void CopyFrom(GeoProject p)
    {
        Version = p.Version;
        Name = p.Name;
        UseDeviation = p.UseDeviation;
        SwapXY = p.SwapXY;
        Holes = p.Holes;
        SeamAliases = p.SeamAliases;
        Samples = p.Samples;
        SeamValues = p.SeamValues;
        Exploration = p.Exploration;
        Indicators = p.Indicators;
        Faults = p.Faults;
    }

    public int SwapTxtXY()
    {
        var n = 0;
        // Only holes that FromTxt accepts are swapped, and calling this twice swaps them back. The
        // return value is how many holes were changed.
        foreach (var h in Holes.Where(FromTxt))
        {
            (h.X, h.Y) = (h.Y, h.X);
            n++;
        }

        return n;
    }

    /// <summary>
    /// A source such as "L1.txt" passes. An empty source, an Excel table, the exploration-well
    /// label or a name without an extension fails.
    /// </summary>
    public static bool FromTxt(Borehole h) =>
        h.Source.Length > 0 && !BoreholeTable.IsExcel(h.Source) && h.Source != "Giếng thăm dò" && Path.HasExtension(h.Source);

    /// <summary>Gộp tên vỉa theo bảng gán trước — vỉa nào không có trong bảng sẽ giữ nguyên tên nguồn.</summary>
    public string Canon(string seam)
    {
        var t = seam.Trim();
        // The first key that matches case-insensitively after trimming wins. A key whose value is
        // blank is skipped, so the source name is kept.
        foreach (var kv in SeamAliases)
            if (string.Equals(kv.Key.Trim(), t, StringComparison.OrdinalIgnoreCase) && kv.Value.Trim().Length > 0)
                return kv.Value.Trim();
        return t;
    }

    public List<SeamHit> SeamsOf(Borehole h, RockTable rocks) => h.Seams(rocks.IsCoal, Canon);

    /// <summary>Mọi tên vỉa xuất hiện trong đồ án, kèm số lớp — cho người chạy đặt bảng gán.</summary>
    public List<(string Name, int Count)> RawSeamNames() =>
        Holes.SelectMany(h => h.Rows.Take(Math.Max(0, h.Rows.Count - 1)).Select(r => r.Seam.Trim()))
             .Where(s => s.Length > 0)
             .GroupBy(s => s, StringComparer.OrdinalIgnoreCase)
             .Select(g => (First: g.First(), Count: g.Count()))
             .OrderBy(x => x.First, NaturalComparer.Instance)
             .ToList();

    /// <summary>Khoá so vỉa: bỏ phần đứng trước chữ số đầu tiên, bỏ dấu cách, viết hoa — vd
    /// "V8B" và "8 b" cùng khoá "8B". Tên không có chữ số thì chỉ viết hoa.</summary>
    public static string SeamKey(string seam)
    {
        // Example: "  V 12a " trims to "V 12a", the scan stops at index 2, and the result is
        // "12A". An empty name gives "".
        var t = seam.Trim();
        var i = 0;
        while (i < t.Length && !char.IsDigit(t[i])) i++;
        return i < t.Length ? t.Substring(i).Replace(" ", "").ToUpperInvariant() : t.ToUpperInvariant();
    }

    /// <summary>Gợi ý bảng gán vỉa tự động: tên có khoá (<see cref="SeamKey"/>) bắt đầu bằng chữ số → "V" + khoá, còn lại giữ nguyên.</summary>
    public Dictionary<string, string> SuggestSeamAliases() =>
        RawSeamNames().ToDictionary(x => x.Name, x =>
        {
            // Example: "8 b" has key "8B" and becomes "V8B". "Top" has key "TOP", which starts
            // with a letter, so it stays "Top".
            var k = SeamKey(x.Item1);
            return k.Length > 0 && char.IsDigit(k[0]) ? "V" + k : x.Item1;
        }, StringComparer.OrdinalIgnoreCase);

    public string ToJson() => JsonSerializer.Serialize(this, Options);
    /// <summary>
    /// A JSON literal null gives a fresh project, and malformed text throws. Properties missing
    /// from the file keep their initializer defaults, so Indicators falls back to
    /// QualityIndicator.Defaults().
    /// </summary>
    public static GeoProject FromJson(string json) => JsonSerializer.Deserialize<GeoProject>(json, Options) ?? new GeoProject();

    /// <summary>
    /// Only the query is trimmed, so a stored name with spaces around it will not match.
    /// </summary>
    public Borehole? Find(string name) => Holes.FirstOrDefault(h => string.Equals(h.Name, name.Trim(), StringComparison.OrdinalIgnoreCase));

    /// <summary>Thêm/thay lỗ khoan theo tên (không phân biệt hoa thường), rồi sắp lại danh sách theo tên.</summary>
    public (int Added, int Replaced) Merge(IEnumerable<Borehole> incoming)
    {
        var added = 0;
        var replaced = 0;
        foreach (var h in incoming)
        {
            // Names are not trimmed here. A repeated name within incoming replaces the hole added
            // just before it and counts as replaced.
            var i = Holes.FindIndex(x => string.Equals(x.Name, h.Name, StringComparison.OrdinalIgnoreCase));
            if (i >= 0) { Holes[i] = h; replaced++; }
            else { Holes.Add(h); added++; }
        }

        // Example: holes L1 and L3 merged with L2 and l1 give (1, 1). The list becomes l1, L2, L3,
        // and the replacement keeps its own casing.
        Holes.Sort((a, b) => NaturalComparer.Instance.Compare(a.Name, b.Name));
        return (added, replaced);
    }

    /// <summary>Nghiệm thu bảng lỗ khoan trước khi vẽ: tên lỗ trùng, mã nham thạch không có trong
    /// <paramref name="table"/>, tên vỉa có thể là cùng một vỉa, toạ độ miệng trùng và chiều sâu
    /// không tăng. Rỗng là hợp lệ.</summary>
    public List<string> Check(RockTable table)
    {
        var msg = new List<string>();

        // Names are trimmed and compared case-insensitively, so "L1" and "l1 " count as
        // duplicates.
        foreach (var g in Holes.GroupBy(h => h.Name.Trim(), StringComparer.OrdinalIgnoreCase).Where(g => g.Count() > 1))
            msg.Add($"Tên lỗ khoan \"{g.Key}\" trùng {g.Count()} lần.");

        foreach (var g in Holes.SelectMany(h => h.Intervals().Where(iv => table.Find(iv.Code) is null).Select(iv => (iv.Code, h.Name)))
                               .GroupBy(x => x.Code).OrderBy(g => g.Key))
        {
            // Each unknown code is reported once, with its layer count and up to five distinct
            // hole names followed by "…".
            var mohs = g.Select(x => x.Name).Distinct().ToList();
            msg.Add($"Mã {g.Key} không có trong bảng mã nham thạch: {g.Count()} lớp ở {mohs.Count} lỗ khoan ({string.Join(", ", mohs.Take(5))}{(mohs.Count > 5 ? "…" : "")}).");
        }

        // Names sharing a SeamKey are flagged only while Canon still maps them to different names.
        // Aliasing them all to one standard name clears the warning.
        foreach (var g in RawSeamNames().GroupBy(x => SeamKey(x.Item1)).Where(g => g.Select(x => Canon(x.Item1)).Distinct(StringComparer.OrdinalIgnoreCase).Count() > 1))
            msg.Add("Tên vỉa " + string.Join(" / ", g.Select(x => $"{x.Item1} ({x.Item2} lớp)")) + " có thể là cùng một vỉa — đặt tên chuẩn ở thẻ \"Tên vỉa\".");

        // Every pair is compared. Holes within 0.5 on both X and Y are flagged, but pairs with the
        // same name are skipped because duplicate names are already reported.
        for (var i = 0; i < Holes.Count; i++)
            for (var j = i + 1; j < Holes.Count; j++)
                if (Math.Abs(Holes[i].X - Holes[j].X) < 0.5 && Math.Abs(Holes[i].Y - Holes[j].Y) < 0.5 && !string.Equals(Holes[i].Name, Holes[j].Name, StringComparison.OrdinalIgnoreCase))
                    msg.Add($"{Holes[i].Name} và {Holes[j].Name} trùng toạ độ miệng (X {BoreholeFile.Fmt(Holes[i].X)}, Y {BoreholeFile.Fmt(Holes[i].Y)}) — kiểm lại tệp nguồn.");

        foreach (var h in Holes)
        {
            // Depths must strictly increase, so a depth equal to the one on the row before is also
            // reported.
            for (var k = 1; k < h.Rows.Count; k++)
                if (h.Rows[k].Depth <= h.Rows[k - 1].Depth)
                    msg.Add($"{h.Name}: chiều sâu {BoreholeFile.Fmt(h.Rows[k].Depth)} không lớn hơn dòng trước.");
            if (h.Rows.Count < 2)
                msg.Add($"{h.Name}: chưa có lớp nào (cần ít nhất 2 dòng: nóc lớp đầu và đáy).");
        }

        return msg;
    }
}
