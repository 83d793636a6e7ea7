// Stand-in for HelixToolkit.Geometry: the vertex, index and colour lists of a mesh, and the mesh
// builder: triangles, tubes along a path (rings of thetaDiv points around each path point, joined
// by triangles, with optional end caps), and pipes, cylinders, cones and spheres (rings of thetaDiv
// points around an axis, one ring for each point of the shape's outline, joined by triangles).
// Normals and texture coordinates are not made: nothing is lit or drawn here.
using System;
using System.Collections.Generic;
using System.Numerics;
using HelixToolkit.Maths;
using HelixToolkit.Wpf.SharpDX;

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
        public MeshBuilder() { }

        public MeshBuilder(bool generateNormals, bool generateTextureCoordinates, bool tangentSpace) { }

        public Vector3Collection Positions { get; } = new Vector3Collection();
        public IntCollection TriangleIndices { get; } = new IntCollection();

        public MeshGeometry3D ToMesh() => new MeshGeometry3D { Positions = Positions, TriangleIndices = TriangleIndices };

        public void AddTriangle(Vector3 p0, Vector3 p1, Vector3 p2)
        {
            TriangleIndices.AddRange(new[] { Positions.Count, Positions.Count + 1, Positions.Count + 2 });
            Positions.AddRange(new[] { p0, p1, p2 });
        }

        /// <summary>A pipe from point1 to point2: outer wall, ends, and the inner wall where innerDiameter is above 0.</summary>
        public void AddPipe(Vector3 point1, Vector3 point2, float innerDiameter, float diameter, int thetaDiv)
        {
            float inner = innerDiameter / 2, outer = diameter / 2;
            Revolve(point1, point2, inner > 0
                ? new[] { (0f, inner), (0f, outer), (1f, outer), (1f, inner), (0f, inner) }
                : new[] { (0f, 0f), (0f, outer), (1f, outer), (1f, 0f) }, thetaDiv);
        }

        public void AddCylinder(Vector3 p1, Vector3 p2, float diameter, int thetaDiv) => AddPipe(p1, p2, 0, diameter, thetaDiv);

        /// <summary>A cone (or frustum) of the given height from origin along direction.</summary>
        public void AddCone(Vector3 origin, Vector3 direction, float baseRadius, float topRadius, float height, bool baseCap, bool topCap, int thetaDiv)
        {
            var outline = new List<(float, float)>();
            if (baseCap) outline.Add((0, 0));
            outline.Add((0, baseRadius));
            outline.Add((1, topRadius));
            if (topCap) outline.Add((1, 0));
            Revolve(origin, origin + Vector3.Normalize(direction) * height, outline.ToArray(), thetaDiv);
        }

        /// <summary>A cone from a base circle at origin to the apex.</summary>
        public void AddCone(Vector3 origin, Vector3 apex, float baseRadius, bool baseCap, int thetaDiv) =>
            AddCone(origin, apex - origin, baseRadius, 0, Vector3.Distance(origin, apex), baseCap, false, thetaDiv);

        /// <summary>A sphere: phiDiv + 1 rings from pole to pole, around the Z axis through the centre.</summary>
        public void AddSphere(Vector3 center, float radius, int thetaDiv, int phiDiv)
        {
            var outline = new (float, float)[phiDiv + 1];
            for (int i = 0; i <= phiDiv; i++)
            {
                double phi = Math.PI * i / phiDiv;
                outline[i] = ((float)(1 - Math.Cos(phi)) / 2, (float)(Math.Sin(phi) * radius));
            }
            Revolve(center - radius * Vector3.UnitZ, center + radius * Vector3.UnitZ, outline, thetaDiv);
        }

        /// <summary>
        /// Turns an outline around the axis from start to end: each outline point (a fraction of
        /// the axis, a radius) gives a ring, and each two rings are joined by triangles that face
        /// outwards. A ring of radius 0 is one point, joined by a fan.
        /// </summary>
        private void Revolve(Vector3 start, Vector3 end, (float At, float Radius)[] outline, int thetaDiv)
        {
            Vector3 axis = end - start;
            if (axis.LengthSquared() == 0 || thetaDiv < 3) return;
            Vector3 dir = Vector3.Normalize(axis);
            Vector3 side = Math.Abs(dir.Z) < 0.9f ? Vector3.UnitZ : Vector3.UnitX;
            Vector3 u = Vector3.Normalize(Vector3.Cross(dir, side)), v = Vector3.Cross(dir, u);
            var rings = new int[outline.Length];
            for (int i = 0; i < outline.Length; i++)
            {
                rings[i] = Positions.Count;
                Vector3 centre = start + outline[i].At * axis;
                if (outline[i].Radius == 0) { Positions.Add(centre); continue; }
                for (int k = 0; k < thetaDiv; k++)
                {
                    double t = 2 * Math.PI * k / thetaDiv;
                    Positions.Add(centre + (float)(Math.Cos(t) * outline[i].Radius) * u + (float)(Math.Sin(t) * outline[i].Radius) * v);
                }
            }
            for (int i = 0; i + 1 < outline.Length; i++)
                for (int k = 0; k < thetaDiv; k++)
                {
                    int next = (k + 1) % thetaDiv;
                    bool pointHere = outline[i].Radius == 0, pointNext = outline[i + 1].Radius == 0;
                    int a = rings[i] + (pointHere ? 0 : k), b = rings[i] + (pointHere ? 0 : next);
                    int c = rings[i + 1] + (pointNext ? 0 : k), d = rings[i + 1] + (pointNext ? 0 : next);
                    if (!pointHere) TriangleIndices.AddRange(new[] { a, b, c });
                    if (!pointNext) TriangleIndices.AddRange(new[] { b, d, c });
                }
        }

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
