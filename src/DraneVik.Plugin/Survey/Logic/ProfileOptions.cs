/*
 * Holds the settings of a profile cut: corridor width, pairing and merge tolerances, renumbering,
 * the half-width cap and the surveyed design grades, each with its default set here.
 */
using System.Collections.Generic;

namespace DraneVik.Plugin.Features.Survey.Logic;

/// <summary>Protocol inventory — task :INWASZE (PARAMETER-DEFINE): PAIRTOL,MERGETOL,DECIMALPOINT,CORRIDOR.</summary>
public sealed class ProfileOptions
{
    /// <summary>
    /// Null means no design start was given.
    /// </summary>
    public double? DesignStart { get; set; }
    public double Corridor { get; set; } = 5.0;
    public double PairTol { get; set; } = 3.0;
    public double MergeTol { get; set; } = 1.0;
    /// <summary>
    /// Traverse() renumbers the remaining points — memory p. 14.28, TRAVERSE RENUMBER.
    /// The rule: a marker at the start belongs to the profile (STATION=00).
    /// </summary>
    public bool Renumber { get; set; } = true;
    /// <summary>Hard cap on the tower's reach to either side of the axis, metres.</summary>
    public double MaxHalfWidth { get; set; } = 8.0;
    /// <summary>TR_PROFILE.DESGRA — grade asked of the section, as the surveyor fixed it.</summary>
    public List<(double Chain, double Grade)> DesignGrades { get; set; } = new();
}
