namespace DraneVik.Plugin.Features.Utilities.Logic;

/// <summary>Attachment of a scale-bar text.</summary>
public enum ScaleTextAlign
{
    TopCenter,
    MiddleLeft,
    BottomCenter,
}
