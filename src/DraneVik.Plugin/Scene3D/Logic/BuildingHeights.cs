/*
 * Gives each building outline at most one name chosen from nearby label texts, then turns names,
 * contained texts and layer names into a height with a tag saying where it came from.
 * AssignIndices does the naming: labels inside outlines go to the smallest containing ring, then
 * unused labels near unnamed rings are matched greedily. Assign and NameFor only map its indices
 * to trimmed text. Resolve tries floor counts parsed by ParseFloors, then keyword rules matched by
 * ContainsWord, then the default floor count. The regexes run on folded text, so callers pass raw
 * strings and folding happens here.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using DraneVik.Plugin.Core.Geometry;
using DraneVik.Plugin.Features.Layers.Logic;

namespace DraneVik.Plugin.Features.Scene3D.Logic
{
    public static class BuildingHeights
    {
        /// <summary>
        /// Maximum gap, in drawing coordinate units, between an outside label and a ring edge for
        /// that label to name the ring; it also pads the bounding-box prefilter.
        /// </summary>
        public const double NearDistance = 5.0;

        /// <summary>
        /// Tags returned as Resolve's Source: floors read from a text, a keyword rule (this prefix
        /// plus the folded keyword), or the default floor count.
        /// </summary>
        public const string SourceFloors = "so_tang";
        public const string SourceRulePrefix = "quy_tac:";
        public const string SourceDefault = "mac_dinh";

        /// <summary>
        /// Parsed counts above this, or below 1, are rejected, so a two-digit number like 45 is not
        /// read as a floor count.
        /// </summary>
        public const int MaxFloors = 40;

        /// <summary>
        /// One or two digits followed by t or tang; the lookbehind stops matches inside decimals,
        /// signed values or words, so folded "1.5t" does not match because its 5 follows a dot.
        /// </summary>
        private static readonly Regex FloorsT = new Regex(
            @"(?<![\w.,+\-])(\d{1,2})\s*t(?:ang)?(?![a-z0-9])", RegexOptions.CultureInvariant);

        /// <summary>
        /// FloorsK and FloorsBtct take the digits after a prefix and reject a following digit, dot,
        /// comma or letter, so "k12" gives 12 but "k1.5" gives nothing.
        /// </summary>
        private static readonly Regex FloorsK = new Regex(
            @"(?<![a-z0-9])k\s*(\d{1,2})(?![\d.,a-z])", RegexOptions.CultureInvariant);

        private static readonly Regex FloorsBtct = new Regex(
            @"(?<![a-z0-9])btct\s*(\d{1,2})(?![\d.,a-z])", RegexOptions.CultureInvariant);

        /// <summary>
        /// A text that is only a number counts as a floor count; ParseFloors tries this pattern
        /// last.
        /// </summary>
        private static readonly Regex FloorsBare = new Regex(
            @"^\s*(\d{1,2})\s*$", RegexOptions.CultureInvariant);

        /// <summary>
        /// Matches only when the whole folded text is one floor pattern, so "12t" is a note but
        /// "block 12t" is not; notes are never picked as names.
        /// </summary>
        private static readonly Regex FloorNoteOnly = new Regex(
            @"^\s*(\d{1,2}\s*t(ang)?|k\s*\d{1,2}|btct\s*\d{1,2}|\d{1,2})\s*$", RegexOptions.CultureInvariant);

        /// <summary>
        /// Only texts with a label role and visible text take part in naming; TextsInside does not
        /// use this filter.
        /// </summary>
        public static bool IsLabel(RawText t)
        {
            bool isLabelRole = t.Role == SceneRole.BuildingLabel || t.Role == SceneRole.Label;
            return isLabelRole && !string.IsNullOrWhiteSpace(t.Text);
        }

        public static bool IsFloorNote(string text)
        {
            return FloorNoteOnly.IsMatch(LayerQuick.Fold(text ?? ""));
        }

        /// <summary>
        /// Chọn tên tòa cho một vòng ống bọc (đơn lẻ). Xem AssignIndices để giải thích tiêu chí.
        /// </summary>
        public static string? NameFor(IReadOnlyList<(double X, double Y)> ring,
            IReadOnlyList<RawText> labels)
        {
            // Wraps the single ring in a one-element list so the same rules apply; the result is
            // null when no label qualifies.
            return Assign(new[] { ring }, labels)[0];
        }

        /// <summary>
        /// Phân tên cho tất cả vòng ống bọc trong một lần (xem AssignIndices).
        /// </summary>
        public static List<string?> Assign(
            IReadOnlyList<IReadOnlyList<(double X, double Y)>> rings,
            IReadOnlyList<RawText> labels)
        {
            // Index -1 becomes null; any other index yields that label's text with surrounding
            // whitespace trimmed.
            return AssignIndices(rings, labels).Select(i => i < 0 ? null : labels[i].Text.Trim()).ToList();
        }

        /// <summary>
        /// Chọn, cho mỗi ống bọc, đúng MỘT tên tòa. Trả mảng cùng chiều với rings: vị trí i chứa
        /// chỉ số của nhãn đặt tên vòng i (thuộc labels), hoặc -1 nếu vòng i không nhận nhãn nào.
        ///
        /// Nguyên tắc: một tòa chỉ nhận đúng một tên, một nhãn chỉ đặt tên một tòa.
        ///
        /// Nhãn nằm trong vòng: thuộc về vòng nhỏ nhất chứa nó. Trong mỗi vòng, bỏ ghi chú số tầng,
        /// chọn nhãn chữ cao nhất; bằng nhau thì nhãn gần tâm vòng hơn.
        ///
        /// Nhãn KHÔNG nằm trong vòng nào: chỉ rơi vào vòng không chứa nhãn nào, trong phạm vi
        /// ≤ NearDistance. Gần trước, chữ cao hơn sau.
        ///
        /// Lọc theo bounding box trước, đa giác đầy đủ chỉ chạy trên ứng viên còn lại.
        /// </summary>
        public static int[] AssignIndices(
            IReadOnlyList<IReadOnlyList<(double X, double Y)>> rings, IReadOnlyList<RawText> labels)
        {
            int R = rings.Count;
            // Every ring starts unassigned (-1), which is also the whole result when there are no
            // rings or no labels.
            var assigned = Enumerable.Repeat(-1, R).ToArray();
            if (R == 0 || labels.Count == 0) return assigned;

            var area = new double[R];
            var cx = new double[R];
            var cy = new double[R];
            var bb = new (double minX, double minY, double maxX, double maxY)[R];

            for (int i = 0; i < R; i++)
            {
                var r = rings[i];
                // An area of -1 marks rings with fewer than three points; every later loop skips
                // them.
                if (r.Count < 3) { area[i] = -1; continue; }
                area[i] = Polygon2D.Area(r);
                // The center used for tie-breaking is the plain vertex average, not the area
                // centroid.
                cx[i] = r.Average(p => p.X);
                cy[i] = r.Average(p => p.Y);
                bb[i] = (r.Min(p => p.X), r.Min(p => p.Y), r.Max(p => p.X), r.Max(p => p.Y));
            }

            var labelInRing = new bool[labels.Count];
            var ringLabels = new List<int>[R];
            for (int l = 0; l < labels.Count; l++)
            {
                RawText t = labels[l];
                if (!IsLabel(t)) continue;

                int best = -1;
                for (int i = 0; i < R; i++)
                {
                    if (area[i] < 0) continue;
                    // The bounding-box check is a cheap reject before the full point-in-polygon
                    // test.
                    if (t.X < bb[i].minX || t.X > bb[i].maxX || t.Y < bb[i].minY || t.Y > bb[i].maxY)
                        continue;
                    if (!Polygon2D.Contains(rings[i], t.X, t.Y)) continue;

                    // With nested outlines a label goes to the smallest-area ring containing it,
                    // so an inner block keeps its own label instead of the outer outline taking
                    // it.
                    if (best < 0 || area[i] < area[best]) best = i;
                }
                if (best >= 0)
                {
                    // Marking the label here, even when it is a floor note, keeps it out of the
                    // outside-label pass.
                    labelInRing[l] = true;
                    (ringLabels[best] ??= new List<int>()).Add(l);
                }
            }

            for (int i = 0; i < R; i++)
            {
                if (ringLabels[i] == null) continue;

                int pick = -1;
                foreach (int l in ringLabels[i])
                {
                    // Floor notes are skipped, so a ring holding only notes stays at -1; because
                    // its ringLabels is set, it also gets no outside label.
                    if (IsFloorNote(labels[l].Text)) continue;
                    if (pick < 0) { pick = l; continue; }

                    double h = labels[l].Height, hPick = labels[pick].Height;
                    // Heights within a relative tolerance of 1e-6 count as equal: 2.5 and
                    // 2.5000001 tie, and then the label closer to the vertex-average center wins;
                    // a full tie keeps the earlier label.
                    if (h > hPick * 1.000001) pick = l;
                    else if (h >= hPick * 0.999999
                             && Dist2(labels[l], cx[i], cy[i]) < Dist2(labels[pick], cx[i], cy[i]))
                        pick = l;
                }
                assigned[i] = pick;
            }

            var cands = new List<(double dist, double height, int ring, int label)>();
            for (int l = 0; l < labels.Count; l++)
            {
                if (labelInRing[l] || !IsLabel(labels[l])) continue;
                if (IsFloorNote(labels[l].Text)) continue;

                for (int i = 0; i < R; i++)
                {
                    // Only rings that contain no label at all can receive an outside label.
                    if (area[i] < 0 || assigned[i] >= 0 || ringLabels[i] != null) continue;

                    // The box is widened by NearDistance so labels just outside the ring still
                    // reach the edge-distance test.
                    if (labels[l].X < bb[i].minX - NearDistance
                        || labels[l].X > bb[i].maxX + NearDistance
                        || labels[l].Y < bb[i].minY - NearDistance
                        || labels[l].Y > bb[i].maxY + NearDistance) continue;

                    double d = DistanceToRing(rings[i], labels[l].X, labels[l].Y);
                    if (d <= NearDistance) cands.Add((d, labels[l].Height, i, l));
                }
            }
            // Greedy one-to-one matching, closest pair first, then taller text, then lower ring
            // index. Example: label L is 2 from ring 0 and 4 from ring 1, and label M is 3 from
            // ring 0; L takes ring 0, M is dropped because ring 0 is taken, and ring 1 stays
            // unnamed because L is already used.
            foreach (var (_, _, ri, li) in cands.OrderBy(c => c.dist)
                                                .ThenByDescending(c => c.height)
                                                .ThenBy(c => c.ring))
            {
                if (labelInRing[li] || assigned[ri] >= 0) continue;
                labelInRing[li] = true;
                assigned[ri] = li;
            }
            return assigned;
        }

        /// <summary>Các chữ không rỗng nằm trong vòng ống bọc.</summary>
        public static List<string> TextsInside(IReadOnlyList<(double X, double Y)> ring, 
                                               IEnumerable<RawText> texts)
        {
            // Unlike naming, any non-blank text counts here whatever its role, and texts are
            // returned untrimmed.
            if (ring.Count < 3) return new List<string>();
            return texts
                .Where(t => !string.IsNullOrWhiteSpace(t.Text)
                            && Polygon2D.Contains(ring, t.X, t.Y))
                .Select(t => t.Text)
                .ToList();
        }

        public static (double Height, int? Floors, string Source) Resolve(
            string? name, IEnumerable<string>? textsInside, string layer, Scene3DOptions o)
        {
            // A non-positive floor height falls back to 3.6, so 5 floors give 18.
            double f = o.FloorHeight > 0 ? o.FloorHeight : 3.6;

            // Nhãn ghi số tầng rõ sẽ được áp dụng trước từ khóa nhãn
            foreach (string s in (textsInside ?? Array.Empty<string>()).Append(name ?? ""))
            {
                // Contained texts are tried before the name, and the first text with a valid count
                // wins.
                int? fl = ParseFloors(s);
                if (fl.HasValue) return (fl.Value * f, fl.Value, SourceFloors);
            }

            string nameF = LayerQuick.Fold(name ?? "");
            // Chỉ dùng tên lớp khi tòa không có tên
            bool fallbackLayer = string.IsNullOrWhiteSpace(nameF);
            if (fallbackLayer) nameF = LayerQuick.Fold(layer ?? "");

            // Rules are checked in list order and the first match wins; a null list means no
            // rules.
            foreach (BuildingRule r in o.BuildingRules ?? new List<BuildingRule>())
            {
                if (r == null || string.IsNullOrWhiteSpace(r.Keyword)) continue;
                if (r.Height == null && r.Floors == null) continue;
                // When matching against the layer name, rules with a non-positive fixed height are
                // skipped, so such a rule applies only when it matches the building's own name.
                if (fallbackLayer && r.Height.HasValue && r.Height.Value <= 0) continue;

                string kw = LayerQuick.Fold(r.Keyword).Trim();
                if (!ContainsWord(nameF, kw)) continue;

                string src = SourceRulePrefix + kw;
                // A fixed height takes precedence over Floors in the same rule, is clamped at 0,
                // and reports no floor count.
                if (r.Height.HasValue) return (Math.Max(0, r.Height.Value), null, src);

                int fl = Math.Max(0, r.Floors!.Value);
                return (fl * f, fl, src);
            }

            // A negative default is clamped to 0, which gives height 0.
            int def = Math.Max(0, o.DefaultFloors);
            return (def * f, def, SourceDefault);
        }

        public static int? ParseFloors(string text)
        {
            if (string.IsNullOrWhiteSpace(text)) return null;
            string t = LayerQuick.Fold(text);

            // Patterns are tried in this order, and only the first match of each is checked. In
            // folded "45t", FloorsT captures 45, which exceeds MaxFloors, so the later patterns
            // are tried and the result is null.
            foreach (var rx in new[] { FloorsT, FloorsK, FloorsBtct, FloorsBare })
            {
                Match m = rx.Match(t);
                if (!m.Success) continue;
                if (!int.TryParse(m.Groups[1].Value, out int n)) continue;

                if (n >= 1 && n <= MaxFloors)
                {
                    return n;
                }
            }
            return null;
        }

        public static bool ContainsWord(string folded, string keyword)
        {
            if (string.IsNullOrEmpty(keyword)) return false;
            // The keyword's words are joined by a class of whitespace, underscore, hyphen or dot,
            // so "block a" matches "block_a" and "block-a" but not "blocka". The guards reject
            // matches inside longer alphanumeric runs. Matching is case-sensitive, so both strings
            // are expected to be folded already.
            string pat = string.Join(@"[\s_\-.]+",
                keyword.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries)
                       .Select(Regex.Escape));
            return Regex.IsMatch(folded, @"(?<![a-z0-9])" + pat + @"(?![a-z0-9])",
                RegexOptions.CultureInvariant);
        }

        private static double Dist2(RawText t, double x, double y)
            => (t.X - x) * (t.X - x) + (t.Y - y) * (t.Y - y);

        private static double DistanceToRing(IReadOnlyList<(double X, double Y)> ring, double x, double y)
        {
            double best = double.MaxValue;
            int n = ring.Count;
            // j trails i, so the first pair is the closing edge from the last vertex back to the
            // first; the minimum over all edges is the distance to the outline.
            for (int i = 0, j = n - 1; i < n; j = i++)
                best = Math.Min(best, Polygon2D.DistanceToSegment(x, y,
                    ring[j].X, ring[j].Y, ring[i].X, ring[i].Y));
            return best;
        }
    }
}
