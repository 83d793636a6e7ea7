namespace DraneVik.Plugin.Features.Printing.Logic;

/// <summary>How the paper size of a plot is chosen.</summary>
public enum PaperMode
{
    Auto,
    ExactFrame,
    Fixed,
}
