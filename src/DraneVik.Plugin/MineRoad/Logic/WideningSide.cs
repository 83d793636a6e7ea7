namespace DraneVik.Plugin.Features.MineRoad.Logic;

/// <summary>Where the curve widening goes.</summary>
public enum WideningSide
{
    /// <summary>Half on each side.</summary>
    Both,
    /// <summary>All on the inner side.</summary>
    Inner,
}
