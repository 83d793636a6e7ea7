/*
 * Names a run of consecutive ring sides: side Start and the sides that follow it, with indices
 * wrapping around the ring.
 */
namespace DraneVik.Plugin.Features.OpenPit.Logic;

/// <summary>زنجیری از اضلاع پیاپی حلقه که از ضلع Start آغاز می‌شود و Count ضلع دارد.</summary>
public sealed class EdgeChain
{
    public int Start { get; set; }
    public int Count { get; set; }
}
