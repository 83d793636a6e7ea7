/*
 * Chooses storage keys for named surfaces from key/name entries, comparing keys
 * case-insensitively. ForSave and ForDelete both resolve a name through Find and fall back to
 * safeKey for names not yet stored.
 */
using System;
using System.Collections.Generic;

namespace DraneVik.Plugin.Features.OpenPit.Logic
{
    public static class SurfaceStoreKey
    {
        public readonly record struct Entry(string Key, string Name);

        public sealed record SavePlan(string Key, string EraseKey, string Conflict);

        public static SavePlan ForSave(IReadOnlyList<Entry> entries, string name,
            string? oldName, Func<string, string> safeKey)
        {
            string? oldKey = null;
            // On a rename, the old key becomes EraseKey, unless it equals the new key ignoring
            // case, so a save never erases the record it writes.
            if (oldName != null && oldName != name) oldKey = Find(entries, oldName);
            string key = Find(entries, name) ?? safeKey(name);
            // Another named entry already on this key, other than the one being renamed, is
            // reported as Conflict.
            foreach (Entry e in entries)
                if (SameKey(e.Key, key) && e.Name != null && e.Name != name && e.Name != oldName)
                    return new SavePlan(key, null, e.Name);
            return new SavePlan(key,
                oldKey != null && SameKey(oldKey, key) ? null : oldKey, null);
        }

        public static string? ForDelete(IReadOnlyList<Entry> entries, string name,
            Func<string, string> safeKey)
        {
            string? exact = Find(entries, name);
            if (exact != null) return exact;
            string safe = safeKey(name);
            // Entries with no name are matched by the raw name first, then by its safe form.
            foreach (string key in new[] { name, safe })
                foreach (Entry e in entries)
                    if (SameKey(e.Key, key) && e.Name == null) return key;
            return null;
        }

        public static bool SameKey(string a, string b)
            => string.Equals(a, b, StringComparison.OrdinalIgnoreCase);

        public static string? Find(IReadOnlyList<Entry> entries, string name)
        {
            string? match = null;
            foreach (Entry entry in entries)
            {
                if (entry.Name != name) continue;
                if (entry.Key == name) return entry.Key;
                match ??= entry.Key;
            }
            return match;
        }
    }
}
