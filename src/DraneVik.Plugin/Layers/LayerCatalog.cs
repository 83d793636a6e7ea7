/*
 * Keeps the standard layer catalogue and the old-to-new name mapping as JSON settings files, read
 * and written through SettingsStore. LoadSpecs creates the catalogue from the LayerStandard
 * defaults when it is missing. It drops entries whose names fail IsWellFormed, tops up older files
 * with newer defaults, and caches the list against the file's last write time. Every other
 * catalogue method goes through LoadSpecs or SaveSpecs. The mapping is merged rather than replaced
 * on save and import, and both tables can be exported and imported for sharing.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Encodings.Web;
using DraneVik.Plugin.Core;
using DraneVik.Plugin.Features.Layers.Logic;

namespace DraneVik.Plugin.Features.Layers;

/// <summary>
/// Danh mục layer chuẩn + bảng ánh xạ tên cũ → tên mới, lưu trong thư mục cấu hình của plugin.
/// Phòng có thể sửa danh mục (đường dẫn hiện trong lệnh) hoặc Nhập/Xuất.
/// </summary>
public static class LayerCatalog
{
    const string CatalogName = "layer-chuan";
    const string MappingName = "layer-anhxa";

    /// <summary>Phiên bản danh mục mặc định. Khi file người dùng cũ hơn, các mẫu mới thêm vào sẽ được bổ sung (không ghi đè chỉnh sửa).</summary>
    public const int CurrentVersion = 21;

    public sealed class CatalogFile { public int Version { get; set; } = 1; public List<LayerSpec> Layers { get; set; } = new(); }
    public sealed class MappingFile { public Dictionary<string, string> Map { get; set; } = new(); }

    static readonly JsonSerializerOptions Json = new() { WriteIndented = true, Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping };

    public static string CatalogPath => Path.Combine(SettingsStore.Folder, CatalogName + ".json");

    // Cache theo thời gian sửa file danh mục — tránh về đĩa + deserialize + sinh lại
    // danh mục mặc định ở MỌI tác vụ layer (tô màu/lịch sử/tô bán tự động chạy liên tục).
    static List<LayerSpec>? _cache;
    static DateTime _cacheStamp = DateTime.MinValue;

    public static List<LayerSpec> LoadSpecs()
    {
        // Creating the file first means GetLastWriteTimeUtc below always reads a real file, so a
        // first run starts from defaults written to disk.
        if (!File.Exists(CatalogPath)) SaveSpecs(LayerStandard.Defaults());
        var stamp = File.GetLastWriteTimeUtc(CatalogPath);
        // The cache is used only when the stored stamp equals the file's current write time, so
        // saving the file by hand forces a reload. ToList gives a new list, but the LayerSpec
        // objects in it are the cached ones.
        if (_cache != null && stamp == _cacheStamp) return _cache.ToList(); // trả bản sao — người gọi được sửa
        var c = SettingsStore.Load<CatalogFile>(CatalogName);
        var valid = c.Layers.Where(s => LayerStandard.IsWellFormed(s.Name)).ToList();
        // With no well-formed name left, the defaults are returned without saving or caching, so
        // the file is reread on every call until it is corrected.
        if (valid.Count == 0) return LayerStandard.Defaults();
        // File cũ (hoặc bản sửa tay) còn thiếu mẫu mới → bổ sung, giữ nguyên chỉnh sửa sẵn có.
        if (c.Version < CurrentVersion)
        {
            // Names are matched exactly and case-sensitively. For example, a version 20 file with
            // 30 layers that lacks 2 default names gets those 2 appended, and edited entries under
            // existing names are left alone.
            valid.AddRange(LayerStandard.Defaults().Where(d => !valid.Any(v => v.Name == d.Name)));
            SaveSpecs(valid);
        }
        _cache = valid;
        _cacheStamp = File.GetLastWriteTimeUtc(CatalogPath); // bất đổi nếu Save vừa ghi
        return valid.ToList();
    }

    public static void SaveSpecs(List<LayerSpec> specs)
    {
        // Every save, including the one in ImportSpecs, records CurrentVersion, so an imported
        // catalogue is never topped up with defaults later.
        SettingsStore.Save(CatalogName, new CatalogFile { Version = CurrentVersion, Layers = specs });
    }

    /// <summary>Bảng ánh xạ tên cũ → tên mới (dùng chung giữa các bản vẽ & máy).</summary>
    public static Dictionary<string, string> LoadMapping() =>
        new(SettingsStore.Load<MappingFile>(MappingName).Map, StringComparer.OrdinalIgnoreCase);

    public static void SaveMapping(IReadOnlyDictionary<string, string> map)
    {
        // Entries are merged into the stored table: keys from map overwrite existing ones
        // case-insensitively through LoadMapping's comparer, and values are trimmed. Blank values
        // are skipped rather than deleting entries, so nothing is ever removed here.
        var cur = LoadMapping();
        foreach (var (k, v) in map)
            if (v.Trim().Length > 0) cur[k] = v.Trim();
        SettingsStore.Save(MappingName, new MappingFile { Map = cur });
    }

    /// <summary>Xuất bảng ánh xạ để chia sẻ giữa phòng.</summary>
    public static void ExportMapping(string path)
    {
        SettingsStore.WriteText(path, JsonSerializer.Serialize(new MappingFile { Map = LoadMapping() }, Json));
    }

    /// <summary>Nhập bảng ánh xạ (gộp với cái hiện có; file nhập ưu tiên).</summary>
    public static int ImportMapping(string path)
    {
        // A JSON null becomes a UserException, while malformed JSON throws from the serializer
        // instead.
        var f = JsonSerializer.Deserialize<MappingFile>(File.ReadAllText(path), Json)
                ?? throw new UserException("File ánh xạ không hợp lệ.");
        // Only the target names are checked, not the keys. Because SaveMapping writes these
        // entries over the current table, the imported file wins on shared keys, and the returned
        // count is the number of accepted entries.
        var clean = f.Map.Where(kv => LayerStandard.IsWellFormed(kv.Value)).ToDictionary();
        SaveMapping(clean);
        return clean.Count;
    }

    /// <summary>Xuất danh mục layer chuẩn để chia sẻ giữa phòng.</summary>
    public static void ExportSpecs(string path)
    {
        // Version is not set here, so the exported file carries the class default of 1.
        // ImportSpecs ignores that value.
        SettingsStore.WriteText(path, JsonSerializer.Serialize(new CatalogFile { Layers = LoadSpecs() }, Json));
    }

    /// <summary>Nhập danh mục layer chuẩn (thay danh mục hiện tại; bỏ layer sai quy ước).</summary>
    public static int ImportSpecs(string path)
    {
        var f = JsonSerializer.Deserialize<CatalogFile>(File.ReadAllText(path), Json);
        // A null document and an empty list both end in the UserException below, which leaves the
        // current catalogue unchanged.
        var clean = f?.Layers.Where(s => LayerStandard.IsWellFormed(s.Name)).ToList() ?? new List<LayerSpec>();
        if (clean.Count == 0) throw new UserException("File danh mục không có layer hợp lệ (tên dạng NHÓM-ĐỐI_TƯỢNG).");
        SaveSpecs(clean);
        return clean.Count;
    }
}
