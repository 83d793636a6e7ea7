/*
 * Converts section-line vertices between drawing X/Y and chainage/elevation (S/Z) through a linear
 * SectionMap, then edits them purely in S/Z. The edits validate a line, insert vertices, shift a
 * range, copy a range from another line, snap to reference profiles, match a picked line to a
 * profile part and replace it, and drop vertices that a drag overtook. ToSz and ToXy are exact
 * inverses for a nonzero A, so points can go out to S/Z, be edited and come back. Only Validate
 * enforces strictly rising chainage; the other edits do not check it. SectionVolumeMethods folds
 * every stored volume method into Frustum or Auto, upgrades retired ones, and builds the labels,
 * formula lines and notes printed with volume tables.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace DraneVik.Plugin.Features.OpenPit.Logic
{
    // Phép biến đổi (s,z) ⇄ (X,Y): s = X - X0, z = A·Y + B (X0 = X tim đường tại S0,
    // A = 1/k: bề ngang m trên m độ dốc, B = cao độ của trắc ngang tại S0).
    public readonly record struct SectionMap(double X0, double A, double B)
    {
        public double S(double x) => x - X0;
        public double Z(double y) => A * y + B;
        public double X(double s) => X0 + s;
        /// <summary>
        /// Inverse of Z, dividing by A, so A must be nonzero; FromFrame and FromReference never
        /// produce A = 0 because they divide 1 by a k that is never near zero.
        /// </summary>
        public double Y(double z) => (z - B) / A;

        /// <summary>
        /// A near-zero K falls back to 1. B is chosen so that y = Oy maps to z = Bottom: with K =
        /// 2, Oy = 100 and Bottom = 50, A = 0.5 and B = 0, so y = 100 gives z = 50 and y = 110
        /// gives z = 55.
        /// </summary>
        public static SectionMap FromFrame(SectionFrame f)
        {
            double k = Math.Abs(f.K) < 1e-12 ? 1.0 : f.K;
            return new SectionMap(f.Ox, 1.0 / k, f.Bottom - f.Oy / k);
        }

        public static SectionMap FromAxis(double x0, ElevationAxis axis) => new(x0, axis.A, axis.B);

        /// <summary>
        /// Same construction anchored on any known point: y = yRef maps to z = zRef, and with k = 1
        /// one drawing unit equals one metre of elevation.
        /// </summary>
        public static SectionMap FromReference(double x0, double yRef, double zRef, double k = 1.0)
        {
            if (Math.Abs(k) < 1e-12) k = 1.0;
            return new SectionMap(x0, 1.0 / k, zRef - yRef / k);
        }
    }

    // Phép toán điểm thuần (không phụ thuộc bậc thang vẽ/khoét) cho lệnh sửa đỉnh.
    public static class SectionVertexEdit
    {
        /// <summary>
        /// Lower bound, in chainage metres, of the horizontal drag limit applied by DropOvertaken.
        /// </summary>
        public const double MinOvertakeShift = 5.0;

        public static List<SZ> ToSz(IEnumerable<(double X, double Y)> pts, SectionMap m)
            => pts.Select(p => new SZ(m.S(p.X), m.Z(p.Y))).ToList();

        public static List<(double X, double Y)> ToXy(IEnumerable<SZ> pts, SectionMap m)
            => pts.Select(p => (m.X(p.S), m.Y(p.Z))).ToList();

        /// <summary>
        /// Returns null when the line is acceptable, otherwise the first problem as a user message.
        /// Chainage must rise by more than 1e-9 per vertex, so duplicate or reversed stations are
        /// rejected, and an empty or one-point list fails the count check.
        /// </summary>
        public static string Validate(IReadOnlyList<SZ> pts)
        {
            if (pts.Count < 2) return "Đường cần ít nhất 2 đỉnh.";
            for (int i = 0; i < pts.Count; i++)
            {
                if (double.IsNaN(pts[i].S) || double.IsInfinity(pts[i].S)
                    || double.IsNaN(pts[i].Z) || double.IsInfinity(pts[i].Z))
                    return $"Đỉnh {i + 1}: lý trình / cao độ không hợp lệ.";
                if (i > 0 && pts[i].S <= pts[i - 1].S + 1e-9)
                    return $"Đỉnh {i + 1}: lý trình {pts[i].S:0.###} phải lớn hơn đỉnh {i} ({pts[i - 1].S:0.###}) — mặt cắt đi từ trái sang phải.";
            }
            return null;
        }

        /// <summary>
        /// Works on a copy and returns it. The new vertex is the midpoint of vertex i and i+1, e.g.
        /// (10,5) and (20,7) give (15,6). After the last vertex it goes 1 m further at the same
        /// elevation, so chainage keeps rising. An empty input yields a single vertex at (0,0).
        /// </summary>
        public static List<SZ> InsertAfter(IReadOnlyList<SZ> pts, int i)
        {
            var r = pts.ToList();
            if (r.Count == 0) { r.Add(new SZ(0.0, 0.0)); return r; }
            i = Polyfills.Polyfill.Clamp(i, 0, r.Count - 1);
            var a = r[i];
            SZ mid = i + 1 < r.Count
                ? new SZ((a.S + r[i + 1].S) / 2, (a.Z + r[i + 1].Z) / 2)
                : new SZ(a.S + 1.0, a.Z);
            r.Insert(i + 1, mid);
            return r;
        }

        /// <summary>
        /// Raises or lowers every vertex whose chainage lies in the closed range, given in either
        /// order and widened by 1e-9 so vertices exactly on the ends are included. Chainage is
        /// untouched, so vertex order stays valid.
        /// </summary>
        public static List<SZ> Shift(IReadOnlyList<SZ> pts, double sFrom, double sTo, double dz)
        {
            double a = Math.Min(sFrom, sTo), b = Math.Max(sFrom, sTo);
            return pts.Select(p => p.S >= a - 1e-9 && p.S <= b + 1e-9
                    ? new SZ(p.S, p.Z + dz) : p).ToList();
        }

        /// <summary>
        /// The range is first cut to the source's own span, e.g. source 0..100 with sFrom 120 and
        /// sTo 30 gives 30..100. Target vertices inside the range or within 1e-6 of it are replaced
        /// by the clipped source piece, and those outside stay on either side. A source with fewer
        /// than two vertices or an empty range returns the target unchanged.
        /// </summary>
        public static List<SZ> CopyRange(IReadOnlyList<SZ> source, IReadOnlyList<SZ> target, double sFrom, double sTo)
        {
            double a = Math.Max(Math.Min(sFrom, sTo), source.Count > 0 ? source[0].S : 0.0);
            double b = Math.Min(Math.Max(sFrom, sTo), source.Count > 0 ? source[source.Count - 1].S : 0.0);
            if (source.Count < 2 || b - a < 1e-9) return target.ToList();
            var mid = SectionPlan.Clip(source, a, b);
            var outp = target.Where(p => p.S < a - 1e-6).ToList();
            outp.AddRange(mid);
            outp.AddRange(target.Where(p => p.S > b + 1e-6));
            return outp;
        }

        /// <summary>
        /// Candidate stations are every target vertex, flagged as kept, plus every reference vertex
        /// strictly inside the target's span. Stations within 1e-6 of each other merge, and a
        /// merged station counts as kept if any member was a target vertex. At each station the
        /// reference elevation nearest the target's, within tol, wins: target 10.00 with references
        /// 10.15 and 9.90 and tol 0.2 gives 9.90. Unmatched target stations keep their elevation,
        /// and unmatched reference-only stations are dropped.
        /// </summary>
        public static List<SZ> SnapTo(IReadOnlyList<SZ> target, IReadOnlyList<Profile> refs, double tol, out int snapped)
        {
            snapped = 0;
            if (target.Count < 2 || tol <= 0.0 || refs.Count == 0) return target.ToList();
            double s0 = target[0].S, s1 = target[target.Count - 1].S;
            var t = new Profile { Length = s1 };
            t.Parts.Add(target.ToList());
            var refKeys = target.Select(p => ((double S, bool kept))(p.S, true))
                .Concat(refs.SelectMany(r => r.Parts).SelectMany(p => p)
                    .Where(p => p.S > s0 && p.S < s1).Select(p => (p.S, kept: false)))
                .OrderBy(x => x.S).ToList();
            var outp = new List<SZ>();
            for (int i = 0; i < refKeys.Count; i++)
            {
                double s = refKeys[i].S;
                bool kept = refKeys[i].kept;
                while (i + 1 < refKeys.Count && refKeys[i + 1].S - s < 1e-6) kept |= refKeys[++i].kept;
                // Stations where the target profile yields no elevation are left out of the result
                // entirely.
                if (!t.TryZ(s, out double zt)) continue;
                double? zs = null;
                foreach (var r in refs)
                {
                    // The negated comparison also rejects a NaN difference.
                    if (!r.TryZ(s, out double zr) || !(Math.Abs(zr - zt) <= tol + 1e-9)) continue;
                    if (zs == null || Math.Abs(zr - zt) < Math.Abs(zs.Value - zt)) zs = zr;
                }
                // A reference-only station always counts as snapped, even when its elevation
                // equals the target's; a target station counts only if it moved more than 0.0005.
                if (zs != null) { outp.Add(new SZ(s, zs.Value)); if (!kept || Math.Abs(zs.Value - zt) > 0.0005) snapped++; }
                else if (kept) outp.Add(new SZ(s, zt));
            }
            return outp;
        }

        /// <summary>
        /// Decides whether picked is the same line as part after a drag. The picked range, taken
        /// from its first and last vertex in either order, must cover at least 80 % of the part's
        /// span: part 0..100 and picked 10..95 overlap by 85, which passes. An equal vertex count
        /// then suffices; otherwise at least half of the picked vertices must lie within tol of the
        /// part's elevation.
        /// </summary>
        public static bool LooksLikeDrag(IReadOnlyList<SZ> part, IReadOnlyList<SZ> picked, double tol)
        {
            if (part.Count < 2 || picked.Count < 2) return false;
            double span = part[part.Count - 1].S - part[0].S;
            double overlap = Math.Min(part[part.Count - 1].S, Math.Max(picked[0].S, picked[picked.Count - 1].S))
                - Math.Max(part[0].S, Math.Min(picked[0].S, picked[picked.Count - 1].S));
            // A part with zero span never counts as a drag.
            if (span <= 1e-9 || overlap < 0.8 * span) return false;
            if (picked.Count == part.Count) return true;
            var pr = new Profile { Length = part[part.Count - 1].S };
            pr.Parts.Add(part.ToList());
            int hit = picked.Count(q => pr.TryZ(q.S, out double z) && Math.Abs(z - q.Z) <= tol);
            return hit >= 0.5 * picked.Count;
        }

        /// <summary>
        /// Counts vertices of after that have no vertex of before within tol in both chainage and
        /// elevation, plus vertices of before whose chainage no longer appears. A purely vertical
        /// move therefore counts once and a sideways move twice, once as new and once as gone. Each
        /// check scans the whole other list, so cost grows with the product of the sizes.
        /// </summary>
        public static int ChangedCount(IReadOnlyList<SZ> before, IReadOnlyList<SZ> after, double tol = 0.0005)
        {
            int n = 0;
            foreach (var p in after)
                if (!before.Any(q => Math.Abs(q.S - p.S) <= tol && Math.Abs(q.Z - p.Z) <= tol)) n++;
            foreach (var p in before)
                if (!after.Any(q => Math.Abs(q.S - p.S) <= tol)) n++;
            return n;
        }

        /// <summary>
        /// Entries with fewer than two numbers are skipped, numbers beyond S and Z are ignored, and
        /// parts left with fewer than two vertices are not added.
        /// </summary>
        public static Profile ToProfile(IEnumerable<List<double[]>> parts, double length)
        {
            var p = new Profile { Length = length };
            foreach (var part in parts)
            {
                var seg = part.Where(q => q.Length >= 2).Select(q => new SZ(q[0], q[1])).ToList();
                if (seg.Count >= 2) p.Parts.Add(seg);
            }
            return p;
        }

        /// <summary>
        /// Copies every part to S/Z arrays and puts the edited vertices at index, or appends them
        /// when index is out of range. It then reorders the parts by their first chainage, and an
        /// empty part sorts as if it started at 0.
        /// </summary>
        public static List<List<double[]>> ReplacePart(Profile current, int index, IReadOnlyList<SZ> edited)
        {
            var parts = current.Parts.Select(p => p.Select(q => new[] { q.S, q.Z }).ToList()).ToList();
            var e = edited.Select(q => new[] { q.S, q.Z }).ToList();
            if (index >= 0 && index < parts.Count) parts[index] = e;
            else parts.Add(e);
            return parts.OrderBy(p => p.Count > 0 ? p[0][0] : 0.0).ToList();
        }

        /// <summary>
        /// Scores each part by the mean absolute elevation gap over all picked vertices. A vertex
        /// outside the part adds 1e6, so parts covering more picks always win, and ties keep the
        /// earlier part. No winner, a winner covering no picks, or an empty pick list gives (-1,
        /// MaxValue).
        /// </summary>
        public static (int Index, double Err) MatchPart(Profile profile, IReadOnlyList<SZ> picked)
        {
            int best = -1, bestCnt = 0;
            double bestErr = double.MaxValue;
            for (int p = 0; p < profile.Parts.Count; p++)
            {
                var pr = new Profile { Length = profile.Length, Parts = { profile.Parts[p] } };
                double err = 0.0;
                int cnt = 0;
                foreach (var q in picked)
                {
                    if (pr.TryZ(q.S, out double z)) { err += Math.Abs(z - q.Z); cnt++; }
                    else err += 1e6;
                }
                err /= Math.Max(1, picked.Count);
                if (err < bestErr) { bestErr = err; best = p; bestCnt = cnt; }
            }
            if (best < 0 || bestCnt == 0) return (-1, double.MaxValue);
            // The winner must also overlap at least half of the picked span: picks over 0..40
            // against a part over 30..100 overlap by 10 of 40 and are rejected. A zero picked span
            // skips this test.
            double lo = picked.Min(q => q.S), hi = picked.Max(q => q.S);
            var pp = profile.Parts[best];
            double overlap = Math.Min(pp[pp.Count - 1].S, hi) - Math.Max(pp[0].S, lo);
            if ((hi - lo) > 1e-9 && overlap < 0.5 * (hi - lo)) return (-1, double.MaxValue);
            return (best, bestErr);
        }

        /// <summary>
        /// Compares part and picked index by index, so both must have the same count, and null
        /// means nothing is dropped or the drag is refused. With part chainages 0, 10, 12, 100 the
        /// limit is 10 m. Dragging vertex 1 to 15 leaves vertex 2 at 12 behind it, so that vertex
        /// is dropped and the result is 0, 15, 100.
        /// </summary>
        public static List<SZ> DropOvertaken(IReadOnlyList<SZ> part, IReadOnlyList<SZ> picked, double tol, out int dropped)
        {
            dropped = 0;
            if (part.Count != picked.Count || part.Count < 2) return null;
            var moved = Enumerable.Range(0, part.Count)
                .Where(i => Math.Abs(part[i].S - picked[i].S) > tol || Math.Abs(part[i].Z - picked[i].Z) > tol).ToList();
            if (moved.Count == 0) return null;
            // Ngưỡng: giới hạn tuyệt đối MinOvertakeShift (m) hoặc 10 % bề dài đoạn, lấy lớn hơn.
            double limit = Math.Max(MinOvertakeShift, 0.1 * (part[part.Count - 1].S - part[0].S));
            // Kéo đỉnh quá giới hạn lý trình -> KHÔNG kẹp lặng lẽ giữ hình dạng (hủy kéo).
            if (moved.Any(i => Math.Abs(part[i].S - picked[i].S) > limit)) return null;
            // Kéo đỉnh vượt qua nhau (lý trình ra ngoài thứ tự đỉnh gốc) -> đảo/xệ biên -> hủy.
            for (int k = 1; k < moved.Count; k++)
                if (picked[moved[k]].S <= picked[moved[k - 1]].S + 1e-9) return null;
            var outp = new List<SZ>(picked.Count);
            for (int p = 0; p < picked.Count; p++)
            {
                int c = p;
                // An unmoved vertex is overtaken when a moved vertex before it in index now sits
                // at or beyond its chainage, or a moved vertex after it now sits at or before it.
                // c never equals m here because c is not in moved.
                bool ovw = !moved.Contains(c) && moved.Any(m => (m <= c ? picked[c].S <= picked[m].S + 1e-9 : picked[c].S >= picked[m].S - 1e-9));
                if (ovw) { dropped++; continue; }
                outp.Add(picked[p]);
            }
            return outp;
        }
    }

    // Cách tính thể tích nghiệm thu. Mặc định "Chóp cụt mọi khoảng".
    // ZALDELIA chấm từng khoảng chênh lệch diện tích Section.getVolume_notGestion:
    // min/max > 0.666 => TT34 trung bình cộng; còn lại chóp cụt. Mọi cách tính
    // khác Frustum đều normalize về Auto.
    public static class SectionVolumeMethods
    {
        public const string FrustumLabel = "Chóp cụt mọi khoảng";
        public const string Tt34Label = "Theo TT 34/2018";
        // Danh mục in bảng (thể loại thiết kế — độc lập với công thức khối lượng).
        public const string CommonTableLabel = "Bảng thông dụng";
        public const string Tt34TableLabel = "Bảng TT 34";

        // Frustum giữ nguyên; mọi cách tính khác về Auto (Theo TT 34/2018).
        public static SectionVolumeMethod Normalize(SectionVolumeMethod m) =>
            m == SectionVolumeMethod.Frustum ? SectionVolumeMethod.Frustum : SectionVolumeMethod.Auto;

        // Dữ liệu cũ có thể đã lưu Custom = tổ hợp công thức chóp cụt trước đó:
        // nhận ra ngay tại điểm đọc và đổi về Frustum.
        public static SectionVolumeMethod Normalize(SectionVolumeMethod m, CustomVolumeFormula custom) =>
            m == SectionVolumeMethod.Custom && IsFrustumLike(custom ?? new CustomVolumeFormula())
                ? SectionVolumeMethod.Frustum
                : Normalize(m);

        /// <summary>
        /// A custom formula counts as the frustum only when both its between-sections and zero-side
        /// expressions equal the frustum expression after Pretty, with spaces removed and case
        /// ignored. The two-argument Normalize passes a default formula when none is stored.
        /// </summary>
        public static bool IsFrustumLike(CustomVolumeFormula f) =>
            Same(f.Between, "(S1 + S2 + sqrt(S1*S2))/3*L") && Same(f.ZeroSide, "(S1 + S2 + sqrt(S1*S2))/3*L");

        private static bool Same(string a, string b) =>
            string.Equals(VolumeExpression.Pretty(a).Replace(" ", ""),
                          VolumeExpression.Pretty(b).Replace(" ", ""),
                          StringComparison.OrdinalIgnoreCase);

        // Cách tính cũ (đã rút khỏi danh sách hiển thị) — dữ liệu lưu từ trước tự nhận ra.
        public static bool IsLegacy(SectionVolumeMethod m) =>
            m != SectionVolumeMethod.Frustum && m != SectionVolumeMethod.Auto;

        /// <summary>
        /// Uses the one-argument Normalize, so a Custom method is labelled as the circular's rule
        /// even when its formula is frustum-like. Upgrade passes the already normalized method
        /// here.
        /// </summary>
        public static string Label(SectionVolumeMethod m) => Normalize(m) == SectionVolumeMethod.Frustum
            ? FrustumLabel
            : Tt34Label;

        /// <summary>
        /// Names retired methods for the upgrade message; any other value falls through to Label.
        /// </summary>
        public static string LegacyLabel(SectionVolumeMethod m) => m switch
        {
            SectionVolumeMethod.Average => "Trung bình cộng",
            SectionVolumeMethod.Auto40 => "Theo chênh lệch 40 %",
            SectionVolumeMethod.Custom => "Công thức tự nhập",
            _ => Label(m)
        };

        // Phương pháp HIỆU LỰC của hệ tuyến: dữ liệu cũ bị gỡ khỏi ribbon
        // được xem như "Theo TT 34/2018", trừ công thức tự nhập trùng chóp cụt.
        public static SectionVolumeMethod CalcMethod(this SectionSet s) => Normalize(s.Method, s.Formula);

        // Khối đầu/cuối chỉ có trong Auto mode.
        public static bool CalcEdgeBlocks(this SectionSet s) => CalcMethod(s) == SectionVolumeMethod.Auto && s.EdgeBlocks;

        // Đổi cách tính cũ: công thức tự nhập trùng chóp cụt thành "Chóp cụt mọi khoảng",
        // còn lại thành "Theo TT 34/2018".
        public static string Upgrade(SectionSet s)
        {
            // Returns null and leaves the set untouched unless the stored method is retired.
            // Otherwise the method is replaced in place, with the stored formula used to recognise
            // frustum-like customs, and a message naming the old and new methods is returned.
            if (!IsLegacy(s.Method)) return null;
            SectionVolumeMethod old = s.Method;
            s.Method = Normalize(old, s.Formula);
            return $"Hệ tuyến \"{s.Name}\" dùng cách tính cũ \"{LegacyLabel(old)}\", đổi sang \"{Label(s.Method)}\".";
        }

        /// <summary>
        /// The edge-block clause appears only for the circular's rule. The frustum line always says
        /// edge blocks are not counted, whatever edgeBlocks holds, which matches CalcEdgeBlocks.
        /// </summary>
        public static string FormulaLine(SectionVolumeMethod m, bool edgeBlocks = true) =>
            Normalize(m) == SectionVolumeMethod.Frustum
                ? "Chóp cụt mọi khoảng: V = h/3·(S1 + S2 + √(S1·S2)) cho cả đào và đắp; không tính khối ven rìa."
                : $"Theo TT 34/2018: S nhỏ / S lớn > 2/3 → V = h/2·(S1 + S2), còn lại V = h/3·(S1 + S2 + √(S1·S2))"
                  + (edgeBlocks ? $"; khối ven rìa V = h'/3·S." : "; không tính khối ven rìa.");

        // Ghi chú dòng in đúng theo cách tính đang dùng.
        // Cách tính thông dụng không nêu TT 34/2018.
        public static List<string> CommonNotes(SectionVolumeMethod m, bool edgeBlocks, double k, string extra = null)
        {
            // A non-positive or NaN k is printed and used as 1, formatted with the invariant
            // culture so 1.25 always shows a dot. The circular's citation is prefixed only for
            // Auto, and extra is appended when given. The result is always two lines: the formula,
            // then the net-volume note.
            double div = k > 0.0 ? k : 1.0;
            string kText = $"K = {div.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture)}";
            string vn = $"Thực bóc = V đào − V đắp / K, {kText}.";
            string common = Normalize(m) == SectionVolumeMethod.Auto
                ? "Căn cứ: Thông tư 34/2018/TT-BCT, Điều 12.1c. " + vn
                : vn;
            if (!string.IsNullOrEmpty(extra)) common += " " + extra;
            return new List<string> { FormulaLine(m, edgeBlocks), common };
        }

        // Hai cách tính đang dùng. Chóp cụt là mặc định.
        public static readonly System.Collections.Generic.IReadOnlyList<(SectionVolumeMethod Method, string Label, string Tooltip)> Visible =
            new[]
            {
                (SectionVolumeMethod.Frustum, FrustumLabel,
                 "V = h/3·(S1 + S2 + √(S1·S2)) cho mọi khoảng giữa 2 mặt cắt, cả đào lẫn đắp (một mặt cắt bằng 0 → V = h/3·S); không tính khối ven rìa. Cách tính thông dụng của các phần mềm mỏ — cùng tuyến, cùng biên thì số khớp."),
                (SectionVolumeMethod.Auto, Tt34Label,
                 "Thông tư 34/2018/TT-BCT Điều 12.1c: S nhỏ / S lớn > 2/3 → trung bình cộng V = h/2·(S1 + S2), còn lại chóp cụt V = h/3·(S1 + S2 + √(S1·S2)); có khối ven rìa hai đầu V = h'/3·S. Dùng khi lập hồ sơ nghiệm thu theo Thông tư."),
            };

        /// <summary>
        /// Print layouts offered for the table, chosen independently of the volume method; each
        /// style is paired with its label here.
        /// </summary>
        public static readonly System.Collections.Generic.IReadOnlyList<(SheetTableStyle Style, string Label)> TableKinds =
            new[]
            {
                (SheetTableStyle.Interleaved, CommonTableLabel),
                (SheetTableStyle.Pairs, Tt34TableLabel),
            };
    }
}
