/*
 * Loads and saves the tolerance table under one settings key. It returns built-in defaults when
 * the stored table has no grades; otherwise it upgrades and merges the loaded table before
 * returning it.
 */
using DraneVik.Plugin.Core;
using DraneVik.Plugin.Features.Survey.Logic;

namespace DraneVik.Plugin.Features.Survey
{
    /// <summary>
    /// Persists the editable tolerance table via the shared 
    /// <see cref="SettingsStore"/>. Loads performs a silent upgrade from 
    /// legacy field values to the correct TCVN 10673:2015 standard values.
    /// </summary>
    public static class ToleranceStore
    {
        private const string Name = "tolerances";

        public static ToleranceTable Load()
        {
            var t = SettingsStore.Load<ToleranceTable>(Name);
            // Defaults are returned unsaved and skip Upgrade and Merge.
            if (t.Grades.Count == 0) return ToleranceTable.Default();

            // Silent upgrade: replace known legacy values
            var changed = t.Upgrade();

            // Merge any newly added quantities/grades into saved user table
            t.Merge();

            // If values were upgraded, persist immediately
            if (changed.Count > 0)
            {
                // Runs after Merge, so merged entries are saved as well, but only when the upgrade
                // replaced at least one value.
                Save(t);
                Core.Log.Info($"Bảng hạn sai: thay {changed.Count} cấp còn giá trị tạm bằng " +
                              $"giá trị theo bản in TCVN 10673:2015 — {string.Join("; ", changed)}");
            }
            return t;
        }

        public static void Save(ToleranceTable t)
        {
            SettingsStore.Save(Name, t);
        }
    }
}
