/*
 * Turns raw MTEXT strings into plain text, sorts each text into a point name or an elevation, and
 * pairs both kinds with surveyed vertices. Match sorts the texts by pattern, then runs Assign once
 * per kind. A vertex can get one name and one elevation, and each text serves at most one vertex.
 * Assign returns positions within the filtered candidate list, which Match maps back to the
 * original texts. Texts that still carry styling codes fail the anchored patterns.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace DraneVik.Plugin.Features.Survey.Logic
{
    /// <summary>"Map to Survey": name + elevation from a drawing's text whose POINT is within a radius.</summary>
    public sealed record LabeledPoint(int Index, double X, double Y, double Z,
                                      string? Name, double? H, bool Underground);

    public static class DrawingLabels
    {
        // {\fArial|b0|i0|c163;Times...;} {\H2.5x;} {\W0.9x;} {\Q15;} {\T1.5;} {\C2; {\c3;
        // {\A1;} {\pxi-1,..;} {\L \l \O \o \K \k
        static readonly Regex Format = new(
            @"\\(f[^;]*;|F[^;]*;|H[0-9.]+x?;|W[0-9.]+x?;|Q[0-9.]+;|T[0-9.]+;|C[0-9]+;|c[0-9]+;|A[0-9];|p[^;]*;|L|l|O|o|K|k)",
            RegexOptions.Compiled);

        // \U+0111 — AutoCAD's form for non-ASCII, including Đ (U+0110)
        static readonly Regex Unicode = new(@"\\U\+([0-9A-Fa-f]{4})", RegexOptions.Compiled);

        /// <summary>
        /// Examples: A-12, BM.3 and AB12a pass, while 76,65 fails because it has no leading
        /// letters.
        /// </summary>
        static readonly Regex NameRx = new(@"^[A-ZĐ]{1,4}[-.]?\d{1,4}[a-z]?$",
            RegexOptions.Compiled);

        // 76,65 · ' 76,65 · -5.785′ — a leading or trailing tick marks underground, "," is a CAD decimal point
        static readonly Regex ElevRx = new(@"^('|′)?\s*([-+]?\d{1,4}[.,]\d{1,3})\s*('|′)?$",
            RegexOptions.Compiled);

        /// <summary>Strips MTEXT styling codes and escapes from the text, then collapses whitespace.</summary>
        public static string Plain(string? mtext)
        {
            // Null and empty both yield an empty string.
            if (string.IsNullOrEmpty(mtext)) return "";

            // Each \U+XXXX escape becomes the single char for its four hex digits, so a Đ written
            // as \U+0110 can then satisfy NameRx.
            var s = Unicode.Replace(mtext,
                m => ((char)int.Parse(m.Groups[1].Value, NumberStyles.HexNumber)).ToString());
            s = s.Replace("\\P", " ").Replace("\\~", " ");
            s = Format.Replace(s, "");
            // Braces are removed only after the codes inside them are gone, so a group like
            // {\H2.5x;76,65} reduces to 76,65.
            s = s.Replace("{", "").Replace("}", "");
            // Case is folded, so %%D and %%d both give a degree sign; %%u, %%o and the rest fall
            // to the empty default and vanish.
            s = Regex.Replace(s, @"%%[uUoOdDpPcC]", m => m.Value.ToLowerInvariant() switch
            {
                "%%d" => "\u00b0",
                "%%p" => "\u00b1",
                "%%c" => "\u00d8",
                _ => ""
            });

            // Word wrap can leave paired spaces behind a stripped {f…; run; tab too, which is whitespace.
            var sb = new StringBuilder();
            var inSpace = false;
            foreach (var ch in s)
            {
                if (char.IsWhiteSpace(ch))
                {
                    // A whitespace run becomes one space, and runs before the first visible
                    // character are dropped while the builder is empty: "  A\t\t12 " becomes "A 12
                    // " before the final Trim.
                    if (!inSpace && sb.Length > 0) sb.Append(' ');
                    inSpace = true;
                }
                else { sb.Append(ch); inSpace = false; }
            }
            return sb.ToString().Trim();
        }

        public static bool IsPointName(string text) => NameRx.IsMatch(text.Trim());

        /// <summary>`76,65` → (76.65, false), `-5.785′` → (-5.785, true). Plain digits like 732/765 never
        /// match (no decimal separator), so the layout crosschecks are safe on them.</summary>
        public static bool TryElevation(string text, out double h, out bool underground)
        {
            h = 0; underground = false;
            var m = ElevRx.Match(text.Trim());
            if (!m.Success) return false;
            // Either tick alone is enough, so "' 76,65" and "-5.785′" both set underground.
            underground = m.Groups[1].Success || m.Groups[3].Success;
            // The comma becomes a dot and parsing uses the invariant culture, so the result does
            // not depend on the machine's locale.
            return double.TryParse(m.Groups[2].Value.Replace(',', '.'),
                NumberStyles.Float, CultureInfo.InvariantCulture, out h);
        }

        /// <summary>Match each labelled vertex to the nearest point-name and elevation text within `radius`.
        /// `points` is (X, Y, Z) per vertex.</summary>
        public static List<LabeledPoint> Match(IReadOnlyList<(double X, double Y, double Z)> points,
                                               IReadOnlyList<PlainText> texts, double radius)
        {
            var nameIdx = new List<int>(); var elevIdx = new List<(int I, double H, bool U)>();
            for (var i = 0; i < texts.Count; i++)
            {
                // A text that passes as a point name is never also tried as an elevation.
                if (IsPointName(texts[i].Text)) nameIdx.Add(i);
                else if (TryElevation(texts[i].Text, out var h, out var u)) elevIdx.Add((i, h, u));
            }

            // The returned maps are keyed by vertex index and hold positions within the filtered
            // lists, hence the nameIdx and elevIdx lookups below.
            var nameAssigned = Assign(points, nameIdx.Select(i => texts[i]).ToList(), radius);
            var elevAssigned = Assign(points, elevIdx.Select(e => texts[e.I]).ToList(), radius);

            var result = new List<LabeledPoint>(points.Count);
            for (var pi = 0; pi < points.Count; pi++)
            {
                var name = nameAssigned.TryGetValue(pi, out var ni)
                    ? texts[nameIdx[ni]].Text.Replace("-", "").Replace(".", "")  // A-12 / A.12 → A12
                    : null;
                double? h = null; var ug = false;
                // An assigned elevation text wins; otherwise a vertex Z farther than 1e-6 from
                // zero becomes H, and a zero Z leaves H null with underground false.
                if (elevAssigned.TryGetValue(pi, out var ei)) { h = elevIdx[ei].H; ug = elevIdx[ei].U; }
                else if (Math.Abs(points[pi].Z) > 1e-6) h = points[pi].Z;
                result.Add(new LabeledPoint(pi, points[pi].X, points[pi].Y, points[pi].Z, name, h, ug));
            }
            return result;
        }

        /// <summary>Greedy globally-nearest assignment with one text per vertex and one vertex per text.</summary>
        static Dictionary<int, int> Assign(IReadOnlyList<(double X, double Y, double Z)> points,
                                           IReadOnlyList<PlainText> labels, double radius)
        {
            var pairs = new List<(double D, int Pi, int Li)>();
            // The cell side equals radius, floored at 1e-6 so a zero radius cannot divide by zero;
            // any label within radius of a point then lies in the point's cell or one of its eight
            // neighbours.
            var cell = Math.Max(radius, 1e-6);
            var grid = new Dictionary<(long, long), List<int>>();
            for (var l = 0; l < labels.Count; l++)
            {
                // Math.Floor keeps negative coordinates in the correct cell: with radius 2, X =
                // -0.5 falls in cell -1, not 0.
                var key = ((long)Math.Floor(labels[l].X / cell), (long)Math.Floor(labels[l].Y / cell));
                if (!grid.TryGetValue(key, out var list)) grid[key] = list = new List<int>();
                list.Add(l);
            }
            for (var p = 0; p < points.Count; p++)
            {
                var cx = (long)Math.Floor(points[p].X / cell);
                var cy = (long)Math.Floor(points[p].Y / cell);
                for (var dx = -1L; dx <= 1L; dx++)
                    for (var dy = -1L; dy <= 1L; dy++)
                        if (grid.TryGetValue((cx + dx, cy + dy), out var bucket))
                            foreach (var l in bucket)
                            {
                                var d = Math.Sqrt(Math.Pow(labels[l].X - points[p].X, 2) +
                                                  Math.Pow(labels[l].Y - points[p].Y, 2));
                                // The 3×3 search can reach labels up to about 2√2·radius away, so
                                // this check keeps only true in-radius pairs.
                                if (d <= radius) pairs.Add((d, p, l));
                            }
            }
            // Closest pairs are taken first, and a pair is used only while both its point and
            // label are free. If point 0 is 1.0 from label 0 and point 1 is 0.5 from it, label 0
            // goes to point 1, and point 0 takes its next free label within radius, if any.
            pairs.Sort((a, b) => a.D.CompareTo(b.D));
            var pointTaken = new Dictionary<int, int>();
            var labelTaken = new HashSet<int>();
            foreach (var (_, pi, li) in pairs)
                if (!pointTaken.ContainsKey(pi) && !labelTaken.Contains(li))
                { pointTaken[pi] = li; labelTaken.Add(li); }
            return pointTaken;
        }
    }
}
