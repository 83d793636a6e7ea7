/*
 * What a duplicate search found: the objects to erase (id and kind), how many objects were
 * compared, the objects of kinds not compared (counted per kind) and the objects left alone on
 * locked layers.
 */
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.DatabaseServices;

namespace DraneVik.Plugin.Features.Utilities;

public sealed record DuplicateFind(List<(ObjectId, string)> ToDelete, int Checked, Dictionary<string, int> Skipped, int Locked)
{
    public int Unchecked => Skipped.Values.Sum();

    /// <summary>"kind × n" for the objects to erase, by kind.</summary>
    public string KindSummary() => Summary(ToDelete.GroupBy(d => d.Item2).Select(g => (g.Key, g.Count())));

    /// <summary>"kind × n" for the objects of kinds not compared.</summary>
    public string UncheckedSummary() => Summary(Skipped.Select(kv => (kv.Key, kv.Value)));

    private static string Summary(IEnumerable<(string Kind, int Count)> parts) =>
        string.Join(", ", parts.OrderByDescending(p => p.Count).Select(p => p.Kind + " × " + p.Count));
}
