/*
 * Holds a surveyed point and the regex rules that sort point names into floor, roof and other
 * roles. Match applies one pattern to a trimmed name, ignoring case, and turns an empty or invalid
 * pattern into no match instead of an exception.
 */
using System;
using System.Text.RegularExpressions;

namespace DraneVik.Plugin.Features.Survey.Logic;

/// <summary>Surveyed point — elevation, planar coordinates, name, and CAD layer.</summary>
public sealed class ProfilePoint
{
    /// <summary>TR_POINT.NEV — elevation of the point's lower edge.</summary>
    public double H { get; set; }
    /// <summary>TR_POINT.NORTE/ESTE, in plot units.</summary>
    public double E { get; set; }
    public double N { get; set; }
    /// <summary>TR_POINT.DESCPT — point name, e.g. "5N", "12L", "BT3".</summary>
    public string Name { get; set; } = "";
    /// <summary>TR_POINT.OBKOD — CAD layer name, the point's source.</summary>
    public string Source { get; set; } = "";
    /// <summary>Role determined from Name/Source — filled in by the caller, not by Cut.</summary>
    public PointRole Role { get; set; }
    public bool RoleSet { get; set; }

    public ProfilePoint() { }
}

/// <summary>
/// Rules for classifying points into profile roles, ordered by priority.
/// ROUTINE ordering is not binding: what is "roof" or "other" depends on what the file
/// defines, so the patterns are settings, not fixed labels.
///
/// <see cref="Match"/> on special characters: patterns may be broken — an invalid
/// pattern matches nothing instead of throwing.
/// </summary>
public sealed class RoleRules
{
    /// <summary>Regex working on the point name — the whole, trimmed.</summary>
    public string FloorPattern { get; set; } = @"^\d+N$";
    public string RoofPattern { get; set; } = @"^\d+L$";
    public string OtherPattern { get; set; } = @"^(BT|R|I)\d*$";

    public static bool Match(string pattern, string name)
    {
        // name must not be null, because it is trimmed before matching; a regex parse error is an
        // ArgumentException and is caught below.
        if (string.IsNullOrWhiteSpace(pattern)) return false;
        try { return Regex.IsMatch(name.Trim(), pattern, RegexOptions.IgnoreCase); }
        catch (ArgumentException) { return false; }
    }

    /// <summary>
    /// "Excess": the roof line must lie above the floor surface, within the profile.
    /// </summary>
    public double RoofGap { get; set; } = 1.0;
    public double RoofSearch { get; set; } = 6.0;
    /// <summary>
    /// Not connect DEP -> DEP: the number of DEPs must be paired, not to
    /// eg. the first with the third. Assume a shared digit with REFEREN; if a
    /// file marks a different ceiling number with a surface number, set this
    /// to false.
    /// </summary>
    public bool PairNumbers { get; set; } = true;
}
