/*
 * Orients a blast site in a frame built from its free face, then uses that frame to number hole
 * rows by their Back projection, order each row by Along, pick a default start hole and generate
 * delay links. Every method recomputes Frame from the site's holes, Row values, FreeFaceAngle and
 * FaceGuessed rather than caching it. Because Frame reads the existing row 1, a frame taken after
 * AssignRows rewrites Row values can differ from the one AssignRows used. AutoLink calls
 * AssignRows, then Rows, then Frame, so links are built on fresh rows.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace DraneVik.Plugin.Features.Blasting.Logic
{
    /// <summary>
    /// Hình học bãi nổ: khung tọa độ theo mặt tự do, đánh số hàng, lỗ bắt đầu
    /// mặc định và sinh liên kết tự động.
    ///
    /// Khung tọa độ theo MẶT TỰ DO chứ không theo trục lỗ khoan. <see cref="Frame"/>
    /// là nguồn dùng chung cho việc đánh số hàng (<see cref="AssignRows"/>) và sắp
    /// lỗ trong hàng (<see cref="Rows"/>).
    /// </summary>
    public static class BlastLayout
    {
        /// <summary>
        /// Khung tọa độ bãi: theo góc mặt tự do nếu đã nhập, nếu không thì suy từ hàng 1.
        /// </summary>
        public static BlastFrame Frame(BlastSite s)
        {
            var hs = s.Holes;
            // An entered angle in degrees overrides all geometry; for example, 90° gives c≈0 and
            // sn=1, and the frame is marked known even with no holes.
            if (s.FreeFaceAngle is double fa)
            {
                // (c) góc mặt tự do do người dùng nhập
                double a = fa * Math.PI / 180.0;
                double c = Math.Cos(a), sn = Math.Sin(a);
                return new BlastFrame(c, sn, -sn, c, true);
            }
            if (hs.Count == 0)
            {
                // (a) mặc định: phía âm Y là mặt tự do
                return new BlastFrame(0.0, -1.0, +1.0, 0.0, false);
            }
            // The centroid of all holes is the reference for deciding which way the radial axis
            // points.
            double ox = hs.Average(h => h.X), oy = hs.Average(h => h.Y);
            var row1 = hs.Where(h => h.Row == 1).ToList();
            // Cần hàng 1 và ít nhất một hàng sau để biết chiều.
            bool hasRest = row1.Count > 0 && hs.Any(h => h.Row > 1);
            // Row 1 needs at least two holes to define a direction; otherwise the principal axis
            // of all holes is used.
            var pr = Principal(row1.Count >= 2 ? row1 : hs);
            double ex = pr.X, ey = pr.Y;  // hàng chính
            // Rotating (ex, ey) by +90° gives (-ey, ex); a principal axis of (1, 0) gives radial
            // (0, 1).
            double fx = -ey, fy = ex;  // radial = quay ex,ey +90°
            if (hasRest)
            {
                // (b) có hàng sau: radial hướng về phía tâm hàng 1.
                double dx = row1.Average(h => h.X) - ox, dy = row1.Average(h => h.Y) - oy;
                // The radial axis is flipped to point from the overall centroid toward the row-1
                // centroid. For example, with row 1 at +3 in y relative to the centroid and radial
                // (0, 1), the dot product is 3, so the axis is kept.
                if (dx * fx + dy * fy < 0.0) { fx = -fx; fy = -fy; }
                // Knownness comes from FaceGuessed, which AssignRows sets.
                return new BlastFrame(fx, fy, -fy, fx, !s.FaceGuessed);
            }
            // (d) chỉ một hàng: không chứng minh được chiều — tạm chọn một phía.
            if (fy > 1e-9 || (Math.Abs(fy) <= 1e-9 && fx > 0.0)) { fx = -fx; fy = -fy; }
            return new BlastFrame(fx, fy, -fy, fx, false);
        }

        /// <summary>La bàn theo hình chiếu bằng (dùng khi (d))</summary>
        public static string Compass(double x, double y)
        {
            var w = new[] { "Đông", "Đông Bắc", "Bắc", "Tây Bắc", "Tây", "Tây Nam", "Nam", "Đông Nam" };
            double a = Math.Atan2(y, x) * 180.0 / Math.PI;
            // Atan2 gives an angle from -180° to 180°. Negative angles are shifted into 0–360°,
            // divided into 45° sectors and rounded; % 8 folds 360° back to index 0. For example,
            // (1, 1) gives 45°, which is index 1.
            return w[(int)Math.Round((a < 0 ? a + 360.0 : a) / 45.0) % 8];
        }

        /// <summary>
        /// Cảnh báo để hiện ở thanh trạng thái khi (d) — xem Frame(s). &quot;&quot; khi
        /// chưa có lỗ hoặc mặt tự do đã biết.
        /// </summary>
        public static string GuessNote(BlastSite s)
        {
            if (s.Holes.Count == 0) return "";
            var fr = Frame(s);
            return fr.Known ? "" : $"chưa chọn mặt tự do — hàng 1 tạm lấy phía {Compass(fr.Fx, fr.Fy)}";
        }

        /// <summary>
        /// Hướng chính (PCA) của tâm lỗ, chuẩn hóa về nửa x dương
        /// (x bằng 0 thì y dương). Dưới 2 lỗ trả về (1, 0).
        /// </summary>
        public static (double X, double Y) Principal(IReadOnlyList<BlastHoleRec> hs)
        {
            // With fewer than two holes there is no spread to measure.
            if (hs.Count < 2) return (1.0, 0.0);
            double ox = hs.Average(h => h.X), oy = hs.Average(h => h.Y);
            // a and b sum the squared x and y deviations and c sums their cross products: the
            // unnormalised covariance terms.
            double a = 0, b = 0, c = 0;
            foreach (var h in hs)
            {
                double dx = h.X - ox, dy = h.Y - oy;
                a += dx * dx; b += dy * dy; c += dx * dy;
            }
            // The major axis angle satisfies tan 2θ = 2c/(a−b). For holes (0,0) and (2,2):
            // a=b=c=2, so Atan2(4, 0)=π/2 and θ=π/4, giving (0.707, 0.707).
            double th = 0.5 * Math.Atan2(2.0 * c, a - b);
            double x = Math.Cos(th), y = Math.Sin(th);
            // The same line always yields the same sign, which keeps Frame's later side tests
            // stable.
            if (x < -1e-9 || (Math.Abs(x) <= 1e-9 && y < 0)) { x = -x; y = -y; }
            return (x, y);
        }

        /// <summary>
        /// Đánh số hàng từ hình học: chiếu tâm lỗ lên trục Back của <see cref="Frame"/>,
        /// sang hàng mới khi khoảng cách vượt <paramref name="tol"/>. Hàng 1 là hàng có
        /// giá trị Back nhỏ nhất. Trả về số hàng.
        /// </summary>
        public static int AssignRows(BlastSite s, bool onlyUnknown = true, double tol = 0.0)
        {
            var hs = s.Holes;
            if (hs.Count == 0) return 0;
            // If every hole is already numbered, rows and FaceGuessed are left untouched.
            if (onlyUnknown && hs.All(h => h.Row > 0)) return hs.Max(h => h.Row);
            BlastFrame fr = Frame(s);
            s.FaceGuessed = !fr.Known;
            // The default tolerance is 0.45·B, with a floor of 0.5 and B taken as 5 when unset;
            // B=3 gives 1.35.
            if (tol <= 0) tol = Math.Max(0.5, 0.45 * (s.B > 0 ? s.B : 5.0));
            var ord = hs.OrderBy(h => fr.Back(h.X, h.Y)).ToList();  // radial asc
            int row = 1;
            double prev = fr.Back(ord[0].X, ord[0].Y);
            foreach (var h in ord)
            {
                double a = fr.Back(h.X, h.Y);
                // Only the gap to the previous sorted hole is tested, so many small steps stay in
                // one row. With tol 1.35, Back values 0, 0.2, 3 and 3.1 give rows 1, 1, 2, 2.
                if (a - prev > tol) row++;
                prev = a;
                h.Row = row;
            }
            return row;
        }

        /// <summary>Hàng (chỉ lỗ Row>0), ngang mỗi hàng sort theo fr.Along.</summary>
        public static SortedDictionary<int, List<BlastHoleRec>> Rows(BlastSite s)
        {
            BlastFrame fr = Frame(s);
            var dict = new SortedDictionary<int, List<BlastHoleRec>>();
            // Holes with Row ≤ 0 are skipped, and the SortedDictionary yields rows in ascending
            // number.
            foreach (var g in s.Holes.Where(h => h.Row > 0).GroupBy(h => h.Row))
                dict[g.Key] = g.OrderBy(h => fr.Along(h.X, h.Y)).ToList();
            return dict;
        }

        /// <summary>
        /// Lỗ bắt đầu mặc định: lỗ giữa hàng đầu tiên; chưa có hàng nào thì lỗ đầu tiên.
        /// </summary>
        public static BlastHoleRec DefaultStart(BlastSite s)
        {
            var rows = Rows(s);
            // Returns null when the site has no holes.
            if (rows.Count == 0) return s.Holes.FirstOrDefault();
            var mid = rows.First().Value;
            // An even count takes the lower middle: four holes give index 1.
            return mid[(mid.Count - 1) / 2];
        }

        /// <summary>
        /// Lỗ gần nhất; khi `radius > 0` thì lỗ xa hơn radius không được tính.
        /// </summary>
        public static BlastHoleRec Nearest(IEnumerable<BlastHoleRec> hs, double x, double y, double radius = 0.0)
        {
            BlastHoleRec best = null;
            double bd = double.MaxValue;
            foreach (var h in hs)
            {
                double d = Dist(h.X, h.Y, x, y);
                // The strict less-than keeps the earlier hole on ties.
                if (d < bd) { bd = d; best = h; }
            }
            // The radius is checked only after the search, so a radius of 0 accepts any distance.
            return (best == null || (radius > 0 && bd > radius)) ? null : best;
        }

        public static double Dist(double x1, double y1, double x2, double y2)
            => Math.Sqrt((x1 - x2) * (x1 - x2) + (y1 - y2) * (y1 - y2));

        /// <summary>
        /// Sinh liên kết theo hai mẫu nối:
        /// <list type="bullet">
        ///  <item>THEO HÀNG: trong mỗi hàng nối từ lỗ bắt đầu sang hai bên với
        ///        <paramref name="inRow"/>; giữa các hàng nối lỗ đại diện hàng trước
        ///        sang lỗ đại diện hàng sau với <paramref name="between"/>.</item>
        ///  <item>THÁC NƯỚC (<see cref="AutoLinkMode.Cascade"/>): hàng đầu nối như trên;
        ///        mỗi lỗ của hàng sau nối từ LỖ GẦN NHẤT của hàng trước với
        ///        <paramref name="between"/>.</item>
        /// </list>
        /// </summary>
        public static List<BlastLink> AutoLink(BlastSite s, AutoLinkMode mode, string inRow, string between)
        {
            // With the default onlyUnknown, renumbering happens only when some hole has Row ≤ 0.
            AssignRows(s);
            var rows = Rows(s);
            var links = new List<BlastLink>();
            if (rows.Count == 0) return links;
            BlastFrame fr = Frame(s);
            BlastHoleRec st = s.Starts.Count > 0 ? s.FindHole(s.Starts[0]) : null;
            if (st == null) st = DefaultStart(s);
            BlastHoleRec startHole = st;
            // The start's Along position sets each row's representative and the cascade's distance
            // test.
            double startAlong = fr.Along(startHole.X, startHole.Y);
            var rowNums = rows.Keys.ToList();
            BlastHoleRec prevRep = null;
            List<BlastHoleRec> prevRow = null;
            foreach (int rn in rowNums)
            {
                var row = rows[rn];
                int si = row.IndexOf(startHole);
                if (si < 0)   // lỗ bắt đầu không thuộc hàng này → lỗ gần nhất theo Along
                    si = Enumerable.Range(0, row.Count).OrderBy(
                        i => Math.Abs(fr.Along(row[i].X, row[i].Y) - startAlong)).First();
                var rep = row[si];
                // In cascade mode only the first row is chained this way.
                if (mode == AutoLinkMode.ByRow || prevRow == null)
                {
                    // Chains run outward from the representative. With 5 holes and si=2, the links
                    // are 2→3, 3→4, then 2→1, 1→0.
                    for (int i = si; i + 1 < row.Count; i++)
                        links.Add(new BlastLink { From = row[i].Name, To = row[i + 1].Name, Delay = inRow });
                    for (int i = si; i - 1 >= 0; i--)
                        links.Add(new BlastLink { From = row[i].Name, To = row[i - 1].Name, Delay = inRow });
                    if (prevRep != null)
                        links.Add(new BlastLink { From = prevRep.Name, To = rep.Name, Delay = between });
                }
                else
                {
                    // Cascade: mỗi lỗ hàng sau nối từ lỗ gần nhất của hàng trước, trong
                    // số các lỗ không xa lỗ bắt đầu hơn nó (theo Along); không có thì
                    // xét cả hàng trước.
                    foreach (var lh in row)
                    {
                        double along = fr.Along(lh.X, lh.Y);
                        // A previous-row hole qualifies when it is no farther from the start along
                        // the row than this hole and does not share its Along position. Because &&
                        // binds tighter than ||, a hole at the start's Along position accepts the
                        // whole previous row.
                        var cand = prevRow.Where(p =>
                            Math.Abs(fr.Along(p.X, p.Y) - startAlong) <= Math.Abs(along - startAlong) + 1e-6
                            && Math.Abs(fr.Along(p.X, p.Y) - along) > 1e-6
                            || Math.Abs(along - startAlong) < 1e-6).ToList();
                        if (cand.Count == 0) cand = prevRow;
                        // Distance is measured in plan; on ties the first hole in Along order is
                        // kept.
                        var from = cand.OrderBy(p => Dist(p.X, p.Y, lh.X, lh.Y)).First();
                        links.Add(new BlastLink { From = from.Name, To = lh.Name, Delay = between });
                    }
                }
                // prevRep is read only by the by-row branch, while prevRow feeds the next row's
                // cascade.
                prevRep = rep; prevRow = row;
            }
            return links;
        }
    }
}
