namespace DraneVik.Plugin.Features.Survey.Logic;

/// <summary>Horizontal alignment of a frame text.</summary>
public enum FrameAlign
{
    Left,
    Center,
    Right,
}
