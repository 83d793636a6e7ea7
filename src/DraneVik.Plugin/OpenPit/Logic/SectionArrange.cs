/*
 * Computes drawing positions for section boxes and their legend from the boxes' widths and heights
 * alone. Grid returns top-left corners row by row or column by column, with Y decreasing downward,
 * and FreeGaps and FreeColumns turn style settings into gaps and a column count. LegendAt then
 * reads the sizes together with the positions Grid produced and places the legend beside the top
 * of the layout.
 */
namespace DraneVik.Plugin.Features.OpenPit.Logic;

/// <summary>Xếp vị trí các mặt cắt và ô chú giải trên bản vẽ (bố cục tự do).</summary>
public static class SectionArrange
{
    /// <summary>Số cột mặc định khi xếp mặt cắt tự do (cấu hình = 0 hoặc cũ).</summary>
    public const int DefaultFreeColumns = 4;

    /// <summary>Số cột cho bố cục tự do, tôn trọng giá trị cấu hình.</summary>
    public static int FreeColumns(SectionStyle look) =>
        look.Columns > 0 ? look.Columns : DefaultFreeColumns;

    /// <summary>Bản sao danh sách, đảo thứ tự khi <paramref name="descending"/>.</summary>
    public static List<T> Ordered<T>(IReadOnlyList<T> items, bool descending)
    {
        // A new list is always returned, so reversing it never touches the caller's items.
        var list = items.ToList();
        if (descending) list.Reverse();
        return list;
    }

    /// <summary>
    /// Góc trên trái của từng ô theo kích thước <paramref name="sizes"/>, xếp lưới <paramref name="cols"/> cột:
    /// theo hàng trước, hoặc theo cột trước (mỗi cột ⌈n/cols⌉ ô). Kiểu Even: mọi ô cùng cỡ
    /// lớn nhất, mặt cắt canh giữa theo chiều ngang.
    /// </summary>
    public static List<(double X, double Y)> Grid(
        IReadOnlyList<(double W, double H)> sizes, int cols, SectionOrder order,
        double x0, double y0, double gapX, double gapY,
        SectionPack pack = SectionPack.Tight)
    {
        cols = Math.Max(1, cols);
        var at = new List<(double X, double Y)>(sizes.Count);
        if (pack == SectionPack.Even && sizes.Count > 0)  // hàng cao cùng độ, cột rộng cùng độ
        {
            double maxW = sizes.Max(s => s.W), maxH = sizes.Max(s => s.H);
            // In column order each column takes ⌈n/cols⌉ items. For example, 5 boxes with cols = 2
            // give 3 rows, and box 3 goes to row 0, column 1.
            int rowsN = Math.Max(1, (sizes.Count + cols - 1) / cols);
            for (int i = 0; i < sizes.Count; i++)
            {
                int row = order == SectionOrder.Columns ? i % rowsN : i / cols;
                int col = order == SectionOrder.Columns ? i / rowsN : i % cols;
                at.Add((x0 + col * (maxW + gapX) + (maxW - sizes[i].W) / 2,  // rộng lệch → giữa
                        y0 - row * (maxH + gapY)));
            }
            return at;
        }
        if (order == SectionOrder.Columns)
        {
            // Each tight column stacks boxes by their own heights, and the next column starts
            // right of the widest box in this one plus gapX.
            int rows = Math.Max(1, (sizes.Count + cols - 1) / cols);
            double x = x0;
            for (int start = 0; start < sizes.Count; start += rows)
            {
                double y = y0, colW = 0;
                for (int i = start; i < Math.Min(sizes.Count, start + rows); i++)
                {
                    at.Add((x, y)); y -= sizes[i].H + gapY; colW = Math.Max(colW, sizes[i].W);
                }
                x += colW + gapX;
            }
            return at;
        }
        // In tight row order x advances by each box's own width. After cols boxes, y drops by the
        // tallest box of that row plus gapY.
        double cx = x0, cy = y0, rowH = 0; int inRow = 0;
        foreach ((double w, double h) in sizes)
        {
            at.Add((cx, cy));
            rowH = Math.Max(rowH, h);
            if (++inRow >= cols) { inRow = 0; cx = x0; cy -= rowH + gapY; rowH = 0; }
            else cx += w + gapX;
        }
        return at;
    }

    /// <summary>
    /// Khe giữa các mặt cắt (m): cấu hình mm × tỉ lệ / 1000; 0 = theo cỡ chữ
    /// (10 lần theo ngang, 6 lần theo dọc).
    /// </summary>
    public static (double GapX, double GapY) FreeGaps(SectionStyle look, double scale, double textHeight) =>
        (look.GapXMm > 0 ? look.GapXMm * scale / 1000 : textHeight * 10,
         look.GapYMm > 0 ? look.GapYMm * scale / 1000 : textHeight * 6);

    /// <summary>
    /// Góc trên trái ô chú giải (bố cục tự do): đỉnh ngang mặt cắt cao nhất, sát phải các mặt
    /// cắt nằm trong dải cao của ô chú giải, cộng khe <paramref name="gapX"/>; không có mặt cắt
    /// nào trong dải thì sát phải toàn khối.
    /// </summary>
    public static (double X, double Y) LegendAt(
        IReadOnlyList<(double W, double H)> sizes, IReadOnlyList<(double X, double Y)> at,
        (double W, double H) legend, double x0, double y0, double gapX)
    {
        // With no boxes, the legend goes at the given origin.
        if (sizes.Count == 0 || at.Count == 0) return (x0, y0);
        // The legend's band runs from the highest box top down by the legend height. A box counts
        // if it overlaps the band, with a 1e-9 tolerance so boxes that only touch it are left out.
        // Example: tops at 0 and −50 with a legend height of 30 give the band −30..0, so only the
        // first row sets the right edge.
        double top = at.Max(p => p.Y), colBottom = top - legend.H;
        double rightEdge = double.NegativeInfinity;
        for (int i = 0; i < Math.Min(sizes.Count, at.Count); i++)
            if (at[i].Y > colBottom + 1e-9 && at[i].Y - sizes[i].H < top - 1e-9)
                rightEdge = Math.Max(rightEdge, at[i].X + sizes[i].W);
        if (double.IsNegativeInfinity(rightEdge))                       // không mặt cắt nào trong dải chú giải
            rightEdge = at.Select((p, i) => p.X + sizes[i].W).Max();
        return (rightEdge + gapX, top);
    }
}
