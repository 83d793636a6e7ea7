// Stand-in for AutoCAD's TransientManager: temporary graphics drawn over the drawing. The stand-in
// keeps the list of what is shown, so it can be counted; nothing is drawn.
using System.Collections.Generic;
using Autodesk.AutoCAD.Geometry;

namespace Autodesk.AutoCAD.GraphicsInterface
{
    public enum TransientDrawingMode { DirectShortTerm, Highlight, DirectTopmost, Main, Sprite, Contrast, All }

    public class TransientManager
    {
        private readonly List<Drawable> _shown = new List<Drawable>();

        public static TransientManager CurrentTransientManager { get; } = new TransientManager();

        internal int Count => _shown.Count;

        public bool AddTransient(Drawable drawable, TransientDrawingMode mode, int subDrawingMode, IntegerCollection viewportNumbers)
        {
            _shown.Add(drawable);
            return true;
        }

        public bool EraseTransient(Drawable drawable, IntegerCollection viewportNumbers) => _shown.Remove(drawable);

        public void EraseTransients(TransientDrawingMode mode, int subDrawingMode, IntegerCollection viewportNumbers) => _shown.Clear();

        public void UpdateTransient(Drawable drawable, IntegerCollection viewportNumbers) { }
    }
}
