/*
 * How the axis of a drift long profile is taken: from the points automatically, as a straight line, or along a polyline.
 */
namespace DraneVik.Plugin.Features.Survey;

public enum AxisMode
{
    Auto,
    Polyline,
    Straight
}
