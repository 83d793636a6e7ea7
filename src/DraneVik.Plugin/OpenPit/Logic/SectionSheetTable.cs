/*
 * Turns a section set's volume rows into a text grid and estimates the grid's drawn size before
 * anything is drawn. Interleaved builds the header and the body rows. Size, ColumnWidth,
 * HeaderLength and WrapHeader work from character counts. They all use WrapSplit, so a header is
 * measured at the same break it is drawn with.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace DraneVik.Plugin.Features.OpenPit.Logic;

/// <summary>The volume table of a section set. One header row names every column.
/// When a fill swell factor fs is set, the trailing <b>Khối lượng thực bóc</b> column is
/// cut − fill / fs.</summary>
public static class SectionSheetTable
{
    /// <summary>The wall rows' name.</summary>
    public const string EdgeName = "Ven rìa";

    /// <summary>Headers longer than this wrap at a space.</summary>
    public const int WrapAt = 14;

    /// <summary>The leading wall row (if any), then each section, with a row between every two
    /// sections carrying that segment's distance and volumes, then the trailing wall row (if any).
    /// The final row is the set total. A set carrying a swell factor appends the resulting actual
    /// volume to every row. A quantity column that holds nothing — a wall's areas, a section's
    /// volumes — stays blank rather than printing 0.</summary>
    public static (string[] Header, List<string[]> Rows) Interleaved(IReadOnlyList<SectionVolumeRow> rows, double fillSwell = 0)
    {
        // Any positive swell adds a seventh cell to the header and to every row (left blank on
        // section rows), so all rows keep the same length. Zero or a negative swell leaves six
        // columns.
        bool fs = fillSwell > 0;
        string[] Between(string name, SectionVolumeRow r)
        {
            // Example: with fillSwell 1.25, cut 200 and fill 100, the actual cell is 200 − 100 /
            // 1.25 = 120.
            return new[] { name, VolumeText.F(r.Distance), "", "", VolumeText.N(r.Cut), VolumeText.N(r.Fill) }
                .Concat(fs ? new[] { VolumeText.N(r.Cut - r.Fill / fillSwell) } : Array.Empty<string>()).ToArray();
        }
        string[] Section(string name, double cut, double fill)
        {
            return new[] { name, "", VolumeText.F(cut), VolumeText.F(fill), "", "" }
                .Concat(fs ? new[] { "" } : Array.Empty<string>()).ToArray();
        }

        string[] header = new[] { "Tên MC", "Khoảng cách (m)", "Diện tích đào (m²)", "Diện tích đắp (m²)",
            "Khối lượng đào (m³)", "Khối lượng đắp (m³)" }
            .Concat(fs ? new[] { "Khối lượng thực bóc (m³)" } : Array.Empty<string>()).ToArray();
        List<string[]> body = new();
        if (rows.Count == 0) return (header, body);

        // These rows must chain, each To equal to the next From, because only the first row's From
        // and each row's To become section names.
        var walls = rows.Where(r => !r.Edge).ToList();
        // Any edge row that is neither this one nor the right one gets no line of its own but
        // still counts in the total volumes.
        var left = rows.FirstOrDefault(r => r.Edge && r.From == EdgeName);
        var right = rows.LastOrDefault(r => r.Edge && r.To == EdgeName);

        if (left != null) body.Add(Between(EdgeName, left));
        if (walls.Count == 0)
        {
            // With no inner segments only one section row is written. It comes from the left
            // wall's far end if there is one, otherwise from the right wall's near end.
            if (left != null) body.Add(Section(left.To, left.CutA2, left.FillA2));
            else if (right != null) body.Add(Section(right.From, right.CutA1, right.FillA1));
        }
        else
        {
            // Example: segments A→B and B→C give rows A, segment, B, segment, C.
            body.Add(Section(walls[0].From, walls[0].CutA1, walls[0].FillA1));
            foreach (var r in walls)
            {
                body.Add(Between("", r));
                body.Add(Section(r.To, r.CutA2, r.FillA2));
            }
        }
        if (right != null) body.Add(Between(EdgeName, right));

        // The volumes sum every row, walls included, but the total distance on the next line sums
        // only non-edge segments.
        double cut = rows.Sum(r => r.Cut), fill = rows.Sum(r => r.Fill);
        body.Add(new[] { "Tổng", VolumeText.F(walls.Sum(r => r.Distance)), "", "", VolumeText.N(cut), VolumeText.N(fill) }
            .Concat(fs ? new[] { VolumeText.N(cut - fill / fillSwell) } : Array.Empty<string>()).ToArray());
        return (header, body);
    }

    /// <summary>The block's size before anything is drawn: each column at its header or its widest
    /// cell, whichever is wider, unless the caller gives a positive width for it. A header longer
    /// than the wrap point adds the height of a second header line.</summary>
    public static (double W, double H) Size(string[] header, IReadOnlyList<string[]> rows, double textHeight,
        double[] widths = null, bool note = false)
    {
        double w = 0;
        // A missing, zero or negative width entry falls back to the measured width, and a short
        // row counts as an empty cell.
        for (int c = 0; c < header.Length; c++)
            w += widths != null && c < widths.Length && widths[c] > 0 ? widths[c]
                : ColumnWidth(header[c], rows.Select(x => c < x.Length ? x[c] : ""), textHeight);
        // Each body row takes two text heights, plus two lines for the header and one for a note.
        // Example: 5 rows, no note, textHeight 2.5 and a wrapping header give 2.5·2·7 + 2.0 + 3.5
        // = 40.5.
        int lines = rows.Count + 2 + (note ? 1 : 0);
        double bar = header.Any(x => x.Length > WrapAt) ? textHeight * 1.4 : 0;
        return (w, textHeight * 2 * lines + textHeight * 0.8 + bar);
    }

    /// <summary>Where a long title wraps — the space that leaves the shortest longer half — or
    /// null for a short title or one without a space.</summary>
    private static int? WrapSplit(string header)
    {
        if (header.Length <= WrapAt) return null;
        int? best = null;
        for (int i = 0; i < header.Length; i++)
            if (header[i] == ' ' && (best == null || Math.Max(i, header.Length - i - 1) < Math.Max((int)best, header.Length - (int)best - 1))) best = i;
        return best;
    }

    /// <summary>How long a header is, a wrapped one counting only its longer line.</summary>
    public static int HeaderLength(string header)
        => WrapSplit(header) is int s ? Math.Max(s, header.Length - s - 1) : header.Length;

    /// <summary>A title broken at its wrap point, or the title itself where there is none.</summary>
    public static string WrapHeader(string header)
        => WrapSplit(header) is int s ? header.Substring(0, s) + @"\P" + header.Substring(s + 1) : header;

    /// <summary>A column at the width of its header's longer line or its widest cell, whichever is
    /// wider, and never below six text heights.</summary>
    public static double ColumnWidth(string header, IEnumerable<string> cells, double textHeight)
    {
        // Example: a header whose longer line is 8 characters and a widest cell of 10 give w =
        // max(6.8, 7.5) = 7.5. At textHeight 2.5 that is 2.5·10.5 = 26.25, above the minimum of
        // 15.
        double w = Math.Max(0.85 * HeaderLength(header), 0.75 * cells.Select(x => x.Length).DefaultIfEmpty().Max());
        return Math.Max(textHeight * 6, textHeight * w + textHeight * 3);
    }
}
