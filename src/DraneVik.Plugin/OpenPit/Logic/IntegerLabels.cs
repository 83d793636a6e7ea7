namespace DraneVik.Plugin.Features.OpenPit.Logic;

/// <summary>Whether height texts without decimals count when matching.</summary>
public enum IntegerLabels
{
    /// <summary>Only when they are a strict majority.</summary>
    Auto,
    Accept,
    Reject,
}
