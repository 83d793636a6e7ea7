/*
 * Writes a drawn map symbol as one pipe-separated text tag, reads it back, and counts symbols per
 * key. Format writes eight fields starting with the prefix body. TryParse accepts only that
 * layout, with a non-empty key and a positive size and scale. Numbers use the invariant culture,
 * so a tag reads the same under any system locale.
 */
using System.Globalization;

namespace DraneVik.Plugin.Features.Survey.Logic;

/// <summary>
/// Một ký hiệu đã vẽ trong bản vẽ, mã hoá thành chuỗi có tiền tố <c>TD:KH|</c>.
/// </summary>
/// <param name="Key">Khoá ký hiệu trong bảng ánh xạ (vd "A2-6").</param>
/// <param name="E">Toạ độ Easting tâm ký hiệu, m.</param>
/// <param name="N">Toạ độ Northing tâm ký hiệu, m.</param>
/// <param name="SizeMm">Cỡ ký hiệu theo mm trên bản vẽ.</param>
/// <param name="Scale">Mẫu số tỷ lệ lúc vẽ; cỡ vẽ thực tế = SizeMm·Scale/1000 mét.</param>
/// <param name="Rotation">Góc xoay, độ.</param>
/// <param name="Id">Mã điểm.</param>
public sealed record SymbolInstance(string Key, double E, double N, double SizeMm, int Scale, double Rotation, string Id)
{
    /// <summary>Tiền tố nhận diện chuỗi mã hoá.</summary>
    public const string Prefix = "TD:KH|";

    private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

    /// <summary>Cỡ vẽ thực tế, mét.</summary>
    public double Size => SizeMm * Scale / 1000.0;

    /// <summary>
    /// Numbers keep at most three decimals, so a round trip rounds coordinates to the millimetre.
    /// Key and Id must not contain '|', because an extra separator changes the field count that
    /// TryParse requires.
    /// </summary>
    public string Format() => string.Join("|", "TD:KH", Key, E.ToString("0.###", Inv), N.ToString("0.###", Inv),
        SizeMm.ToString("0.###", Inv), Scale.ToString(Inv), Rotation.ToString("0.###", Inv), Id);

    public static bool TryParse(string? tag, out SymbolInstance? s)
    {
        s = null;
        if (tag is null || !tag.StartsWith(Prefix, StringComparison.Ordinal)) return false;
        var p = tag.Split('|');
        // Field 0 is the prefix body, 1 the key, 2 to 6 the numbers and 7 the Id, which may be
        // empty.
        if (p.Length != 8 || p[1].Length == 0) return false;
        if (!double.TryParse(p[2], NumberStyles.Float, Inv, out var e)
            || !double.TryParse(p[3], NumberStyles.Float, Inv, out var n)
            || !double.TryParse(p[4], NumberStyles.Float, Inv, out var size)
            || !int.TryParse(p[5], NumberStyles.Integer, Inv, out var sc)
            || !double.TryParse(p[6], NumberStyles.Float, Inv, out var rot)
            || size <= 0 || sc <= 0) return false;
        // Example: "TD:KH|A2-6|100.5|200|3|500|45|P1" gives E 100.5, N 200, 3 mm at scale 500, so
        // Size is 1.5 m.
        s = new SymbolInstance(p[1], e, n, size, sc, rot, p[7]);
        return true;
    }

    /// <summary>
    /// Thống kê theo khoá ký hiệu (bỏ trùng theo mã điểm), sắp giảm dần theo số lượng rồi theo tên theo culture hiện hành.
    /// </summary>
    public static List<(string Key, string Name, int Count)> Stats(IEnumerable<SymbolInstance> items) =>
        items.GroupBy(i => i.Id)
            .Select(g => g.First())
            .GroupBy(i => i.Key, StringComparer.OrdinalIgnoreCase)
            .Select(g => (g.Key, Name: MapSymbols.NameOf(g.Key) is { Length: > 0 } nm ? nm : g.Key, Count: g.Count()))
            .OrderByDescending(x => x.Count).ThenBy(x => x.Name, StringComparer.CurrentCulture)
            .ToList();
}
