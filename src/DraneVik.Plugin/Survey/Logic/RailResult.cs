using System.Collections.Generic;
using System.Linq;

namespace DraneVik.Plugin.Features.Survey.Logic;

/// <summary>A computed rail profile: stations, segments, the drain flow direction (+1 toward the last
/// peg, −1 toward the first, 0 unknown) and the issues found.</summary>
public sealed class RailResult
{
    public List<RailStation> Stations { get; } = new();
    public List<RailSegment> Segments { get; } = new();
    public List<string> Issues { get; } = new();
    public int Flow { get; set; }

    /// <summary>The segments of one level line, in chainage order.</summary>
    public IEnumerable<RailSegment> Of(RailLine line) => Segments.Where(s => s.Line == line);

    /// <summary>Chainage from the first to the last station (m).</summary>
    public double Length => Stations.Count > 1 ? Stations[^1].Chain - Stations[0].Chain : 0;
    public int BadRail => Of(RailLine.Rail).Count(s => s.Bad);
    public int BadDrain => Of(RailLine.Drain).Count(s => s.Bad);
    public bool HasDesign => Stations.Any(s => s.Design != null);
}
