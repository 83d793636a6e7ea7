/*
 * Holds one coordinate grid's parameters as an immutable record and round-trips them through a tag
 * line. Format writes every value under a short key into a dictionary handed to CartoTag.Format,
 * and Parse reads one back through CartoTag, falling back to defaults for optional keys. Parse
 * only rejects records that lack the Id, any of the four edges, or a positive step and scale.
 * Range checks live in Validate, which reports problems as messages instead of throwing. Arm and
 * TextH turn paper millimetres into drawing units through the scale, for the label layout.
 */
using System.Globalization;
using DraneVik.Plugin.Features.Survey.Logic;

namespace DraneVik.Plugin.Features.Cartography.Logic;

/// <summary>
/// Thông số lưới tọa độ — đường lưới trên bình đồ, các nút dấu + và số tọa độ. Thuần logic:
/// hình học dựng lại được từ thông số.
/// </summary>
/// <param name="N0">Mép dưới (Bắc nhỏ) của vùng bình đồ.</param>
/// <param name="E0">Mép trái (Đông nhỏ) của vùng bình đồ.</param>
/// <param name="N1">Mép trên (Bắc lớn) của vùng bình đồ.</param>
/// <param name="E1">Mép phải (Đông lớn) của vùng bình đồ.</param>
/// <param name="Step">Bước lưới (m) — đường lưới mọi bội số của nó trong vùng bình đồ.</param>
/// <param name="Scale">Tỷ lệ bản đồ 1/Scale: chuyển mm dấu + / mm chữ thành đơn vị vẽ.</param>
/// <param name="CrossMm">Cạnh dấu + tại mỗi nút, mm giấy.</param>
/// <param name="Labels">Số tọa độ: mép bình đồ (Edges) / cạnh nút (Nodes) / không (None).</param>
/// <param name="TextMm">Cỡ chữ tọa độ, mm giấy.</param>
/// <param name="Kind">Dấu nút lưới: "+" / chỉ đường lưới / hai nét chéo "×".</param>
public sealed record GridSpec(
    string Id,
    double N0, double E0, double N1, double E1,
    double Step,
    int Scale,
    double CrossMm = 10,
    GridLabelMode Labels = GridLabelMode.None,
    double TextMm = 2,
    GridKind Kind = GridKind.Cross)
{
    static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

    /// <summary>Id ngẫu nhiên 10 ký tự hex — neo nội tại khi sao/tách/nhân (không phụ thuộc handle file).</summary>
    public static string NewId() => Guid.NewGuid().ToString("N")[..10];

    /// <summary>Dòng tag (CartoTag) — toàn bộ thông số bằng số/mã neo.</summary>
    public string Format()
    {
        // The key names and the label and kind codes here must match the strings Parse switches
        // on; "v" is written but Parse does not read it.
        var d = new Dictionary<string, string>
        {
            ["v"] = "1",
            ["id"] = Id,
            ["n0"] = CartoTag.N(N0), ["e0"] = CartoTag.N(E0),
            ["n1"] = CartoTag.N(N1), ["e1"] = CartoTag.N(E1),
            ["step"] = CartoTag.N(Step), ["scale"] = Scale.ToString(Inv),
            ["cross"] = CartoTag.N(CrossMm),
            ["lab"] = Labels switch { GridLabelMode.Edges => "mep", GridLabelMode.Nodes => "nut", _ => "khong" },
            ["text"] = CartoTag.N(TextMm),
            ["kind"] = Kind switch
            {
                GridKind.Lines => "duong",
                GridKind.CrossLines => "ca2",
                _ => "dau",
            },
        };
        return CartoTag.Format(d);
    }

    /// <summary>Đọc tag; thiếu neo/dạng sai → null.</summary>
    public static GridSpec? Parse(string? s)
    {
        var d = CartoTag.Parse(s);
        var id = CartoTag.Str(d, "id", "");
        // NaN marks a missing edge, so a real coordinate of 0 is still accepted.
        double n0 = CartoTag.Num(d, "n0", double.NaN), e0 = CartoTag.Num(d, "e0", double.NaN);
        double n1 = CartoTag.Num(d, "n1", double.NaN), e1 = CartoTag.Num(d, "e1", double.NaN);
        // Step and scale default to 0 when absent, so the check below rejects them just as it
        // rejects a negative value.
        double step = CartoTag.Num(d, "step", 0); int scale = CartoTag.Int(d, "scale", 0);
        if (id.Length == 0 || double.IsNaN(n0) || double.IsNaN(e0) || double.IsNaN(n1) || double.IsNaN(e1) || step <= 0 || scale <= 0)
            return null;
        // Cross size and text size are optional and come back as the record defaults of 10 and 2
        // mm; their ranges are not checked here.
        double cross = CartoTag.Num(d, "cross", 10);
        double text = CartoTag.Num(d, "text", 2);
        // An unknown or missing code falls back to no labels, just as the Kind switch below falls
        // back to the + mark.
        var labels = CartoTag.Str(d, "lab", "") switch
        {
            "mep" => GridLabelMode.Edges, "nut" => GridLabelMode.Nodes, _ => GridLabelMode.None,
        };
        var kind = CartoTag.Str(d, "kind", "") switch
        {
            "duong" => GridKind.Lines,
            "ca2" => GridKind.CrossLines,
            _ => GridKind.Cross,       // tag cũ hoặc “dau” → dấu + như cũ
        };
        return new GridSpec(id, n0, e0, n1, e1, step, scale, cross, labels, text, kind);
    }

    /// <summary>Rào chắn — rỗng = hợp lệ.</summary>
    public List<string> Validate()
    {
        var issues = new List<string>();
        // The comparisons are negated so that NaN edges also produce the message, since every
        // comparison with NaN is false.
        if (!(N1 > N0) || !(E1 > E0)) issues.Add("Vùng lưới: góc trên phải phải lớn hơn góc dưới trái.");
        if (!(Step > 0)) issues.Add("Bước lưới phải dương.");
        if (Scale <= 0) issues.Add("Tỷ lệ bản đồ phải dương.");
        // Bounds are inclusive: 1 and 50 mm pass, 0.9 does not.
        if (CrossMm < 1 || CrossMm > 50) issues.Add("Cạnh dấu + 1 … 50 mm.");
        if (TextMm < 0.5 || TextMm > 10) issues.Add("Cỡ chữ 0,5 … 10 mm.");
        return issues;
    }

    /// <summary>Nửa cánh dấu + (đơn vị vẽ): <see cref="CrossMm"/> giấy quy qua tỷ lệ.</summary>
    public double Arm => CrossMm / 2 * Scale / 1000.0;

    /// <summary>Chiều cao chữ tọa độ (đơn vị vẽ).</summary>
    public double TextH => TextMm * Scale / 1000.0;
}

/// <summary>Vị trí số tọa độ lưới (ghi vào tag).</summary>
public enum GridLabelMode
{
    /// <summary>Không ghi số.</summary>
    None,

    /// <summary>Ngoài mép bình đồ (dãy X dọc một biên, dãy Y dọc biên kia).</summary>
    Edges,

    /// <summary>Cạnh mỗi nút dấu + (X/Y cùng nút).</summary>
    Nodes,
}
