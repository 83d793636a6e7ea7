namespace DraneVik.Plugin.Features.OpenPit.Logic;

/// <summary>Check of a computed volume under TCVN 10673; the order follows VolumeCheckDialog.Kinds.</summary>
public enum VolumeCheckKind
{
    Direct,
    Indirect,
    MultiYear,
    Statistics,
}
