// Stand-in for AutoCAD's viewport drawing context (ViewportDraw and its geometry) handed to point
// monitors; the stand-in has no screen, so what is drawn is only counted.
namespace Autodesk.AutoCAD.GraphicsInterface
{
    public class ViewportGeometry
    {
        internal int Drawn { get; private set; }

        public bool WorldLine(Geometry.Point3d startPoint, Geometry.Point3d endPoint) { Drawn++; return true; }
        public bool Polyline(Geometry.Point3dCollection points, Geometry.Vector3d normal, System.IntPtr subEntityMarker) { Drawn++; return true; }
    }

    /// <summary>A font by typeface and style, as a text style names it.</summary>
    public struct FontDescriptor
    {
        public FontDescriptor(string typeFace, bool bold, bool italic, int characterSet, int pitchAndFamily)
        {
            TypeFace = typeFace; Bold = bold; Italic = italic; CharacterSet = characterSet; PitchAndFamily = pitchAndFamily;
        }

        public string TypeFace { get; }
        public bool Bold { get; }
        public bool Italic { get; }
        public int CharacterSet { get; }
        public int PitchAndFamily { get; }
    }

    public class ViewportDraw
    {
        public ViewportGeometry Geometry { get; } = new ViewportGeometry();
    }
}
