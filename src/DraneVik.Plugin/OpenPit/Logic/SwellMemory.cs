/*
 * Remembers the fill swell factor K between sessions in a small JSON settings file. A valid K is
 * 0, meaning unset, or a value from 1 to 3, and everything read passes through Sanitize, so
 * missing or bad data reads as 0. ApplyNew fills a new section set's factor from memory only when
 * it has none. Remember writes back only a valid value that differs from the one loaded.
 */
using System;
using System.Text.Json;
using DraneVik.Plugin.Core;

namespace DraneVik.Plugin.Features.OpenPit.Logic
{
    public sealed class SwellMemoryState { public double K { get; set; } }

    public static class SwellMemory
    {
        public const string FileName = "he-so-k";

        public static bool IsValid(double k) => k == 0 || (k >= 1 && k <= 3);

        public static double Sanitize(double k) => !double.IsNaN(k) && IsValid(k) ? k : 0;

        public static bool ShouldSave(double loaded, double entered)
            => IsValid(entered) && Math.Abs(loaded - entered) > 1e-9;

        public static double ForNew(double current, double remembered)
            => current > 0 ? current : Sanitize(remembered);

        public static SectionSet ApplyNew(SectionSet s)
        {
            s.Sheet.FillSwell = ForNew(s.Sheet.FillSwell, Load());
            return s;
        }

        public static double Load() => LoadFile(SettingsStore.PathOf(FileName));

        public static void Remember(double loaded, double entered)
        {
            if (ShouldSave(loaded, entered))
                SaveFile(SettingsStore.PathOf(FileName), entered);
        }

        public static double LoadFile(string path)
        {
            try
            {
                // A missing file, a null document and a read or parse failure all yield 0.
                if (!System.IO.File.Exists(path)) return 0;
                return Sanitize(JsonSerializer.Deserialize<SwellMemoryState>(
                    System.IO.File.ReadAllText(path))?.K ?? 0);
            }
            catch (Exception ex)
            {
                Log.Error("Không đọc được hệ số K nhớ " + path, ex);
                return 0;
            }
        }

        public static void SaveFile(string path, double k)
        {
            if (!IsValid(k)) return;
            try
            {
                SettingsStore.WriteText(path,
                    JsonSerializer.Serialize(new SwellMemoryState { K = k },
                    new JsonSerializerOptions { WriteIndented = true }), null);
            }
            catch (Exception ex) { Log.Error("Không lưu được hệ số K nhớ " + path, ex); }
        }
    }
}
