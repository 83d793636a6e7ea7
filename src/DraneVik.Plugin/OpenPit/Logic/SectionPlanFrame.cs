/*
 * Builds plan-view frames around cross-section lines and places labels and cut marks outside them,
 * with no drawing calls so the geometry can be checked on its own. Every entry point first runs
 * the lines through Valid, which drops lines with fewer than two points and sorts the rest by
 * Station, so "first" and "last" always mean lowest and highest station. AxisRect projects every
 * point onto a unit axis basis and returns four corners in a fixed order. FrameLabel depends on
 * that order, through SignedArea, to find the outward side. StationDir gives the forward direction
 * that LineLabel pushes against and CutMark turns toward.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace DraneVik.Plugin.Features.OpenPit.Logic
{
    /// <summary>Khung phủ lên cửa sổ bình đồ + nhãn đặt ra khỏi khung — tách khỏi vẽ để kiểm được.</summary>
    public static class SectionPlanFrame
    {
        /// <summary>Khung theo kiểu <paramref name="kind"/>, hoặc null khi không dựng được.</summary>
        public static List<(double x, double y)>? Frame(PlanFrameKind kind, IReadOnlyList<SectionLine> lines, IReadOnlyList<(double x, double y)> axis)
        {
            // Any kind other than LineEnds or AxisRect returns null, the same result as a frame
            // that cannot be built.
            return kind switch
            {
                PlanFrameKind.LineEnds => LineEnds(lines),
                PlanFrameKind.AxisRect => AxisRect(lines, axis),
                _ => null,
            };
        }

        /// <summary>Khung nối hai đầu mút các đường đo, xếp theo lý trình.</summary>
        public static List<(double x, double y)>? LineEnds(IReadOnlyList<SectionLine> lines)
        {
            // The polygon is built from the station-sorted copy, so the order of the input lines
            // does not matter.
            List<SectionLine> ordered = Valid(lines);
            return SectionLayout.BandPolygon(ordered);
        }

        /// <summary>Khung chữ nhật theo hướng trục (đầu → cuối trục), bao đúng các điểm đo.
        /// Không có trục thì lấy phương vuông góc với tuyến đầu. Ít hơn hai tuyến thì null.</summary>
        public static List<(double x, double y)>? AxisRect(IReadOnlyList<SectionLine> lines, IReadOnlyList<(double x, double y)> axis)
        {
            List<SectionLine> ordered = Valid(lines);
            // A single line has no first-to-last span to orient the rectangle.
            if (ordered.Count < 2) return null;
            double ux = 0, uy = 0;
            // The axis direction is the chord from its first vertex to its last; bends in between
            // are ignored.
            if (axis != null && axis.Count >= 2)
            {
                double dx = axis[axis.Count - 1].x - axis[0].x;
                double dy = axis[axis.Count - 1].y - axis[0].y;
                uy = dy;
                ux = dx;
            }
            // A missing or one-point axis, or one whose first and last vertices coincide, falls
            // back to the first line's chord turned counter-clockwise.
            if (Len(ux, uy) < 1e-9)
            {
                (ux, uy) = LeftOf(Dir(ordered[0]));
            }
            var n = Len(ux, uy);
            // Still zero only when the first line's two end points coincide.
            if (n < 1e-9) return null;
            var u0 = ux / n;
            var u1 = uy / n;
            uy = u1;
            ux = u0;
            (var first, double y0) = Mid(ordered[0]);
            (var last, double y1) = Mid(ordered[ordered.Count - 1]);
            // (x1, y2) is the vector from the midpoint of the first section to the midpoint of the
            // last.
            var x1 = last - first;
            var y2 = y1 - y0;
            // Tuyến đầu→cuối phải thuận hướng trục, không thì khung lệch và lộn hai mút.
            if (x1 * ux + y2 * uy < 0) { ux = -ux; uy = -uy; }
            // v is u turned 90° counter-clockwise, so (u, v) is a right-handed orthonormal basis
            // and ptAt maps coordinates back by the transpose.
            double vx = -uy, vy = ux;
            double umin = double.MaxValue, umax = double.MinValue, vmin = double.MaxValue, vmax = double.MinValue;
            // Every vertex bounds the rectangle, not only the end points. Example: u = (1, 0) and
            // points (0, -5), (0, 5), (20, 5) give u from 0 to 20 and v from -5 to 5.
            foreach (var l in ordered)
            {
                foreach (var pt in l.Points)
                {
                    var u = pt[0] * ux + pt[1] * uy;
                    var v = pt[0] * vx + pt[1] * vy;
                    umin = Math.Min(umin, u); umax = Math.Max(umax, u);
                    vmin = Math.Min(vmin, v); vmax = Math.Max(vmax, v);
                }
            }
            // Corners run clockwise: start-left, end-left, end-right, start-right. The closing
            // edge therefore lies across the start of the axis, and FrameLabel puts the label
            // there. With the example above the corners are (0, 5), (20, 5), (20, -5), (0, -5).
            return [ptAt(umin, vmax), ptAt(umax, vmax), ptAt(umax, vmin), ptAt(umin, vmin)];

            (double, double) ptAt(double u, double v) => (u * ux + v * vx, u * uy + v * vy);
        }

        /// <summary>Nhãn nằm ngoài khung, giữa cạnh cuối → đầu.</summary>
        public static PlanLabel? FrameLabel(IReadOnlyList<(double x, double y)> frame, double offset)
        {
            // Fewer than three vertices enclose no area, so there is no outward side.
            if (frame.Count < 3) return null;
            var (bx, by) = frame[frame.Count - 1];
            var (ex, ey) = frame[0];
            var dx = ex - bx;
            var dy = ey - by;
            if (Len(dx, dy) < 1e-9) return null;
            // For a counter-clockwise ring (positive area) the outside is to the right of the
            // edge; for a clockwise ring it is to the left. In the AxisRect example the edge (0,
            // -5)→(0, 5) has direction (0, 10) and the area is negative, giving outward (-10, 0),
            // behind the first section.
            var t = SignedArea(frame) >= 0 ? (dy, -dx) : (-dy, dx);
            return EdgeLabel(frame[frame.Count - 1], frame[0], t, offset);
        }

        /// <summary>Nhãn ngoài tuyến đầu, đẩy ngược chiều tiến của lý trình.</summary>
        public static PlanLabel? LineLabel(IReadOnlyList<SectionLine> lines, double offset)
        {
            List<SectionLine> ordered = Valid(lines);
            if (ordered.Count == 0) return null;
            // The label is pushed against the forward station direction, so it lands before the
            // first section.
            var (sx, sy) = StationDir(ordered, 0);
            List<double[]> pts = ordered[0].Points;
            // The edge runs from the last point to the first, so only the chord of a bent line is
            // used and its midpoint can lie off the polyline.
            return EdgeLabel(
                (pts[pts.Count - 1][0], pts[pts.Count - 1][1]),
                (pts[0][0], pts[0][1]),
                (-sx, -sy),
                offset);
        }

        /// <summary>Nhãn giữa một cạnh, đẩy ra theo <paramref name="outward"/>.</summary>
        public static PlanLabel? EdgeLabel((double x, double y) a, (double x, double y) b, (double x, double y) outward, double offset)
        {
            var dx = b.x - a.x;
            var dy = b.y - a.y;
            var n = Len(outward.x, outward.y);
            // A zero-length edge or a zero outward vector leaves no defined position or rotation.
            if (Len(dx, dy) < 1e-9 || n < 1e-9) return null;
            var ox = outward.x / n;
            var oy = outward.y / n;
            double mx = (a.x + b.x) / 2, my = (a.y + b.y) / 2;
            // The label sits at the edge midpoint, moved offset units along the unit outward
            // vector, and that unit vector is returned with it.
            return new PlanLabel(mx + ox * offset, my + oy * offset, Readable(Math.Atan2(dy, dx)), ox, oy);
        }

        /// <summary>Nghiêng nằm trong ±90° để chữ không lộn đầu.</summary>
        public static double Readable(double angle)
        {
            // IEEERemainder brings the angle into [-π, π] before the half-turn fold.
            angle = Math.IEEERemainder(angle, 2 * Math.PI);
            // The result lies in (-π/2, π/2]: 3π/4 becomes -π/4 and -π/2 becomes π/2. The 1e-12
            // tolerance sends near-vertical text to +90° so it always reads one way.
            if (angle > Math.PI / 2) angle -= Math.PI;
            else if (angle <= -Math.PI / 2 + 1e-12) angle += Math.PI;
            return angle;
        }

        /// <summary>Hướng tiến theo lý trình: giữa tuyến này nối giữa tuyến kế; không suy được thì
        /// lấy phương vuông góc với chính tuyến.</summary>
        public static (double x, double y) StationDir(IReadOnlyList<SectionLine> ordered, int i)
        {
            double dx = 0, dy = 0;
            if (ordered.Count >= 2)
            {
                // The last line has no next line, so the pair (i-1, i) is used instead.
                var j = i + 1 < ordered.Count ? i : i - 1;
                (var ax, var ay) = Mid(ordered[j]);
                (var bx, var by) = Mid(ordered[j + 1]);
                dx = bx - ax;
                dy = by - ay;
            }
            // Happens with a single line or coincident midpoints; the line's own chord is turned
            // counter-clockwise instead.
            if (Len(dx, dy) < 1e-9) (dx, dy) = LeftOf(Dir(ordered[i]));
            var n = Len(dx, dy);
            // Returns (0, 0) only when the line's own end points also coincide.
            return n < 1e-12 ? (0, 0) : (dx / n, dy / n);
        }

        /// <summary>Ký hiệu cắt tại một mút: nét ngắn dọc tuyến (không quá 40% chiều dài tuyến)
        /// và mũi tên quay về phía tiến của lý trình; null khi không xác định được chiều tuyến.</summary>
        public static PlanCutMark? CutMark(IReadOnlyList<(double x, double y)> pts, bool atStart, (double x, double y) stationDir, double stroke, double arrowLen, double arrowBase)
        {
            (double tx, double ty)? t = EndDir(pts, atStart);
            // EndDir gives a unit vector that points out of the line at this end.
            if (t == null) return null;
            (double tx, double ty) = t.Value;
            var p = atStart ? pts[0] : pts[pts.Count - 1];
            double nx = -ty, ny = tx;
            (double, double) At(double along, double side) => (p.x + tx * along + nx * side, p.y + ty * along + ny * side);
            // n is the side normal, flipped onto the forward-station side so the arrow apex points
            // along the stations.
            if ((nx * stationDir.x + ny * stationDir.y) < 0) { (nx, ny) = (-nx, -ny); }
            double total = 0;
            for (int i = 1; i < pts.Count; i++) total += Len(pts[i].x - pts[i - 1].x, pts[i].y - pts[i - 1].y);
            // The stub never exceeds 40% of the polyline length: a stroke of 5 on a 10-unit line
            // gives 4.
            double stub = Math.Min(stroke, total * 0.4);
            // Because t points outward, At(-stub, 0) lies inside the line, so the stroke runs
            // inward from the end point. p, At(arrowBase, 0) and At(arrowBase/2, arrowLen) span a
            // base of length arrowBase outward from p, with the apex arrowLen to the station side
            // of the base midpoint.
            return new PlanCutMark(At(-stub, 0), p, p, At(arrowBase, 0), At(arrowBase / 2, arrowLen), tx, ty, arrowBase);
        }

        /// <summary>Chiều hướng ra ngoài tại mút, bỏ qua các đỉnh trùng mút; null khi không có.</summary>
        public static (double x, double y)? EndDir(IReadOnlyList<(double x, double y)> pts, bool atStart)
        {
            if (pts.Count < 2) return null;
            var anchor = atStart ? pts[0] : pts[pts.Count - 1];
            for (var i = 1; i < pts.Count; i++)
            {
                // Walks inward from the anchor so repeated vertices at the end are skipped; anchor
                // minus neighbour points outward.
                var p = atStart ? pts[i] : pts[pts.Count - 1 - i];
                var dx = anchor.x - p.x;
                var dy = anchor.y - p.y;
                var n = Len(dx, dy);
                if (n >= 1e-9) return (dx / n, dy / n);
            }
            // Reached when every vertex coincides with the anchor within 1e-9.
            return null;
        }

        /// <summary>Bề rộng ước lượng của <paramref name="text"/> cao <paramref name="h"/>:
        /// 0,7 h mỗi ký tự.</summary>
        public static double TextWidth(string text, double h) => Math.Max(1, text.Length) * 0.7 * h;

        /// <summary>Khoảng đẩy tên ra: khe hở + gap + nửa hộp chữ chiếu lên hướng đẩy.</summary>
        public static double NameDistance(double ox, double oy, string text, double h, double clear, double gap)
            => clear + gap + Math.Abs(ox) * TextWidth(text, h) / 2 + Math.Abs(oy) * h / 2;

        /// <summary>Chữ nhãn: tên bộ in hoa, số tuyến, khoảng cách (khi có trục) và trước → sau.</summary>
        public static string LabelText(SectionSet set)
        {
            // Example: name "k1" with 12 lines gives "K1 · 12 tuyến".
            var text = string.Format("{0} · {1} tuyến", set.Name.ToUpperInvariant(), set.Lines.Count);
            // Invariant culture with "0.##" keeps a dot and at most two decimals: 12.345 gives
            // "12.35" and 20 gives "20".
            if (set.HasAxis && set.Spacing > 0) text += " · cách " + set.Spacing.ToString("0.##", CultureInfo.InvariantCulture) + " m";
            // Before and after are added only when both are non-empty.
            if (set.Before.Length > 0 && set.After.Length > 0) text += " · " + set.Before + " → " + set.After;
            return text;
        }

        /// <summary>
        /// OrderBy is stable, so lines with equal Station keep their input order.
        /// </summary>
        static List<SectionLine> Valid(IReadOnlyList<SectionLine> lines) => [.. lines.Where(l => l.Points.Count >= 2).OrderBy(l => l.Station)];
        /// <summary>
        /// Chord from the first vertex to the last, not normalized.
        /// </summary>
        static (double x, double y) Dir(SectionLine l) => (l.Points[l.Points.Count - 1][0] - l.Points[0][0], l.Points[l.Points.Count - 1][1] - l.Points[0][1]);
        /// <summary>Xoay ngược chiều kim đồng hồ 90°.</summary>
        static (double x, double y) LeftOf((double x, double y) d) => (-d.y, d.x);
        /// <summary>
        /// Midpoint of the chord between the end points, not of the polyline.
        /// </summary>
        static (double x, double y) Mid(SectionLine l) => ((l.Points[0][0] + l.Points[l.Points.Count - 1][0]) / 2, (l.Points[0][1] + l.Points[l.Points.Count - 1][1]) / 2);
        /// <summary>
        /// Shoelace formula, positive for counter-clockwise rings: the square (0,0), (1,0), (1,1),
        /// (0,1) gives 1.
        /// </summary>
        static double SignedArea(IReadOnlyList<(double x, double y)> poly)
        {
            double a = 0;
            for (int i = 0; i < poly.Count; i++)
            {
                var (sx, sy) = poly[i];
                // The modulo wraps the last vertex back to the first to close the ring.
                var (tx, ty) = poly[(i + 1) % poly.Count];
                a += sx * ty - tx * sy;
            }
            return a / 2;
        }
        static double Len(double x, double y) => Math.Sqrt(x * x + y * y);
    }
}
