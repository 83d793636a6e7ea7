/*
 * Pattern lines render themselves as comma-separated numbers, a definition writes a header and
 * then each of its lines with CRLF endings, and PatternBuild only carries a built line set with
 * its warnings and skip count.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;

namespace DraneVik.Plugin.Features.Utilities.Logic;

/// <summary>One vector of a .pat definition: start (<paramref name="X"/>, <paramref name="Y"/>), the repetition step
/// (<paramref name="DeltaX"/>, <paramref name="DeltaY"/>) and the pen-down/pen-up lengths along the vector.</summary>
public sealed record PatLine(double Angle, double X, double Y, double DeltaX, double DeltaY,
    IReadOnlyList<double> Dashes)
{
    /// <summary>
    /// Invariant culture keeps '.' as the decimal separator, so commas only ever separate fields.
    /// </summary>
    private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

    /// <summary>One <c>.pat</c> line: <c>angle, x, y, dx, dy[, dash dash ...]</c>.</summary>
    public override string ToString()
    {
        var vals = new List<double> { Angle, X, Y, DeltaX, DeltaY };
        vals.AddRange(Dashes);
        // Values below 1e-10 in magnitude print as plain 0, and others round to eight decimals
        // with trailing zeros dropped, e.g. 90.0 gives "90" and 0.123456789 gives "0.12345679".
        return string.Join(",", vals.Select(v => Math.Abs(v) < 1e-10 ? "0" : Math.Round(v, 8).ToString("0.########", Inv)));
    }
}

/// <summary>A pattern definition: name, description and its vector lines (rendered as a .pat block).</summary>
public sealed record PatDefinition(string Name, string Description, IReadOnlyList<PatLine> Lines)
{
    /// <summary>The <c>.pat</c> file contents: a <c>*NAME, description</c> header followed by the lines.</summary>
    public string FileText()
    {
        var sb = new StringBuilder();
        // Line breaks in the description become spaces so the header stays on one line.
        sb.Append('*').Append(Name.ToUpperInvariant()).Append(", ")
          .Append(Description.Replace("\r", " ").Replace("\n", " ")).Append("\r\n");
        // Each line is written through PatLine.ToString.
        foreach (var l in Lines) sb.Append(l).Append("\r\n");
        return sb.ToString();
    }
}

/// <summary>The finished line set plus warnings about it and the number of skipped items.</summary>
public sealed record PatternBuild(List<PatLine> Lines, List<string> Warnings, int Skipped);
