namespace DraneVik.Plugin.Features.Utilities.Logic;

/// <summary>Which block references a swap takes.</summary>
public enum BlockSwapScope
{
    Selection,
    CurrentSpace,
    Everywhere,
    AllLayouts = Everywhere,
}
