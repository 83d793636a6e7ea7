using System.Collections.Generic;

namespace DraneVik.Plugin.Features.Scene3D.Logic
{
    /// <summary>Vùng phủ theo đa giác: vật liệu thay thế, độ ưu tiên và cao độ phẳng hóa tùy chọn.</summary>
    public sealed record AreaZone(IReadOnlyList<(double X, double Y)> Ring, string Material, int Priority,
        double? FlattenZ, string Name);
}
