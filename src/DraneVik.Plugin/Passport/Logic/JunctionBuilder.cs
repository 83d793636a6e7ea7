/*
 * Checks a user-drawn centreline polyline and turns it into a branch-junction layout. Normalize
 * scales the vertices and bulges to millimetres and rejects unusable shapes. It returns the
 * new-roadway path shifted so O sits at the origin and rotated into a fixed frame, plus the angle
 * between the roadways. Build takes that path and a JunctionSpec and derives the turning arcs and
 * straight run. It then trims the new walls against the old walls, places supports on both
 * roadways and writes the turn note. Both methods fail by returning null with a message in error.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace DraneVik.Plugin.Features.Passport.Logic;

public static class JunctionBuilder
{
    public const double MinAngle = 15;

    /// <summary>
    /// Vertex 0 is A and vertex 1 is O; bulges[i] belongs to the segment from vertex i to i+1, so
    /// bulges needs at least pts.Count - 1 entries.
    /// </summary>
    public static ( List<PathSeg> axis, double rot, V2 o, double angle )? Normalize(
        IReadOnlyList<V2> pts, IReadOnlyList<double> bulges, double toMm, out string? error)
    {
        error = null;
        if (pts.Count < 3) { error = "Polyline tim phải có ít nhất 3 đỉnh: A → O (tim lò cũ) → tim lò mới."; return null; }
        if (Math.Abs(bulges[0]) > 1e-9) { error = "Đoạn đầu (tim lò cũ A → O) phải là đoạn thẳng."; return null; }
        var a = pts[0] * toMm;
        var o = pts[1] * toMm;
        var dA = (o - a).Unit;
        if ((o - a).Len < 1) { error = "Đoạn đầu (tim lò cũ) quá ngắn."; return null; }
        var raw = new List<PathSeg>();
        for (int i = 1; i < pts.Count - 1; i++)
        {
            var s = new PathSeg(pts[i] * toMm, pts[i + 1] * toMm, bulges[i]);
            // Segments with a near-zero chord, such as repeated vertices, are dropped.
            if (s.Chord >= 1e-6) raw.Add(s);
        }
        if (raw.Count == 0) { error = "Chưa có đoạn tim lò mới sau điểm O."; return null; }
        // Only the heading at the end of the last segment counts as the new roadway's direction,
        // however the path curves near O.
        var dB = raw[^1].TangentAt(1);
        double cross = dA.Cross(dB);
        double dot = dA.Dot(dB);
        double angle = Math.Abs(Math.Atan2(cross, dot)) * 180 / Math.PI;
        // Folding to the acute angle makes a branch drawn back toward A count the same: 150°
        // becomes 30°.
        double angle2 = Math.Min(angle, 180 - angle);
        if (angle2 < MinAngle)
        {
            error = $"Tim lò mới gần như trùng phương tim lò cũ (góc {angle2:0.#}°) — không dựng được ngã ba.";
            return null;
        }
        // The cross-product sign tells which side the new roadway leaves on, and rot picks one of
        // two rotations that differ by π.
        double rot = cross < 0 ? -dA.Angle : Math.PI - dA.Angle;
        var axis = raw.Select(s => s.Transform(p => (p - o).Rotate(rot))).ToList();
        return (axis, rot, o, angle);
    }

    private static readonly System.Globalization.CultureInfo Vi = System.Globalization.CultureInfo.GetCultureInfo("vi-VN");

    public static JunctionPlan? Build(List<PathSeg> userAxis, double angle, JunctionSpec spec, out string? error)
    {
        error = ProfileGeometry.Validate(spec.OldProfile) ?? ProfileGeometry.Validate(spec.NewProfile);
        if (error != null) return null;
        if (spec.OldStep <= 0 || spec.NewStep <= 0) { error = "Bước chống phải > 0."; return null; }
        if (spec.MaxStep < Math.Max(spec.OldStep, spec.NewStep)) { error = "Bước chống tối đa phải ≥ bước chống của lò."; return null; }
        double oldInner = spec.OldProfile.Width / 2, oldExc = oldInner + ProfileGeometry.ExcavationOffset(spec.OldProfile);
        double newInner = spec.NewProfile.Width / 2, newExc = newInner + ProfileGeometry.ExcavationOffset(spec.NewProfile);
        double oldH = spec.OldProfile.SteelHeight;
        double minCrown = spec.InnerTurnStep > 0 ? spec.InnerTurnStep : spec.NewProfile.SteelWidth;
        double maxStep = spec.MaxStep;
        // minCrown must stay below maxStep, or tMax below would be zero or negative.
        if (minCrown >= maxStep) { error = "Khoảng chân vì phía trong khi quay phải nhỏ hơn bước tối đa."; return null; }

        // Đầu hiển thị của tim = hướng lò mới (cuối tim do người dùng vẽ), không phải hướng dựng gốc O→B.
        var fwd = userAxis[^1].TangentAt(1).Unit;
        // Hướng lò mới phải đi ra khỏi lò cũ: với tim lò cũ O→(0,-1) và mặt phẳng hiển thị (X phải, Y lên)
        // thì fwd.Y phải ≤ -sin(15°) (hướng nghiêng ≥ 15°, gồm cả vuông góc, phải/trái).
        if (fwd.Y > -Math.Sin(MinAngle * Math.PI / 180))
        {
            error = "Hướng lò mới phải đi ra khỏi lò cũ (góc với tim lò cũ ≥ 15°).";
            return null;
        }
        // turn is the signed angle in radians from the old axis direction (0,-1) to fwd; its sign
        // becomes dir, the turn side.
        double turn = Math.Atan2(new V2(0, -1).Cross(fwd), new V2(0, -1).Dot(fwd));

        // Example: oldInner 2000, oldH 100, new steel width 100 and EdgeGap 50 give y0 = -2200.
        double y0 = -(oldInner + oldH) - spec.NewProfile.SteelWidth / 2 - spec.EdgeGap;
        V2 o2 = new(0, y0);
        var axis = new List<PathSeg> { new(new V2(0, 0), o2, 0) };

        double crownR = newInner + spec.NewProfile.SteelHeight / 2;  // bán kính quỹ đạo chân vì trong
        double tMax = (maxStep - minCrown) / (4 * crownR);
        // Inner legs turn at radius innerSpan - crownR and outer legs at innerSpan + crownR, so
        // the outer chord is the inner chord plus 4·crownR·sin(step/2). With inner = minCrown and
        // outer = maxStep, sin(step/2) = tMax. Example: maxStep 1000, minCrown 200, crownR 2000
        // give tMax 0.1 and a step of about 11.48°. The step is capped at 90° when tMax ≥ 1.
        double stepAng = tMax >= 1 ? Math.PI / 2 : 2 * Math.Asin(tMax);
        double absTurn = Math.Abs(turn);
        // Turns under 0.5° get no turning supports. The epsilon keeps exact multiples from
        // flooring one short. A 60° turn with an 11.48° step gives 5 full steps and about 2.6°
        // left over.
        int fullSteps = absTurn < Math.PI / 180 * 0.5 ? 0 : (int)Math.Floor(absTurn / stepAng + 1e-9);
        double partialAng = absTurn < Math.PI / 180 * 0.5 ? 0 : absTurn - fullSteps * stepAng;
        // Remainders under 0.05° are dropped; otherwise they add one partial support.
        if (partialAng < Math.PI / 180 * 0.05) partialAng = 0;
        int turnSupports = fullSteps + (partialAng > 0 ? 1 : 0);
        int dir = System.Math.Sign(turn);

        double innerSpan = 0, changR = 0;
        V2 p0 = o2, p1 = o2;
        double wFull = dir * fullSteps * stepAng;

        if (fullSteps > 0)
        {
            // innerSpan is the axis radius at which the inner-leg chord equals minCrown.
            innerSpan = minCrown / (2 * Math.Sin(stepAng / 2)) + crownR;
            V2 cIn = o2 + new V2(dir, 0) * innerSpan;
            p0 = cIn + (o2 - cIn).Rotate(wFull);
            // Rotating o2 about the sideways centre by wFull gives the arc end, and tan(angle/4)
            // is the polyline bulge for that included angle.
            axis.Add(new PathSeg(o2, p0, Math.Tan(wFull / 4)));
        }
        p1 = p0;
        if (partialAng > 0)
        {
            // For the remainder the outer-leg chord is held at maxStep and the inner chord
            // shrinks.
            changR = maxStep / (2 * Math.Sin(partialAng / 2)) - crownR;
            var dBefore = new V2(0, -1).Rotate(wFull);
            // The centre lies perpendicular to the heading at the end of the full arc, so the
            // partial arc joins it tangentially.
            V2 cChg = p0 + dBefore.Left * (dir * changR);
            p1 = cChg + (p0 - cChg).Rotate(dir * partialAng);
            axis.Add(new PathSeg(p0, p1, Math.Tan(dir * partialAng / 4)));
        }

        // The run is at least six steps or 3000 mm, rounded up to whole steps: step 400 gives
        // 3000, so 8 steps and 3200. The drawn segment extends 500 mm past the last support.
        double mainLen = Math.Ceiling(Math.Max(6 * spec.NewStep, 3000) / spec.NewStep) * spec.NewStep;
        axis.Add(new PathSeg(p1, p1 + fwd * (mainLen + 500), 0));

        var newInnerL = PathOps.Offset(axis, newInner);
        var newInnerR = PathOps.Offset(axis, -newInner);
        var newExcL = PathOps.Offset(axis, newExc);
        var newExcR = PathOps.Offset(axis, -newExc);
        if (newInnerL == null || newInnerR == null || newExcL == null || newExcR == null)
        { error = "Không dựng được tường lò mới (kiểm tra bề rộng / bước quay)."; return null; }

        // ---- Vết cắt mép lò cũ ngã ba ----
        var ocIn = TrimBelow(newInnerL, -oldInner);
        // Each wall is cut where it crosses the matching old wall line, so its first point marks
        // an opening edge.
        var ocDn = TrimBelow(newInnerR, -oldInner);
        var ocIe = TrimBelow(newExcL, -oldExc);
        var ocDe = TrimBelow(newExcR, -oldExc);
        if (ocIn == null || ocDn == null || ocIe == null || ocDe == null)
        { error = "Tim lò mới không cắt ra khỏi tường lò cũ."; return null; }

        double xL1 = Math.Min(ocIn[0].A.X, ocDn[0].A.X), xL2 = Math.Max(ocIn[0].A.X, ocDn[0].A.X);
        double xR1 = Math.Min(ocIe[0].A.X, ocDe[0].A.X), xR2 = Math.Max(ocIe[0].A.X, ocDe[0].A.X);
        // Example: a farthest excavation edge of 3100 with step 700 gives 3100 + 1400 + 600 =
        // 5100, rounded up to 5500.
        double halfLen = spec.OldHalfLength > 0
            ? spec.OldHalfLength
            : Math.Ceiling((Math.Max(Math.Abs(xR1), Math.Abs(xR2)) + 2 * spec.OldStep + 600) / 500) * 500;

        var oldSupports = new List<SupportMark>();
        double oldHalfCap = spec.OldProfile.SteelWidth / 2;
        // The indices are symmetric about zero, so one old support always sits at x = 0.
        for (int i = -(int)Math.Floor(halfLen / spec.OldStep); i <= (int)Math.Floor(halfLen / spec.OldStep); i++)
        {
            double x = i * spec.OldStep;
            bool cut = x + oldHalfCap > xL1 && x - oldHalfCap < xL2;
            // cut means the support's steel overlaps the inner opening. steepForm keeps braces on
            // cut supports lying at least LaneWidth inside both edges, and only when the old setup
            // is not Steep.
            bool steepForm = cut && !spec.OldSetup.Steep && spec.LaneWidth > 0 && x - oldHalfCap >= xL1 + spec.LaneWidth && x + oldHalfCap <= xL2 - spec.LaneWidth;
            oldSupports.Add(new(new V2(x, 0), new V2(0, 1), oldInner,
                LeftLeg: true, RightLeg: !cut | steepForm, S: x));
        }

        var newSupports = new List<SupportMark>
        {
            new(o2, new V2(1, 0), newInner, LeftLeg: true, RightLeg: true, S: Math.Abs(y0))
        };
        // Pos is the running distance along the new axis, starting from |y0| at the first support.
        double posRun = Math.Abs(y0);
        if (fullSteps > 0)
        {
            // axis[1] is the full-step arc because segments were added in the order straight, full
            // arc, partial arc, run.
            var s = axis[1];
            for (int k = 1; k <= fullSteps; k++)
            {
                // Supports fall at equal parameter steps, the last one at the arc end. Pos grows
                // by arc length at the axis radius innerSpan.
                double t = (double)k / fullSteps;
                newSupports.Add(new(s.PointAt(t), s.TangentAt(t).Left, newInner,
                    LeftLeg: true, RightLeg: true, S: posRun + innerSpan * stepAng * k));
            }
            posRun += innerSpan * stepAng * fullSteps;
        }
        if (partialAng > 0)
        {
            var s = fullSteps > 0 ? axis[2] : axis[1];
            // The partial arc's axis radius is changR, so its length is changR·partialAng.
            posRun += changR * partialAng;
            newSupports.Add(new(s.PointAt(1), s.TangentAt(1).Left, newInner,
                LeftLeg: true, RightLeg: true, S: posRun));
        }
        var uFwd = fwd.Left;
        {
            // Rounding only absorbs float error, since mainLen is a whole number of steps.
            int nMain = (int)Math.Round(mainLen / spec.NewStep);
            for (int k = 1; k <= nMain; k++)
                newSupports.Add(new(p1 + fwd * (k * spec.NewStep), uFwd,
                    newInner, LeftLeg: true, RightLeg: true, S: posRun + k * spec.NewStep));
        }

        var plan = new JunctionPlan
        {
            OldHalfLength = halfLen,
            OldInnerHalf = oldInner,
            OldExcHalf = oldExc,
            NewInnerHalf = newInner,
            NewExcHalf = newExc,
            NewAxis = axis,
            NewInnerLeft = ocIn,
            NewInnerRight = ocDn,
            NewExcLeft = ocIe,
            NewExcRight = ocDe,
            OpeningInner = (xL1, xL2),
            OpeningExc = (xR1, xR2),
            OldSupports = oldSupports,
            NewSupports = newSupports,
            Angle = Math.Min(angle, 180 - angle),
            Turn = turn * 180 / Math.PI,
            TurnSupports = turnSupports,
            TurnStepAngle = stepAng * 180 / Math.PI,
        };

        if (turnSupports > 0)
        {
            string fullPart = fullSteps > 0
                ? $"{fullSteps} vì quay {(stepAng * 180 / Math.PI).ToString("0.#", Vi)}°: chân trong {Chord(stepAng, innerSpan - crownR):0} mm (chập), chân ngoài {Chord(stepAng, innerSpan + crownR):0} mm"
                : "";
            string changPart = partialAng > 0
                ? $"{(fullSteps > 0 ? "; " : "")}vì cuối quay {(partialAng * 180 / Math.PI).ToString("0.#", Vi)}° cho đúng hướng lò, dãn 2 chân: ngoài {Chord(partialAng, changR + crownR):0} mm, trong {Chord(partialAng, changR - crownR):0} mm"
                : "";
            plan.Notes.Add($"Vì bắt mép là vì cân, sát chân vì lò cũ. Quay {Math.Abs(plan.Turn).ToString("0.#", Vi)}° bằng {turnSupports} vì: {fullPart}{changPart} (tâm cách tâm chân vì).");
        }
        else
            plan.Notes.Add("Vì bắt mép là vì cân, sát chân vì lò cũ; lò mới vuông góc lò cũ, không có vì quay.");

        return plan;

        // Chord gives the straight distance between two points at radius db separated by ang. With
        // innerSpan ± crownR it yields minCrown and maxStep, the leg spacings quoted in the note.
        double Chord(double ang, double db) => 2 * db * Math.Sin(ang / 2);
    }

    /// <summary>
    /// A null result means the wall never reaches below y, which Build reports as the new roadway
    /// not leaving the old one.
    /// </summary>
    internal static List<PathSeg>? TrimBelow(List<PathSeg> p, double y)
    {
        var t = PathOps.TrimStartAtHorizontal(p, y);
        if (t != null) return t;
        return p[0].A.Y < y ? p : null; // đoạn đầu đã dưới ngưỡng -> không sửa
    }
}
