namespace DraneVik.Plugin.Features.Blasting.Logic;

/// <summary>How delay links are laid out automatically.</summary>
public enum AutoLinkMode
{
    ByRow,
    Diagonal,
}
