/*
 * The print profiles of this machine: the built-in templates, the templates of a shared office
 * folder (every *.json there) and the user's own profiles in one JSON file. Templates are read
 * only; the user's profiles are saved, deleted, imported and exported here.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Encodings.Web;
using System.Text.Json;
using DraneVik.Plugin.Core;
using DraneVik.Plugin.Features.Printing.Logic;

namespace DraneVik.Plugin.Features.Printing;

/// <summary>Kho hồ sơ in: hồ sơ mẫu (có sẵn, thư mục dùng chung) và hồ sơ riêng của người dùng.</summary>
public sealed class ProfileStore
{
    private static readonly JsonSerializerOptions Json = new()
    {
        WriteIndented = true,
        Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
    };

    private readonly string _path;
    private readonly List<PrintProfile> _templates;
    private readonly List<PrintProfile> _own;

    public ProfileStore(string path, string? sharedFolder)
    {
        _path = path;
        _templates = BuiltIn().Concat(Shared(sharedFolder)).ToList();
        foreach (PrintProfile t in _templates) t.IsReadOnly = true;
        _own = File.Exists(path) ? Read(path).Where(p => !IsTemplateName(p.Name)).ToList() : new List<PrintProfile>();
    }

    /// <summary>Hồ sơ mẫu trước, rồi hồ sơ riêng.</summary>
    public IReadOnlyList<PrintProfile> Profiles => _templates.Concat(_own).ToList();

    public PrintProfile? Find(string name) =>
        Profiles.FirstOrDefault(p => string.Equals(p.Name, name, StringComparison.OrdinalIgnoreCase));

    /// <summary>The name itself when free, else the name with " 2", " 3"… added.</summary>
    public string UniqueName(string name)
    {
        string n = name;
        for (int k = 2; Find(n) != null; k++) n = name + " " + k;
        return n;
    }

    /// <summary>Saves a user profile (replacing one of the same name) and returns the stored copy.</summary>
    public PrintProfile Save(PrintProfile profile)
    {
        if (IsTemplateName(profile.Name)) throw new UserException($"\"{profile.Name}\" là tên hồ sơ mẫu.");
        PrintProfile stored = profile.Clone();
        int i = _own.FindIndex(p => string.Equals(p.Name, stored.Name, StringComparison.OrdinalIgnoreCase));
        if (i >= 0) _own[i] = stored; else _own.Add(stored);
        Write();
        return stored;
    }

    public void Delete(string name)
    {
        if (_own.RemoveAll(p => string.Equals(p.Name, name, StringComparison.OrdinalIgnoreCase)) > 0) Write();
    }

    /// <summary>Adds the profiles of an exported file as user profiles, renaming those whose name is taken.</summary>
    public List<PrintProfile> Import(string path)
    {
        var added = new List<PrintProfile>();
        foreach (PrintProfile p in Read(path))
        {
            p.Name = UniqueName(string.IsNullOrWhiteSpace(p.Name) ? "Hồ sơ nhập" : p.Name.Trim());
            _own.Add(p);
            added.Add(p);
        }
        if (added.Count > 0) Write();
        return added;
    }

    public static void Export(IEnumerable<PrintProfile> profiles, string path) =>
        SettingsStore.WriteText(path, JsonSerializer.Serialize(profiles.ToList(), Json));

    private void Write() => SettingsStore.WriteText(_path, JsonSerializer.Serialize(_own, Json));

    private bool IsTemplateName(string name) =>
        _templates.Any(t => string.Equals(t.Name, name, StringComparison.OrdinalIgnoreCase));

    /// <summary>A file of one profile or a list of them; an unreadable file gives none.</summary>
    private static List<PrintProfile> Read(string path)
    {
        try
        {
            string text = File.ReadAllText(path).TrimStart();
            List<PrintProfile>? list = text.StartsWith("[")
                ? JsonSerializer.Deserialize<List<PrintProfile>>(text, Json)
                : new List<PrintProfile> { JsonSerializer.Deserialize<PrintProfile>(text, Json)! };
            return list?.Where(p => p != null && !string.IsNullOrWhiteSpace(p.Name)).ToList() ?? new List<PrintProfile>();
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
        {
            Log.Info($"Không đọc được hồ sơ in {path}: {ex.Message}");
            return new List<PrintProfile>();
        }
    }

    private static IEnumerable<PrintProfile> Shared(string? folder)
    {
        if (string.IsNullOrWhiteSpace(folder) || !Directory.Exists(folder)) return Enumerable.Empty<PrintProfile>();
        return Directory.GetFiles(folder, "*.json").OrderBy(f => f, StringComparer.OrdinalIgnoreCase).SelectMany(Read);
    }

    private static IEnumerable<PrintProfile> BuiltIn() => new[]
    {
        new PrintProfile { Name = "PDF đúng khung (A3)", PaperMode = PaperMode.ExactFrame, Paper = "A3" },
        new PrintProfile { Name = "PDF tự nhận khổ", PaperMode = PaperMode.Auto },
        new PrintProfile { Name = "In giấy A3", Device = "", PaperMode = PaperMode.Fixed, Paper = "A3", OpenAfterPlot = false },
        new PrintProfile { Name = "In giấy A4", Device = "", PaperMode = PaperMode.Fixed, Paper = "A4", OpenAfterPlot = false },
    };
}
