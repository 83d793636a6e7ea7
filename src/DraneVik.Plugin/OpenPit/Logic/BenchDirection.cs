namespace DraneVik.Plugin.Features.OpenPit.Logic;

/// <summary>Whether benches step up or down from the first line.</summary>
public enum BenchDirection
{
    Up,
    Down,
}
