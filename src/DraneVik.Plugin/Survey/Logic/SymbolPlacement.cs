/*
 * Checks a symbol's stored insertion point against the extent measured in the drawing. LocalBox
 * turns the symbol's primitives into an axis-aligned box around the insertion point after scaling
 * and rotating them. Locate shifts that box by the stored E/N and compares its centre with the
 * centre of a box in drawing coordinates. It moves the point only when the two centres disagree.
 */
namespace DraneVik.Plugin.Features.Survey.Logic;

/// <summary>Hình học đặt ký hiệu: hộp bao trong toạ độ cục bộ và đối chiếu với hộp bao đo được.</summary>
public static class SymbolPlacement
{
    /// <summary>Hộp bao nét vẽ trong toạ độ cục bộ sau khi phóng theo size và xoay rotationDeg. Null khi ký hiệu không có nét nào.</summary>
    public static (double MinX, double MinY, double MaxX, double MaxY)? LocalBox(MapSymbol sym, double size, double rotationDeg)
    {
        var cr = Math.Cos(rotationDeg * Math.PI / 180.0);
        var sr = Math.Sin(rotationDeg * Math.PI / 180.0);
        // The box starts inverted, so if nothing is added (no primitives, only point-less
        // polylines or other kinds) the final check returns null.
        double x0 = double.MaxValue, y0 = double.MaxValue, x1 = double.MinValue, y1 = double.MinValue;
        void Add(double x, double y, double r = 0)
        {
            // Rotates counter-clockwise, then scales by size; circles widen the box by their
            // scaled radius, which rotation leaves unchanged. Example: a line from (−0.5, 0) to
            // (0.5, 0) with size 2 and rotation 90 gives the box (0, −1, 0, 1).
            var cx = size * (x * cr - y * sr);
            var cy = size * (x * sr + y * cr);
            var rr = size * r;
            x0 = Math.Min(x0, cx - rr); y0 = Math.Min(y0, cy - rr);
            x1 = Math.Max(x1, cx + rr); y1 = Math.Max(y1, cy + rr);
        }
        foreach (var p in sym.Prims)
        {
            switch (p.Kind)
            {
                case SymPrimKind.Line:
                    Add(p.X1, p.Y1); Add(p.X2, p.Y2);
                    break;
                case SymPrimKind.Circle:
                    Add(p.X1, p.Y1, p.R);
                    break;
                case SymPrimKind.Poly or SymPrimKind.Fill:
                    if (p.Pts is not null) foreach (var (x, y) in p.Pts) Add(x, y);
                    break;
            }
        }
        return x0 <= x1 ? (x0, y0, x1, y1) : null;
    }

    /// <summary>Vị trí ký hiệu theo hộp bao đo được: tâm hộp đo lệch khỏi tâm dự kiến quá 1% cỡ ký hiệu ⇒ dịch toạ độ theo độ lệch; ngược lại giữ toạ độ đã lưu.</summary>
    public static (double E, double N) Locate(SymbolInstance s, (double MinX, double MinY, double MaxX, double MaxY)? local,
        (double MinX, double MinY, double MaxX, double MaxY)? measured)
    {
        if (measured is not { } m) return (s.E, s.N);
        var cx = (m.MinX + m.MaxX) / 2;
        var cy = (m.MinY + m.MaxY) / 2;
        if (local is not { } h) // không có hộp cục bộ: giữ toạ độ đã lưu nếu nằm trong hộp đo nới thêm nửa cạnh lớn, ngược lại lấy tâm hộp đo
        {
            var rad = 0.5 * Math.Max(m.MaxX - m.MinX, m.MaxY - m.MinY);
            return s.E >= m.MinX - rad && s.E <= m.MaxX + rad && s.N >= m.MinY - rad && s.N <= m.MaxY + rad
                ? (s.E, s.N)
                : (cx, cy);
        }
        // The local box is relative to the insertion point, so its centre plus the stored E/N is
        // where the measured centre should be; local X pairs with E and Y with N.
        var dx = cx - (s.E + (h.MinX + h.MaxX) / 2);
        var dy = cy - (s.N + (h.MinY + h.MaxY) / 2);
        // Example: Size 1.5 m gives a tolerance of 0.015 m. A measured centre 0.05 m away moves
        // the point by that offset, and one 0.01 m away leaves it where it is. The 1e-6 floor
        // keeps a tolerance when Size is zero.
        var tol = Math.Max(1e-6, 0.01 * s.Size);
        return Math.Sqrt(dx * dx + dy * dy) <= tol ? (s.E, s.N) : (s.E + dx, s.N + dy);
    }
}
