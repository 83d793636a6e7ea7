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
}
