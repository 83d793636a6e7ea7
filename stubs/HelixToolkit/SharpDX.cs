// Stand-in for HelixToolkit.SharpDX: effects manager, camera rotation modes, hit results, scene
// nodes, the builder-to-mesh converter and the line builder (the grid of lines in a plane).
using System;
using System.Numerics;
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

    public class SceneNode { }

    /// <summary>A scene read from a model file: its root node.</summary>
    public class HelixToolkitScene
    {
        public SceneNode Root { get; set; }
    }

    public static class Converter
    {
        public static MeshGeometry3D ToMeshGeometry3D(this MeshBuilder builder) => builder.ToMesh();
    }

    public static class LineBuilder
    {
        /// <summary>
        /// The lines of a square grid with unit spacing, from minimum to maximum along both axes of
        /// the plane whose normal is given (for the normal Z: the XY plane, lines along X and Y).
        /// </summary>
        public static LineGeometry3D GenerateGrid(Vector3 plane, int minimum, int maximum)
        {
            Vector3 normal = Vector3.Normalize(plane);
            Vector3 u = Math.Abs(normal.X) < 0.9f ? Vector3.Normalize(Vector3.UnitX - normal * normal.X) : Vector3.Normalize(Vector3.UnitY - normal * normal.Y);
            Vector3 v = Vector3.Cross(normal, u);
            var grid = new LineGeometry3D { Positions = new Vector3Collection(), Indices = new IntCollection() };
            for (int i = minimum; i <= maximum; i++)
            {
                AddLine(grid, minimum * u + i * v, maximum * u + i * v);
                AddLine(grid, i * u + minimum * v, i * u + maximum * v);
            }
            return grid;
        }

        private static void AddLine(LineGeometry3D lines, Vector3 start, Vector3 end)
        {
            lines.Indices.Add(lines.Positions.Count);
            lines.Positions.Add(start);
            lines.Indices.Add(lines.Positions.Count);
            lines.Positions.Add(end);
        }
    }
}

namespace HelixToolkit.SharpDX.Assimp
{
    /// <summary>
    /// The model file importer (FBX and other formats through the native Assimp library). No
    /// importer stands behind it here: loading a file throws NotSupportedException.
    /// </summary>
    public class Importer : IDisposable
    {
        public ImporterConfiguration Configuration { get; } = new ImporterConfiguration();

        public HelixToolkitScene Load(string path) =>
            throw new NotSupportedException("No 3D model importer is available here: " + path + " can't be read.");

        public void Dispose() { }
    }

    public class ImporterConfiguration
    {
        public float GlobalScale { get; set; } = 1;
        public float SkeletonSizeScale { get; set; } = 1;
    }
}
