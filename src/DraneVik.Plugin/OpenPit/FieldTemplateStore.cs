/*
 * Keeps each table kind's column templates in one settings entry: every write loads the whole
 * FileModel, changes it in memory and saves it back. List and Active combine the catalog default,
 * which is never stored, with saved templates of the same kind, matching kind without regard to
 * case. Both return clones, so callers cannot change the loaded model. Export and Import turn file
 * errors into UserException messages.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using DraneVik.Plugin.Core;
using DraneVik.Plugin.Features.OpenPit.Logic;

namespace DraneVik.Plugin.Features.OpenPit;

/// <summary>THƯ VIỆN MẪU TRƯỜNG — mỗi mẫu thuộc một loại bảng (<see cref="FieldTemplate.Kind"/>);
/// trong một loại luôn có mẫu mặc định của danh mục, không lưu ra đĩa, cùng các mẫu do người dùng lưu lại.
/// Dữ liệu nằm trong <c>mau-bang</c> của <see cref="SettingsStore"/>:
/// <c>{ "Active": {loaiBang: tenMau}, "Templates": [...] }</c>.</summary>
public static class FieldTemplateStore
{
    /// <summary>
    /// Load and Save both read and write the whole model under this one key.
    /// </summary>
    private const string Store = "mau-bang";

    public static FileModel Load() => SettingsStore.Load<FileModel>(Store);

    public static void Save(FileModel f) => SettingsStore.Save<FileModel>(Store, f);

    /// <summary>Danh sách mẫu của một loại: mẫu mặc định trước, sau đó các mẫu đã lưu theo tên.</summary>
    public static List<FieldTemplate> List(string kind) => List(Load(), kind);

    public static List<FieldTemplate> List(FileModel f, string kind)
    {
        // The catalog default always comes first, so the list is never empty even with nothing
        // saved.
        var b = new List<FieldTemplate> { FieldCatalogs.Get(kind).Default() };
        // Saved entries that use the reserved default name are skipped, so the default never
        // appears twice. The rest are sorted by name, ignoring case in the current culture.
        b.AddRange(f.Templates.Where(t => string.Equals(t.Kind, kind, StringComparison.OrdinalIgnoreCase)
                                       && !IsDefaultName(t.Name))
                              .OrderBy(t => t.Name, StringComparer.CurrentCultureIgnoreCase)
                              .Select(t => t.Clone()));
        return b;
    }

    /// <summary>Tên dành riêng cho mẫu mặc định.</summary>
    public static bool IsDefaultName(string name) =>
        string.Equals(name.Trim(), "Mặc định ZALDELIA", StringComparison.CurrentCultureIgnoreCase);

    /// <summary>Mẫu trường đang kích hoạt cho loại bảng — mẫu do người dùng lưu nếu tên đang kích hoạt
    /// vẫn còn trong thư viện và hợp lệ với danh mục, nếu không thì mặc định.</summary>
    public static FieldTemplate Active(string kind)
    {
        var f = Load();
        var catalog = FieldCatalogs.Get(kind);
        // The dictionary lookup uses the default case-sensitive key comparison, while the template
        // search below ignores case for kind.
        if (f.Active.TryGetValue(kind, out var name) && !IsDefaultName(name))
        {
            // The name must match exactly, so an active name "A" does not select a saved template
            // named "a".
            var t = f.Templates.FirstOrDefault(t => string.Equals(t.Kind, kind, StringComparison.OrdinalIgnoreCase)
                                                 && t.Name == name);
            // Validate returns null for a valid template. A saved template that fails the
            // catalog's rules silently falls back to the default.
            if (t is not null && catalog.Validate(t) is null)
                return t.Clone();
        }
        return catalog.Default();
    }

    /// <summary>Tên mẫu ĐANG KÍCH HOẠT cho loại bảng (để hiển thị bảng).</summary>
    public static string ActiveName(string kind) => Active(kind).Name;

    /// <summary>Thay toàn bộ danh sách mẫu (trừ mặc định) của một loại + mẫu đang kích hoạt.</summary>
    public static void Replace(string kind, IEnumerable<FieldTemplate> templates, string active)
    {
        var f = Load();
        // Templates under the same kind in any casing are removed, and the added clones are all
        // stamped with this exact kind string.
        f.Templates.RemoveAll(t => string.Equals(t.Kind, kind, StringComparison.OrdinalIgnoreCase));
        f.Templates.AddRange(templates.Where(t => !IsDefaultName(t.Name)).Select(t =>
        {
            var c = t.Clone(); c.Kind = kind; return c;
        }));
        // The active name is stored unchecked. If it names no remaining template, Active later
        // returns the default.
        f.Active[kind] = active;
        Save(f);
    }

    /// <summary>Xuất danh sách mẫu ra tệp JSON.</summary>
    public static void Export(string path, IEnumerable<FieldTemplate> templates)
    {
        // The UTF-8 encoding is written without a byte-order mark. Other exception types pass
        // through unchanged.
        try { SettingsStore.WriteText(path, FieldTemplate.ToJson(templates), new UTF8Encoding(false)); }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        { throw new UserException($"Không ghi được tệp mẫu \"{path}\": {e.Message}"); }
    }

    /// <summary>Nhập mẫu từ tệp JSON — lỗi định dạng hoặc lỗi đọc tệp được báo bằng <see cref="UserException"/>.</summary>
    public static List<FieldTemplate> Import(string path)
    {
        // Only format, IO and access errors are rewrapped. Any other exception from reading or
        // parsing propagates as is.
        try { return FieldTemplate.FromJson(File.ReadAllText(path)); }
        catch (FormatException e) { throw new UserException(e.Message); }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        { throw new UserException($"Không đọc được tệp mẫu \"{path}\": {e.Message}"); }
    }

    public sealed class FileModel
    {
        public Dictionary<string, string> Active { get; set; } = new Dictionary<string, string>();

        public List<FieldTemplate> Templates { get; set; } = new List<FieldTemplate>();
    }
}
