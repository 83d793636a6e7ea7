/*
 * The records hold geometry read from the drawing. DrawnLine works out its bounding box once, when
 * it is built, and DrawnPair takes its wall number and suffix from its printed name through
 * DrawnSections. ElevationAxis turns a northing into an elevation with a linear formula.
 */
using System.Collections.Generic;
using System.Linq;

namespace DraneVik.Plugin.Features.OpenPit.Logic;

/// <summary>
/// A polyline the designer drew: vertices in drawing units (not yet at scale),
/// plus its extent so things can be matched across ends.
/// </summary>
public sealed record DrawnLine(int Id, IReadOnlyList<(double X, double Y)> Pts)
{
    /// <summary>
    /// The box is set by the initializer when the record is built, so it is computed once from the
    /// minimum and maximum X and Y of the vertices. With no vertices it is all zeros, because Min
    /// and Max would throw on an empty sequence. Example: (2,5) and (8,1) give (2,1,8,5).
    /// </summary>
    public (double X, double Y, double Mx, double My) Box { get; } = Pts.Count == 0
        ? (0, 0, 0, 0)
        : (Pts.Min(p => p.X), Pts.Min(p => p.Y), Pts.Max(p => p.X), Pts.Max(p => p.Y));

    /// <summary>
    /// The width is never negative, since Mx is the maximum and X the minimum. It is zero for a
    /// single vertex or no vertices, and the example box gives 6.
    /// </summary>
    public double Width => Box.Mx - Box.X;
}

/// <summary>A line of text somewhere in the drawing (a section name, for now). Read-only.</summary>
public readonly record struct DrawnText(string Text, double X, double Y);

/// <summary>
/// The one section between a wall's two reveals: the Before line, the After line, the wall's
/// printed name, and the rectangle that joins them.
/// </summary>
public sealed record DrawnPair(DrawnLine Before, DrawnLine After, string Name, (double X, double Y, double Mx, double My) Box)
{
    /// <summary>The wall's number, parsed from its printed name.</summary>
    public int? Number => DrawnSections.Number(Name);

    /// <summary>The letter after the number, empty when there is none.</summary>
    public string Suffix => DrawnSections.Suffix(Name);

    /// <summary>True when the printed name is "0": no wall of this kind lies here.</summary>
    public bool Zero { get; init; }

    /// <summary>
    /// True when one of the two reveals has no polyline of its own here, so the section is
    /// drawn as a bare footwall outline (the matching location has nothing in that place).
    /// </summary>
    public bool NoLine { get; init; }
}

/// <summary>
/// A straight reveal line, in drawing units: the elevation at northing y is
/// <c>A*y + B</c>.
/// </summary>
public readonly record struct ElevationAxis(double A, double B)
{
    /// <summary>The elevation of the line's point at this northing.</summary>
    public double Z(double y) => A * y + B;
}
