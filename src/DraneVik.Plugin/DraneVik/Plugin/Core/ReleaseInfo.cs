/*
 * One published release as the update check reads it from the GitHub Releases API: its version
 * (from the tag, "v" dropped), notes, and the download addresses of the installer, its signature
 * (".sig") and its SHA-256 checksum (".sha256"). ParseSha takes the checksum out of a checksum file.
 */
using System;
using System.Linq;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace DraneVik.Plugin.Core;

public sealed record ReleaseInfo(Version Version, string Notes, string SetupName, string SetupUrl, long SetupSize, string? SigUrl, string? ShaUrl);

public static class ReleaseParser
{
    /// <summary>Bản phát hành từ JSON "releases/latest"; null khi không có phiên bản hoặc bộ cài.</summary>
    public static ReleaseInfo? Parse(JsonElement release)
    {
        var tag = release.TryGetProperty("tag_name", out var t) ? t.GetString() ?? "" : "";
        if (!Version.TryParse(tag.TrimStart('v', 'V'), out var version)) return null;
        var notes = release.TryGetProperty("body", out var b) && b.ValueKind == JsonValueKind.String ? b.GetString() ?? "" : "";
        var assets = release.TryGetProperty("assets", out var a) && a.ValueKind == JsonValueKind.Array
            ? a.EnumerateArray().Select(x => (
                Name: x.TryGetProperty("name", out var n) ? n.GetString() ?? "" : "",
                Url: x.TryGetProperty("browser_download_url", out var u) ? u.GetString() ?? "" : "",
                Size: x.TryGetProperty("size", out var s) && s.TryGetInt64(out var len) ? len : 0L)).ToList()
            : new();
        var setup = assets.FirstOrDefault(x => x.Name.EndsWith(".exe", StringComparison.OrdinalIgnoreCase) || x.Name.EndsWith(".msi", StringComparison.OrdinalIgnoreCase));
        if (setup.Name == null || setup.Name.Length == 0) return null;
        string? Beside(string ext) =>
            assets.FirstOrDefault(x => x.Name.Equals(setup.Name + ext, StringComparison.OrdinalIgnoreCase)).Url
            ?? assets.FirstOrDefault(x => x.Name.EndsWith(ext, StringComparison.OrdinalIgnoreCase)).Url;
        return new ReleaseInfo(version, notes, setup.Name, setup.Url, setup.Size, Beside(".sig"), Beside(".sha256"));
    }

    /// <summary>Mã SHA-256 (64 ký tự hex) đầu tiên trong tệp checksum, chữ thường; không có thì null.</summary>
    public static string? ParseSha(string text)
    {
        var m = Regex.Match(text ?? "", @"\b[0-9a-fA-F]{64}\b");
        return m.Success ? m.Value.ToLowerInvariant() : null;
    }
}
