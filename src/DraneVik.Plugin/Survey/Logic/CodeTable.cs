/*
 * Defines point codes that tie a short survey code to a drawing layer, colour, kind and optional
 * symbol block, and a table that looks them up. CodeTable.Default builds the built-in set, and
 * callers may replace or edit the Codes list afterwards, since both the list and its setter are
 * public.
 */
namespace DraneVik.Plugin.Features.Survey.Logic;

/// <summary>Một mã điểm đo — bảng tra người dùng sửa được.</summary>
public sealed record PointCode
{
    public string Code { get; init; } = "";  // "TT", "DD"
    public string Name { get; init; } = "";  // hiện trong danh sách
    public CodeKind Kind { get; init; }      // điểm đơn, đường hay vùng kín
    public string Layer { get; init; } = ""; // lớp vẽ
    /// <summary>
    /// Entries that set no colour get 7, the same value the NH, CD and DC entries set explicitly.
    /// </summary>
    public short Color { get; init; } = 7;
    public string Symbol { get; init; } = ""; // block ký hiệu (điểm đơn)
    public bool Label { get; init; }          // ghi số hiệu
}

/// <summary>Bảng mã điểm; <see cref="Default"/> trả bảng mặc định.</summary>
public sealed class CodeTable
{
    /// <summary>
    /// Order matters for lookups, because Find returns the first match.
    /// </summary>
    public List<PointCode> Codes { get; set; } = [];

    /// <summary>
    /// Matching ignores case, so "tt" finds TT; with duplicate codes the earlier entry wins, and an
    /// unknown or null code returns null.
    /// </summary>
    public PointCode? Find(string code) => Codes.FirstOrDefault(
        c => string.Equals(c.Code, code, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Each call builds a fresh table, so edits to one instance never change later defaults. Only
    /// Point entries carry a Symbol, only LK, MO, DC and CL set Label, and LK and CL share one
    /// layer.
    /// </summary>
    public static CodeTable Default() => new()
    {
        Codes =
        [
            new() { Code = "TT", Name = "Mép trên tầng",     Kind = CodeKind.Line,   Layer = "TD-MA_MEP_TREN",   Color = 1 },
            new() { Code = "CT", Name = "Chân tầng",         Kind = CodeKind.Line,   Layer = "TD-MA_CHAN_TANG",  Color = 3 },
            new() { Code = "DD", Name = "Mép đường",       Kind = CodeKind.Line,   Layer = "TD-MA_DUONG",      Color = 30 },
            new() { Code = "RN", Name = "Rãnh nước",         Kind = CodeKind.Line,   Layer = "TD-MA_RANH",       Color = 5 },
            new() { Code = "MN", Name = "Mép nước / hồ",  Kind = CodeKind.Closed, Layer = "TD-MA_NUOC",       Color = 5 },
            new() { Code = "NH", Name = "Nhà, công trình (đường bao)", Kind = CodeKind.Closed, Layer = "TD-MA_NHA",        Color = 7 },
            new() { Code = "HR", Name = "Hàng rào",         Kind = CodeKind.Line,   Layer = "TD-MA_HANG_RAO",   Color = 8 },
            new() { Code = "BT", Name = "Biên bãi thải",     Kind = CodeKind.Line,   Layer = "TD-MA_BAI_THAI",   Color = 32 },
            new() { Code = "CD", Name = "Cột điện",          Kind = CodeKind.Point,  Layer = "TD-KH_CONGTRINH",  Color = 7, Symbol = "cot_dien" },
            new() { Code = "CA", Name = "Cây độc lập", Kind = CodeKind.Point,  Layer = "TD-KH_DIACHINH",   Color = 3, Symbol = "cay" },
            new() { Code = "LK", Name = "Lỗ khoan thăm dò",       Kind = CodeKind.Point,  Layer = "TD-KH_MO",        Color = 4, Symbol = "lo_khoan", Label = true },
            new() { Code = "MO", Name = "Mốc",              Kind = CodeKind.Point,  Layer = "TD-KH_MOC",       Color = 1, Symbol = "moc_kv", Label = true },
            new() { Code = "DC", Name = "Điểm cos",         Kind = CodeKind.Point,  Layer = "TD-MA_COS",       Color = 7, Symbol = "diem_cao", Label = true },
            new() { Code = "CL", Name = "Cửa lò",            Kind = CodeKind.Point,  Layer = "TD-KH_MO",        Color = 1, Symbol = "cua_lo", Label = true },
        ]
    };
}
