/*
 * Supplies the built-in support profiles and converts older saved profile lists. Defaults builds
 * arch profiles through Vom plus one trapezoid, taking the steel height and width from Steels, so
 * every steel code used there must be a key of Steels. Migrate4 filters out Dropped codes and the
 * OldNamedGroup, then maps codes through Renames via Canonical. Sorted gives the display order.
 */
namespace DraneVik.Plugin.Features.Passport.Logic;

using Polyfills;

/// <summary>Bộ tiết diện mặc định và chuyển profile cũ.</summary>
public static class ProfileCatalog
{
    public const int CurrentVersion = 5;
    /// <summary>
    /// Migrate4 drops every profile whose Group equals this text exactly.
    /// </summary>
    public const string OldNamedGroup = "Tên phòng quen dùng";

    /// <summary>Bộ tiết diện mặc định: các vòm VC và một hình thang.</summary>
    public static List<SupportProfile> Defaults()
    {
        // Vom takes its arguments in this order: code, nominal area, width, height, crown radius,
        // shoulder radius, steel. crownAngle is set only for VC-11.2 and stays 0 for the others.
        return new List<SupportProfile>
        {
            Vom("VC-6.5", 6.5,  2600, 2320, 1300, 1300, "CBII-17"),
            Vom("VC-8.4", 8.4,  2950, 2680, 1450, 1650, "CBII-17"),
            Vom("VC-9.4", 9.4,  3270, 2760, 1635, 1635, "CBII-17"),
            Vom("VC-9.4MRT", 9.4, 3500, 2715, 1650, 2194, "CBII-17"),
            Vom("VC-11.2", 11.2, 3570, 2980, 1785, 1785, "CBII-22", crownAngle: 99.23),
            Vom("VC-11.2MRT", 11.2, 3750, 2970, 1785, 2245, "CBII-22"),
            Vom("VC-13.2", 13.2, 3800, 3260, 1900, 1900, "CBII-22"),
            Vom("VC-14.7", 14.7, 4220, 3130, 2110, 2110, "CBII-22"),
            Vom("VC-15.9", 15.9, 4750, 3440, 2320, 2620, "CBII-22"),
            Vom("VC-17.8", 17.8, 5240, 3550, 2620, 2620, "CBII-27"),
            Vom("VC-20.9", 20.9, 5480, 3990, 2740, 2740, "CBII-27"),
            Vom("VC-24.9", 24.9, 6100, 4250, 3050, 3050, "CBII-27"),
            new() { Code = "HT-6.2", NominalArea = 6.2, Kind = ProfileKind.HinhThang,
                    Width = 2600, TopWidth = 1800, Height = 2150,
                    Steel = "CBII-17", SteelHeight = Steels["CBII-17"].H, SteelWidth = Steels["CBII-17"].B }
        };
    }

    /// <summary>Kích thước thép (H, B) dùng cho bộ mặc định.</summary>
    public static readonly IReadOnlyDictionary<string, (double H, double B)> Steels = new Dictionary<string, (double, double)>
    {
        ["CBII-17"] = (94, 131), ["CBII-22"] = (110, 134), ["CBII-27"] = (123, 137), ["CBII-33"] = (137, 150),
    };

    /// <summary>Mã cũ → mã mới.</summary>
    public static readonly IReadOnlyDictionary<string, string> Renames =
        new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            ["VC1-6.4"] = "VC-8.4",
            ["VC2-7.3"] = "VC-9.4",
            ["VC3-8.1"] = "VC-11.2",
            ["VC8-10.4"] = "VC-13.2",
            ["VC10-11.9"] = "VC-14.7",
            ["VC11-12.6"] = "VC-15.9",
            ["VC17-15.2"] = "VC-17.8",
            ["VC21-17.3"] = "VC-20.9",
            ["VC2-8.1MRT"] = "VC-11.2MRT",
            ["VC2-7.3MRT"] = "VC-9.4MRT",
        };

    /// <summary>
    /// Codes listed here are removed by Migrate4, matched trimmed and case-insensitively.
    /// </summary>
    public static readonly IReadOnlyCollection<string> Dropped = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
    {
        "ST1", "ST2", "ST3", "SVP2", "SVP3", "SVP4", "SVP5-14.2", "SVP5-14.6", "SVP6", "SVP7-SV14",
        "GT1", "GT2", "SV0", "SV1", "SV2", "SV3", "SV4-10.8", "SV4-12.5", "SV5", "SV6", "SV7", "SV10",
    };

    /// <summary>
    /// A steel code missing from Steels throws KeyNotFoundException at this lookup.
    /// </summary>
    private static SupportProfile Vom(string code, double sd, double b, double h, double rn, double rv,
                                      string steel, double crownAngle = 0) => new()
    {
        Code = code, NominalArea = sd, Kind = ProfileKind.Vom, Width = b, Height = h,
        CrownRadius = rn, ShoulderRadius = rv,
        Steel = steel, SteelHeight = Steels[steel].H, SteelWidth = Steels[steel].B,
        CrownAngle = crownAngle,
    };

    /// <summary>Mã mới của một mã cũ; mã không đổi thì trả nguyên (đã cắt trắng).</summary>
    public static string Canonical(string code)
        => Renames.TryGetValue(code.Trim(), out var to) ? to : code.Trim();

    /// <summary>Thứ tự hiển thị: vòm trước, theo diện tích danh nghĩa tăng dần (không có thì xếp
    /// cuối), rồi theo mã.</summary>
    public static List<SupportProfile> Sorted(IEnumerable<SupportProfile> list)
        => list.OrderBy(p => p.Kind == ProfileKind.Vom ? 0 : 1)
               .ThenBy(p => p.NominalArea <= 0 ? double.MaxValue : p.NominalArea)
               .ThenBy(p => p.Code, StringComparer.OrdinalIgnoreCase)
               .ToList();

    /// <summary>Chuyển profile cũ: bỏ các mã đã loại và nhóm tên cũ, đổi mã cũ sang mã mới (bỏ
    /// bản trùng với mã đã có), xoá Group và Note.</summary>
    public static List<SupportProfile> Migrate4(List<SupportProfile> list)
    {
        // Filtering uses the trimmed code, while Group must equal OldNamedGroup exactly.
        var kept = list.Where(p => !Dropped.Contains(p.Code.Trim()) && p.Group != OldNamedGroup).ToList();
        var r = new List<SupportProfile>();
        foreach (var p in kept)
        {
            var to = Canonical(p.Code);
            // A renamed profile is skipped when its target code already exists in the kept list,
            // so the existing newer profile wins. Example: if kept holds both "VC1-6.4" and
            // "VC-8.4", the first is dropped and the second is kept.
            if (!to.Equals(p.Code.Trim(), StringComparison.OrdinalIgnoreCase)
                && kept.Any(q => q.Code.Trim().Equals(to, StringComparison.OrdinalIgnoreCase))) continue;
            // Codes already in r are stored in canonical form, so a later profile that resolves to
            // the same code is skipped and the first one stays.
            if (r.Any(q => q.Code.Equals(to, StringComparison.OrdinalIgnoreCase))) continue;
            // The input objects themselves are changed and returned, not copies.
            p.Code = to;
            p.Group = "";
            p.Note = "";
            r.Add(p);
        }
        return r;
    }
}
