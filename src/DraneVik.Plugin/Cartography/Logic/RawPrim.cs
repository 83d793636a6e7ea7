using DraneVik.Plugin.Features.Survey.Logic;

namespace DraneVik.Plugin.Features.Cartography.Logic
{
    /// <summary>
    /// Mẫu hình trung lập, tọa độ theo mm: loại hình, danh sách điểm, bán kính,
    /// cờ tô/khép và chữ.
    /// </summary>
    public sealed record RawPrim(
        SymPrimKind Kind,
        IReadOnlyList<(double X, double Y)> Pts,
        double R = 0,
        bool Filled = false,
        bool Closed = false,
        string Text = "");
}
