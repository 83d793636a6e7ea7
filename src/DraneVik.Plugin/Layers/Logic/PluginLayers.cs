/*
 * Builds the names of the layers the plugin draws for a surface, in the form ZALDELIA-LT-<surface
 * token>-<part>. It recognizes plugin layers under both the current prefix and the old underscore
 * prefix. FromLegacy rewrites an old name into the current scheme, LayerSuggester calls it before
 * any guessing, and LegacySurfaceLayers lists the old names to scan for.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace DraneVik.Plugin.Features.Layers.Logic;

/// <summary>Tên layer do plugin tạo cho surface, và chuyển tên layer bản cũ sang tên chuẩn mới.</summary>
public static class PluginLayers
{
    /// <summary>Mọi layer do plugin tạo mang tiền tố này.</summary>
    public const string Prefix = "ZALDELIA-";
    /// <summary>Tiền tố layer surface: ZALDELIA-LT-&lt;surface&gt;-&lt;phần&gt;.</summary>
    public const string OpenPitPrefix = "ZALDELIA-LT-";
    /// <summary>Tiền tố bản CŨ (gạch dưới). Vẫn nhận diện khi đọc.</summary>
    public const string LegacyPrefix = "ZALDELIA_LT-";

    /// <summary>
    /// Part suffixes placed after the surface token. IsRegenerated matches Mesh, Major and Minor,
    /// and LegacySurfaceLayers uses Mesh, so renaming these changes what those methods find.
    /// </summary>
    public const string Mesh = "MAT3D";           // triangle mesh 3D
    public const string Major = "DONG_MUC_CAI";   // đường đồng mức cái
    public const string Minor = "DONG_MUC_CON";   // đường đồng mức con
    public const string Label = "DONG_MUC_NHAN";  // chữ cao độ
    public const string Points = "DIEM_COS";      // điểm cos
    /// <summary>Báo cáo kiểm tra: layer CỐ ĐỊNH, không theo surface.</summary>
    public const string Issues = "ZALDELIA-LT-KIEM_TRA";

    /// <summary>
    /// The surface name passes through LayerStandard.ToToken but the part is appended unchanged, so
    /// callers must pass a part already in standard form.
    /// </summary>
    public static string Surface(string surfaceName, string part = "")
        => OpenPitPrefix + LayerStandard.ToToken(surfaceName) + "-" + part;

    /// <summary>Layer surface do plugin vẽ lại (lưới, đường đồng mức và bản in của chúng).</summary>
    public static bool IsRegenerated(string layer)
        => layer.StartsWith(OpenPitPrefix, StringComparison.OrdinalIgnoreCase)
           && new[] { Mesh, "MAT3D_VUNG", Major, Minor, "DM_IN_CAI", "DM_IN_CON" }
               .Any(p => layer.EndsWith("-" + p, StringComparison.OrdinalIgnoreCase));

    /// <summary>True nếu layer thuộc plugin — ZALDELIA- (chuẩn) hoặc ZALDELIA_LT- (bản cũ, đọc được).</summary>
    public static bool IsPluginLayer(string name)
        => name.StartsWith(Prefix, StringComparison.OrdinalIgnoreCase)
           || name.StartsWith(LegacyPrefix, StringComparison.OrdinalIgnoreCase);

    /// <summary>Layer plugin bản cũ (ZALDELIA_LT-&lt;surface&gt;-&lt;PHẦN&gt;) → layer mới
    /// ZALDELIA-LT-&lt;surface&gt;-&lt;PHẦN&gt;. Tách phần từ gạch nối CUỐI. Không phải layer cũ → null.</summary>
    public static string FromLegacy(string name)
    {
        // The prefix test ignores case, and the prefix length is then cut off whatever its case.
        if (!name.StartsWith(LegacyPrefix, StringComparison.OrdinalIgnoreCase))
            return null;
        var rest = name.Substring(LegacyPrefix.Length);
        // The old check-report layer maps to the fixed Issues layer, not to a surface layer.
        if (rest.Equals("KIEMTRA", StringComparison.OrdinalIgnoreCase)) return Issues;
        // Splitting at the last dash keeps dashes inside the surface name:
        // "ZALDELIA_LT-MO-A-DONGMUC_CAI" gives surface "MO-A" and part DONG_MUC_CAI. With no dash,
        // or with a dash only at the start, the whole rest is tokenized as a name with no part.
        var i = rest.LastIndexOf('-');
        if (i <= 0) return OpenPitPrefix + LayerStandard.ToToken(rest);
        // Old part spellings map to the current constants; any other part, including MAT3D, goes
        // through ToToken.
        var part = rest.Substring(i + 1).ToUpperInvariant() switch
        {
            "DONGMUC_CAI" => Major,
            "DONGMUC_CON" => Minor,
            "DONGMUC_NHAN" => Label,
            "DIEMCOS" => Points,
            var p => LayerStandard.ToToken(p),
        };
        return Surface(rest.Substring(0, i), part);
    }

    /// <summary>Các layer bản cũ mà plugin có thể đã tạo cho một surface — để scan tìm tên cũ.</summary>
    public static IEnumerable<string> LegacySurfaceLayers(string legacyKey)
        => new[] { Mesh, "DONGMUC_CAI", "DONGMUC_CON", "DONGMUC_NHAN", "DIEMCOS" }
            .Select(p => LegacyPrefix + legacyKey + "-" + p);
}
