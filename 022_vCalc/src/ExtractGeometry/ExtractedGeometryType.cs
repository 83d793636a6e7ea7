/*
 * Names the building element kinds that geometry extraction distinguishes.
 */
namespace ExtractGeometry {
    public enum ExtractedGeometryType { WALL, FLOOR, ROOF, CEILING, WINDOW }
}
