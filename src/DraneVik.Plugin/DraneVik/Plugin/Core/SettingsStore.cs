using System;
using System.IO;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Threading;

namespace DraneVik.Plugin.Core;

/// <summary>
/// Per-user settings: one indented JSON file per name in %AppData%\DraneVik, read back into a fresh
/// object when missing or unreadable, and written through a temporary file so that a crash never
/// leaves half a file behind.
/// </summary>
public static class SettingsStore
{
    private static readonly JsonSerializerOptions Json = new()
    {
        WriteIndented = true,
        Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
    };

    public static string Folder => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "DraneVik");

    public static string PathOf(string name) => Path.Combine(Folder, name + ".json");

    /// <summary>The stored object, or a new one when the file is missing or cannot be read.</summary>
    public static T Load<T>(string name) where T : new()
    {
        TryLoad<T>(name, out var value);
        return value;
    }

    /// <summary>
    /// False only when the file exists but cannot be read (locked or not valid JSON) after
    /// <paramref name="attempts"/> tries; <paramref name="value"/> is then a new object, as it is
    /// when no file exists yet.
    /// </summary>
    public static bool TryLoad<T>(string name, out T value, int attempts = 1) where T : new()
    {
        value = new T();
        var path = PathOf(name);
        for (int i = 0; ; i++)
        {
            try
            {
                if (!File.Exists(path)) return true;
                var read = JsonSerializer.Deserialize<T>(File.ReadAllText(path), Json);
                if (read is not null) value = read;
                return true;
            }
            catch (IOException) when (i + 1 < attempts) { Thread.Sleep(100); }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException or NotSupportedException)
            {
                Log.Info($"Không đọc được {path}: {ex.Message}");
                return false;
            }
        }
    }

    public static void Save<T>(string name, T value) => WriteText(PathOf(name), JsonSerializer.Serialize(value, Json));

    /// <summary>Loads, edits and saves one settings file, retrying a locked file.</summary>
    public static void Update<T>(string name, Action<T> edit, int attempts = 1) where T : new()
    {
        for (int i = 0; ; i++)
        {
            try
            {
                if (!TryLoad<T>(name, out var value, attempts)) return;
                edit(value);
                Save(name, value);
                return;
            }
            catch (IOException) when (i + 1 < attempts) { Thread.Sleep(100); }
        }
    }

    /// <summary>Writes a whole text file through a temporary file beside it (UTF-8 without BOM by default).</summary>
    public static void WriteText(string path, string text, Encoding? encoding = null)
    {
        var dir = Path.GetDirectoryName(Path.GetFullPath(path));
        if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
        var tmp = path + ".tmp";
        File.WriteAllText(tmp, text, encoding ?? new UTF8Encoding(false));
        if (File.Exists(path)) File.Replace(tmp, path, null);
        else File.Move(tmp, path);
    }
}
