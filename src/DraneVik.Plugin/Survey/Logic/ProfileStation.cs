/*
 * Holds what a longitudinal profile produces: one ProfileStation per measured station, with its
 * chainage, position, floor, roof, grade and widths. Alongside these it keeps named marks,
 * per-station issues, the count of floor points rejected outside the corridor and the plan axis.
 * Nullable elevations and widths stay null where nothing was found for that station. ProfileResult
 * derives its length and mean floor slope from the first and last stations, so the list should be
 * kept in chainage order.
 */
using System.Collections.Generic;
using System.Linq;

namespace DraneVik.Plugin.Features.Survey.Logic;

/// <summary>
/// One vertical measurement per station — basic parameters per memory
/// p. 14.6: horizontal position S (position per the P7 address of the topocube3:
/// S=Total with Chain fixed to zero at the start of the section), CHAIN
/// (R=Chain, the station's chainage along the axis), STEP (step from the previous one),
/// FLOOR, ROOF, GRADE (design elevation standard), WIDTH=M (width from the axis),
/// NAME (station name, e.g. I5), FLOOR%, ROOF%, CHR=, NOTE.
/// </summary>
public sealed class ProfileStation
{
    /// <summary>Horizontal position along the axis — TR_PROFILE.PUNTO, in metres.</summary>
    public double S { get; set; }
    /// <summary>R=Chain.</summary>
    public double Chain { get; set; }
    /// <summary>STEP — backward difference, 0 at the start of the section.</summary>
    public double Step { get; set; }
    /// <summary>E=, N= of the station — TR_PROFILE.ESTE/NORTE.</summary>
    public double E { get; set; }
    public double N { get; set; }
    /// <summary>Floor — TR_PROFILE.CIMA; null where nothing was found.</summary>
    public double? Floor { get; set; }
    /// <summary>Roof — TR_PROFILE.TECHO.</summary>
    public double? Roof { get; set; }
    /// <summary>
    /// Elevation of the axis at the station — TR_PROFILE.ALTURA, what draws the axis
    /// line.
    /// </summary>
    public double? Grade { get; set; }
    /// <summary>WIDTH=M — average width from the axis within the corridor.</summary>
    public double? Width { get; set; }
    /// <summary>
    /// Width per side, in metres from the axis.
    /// </summary>
    public double? WidthLeft { get; set; }
    /// <summary>
    /// Pairs with WidthLeft; either side may be null on its own.
    /// </summary>
    public double? WidthRight { get; set; }
    /// <summary>FLOOR%/ROOF%/GRADE D= — design surface from the center line's gradient.</summary>
    public double? Design { get; set; }
    /// <summary>CHR= of the ceiling: chainage of the last gutter overload in the corridor.</summary>
    public double? RoofChain { get; set; }
    /// <summary>PROFILE HEIGHT=TOP-FLOOR: the height of the rock extrusion.</summary>
    public double? Height { get; set; }
    /// <summary>NAME/FLOORNAME/ROOFNAME, the station's note; earlier PROFILE-STATION.</summary>
    public string Name { get; set; } = "";
    public string FloorName { get; set; } = "";
    public string RoofName { get; set; } = "";
    /// <summary>Station's note — task52.mac escape CURRENT_NOTE..</summary>
    public string Note { get; set; } = "";
}

/// <summary>
/// Station description — a named mark at a chainage and elevation of the profile.
/// </summary>
public sealed record ProfileMark(string Name, double Chain, double H);

/// <summary>Problem with the item, not with the whole file (RESULT.SUCCESS, memory p. 12.27).</summary>
public sealed record ProfileIssue(string Station, string Message, string Clause);

/// <summary>Wynik profilu podłużnego (Inwentaryzacja p. 14).</summary>
public sealed class ProfileResult
{
    public List<ProfileStation> Stations { get; } = new();
    /// <summary>P6 NAME=..FRAME=FIXED L1PL=0 L2PL=0.</summary>
    public List<ProfileMark> Marks { get; } = new();
    /// <summary>SUCCESS FALSE — what was still registered, and under which clause of the task.</summary>
    public List<ProfileIssue> Issues { get; } = new();
    /// <summary>
    /// Floor points rejected as lying off the driven corridor — counted, because
    /// a floor taken whole from the drawing file can cover a site the road never reaches.
    /// A number here is that decision made visible.
    /// </summary>
    public int OutOfCorridor { get; set; }
    /// <summary>The axis the profile was cut from, as points — for plotting it in the plan.</summary>
    public List<(double E, double N)> Axis { get; set; } = new();
    /// <summary>
    /// Length is the last station's Chain, not the axis length, and 0 when there are no stations.
    /// </summary>
    public double Length => Stations.Count == 0 ? 0 : Stations[^1].Chain;
    /// <summary>Average gradient angle of the floor, in degrees — arctan of Δfloor/length.</summary>
    public double MeanSlopeDeg
    {
        get
        {
            // Only stations with a floor count; of these just the first and last are used, so
            // intermediate floors do not change the result.
            var floor = Stations.Where(s => s.Floor != null).ToList();
            // Fewer than two floors, or a chainage span under 1e-6, returns 0 and avoids dividing
            // by zero.
            if (floor.Count < 2 || floor[^1].Chain - floor[0].Chain < 1e-6) return 0;
            // The absolute rise makes the angle unsigned; e.g. floor 100 at chain 0 and 110 at
            // chain 100 gives atan(0.1), about 5.71 degrees.
            return System.Math.Atan(System.Math.Abs(floor[^1].Floor!.Value - floor[0].Floor!.Value)
                                    / (floor[^1].Chain - floor[0].Chain)) * 180.0 / System.Math.PI;
        }
    }
}
