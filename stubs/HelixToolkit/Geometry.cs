// Stand-in for HelixToolkit.Geometry: the vertex, index and colour lists of a mesh, and the mesh
// builder (tubes along a path: rings of thetaDiv points around each path point, joined by
// triangles, with optional end caps).
using System;
using System.Collections.Generic;
using System.Numerics;
using HelixToolkit.Maths;

namespace HelixToolkit.Geometry
{
    public class Vector3Collection : List<Vector3>
    {
        public Vector3Collection() { }
        public Vector3Collection(int capacity) : base(capacity) { }
    }

    public class IntCollection : List<int>
    {
        public IntCollection() { }
        public IntCollection(int capacity) : base(capacity) { }
    }

    public class Color4Collection : List<Color4>
    {
        public Color4Collection() { }
        public Color4Collection(int capacity) : base(capacity) { }
    }

    public class MeshBuilder
    {
        public Vector3Collection Positions { get; } = new Vector3Collection();
        public IntCollection TriangleIndices { get; } = new IntCollection();

        public void AddTube(IList<Vector3> path, float diameter, int thetaDiv, bool isTubeClosed, bool frontCap = false, bool backCap = false)
        {
            if (path.Count < 2 || thetaDiv < 3) return;
            int first = Positions.Count;
            for (int i = 0; i < path.Count; i++)
            {
                Vector3 dir = Vector3.Normalize(path[Math.Min(i + 1, path.Count - 1)] - path[Math.Max(i - 1, 0)]);
                Vector3 side = Math.Abs(dir.Z) < 0.9f ? Vector3.UnitZ : Vector3.UnitX;
                Vector3 u = Vector3.Normalize(Vector3.Cross(dir, side)), v = Vector3.Cross(dir, u);
                for (int k = 0; k < thetaDiv; k++)
                {
                    double t = 2 * Math.PI * k / thetaDiv;
                    Positions.Add(path[i] + (float)(Math.Cos(t) * diameter / 2) * u + (float)(Math.Sin(t) * diameter / 2) * v);
                }
            }
            int rings = isTubeClosed ? path.Count : path.Count - 1;
            for (int i = 0; i < rings; i++)
                for (int k = 0; k < thetaDiv; k++)
                {
                    int a = first + i * thetaDiv + k, b = first + i * thetaDiv + (k + 1) % thetaDiv;
                    int c = first + (i + 1) % path.Count * thetaDiv + k, d = first + (i + 1) % path.Count * thetaDiv + (k + 1) % thetaDiv;
                    TriangleIndices.AddRange(new[] { a, c, b, b, c, d });
                }
            if (frontCap) Cap(path[0], first, true, thetaDiv);
            if (backCap) Cap(path[path.Count - 1], first + (path.Count - 1) * thetaDiv, false, thetaDiv);
        }

        private void Cap(Vector3 centre, int ring, bool reverse, int thetaDiv)
        {
            int c = Positions.Count;
            Positions.Add(centre);
            for (int k = 0; k < thetaDiv; k++)
            {
                int a = ring + k, b = ring + (k + 1) % thetaDiv;
                TriangleIndices.AddRange(reverse ? new[] { c, b, a } : new[] { c, a, b });
            }
        }
    }
}
