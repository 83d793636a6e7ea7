/*
 * Lays out a bench sequence as rows of toes and crests. Validate checks the dialog's numbers,
 * Sequence walks outward from the picked line adding face runs and berms, and CompleteBenches
 * tells how many benches a partly drawn list finishes. The distance helpers check that a drawn
 * piece keeps its distance from the picked line, and KindFromLayer reads toe or crest from a layer
 * name with accents folded away. The number helpers average the picked heights and format the
 * run's text.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;

namespace DraneVik.Plugin.Features.OpenPit.Logic
{
    /// <summary>One row of a V chôn level sequence: a toe or a crest line of one bench.</summary>
    public readonly struct BenchRow : IEquatable<BenchRow>
    {
        public BenchRow(int Bench, bool IsToe, double Z, double Offset)
        {
            this.Bench = Bench;
            this.IsToe = IsToe;
            this.Z = Z;
            this.Offset = Offset;
        }

        /// <summary>The bench number, counting outward from the picked line (1..n).</summary>
        public int Bench { get; init; }

        /// <summary>Whether the row is a toe (true) or a crest (false).</summary>
        public bool IsToe { get; init; }

        /// <summary>Elevation (m).</summary>
        public double Z { get; init; }

        /// <summary>Horizontal distance (m) from the picked line.</summary>
        public double Offset { get; init; }

        public override string ToString()
        {
            var sb = new StringBuilder();
            sb.Append("BenchRow");
            sb.Append(" { ");
            if (PrintMembers(sb)) sb.Append(' ');
            sb.Append('}');
            return sb.ToString();
        }

        private bool PrintMembers(StringBuilder builder)
        {
            builder.Append("Bench = ");
            builder.Append(Bench.ToString());
            builder.Append(", IsToe = ");
            builder.Append(IsToe.ToString());
            builder.Append(", Z = ");
            // Z and Offset use ToString() with no culture, so their decimal separator follows the
            // current culture, unlike Level and Summary.
            builder.Append(Z.ToString());
            builder.Append(", Offset = ");
            builder.Append(Offset.ToString());
            return true;
        }

        public static bool operator ==(BenchRow left, BenchRow right) => left.Equals(right);

        public static bool operator !=(BenchRow left, BenchRow right) => !(left == right);

        public override int GetHashCode()
        {
            // Fields are folded in one after another by multiplying by a fixed constant and
            // adding, so equal rows always hash alike.
            int hash = Bench.GetHashCode();
            hash = hash * -1521134295 + IsToe.GetHashCode();
            hash = hash * -1521134295 + Z.GetHashCode();
            hash = hash * -1521134295 + Offset.GetHashCode();
            return hash;
        }

        /// <summary>
        /// Equality compares all four fields; Z and Offset go through Double.Equals, under which
        /// two NaN values are equal.
        /// </summary>
        public override bool Equals(object obj) => obj is BenchRow other && Equals(other);

        /// <inheritdoc />
        public bool Equals(BenchRow other) => Bench == other.Bench && IsToe == other.IsToe
            && Z.Equals(other.Z) && Offset.Equals(other.Offset);

        /// <inheritdoc />
        public void Deconstruct(out int Bench, out bool IsToe, out double Z, out double Offset)
            => (Bench, IsToe, Z, Offset) = (this.Bench, this.IsToe, this.Z, this.Offset);
    }

    /// <summary>The V chôn dialog's parameters.</summary>
    public sealed class BenchRowsOptions
    {
        /// <summary>Chiều cao tầng H (m): the rise between one level and the next, 0 … 200.</summary>
        public double Height { get; set; } = 10.0;

        /// <summary>Góc sườn tầng α (°): the bench face's slope, 5 … 89,5.</summary>
        public double FaceAngle { get; set; } = 65.0;

        /// <summary>Bề rộng mặt tầng B (m): the berm between two consecutive levels, 0 … ∞.</summary>
        public double Berm { get; set; } = 20.0;

        /// <summary>Số tầng n — levels counted outward from the picked line.</summary>
        public int Count { get; set; } = 3;

        /// <summary>Lên (+H per level) or xuống (-H per level).</summary>
        public bool Up { get; set; }

        /// <summary>Whether the picked line is a crest (MÉP) or a toe (CHÂN).</summary>
        public BenchEdgeKind Kind { get; set; }

        /// <summary>Why the parameters can't be used, or null.</summary>
        public string Validate() => BenchRows.Validate(Height, FaceAngle, Berm, Count);
    }

    /// <summary>
    /// V CHÔN COORDINATES. The toes' and crests' offsets and elevations of a bench sequence laid out
    /// from a picked line, with the checks and texts the dialog uses.
    /// </summary>
    public static class BenchRows
    {
        public const int MaxCount = 60;
        public const double MinAngle = 5.0;
        public const double MaxAngle = 89.5;
        public const double MaxHeight = 200.0;
        public const double MinPieceLength = 1.0;
        public const double SlopeTolerance = 0.01;

        // ───────────────────────── the level sequence ─────────────────────────────────────────

        /// <returns>Why the parameters can't be used, or null.</returns>
        public static string Validate(double height, double faceAngle, double berm, int count)
        {
            // Each check is written so that NaN fails it: comparisons with NaN are false, and the
            // negation turns that into a rejection.
            if (!(height > 0) || height > MaxHeight)
                return "Chiều cao tầng H phải trong khoảng 0 … 200 m.";
            if (!(faceAngle >= MinAngle) || faceAngle > MaxAngle)
                return "Góc sườn tầng α phải trong khoảng 5° … 89,5°.";
            // The berm may be 0 but not negative, NaN or infinite.
            if (!(berm >= 0) || double.IsInfinity(berm))
                return "Bề rộng mặt tầng B phải ≥ 0 m.";
            if (count < 1 || count > MaxCount)
                return string.Format("Số tầng phải trong khoảng 1 … {0}.", MaxCount);
            return null;
        }

        /// <returns>The rows of <paramref name="count"/> benches laid out from the picked line at
        /// <paramref name="z0"/>: each face rises (or falls) one height over its run, each berm is flat.
        /// Which comes first depends on the picked line's kind and the direction.</returns>
        public static List<BenchRow> Sequence(BenchEdgeKind kind, bool up, double z0, double height,
                                              double faceAngle, double berm, int count)
        {
            string error = Validate(height, faceAngle, berm, count);
            // Sequence validates on its own, so a caller that skips Validate gets an
            // ArgumentException with the same text.
            if (error != null) throw new ArgumentException(error);

            double run = BenchEdge.Run(height, faceAngle);
            double rise = up ? height : -height;
            var rows = new List<BenchRow>();
            double offset = 0;
            double z = z0;
            // The face comes first when a crest goes down or a toe goes up; otherwise the berm
            // comes first. The first row is a toe only when the picked line is a crest.
            bool faceFirst = (kind == BenchEdgeKind.Crest) != up;
            bool isToe = kind == BenchEdgeKind.Crest;
            for (int bench = 1; bench <= count; bench++)
            {
                // Face first, each bench adds a face row, then a berm row that already belongs to
                // the next bench; the last bench has no berm, so n benches give 2n - 1 rows. A
                // crest going down from 100 with H 10, berm 20, two benches and face run r gives
                // toe 1 at (r, 90), crest 2 at (r + 20, 90) and toe 2 at (2r + 20, 80).
                if (faceFirst)
                {
                    offset += run;
                    z += rise;
                    rows.Add(new BenchRow(bench, isToe, z, offset));
                    if (bench < count)
                    {
                        offset += berm;
                        rows.Add(new BenchRow(bench + 1, !isToe, z, offset));
                    }
                }
                else
                {
                    // Berm first, each bench gets a row at the berm's end at the current height
                    // and another after its face, so n benches give 2n rows.
                    offset += berm;
                    rows.Add(new BenchRow(bench, isToe, z, offset));
                    offset += run;
                    z += rise;
                    rows.Add(new BenchRow(bench, !isToe, z, offset));
                }
            }
            return rows;
        }

        /// <returns>How many benches are complete when the first <paramref name="drawn"/> rows were drawn.</returns>
        public static int CompleteBenches(IReadOnlyList<BenchRow> rows, int drawn)
        {
            // With every row drawn the answer is the highest bench number; with no rows it is 0.
            if (drawn >= rows.Count)
                return rows.Count != 0 ? rows.Max(x => x.Bench) : 0;
            // Otherwise the first undrawn row's bench is unfinished. For rows numbered 1, 2, 2,
            // drawing one row gives rows[1].Bench - 1 = 1 complete bench.
            return rows[Math.Max(0, drawn)].Bench - 1;
        }

        /// <returns>The side the toes lie on, from the side picked.</returns>
        public static int ToeSide(bool up, int pickSign) => up ? -pickSign : pickSign;

        // ───────────────────────── the lines ──────────────────────────────────────────────────

        /// <returns>The shortest distance from <paramref name="line"/> to any vertex or segment midpoint of
        /// <paramref name="piece"/>.</returns>
        public static double MinDistance(IReadOnlyList<(double X, double Y)> line, bool closed,
                                         IReadOnlyList<(double X, double Y)> piece, bool pieceClosed)
        {
            double min = double.MaxValue;
            int n = piece.Count;
            // A closed piece with more than two points also gets the segment from its last point
            // back to its first.
            int segments = pieceClosed && n > 2 ? n : n - 1;
            // Only the piece's vertices and segment midpoints are measured, not every point along
            // its segments.
            for (int k = 0; k < n; k++)
                min = Math.Min(min, DistanceTo(line, closed, piece[k]));
            for (int k = 0; k < segments; k++)
            {
                var a = piece[k];
                var b = piece[(k + 1) % n];
                min = Math.Min(min, DistanceTo(line, closed, ((a.X + b.X) / 2, (a.Y + b.Y) / 2)));
            }
            return min;
        }

        /// <summary>Whether a piece lies at least (almost) <paramref name="offset"/> away from the line.</summary>
        public static bool PieceFits(IReadOnlyList<(double X, double Y)> line, bool closed,
                                     IReadOnlyList<(double X, double Y)> piece, bool pieceClosed, double offset)
        {
            // The piece must keep at least 99% of the offset, less SlopeTolerance: for an offset
            // of 20 m that is 19.79 m.
            return piece.Count >= 2 && MinDistance(line, closed, piece, pieceClosed) >= offset * 0.99 - SlopeTolerance;
        }

        /// <returns>The distance from <paramref name="q"/> to the nearest segment of <paramref name="line"/>.</returns>
        public static double DistanceTo(IReadOnlyList<(double X, double Y)> line, bool closed, (double X, double Y) q)
        {
            int n = line.Count;
            int segments = closed && n > 2 ? n : n - 1;
            // A one-point line is measured as the straight distance to that point.
            if (n == 1)
                return Math.Sqrt((q.X - line[0].X) * (q.X - line[0].X) + (q.Y - line[0].Y) * (q.Y - line[0].Y));
            double best = double.MaxValue;
            for (int k = 0; k < segments; k++)
            {
                var a = line[k];
                var b = line[(k + 1) % n];
                double dx = b.X - a.X, dy = b.Y - a.Y;
                double len2 = dx * dx + dy * dy;
                // t is q's projection onto the segment, clamped to 0..1 so the nearest point stays
                // on the segment; a zero-length segment uses its start.
                double t = len2 < 1e-18 ? 0 : Math.Max(0, Math.Min(1, ((q.X - a.X) * dx + (q.Y - a.Y) * dy) / len2));
                double ex = a.X + t * dx - q.X, ey = a.Y + t * dy - q.Y;
                best = Math.Min(best, ex * ex + ey * ey);
            }
            // Squared distances are compared in the loop, and only the smallest is rooted.
            return Math.Sqrt(best);
        }

        /// <returns>The line's kind read from its layer name — CHÂN for a toe, MÉP for a crest — or null
        /// when the name says neither or both.</returns>
        public static BenchEdgeKind? KindFromLayer(string layer)
        {
            if (string.IsNullOrWhiteSpace(layer)) return null;
            string folded = Fold(layer);
            bool toe = folded.Contains("CHAN");
            bool crest = folded.Contains("MEP");
            // A name such as "Chân tầng" folds to "CHAN TANG" and gives Toe; a name carrying both
            // words, or neither, gives null.
            if (toe != crest) return toe ? BenchEdgeKind.Toe : BenchEdgeKind.Crest;
            return null;
        }

        // ───────────────────────── numbers ────────────────────────────────────────────────────

        /// <returns>The average of the non-zero heights, whether they differ by more than
        /// <see cref="SlopeTolerance"/>, and their lowest and highest; all zero when there are none.</returns>
        public static (double Z, bool Sloped, double Min, double Max) BaseLevel(IEnumerable<double> zs)
        {
            // Zero heights count as unset and are left out. For 0, 100 and 100.02 the result is Z
            // 100.01, Sloped true (0.02 > 0.01), Min 100 and Max 100.02.
            var own = zs.Where(z => Math.Abs(z) > 1e-9).ToList();
            if (own.Count == 0) return (0, false, 0, 0);
            double min = own.Min();
            double max = own.Max();
            return (own.Average(), max - min > SlopeTolerance, min, max);
        }

        /// <returns>The one-line description of a run's parameters.</returns>
        public static string Summary(BenchRowsOptions o, BenchEdgeKind kind, double z0, string period)
        {
            // Invariant formatting keeps the decimal point a dot whatever the machine's culture.
            return FormattableString.Invariant(
                $"H = {o.Height:0.##} m · α = {o.FaceAngle:0.#}° · mặt tầng B = {o.Berm:0.##} m · {o.Count} tầng · đi {(o.Up ? "LÊN" : "XUỐNG")} · đường chọn là {(kind == BenchEdgeKind.Crest ? "MÉP" : "CHÂN")} tầng · cos gốc {Level(z0)} · kỳ {period}");
        }

        /// <returns>An elevation as text, signed when positive (e.g. "+12.50").</returns>
        public static string Level(double z)
        {
            // Only positive values get a sign: 12.5 gives "+12.50", -3 gives "-3.00" and 0 gives
            // "0.00".
            return (z > 0 ? "+" : "") + z.ToString("0.00", CultureInfo.InvariantCulture);
        }

        private static string Fold(string s)
        {
            // đ and Đ are replaced first because they have no decomposed form. FormD then splits
            // the other accented letters into a base letter and marks, and the loop drops the
            // marks while upper-casing.
            string decomposed = s.Replace('đ', 'd').Replace('Đ', 'D').Normalize(NormalizationForm.FormD);
            var sb = new StringBuilder(decomposed.Length);
            foreach (char ch in decomposed)
            {
                if (CharUnicodeInfo.GetUnicodeCategory(ch) != UnicodeCategory.NonSpacingMark)
                    sb.Append(char.ToUpperInvariant(ch));
            }
            return sb.ToString();
        }
    }
}
