/*
 * Holds the table settings and their JSON storage. TablePreset carries layout and format options,
 * and Normalize forces each value into range. TablesSettings keeps a preset library keyed by
 * trimmed, case-insensitive name, plus the current preset name and the last source. TableLink
 * pairs a spreadsheet range with the preset used to draw it. TableJson writes presets as indented
 * JSON and links as compact JSON split into chunks, and normalizes every preset it reads back.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace DraneVik.Plugin.Features.Tables.Logic;

/// <summary>
/// Một bộ thiết lập bảng; lưu dạng JSON, gọi <see cref="Normalize"/> sau khi đọc.
/// </summary>
public sealed class TablePreset
{
    /// <summary>
    /// Name is the library key and is compared case-insensitively after trimming.
    /// </summary>
    public string Name { get; set; } = DefaultName;
    /// <summary>Preset mặc định tạo mới.</summary>
    public const string DefaultName = "Mặc định ZALDELIA";
    public string Font { get; set; } = "Arial";
    public double TextMm { get; set; } = 2.5;
    /// <summary>
    /// Combined with Unit in UnitsPerMm.
    /// </summary>
    public double Scale { get; set; } = 1000;        // 1:1000
    public DrawingUnit Unit { get; set; }
    public double MarginMm { get; set; } = 1.0;
    public double MinRowMm { get; set; } = 6.0;
    public double MaxColumnMm { get; set; } = 80.0;
    public WidthMode Widths { get; set; }
    public int HeaderRows { get; set; } = 1;
    public bool HeaderBold { get; set; } = true;
    /// <summary>
    /// Any value above zero switches on header fill in TableLayout.Build.
    /// </summary>
    public int HeaderFill { get; set; } = 0;           // 0 = không tô
    public DecimalMark Decimal { get; set; } = DecimalMark.Comma;
    public bool GroupSpace { get; set; }
    public bool KeepExcelStyle { get; set; } = true;
    public string Layer { get; set; } = "KC-KHUNG_TEN";
    public int LineColor { get; set; } = 256;          // ByLayer mặc định
    public int TextColor { get; set; } = 256;

    [JsonIgnore]
    public char DecimalChar => Decimal == DecimalMark.Comma ? ',' : '.';
    /// <summary>
    /// With a comma decimal mark the group separator is '.', with a point it is ','; GroupSpace
    /// replaces either with a space.
    /// </summary>
    [JsonIgnore]
    public char GroupChar => GroupSpace ? ' ' : (Decimal == DecimalMark.Comma ? '.' : ',');
    /// <summary>
    /// For example, Scale 1000 gives 1000 units per mm in Millimeter units and 1 otherwise.
    /// </summary>
    [JsonIgnore]
    public double UnitsPerMm => Unit == DrawingUnit.Millimeter ? Scale : Scale / 1000.0;

    /// <summary>
    /// Shallow copy, but every member is a value type, an enum or a string, so the copy is
    /// independent.
    /// </summary>
    public TablePreset Clone() => (TablePreset)MemberwiseClone();

    /// <summary>Cưỡng ép giá trị về miền hợp lệ.</summary>
    public TablePreset Normalize()
    {
        // Blank names are reset before trimming, so the name is never empty afterwards.
        if (string.IsNullOrWhiteSpace(Name)) Name = DefaultName;
        Name = Name.Trim();
        if (string.IsNullOrWhiteSpace(Font)) Font = "Arial";
        Font = Font.Trim();
        // Out-of-range values are clamped, so TextMm 0.2 becomes 0.5 and 80 becomes 50.
        TextMm = Clamp(TextMm, 0.5, 50, 2.5);
        Scale = Clamp(Scale, 1, 1_000_000, 1000);
        MarginMm = Clamp(MarginMm, 0, 20, 1);
        MinRowMm = Clamp(MinRowMm, 0, 100, 6);
        MaxColumnMm = Clamp(MaxColumnMm, 10, 1000, 80);
        // HeaderRows is kept between 0 and 50.
        HeaderRows = Math.Max(0, Math.Min(50, HeaderRows));
        HeaderFill = HeaderFill is >= 0 and <= 255 ? HeaderFill : 0;
        LineColor = LineColor is >= 0 and <= 256 ? LineColor : 256;
        TextColor = TextColor is >= 0 and <= 256 ? TextColor : 256;
        // A null layer becomes an empty string.
        Layer = (Layer ?? "").Trim();
        return this;
    }

    /// <summary>
    /// NaN and infinity take the default, because Math.Max and Math.Min would pass NaN through.
    /// </summary>
    private static double Clamp(double v, double lo, double hi, double def)
        => double.IsNaN(v) || double.IsInfinity(v) ? def : Math.Max(lo, Math.Min(hi, v));
}

/// <summary>Thiết lập lưu bền: preset đang dùng + nguồn gần nhất.</summary>
public sealed class TablesSettings
{
    /// <summary>
    /// Holds a preset name, not a reference, so Normalize and Upsert keep it in step with the list.
    /// </summary>
    public string Current { get; set; } = TablePreset.DefaultName;
    public List<TablePreset> Presets { get; set; } = new();

    // Nguồn gần nhất
    public string Source { get; set; } = "clipboard";
    public string File { get; set; } = "";
    public string Sheet { get; set; } = "";
    public string Range { get; set; } = "";
    public bool Link { get; set; } = true;

    /// <summary>Cưỡng ép miền giá trị, bỏ preset trùng tên (giữ cái sau).</summary>
    public TablesSettings Normalize()
    {
        Presets ??= new List<TablePreset>();
        var list = new List<TablePreset>();
        // Null entries are dropped, and each preset is normalized before the duplicate check, so
        // names are compared after trimming.
        foreach (var p in Presets.Where(p => p != null))
        {
            p.Normalize();
            // A later duplicate replaces the earlier one and moves to the end of the list.
            list.RemoveAll(x => string.Equals(x.Name, p.Name, StringComparison.OrdinalIgnoreCase));
            list.Add(p);
        }
        // The list is never empty afterwards, so list[0] is always valid.
        if (list.Count == 0) list.Add(new TablePreset());
        Presets = list;
        // If the current name no longer exists, the first preset becomes current.
        if (Find(Current) == null) Current = list[0].Name;
        return this;
    }

    /// <summary>
    /// The argument is trimmed; a null name matches no normalized preset.
    /// </summary>
    public TablePreset? Find(string? name)
        => Presets.FirstOrDefault(p => string.Equals(p.Name, name?.Trim(),
                                                     StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Returns a copy, so edits don't reach the library unless they are passed to Upsert.
    /// </summary>
    public TablePreset CurrentPreset
        => (Find(Current) ?? Presets.FirstOrDefault() ?? new TablePreset()).Clone();

    /// <summary>Lưu/ghi đè preset theo Name và chọn làm preset hiện tại.</summary>
    public void Upsert(TablePreset p)
    {
        // Cloning keeps the caller's object apart from the library, and normalizing first means
        // the trimmed name is the one that replaces entries.
        var c = p.Clone().Normalize();
        Presets.RemoveAll(x => string.Equals(x.Name, c.Name, StringComparison.OrdinalIgnoreCase));
        Presets.Add(c);
        Current = c.Name;
    }

    /// <summary>Gộp preset nhập vào theo Name (trùng tên thì ghi đè). Trả số preset đã gộp.</summary>
    public int Merge(IEnumerable<TablePreset> imported)
    {
        // Unlike Upsert, this leaves Current unchanged; every non-null entry is counted, including
        // those that overwrite an existing preset.
        int n = 0;
        foreach (var p in imported.Where(p => p != null))
        {
            var c = p.Clone().Normalize();
            Presets.RemoveAll(x => string.Equals(x.Name, c.Name, StringComparison.OrdinalIgnoreCase));
            Presets.Add(c);
            n++;
        }
        return n;
    }
}

/// <summary>
/// Link về nguồn Excel của bảng, kèm preset đã dùng.
/// </summary>
public sealed class TableLink
{
    public int Version { get; set; } = 1;
    public string Path { get; set; } = "";
    public string Sheet { get; set; } = "";
    public string Range { get; set; } = "";
    public TablePreset Preset { get; set; } = new();
    public string Updated { get; set; } = "";
}

/// <summary>
/// JSON cho link + thư viện preset: thụt lề cho file, gọn cho link tách chuỗi.
/// </summary>
public static class TableJson
{
    /// <summary>
    /// Indented output used for preset export and import; enums are written as names.
    /// </summary>
    public static readonly JsonSerializerOptions Options = new()
    {
        WriteIndented = true,
        Converters = { new JsonStringEnumConverter() },
        // giữ dấu tiếng Việt nguyên ký tự (không \u00e9)
        Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
    };
    /// <summary>
    /// Unindented, so linked data splits into fewer chunks.
    /// </summary>
    private static readonly JsonSerializerOptions Compact = new()
    {
        Converters = { new JsonStringEnumConverter() },
        Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
    };

    /// <summary>Xuất thư viện preset (mảng JSON) để chia sẻ.</summary>
    public static string ExportPresets(IEnumerable<TablePreset> presets)
        => JsonSerializer.Serialize(presets.ToList(), Options);

    /// <summary>
    /// Nhập thư viện: chấp nhận mảng JSON HOẶC 1 preset đơn.
    /// </summary>
    public static List<TablePreset> ImportPresets(string json)
    {
        var s = json.TrimStart();
        // A leading "{" means a single preset; anything else is read as an array.
        if (s.StartsWith("{", StringComparison.Ordinal))
        {
            // 1 preset đơn
            var one = JsonSerializer.Deserialize<TablePreset>(s, Options);
            return one == null ? new() : new() { one.Normalize() };
        }
        var many = JsonSerializer.Deserialize<List<TablePreset>>(s, Options) ?? new();
        // Null array entries are dropped, and each preset is normalized.
        return many.Where(p => p != null).Select(p => p.Normalize()).ToList();
    }

    /// <summary>
    /// Serialize link thành các đoạn dài tối đa <paramref name="chunk"/> ký tự.
    /// </summary>
    public static List<string> EncodeLink(TableLink link, int chunk = 240)
    {
        var json = JsonSerializer.Serialize(link, Compact);
        var chunks = new List<string>();
        // For example, 500 characters with chunk 240 gives pieces of 240, 240 and 20.
        for (int i = 0; i < json.Length; i += chunk)
            chunks.Add(json.Substring(i, Math.Min(chunk, json.Length - i)));
        return chunks;
    }

    /// <summary>Ghép chunk → link; null nếu rỗng/hỏng.</summary>
    public static TableLink? DecodeLink(IEnumerable<string> chunks)
    {
        // Chunks must arrive in the order EncodeLink produced them.
        var json = string.Concat(chunks);
        if (json.Length == 0) return null;
        try
        {
            var link = JsonSerializer.Deserialize<TableLink>(json, Compact);
            // A link without a path counts as broken and yields null.
            if (link == null || string.IsNullOrWhiteSpace(link.Path)) return null;
            // A missing preset is replaced by a default one, and the result is normalized.
            link.Preset = (link.Preset ?? new TablePreset()).Normalize();
            return link;
        }
        catch (JsonException) { return null; }
    }
}
