/*
 * Holds one blast design as a mutable object: its name, two optional front-line points, a list of
 * boundary points, options, a surface value and a save time.
 */
namespace DraneVik.Plugin.Features.Survey.Logic;

public sealed class BlastProject
{
    public string Name { get; set; } = "Bãi nổ 1";
    public double[]? FrontA { get; set; }
    public double[]? FrontB { get; set; }
    public List<double[]> Boundary { get; set; } = new();
    public BlastOptions Options { get; set; } = new();
    public string Surface { get; set; } = "";
    /// <summary>
    /// Stays DateTime.MinValue until it is assigned.
    /// </summary>
    public DateTime Saved { get; set; }
}
