namespace DraneVik.Plugin.Features.MineRoad.Logic;

/// Cọc trên tuyến: tên, lý trình và loại cọc.
public sealed record Stake(string Name, double Station, StakeKind Kind)
{
    /// Cọc chính: BC/EC/ELC/MC/BCS/ECS — các loại khác là cọc phụ.
    public bool Main => Kind is StakeKind.BC or StakeKind.EC or StakeKind.ELC or StakeKind.MC or StakeKind.BCS or StakeKind.ECS;
}
