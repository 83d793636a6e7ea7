/*
 * Holds a drift wall log and turns each wall's rock boundaries into drawable bands. Each boundary
 * is a straight line from S = Floor at height 0 to S = Roof at Height, and boundaries are always
 * taken in order of Floor + Roof. Check reports problems as messages, Bands cuts the wall between
 * From and To into one polygon per rock, and RockAt finds the rock at a point using the same
 * ordering.
 */
using DraneVik.Plugin.Core.Geometry;

namespace DraneVik.Plugin.Features.Geology.Logic;

/// <summary>
/// Code is the rock lying past this boundary, towards growing S.
/// </summary>
public sealed class WallBoundary
{
    public double Floor { get; set; }

    public double Roof { get; set; }

    public int Code { get; set; }
}

public sealed class WallPoint
{
    public string Name { get; set; } = "";

    public double Station { get; set; }

    public double Z { get; set; }
}

public sealed class WallMark
{
    public double Station { get; set; }

    public string Text { get; set; } = "";
}

public sealed class WallNote
{
    public double From { get; set; }

    public double To { get; set; }

    public string Text { get; set; } = "";
}

public sealed class WallLog
{
    public string Name { get; set; } = "";

    public double From { get; set; }

    public double To { get; set; } = 50;

    public bool Reverse { get; set; }

    public double Tick { get; set; } = 10;

    public double? X { get; set; }

    public double? Y { get; set; }

    public double Scale { get; set; } = 200;

    public double Height { get; set; } = 2.8;

    public double Width { get; set; } = 3.6;

    public int LeftFirst { get; set; } = 6;

    public List<WallBoundary> Left { get; set; } = [];

    public bool DrawRight { get; set; } = true;

    public int RightFirst { get; set; } = 6;

    public List<WallBoundary> Right { get; set; } = [];

    public List<WallPoint> Points { get; set; } = [];

    public List<WallMark> Bearings { get; set; } = [];

    public List<WallMark> Dips { get; set; } = [];

    public List<WallMark> Sections { get; set; } = [];

    public List<WallNote> Notes { get; set; } = [];

    public string? DrawnName { get; set; }

    /// <summary>Structural problems that would make the drawing wrong.</summary>
    public List<string> Check()
    {
        var issues = new List<string>();
        if (Name.Trim().Length == 0)
        {
            issues.Add("Chưa có tên lò.");
        }

        if (To <= From)
        {
            issues.Add("Lý trình cuối phải lớn hơn lý trình đầu.");
        }

        if (Height <= 0 || Width <= 0)
        {
            issues.Add("Chiều cao, chiều rộng lò phải > 0.");
        }

        if (Scale <= 0)
        {
            issues.Add("Tỷ lệ phải > 0.");
        }

        foreach (var (label, boundaries) in new[] { ("trái", Left), ("phải", Right) })
        {
            // Sorted by mid position, crossing boundaries show an end going backward: (15→12)
            // sorts before (10→20), yet its floor 15 lies beyond 10.
            var ordered = boundaries.OrderBy(b => b.Floor + b.Roof).ToList();
            for (var index = 1; index < ordered.Count; index += 1)
            {
                if (ordered[index].Floor < ordered[index - 1].Floor - 1e-9
                    || ordered[index].Roof < ordered[index - 1].Roof - 1e-9)
                {
                    issues.Add($"Thành {label}: ranh giới ({ordered[index - 1].Floor:0.##} → {ordered[index - 1].Roof:0.##}) và ({ordered[index].Floor:0.##} → {ordered[index].Roof:0.##}) cắt nhau.");
                }
            }
        }

        return issues;
    }

    /// <summary>Rock regions of one side as clipped polygons (floor, roof, bottom, top).</summary>
    public List<(int Rock, List<(double S, double H)> Polygon)> Bands(IReadOnlyList<WallBoundary> boundaries, int first)
    {
        var ordered = boundaries.OrderBy(b => b.Floor + b.Roof).ToList();
        // The outer edges lie one unit beyond the window and every boundary end, so the first and
        // last bands reach past From and To and are cut by Clip.
        var outer = Math.Min(From, ordered.Count > 0 ? Math.Min(ordered.Min(b => b.Floor), ordered.Min(b => b.Roof)) : From) - 1;
        var outerRight = Math.Max(To, ordered.Count > 0 ? Math.Max(ordered.Max(b => b.Floor), ordered.Max(b => b.Roof)) : To) + 1;

        var result = new List<(int, List<(double, double)>)>();
        var previous = (Floor: outer, Roof: outer);
        var rock = first;
        // Runs one step past the list, so n boundaries give n + 1 bands, the last one closed by
        // the right outer edge.
        for (var index = 0; index <= ordered.Count; index += 1)
        {
            var next = index < ordered.Count ? (ordered[index].Floor, ordered[index].Roof) : (Floor: outerRight, Roof: outerRight);
            // Quadrilateral between the previous and next boundary, with floor ends at height 0
            // and roof ends at Height.
            var polygon = new List<(double, double)>
            {
                (previous.Floor, 0),
                (next.Floor, 0),
                (next.Roof, Height),
                (previous.Roof, Height),
            };

            var clipped = Clip(polygon, From, To);
            // Drops pieces lying outside the window or with no area, such as between boundaries
            // sharing both ends.
            if (clipped.Count >= 3 && Area(clipped) > 1e-9)
            {
                result.Add((rock, clipped));
            }

            if (index < ordered.Count)
            {
                previous = next;
                // The rock past this boundary becomes the next band's rock; before any boundary it
                // is first.
                rock = ordered[index].Code;
            }
        }

        return result;
    }

    public int RockAt(IReadOnlyList<WallBoundary> boundaries, int first, double s, double h)
    {
        var rock = first;
        foreach (var b in boundaries.OrderBy(b => b.Floor + b.Roof))
        {
            // S of the boundary at height h by linear interpolation: Floor 10, Roof 20, Height 2.8
            // and h 1.4 give 15.
            var top = b.Floor + ((b.Roof - b.Floor) * h / Height);
            // In sorted order, the last boundary at or before s sets the rock, so a point exactly
            // on a boundary takes its Code.
            if (s >= top)
            {
                rock = b.Code;
            }
        }

        return rock;
    }

    /// <summary>
    /// Cuts away the part before from, then the part after to.
    /// </summary>
    private static List<(double S, double H)> Clip(List<(double S, double H)> poly, double from, double to)
        => Clip(Clip(poly, from, keepGreater: true), to, keepGreater: false);

    /// <summary>
    /// One clipping pass against the vertical line S = x. Each edge keeps its start when it is
    /// inside and adds the crossing point when it changes side. The modulo closes the polygon by
    /// joining the last vertex to the first.
    /// </summary>
    internal static List<(double S, double H)> Clip(List<(double S, double H)> p, double x, bool keepGreater)
    {
        var output = new List<(double S, double H)>();
        for (var index = 0; index < p.Count; index += 1)
        {
            var a = p[index];
            var b = p[(index + 1) % p.Count];
            var inA = keepGreater ? a.S >= x : a.S <= x;
            var inB = keepGreater ? b.S >= x : b.S <= x;
            if (inA)
            {
                output.Add(a);
            }

            // Edges that change side always have differing S; the length test only guards the
            // division.
            if (inA != inB && Math.Abs(b.S - a.S) > 1e-12)
            {
                var fraction = (x - a.S) / (b.S - a.S);
                output.Add((x, a.H + (fraction * (b.H - a.H))));
            }
        }

        return output;
    }

    private static double Area(List<(double S, double H)> p) => Polygon2D.Area(p);
}
