using System;
using System.Linq;

namespace DraneVik.Plugin.Features.Survey.Logic;

/// <summary>Splits a line into trimmed fields.</summary>
public static class TextSplit
{
    public static string[] SplitTrim(string text, char separator, bool removeEmpty = false) =>
        SplitTrim(text, new[] { separator }, removeEmpty);

    public static string[] SplitTrim(string text, params char[] separators) => SplitTrim(text, separators, false);

    /// <summary>The fields between the separators, trimmed; empty fields are dropped when asked.</summary>
    public static string[] SplitTrim(string text, char[] separators, bool removeEmpty)
    {
        var parts = (text ?? "").Split(separators).Select(s => s.Trim());
        return (removeEmpty ? parts.Where(s => s.Length > 0) : parts).ToArray();
    }
}
