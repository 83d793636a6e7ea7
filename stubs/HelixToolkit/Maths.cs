// Stand-in for HelixToolkit.Maths: the colour value of the scene (red, green, blue, alpha as 0..1)
// and the sphere that bounds a geometry (its centre).
using System.Numerics;

namespace HelixToolkit.Maths
{
    public struct Color4
    {
        public Color4(float red, float green, float blue, float alpha) { Red = red; Green = green; Blue = blue; Alpha = alpha; }

        public float Red { get; set; }
        public float Green { get; set; }
        public float Blue { get; set; }
        public float Alpha { get; set; }
    }

    public struct BoundingSphere
    {
        public Vector3 Center { get; set; }
    }
}
