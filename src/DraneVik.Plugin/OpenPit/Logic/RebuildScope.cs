namespace DraneVik.Plugin.Features.OpenPit.Logic;

/// <summary>Which surfaces a rebuild takes.</summary>
public enum RebuildScope
{
    All,
    Changed,
    One,
}
