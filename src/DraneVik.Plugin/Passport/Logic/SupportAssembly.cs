/*
 * Turns a validated support profile into bar outlines, clamps and ties for one assembly state,
 * then derives the heights shown on the passport. Build lays a bar centreline along the profile
 * and expresses every position as an arc length from the left foot. The right side is taken as the
 * mirror, total minus s, so the profile is treated as symmetric. Columns, crossbar and joints are
 * cut from that one path with Sub and placed with PathOps.At. NestedColumn, MakeBar and Assemble
 * then turn each cut into inner and outer faces, a lip and a closed loop. SideHeights reads only a
 * finished result, so it runs after Build.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace DraneVik.Plugin.Features.Passport.Logic
{
    /// <summary>
    /// Lắp dựng bộ chống từ tiết diện thiết kế: hai CỘT, XÀ, các vòng đệm mối nối/đỉnh/thân cột
    /// và giằng thép, vàng gỗ theo trạng thái lắp.
    /// </summary>
    public static class SupportAssembly
    {
        public static SupportAssemblyResult Build(SupportProfile p,
                                                  AssemblyState state = AssemblyState.Du,
                                                  AssemblyOptions? options = null)
        {
            // Invalid profiles are rejected before any geometry is made. Without explicit options,
            // the settings come from the profile itself.
            string? err = ProfileGeometry.Validate(p);
            if (err != null) throw new ArgumentException(err, nameof(p));
            var o = options ?? AssemblyOptions.From(p);

            double h = p.SteelHeight;
            double emb = p.Embed;
            double ole = Math.Max(0, p.Overlap);
            // Nesting shifts the columns inward by a fraction of the steel height, and the
            // HinhThang kind never nests. Example: NestRatio 0.4 with h 110 gives a nest of 44,
            // and a negative ratio gives 0.
            double nest = p.Kind == ProfileKind.HinhThang ? 0 : Math.Max(0, o.NestRatio) * h;

            // The left column is cut from 0, so arc lengths start at the left foot and reach the
            // right foot at total.
            var axis = ProfileGeometry.Contour(p, h / 2, -emb);
            double total = PathOps.Length(axis);

            var bars = new List<SupportBar>();
            var gongs = new List<SupportGong>();
            var ties = new List<SupportTie>();

            // Giằng/vàng tại hoành độ cong cl trên trục; ở hai vai dịch vào trong nest/2 theo cột lồng.
            void Tie(TiePlace pl, TieKind ci, double cl)
            {
                // At returns the point and direction at arc length cl, and the tie stores the Left
                // vector of that direction as its normal. At the shoulders the point moves by
                // nest/2 against that vector, the same placement the nested joint clamps use.
                var (mp, n, _) = PathOps.At(axis, cl);
                double shift = pl is TiePlace.VaiTrai or TiePlace.VaiPhai ? -nest / 2 : 0;
                ties.Add(new SupportTie(pl, ci, mp + n.Left * shift, n.Left));
            }
            // ChiXa leaves out the columns and ChiCot leaves out the crossbar. Joint clamps and
            // wooden struts appear only in state Du.
            bool inclCot = state != AssemblyState.ChiXa;
            bool inclXa = state != AssemblyState.ChiCot;
            double joinL, joinR;

            /* -------------------------------------------------------------------
               A.1 · HÌNH THANG — xà thẳng nằm ngang gác trên hai cột
               ------------------------------------------------------------------- */
            if (p.Kind == ProfileKind.HinhThang)
            {
                // Vai tại cao độ H trên trục; không giao thì lấy 1/3 chiều dài trục.
                var cho = ArcAtY(axis, p.Height, fromStart: true);
                // The shoulder is the first point where the centreline reaches Height, or a third
                // of the length if it never does. The right shoulder is its mirror.
                double sSh = cho ?? total / 3;
                joinL = sSh;
                joinR = total - sSh;

                // CỘT: từ chân đến vai.
                if (inclCot)
                {
                    // Here the columns stop exactly at the shoulders, and the crossbar is a
                    // separate straight bar.
                    bars.Add(MakeBar(BarKind.CotTrai, Sub(axis, 0, joinL), h));
                    bars.Add(MakeBar(BarKind.CotPhai, Sub(axis, joinR, total), h));
                }

                // XÀ: đoạn thẳng nằm ngang ở cao độ H + h/2, nhô quá mỗi vai ole/2.
                var (cs, _, _) = PathOps.At(axis, sSh);
                // The crossbar reaches the shoulder's distance from x = 0 plus ole/2 on each side,
                // at height Height + h/2. Example: a shoulder at x = −1500 with ole 350 gives a
                // bar from −1675 to 1675.
                double half = Math.Abs(cs.X) + ole / 2;
                double land = p.Height + h / 2;
                if (inclXa)
                    bars.Add(MakeBar(BarKind.Xa,
                        new List<PathSeg> { new PathSeg(new V2(-half, land), new V2(half, land), 0) }, h));

                // MỐI NỐI: mỗi bên JointGongs vòng đệm, chia đều trên đoạn max(ole/2; h) tính từ vai xuống cột.
                if (state == AssemblyState.Du && o.JointGongs > 0)
                {
                    foreach (int sd in new[] { -1, +1 })
                        for (var t = 0; t < o.JointGongs; t++)
                        {
                            // Clamp t sits at the centre of its share of a span max(ole/2, h),
                            // measured down the column from the shoulder. Example: 3 clamps, ole
                            // 350 and h 110 give a span of 175 and offsets of about 29, 88 and
                            // 146.
                            double off = (t + 0.5) / o.JointGongs * Math.Max(ole / 2, h);
                            double s = sd < 0 ? sSh - off : joinR + off;
                            var (q, n, _) = PathOps.At(axis, s);
                            gongs.Add(new SupportGong(GongKind.MoiNoi, q, n.Left, sd));
                        }
                }

                // ĐỈNH: vòng đệm giữa xà, hướng thẳng đứng.
                if (inclXa && o.CrownGong)
                    gongs.Add(new SupportGong(GongKind.Dinh, new V2(0, land), new V2(0, 1), 0));
            }
            else
            {
                /* -----------------------------------------------------------
                   A.2 · Các kiểu khác — xà theo trục, cột lồng, mối nối chồng ole
                   ----------------------------------------------------------- */
                joinR = Project(axis, ProfileGeometry.JointRight(p));
                // The right joint is the centreline point nearest JointRight, and the left joint
                // is its mirror.
                joinL = total - joinR;

                // MỐI NỐI: đoạn chồng ole đặt đối xứng quanh mỗi điểm nối.
                double jh = ole / 2;
                // Each overlap of length ole is centred on its joint. It must end more than 1 from
                // both feet, and the two overlaps must not meet. Example: total 10000, joinR 7000
                // and ole 350 give overlaps 2825–3175 and 6825–7175, which pass.
                if (joinL - jh <= 1 || joinR + jh >= total - 1 || joinL + jh >= joinR - jh)
                    throw new ArgumentException($"{p.Code}: mối nối {ole:0} mm quá dài so với vì", nameof(p));

                // CỘT LỒNG — dịch dần vào trong, đủ nest ở đầu mối nối.
                if (inclCot)
                {
                    // Each column runs ole/2 past its joint toward the crown.
                    bars.Add(NestedColumn(BarKind.CotTrai, Sub(axis, 0, joinL + jh), h, nest));
                    bars.Add(NestedColumn(BarKind.CotPhai, Sub(axis, joinR - jh, total), h, nest));
                }

                // The crossbar runs ole/2 past each joint toward the feet, so crossbar and column
                // overlap over exactly ole.
                if (inclXa) bars.Add(MakeBar(BarKind.Xa, Sub(axis, joinL - jh, joinR + jh), h));

                // vòng đệm mối nối tại JointFractions của đoạn chồng, tính từ phía xà
                if (state == AssemblyState.Du && o.JointGongs > 0)
                    foreach (var (qj, sd) in new[] { (joinL, -1), (joinR, +1) })
                        foreach (double t in JointFractions(o.JointGongs))
                        {
                            // t is measured from the crossbar's end of the overlap, which is joinR
                            // + jh on the right and joinL − jh on the left. Example: ole 350 and t
                            // 0.18 put the clamp 63 from that end.
                            double s = sd > 0 ? qj + jh - t * ole : qj - jh + t * ole;
                            var (q, n, _) = PathOps.At(axis, s);
                            // The clamp sits halfway along the column's inward shift, and its Grip
                            // adds the nest to the steel height.
                            gongs.Add(new SupportGong(GongKind.MoiNoi,
                                q - n.Left * (nest / 2), n.Left, sd) { Grip = h + nest });
                        }

                // ĐỈNH: vòng đệm giữa trục.
                if (inclXa && o.CrownGong)
                {
                    var (qd, n, _) = PathOps.At(axis, total / 2);
                    gongs.Add(new SupportGong(GongKind.Dinh, qd, n.Left, 0) { Grip = h });
                }
            }

            // VÒNG THÂN CỘT — mỗi bên một cái ở cao độ SideTieRatio·H, chỉ khi nằm dưới mối nối.
            double ySide = o.SideTieRatio * p.Height;
            double? yD = ArcAtY(axis, ySide, fromStart: true);
            // A flank clamp exists only where the centreline reaches SideTieRatio·Height more than
            // 1 below the lower end of the left overlap. Example: joinL 3000 and ole 350 need yD
            // under 2824. The same flag gates the flank ties.
            bool kept = yD is double yHong && yHong < joinL - ole / 2 - 1;
            if (inclCot && o.ColumnGong && kept)
            {
                foreach (int sd in new[] { -1, +1 })
                {
                    // Only the left crossing is searched, and the right clamp is placed at its
                    // mirror.
                    double s = sd < 0 ? yD!.Value : total - yD!.Value;
                    var (q, t, _) = PathOps.At(axis, s);
                    gongs.Add(new SupportGong(GongKind.ThanCot, q, t.Left, sd));
                }
            }

            /* ===========================================================
               B · GIẰNG / VÀNG — số lượng + vị trí theo TRẠNG THÁI lắp
               =========================================================== */

            // GIẰNG THÉP — ở đỉnh và hai hông.
            if (o.Giang)
            {
                // Steel ties do not depend on state Du. They follow the crown and flank clamps, so
                // a tie appears only where its clamp does.
                if (inclXa && o.CrownGong) Tie(TiePlace.Dinh, TieKind.GiangThep, total / 2);
                if (inclCot && o.ColumnGong && kept)
                {
                    Tie(TiePlace.HongTrai, TieKind.GiangThep, yD!.Value);
                    Tie(TiePlace.HongPhai, TieKind.GiangThep, total - yD!.Value);
                }
            }

            // VÀNG GỖ — đỉnh, hai vai, hai hông; chỉ khi lắp đủ.
            if (state == AssemblyState.Du && o.Vang)
            {
                // Each strut lies g along the centreline from its clamp. The crown strut lies
                // toward the left foot, the HinhThang shoulder struts lie on the column side, and
                // the flank struts lie toward the crown.
                double g = o.VangGap;
                double frac = VangFraction(o.JointGongs);                 // giữa khoảng trống lớn nhất của mối nối
                double jhv = ole / 2;
                Tie(TiePlace.Dinh, TieKind.VangGo, total / 2 - g);
                if (p.Kind == ProfileKind.HinhThang)
                {
                    Tie(TiePlace.VaiTrai, TieKind.VangGo, joinL - g);
                    Tie(TiePlace.VaiPhai, TieKind.VangGo, joinR + g);
                }
                else                                                      // trong đoạn chồng của mối nối
                {
                    // frac uses the same measure as the joint clamps, from the crossbar end.
                    // Example: 3 clamps give frac 0.615, and with ole 350 the strut lies about 215
                    // from that end.
                    Tie(TiePlace.VaiTrai, TieKind.VangGo, joinL - jhv + frac * ole);
                    Tie(TiePlace.VaiPhai, TieKind.VangGo, joinR + jhv - frac * ole);
                }
                if (kept) { Tie(TiePlace.HongTrai, TieKind.VangGo, yD!.Value + g); Tie(TiePlace.HongPhai, TieKind.VangGo, total - yD!.Value - g); }
            }
            return new SupportAssemblyResult(p, state, o, bars, gongs, ties, ole, joinL, joinR);
        }

        /// <summary>
        /// Vị trí tương đối của <paramref name="n"/> vòng đệm trong đoạn chồng [0;1]: chia đều,
        /// riêng n = 3 dùng 0,18 • 0,39 • 0,84.
        /// </summary>
        public static double[] JointFractions(int n) => n == 3
            ? new[] { 0.18, 0.39, 0.84 }
            : Enumerable.Range(0, n).Select(i => (i + 0.5) / n).ToArray();

        /// <summary>
        /// Giữa khoảng trống lớn nhất giữa các vòng đệm mối nối (kể cả hai mép 0 và 1).</summary>
        public static double VangFraction(int n)
        {
            // With the edges 0 and 1 added, the midpoint of the widest interval is returned, and
            // on equal gaps the first one wins. Example: n = 3 gives 0, 0.18, 0.39, 0.84, 1, so
            // the widest gap is 0.39–0.84 and the result is 0.615. n ≤ 0 gives 0.5, and Math.Max
            // keeps a negative n out of Enumerable.Range.
            var pts = new List<double> { 0 };
            pts.AddRange(JointFractions(Math.Max(0, n)));
            pts.Add(1);
            int k = 0;
            for (int i = 1; i < pts.Count - 1; i++)
                if (pts[i + 1] - pts[i] > pts[k + 1] - pts[k]) k = i;
            return (pts[k] + pts[k + 1]) / 2;
        }

        /// <summary>Góc (độ) của điểm q so với tâm đỉnh vòm, đo từ phương ngang.</summary>
        public static double AngleFromCrown(SupportProfile p, V2 q)
        {
            var vd = ProfileGeometry.Vault(p) ?? throw new InvalidOperationException("Chỉ dùng cho vòm");
            var d = q - vd.CrownCenter;
            // Using |dx| gives mirror points the same angle. The result runs from −90 to 90
            // degrees and is positive above the crown centre.
            return Math.Atan2(d.Y, Math.Abs(d.X)) * 180 / Math.PI;
        }

        /* -----------------------------------------------------------
           C · CAO ĐỘ
           ----------------------------------------------------------- */

        /// <summary>Cao độ hình học của lắp dựng: đáy gầm, đỉnh xà và cao độ từng loại mối nối/giằng.</summary>
        public static SupportSideHeights SideHeights(SupportAssemblyResult a)
        {
            var p = a.Profile;
            // ytHi is the top of all bars, gd is the highest column top and gt is the lowest
            // crossbar bottom. A sentinel left untouched means no bar of that kind, which becomes
            // a fallback top or NaN.
            double ytHi = double.MinValue, gd = double.MinValue, gt = double.MaxValue;
            foreach (var b in a.Bars)
            {
                var (lo, hi) = PathOps.Bounds(b.Outline);
                ytHi = Math.Max(ytHi, hi.Y);
                if (b.Kind == BarKind.Xa) gt = Math.Min(gt, lo.Y); else gd = Math.Max(gd, hi.Y);
            }
            // Side ≥ 0 covers right-side clamps plus centred ones (Side 0), so each mirrored pair
            // counts once. Each steel tie's span is |Normal.Left.Y|·GiangWidth +
            // |Normal.Y|·GiangThick.
            return new SupportSideHeights(-p.Embed,
                ytHi == double.MinValue ? p.Height + p.SteelHeight : ytHi,
                gd == double.MinValue ? double.NaN : gd,
                gt == double.MaxValue ? double.NaN : gt,
                a.Gongs.Where(g => g.Side >= 0).Select(g => g.Center.Y).OrderBy(y => y).ToList(),
                RightSide(a.Ties, TieKind.VangGo).Select(t => t.Center.Y).ToList(),
                RightSide(a.Ties, TieKind.GiangThep).Select(t => t.Center.Y).ToList())
                // bề rộng + bề dày từng đòn giằng chiếu lên phương đứng
                { GiangSpans = RightSide(a.Ties, TieKind.GiangThep)
                    .Select(t => Math.Abs(t.Normal.Left.Y) * a.Options.GiangWidth + Math.Abs(t.Normal.Y) * a.Options.GiangThick).ToList() };
        }

        /// <summary>Giằng/vàng phía phải (đỉnh, vai phải, hông phải) của loại <paramref name="k"/>, xếp theo cao độ.</summary>
        static IEnumerable<SupportTie> RightSide(IEnumerable<SupportTie> ties, TieKind k)
            => ties.Where(t => t.Kind == k && t.Place is TiePlace.Dinh or TiePlace.VaiPhai or TiePlace.HongPhai)
                   .OrderBy(t => t.Center.Y);

        /* -----------------------------------------------------------
           internals
           ----------------------------------------------------------- */

        /// <summary>Cột LỒNG: mặt trong/ngoài dịch vào trong theo góc quay pháp tuyến so với chân —
        /// bằng 0 ở chân, đủ <paramref name="nest"/> ở đầu còn lại.</summary>
        static SupportBar NestedColumn(BarKind kind, List<PathSeg> axis, double h, double nest)
        {
            // Without nesting, the column is an ordinary bar.
            if (nest <= 0) return MakeBar(kind, axis, h);

            bool left = kind == BarKind.CotTrai;
            double total = PathOps.Length(axis);
            // tFoot is the path direction at the foot, taken at the start for the left column and
            // at the end for the right.
            var tFoot = left ? PathOps.At(axis, 0).Item2 : PathOps.At(axis, total).Item2;
            var ss = new List<double>();
            double acc = 0;
            foreach (var seg in axis)
            {
                // One sample is taken per straight segment and about one per degree of arc, with
                // at least two, plus the end. The shifted faces are rebuilt as straight lines
                // through these samples, so arcs become polylines.
                int k = seg.IsArc ? Math.Max(2, (int)Math.Ceiling(Math.Abs(seg.Sweep) * 180 / Math.PI)) : 1;
                for (int i = 0; i < k; i++) ss.Add(acc + seg.Length * i / k);
                acc += seg.Length;
            }
            ss.Add(total);
            double tFootAng(double s) => Math.Acos(Math.Max(-1, Math.Min(1, PathOps.At(axis, s).Item2.Dot(tFoot))));
            // cEnd is 1 − cos of the whole turn from foot to joint end. A column that does not
            // turn cannot be nested by this rule and stays plain.
            double cEnd = 1 - Math.Cos(tFootAng(left ? total : 0));
            if (cEnd < 1e-6) return MakeBar(kind, axis, h); // pháp tuyến không đổi hướng — không lồng
            var shifted = new Func<double, List<PathSeg>>(delta =>
            {
                var pts = ss.Select(s =>
                {
                    var (mp, q, _) = PathOps.At(axis, s);
                    double alpha = tFootAng(s);
                    // The shift grows with 1 − cos of the turn so far, scaled to 0 at the foot and
                    // the full nest at the joint end. Example: a total turn of 30° and nest 40
                    // give 40·0.0341/0.134 ≈ 10.2 at 15°.
                    double r = delta - nest * (1 - Math.Cos(alpha)) / cEnd;
                    return mp + q.Left * r;
                }).ToList();
                var segs = new List<PathSeg>();
                for (int i = 1; i < pts.Count; i++)
                    if ((pts[i] - pts[i - 1]).Len > 1e-6) segs.Add(new PathSeg(pts[i - 1], pts[i], 0));
                return segs;
            });
            return Assemble(kind, axis,
                shifted(-h / 2),
                shifted(+h / 2),
                shifted(h / 2 - LipDepth(h)));
        }

        static SupportBar MakeBar(BarKind kind, List<PathSeg> axis, double h, double outerOffset = double.NaN)
        {
            // outerOffset can replace h/2 for the outer face. A failed outer or inner offset
            // throws.
            var outer = PathOps.Offset(axis, double.IsNaN(outerOffset) ? h / 2 : outerOffset)
                        ?? throw new InvalidOperationException("Không dời được mặt ngoài thép");
            var inner = PathOps.Offset(axis, -h / 2) ?? throw new InvalidOperationException("Không dời được mặt trong thép");
            // The lip is measured inward from the outer offset actually used, with LipDepth always
            // taken from AssemblyOptions.Default. A failed lip offset passes null, which Assemble
            // turns into an empty lip.
            var lipInner = PathOps.Offset(axis,
                (double.IsNaN(outerOffset) ? h / 2 : outerOffset) - LipDepth(h));
            return Assemble(kind, axis, inner, outer, lipInner);
        }

        /// <summary>Bề dày MÉP — tỉ lệ LipRatio theo chiều cao thép.</summary>
        static double LipDepth(double h) => AssemblyOptions.Default.LipRatio * h;

        static SupportBar Assemble(BarKind kind, List<PathSeg> axis,
            List<PathSeg> inner, List<PathSeg> outer, List<PathSeg>? lip = null)
        {
            // Column feet are cut level. Offsetting a sloping foot leaves the faces ending at
            // different heights, so each face is stretched or trimmed to the centreline's end
            // height.
            lip ??= new List<PathSeg>();
            if (kind == BarKind.CotTrai)                       // chân cột cắt bằng theo cao độ đầu trục
            {
                var s = axis[0];
                double yf = s.A.Y;
                outer = ClipStartY(outer, yf);
                inner = ClipStartY(inner, yf);
                if (lip.Count > 0) lip = ClipStartY(lip, yf);
            }
            if (kind == BarKind.CotPhai)
            {
                var s = axis[^1];
                double yf = s.B.Y;
                outer = ClipEndY(outer, yf);
                inner = ClipEndY(inner, yf);
                if (lip.Count > 0) lip = ClipEndY(lip, yf);
            }
            // The closed outline runs along the outer face, caps across to the end of the inner
            // face, runs back along the reversed inner face, and caps back to the outer start.
            // Both faces must be non-empty.
            var loop = new List<PathSeg>(outer);
            loop.Add(new PathSeg(outer[^1].B, inner[^1].B, 0));
            loop.AddRange(Reverse(inner));
            loop.Add(new PathSeg(inner[0].A, outer[0].A, 0));
            return new SupportBar(kind, axis, inner, outer, loop) { Lip = lip };
        }

        /// <summary>Kéo/cắt đoạn thẳng đầu tiên cho điểm đầu nằm trên cao độ y.</summary>
        static List<PathSeg> ClipStartY(List<PathSeg> path, double y)
        {
            var f = path[0];
            if (f.IsArc || Math.Abs(f.B.Y - f.A.Y) < 1e-9) return path;
            // u rescales the segment from B so that the new start sits at height y, extending it
            // when u > 1. Example: B.Y 500, A.Y −240 and y −250 give u ≈ 1.014. Arcs and
            // horizontal segments are returned unchanged, and the input list is never modified.
            double u = (y - f.B.Y) / (f.A.Y - f.B.Y);
            var r = new List<PathSeg>(path);
            r[0] = f with { A = f.B + (f.A - f.B) * u };
            return r;
        }
        /// <summary>Kéo/cắt đoạn thẳng cuối cùng cho điểm cuối nằm trên cao độ y.</summary>
        static List<PathSeg> ClipEndY(List<PathSeg> path, double y)
        {
            var l = path[^1];
            if (l.IsArc || Math.Abs(l.B.Y - l.A.Y) < 1e-9) return path;
            // This mirrors ClipStartY, rescaling from A so that the new end sits at height y.
            double u = (y - l.A.Y) / (l.B.Y - l.A.Y);
            var r = new List<PathSeg>(path);
            r[^1] = l with { B = l.A + (l.B - l.A) * u };
            return r;
        }
        /// <summary>Chuỗi đoạn theo chiều ngược.</summary>
        static IEnumerable<PathSeg> Reverse(List<PathSeg> path)
        {
            // Negating the bulge keeps each arc curving to the same side once its direction is
            // reversed.
            for (int i = path.Count - 1; i >= 0; i--)
                yield return new PathSeg(path[i].B, path[i].A, -path[i].Bulge);
        }
        /// <summary>Phần tuyến giữa hai hoành độ cong s0..s1.</summary>
        public static List<PathSeg> Sub(IReadOnlyList<PathSeg> path, double s0, double s1)
        {
            var r = new List<PathSeg>();
            double acc = 0;
            foreach (var seg in path)
            {
                double a = seg.Length, a0 = acc; acc += a;
                // Zero-length segments and those wholly outside [s0, s1] are skipped, and the rest
                // are cut by fractions of their own length. Example: segments 1000 and 2000 with
                // s0 500 and s1 1500 keep 0.5–1 of the first and 0–0.25 of the second.
                if (a < 1e-9 || acc <= s0 + 1e-9 || a0 >= s1 - 1e-9) continue;
                r.Add(PathOps.Sub(seg, Math.Max(0, (s0 - a0) / a), Math.Min(1, (s1 - a0) / a)));
            }
            return r;
        }

        /// <summary>Hoành độ cong s của điểm trên tuyến gần q nhất.</summary>
        public static double Project(IReadOnlyList<PathSeg> path, V2 q)
        {
            double best = double.MaxValue, s = 0, acc = 0;
            foreach (var seg in path)
            {
                double a = seg.Length, t;
                if (!seg.IsArc)
                {
                    var v = seg.B - seg.A;
                    t = v.Dot(v) < 1e-12 ? 0 : ((q - seg.A).Dot(v) / v.Dot(v)).Clamp(0, 1);
                }
                else
                {
                    // The angle from the arc start is wrapped into the sweep's direction, between
                    // 0 and ±2π, before it is divided by the sweep.
                    double da = (q - seg.Center).Angle - seg.StartAngle;
                    while (seg.Sweep > 0 && da < 0) da += 2 * Math.PI;
                    while (seg.Sweep > 0 && da > 2 * Math.PI) da -= 2 * Math.PI;
                    while (seg.Sweep < 0 && da > 0) da -= 2 * Math.PI;
                    while (seg.Sweep < 0 && da < -2 * Math.PI) da += 2 * Math.PI;
                    t = (da / seg.Sweep).Clamp(0, 1);
                    // A point past the end of the sweep lies in the arc's gap, so the nearer
                    // endpoint is chosen.
                    if (da / seg.Sweep > 1) t = (q - seg.A).Len < (q - seg.B).Len ? 0 : 1;
                }
                double d = (seg.PointAt(t) - q).Len;
                // A strict < keeps the earlier segment on ties, and an empty path returns 0.
                if (d < best) { best = d; s = acc + t * a; }
                acc += a;
            }
            return s;
        }

        /// <summary>Hoành độ cong s của giao điểm đầu tiên (hoặc cuối cùng) giữa tuyến và đường ngang y;
        /// null nếu không giao.</summary>
        public static double? ArcAtY(IReadOnlyList<PathSeg> path, double y, bool fromStart)
        {
            double acc = 0;
            double? first = null, last = null;
            foreach (var seg in path)
            {
                foreach (var (mp, t) in PathOps.CrossHorizontal(seg, y))
                {
                    // Crossing parameters become arc lengths by adding the lengths of all earlier
                    // segments.
                    double ss = acc + t * seg.Length;
                    if (first == null) first = ss;
                    last = ss;
                }
                acc += seg.Length;
            }
            // null means the horizontal line is never crossed, and callers supply their own
            // fallback.
            return fromStart ? first : last;
        }
    }
}
