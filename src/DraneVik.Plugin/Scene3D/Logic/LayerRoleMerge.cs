/*
 * Overlays a user's role-table edits onto the stored layer-to-role map and returns a new map,
 * never changing the input. Keys compare case-insensitively, so layer names that differ only in
 * case share one entry and a later row overwrites an earlier one.
 */
using System;
using System.Collections.Generic;

namespace DraneVik.Plugin.Features.Scene3D.Logic;

/// <summary>One row of the role table. Immutable: every edit makes a NEW record and a new list, so
/// <c>IReadOnlyList&lt;LayerRoleEdit&gt;.SequenceEqual</c> is a real deep comparison — the property that
/// stops the table from rebuilding on every value change (and from resetting the selection behind the
/// editor the user is typing into). No back-reference to the dialog.</summary>
public sealed record LayerRoleEdit(string Layer, string Role, string Initial, string Suggested, bool Reset = false);

/// <summary>Pure overlay of table edits onto the stored layer→role catalog. Deterministic and total:
/// every input maps to one output, no I/O, no WPF — testable without a toolchain.</summary>
public static class LayerRoleMerge
{
    /// <remarks>
    /// Rows still at the role they were loaded with are skipped unless reset. A role equal to the
    /// suggestion drops the stored entry; any other role is stored.
    /// </remarks>
    public static Dictionary<string, string> Merge(
        IReadOnlyDictionary<string, string> stored, IEnumerable<LayerRoleEdit> rows)
    {
        var result = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (var kv in stored) result[kv.Key] = kv.Value;
        foreach (var row in rows)
        {
            // An unchanged row leaves the stored entry as it was, even when it differs from the
            // suggestion; Reset pushes the row through anyway.
            if (!row.Reset && row.Role == row.Initial) continue;
            // Role comparisons are ordinal and case-sensitive; e.g. Role "Tree" with Suggested
            // "Tree" removes the entry, while "Pole" is stored.
            if (row.Role == row.Suggested) result.Remove(row.Layer);
            else result[row.Layer] = row.Role;
        }
        return result;
    }
}
