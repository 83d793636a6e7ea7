// Stand-in for HelixToolkit.SharpDX: effects manager, camera rotation modes, hit results and the
// builder-to-mesh converter.
using HelixToolkit.Geometry;
using HelixToolkit.Wpf.SharpDX;

namespace HelixToolkit.SharpDX
{
    public enum CameraRotationMode { Turntable, Turnball, Trackball }

    public class DefaultEffectsManager { }

    public class HitTestResult
    {
        public object ModelHit { get; set; }
        public double Distance { get; set; }
    }

    public static class Converter
    {
        public static MeshGeometry3D ToMeshGeometry3D(MeshBuilder builder) =>
            new MeshGeometry3D { Positions = builder.Positions, TriangleIndices = builder.TriangleIndices };
    }
}
