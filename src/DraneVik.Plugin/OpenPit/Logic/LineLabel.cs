namespace DraneVik.Plugin.Features.OpenPit.Logic
{
    /// <summary>Vị trí và góc ghi nhãn cao độ trên một đường đồng mức.</summary>
    public sealed record LineLabel(double X, double Y, double Angle);
}
