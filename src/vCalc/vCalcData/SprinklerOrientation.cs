/*
 * Sprinkler orientations as fixed integers; an unassigned value reads as Unknown.
 */
namespace vCalcData
{
    public enum SprinklerOrientation
    {
        Unknown = 0,
        Upright = 1,
        Pendent = 2,
        Horizontal = 3,
        SidewallShort = 4,
        SidewallLong = 5,
    }
}
