/*
 * Validates bench parameters, then builds a stepped profile of toe, crest and optional
 * intermediate step lines as (bench, kind, Z, offset) records, and derives bund and ditch lines on
 * the berms between them. Sequence calls Validate first and throws on any message, so a caller can
 * call Validate itself to show the message without catching. BermFeatures takes the list that
 * Sequence returns and pairs consecutive toe and crest records at equal Z, so it depends on that
 * ordering. The two OverallAngle overloads give the overall slope either from nominal single-group
 * parameters or from the built points, and Mirror swaps kinds for the downward build.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace DraneVik.Plugin.Features.OpenPit.Logic;

/// <summary>Pure multi-bench design math. Offsets are horizontal distances measured along the
/// travel direction from the start of the sequence; Z is absolute.</summary>
public static class BenchDesign
{
    /// <summary>
    /// Limit on the sum of benches across all groups; Validate rejects any sequence above it.
    /// </summary>
    public const int MaxTotal = 60;

    /// <summary>Null when valid, otherwise a message in Vietnamese.</summary>
    public static string? Validate(BenchParams p)
    {
        var groups = p.EffectiveGroups();
        for (int gi = 0; gi < groups.Count; gi++)
        {
            var g = groups[gi];
            // The group number is prefixed only when there are several groups, so a single-group
            // message carries no prefix.
            string tag = groups.Count > 1 ? $"Nhóm {gi + 1}: " : "";
            if (g.Count < 1) return tag + "số tầng phải ≥ 1.";
            if (g.Height <= 0 || g.FaceAngle <= 0 || g.FaceAngle >= 90 || g.Berm < 0)
                return tag + "thông số tầng không hợp lệ (H > 0, 0 < α < 90°, bề rộng ≥ 0).";
        }
        if (p.TotalBenches > MaxTotal) return $"Tổng số tầng tối đa {MaxTotal}.";
        if (p.StepHeight < 0 || p.StepWidth < 0) return "Giật cơ: chiều cao, độ rộng phải ≥ 0.";
        // A step must be lower than every group's bench height; a step height of 0 turns the step
        // off, and Sequence then also skips it.
        if (p.StepHeight > 0 && groups.Any(g => p.StepHeight >= g.Height))
            return "Giật cơ: chiều cao giật cơ phải nhỏ hơn chiều cao tầng.";
        // StepSlope is a percentage; Sequence turns it into a drop of StepWidth × StepSlope / 100
        // across the step platform.
        if (p.StepSlope < 0 || p.StepSlope > 50) return "Giật cơ: độ dốc mặt cơ 0 – 50 %.";
        // Bund and ditch sizes are checked only when that feature is enabled on at least one side.
        if (p.BundSide != BermSide.None && (p.BundWidth <= 0 || p.BundHeight <= 0 || p.BundSlope < 0))
            return "Gờ chắn: rộng, cao > 0, hệ số mái ≥ 0.";
        if (p.DitchSide != BermSide.None && (p.DitchWidth <= 0 || p.DitchDepth <= 0 || p.DitchSlope < 0))
            return "Rãnh cơ: rộng, sâu > 0, hệ số mái ≥ 0.";
        return null;   // berm width checks are done in BermFeatures
    }

    /// <summary>All lines for the whole sequence, ordered from the first encountered point.
    /// Up-direction: offsets start at 0 at the lowest toe and Z is absolute. Down-direction: the
    /// sequence is built upward from 0 and then mirrored, so offsets run negative from the first
    /// crest, Z becomes BottomZ minus the built height and toe/crest kinds are swapped.</summary>
    public static List<BenchLine> Sequence(BenchParams p)
    {
        string? err = Validate(p);
        // Invalid input throws with the Validate message instead of returning a partial list.
        if (err != null) throw new ArgumentException(err);
        bool down = p.Direction == BenchDirection.Down;
        var lines = new List<BenchLine>();
        double off = 0;
        // In Down mode Z is built upward from 0 so that the final mirror can map each value to
        // BottomZ − Z.
        double z = down ? 0 : p.BottomZ;            // track relative to BottomZ (Down) / absolute (Up)
        // Holds the previous bench's berm width; it is added before every bench except the first,
        // so the last bench's berm never enters the offsets.
        double berm = 0;
        int n = 0;
        foreach (var g in p.EffectiveGroups())
            for (int bi = 0; bi < g.Count; bi++)
            {
                n++;
                if (n > 1) off += berm;
                // Validate keeps the angle strictly between 0 and 90 degrees, so tan is positive
                // and finite. Example with H 10, α 45°, berm 5, two benches and no step: toe 0,
                // crest 10, toe 15, crest 25.
                double tan = Math.Tan(g.FaceAngle * Math.PI / 180);
                lines.Add(new BenchLine(n, BenchLineKind.Toe, z, off));
                if (p.StepHeight > 0 && p.StepHeight < g.Height - 1e-9)
                {
                    // After mirroring, the built lower face becomes the real upper face, so Down
                    // uses Height − StepHeight. Example: H 10, step 3 puts the built step crest at
                    // 7, which mirrors to BottomZ − 7, 3 above the real toe at BottomZ − 10, the
                    // same place Up puts it.
                    double hLower = down ? g.Height - p.StepHeight : p.StepHeight;
                    double drop = p.StepWidth * p.StepSlope / 100;
                    off += hLower / tan;                                       // lower face
                    double crestStep = z + hLower;
                    lines.Add(new BenchLine(n, BenchLineKind.StepCrest, crestStep, off));
                    off += p.StepWidth;                                        // step platform
                    // Example: StepWidth 4 and StepSlope 5 give a drop of 0.2; in Up the step toe
                    // sits 0.2 below the step crest, and Down uses the same sign so that after
                    // mirroring the step crest still sits above the step toe.
                    double toeStep = crestStep - drop;
                    lines.Add(new BenchLine(n, BenchLineKind.StepToe, toeStep, off));
                    // The upper face runs from the step toe to the full bench height, so it takes
                    // up the drop and the crest still lands exactly at z + Height.
                    off += (z + g.Height - toeStep) / tan;                     // upper face
                }
                else
                {
                    off += g.Height / tan;
                }
                z += g.Height;
                lines.Add(new BenchLine(n, BenchLineKind.Crest, z, off));
                berm = g.Berm;
            }
        // Down: mirrored in offset and Z with toe/crest kinds swapped, so consumers share the
        // same pipeline as Up.
        if (!down) return lines;
        // Offsets are negated and Z becomes BottomZ minus the built height; bench numbers and list
        // order are kept.
        return lines.Select(l => new BenchLine(l.Bench, Mirror(l.Kind), p.BottomZ - l.Z, -l.Offset)).ToList();
    }

    public static bool IsToe(BenchLineKind k) => k is BenchLineKind.Toe or BenchLineKind.StepToe;

    /// <summary>Berm-feature lines (bunds and ditches) alongside a sequence, plus how many berms
    /// were too narrow for their enabled features. Only lines are emitted — no faces/solids.</summary>
    public static (List<BenchLine> Features, int NarrowCount) BermFeatures(IReadOnlyList<BenchLine> seq, BenchParams p)
    {
        var features = new List<BenchLine>();
        int narrow = 0;
        // With no feature enabled, the method returns at once without scanning the sequence.
        if (p.BundSide == BermSide.None && p.DitchSide == BermSide.None) return (features, 0);

        // Consecutive Toe/Crest breaks are paired; which one is the crest is resolved by kind.
        var breaks = seq.Where(l => l.Kind is BenchLineKind.Toe or BenchLineKind.Crest).ToList();
        for (int i = 0; i + 1 < breaks.Count; i++)
        {
            var crest = breaks[i];
            var toe = breaks[i + 1];
            // A face joins two breaks at different Z, so only pairs at the same level are berms.
            if (Math.Abs(crest.Z - toe.Z) > 1e-9) continue;     // only berms (crest and toe at same Z)
            if (crest.Kind == toe.Kind) continue;               // adjacent same kind → no berm between
            // In a mirrored Down sequence the toe can come before the crest in the list, so roles
            // are taken from the kind, not the position.
            var c = crest.Kind == BenchLineKind.Crest ? crest : toe;
            var t = crest.Kind == BenchLineKind.Toe ? crest : toe;
            double width = Math.Abs(t.Offset - c.Offset);
            if (width < 1e-6) continue;
            // The sign is −1 or +1, so the same offset arithmetic serves both Up and mirrored
            // sequences.
            double dir = Math.Sign(t.Offset - c.Offset);        // points from the crest into the berm
            double baseZ = c.Z;
            // Features are tagged with the lower of the two bench numbers.
            int benchRef = Math.Min(crest.Bench, toe.Bench);

            // Sums every feature enabled on both sides. Example: a bund of 2 and a ditch of 1 on
            // Both need 6, so a 5-wide berm is counted as narrow and gets no features at all.
            double needed = 0;
            foreach (bool isHigh in new[] { true, false })
            {
                bool b = p.BundSide == BermSide.Both || p.BundSide == (isHigh ? BermSide.High : BermSide.Low);
                bool d = p.DitchSide == BermSide.Both || p.DitchSide == (isHigh ? BermSide.High : BermSide.Low);
                needed += (b ? p.BundWidth : 0) + (d ? p.DitchWidth : 0);
            }
            if (needed > width + 1e-9) { narrow++; continue; }

            for (int side = 0; side < 2; side++)
            {
                bool isHigh = side == 0;
                bool wantBund = p.BundSide == BermSide.Both || p.BundSide == (isHigh ? BermSide.High : BermSide.Low);
                bool wantDitch = p.DitchSide == BermSide.Both || p.DitchSide == (isHigh ? BermSide.High : BermSide.Low);
                // The High side is measured from the crest line and the Low side from the toe
                // line; each side's features run toward the opposite edge.
                double start = isHigh ? c.Offset : t.Offset;   // the edge on this side
                double inward = isHigh ? dir : -dir;           // into the berm from that edge
                double Off(double d) => start + inward * d;

                double curOff = 0;
                if (wantBund)
                {
                    // Bund: two base edges on the berm, then two top edges, or a single apex
                    // when the side slopes meet before reaching the full height.
                    features.Add(new BenchLine(benchRef, BenchLineKind.BundBase, baseZ, Off(0)));
                    features.Add(new BenchLine(benchRef, BenchLineKind.BundBase, baseZ, Off(p.BundWidth)));
                    // Trapezoid when the two side slopes leave a flat top. Example: width 3, slope
                    // 1, height 1 gives tops at 1 and 2; width 1.5 takes the apex branch instead.
                    if (p.BundWidth - 2 * p.BundSlope * p.BundHeight > 1e-6)
                    {
                        features.Add(new BenchLine(benchRef, BenchLineKind.BundTop, baseZ + p.BundHeight, Off(p.BundSlope * p.BundHeight)));
                        features.Add(new BenchLine(benchRef, BenchLineKind.BundTop, baseZ + p.BundHeight, Off(p.BundWidth - p.BundSlope * p.BundHeight)));
                    }
                    else
                    {
                        // Single apex at mid-width, capped at the height the slopes reach.
                        // Example: width 1.5, slope 1 gives an apex 0.75 high at 0.75; Math.Max
                        // keeps a zero slope from dividing by zero.
                        features.Add(new BenchLine(benchRef, BenchLineKind.BundTop, baseZ + Math.Min(p.BundHeight, p.BundWidth / 2 / Math.Max(p.BundSlope, 1e-9)), Off(p.BundWidth / 2)));
                    }
                    // Moves the ditch start past the bund so the two never overlap.
                    curOff = p.BundWidth;
                }
                if (wantDitch)
                {
                    // Ditch: starts beside the bund when present, else at the crest/toe edge.
                    features.Add(new BenchLine(benchRef, BenchLineKind.DitchEdge, baseZ, Off(curOff)));
                    features.Add(new BenchLine(benchRef, BenchLineKind.DitchEdge, baseZ, Off(curOff + p.DitchWidth)));
                    // Same trapezoid-or-apex rule as the bund, but going down by DitchDepth
                    // instead of up.
                    if (p.DitchWidth - 2 * p.DitchSlope * p.DitchDepth > 1e-6)
                    {
                        features.Add(new BenchLine(benchRef, BenchLineKind.DitchBottom, baseZ - p.DitchDepth, Off(curOff + p.DitchSlope * p.DitchDepth)));
                        features.Add(new BenchLine(benchRef, BenchLineKind.DitchBottom, baseZ - p.DitchDepth, Off(curOff + p.DitchWidth - p.DitchSlope * p.DitchDepth)));
                    }
                    else
                    {
                        features.Add(new BenchLine(benchRef, BenchLineKind.DitchBottom, baseZ - Math.Min(p.DitchDepth, p.DitchWidth / 2 / Math.Max(p.DitchSlope, 1e-9)), Off(curOff + p.DitchWidth / 2)));
                    }
                }
            }
        }
        return (features, narrow);
    }

    public static double OverallAngle(BenchParams p, int benches)
    {
        double tan = Math.Tan(p.FaceAngle * Math.PI / 180);
        double h = benches * p.Height;
        // Example: H 10, α 45°, berm 5, three benches gives h 30 and run 30 + 10 = 40, so
        // atan2(30, 40) ≈ 36.87°.
        double run = benches * p.Height / tan + (benches - 1) * p.Berm;
        return Math.Atan2(h, run) * 180 / Math.PI;
    }

    /// <summary>Overall angle spanning the sequence's actual low/high toe and crest points.</summary>
    public static double OverallAngle(IReadOnlyList<BenchLine> seq, int benches)
    {
        // Math.Max keeps bench 1 in the filter even when benches is 0 or negative.
        var pts = seq.Where(l => l.Bench <= Math.Max(1, benches) &&
                (l.Kind == BenchLineKind.Crest || l.Kind == BenchLineKind.Toe)).ToList();
        if (pts.Count < 2) return 0;
        var lo = pts.OrderBy(l => l.Z).First();
        var hi = pts.OrderByDescending(l => l.Z).First();
        double dh = hi.Z - lo.Z;
        // The absolute horizontal distance lets mirrored Down sequences, whose offsets are
        // negative, give the same positive angle.
        double dx = Math.Abs(hi.Offset - lo.Offset);
        return Math.Atan2(dh, dx) * 180 / Math.PI;
    }

    /// <summary>
    /// Only toe and crest kinds swap; bund and ditch kinds pass through unchanged.
    /// </summary>
    internal static BenchLineKind Mirror(BenchLineKind k) => k switch
    {
        BenchLineKind.Toe => BenchLineKind.Crest,
        BenchLineKind.Crest => BenchLineKind.Toe,
        BenchLineKind.StepToe => BenchLineKind.StepCrest,
        BenchLineKind.StepCrest => BenchLineKind.StepToe,
        _ => k,
    };
}
