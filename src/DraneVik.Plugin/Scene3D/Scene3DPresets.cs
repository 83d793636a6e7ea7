/*
 * Keeps reusable export presets and the per-drawing export settings. Scene3DPresets reads every
 * JSON preset in the shared folder, skipping broken ones, lists their names, saves the current
 * state with its non-Skip layer roles as a preset, and applies a named preset back onto a state.
 * Scene3DState is stored as JSON in the drawing through DwgJsonStore; Load rebuilds its maps as
 * case-insensitive and fills missing defaults. The usual order is Load, Apply, then Save, because
 * Apply changes only the object in memory.
 */
using System;

using System.Collections.Generic;
using System.IO;
using System.Linq;
using DraneVik.Plugin.Core;
using DraneVik.Plugin.Features.Scene3D.Logic;

namespace DraneVik.Plugin.Features.Scene3D;

/// <summary>
/// Mẫu xuất phối cảnh (#1243 phần b): mỗi file là ánh xạ layer + nhóm cây + tuỳ chọn của một bản
/// vẽ đã chỉnh xong, lưu ở thư mục AppData dùng chung — bản vẽ khác cùng quy cách áp một phát.
/// </summary>
internal static class Scene3DPresets
{
    /// <summary>Mọi mẫu đang có (đã lỗi → bỏ qua, ghi log).</summary>
    static IEnumerable<(string file, Scene3DPreset preset)> All()
    {
        // A missing folder yields nothing, so Names returns an empty list and Apply reports the
        // preset as not found instead of throwing.
        if (!Directory.Exists(Scene3DPreset.Folder)) yield break;
        // Sorting by name while ignoring case keeps the name list and the first match in Apply the
        // same on every run.
        foreach (var file in Directory.GetFiles(Scene3DPreset.Folder, "*.json").OrderBy(f => f, StringComparer.OrdinalIgnoreCase))
        {
            Scene3DPreset? preset = null;
            // Only format, I/O and access errors are caught: a damaged file is logged and skipped
            // so the other presets still load, while any other exception ends the enumeration.
            try { preset = Scene3DPreset.Load(file); }
            catch (Exception e) when (e is FormatException or IOException or UnauthorizedAccessException)
            {
                Log.Error("Bỏ qua mẫu xuất 3D hỏng " + file, e); continue;
            }
            if (preset != null) yield return (file, preset);
        }
    }

    /// <summary>Tên mẫu để hiện trong hộp thoại.</summary>
    public static IReadOnlyList<string> Names() =>
        All().Select(x => x.preset.Name.Length > 0 ? x.preset.Name : Path.GetFileNameWithoutExtension(x.file)).ToList();

    /// <summary>Lưu thiết lập + vai trò layer hiện tại thành mẫu.</summary>
    public static void Save(Scene3DState s, IReadOnlyDictionary<string, SceneRole> roles)
    {
        Directory.CreateDirectory(Scene3DPreset.Folder);
        // Layers marked Skip are left out, so applying this preset later leaves those layers at
        // whatever role the target drawing already has. The file name comes from the preset name,
        // so saving again under the same name targets the same path.
        Scene3DPreset.Capture(s.Preset, roles.Where(kv => kv.Value != SceneRole.Skip), s.Options)
                     .Save(Path.Combine(Scene3DPreset.Folder, Scene3DPreset.FileNameFor(s.Preset)));
    }

    /// <summary>Áp mẫu tên <c>s.Preset</c> vào thiết lập <paramref name="s"/>: ánh xạ layer
    /// (chỉ layer trong bản vẽ), nhóm cây, tuỳ chọn; điểm nhìn + mặt trời ("Khi xuất") giữ của bản
    /// vẽ. Trả thông điệp để báo lại người dùng.</summary>
    public static string Apply(Scene3DState s, IEnumerable<string> drawingLayers)
    {
        // Matches either the name stored in the preset or its file name, both ignoring case. If
        // several files match, the first in sorted order wins. When none match, found is the
        // default tuple with a null preset.
        var found = All().FirstOrDefault(x =>
            string.Equals(x.preset.Name, s.Preset, StringComparison.OrdinalIgnoreCase)
            || string.Equals(Path.GetFileNameWithoutExtension(x.file), s.Preset, StringComparison.OrdinalIgnoreCase));
        if (found.preset == null) return $"Không thấy mẫu \"{s.Preset}\" trong {Scene3DPreset.Folder}.";
        var p = found.preset;
        int n = 0;
        // Only layers that exist in the drawing are checked, and preset layers missing from it are
        // ignored. Example: drawing layers A, B, C and a preset holding B, C, D set roles for B
        // and C, leave A unchanged, and give n = 2.
        foreach (var layer in drawingLayers)
            if (p.Layers.TryGetValue(layer, out var role)) { s.LayerRoles[layer] = SceneRoles.Key(role); n++; }
        // The current options are passed in, and the result replaces s.Options as a whole. Nothing
        // is written to the drawing here; the caller must call Save to keep it.
        s.Options = p.OptionsFor(s.Options);
        return $"Đã áp mẫu \"{p.Name}\": {n} layer của bản vẽ có trong mẫu, layer khác giữ gợi ý; tùy chọn và nhóm cây theo mẫu (điểm nhìn, giờ mặt trời giữ của bản vẽ).";
    }
}

/// <summary>Thiết lập xuất phối cảnh 3D của bản vẽ, lưu dạng JSON trong bản vẽ.
/// Đọc lỗi → về mặc định, ghi log.</summary>
public sealed class Scene3DState
{
    /// <summary>
    /// Load reads only from this dictionary, so renaming it hides the settings already stored in
    /// existing drawings.
    /// </summary>
    const string Dict = "ZALDELIA_XUAT3D";
    const string Key = "thiet-lap";

    /// <summary>Đọc thiết lập đã lưu; lỗi → mặc định (JSON hỏng không làm sập lệnh).</summary>
    public static Scene3DState Load(Autodesk.AutoCAD.DatabaseServices.Database db)
    {
        try
        {
            var s = DwgJsonStore.List<Scene3DState>(db, Dict).FirstOrDefault();
            if (s == null) return new Scene3DState();
            // The deserialized dictionary uses the default case-sensitive comparer, so the roles
            // here and TreeMap below are copied into case-insensitive maps. A null map becomes
            // empty.
            s.LayerRoles = new Dictionary<string, string>(s.LayerRoles ?? new Dictionary<string, string>(), StringComparer.OrdinalIgnoreCase);
            // JSON cũ không có khoá Options → null sau Deserialize.
            s.Options ??= new Scene3DOptions();
            s.Options.TreeMap = new Dictionary<string, string>(s.Options.TreeMap ?? new Dictionary<string, string>(), StringComparer.OrdinalIgnoreCase);
            // A null or empty group list falls back to the default tree groups.
            if (s.Options.TreeGroups is not { Count: > 0 })
                s.Options.TreeGroups = Scene3DOptions.DefaultTreeGroups();
            return s;
        }
        catch (Exception e) when (e is System.Text.Json.JsonException or InvalidOperationException)
        { Log.Error("Thiết lập xuất 3D trong bản vẽ hỏng — dùng mặc định", e); return new Scene3DState(); }
    }

    public void Save(Autodesk.AutoCAD.DatabaseServices.Database db)
        => DwgJsonStore.Save(db, Dict, Key, this);

    /// <summary>Handle vùng xuất đã chọn; trống = chọn vùng hoặc cửa sổ bản vẽ.</summary>
    public string RegionHandle { get; set; } = "";
    /// <summary>Cửa sổ xuất tự vẽ (Xmin, Ymin, Xmax, Ymax) khi không chọn được vùng khép kín.</summary>
    public double[] Window { get; set; } = System.Array.Empty<double>();
    /// <summary>Handle bề mặt địa hình lưu lại lần trước; trống = hỏi chọn.</summary>
    public string Surface { get; set; } = "";
    public string Folder { get; set; } = "";
    public string Name { get; set; } = "";
    /// <summary>Tên mẫu xuất đang dùng (trống = không).</summary>
    public string Preset { get; set; } = "";
    /// <summary>Vai trò từng layer, key = tên layer (bản vẽ), value = <see cref="SceneRoles"/>. Layer thiếu = gợi ý theo tên.</summary>
    public Dictionary<string, string> LayerRoles { get; set; } = new(StringComparer.OrdinalIgnoreCase);
    public Scene3DOptions Options { get; set; } = new();
}
