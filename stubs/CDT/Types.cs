// Stand-in for the outside triangulation library "CDT" (not served): the value types its callers use.
// Own code, written from the calls in the AutoCAD add-in (OpenPit/Logic/TinBuilder.cs,
// Scene3D/Logic/RingTriangulator.cs).
using System;

namespace CDT;

/// <summary>A point of the plane.</summary>
public readonly struct V2d
{
    public V2d(double x, double y) { X = x; Y = y; }
    public double X { get; }
    public double Y { get; }
}

/// <summary>An undirected edge between two vertex indices; V1 is the smaller index.</summary>
public readonly struct Edge : IEquatable<Edge>
{
    public Edge(int v1, int v2)
    {
        V1 = Math.Min(v1, v2);
        V2 = Math.Max(v1, v2);
    }

    public int V1 { get; }
    public int V2 { get; }

    public bool Equals(Edge other) => V1 == other.V1 && V2 == other.V2;
    public override bool Equals(object obj) => obj is Edge e && Equals(e);
    public override int GetHashCode() => unchecked(V1 * 397 ^ V2);
}

/// <summary>A triangle of three vertex indices in counter-clockwise order.</summary>
public readonly struct Triangle
{
    public Triangle(int v0, int v1, int v2) { V0 = v0; V1 = v1; V2 = v2; }
    public int V0 { get; }
    public int V1 { get; }
    public int V2 { get; }
}

/// <summary>Order in which vertices go in: Auto sorts them along a space-filling curve first.</summary>
public enum VertexInsertionOrder { Auto, AsProvided }

/// <summary>What happens when a constraint edge crosses another: an exception, or a new vertex at the crossing.</summary>
public enum IntersectingConstraintEdges { NotAllowed, TryResolve }
