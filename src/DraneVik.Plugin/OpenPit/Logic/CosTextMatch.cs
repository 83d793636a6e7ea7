/*
 * Pairs elevation points with elevation text labels using only coordinates and values already read
 * in, and separately turns loosely written label text into a number. Match first drops integer
 * labels when the integer policy says so. It then asks LearnOffset for the usual label-to-point
 * displacement and shifts each label back to an expected point position. A grid collects
 * point–label pairs within a radius, and a greedy pass over pairs sorted by distance assigns each
 * point, skips it or flags it as ambiguous. A last pass turns this into counts, issues and the
 * list of writes.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using DraneVik.Plugin.Features.Text.Logic;

namespace DraneVik.Plugin.Features.OpenPit.Logic;

/// <summary>Ghép thuần hình học điểm cao độ với chữ cao độ đã đọc sẵn. KHÔNG gọi AutoCAD.</summary>
public static class CosTextMatch
{
    /// <summary>Bán kính ghép tối đa, bội số chiều cao chữ.</summary>
    public const double RadiusFactor = 3.0;
    /// <summary>
    /// Lower bound on the match radius in drawing units, so labels with tiny or zero height can
    /// still reach a point.
    /// </summary>
    public const double MinRadius = 0.5;
    /// <summary>Hai phương án khác cao độ có khoảng cách trong tỷ lệ này so với phương án gần nhất
    /// thì coi là mơ hồ.</summary>
    public const double AmbiguityRatio = 1.25;
    public const double AmbiguityGap = 0.5;
    /// <summary>Bán kính ghép (bội số chiều cao chữ) khi đã học được độ lệch chữ.</summary>
    public const double LearnedRadius = 0.75;

    /// <summary>Học độ lệch của chữ so với điểm, quy về hệ chữ (đơn vị chiều cao chữ), từ cặp
    /// gần nhất của mỗi chữ. Trả null khi quá ít dữ liệu đồng thuận.</summary>
    public static (double Dx, double Dy)? LearnOffset(IReadOnlyList<CosTarget> targets,
        IReadOnlyList<ElevTextBox> labels, double radiusFactor = RadiusFactor)
    {
        // Fewer than five labels, or no points, give no offset; the same floor of five applies
        // again to the displacements found.
        if (labels.Count < 5 || targets.Count == 0)
            return null;
        // Cell size is the largest label radius, so any point within a label's radius lies in the
        // 3×3 block of cells around it; the 1e-3 floor avoids division by zero when all heights
        // are zero.
        double cell0 = Math.Max(labels.Max(l => radiusFactor * l.Height), 1e-3);
        var grid = new Dictionary<(long, long), List<int>>();
        for (int i = 0; i < targets.Count; i++)
        {
            var key = ((long)Math.Floor(targets[i].X / cell0), (long)Math.Floor(targets[i].Y / cell0));
            if (!grid.TryGetValue(key, out var lst)) { lst = new List<int>(); grid[key] = lst; }
            lst.Add(i);
        }
        var disps = new List<(double, double)>();
        foreach (var l in labels)
        {
            var (lx, ly) = (Math.Floor(l.X / cell0), Math.Floor(l.Y / cell0));
            // r starts at the label's own radius and shrinks to each nearer hit, so bd and bt end
            // as the displacement to the nearest point; on equal distance the point scanned later
            // wins.
            double r = radiusFactor * l.Height, bd = 0, bt = 0; bool any = false;
            for (long a2 = (long)lx - 1; a2 <= (long)lx + 1; a2++)
                for (long c2 = (long)ly - 1; c2 <= (long)ly + 1; c2++)
                    if (grid.TryGetValue((a2, c2), out var lst))
                        foreach (int ti in lst)
                        {
                            double dx = l.X - targets[ti].X, dy = l.Y - targets[ti].Y;
                            double dd = Math.Sqrt(dx * dx + dy * dy);
                            if (dd > r) continue;
                            r = dd; bd = dx; bt = dy; any = true;
                        }
            // Labels with no point in range, or with non-positive height, add nothing.
            if (!any || l.Height <= 0) continue;
            // Rotating by minus the text angle and dividing by height puts the displacement in the
            // text's own frame: a label 1.2 right of and 0.6 below its point, height 2, no
            // rotation, gives (0.6, -0.3).
            double cs = Math.Cos(-l.Rotation), sn = Math.Sin(-l.Rotation);
            disps.Add(((bd * cs - bt * sn) / l.Height, (bd * sn + bt * cs) / l.Height));
        }
        if (disps.Count < 5)
            return null;
        var bins = new Dictionary<(long, long), int>();
        foreach (var (x, y) in disps)
        {
            // Displacements are binned in tenths of text height, so (0.6, -0.3) falls in bin (6,
            // -3).
            var key = ((long)Math.Round(x * 10), (long)Math.Round(y * 10));
            bins[key] = bins.TryGetValue(key, out int n) ? n + 1 : 1;
        }
        (long, long) top = default; int best = -1;
        foreach (var key in bins.Keys)
        {
            // Each bin is scored together with its eight neighbours, so a cluster split across a
            // bin edge still counts as one; on a tie the first bin enumerated is kept.
            int s = best_sum(bins, key);
            if (s > best) { best = s; top = key; }
        }
        // The winning cluster needs at least five displacements and at least 30% of all labels
        // passed in, e.g. 12 for 40 labels.
        if (best < Math.Max(5, 0.3 * labels.Count))
            return null;
        // Only displacements in the same 3×3 block of bins that was scored are averaged, so stray
        // pairings far from the cluster do not shift the result.
        var keep = disps.Where(v => Math.Abs(Math.Round(v.Item1 * 10) - top.Item1) <= 1
            && Math.Abs(Math.Round(v.Item2 * 10) - top.Item2) <= 1).ToList();
        return (keep.Average(v => v.Item1), keep.Average(v => v.Item2));
    }

    private static int best_sum(Dictionary<(long, long), int> bins, (long, long) key)
    {
        int s = 0;
        for (long i = -1; i <= 1; i++)
            for (long k = -1; k <= 1; k++)
                if (bins.TryGetValue((key.Item1 + i, key.Item2 + k), out int n)) s += n;
        return s;
    }

    /// <summary>Ghép targets với labels (chữ đã nạp sẵn); chỉ mục trả về theo thứ tự nguồn.
    /// KHÔNG gọi COM bên trong vòng ghép.</summary>
    public static CosTextMatchResult Match(IReadOnlyList<CosTarget> targets, IReadOnlyList<ElevTextBox> labels, CosTextMode mode,
        double radiusFactor = RadiusFactor, IntegerLabels integers = IntegerLabels.Auto)
    {
        var result = new CosTextMatchResult();
        int intLabels = labels.Count(l => l.Decimals == 0);
        // Auto keeps integer labels only as a strict majority: 6 of 10 gives 12 > 10 and keeps
        // them, 5 of 10 drops them.
        bool acceptInt = integers switch { IntegerLabels.Accept => true, IntegerLabels.Reject => false, _ => intLabels * 2 > labels.Count };
        var usable = new List<ElevTextBox>(labels.Count);
        foreach (var l in labels)
        {
            if (l.Decimals > 0 || acceptInt) usable.Add(l); else result.IntegerLabelsDropped++;
        }
        result.Offset = LearnOffset(targets, usable, radiusFactor);
        var conf = new (double X, double Y)[usable.Count];
        for (int i = 0; i < usable.Count; i++)
        {
            var l = usable[i];
            // With an offset, the expected point is the label position minus the offset scaled by
            // height and rotated by the text angle, undoing the transform in LearnOffset; without
            // one the label position is used as is.
            if (result.Offset is var (dx, dy))
            {
                double c = Math.Cos(l.Rotation), s = Math.Sin(l.Rotation);
                double ldx = dx * l.Height, ldy = dy * l.Height;
                conf[i] = (l.X - (ldx * c - ldy * s), l.Y - (ldx * s + ldy * c));
            }
            else conf[i] = (l.X, l.Y);
        }
        // A learned offset tightens the radius to 0.75 heights instead of radiusFactor heights,
        // never below MinRadius: height 2 gives 1.5 with an offset and 6 without.
        double radius(ElevTextBox l) => Math.Max((result.Offset != null ? LearnedRadius : radiusFactor) * l.Height, MinRadius);
        double cell = usable.Count == 0 ? 1.0 : Math.Max(usable.Max(radius), 1e-3);
        var grid = new Dictionary<(long, long), List<int>>();
        for (int i = 0; i < usable.Count; i++)
        {
            double r = radius(usable[i]);
            // Each label is entered in every cell its radius square touches, so a point only looks
            // in its own cell.
            for (long ci = cellOf(conf[i].X - r); ci <= cellOf(conf[i].X + r); ci++)
                for (long cj = cellOf(conf[i].Y - r); cj <= cellOf(conf[i].Y + r); cj++)
                {
                    if (!grid.TryGetValue((ci, cj), out var lst)) grid[(ci, cj)] = lst = new List<int>();
                    lst.Add(i);
                }
        }
        long cellOf(double v) => (long)Math.Floor(v / cell);

        var pairs = new List<(int ti, int li, double d)>();
        var tCand = new List<(int, double)>[targets.Count];
        for (int ti = 0; ti < targets.Count; ti++)
        {
            var t = targets[ti];
            // tCand stays null for points without candidates; it is read only for points that
            // appear in pairs.
            if (!grid.TryGetValue((cellOf(t.X), cellOf(t.Y)), out var cand)) continue;
            foreach (int li in cand)
            {
                double d = Math.Sqrt((conf[li].X - t.X) * (conf[li].X - t.X) + (conf[li].Y - t.Y) * (conf[li].Y - t.Y));
                if (d > radius(usable[li])) continue;
                pairs.Add((ti, li, d));
                (tCand[ti] ??= new List<(int, double)>()).Add((li, d));
            }
        }
        var lCand = new List<(int, double)>[usable.Count];
        foreach (var (ti, li, d) in pairs) (lCand[li] ??= new List<(int, double)>()).Add((ti, d));
        // Ties in distance break by point then label index, so the same input always gives the
        // same pairing.
        pairs.Sort((a, b) => a.d != b.d ? a.d.CompareTo(b.d) : a.ti != b.ti ? a.ti.CompareTo(b.ti) : a.li.CompareTo(b.li));

        var tUsed = new bool[targets.Count];
        var lUsed = new bool[usable.Count];
        var assignedLabel = new int[targets.Count];
        for (int i = 0; i < assignedLabel.Length; i++)
            assignedLabel[i] = -1;
        var ambiguous = new HashSet<int>();
        foreach (var (ti, li, d) in pairs)
        {
            if (tUsed[ti] || lUsed[li]) continue;
            var l = usable[li];
            // Another candidate counts as equally close within 25% of d, capped at half a text
            // height more: d = 1, height 2 gives 1.25; d = 4, height 2 gives 5. The 1e-9 keeps
            // exact ties inside the limit when d is zero.
            double lim = Math.Max(d * AmbiguityRatio, d + 1e-9);
            lim = Math.Min(lim, d + 0.5 * l.Height + 1e-9);
            // Only a free label whose elevation differs beyond both tolerances makes the point
            // ambiguous; labels agreeing in value do not.
            bool second = tCand[ti].Any(o => o.Item1 != li && lUsed[o.Item1] == false && o.Item2 <= lim && Math.Abs(usable[o.Item1].Z - l.Z) > Math.Max(usable[o.Item1].Tolerance, l.Tolerance));
            int alt = -1;
            // Looks for another free point about as close to this label that has no other free
            // label, so taking the label here would leave it without one.
            foreach (var (ti2, d2) in lCand[li])
            {
                if (ti2 == ti || tUsed[ti2] || d2 > lim) continue;
                if (!tCand[ti2].Any(x => x.Item1 != li && !lUsed[x.Item1]))
                {
                    // If only the other point agrees with the label, alt becomes -2 and this pair
                    // is skipped, leaving the label for the other point's own pair; if only this
                    // point agrees, the other point is passed over.
                    bool altVoid = Math.Abs(targets[ti2].Z - l.Z) <= l.Tolerance;
                    bool selfVoid = Math.Abs(targets[ti].Z - l.Z) <= l.Tolerance;
                    if (!selfVoid || altVoid)
                    {
                        if (altVoid && !selfVoid) { alt = -2; break; }
                        alt = ti2; break;
                    }
                }
            }
            if (alt == -2) continue;
            // An ambiguous point is used up without a label; with a competing point both are
            // flagged and the label is consumed, while a competing label leaves this label free.
            if (second || alt >= 0)
            {
                tUsed[ti] = true; ambiguous.Add(ti);
                if (alt >= 0)
                {
                    tUsed[alt] = true; ambiguous.Add(alt);
                    lUsed[li] = true;
                }
            }
            else { tUsed[ti] = true; lUsed[li] = true; assignedLabel[ti] = li; }
        }
        for (int ti = 0; ti < targets.Count; ti++)
        {
            var t = targets[ti];
            if (ambiguous.Contains(ti))
            {
                result.Issues.Add(new CosTextIssue(CosTextIssueKind.Ambiguous, ti, t.X, t.Y,
                    "Chữ cao độ mơ hồ — hai chữ khác giá trị (hoặc hai điểm) gần như nhau, chọn tay"));
                continue;
            }
            int li = assignedLabel[ti];
            if (li < 0)
            {
                // Unlabelled points are reported only when IsZero; others are just counted.
                if (t.IsZero)
                    result.Issues.Add(new CosTextIssue(CosTextIssueKind.NoLabel, ti, t.X, t.Y,
                        "Điểm cao độ 0 không có chữ cao độ gần"));
                else
                    result.NoLabelKept++;
                continue;
            }
            var l = usable[li];
            // LabelOfTarget and Assign hold the label's source Index, not its position in usable.
            result.LabelOfTarget[ti] = l.Index;
            if (Math.Abs(t.Z - l.Z) <= l.Tolerance)
            {
                result.AlreadyOk++;
                continue;
            }
            // In IntsOnly mode only IsZero points are written; other points with a differing value
            // become Mismatch issues, e.g. point 12.5 against label 12.3 shows lệch +0.2.
            bool write = mode == CosTextMode.IntsOnly ? t.IsZero : true;
            if (mode == CosTextMode.IntsOnly && !t.IsZero)
            {
                result.Issues.Add(new CosTextIssue(CosTextIssueKind.Mismatch, ti, t.X, t.Y,
                    string.Format(CultureInfo.InvariantCulture, "Cao độ điểm {0:0.###} khác chữ {1:0.###} (lệch {2:+0.###;-0.###})", t.Z, l.Z, t.Z - l.Z)));
                continue;
            }
            // A write holds the point index, the label's source index and the label's elevation.
            if (write)
                result.Assign.Add((ti, l.Index, l.Z));
        }
        // Counts usable labels never consumed, including those left free when only a second label
        // made a point ambiguous.
        result.UnusedLabels = lUsed.Count(u => !u);
        return result;
    }

    /// <summary>
    /// Optional prefix such as h, z, cos, cđ or cao độ, optional separator, optional triangle or ±
    /// marker, one signed number with dot or comma decimals, optional trailing m; group 1 is the
    /// number.
    /// </summary>
    private static readonly Regex Loose = new(@"^\s*(?:(?:h|z|cos|cđ|cd|c\.đ|c\.d|cao\s*độ|cao\s*do)\s*[=:.]?\s*)?(?:[▽▼∇±]\s*)?([-+]?\s*\d+(?:[.,]\d+)?)\s*(?:m)?\s*$",
        RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.CultureInvariant);
    /// <summary>
    /// Strips MText codes: backslash-letter sequences ending in a semicolon, \P, \N, \~ and braces.
    /// </summary>
    private static readonly Regex MTextCodes = new(@"\\[A-Za-z][^;\\{}]*;|\\[PpNn~]|[{}]", RegexOptions.Compiled);

    public static bool TryParseLoose(string text, out double value, out int decimals)
    {
        value = 0;
        decimals = 0;
        if (string.IsNullOrWhiteSpace(text)) return false;
        // %%p becomes ± so the regex marker can absorb it.
        string s = MTextCodes.Replace(text, "").Replace("%%p", "±").Replace("%%P", "±").Trim();
        if (s.Length == 0 || s.Length > 24) return false;
        if (VnText.LooksTcvn3(s)) s = VnText.Tcvn3ToUnicode(s);
        var m = Loose.Match(s);
        if (!m.Success) return false;
        // Spaces after the sign go and a comma becomes a dot: "cos = -3,5m" yields "-3.5", one
        // decimal, value -3.5.
        string num = m.Groups[1].Value.Replace(" ", "").Replace(',', '.');
        int dot = num.IndexOf('.');
        // Digits after the dot: "12.50" gives 2, "12" gives 0.
        decimals = dot < 0 ? 0 : num.Length - dot - 1;
        return double.TryParse(num, NumberStyles.Float, CultureInfo.InvariantCulture, out value)
            && !double.IsNaN(value) && Math.Abs(value) < 100000;
    }
}
