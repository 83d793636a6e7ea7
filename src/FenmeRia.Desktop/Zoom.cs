namespace FenmeRia
{
    /// <summary>
    /// Desktop stub for Zoom — view handling does nothing on desktop.
    /// </summary>
    public static class Zoom
    {
        /// <summary>
        /// Saving and restoring are both no-ops; nothing is kept between calls.
        /// </summary>
        public static void saveCurrentView(object doc, object uidoc, ZoomInfo zi = null) { }
        public static void restoreCurrentView(object doc, object uidoc, ZoomInfo zi = null) { }
        /// <summary>
        /// Returns null, so callers must guard before passing the result back in.
        /// </summary>
        public static ZoomInfo highlightElement(object doc, object uidoc, long id, ZoomInfo zi = null) { return null; }

        public class ZoomInfo { }
    }
}
