namespace DraneVik.Plugin.Features.OpenPit.Logic;

/// <summary>What a planned bench line stands for; the order follows the dialog list.</summary>
public enum BenchLineRole
{
    /// <summary>The bench edge: the full width lies toward the hill.</summary>
    Edge,
    /// <summary>The bench centre: half the width each side.</summary>
    Center,
}
