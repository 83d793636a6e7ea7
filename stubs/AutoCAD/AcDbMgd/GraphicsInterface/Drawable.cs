// Stand-in for AutoCAD's Autodesk.AutoCAD.GraphicsInterface.Drawable: what the host can draw.
using Autodesk.AutoCAD.Runtime;

namespace Autodesk.AutoCAD.GraphicsInterface
{
    public abstract class Drawable : RXObject
    {
        public virtual bool IsPersistent => false;
    }
}
