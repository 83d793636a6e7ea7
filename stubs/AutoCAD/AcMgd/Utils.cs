// Stand-in for AutoCAD's Autodesk.AutoCAD.Internal.Utils: host helpers outside the published API.
namespace Autodesk.AutoCAD.Internal
{
    public static class Utils
    {
        /// <summary>Moves keyboard focus to the drawing; the stand-in has no window to focus.</summary>
        public static void SetFocusToDwgView() { }

        /// <summary>Pushes pending graphics to the screen; the stand-in has none.</summary>
        public static void FlushGraphics() { }
    }
}
