/*
 * Builds symmetric cross-section outlines centred on X = 0 with the base at Y = 0. The result is
 * an open polyline running left to right from one base corner to the other. Rectangle and
 * trapezoid need four vertices. The arch samples an elliptical crown above vertical walls.
 * TotalHeight gives the overall height of the chosen shape.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace DraneVik.Plugin.Features.Survey.Logic {
    /// <summary>Mặt cắt thiết kế: hộp/thang/vòm, đối xứng qua tim.
    /// Tung độ tất cả đỉnh ≥ 0 (0 = đáy).</summary>
    public sealed record DesignProfile
    {
        public ProfileShape Shape { get; init; }
        public double Width { get; init; } = 4.5;      // đáy
        public double Height { get; init; } = 1.8;     // cao tường
        public double TopWidth { get; init; } = 3.5;   // đỉnh
        public double Rise { get; init; } = 1.5;       // vòm

        /// <summary>Đường bao, tung độ ≥ 0 (0 = đáy). Vòm: tâm (0, Height), bán trục ngang
        /// Width/2, bán trục đứng Rise.</summary>
        public List<(double X, double Y)> Outline()
        {
            double hw = Width / 2;
            switch (Shape)
            {
                case ProfileShape.Rectangle:
                    return new() { (-hw, 0), (-hw, Height), (hw, Height), (hw, 0) };
                case ProfileShape.Trapezoid:
                    return new() { (-hw, 0), (-TopWidth / 2, Height), (TopWidth / 2, Height), (hw, 0) };
                default:
                    // Shapes other than Rectangle and Trapezoid fall to this branch. The 37
                    // samples step 5 degrees from π to 0. This runs from (-hw, Height) over the
                    // crown at (0, Height + Rise) to (hw, Height), and the base corners bracket
                    // the samples.
                    return new List<(double X, double Y)> { (-hw, 0) }
                        .Concat(Enumerable.Range(0, 37).Select(i =>
                        {
                            double a = Math.PI - i * Math.PI / 36;
                            return (hw * Math.Cos(a), Height + Rise * Math.Sin(a));
                        }))
                        .Append((hw, 0)).ToList();
            }
        }

        /// <summary>
        /// With the defaults, an arch reaches 1.8 + 1.5 = 3.3 and the other shapes reach 1.8.
        /// </summary>
        public double TotalHeight => Shape == ProfileShape.Arch ? Height + Rise : Height;
    }
}
