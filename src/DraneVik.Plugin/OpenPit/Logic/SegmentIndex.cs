using System;
using System.Collections.Generic;
using System.Linq;

namespace DraneVik.Plugin.Features.OpenPit.Logic;

/// <summary>
/// Lưới không gian phẳng cho phép thử điểm lân cận cạnh của polyline/polygon trên mặt phẳng XY.
/// Mỗi cạnh được đăng ký vào đúng các ô bị cạnh cắt qua; truy vấn chỉ xét ô chứa điểm.
/// </summary>
public sealed class SegmentIndex
{
    private readonly double _size;
    private readonly double _tol;
    private readonly Dictionary<(long, long), List<(double, double, double, double)>> _cells = new();

    public SegmentIndex(IEnumerable<Breakline> lines, double tolerance = 1e-4, double cellSize = 0.0)
    {
        _tol = tolerance;
        var segs = new List<(double, double, double, double)>();
        foreach (var l in lines)
        {
            int n = l.Points.Count;
            for (int i = 0; i < (l.Closed ? n : n - 1); i++)
            {
                var p = l.Points[i]; var q = l.Points[(i + 1) % n];
                segs.Add((p.X, p.Y, q.X, q.Y));
            }
        }
        _size = cellSize > 0.0 ? cellSize : AutoCell(segs);
        foreach (var s in segs) Register(s);
    }

    public bool IsEmpty => _cells.Count == 0;
    private long Cell(double v) => (long)Math.Floor(v / _size);

    /// <summary>
    /// ≈ 2× chiều dài cạnh trung vị, kẹp ở [0,5; 20] m; 20 m khi không có cạnh.
    /// </summary>
    private static double AutoCell(List<(double, double, double, double)> segs)
    {
        if (segs.Count == 0) return 20.0;
        var len = segs.Select(s => Math.Sqrt((s.Item3 - s.Item1) * (s.Item3 - s.Item1) + (s.Item4 - s.Item2) * (s.Item4 - s.Item2))).ToList();
        len.Sort();
        return Math.Max(0.5, Math.Min(20.0, 2.0 * len[len.Count / 2]));
    }

    private void Register((double, double, double, double) s)
    {
        double minX = Math.Min(s.Item1, s.Item3), maxX = Math.Max(s.Item1, s.Item3);
        double dx = s.Item3 - s.Item1, dy = s.Item4 - s.Item2;
        for (long i = Cell(minX - _tol), i2 = Cell(maxX + _tol); i <= i2; i++)
        {
            // Khoảng Y của đoạn phần nằm trong dải X của ô.
            double x0 = Math.Max(minX, i * _size - _tol), x1 = Math.Min(maxX, (i + 1) * _size + _tol);
            double y0, y1;
            if (Math.Abs(dx) < 1e-12) { y0 = Math.Min(s.Item2, s.Item4); y1 = Math.Max(s.Item2, s.Item4); }
            else
            {
                double t0 = Math.Max(0.0, Math.Min(1.0, (x0 - s.Item1) / dx));
                double t1 = Math.Max(0.0, Math.Min(1.0, (x1 - s.Item1) / dx));
                y0 = Math.Min(s.Item2 + t0 * dy, s.Item2 + t1 * dy);
                y1 = Math.Max(s.Item2 + t0 * dy, s.Item2 + t1 * dy);
            }
            for (long j = Cell(y0 - _tol), j2 = Cell(y1 + _tol); j <= j2; j++)
            {
                if (!_cells.TryGetValue((i, j), out var list)) _cells[(i, j)] = list = new();
                list.Add(s);
            }
        }
    }

    public bool OnSegment(double x, double y)
    {
        if (!_cells.TryGetValue((Cell(x), Cell(y)), out var list)) return false;
        foreach (var s in list)
        {
            double dx = s.Item3 - s.Item1, dy = s.Item4 - s.Item2;
            double len2 = dx * dx + dy * dy;
            double t = len2 < 1e-18 ? 0.0 : Math.Max(0.0, Math.Min(1.0, ((x - s.Item1) * dx + (y - s.Item2) * dy) / len2));
            double rx = s.Item1 + t * dx - x, ry = s.Item2 + t * dy - y;
            if (rx * rx + ry * ry <= _tol * _tol) return true;
        }
        return false;
    }
}
