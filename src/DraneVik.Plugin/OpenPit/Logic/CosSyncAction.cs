namespace DraneVik.Plugin.Features.OpenPit.Logic;

/// <summary>How an edited spot-height block is brought back in step.</summary>
public enum CosSyncAction
{
    None,
    FromCaodo,
    FromDisplayed,
    RewriteLabels,
}
