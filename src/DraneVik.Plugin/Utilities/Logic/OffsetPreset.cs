/*
 * Stores saved sets of offset rows and the pure rules for using them. OffsetSettings owns the
 * presets and the current name. Normalize runs after loading so that a preset always exists and
 * Current names one of them; Upsert replaces presets by name. OffsetPlan turns a preset's rows
 * into signed distances (positive left, negative right) and validates rows before use. It also
 * labels each distance, and SideOf's sign follows the same left-positive rule.
 */
namespace DraneVik.Plugin.Features.Utilities.Logic;

/// <summary>Một dòng của bộ tham số: khoảng cách + phía + cách gán.</summary>
public sealed class OffsetRow
{
    public double Distance { get; set; }
    public OffsetSide Side { get; set; } = OffsetSide.Both;
    public string Layer { get; set; } = "";
    public string Linetype { get; set; } = "ByLayer";
    /// <summary>AutoCAD color index. 256 = ByLayer.</summary>
    public int Color { get; set; } = 256;
    public string Note { get; set; } = "";
}

/// <summary>Một bộ khoảng offset lặp lại (bộ của một loại đường).</summary>
public sealed class OffsetPreset
{
    public string Name { get; set; } = "";
    public List<OffsetRow> Rows { get; set; } = [];
    /// <summary>
    /// Each row is copied into a new OffsetRow, so editing the clone's rows leaves the stored
    /// preset unchanged.
    /// </summary>
    public OffsetPreset Clone() => new()
    {
        Name = Name,
        Rows = Rows.Select(r => new OffsetRow
        {
            Distance = r.Distance, Side = r.Side, Layer = r.Layer,
            Linetype = r.Linetype, Color = r.Color, Note = r.Note
        }).ToList()
    };
}

/// <summary>Thiết lập của tiện ích offset cùng các bộ đã lưu.</summary>
public sealed class OffsetSettings
{
    public bool DeleteSource { get; set; }
    public List<OffsetPreset> Presets { get; set; } = [];
    /// <summary>Tên bộ đang chọn.</summary>
    public string Current { get; set; } = "";

    /// <summary>Chuẩn hoá sau khi load: bỏ bộ không có tên, luôn còn ít nhất 1 bộ.</summary>
    public OffsetSettings Normalize()
    {
        // A loaded list may be null, so it is replaced with an empty one before filtering.
        Presets ??= [];
        Presets.RemoveAll(p => p == null || string.IsNullOrWhiteSpace(p.Name));
        if (Presets.Count == 0) Presets.Add(Example());
        // Current is compared ignoring case. If no preset matches, including when Current is
        // empty, the first preset becomes current.
        if (Presets.All(p => !string.Equals(p.Name, Current, StringComparison.OrdinalIgnoreCase)))
            Current = Presets[0].Name;
        return this;
    }

    public OffsetPreset? Find(string name) =>
        Presets.FirstOrDefault(p => string.Equals(p.Name, name?.Trim(), StringComparison.OrdinalIgnoreCase));

    public void Upsert(OffsetPreset p)
    {
        // Any preset with the same name, ignoring case, is removed first, so names stay unique.
        // The new preset is appended at the end, so a replaced preset moves to the end of the
        // list.
        Presets.RemoveAll(x => string.Equals(x.Name, p.Name, StringComparison.OrdinalIgnoreCase));
        Presets.Add(p);
        Current = p.Name;
    }

    /// <summary>Bộ mẫu dùng khi chưa có bộ nào.</summary>
    public static OffsetPreset Example() => new()
    {
        Name = "Ví dụ: tuyến đường mỏ",
        Rows =
        [
            new OffsetRow { Distance =  4, Side = OffsetSide.Both, Layer = "VC-DM_MEP", Note = "mép phần xe chạy (theo thiết kế được duyệt)" },
            new OffsetRow { Distance =  5, Side = OffsetSide.Both, Layer = "VC-DM_MEP", Linetype = "DASHED", Note = "mép nền đường" },
            new OffsetRow { Distance =  6, Side = OffsetSide.Left, Layer = "VC-DM_RANH", Note = "rãnh dọc bên trái" }
        ]
    };
}

/// <summary>Logic thuần của tiện ích offset — không đụng AutoCAD, test được không cần DB.</summary>
public static class OffsetPlan
{
    /// <summary>
    /// Mở rộng danh sách dòng thành các khoảng offset <b>có dấu</b>:
    /// dương = trái, âm = phải. Dòng "cả hai bên" cho ra cả 2 số.
    /// Dòng có khoảng cách 0 bị bỏ qua.
    /// </summary>
    public static List<(double Signed, OffsetRow Row)> Expand(IEnumerable<OffsetRow> rows)
    {
        var list = new List<(double, OffsetRow)>();
        foreach (var r in rows)
        {
            // The sign of Distance is ignored and Side alone picks the direction. For example, a
            // Both row with -4 yields +4 and then -4.
            var d = Math.Abs(r.Distance);
            if (d < 1e-9) continue;
            if (r.Side is OffsetSide.Left or OffsetSide.Both) list.Add((d, r));
            if (r.Side is OffsetSide.Right or OffsetSide.Both) list.Add((-d, r));
        }
        return list;
    }

    /// <summary>null khi hợp lệ; chuỗi mô tả lỗi khi không hợp lệ.</summary>
    public static string? Validate(OffsetPreset p)
    {
        if (p.Rows.Count == 0) return "Bộ chưa có dòng nào.";
        for (var i = 0; i < p.Rows.Count; i++)
        {
            var r = p.Rows[i];
            // NaN fails every comparison, so it is tested explicitly. Infinity is caught by the
            // size check below.
            if (double.IsNaN(r.Distance) || Math.Abs(r.Distance) < 1e-9)
                return $"Dòng {i + 1}: khoảng cách phải khác 0.";
            if (Math.Abs(r.Distance) > 1e6)
                return $"Dòng {i + 1}: khoảng cách quá lớn.";
            // The range includes 256, which the Color property documents as ByLayer.
            if (r.Color is < 0 or > 256) return $"Dòng {i + 1}: màu phải 0–256 (256 = theo layer).";
        }
        return null;
    }

    /// <summary>Nhãn của một khoảng có dấu, vd "+4 (trái)".</summary>
    public static string Describe(double signed) =>
        (signed >= 0 ? "+" : "−") + Math.Abs(signed).ToString("0.###", System.Globalization.CultureInfo.InvariantCulture).Replace('.', ',') +
        (signed >= 0 ? " (trái)" : " (phải)");

    /// <summary>
    /// Tích chéo của hướng (<paramref name="dx"/>, <paramref name="dy"/>) với
    /// vector từ p đến q: dương khi q nằm bên trái chiều vẽ, âm khi bên phải.
    /// </summary>
    public static double SideOf(double px, double py, double dx, double dy, double qx, double qy) =>
        dx * (qy - py) - dy * (qx - px);
}
