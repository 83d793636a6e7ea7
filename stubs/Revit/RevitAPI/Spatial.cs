// Stand-in for Revit's levels, rooms and MEP spaces: a level is a height; a room or space is a
// box on its level (from min to max), which is what the point tests look at.
using System.Collections.Generic;

namespace Autodesk.Revit.DB
{
    public class Level : Element
    {
        internal Level(Document document, string name, double elevation) : base(document, BuiltInCategory.OST_Levels)
        {
            Name = name;
            Elevation = elevation;
        }

        public double Elevation { get; set; }

        /// <summary>The height above the project's origin; the stand-in's project base point is at zero.</summary>
        public double ProjectElevation => Elevation;
    }

    /// <summary>A room or space: a box standing on a level.</summary>
    public abstract class SpatialElement : Element
    {
        internal SpatialElement(Document document, BuiltInCategory category, string name, ElementId levelId, XYZ min, XYZ max) : base(document, category)
        {
            Name = name;
            LevelId = levelId;
            Min = min;
            Max = max;
            Location = new LocationPoint(new XYZ((min.X + max.X) / 2, (min.Y + max.Y) / 2, min.Z));
        }

        internal XYZ Min { get; }
        internal XYZ Max { get; }
        public Level Level => Document.GetElement(LevelId) as Level;
        public double Area => (Max.X - Min.X) * (Max.Y - Min.Y);

        internal bool Contains(XYZ point) =>
            point.X >= Min.X && point.X <= Max.X && point.Y >= Min.Y && point.Y <= Max.Y && point.Z >= Min.Z && point.Z <= Max.Z;

        internal override IEnumerable<XYZ> PointsForBounds()
        {
            yield return Min;
            yield return Max;
        }
    }
}

namespace Autodesk.Revit.DB.Architecture
{
    public class Room : SpatialElement
    {
        internal Room(Document document, string name, ElementId levelId, XYZ min, XYZ max) : base(document, BuiltInCategory.OST_Rooms, name, levelId, min, max) { }

        public bool IsPointInRoom(XYZ point) => Contains(point);
    }
}

namespace Autodesk.Revit.DB.Mechanical
{
    public class Space : SpatialElement
    {
        internal Space(Document document, string name, ElementId levelId, XYZ min, XYZ max) : base(document, BuiltInCategory.OST_MEPSpaces, name, levelId, min, max) { }

        public bool IsPointInSpace(XYZ point) => Contains(point);
    }
}
