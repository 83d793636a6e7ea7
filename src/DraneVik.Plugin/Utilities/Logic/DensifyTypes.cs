/*
 * Holds vertex data and settings for vertex densification, plus the result record; Normalize
 * repairs bad settings in place instead of rejecting them.
 */
using System;
using System.Collections.Generic;

namespace DraneVik.Plugin.Features.Utilities.Logic
{
    public readonly record struct DVertex(
        double X, double Y, double Z, double Bulge = 0,
        double StartWidth = 0, double EndWidth = 0);

    public sealed class DensifySettings
    {
        public DensifyMode Mode { get; set; }
        public double Distance { get; set; } = 5;      // đơn vị bản vẽ
        public int Count { get; set; } = 10;           // đoạn

        /// <summary>Giá trị sai/rỗng quay về mặc định thay vì báo lỗi.</summary>
        public void Normalize()
        {
            // !(x > 0) catches zero, negatives and NaN, infinity is caught separately, and both
            // reset to 5.
            if (!(Distance > 0) || double.IsInfinity(Distance)) Distance = 5;
            if (Count < 1 || Count > 10000) Count = 10;
            // An enum value cast from an undefined number falls back to Distance.
            if (!Enum.IsDefined(typeof(DensifyMode), Mode)) Mode = DensifyMode.Distance;
        }
    }

    public sealed record DensifyResult(List<DVertex> Vertices, int Added, bool Capped);
}
