/*
 * Reads one cross-section sheet from its drawn lines, texts and frame boxes. Pair matches each
 * starting boundary with an ending boundary by greedy best-score overlap, then gives each section
 * the nearest name below it, using NameGrid for names far below. Leftover names become zero
 * sections, either on a short line beside them or, if they line up with named ones, on the text
 * alone. ToProfile turns a boundary into offset/height samples, and FitAxis supplies the optional
 * height scale from the labels beside a frame.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;

namespace DraneVik.Plugin.Features.OpenPit.Logic
{
    public static class DrawnSections
    {
        /// <summary>
        /// Takes the first digit run plus any letters or apostrophes right after it, so "MC 12a"
        /// gives groups "12" and "a".
        /// </summary>
        static readonly Regex KeyRx = new(@"(\d+)([A-Za-z']*)", RegexOptions.CultureInvariant);

        public static bool IsJunk(DrawnLine l, double minWidth = 0.01) =>
            l.Pts.Count < 2 || l.Width < minWidth;

        /// <summary>
        /// True for a closed rectangle with axis-aligned sides, in other words a frame box rather
        /// than a boundary; a fifth point that repeats the first within 1e-4 is dropped before the
        /// four-corner test.
        /// </summary>
        public static bool IsBox(DrawnLine l)
        {
            var p = l.Pts.ToList();
            if (p.Count == 5 && Math.Abs(p[0].X - p[4].X) + Math.Abs(p[0].Y - p[4].Y) < 1e-4)
                p.RemoveAt(4);
            if (p.Count != 4 || l.Width < 0.01 || l.Box.My - l.Box.Y < 0.01) return false;
            for (int i = 0; i < 4; i++)
            {
                var a = p[i]; var b = p[(i + 1) % 4];
                // A side that moves in both X and Y is slanted, so the shape is not an
                // axis-aligned box.
                if (Math.Abs(a.X - b.X) > 1e-4 && Math.Abs(a.Y - b.Y) > 1e-4) return false;
            }
            return true;
        }

        /// <summary>
        /// Builds a whole-string, case-insensitive pattern from ';'-separated templates; spaces
        /// inside a template match any whitespace, and {N} captures a number with an optional
        /// letter/apostrophe suffix. An empty template falls back to the two built-in ones.
        /// </summary>
        public static Regex NamePattern(string template)
        {
            var toks = (template ?? "").Split(';').Select(t => t.Trim()).Where(t => t.Length > 0).ToList();
            string Rx(string t) => string.Join(@"\s*", t.Split((char[])null, StringSplitOptions.RemoveEmptyEntries)
                .Select(w => Regex.Escape(w).Replace(@"\{N}", @"([0-9]+[A-Za-z']*)")));
            if (toks.Count == 0) toks = ["Mặt cắt {N}", "MC {N}"];
            return new Regex(@"^\s*(?:" + string.Join("|", toks.Select(Rx)) + @")\s*$",
                RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
        }

        /// <summary>
        /// Null when the name has no digits or the digit run does not fit in an int.
        /// </summary>
        public static int? Number(string name)
        {
            if (name == null) return null;
            var m = KeyRx.Match(name);
            return m.Success && int.TryParse(m.Groups[1].Value, out int n) ? n : (int?)null;
        }

        public static string Suffix(string name)
        {
            if (name == null) return "";
            var m = KeyRx.Match(name);
            return m.Success ? m.Groups[2].Value.ToUpperInvariant() : "";
        }

        /// <summary>
        /// Normalised key such as "12A"; it is null exactly when Number is null.
        /// </summary>
        public static string Key(string name) =>
            Number(name) is int n ? n.ToString(CultureInfo.InvariantCulture) + Suffix(name) : null;

        /// <summary>
        /// Returns null when every pair has a name; otherwise returns a blocking message with the
        /// count of unnamed pairs and the pattern used.
        /// </summary>
        public static string UnnamedBlock(IReadOnlyList<DrawnPair> pairs, string pattern)
        {
            int n = pairs.Count(p => p.Name == null);
            return n == 0 ? null :
                $"CHƯA TÍNH KHỐI LƯỢNG: {n} mặt cắt chưa đọc được tên theo mẫu \"{pattern}\" (dòng \"? 1\", \"? 2\"… trong bảng) — không biết nó nằm giữa mặt cắt nào " +
                $"nên không ghép cặp được. Sửa mẫu tên / thêm chữ tên dưới mặt cắt (hoặc xóa đường thừa trên lớp đầu / cuối kỳ) rồi bấm Tính lại.";
        }

        // Pair each starting boundary with its ending boundary by overlap along X (at least 30% of the
        // narrower width). When frame boxes exist, pairing stays within one frame. Then find each
        // section's name under it.
        public static List<DrawnPair> Pair(IReadOnlyList<DrawnLine> before, IReadOnlyList<DrawnLine> after,
            IReadOnlyList<DrawnText> names, IReadOnlyList<(double X, double Y, double Right, double Top)> frames = null)
        {
            // Hit-test a point's frame (-1 = no frames in the drawing, -2 = outside every frame).
            int FrameOf((double X, double Y) p)
            {
                // -1 (no frames) and -2 (outside every frame) both compare equal between two
                // points, so items outside all frames can still pair with each other.
                if (frames == null) return -1;
                for (int i = 0; i < frames.Count; i++)
                    if (p.X >= frames[i].X && p.X <= frames[i].Right && p.Y >= frames[i].Y && p.Y <= frames[i].Top)
                        return i;
                return -2;
            }
            // Junk lines and frame boxes are removed before pairing, so indices in match, boxes
            // and nameOf refer to these filtered lists.
            var myB = before.Where(l => !IsJunk(l) && !IsBox(l)).ToList();
            var myA = after.Where(l => !IsJunk(l) && !IsBox(l)).ToList();
            var used = new HashSet<int>();
            var match = new DrawnLine[myB.Count];
            var cand = new List<(double Score, int I, int J)>();
            for (int i = 0; i < myB.Count; i++)
                for (int j = 0; j < myA.Count; j++)
                {
                    if (frames != null && FrameOf(Center(myB[i])) != FrameOf(Center(myA[j]))) continue;
                    double overlap = Math.Min(myB[i].Box.Mx, myA[j].Box.Mx) - Math.Max(myB[i].Box.X, myA[j].Box.X);
                    double yOverlap = Math.Min(myB[i].Box.My, myA[j].Box.My) - Math.Max(myB[i].Box.Y, myA[j].Box.Y);
                    // Despite its name this is the taller of the two heights; it sets how far
                    // apart vertically the two lines may be.
                    double minSpan = Math.Max(myB[i].Box.My - myB[i].Box.Y, myA[j].Box.My - myA[j].Box.Y);
                    // The X overlap must be at least 30% of the narrower Width. A vertical gap is
                    // allowed up to the larger of 1 unit and half the taller height.
                    if (overlap < 0.3 * Math.Min(myB[i].Width, myA[j].Width) || yOverlap < -Math.Max(1.0, 0.5 * minSpan)) continue;
                    // Lower score wins. With an overlap of 40 and centres 30 apart in Y, the score
                    // is -40 + 0.3 = -39.7, so overlap dominates and Y distance only breaks ties.
                    cand.Add(((-overlap) + 0.01 * Math.Abs(Center(myB[i]).Y - Center(myA[j]).Y), i, j));
                }
            var done = new HashSet<int>();
            // Greedy one-to-one assignment in score order: each starting and each ending boundary
            // is used at most once, and an unmatched starting boundary keeps a null partner.
            foreach (var (_, i, j) in cand.OrderBy(c => c.Score))
                if (!done.Contains(i) && !used.Contains(j))
                {
                    done.Add(i);
                    used.Add(j);
                    match[i] = myA[j];
                }
            // The name search uses the bounding box of both boundaries, or the starting one alone
            // when there is no match.
            var boxes = myB.Select((l, i) => Union(l.Box, match[i]?.Box)).ToList();
            var nameOf = new string[myB.Count];
            var nUsed = new HashSet<int>();
            var ncand = new List<(double S, int I, int J)>();
            var grid = new NameGrid(names);
            for (int i = 0; i < myB.Count; i++)
                for (int j = 0; j < names.Count; j++)
                {
                    var bx = boxes[i];
                    var t = names[j];
                    if (frames != null && FrameOf(Center(myB[i])) != FrameOf((t.X, t.Y))) continue;
                    double spanH = bx.Top - bx.Y;
                    double gap = bx.Y - t.Y;
                    // gap is positive when the text lies below the box bottom; text up to 0.5
                    // above still counts.
                    if (gap < -0.5 || t.X > bx.Right) continue; // must be below, not past the right edge
                    // Text further below than max(20, 0.8 × box height) is accepted only if the
                    // grid puts the box inside that name's cell.
                    if (gap > Math.Max(20.0, 0.8 * spanH) && !grid.InCell(j, bx)) continue;
                    // Text to the right of the box's left edge costs ten times as much as text to
                    // the left. For a gap of 3, text 2 to the right scores 23 and text 2 to the
                    // left scores 5.
                    ncand.Add((Math.Max(0, t.X - bx.X) * 10 + Math.Max(0, bx.X - t.X) + gap, i, j));
                }
            foreach (var (_, i, j) in ncand.OrderBy(c => c.S))
                if (nameOf[i] == null && !nUsed.Contains(j))
                {
                    nUsed.Add(j);
                    nameOf[i] = names[j].Text.Trim();
                }
            var result = myB.Select((l, i) =>
                new DrawnPair(l, match[i], nameOf[i], boxes[i])).ToList();

            // Names left over attach to the nearest short or narrow line near them, as a zero section.
            if (myB.Count > 0)
            {
                // Thresholds for leftover names: a line may sit up to 1.5 × the widest Width to
                // the right, and up to max(20, 0.8 × average height) plus that average height
                // above.
                double maxBW = myB.Max(l => l.Width) * 1.5;
                double boundAvgH = myB.Average(l => l.Box.My - l.Box.Y);
                double cellH = Math.Max(20.0, 0.8 * boundAvgH) + boundAvgH;
                // Only lines from the starting layer rejected as junk are considered, including
                // one-point lines, since each candidate uses Pts[0].
                var joBox = before.Where(l => IsJunk(l) && l.Pts.Count > 0).ToList(); // lines too short or narrow to pair
                var usedJ = new HashSet<int>();
                for (int z = 0; z < names.Count; z++)
                {
                    if (nUsed.Contains(z)) continue;
                    var t = names[z];
                    // Nearest such line in the same frame; usedJ stops two names from sharing one line.
                    var best = joBox.Select((l, j) =>
                            { var c = l.Pts[0]; return (L: l, J: j, DX: c.X - t.X, DY: c.Y - t.Y); })
                        .Where(c => !usedJ.Contains(c.J) && c.DX >= -5.0 && c.DX <= maxBW && c.DY >= -0.5 && c.DY <= cellH
                                    && (frames == null || FrameOf(c.L.Pts[0]) == FrameOf((t.X, t.Y))))
                        .OrderBy(c => c.DY + c.DX).FirstOrDefault();
                    // FirstOrDefault on a tuple sequence yields default with a null L when nothing
                    // qualifies.
                    if (best.L == null) continue;
                    usedJ.Add(best.J);
                    nUsed.Add(z);
                    var p0 = best.L.Pts[0];
                    // The box spans the name and the line's first point; Zero marks the pair as a
                    // section with no ending boundary.
                    result.Add(new DrawnPair(best.L, null, t.Text.Trim(), (Math.Min(t.X, p0.X), Math.Min(t.Y, p0.Y), Math.Max(t.X, p0.X), Math.Max(t.Y, p0.Y))) { Zero = true });
                }

                // A name without any line that lines up with named ones in both its row and its column
                // becomes a text-only zero section.
                var named0 = nUsed.ToList();
                for (int z = 0; z < names.Count; z++)
                {
                    if (nUsed.Contains(z) || !grid.HasMates(z, named0)) continue;
                    var t = names[z];
                    // With frames present, a name outside every frame (code -2) is skipped.
                    if (frames != null && FrameOf((t.X, t.Y)) < 0) continue;
                    // Skips a name already used by another section, compared case-insensitively.
                    if (result.Any(p => string.Equals(p.Name, t.Text.Trim(), StringComparison.OrdinalIgnoreCase))) continue;
                    nUsed.Add(z);
                    // A one-point line with id -1 at the text position stands in place of a
                    // boundary; NoLine marks that nothing was drawn.
                    result.Add(new DrawnPair(new DrawnLine(-1, new[] { (t.X, t.Y) }), null, t.Text.Trim(),
                        (t.X, t.Y, t.X, t.Y)) { Zero = true, NoLine = true });
                }
            }
            // Orders by number with unnumbered sections last, then by suffix ordinally, then top
            // to bottom and left to right.
            return [.. result.OrderBy(p => p.Number ?? int.MaxValue)
                             .ThenBy(p => p.Suffix, StringComparer.Ordinal)
                             .ThenByDescending(p => p.Box.Y)
                             .ThenBy(p => p.Box.X)];
        }

        internal static (double X, double Y) Center(DrawnLine l) => ((l.Box.X + l.Box.Mx) / 2, (l.Box.Y + l.Box.My) / 2);

        /// <summary>
        /// A null second box leaves the first unchanged.
        /// </summary>
        static (double X, double Y, double Right, double Top) Union((double X, double Y, double Right, double Top) a, (double X, double Y, double Right, double Top)? b)
            => b is { } q ? (Math.Min(a.X, q.X), Math.Min(a.Y, q.Y), Math.Max(a.Right, q.Right), Math.Max(a.Top, q.Top)) : a;

        // Turns a drawn boundary into a profile along x from xRef, reading z through the elevation axis
        // when one is given. Points that step back further than the tolerance are dropped and counted.
        public static (Profile Prof, int Overlaps) ToProfile(IReadOnlyList<(double X, double Z)> pts, double xRef,
            ElevationAxis? axis = null)
        {
            var src = pts.ToList();
            // Only the end points decide the direction; the order of the points in between is kept
            // as drawn.
            if (src.Count >= 2 && src[^1].X < src[0].X) src.Reverse(); // boundary drawn right→left
            var kept = new List<SZ>();
            int ov = 0;
            double maxS = double.NaN;
            foreach (var (x, zRaw) in src)
            {
                double s = x - xRef;
                double z = axis is { } ax ? ax.Z(zRaw) : zRaw;
                if (kept.Count > 0)
                {
                    // A point that falls back more than BackTol behind the furthest offset reached
                    // so far is dropped and counted as an overlap.
                    if (s < maxS - VerticalStep.BackTol(x)) { ov++; continue; }
                    // A point that sits at or just ahead of the last offset: an exact repeat in z
                    // is dropped. Any other level is moved to last + 0.001, so a vertical step
                    // stays strictly increasing. With xRef 10, points at x 12, 12 give s 2 and
                    // 2.001.
                    if (s < kept[^1].S + 0.001)
                    {
                        if (Math.Abs(z - kept[^1].Z) < 1e-9) continue; // the very same sample, counted once
                        double preMax = s;
                        s = kept[^1].S + 0.001; // a different level: keep it just past the last one
                        kept.Add(new SZ(s, z));
                        // maxS keeps the true offset, not the 0.001 shift, so shifts do not pile
                        // up into the back tolerance.
                        maxS = Math.Max(maxS, preMax);
                        continue;
                    }
                }
                kept.Add(new SZ(s, z));
                maxS = s;
            }
            // Fewer than two kept points gives a profile with no parts.
            var surf = new Profile { Length = kept.Count == 0 ? 0 : kept[^1].S - kept[0].S };
            if (kept.Count >= 2) surf.Parts.Add(kept);
            return (surf, ov);
        }

        // Fits the elevation axis (z = A·y + B) from the height labels beside a frame box: each column of
        // at least three evenly stepped values lying on one line is a candidate, and the column with the
        // most labels wins.
        public static ElevationAxis? FitAxis((double X, double Y, double Right, double Top) box, IReadOnlyList<(double X, double Y, double Z)> labels)
        {
            // h is at least 1, so a flat box still gets a search band of half a unit above and
            // below.
            double w = box.Right - box.X, h = Math.Max(box.Top - box.Y, 1.0);
            // Labels qualify when they lie within half the box height above or below it, and
            // within 0.3 × width + 5 of either side edge.
            var cand = labels.Where(l => l.Y >= box.Y - 0.5 * h && l.Y <= box.Top + 0.5 * h
                && (Math.Abs(l.X - box.X) <= 0.3 * w + 5 || Math.Abs(l.X - box.Right) <= 0.3 * w + 5)).ToList();
            ElevationAxis? winner = null;
            int winN = 1;
            foreach (var col in cand.GroupBy(l => Math.Round(l.X / 2.0)))
            {
                // Columns are seeded from 2-unit X bins, but each run gathers all labels within 2
                // of the bin's first label.
                var run = cand.Where(l => Math.Abs(l.X - col.First().X) <= 2.0)
                              .GroupBy(l => Math.Round(l.Y, 2)) // one label per height
                              .Select(g => g.First()).ToList();
                var zd = run.Select(l => l.Z).Distinct().OrderBy(v => v).ToList();
                if (zd.Count < 3) continue;
                double step = zd[1] - zd[0];
                // Every step between distinct values must be a whole multiple (at least 1) of the
                // first step. For 100, 105, 115 the ratios are 1 and 2, which passes; 100, 105,
                // 107 fails.
                if (step <= 0 || zd.Zip(zd.Skip(1), (p, q) => q - p).Any(d => Math.Abs(d / step - Math.Round(d / step)) > 1e-6 || Math.Round(d / step) < 1)) continue;
                double myA = run.Average(l => l.Y), mzA = run.Average(l => l.Z);
                double sxy = run.Sum(l => (l.Y - myA) * (l.Z - mzA)), syy = run.Sum(l => (l.Y - myA) * (l.Y - myA));
                if (syy < 1e-9) continue;
                // Least-squares fit of z on y. Labels at y 0, 10, 20 with z 100, 105, 110 give A =
                // 0.5 and B = 100.
                double am = sxy / syy;
                double an = mzA - am * myA;
                // Rejects scales outside 0.05 to 20 height units per drawing unit.
                if (am < 0.05 || am > 20) continue;
                double stM = run.Max(l => l.Z) - run.Min(l => l.Z);
                // Every label must sit within 0.5% of the run's height range, or 0.01 if that is
                // larger, of the fitted line.
                if (run.Any(l => Math.Abs(am * l.Y + an - l.Z) > Math.Max(0.005 * stM, 0.01))) continue;
                int n = run.Count;
                // Strictly greater, so on a tie in label count the first column found is kept.
                if (n > winN)
                {
                    winN = n;
                    winner = new ElevationAxis(am, an);
                }
            }
            return winner;
        }

        /// <summary>
        /// Treats names as a grid of rows and columns so that a box can be tied to a name far below
        /// it.
        /// </summary>
        sealed class NameGrid
        {
            private const double Tol = 1.0;
            private readonly IReadOnlyList<DrawnText> _names;
            private readonly double[] _ceiling;

            public NameGrid(IReadOnlyList<DrawnText> names)
            {
                _names = names;
                // For each name, the lowest name above it in the same column (within Tol), or NaN
                // when there is none.
                var tops = names.Select(t => names.Where(o => Math.Abs(o.X - t.X) <= Tol && o.Y > t.Y + Tol).Select(o => o.Y).DefaultIfEmpty(double.NaN).Min()).ToArray();
                var gaps = tops.Select((y, k) => y - names[k].Y).Where(d => !double.IsNaN(d)).OrderBy(d => d).ToList();
                // Pitch is the median spacing between a name and the name above it. A name at the
                // top of its column gets a ceiling of its own Y plus this pitch; with no spacings
                // at all the ceiling is NaN, so InCell always fails.
                double pitch = gaps.Count > 0 ? gaps[gaps.Count / 2] : double.NaN;
                _ceiling = tops.Select((y, k) => double.IsNaN(y) ? names[k].Y + pitch : y).ToArray();
            }

            // A box lies in a name's cell when it starts below the next name above, and no other name of
            // the same row sits between this name and the box's left edge.
            public bool InCell(int k, (double X, double Y, double Right, double Top) bx)
            {
                var t = _names[k];
                // A NaN ceiling never contains a box.
                return !(double.IsNaN(_ceiling[k]) || bx.Y >= _ceiling[k])
                    && !_names.Any(o => Math.Abs(o.Y - t.Y) <= Tol && o.X > t.X + Tol && o.X <= bx.X + Tol);
            }

            // A name with named neighbours both in its column and in its row.
            public bool HasMates(int k, IReadOnlyList<int> named)
            {
                var t = _names[k];
                // Needs a named mate in the same column and one in the same row, each within Tol.
                return named.Any(j => j != k && Math.Abs(_names[j].X - t.X) <= Tol)
                    && named.Any(j => j != k && Math.Abs(_names[j].Y - t.Y) <= Tol);
            }
        }
    }
}
