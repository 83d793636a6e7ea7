namespace DraneVik.Plugin.Features.Survey.Logic;

/// <summary>Where a frame shape shows: in model space, only on paper, or both.</summary>
public enum FramePart
{
    Model,
    Paper,
    Both,
}
