/*
 * Holds a room's length, width and height as settable doubles, set by the three-argument
 * constructor or left at zero by the empty one.
 */
using System.Data.SQLite;
using Autodesk.Revit.DB;

namespace xDesignManagerData
{
    public class RoomValues
    {
        public double Length { get; set; }
        public double Width { get; set; }
        public double Height { get; set; }
        public RoomValues(double length, double width, double height)
        {
            Length = length;
            Width = width;
            Height = height;
        }
        public RoomValues()
        {

        }
    }
}
