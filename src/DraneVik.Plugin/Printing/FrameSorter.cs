/*
 * Puts sheet frames in print order: as drawn, by rows (left to right, rows from the top) or by
 * columns (top to bottom, columns from the left). Frames share a row when their heights overlap
 * by more than half the smaller one, and a column likewise.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DraneVik.Plugin.Features.Printing.Logic;

namespace DraneVik.Plugin.Features.Printing;

/// <summary>Thứ tự in các khung.</summary>
public static class FrameSorter
{
    public static List<T> Sort<T>(IEnumerable<T> items, SheetOrder order, Func<T, Rect2> bounds, Func<T, long> drawOrder)
    {
        var list = items.ToList();
        if (order == SheetOrder.DrawingOrder) return list.OrderBy(drawOrder).ToList();
        bool rows = order == SheetOrder.LeftToRightTopToBottom;
        // Bands: rows sorted top down, or columns left to right; inside a band along the other axis.
        var bands = Bands(list, bounds, rows);
        return bands.SelectMany(b => rows
                ? b.OrderBy(t => bounds(t).MinX).ThenBy(drawOrder)
                : b.OrderByDescending(t => bounds(t).MaxY).ThenBy(drawOrder))
            .ToList();
    }

    /// <summary>
    /// Theo hàng khi các khung trải ngang nhiều hơn trải dọc (số cột ≥ số hàng), ngược lại theo cột.
    /// </summary>
    public static SheetOrder AutoOrder(IReadOnlyList<Rect2> frames)
    {
        int rows = Bands(frames.ToList(), r => r, true).Count;
        int cols = Bands(frames.ToList(), r => r, false).Count;
        return cols >= rows ? SheetOrder.LeftToRightTopToBottom : SheetOrder.TopToBottomLeftToRight;
    }

    public static List<T> RemoveNested<T>(List<T> frames, Func<T, Rect2> bounds) => FrameNesting.RemoveNested(frames, bounds);

    private static List<List<T>> Bands<T>(List<T> items, Func<T, Rect2> bounds, bool rows)
    {
        // Rows from the top (largest Y first), columns from the left.
        var sorted = rows
            ? items.OrderByDescending(t => bounds(t).CenterY).ToList()
            : items.OrderBy(t => bounds(t).CenterX).ToList();
        var bands = new List<List<T>>();
        var spans = new List<(double Lo, double Hi)>();
        foreach (T t in sorted)
        {
            Rect2 r = bounds(t);
            double lo = rows ? r.MinY : r.MinX, hi = rows ? r.MaxY : r.MaxX;
            int k = spans.FindIndex(s => Math.Min(s.Hi, hi) - Math.Max(s.Lo, lo) > 0.5 * Math.Min(s.Hi - s.Lo, hi - lo));
            if (k < 0) { bands.Add(new List<T> { t }); spans.Add((lo, hi)); }
            else bands[k].Add(t);
        }
        return bands;
    }
}
