/*
 * The working copy of a print profile: edits not yet saved are remembered per profile in the
 * printing settings, so switching profiles (or restarting) keeps them until Save or Revert.
 */
using System.Collections.Generic;
using System.Text.Json;

namespace DraneVik.Plugin.Features.Printing.Logic;

public static class ProfileWorkingCopy
{
    /// <summary>Every setting equal; the names are not compared.</summary>
    public static bool SameSettings(PrintProfile a, PrintProfile b)
    {
        PrintProfile x = a.Clone(), y = b.Clone();
        x.Name = y.Name = "";
        return JsonSerializer.Serialize(x) == JsonSerializer.Serialize(y);
    }

    /// <summary>The remembered edits of <paramref name="saved"/> if any, else a copy of it.</summary>
    public static PrintProfile Restore(PrintProfile saved, IReadOnlyDictionary<string, PrintProfile>? overrides)
    {
        PrintProfile copy = overrides != null && overrides.TryGetValue(saved.Name, out var edited) && edited != null
            ? edited.Clone()
            : saved.Clone();
        copy.Name = saved.Name;
        return copy;
    }

    /// <summary>Keeps the edits of the selected profile, or drops them when there are none; true while edited.</summary>
    public static bool Remember(IDictionary<string, PrintProfile> overrides, PrintProfile selected, PrintProfile editing)
    {
        if (SameSettings(editing, selected))
        {
            overrides.Remove(selected.Name);
            return false;
        }
        overrides[selected.Name] = editing.Clone();
        return true;
    }
}
