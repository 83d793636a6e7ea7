/*
 * Writes the built-in rock patterns as .pat files into a folder under the settings folder, then
 * adds that folder to the drawing program's support path so hatches can find them. Ensure runs
 * once per process. It writes a file when it is missing, or when the existing file starts with the
 * add-in's marker comment and differs from the generated text; any other file with the same name
 * is left untouched. SaveFromHatch reads a hatch's pattern lines back into a new file in the same
 * folder and registers the folder too. Both reach Preferences only through reflection.
 */
using System;
using System.IO;
using System.Linq;
using DraneVik.Plugin.Core;
using DraneVik.Plugin.Features.Geology.Logic;
using Acad = Autodesk.AutoCAD.ApplicationServices.Application;

namespace DraneVik.Plugin.Features.Geology;

/// <summary>
/// Cài các mẫu .pat của ZALDELIA vào AutoCAD (đường dẫn hỗ trợ — `SupportPath` trong
/// Preferences). Bản cài là bản ZALDELIA giữ (có dòng ghi chú đầu để phân biệt với file do
/// người khác viết).
/// </summary>
public static class RockPatternInstaller
{
    /// <summary>Thư mục chứa các mẫu ZALDELIA đã cài — ngay dưới SettingsStore.Folder.</summary>
    public static string Folder => Path.Combine(SettingsStore.Folder, "patterns");

    /// <summary>
    /// Static per-process flag, never reset.
    /// </summary>
    private static bool _done;

    /// <summary>Ghi ra đĩa các mẫu phiên bản mới hơn (nội dung khác — phiên bản đổi sẽ ghi đè;
    /// mẫu sửa tay thì giữ) và bảo đảm thư mục nằm trong đường dẫn hỗ trợ. Chạy một lần/phiên.</summary>
    public static void Ensure()
    {
        if (_done) return;
        // The flag is set before the try, so an install that fails is not retried this session;
        // the catch only logs the message.
        _done = true;
        try
        {
            Directory.CreateDirectory(Folder);
            // Each Builtin entry deconstructs into a name and a triple, which feed the file's
            // header text and its line text.
            foreach (var (name, (cad, basis, lines)) in RockPatterns.Builtin)
            {
                // The file name is the upper-cased pattern name, e.g. "abc" becomes "ABC.pat".
                var path = Path.Combine(Folder, name.ToUpperInvariant() + ".pat");
                var content = RockPatterns.FileText(name,
                    $"{cad} - ZALDELIA, theo {basis}", lines, marker: true);
                if (File.Exists(path))
                {
                    var old = File.ReadAllText(path);
                    // Chỉ ghi đè file của ZALDELIA (dòng đầu là dòng ghi chú ZALDELIA) và nội dung đã đổi.
                    if (!old.StartsWith(";ZALDELIA mau to da", StringComparison.Ordinal) || old == content)
                        continue;
                }
                File.WriteAllText(path, content);
            }
            AddSupportPath(Folder);
        }
        catch (Exception ex) { Log.Info("Cài mẫu tô đá: " + ex.Message); }
    }

    /// <summary>Thêm $folder vào SupportPath của AutoCAD (không thêm nếu có rồi). Đọc/ghi qua
    /// Preferences.Files — truy cập động.</summary>
    public static void AddSupportPath(string dir)
    {
        var api = Acad.Preferences;
        // Files and SupportPath are reached through InvokeMember late binding; the null-forgiving
        // operators assume both getters return a value.
        var files = api.GetType().InvokeMember("Files",
            System.Reflection.BindingFlags.GetProperty, null, api, null)!;
        var support = (string)files.GetType().InvokeMember("SupportPath",
            System.Reflection.BindingFlags.GetProperty, null, files, null)!;
        // Entries are compared after trimming spaces and trailing backslashes, ignoring case, so
        // "C:\X\ " matches "c:\x".
        if (support.Split(';').Any(p => string.Equals(p.Trim().TrimEnd('\\'), dir.TrimEnd('\\'),
            StringComparison.OrdinalIgnoreCase)))
            return;
        // Trailing separators are stripped before appending, so "A;B;" plus dir becomes "A;B;dir".
        files.GetType().InvokeMember("SupportPath",
            System.Reflection.BindingFlags.SetProperty, null, files,
            new object[] { support.TrimEnd(';') + ";" + dir });
        Log.Info("Thêm vào đường dẫn hỗ trợ AutoCAD: " + dir);
    }

    /// <summary>Lấy mẫu từ một hatch đang có (đã tô bằng hatch ZALDELIA) → ghi .pat có tên $name.
    /// Trả (đường dẫn file, số dòng đã ghi).</summary>
    public static (string path, int count) SaveFromHatch(Autodesk.AutoCAD.DatabaseServices.Hatch h, string name)
    {
        var defs = new System.Collections.Generic.List<(double angle, double bx, double by, double ox, double oy, double[] dashes)>();
        for (int i = 0; i < h.NumberOfPatternDefinitions; i++)
        {
            var d = h.GetPatternDefinitionAt(i);
            defs.Add((d.Angle, d.BaseX, d.BaseY, d.OffsetX, d.OffsetY,
                d.GetDashes().Cast<double>().ToArray()));
        }
        // The hatch's overall angle and scale are passed along with the raw definition lines.
        var lines = RockPatterns.FromHatchLines(defs, h.PatternAngle, h.PatternScale);
        // A hatch with no pattern definitions, such as SOLID or gradient, yields zero lines and is
        // rejected.
        if (lines.Count == 0)
            throw new UserException("Hatch này không có dòng định nghĩa mẫu (SOLID / gradient) — không lấy được.");
        Directory.CreateDirectory(Folder);
        // Unlike Ensure, an existing file of this name is always overwritten, with no marker
        // check.
        var path = Path.Combine(Folder, name.ToUpperInvariant() + ".pat");
        File.WriteAllText(path, RockPatterns.FileText(name,
            $"lấy từ hatch {h.PatternName} (tỷ lệ {h.PatternScale:0.###}) bằng ZALDELIA",
            string.Join("\n", lines), false));
        AddSupportPath(Folder);
        return (path, lines.Count);
    }
}
