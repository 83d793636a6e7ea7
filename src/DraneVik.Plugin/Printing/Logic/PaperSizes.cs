/*
 * Fixed list of paper sizes in millimetres, each stored only as a long and a short side with no
 * orientation, plus a case-insensitive lookup by name. Each elongated size keeps the short side of
 * its base size; for example, A3x3 is 891 x 420. PaperMatch pairs a chosen size with a factor and
 * a flag for when the choice is uncertain.
 */
namespace DraneVik.Plugin.Features.Printing.Logic;

/// <summary>
/// Khổ giấy in, đơn vị mm, chiều dài &gt; chiều ngắn. Hướng giấy không
/// lưu ở đây mà quyết định theo khung khi chọn khổ in.
/// </summary>
public sealed record PaperSize(string Name, double LongMm, double ShortMm)
{
    /// <summary>
    /// Long side over short side, so at least 1 for every listed size; A3 gives 420 / 297 ≈ 1.414
    /// and A4x3 gives 630 / 297 ≈ 2.12.
    /// </summary>
    public double Ratio => LongMm / ShortMm;
    public override string ToString() => Name;
}

/// <summary>
/// Find returns the first case-insensitive name match in All, and null for an unknown or null name;
/// the names are unique, so the list order only affects listing.
/// </summary>
public static class PaperSizes
{
    /// <summary>
    /// Khổ theo tên (không phân biệt hoa-thường), null nếu không có.
    /// </summary>
    public static PaperSize? Find(string name) =>
        All.FirstOrDefault(p => string.Equals(p.Name, name, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Khổ tiêu chuẩn trước, khổ đặc biệt sau.
    /// </summary>
    public static IReadOnlyList<PaperSize> All { get; } = new[]
    {
        new PaperSize("A4", 297, 210),
        new PaperSize("A3", 420, 297),
        new PaperSize("A2", 594, 420),
        new PaperSize("A1", 841, 594),
        new PaperSize("A0", 1189, 841),

        new PaperSize("A4x3", 630, 297),
        new PaperSize("A4x4", 841, 297),
        new PaperSize("A4x5", 1051, 297),
        new PaperSize("A4x6", 1261, 297),
        new PaperSize("A4x7", 1471, 297),
        new PaperSize("A4x8", 1682, 297),
        new PaperSize("A4x9", 1892, 297),

        new PaperSize("A3x3", 891, 420),
        new PaperSize("A3x4", 1189, 420),
        new PaperSize("A3x5", 1486, 420),
        new PaperSize("A3x6", 1783, 420),
        new PaperSize("A3x7", 2080, 420),

        new PaperSize("A2x3", 1261, 594),
        new PaperSize("A2x4", 1682, 594),
        new PaperSize("A2x5", 2102, 594),

        new PaperSize("A1x3", 1783, 841),
        new PaperSize("A1x4", 2378, 841),

        new PaperSize("A0x2", 1682, 1189),
        new PaperSize("A0x3", 2523, 1189),
    };
}

/// <summary>
/// Khổ chốt từ tỉ lệ khung.
/// <c>Uncertain == true</c>: khổ chốt không chắc chắn.
/// </summary>
public sealed record PaperMatch(PaperSize Size, double Factor, bool Uncertain);
