/*
 * Holds a plain string grid with rectangular merge areas, kept apart from AutoCAD, along with
 * export/import settings. TableData fills every cell with "" when built. AddMerge keeps single
 * cells and exact duplicates out of the merge list. IsCovered lets a writer skip cells hidden
 * under a merge while still writing each merge's top-left cell. CellMerge is a value record, so
 * equality compares its four bounds.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace DraneVik.Plugin.Features.Utilities.Logic;

/// <summary>Export/import settings.</summary>
public sealed class TableExportSettings
{
    public bool OpenAfter { get; set; } = true;              // open file after export
    public bool ConvertNumbers { get; set; } = true;         // convert numbers on import
    public string LastFolder { get; set; } = "";
}

/// <summary>Rectangular area of cells (row range × column range) to be merged.</summary>
/// <param name="Row0">First row (inclusive)</param>
/// <param name="Col0">First column (inclusive)</param>
/// <param name="Row1">Last row (inclusive)</param>
/// <param name="Col1">Last column (inclusive)</param>
public readonly record struct CellMerge(int Row0, int Col0, int Row1, int Col1)
{
    /// <summary>Does the cell position (r,c) lie inside the merged area?</summary>
    public bool Contains(int r, int c) => r >= Row0 && r <= Row1 && c >= Col0 && c <= Col1;

    /// <summary>Is the merged area only one cell?</summary>
    public bool IsSingle => Row0 == Row1 && Col0 == Col1;
}

/// <summary>
/// Table data model — “matrix” of cells with support for merged areas.
/// The model is independent of AutoCAD (plain text).
/// </summary>
public sealed class TableData
{
    /// <param name="rows">Number of rows</param>
    /// <param name="cols">Number of columns</param>
    public TableData(int rows, int cols)
    {
        Rows = rows;
        Cols = cols;
        // Zero gives an empty grid; a negative size makes the array creation throw.
        Cells = new string[rows, cols];
        // Every cell starts as "", never null.
        for (int r = 0; r < rows; r++)
            for (int c = 0; c < cols; c++)
                Cells[r, c] = "";
    }

    /// <summary>Number of rows</summary>
    public int Rows { get; }

    /// <summary>Number of columns</summary>
    public int Cols { get; }

    /// <summary>Cell values [row, column] — empty string if no value</summary>
    public string[,] Cells { get; }

    /// <summary>Sheet title (optional)</summary>
    public string Title { get; set; } = "";

    /// <summary>Merged areas.</summary>
    public List<CellMerge> Merges { get; } = new();

    /// <summary>Decimal separator used in the cell texts.</summary>
    public char DecimalMark { get; set; }

    /// <summary>Add a merged area (ignored if it is a single cell or already present).</summary>
    public void AddMerge(CellMerge m)
    {
        // Value equality means only an identical rectangle counts as a duplicate; overlapping
        // areas are still added, and bounds are not checked against Rows or Cols.
        if (m.IsSingle || Merges.Contains(m)) return;
        Merges.Add(m);
    }

    /// <summary>Is the position in an area covered (excluding its first cell)?</summary>
    public bool IsCovered(int r, int c)
    {
        // The top-left anchor cell is never covered; e.g. merge (0,0)-(1,2) gives false for (0,0)
        // and true for (0,1) and (1,2). Each call scans all merges.
        return Merges.Any(m => m.Contains(r, c) && !(m.Row0 == r && m.Col0 == c));
    }
}
