namespace DraneVik.Plugin.Features.Tables.Logic;

/// <summary>A merged block of a table: top-left cell (zero-based) and its size in rows and columns.</summary>
public readonly record struct MergeRange(int Row, int Col, int RowSpan, int ColSpan)
{
    public int LastRow => Row + RowSpan - 1;
    public int LastCol => Col + ColSpan - 1;

    /// <summary>True for (r, c) inside the block.</summary>
    public bool Contains(int r, int c) => r >= Row && r <= LastRow && c >= Col && c <= LastCol;

    /// <summary>
    /// A sheet merge given by its one-based first and last row and column, cut to the block of
    /// <paramref name="rows"/> × <paramref name="cols"/> cells that starts at the one-based
    /// (<paramref name="firstRow"/>, <paramref name="firstCol"/>), in block coordinates; null when
    /// less than two cells of it lie in the block.
    /// </summary>
    public static MergeRange? Clip(int r1, int c1, int r2, int c2, int firstRow, int firstCol, int rows, int cols)
    {
        int top = System.Math.Max(r1, firstRow), bottom = System.Math.Min(r2, firstRow + rows - 1);
        int left = System.Math.Max(c1, firstCol), right = System.Math.Min(c2, firstCol + cols - 1);
        if (top > bottom || left > right || (top == bottom && left == right)) return null;
        return new MergeRange(top - firstRow, left - firstCol, bottom - top + 1, right - left + 1);
    }
}
