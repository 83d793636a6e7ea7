/*
 * Keeps named parameter presets for the area frame dialog. Two built-in presets live in code, and
 * user presets live in one JSON file under the roaming AppData folder. Reads go through Load,
 * which reads only the user file, or Merge, which lists the built-ins first and then the file's
 * entries. Every write reads the user list, changes it and rewrites the whole file through Save.
 * Names are trimmed and compared exactly, and Put and Import never add a name that a built-in
 * already uses.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json.Serialization;
using DraneVik.Plugin.Core;

namespace DraneVik.Plugin.Features.Survey.UI;

/// <summary>Mẫu thông số Lưới và khung — chia sẻ giữa người làm bản đồ. Thông số hình học riêng
///          từng khung; mẫu là bộ thông số dùng chung qua JSON.</summary>
public sealed class AreaFramePreset
{
    /// <summary>
    /// Key used to find, replace and remove a preset; comparisons are exact and case-sensitive.
    /// </summary>
    public string Name { get; set; } = "";

    [JsonPropertyName("settings")]
    public AreaFrameSettings Settings { get; set; } = new();
}

public static class AreaFramePresets
{
    /// <summary>Mẫu cài sẵn: T9 xưởng (tỷ lệ 1:1000, A1, dọc) và F9 công trường (1:500, A2, ngang).</summary>
    public static readonly AreaFramePreset[] BuiltIn = new[]
    {
        new AreaFramePreset
        {
            // Built-ins set only scale, layout paper and orientation; every other setting keeps
            // the AreaFrameSettings defaults.
            Name = "T9 xưởng",
            Settings = new() { Scale = 1000, LayoutPaper = "A1", LayoutPortrait = true },
        },
        new AreaFramePreset
        {
            Name = "F9 công trường",
            Settings = new() { Scale = 500, LayoutPaper = "A2", LayoutPortrait = false },
        },
    };

    /// <summary>Mẫu của người dùng — AppData, dùng chung cho mọi bản vẽ.</summary>
    public static string Path =>
        System.IO.Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "DraneVik", "mau-luoikhung.json");

    /// <summary>Mẫu có sẵn trước, rồi mẫu của người dùng; mẫu cùng tên có sẵn thì bỏ qua.</summary>
    public static IReadOnlyList<AreaFramePreset> All() => Merge(Path);

    /// <summary>Xem <see cref="All"/>: nối mẫu đọc từ tệp vào mẫu cài sẵn.
    ///          Lỗi đọc bỏ qua mẫu của người dùng.</summary>
    public static IReadOnlyList<AreaFramePreset> Merge(string file)
    {
        // Built-ins go in first so their names win. Each accepted file entry is also added to this
        // list, so a later entry in the file with the same name is dropped as well.
        var list = new List<AreaFramePreset>(BuiltIn);
        try
        {
            // A missing file throws FileNotFoundException, which is an IOException and is caught
            // below, so the result is the built-ins alone.
            var json = File.ReadAllText(file);
            var presets = Json.My.Deserialize<List<AreaFramePreset>>(json);
            if (presets is not null)
                foreach (var p in presets)
                {
                    // " A " becomes "A" and a blank name is skipped; the kept entry is a new
                    // object carrying the trimmed name.
                    var name = p.Name.Trim();
                    if (name.Length > 0 &&
                        list.FindIndex(a => a.Name == name) < 0)
                        list.Add(new AreaFramePreset
                        {
                            Name = name,
                            Settings = p.Settings,
                        });
                }
        }
        catch (Exception ex) when
            (ex is IOException or UnauthorizedAccessException or System.Text.Json.JsonException or TypeInitializationException)
        { }
        return list;
    }

    /// <summary>Ghi mới hoặc thay mẫu cùng tên; tên mới thêm vào danh sách.</summary>
    public static void Put(string name, AreaFrameSettings s)
    {
        // Trimming first means " T9 xưởng " still collides with the built-in name.
        name = name.Trim();
        if (name.Length == 0)
            throw new ArgumentException("Tên mẫu trống.");
        if (BuiltIn.Any(p => p.Name == name))
            throw new ArgumentException($"\"{name}\" là mẫu cài sẵn — đặt tên khác.");
        // Only the user file is read here, never the built-ins.
        var list = AllUserPresets();
        var item = new AreaFramePreset
        {
            Name = name,
            Settings = s.Clone(),
        };
        // A preset with the same name is replaced at its old position; a new name goes to the end.
        var at = list.FindIndex(p => p.Name == name);
        if (at >= 0)
        {
            list[at] = item;
        }
        else
        {
            list.Add(item);
        }

        // Save rewrites the whole file, creating the folder if needed.
        Save(list);
    }

    /// <summary>Xóa mẫu của người dùng (mẫu cài sẵn không xóa được).</summary>
    public static bool Remove(string name)
    {
        var list = AllUserPresets();
        // Only the user file is searched; Put never stores built-in names, so removing a built-in
        // returns false and leaves the file untouched.
        if (list.RemoveAll(p => p.Name == name) == 0)
            return false;
        Save(list);
        return true;
    }

    /// <summary>
    /// The export includes the built-ins; Import drops them again by name.
    /// </summary>
    public static void Export(string file) => File.WriteAllText(file, Json.My.Serialize(All()));
    public static int Import(string file)
    {
        var list = AllUserPresets();
        // Merge has already put the built-ins first and dropped file entries with built-in names,
        // so Skip leaves only presets from the file; names already saved are then dropped. For
        // example, a file with 3 presets, one with a built-in name and one already saved, adds 1.
        // An unreadable file adds 0, because Merge swallows the error.
        var added = Merge(file).Skip(BuiltIn.Length)
            .Where(p => list.TrueForAll(u => u.Name != p.Name))
            .ToList();
        list.AddRange(added);
        Save(list);
        return added.Count;
    }
    static List<AreaFramePreset> AllUserPresets() => Load();

    static List<AreaFramePreset> Load()
    {
        try
        {
            // A file holding JSON null yields an empty list through the ?? fallback.
            return
                Json.My
                    .Deserialize<List<AreaFramePreset>>(File.ReadAllText(Path))
                    ?.ToList() ?? [];
        }
        catch (Exception ex) when
            (ex is FileNotFoundException or DirectoryNotFoundException)
        {
            return [];
        }
    }

    static void Save(List<AreaFramePreset> list)
    {
        var file = Path;
        Directory.CreateDirectory(System.IO.Path.GetDirectoryName(file)!);
        File.WriteAllText(file, Json.My.Serialize(list));
    }
}
