/*
 * Hands out names that are unique within a caller-owned set. When a name is taken, it appends an
 * increasing counter, and it records whatever it returns.
 */
using System.Collections.Generic;

namespace DraneVik.Plugin.Features.Survey.Logic;

/// <summary>
/// Name suffixing for a unit of file work that reuses one point name for records
/// with different meanings.
/// </summary>
/// <remarks>
/// A field book may reuse a point name across measurement records. Collapsing
/// them under one name splices unrelated records together, so they are kept
/// distinct by appending <c>_&lt;n&gt;</c> on collision, n counting from 2.
/// </remarks>
public static class NameSuffix
{
    /// <summary>
    /// Return <paramref name="name"/> itself when it is free, otherwise
    /// <c>name_2</c>, <c>name_3</c>, ... Taken names are recorded in
    /// <paramref name="taken"/> so a unit keeps the same ledger across its whole run.
    /// </summary>
    public static string Unique(string name, ISet<string> taken)
    {
        string candidate = name;
        int n = 2;
        // Suffixed names already in the set are skipped too: with P and P_2 taken, P yields P_3.
        // Matching follows the set's own comparer, so a case-insensitive set treats p and P as one
        // name.
        while (taken.Contains(candidate))
        {
            candidate = $"{name}_{n}";
            n++;
        }
        taken.Add(candidate);
        return candidate;
    }
}
