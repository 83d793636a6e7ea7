/*
 * Defines the house categories used on site plans and the settings that pick the current category,
 * the label text size and the floor count. Defaults builds fresh objects on each call, so
 * Normalize can edit or append them without touching another settings instance. Normalize repairs
 * stored or hand-edited values in place and returns the same object, and Find looks a category up
 * by key.
 */
namespace DraneVik.Plugin.Features.Cartography.Logic;

/// <summary>Một loại nhà: layer + màu + mã phân loại + tô + viền + tên liệt kê bình đồ của loại đó.</summary>
public sealed class HouseType
{
    /// <summary>Mã khóa ("kien_co" / "ban_kien_co" / "tam").</summary>
    public string Key { get; set; } = "";

    /// <summary>Tên liệt kê bình đồ.</summary>
    public string Name { get; set; } = "";

    /// <summary>Một chữ — mã phân loại nhà (mẫu ZALDELIA: B/K/T).</summary>
    public string Code { get; set; } = "";

    /// <summary>Layer riêng (mẫu ZALDELIA: TD-NHA_BAN_KIEN_CO).</summary>
    public string Layer { get; set; } = "";

    /// <summary>Màu ACI — mặc định 7.</summary>
    public short Color { get; set; } = 7;

    /// <summary>Có ghi kèm số tầng — nhà tạm không.</summary>
    public bool ShowFloors { get; set; } = true;

    /// <summary>Tô nhà — nhà tạm, lán trại để trống.</summary>
    public bool Hatch { get; set; }

    /// <summary>Cỡ nét tô, mm giấy (∝ tỷ lệ bình đồ).</summary>
    public double HatchMm { get; set; } = 1;

    /// <summary>Góc tô, độ.</summary>
    public double HatchAngle { get; set; } = 45;

    /// <summary>Bề dày viền, mm — 0 = không.</summary>
    public double BorderMm { get; set; } = 0.25;
}

/// <summary>
/// Bộ loại nhà — mặc định khớp mẫu ZALDELIA: kiên cố / bán kiên cố /
/// tạm (lán trại, bỏ số tầng + tô). <see cref="TextMm"/> cỡ số liệu định danh dán kèm.
/// </summary>
public sealed class HouseSettings
{
    /// <summary>Ba loại mẫu ZALDELIA mặc định.</summary>
    public static List<HouseType> Defaults() =>
    [
        new() { Key = "kien_co", Name = "Nhà kiên cố (gạch, bê tông cốt thép)", Code = "K",
            Layer = "TD-NHA_KIEN_CO", Color = 7, ShowFloors = true, Hatch = true, HatchMm = 1, HatchAngle = 45, BorderMm = 0.30 },
        new() { Key = "ban_kien_co", Name = "Nhà bán kiên cố (tường gạch, mái ngói / tôn)", Code = "B",
            Layer = "TD-NHA_BAN_KIEN_CO", Color = 7, ShowFloors = true, Hatch = true, HatchMm = 2, HatchAngle = 45, BorderMm = 0.25 },
        new() { Key = "tam", Name = "Nhà tạm, lán trại (tre, gỗ, tôn)", Code = "T",
            Layer = "TD-NHA_TAM", Color = 8, ShowFloors = false, Hatch = false, HatchMm = 3, HatchAngle = 45, BorderMm = 0.18 },
    ];

    /// <summary>Chuẩn hóa an toàn (settings cũ hoặc tay sửa): danh sách rỗng/trùng khóa → mặc định,
    /// bù loại mặc định còn thiếu, cỡ/layer sai → hoàn lại, chọn loại = loại đầu nếu mất.</summary>
    public HouseSettings Normalize()
    {
        var def = Defaults();
        // Keys compare case-insensitively, so "kien_co" and "KIEN_CO" count as a duplicate and the
        // whole list is replaced. A list without duplicates keeps its order, and any missing
        // defaults are appended at its end.
        if (Types is not { Count: > 0 }
            || Types.Select(t => t.Key).Distinct(StringComparer.OrdinalIgnoreCase).Count() != Types.Count)
            Types = def;                          // danh sách rỗng/trùng khóa → mặc định nguyên
        else
            foreach (var d in def)
                if (!Types.Any(t => string.Equals(t.Key, d.Key, StringComparison.OrdinalIgnoreCase)))
                    Types.Add(d);                 // thiếu loại mặc định → bù thêm
        // Per-type repair runs after the list is settled, so appended defaults pass through it
        // too; an empty layer is rebuilt from the key, so "tam" gives "TD-NHA_TAM".
        foreach (var t in Types)
        {
            // A zero or negative hatch size becomes 1 mm, while a zero border stays because 0
            // means no border; only negative borders are raised to 0.
            if (t.HatchMm <= 0) t.HatchMm = 1;
            if (t.BorderMm < 0) t.BorderMm = 0;
            if (string.IsNullOrWhiteSpace(t.Layer)) t.Layer = "TD-NHA_" + t.Key.ToUpperInvariant();
        }
        // Text size must be above 0 and at most 20 mm, and floors must be 0 to 200 inclusive;
        // anything else resets to 2 mm and 1 floor.
        if (TextMm <= 0 || TextMm > 20) TextMm = 2;
        if (Floors is < 0 or > 200) Floors = 1;
        // Types cannot be empty at this point, so falling back to the first key always yields a
        // value.
        if (Find(Type) is null) Type = Types[0].Key;
        return this;
    }

    /// <summary>Tìm loại theo khóa (không phân biệt hoa thường) — null nếu không có.</summary>
    public HouseType? Find(string? key)
        => Types.FirstOrDefault(t => string.Equals(t.Key, key?.Trim(), StringComparison.OrdinalIgnoreCase));

    /// <summary>Danh sách loại nhà liệt kê bình đồ.</summary>
    public List<HouseType> Types { get; set; } = Defaults();

    /// <summary>Cỡ chữ số liệu định danh kèm, mm giấy — mặc định 2 mm.</summary>
    public double TextMm { get; set; } = 2;

    /// <summary>Khóa loại đang vẽ (HouseType.Key).</summary>
    public string Type { get; set; } = "kien_co";

    /// <summary>Số tầng — giữ giữa các lần vẽ.</summary>
    public int Floors { get; set; } = 1;
}
