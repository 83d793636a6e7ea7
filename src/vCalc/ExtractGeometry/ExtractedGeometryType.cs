/*
 * Geometry kinds as fixed integers; an unassigned value reads as WALL.
 */
namespace ExtractGeometry
{
    public enum ExtractedGeometryType
    {
        WALL = 0,
        FLOOR = 1,
        ROOF = 2,
        CEILING = 3,
        WINDOW = 4,
    }
}
