/*
 * Holds the per-drawing settings of the 3D borehole dialog; Holes lists the ticked names and is
 * used only when AllHoles is false.
 */
using System.Collections.Generic;

namespace DraneVik.Plugin.Features.Geology.Model3D
{
    /// <summary>Tham số vẽ lỗ khoan 3D — hộp thoại, lưu trong bản vẽ.</summary>
    public sealed class Bore3DStyle
    {
        public double Radius { get; set; }
        public double TextHeight { get; set; } = 2.0;
        public bool SeamNames { get; set; } = true;
        public bool AllHoles { get; set; } = true;
        public List<string> Holes { get; set; } = new();
    }
}
