/*
 * Stores one imported field book as a compressed JSON snapshot with a hash, and records later
 * corrections as appended SourceEdit rows and SourceLogEntry lines instead of rewriting that
 * snapshot. Create serializes the book once and uses that same JSON for both Packed and Hash. It
 * then runs the solver on an unpacked copy to record per-station orientation angles.
 * SourceComputation holds a working book's solved points keyed by setup and normalized original
 * target name, and Find returns a placeholder carrying a problem text when a key is absent.
 */
using System.IO.Compression;
using System.Text.Json;
using System.Text.Json.Serialization;
using Polyfills;

namespace DraneVik.Plugin.Features.Survey.Logic;

/// <summary>
/// Sổ nguồn: giữ sổ ĐO NGUYÊN BẢN (đóng gói, không sửa) cùng toàn bộ lịch sử; mọi chỉnh sửa ghi
/// ra một dòng CỘNG THÊM (<see cref="SourceEdit"/>), không xoá/ghi đè nguyên gốc.
/// </summary>
public sealed class SourceBook
{
    public string Id { get; set; } = ""; // mã sổ (12 ký tự)
    public string Name { get; set; } = ""; // tên sổ đo
    public string Format { get; set; } = ""; // định dạng sổ
    public DateTime ImportedAt { get; set; }
    public string ImportedBy { get; set; } = "";
    public string Hash { get; set; } = ""; // băm SHA-256 BẢN GỐC, để biết sổ bị đổi
    /// <summary>
    /// Create fills Stations and Shots from the original book's station list count and ShotCount,
    /// before any edit is applied.
    /// </summary>
    public int Stations { get; set; }
    public int Shots { get; set; }
    /// <summary>Sổ đo nguyên bản (đóng gói). Mở ra là CÓ NGUYÊN, đổi tên file không mất.</summary>
    public string Packed { get; set; } = "";
    public List<SourceEdit> Edits { get; set; } = new(); // lịch sử điều chỉnh (CHỈ CỘNG THÊM)
    public List<SourceLogEntry> Log { get; set; } = new(); // nhật ký (Tên, Ngày tháng, Giờ)
    /// <summary>Góc định hướng ω (°) của từng trạm (null = trạm không định hướng theo điểm biết).</summary>
    public List<double?> Omegas { get; set; } = new(); // rỗng = chưa tính lần nào

    /// <summary>
    /// Tạo sổ nguồn: đóng gói nguyên bản + ghi nhật ký tạo. Tính LUÔN định hướng tại thời điểm
    /// tạo, trên một bản sao đi qua cùng con đường JSON chứ KHÔNG trên đối tượng trong bộ nhớ.
    /// Nguyên bản (<see cref="Packed"/>) GIỮ NHƯ CŨ.
    /// </summary>
    public static SourceBook Create(FieldBook fb, DateTime at, string by, IReadOnlyDictionary<string, (double? N, double? E, double? H)>? known = null)
    {
        // The same JSON string feeds both Hash and Packed, so in Create the stored hash describes
        // exactly the packed content.
        var json = SourceCodec.Json(fb);
        // Round-tripping through Compress and Unpack makes the orientation calculation see the
        // book as Original() will later rebuild it, including the case-insensitive Points
        // dictionary set by Unpack. CatalogStations also works on this copy rather than on fb.
        var copy = SourceCodec.Unpack(SourceCodec.Compress(json));
        SourceRecalc.CatalogStations(copy, known, true);
        var result = FieldBookCalc.Run(copy, known);
        return new SourceBook
        {
            Id = NewId(),
            Name = fb.Name,
            Format = fb.Format,
            ImportedAt = at,
            ImportedBy = by,
            Hash = SourceCodec.Hash(json),
            Stations = fb.Stations.Count,
            Shots = fb.ShotCount,
            Packed = SourceCodec.Compress(json),
            Omegas = result.Orientations.Select(o => o.ByKnownPoints ? o.Omega : null).ToList(), // chỉ ghi ω của trạm định hướng theo điểm biết
            Log = [new SourceLogEntry { At = at, By = by,
                Text = $"Lưu sổ {fb.Name} ({fb.Format}): {fb.Stations.Count} trạm, {fb.ShotCount} lần ngắm." }],
        };
    }

    /// <summary>
    /// Keeps the first 12 of the 32 hyphen-free hex digits of a new Guid and upper-cases them,
    /// giving a 12-character id.
    /// </summary>
    private static string NewId() => Guid.NewGuid().ToString("N")[..12].ToUpperInvariant();

    /// <summary>Sổ đo NGUYÊN BẢN đã lưu.</summary>
    public FieldBook Original() => SourceCodec.Unpack(Packed);

    /// <summary>Bản sao độc lập (để hiệu chỉnh mà vẫn giữ được bản cũ khi huỷ).</summary>
    public SourceBook Clone() => new()
    {
        Id = Id, Name = Name, Format = Format, ImportedAt = ImportedAt, ImportedBy = ImportedBy,
        Hash = Hash, Stations = Stations, Shots = Shots, Packed = Packed,
        Edits = Edits.ToList(), Log = Log.ToList(), Omegas = Omegas.ToList(),
    };

    /// <summary>Giá trị mới nhất người dùng nhập cho một trường (null nếu
    /// chưa có chỉnh sửa nào). Lần ngắm đã có số nhập thì lời giải DÙNG SỐ NÀY
    /// thay cho số trong sổ.</summary>
    public string? Edited(int setup, string target, string field) =>
        Edits.LastOrDefault(e => e.Setup == setup && Same(e.Target, target) && e.Field == field)?.New;

    /// <summary>
    /// Target names are compared with surrounding spaces ignored and letters compared ordinally
    /// without case, so " st1 " matches "ST1"; Edited uses this for Target but matches Field
    /// exactly.
    /// </summary>
    internal static bool Same(string a, string b) => string.Equals(a.Trim(), b.Trim(), StringComparison.OrdinalIgnoreCase);
}

/// <summary>
/// Lịch sử điều chỉnh của một sổ đo — CHỈ CỘNG THÊM, không bao giờ sửa/xoá dòng cũ.
/// Ghi đủ trường sửa, giá trị cũ, giá trị mới, ngày giờ, người sửa.
/// </summary>
public sealed record SourceEdit
{
    /// <summary>
    /// Setup, Target and Field together form the key that Edited searches by, and when several rows
    /// share a key the last appended one wins.
    /// </summary>
    public int Setup { get; init; }
    public string Target { get; init; } = "";
    public string Field { get; init; } = "";
    public string Old { get; init; } = "";
    public string New { get; init; } = "";
    public DateTime At { get; init; }
    public string By { get; init; } = "";
}

/// <summary>Dòng nhật ký của một sổ đo.</summary>
public sealed record SourceLogEntry
{
    public DateTime At { get; init; }
    public string By { get; init; } = "";
    public string Text { get; init; } = "";
}

/// <summary>Bảng mã trường hay sửa của sổ đo → tên hiển thị (danh sách điều chỉnh, nhật ký).</summary>
public static class SourceFields
{
    public const string StationName = "TenTram";
    public const string HI = "CaoMay";
    public const string Backsight = "DiemDH";
    public const string BacksightAz = "PhuongViDH";
    public const string OrientByCoords = "DHTheoToaDo";
    public const string TargetName = "TenDiem";
    public const string TH = "CaoGuong";
    public const string Code = "Ma";
    public const string Off = "Bo";

    /// <summary>
    /// Any field code not in the table is returned unchanged as its own label.
    /// </summary>
    public static string Label(string field) => field switch
    {
        StationName => "tên trạm",
        HI => "cao máy",
        Backsight => "điểm định hướng",
        BacksightAz => "phương vị định hướng",
        OrientByCoords => "định hướng theo toạ độ điểm định hướng",
        TargetName => "tên điểm",
        TH => "cao gương",
        Code => "mã",
        Off => "bỏ lần ngắm",
        _ => field,
    };
}

/// <summary>
/// Kết quả tính cho một lần ngắm: toạ độ, mã và lý do lỗi (nếu có), kèm tên gốc
/// để tìm ngược lại đúng lần ngắm trong sổ.
/// </summary>
public sealed record SourceSolved(
    int Setup,
    string OriginalTarget,            // tên GỐC (khoá tra trong lời giải)
    string Target,
    string Station,
    double? N, double? E, double? H,
    string Code,
    string Problem)                    // lý do (null = ổn)
{
    /// <summary>
    /// A shot counts as solved only with no problem text and both plan coordinates present; a
    /// missing height H does not make it fail.
    /// </summary>
    public bool Ok => Problem == null && N.HasValue && E.HasValue;
}

/// <summary>
/// Kết quả tính toạ độ trên một sổ đo làm việc (không bao giờ thay đổi sổ nguyên bản).
/// </summary>
public sealed class SourceComputation
{
    /// <summary>Sổ làm việc đã áp các hiệu chỉnh.</summary>
    public FieldBook Working { get; init; } = new();

    /// <summary>Kết quả lời giải trên chính <see cref="Working"/>.</summary>
    public FieldBookResult Result { get; init; } = new();

    /// <summary>Toạ độ từng điểm trong sổ, khoá (trạm, tên gốc).</summary>
    public Dictionary<(int Setup, string Target), SourceSolved> Points { get; } =
        new();

    /// <summary>Cảnh báo khi tính toán.</summary>
    public List<string> Warnings { get; } = [];

    /// <summary>
    /// Lookup trims and upper-cases the original target name, while the dictionary uses the default
    /// case-sensitive comparer, so Points must be filled with keys in that same form. A missing key
    /// yields a SourceSolved with no coordinates and a problem text, whose Ok is false, instead of
    /// throwing.
    /// </summary>
    public SourceSolved Find(int setup, string originalTarget) =>
        Points.TryGetValue((setup, originalTarget.Trim().ToUpperInvariant()), out var solved)
            ? solved
            : new(setup, originalTarget, originalTarget, "", null, null, null, "",
                "không còn lần ngắm này trong sổ");
}
