/*
 * Learns a table layout from a drawn grid: the horizontal and vertical line segments give the row
 * and column boundaries (positions within the tolerance count as one), a boundary missing inside a
 * row or column joins the cells on either side into a merge, and each text goes into the cell that
 * holds its centre. Validate checks a template against the rows and size asked for it.
 */
namespace DraneVik.Plugin.Features.Tables.Logic;

public static class GridDetect
{
    /// <summary>The layout drawn by the segments (x0, y0, x1, y1), or null with the reason.</summary>
    public static GridTemplate? Detect(IReadOnlyList<(double, double, double, double)> segs, IReadOnlyList<GridText> texts, double tol, out string reason)
    {
        var horiz = segs.Where(s => Math.Abs(s.Item2 - s.Item4) <= tol && Math.Abs(s.Item1 - s.Item3) > tol)
                        .Select(s => (Y: (s.Item2 + s.Item4) / 2, X0: Math.Min(s.Item1, s.Item3), X1: Math.Max(s.Item1, s.Item3))).ToList();
        var vert = segs.Where(s => Math.Abs(s.Item1 - s.Item3) <= tol && Math.Abs(s.Item2 - s.Item4) > tol)
                       .Select(s => (X: (s.Item1 + s.Item3) / 2, Y0: Math.Min(s.Item2, s.Item4), Y1: Math.Max(s.Item2, s.Item4))).ToList();
        var xs = Cluster(vert.Select(v => v.X), tol);
        var ys = Cluster(horiz.Select(h => h.Y), tol);
        ys.Reverse();
        if (xs.Count < 2 || ys.Count < 2)
        {
            reason = "cần ít nhất 2 đường dọc và 2 đường ngang kẻ bảng.";
            return null;
        }
        int cols = xs.Count - 1, rows = ys.Count - 1;
        // A vertical boundary at xs[c] is drawn in row r when a vertical segment covers the row's middle.
        bool VLine(int c, int r) => vert.Any(v => Math.Abs(v.X - xs[c]) <= tol && v.Y0 <= (ys[r] + ys[r + 1]) / 2 && v.Y1 >= (ys[r] + ys[r + 1]) / 2);
        bool HLine(int r, int c) => horiz.Any(h => Math.Abs(h.Y - ys[r]) <= tol && h.X0 <= (xs[c] + xs[c + 1]) / 2 && h.X1 >= (xs[c] + xs[c + 1]) / 2);

        var parent = Enumerable.Range(0, rows * cols).ToArray();
        int Find(int i) => parent[i] == i ? i : parent[i] = Find(parent[i]);
        void Join(int a, int b) => parent[Find(a)] = Find(b);
        for (int r = 0; r < rows; r++)
            for (int c = 0; c + 1 < cols; c++)
                if (!VLine(c + 1, r)) Join(r * cols + c, r * cols + c + 1);
        for (int r = 0; r + 1 < rows; r++)
            for (int c = 0; c < cols; c++)
                if (!HLine(r + 1, c)) Join(r * cols + c, (r + 1) * cols + c);

        var t = new GridTemplate
        {
            ColumnWidths = Enumerable.Range(0, cols).Select(c => xs[c + 1] - xs[c]).ToList(),
            RowHeights = Enumerable.Range(0, rows).Select(r => ys[r] - ys[r + 1]).ToList(),
            Texts = Enumerable.Range(0, rows).Select(_ => Enumerable.Repeat("", cols).ToList()).ToList(),
        };
        var odd = 0;
        foreach (var g in Enumerable.Range(0, rows * cols).GroupBy(Find).Where(g => g.Count() > 1))
        {
            int r0 = g.Min(i => i / cols), r1 = g.Max(i => i / cols), c0 = g.Min(i => i % cols), c1 = g.Max(i => i % cols);
            if ((r1 - r0 + 1) * (c1 - c0 + 1) != g.Count()) { odd++; continue; }
            t.Merges.Add(new GridMerge { Row0 = r0, Col0 = c0, Row1 = r1, Col1 = c1 });
        }
        foreach (var text in texts.OrderByDescending(x => x.Y).ThenBy(x => x.X))
        {
            int c = xs.FindLastIndex(x => x <= text.X + tol), r = ys.FindLastIndex(y => y >= text.Y - tol);
            if (c < 0 || c >= cols || r < 0 || r >= rows) continue;
            var cell = Find(r * cols + c);
            int rr = cell / cols, cc = cell % cols;
            var m = t.Merges.FirstOrDefault(x => x.Row0 <= r && r <= x.Row1 && x.Col0 <= c && c <= x.Col1);
            if (m != null) { rr = m.Row0; cc = m.Col0; }
            t.Texts[rr][cc] = t.Texts[rr][cc].Length == 0 ? text.Text : t.Texts[rr][cc] + " " + text.Text;
        }
        t.DataRowHeight = t.RowHeights[^1];
        var heights = texts.Select(x => x.Height).Where(h => h > 0).OrderBy(h => h).ToList();
        if (heights.Count > 0) t.TextHeight = heights[heights.Count / 2];
        if (odd > 0) t.Note = $"{odd} vùng ô gộp không hình chữ nhật — để tách ô.";
        reason = "";
        return t;
    }

    /// <summary>Positions sorted, each run closer than the tolerance taken as its mean.</summary>
    private static List<double> Cluster(IEnumerable<double> values, double tol)
    {
        var result = new List<double>();
        var run = new List<double>();
        foreach (var v in values.OrderBy(v => v))
        {
            if (run.Count > 0 && v - run[^1] > tol) { result.Add(run.Average()); run.Clear(); }
            run.Add(v);
        }
        if (run.Count > 0) result.Add(run.Average());
        return result;
    }

    /// <summary>Why the template cannot be drawn with these rows and size, or null when it can.</summary>
    public static string? Validate(GridTemplate t, int headerRows, int dataRows, double factor)
    {
        if (t.Cols == 0 || t.Rows == 0) return "Mẫu bảng không có ô nào.";
        if (headerRows < 0 || headerRows > t.Rows) return $"Số dòng tiêu đề phải từ 0 đến {t.Rows}.";
        if (dataRows < 0) return "Số dòng dữ liệu không được âm.";
        if (headerRows + dataRows == 0) return "Bảng phải có ít nhất một dòng.";
        if (!(factor > 0) || double.IsInfinity(factor)) return "Hệ số kích thước phải dương.";
        return null;
    }
}
