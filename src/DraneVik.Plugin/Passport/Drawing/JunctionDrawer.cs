/*
 * Builds the junction construction sheet by drawing each view into its own SheetWriter group and
 * then moving the groups into two rows under a title. Draw is the only entry point. For two slope
 * combinations it hands the whole sheet to ThuongSheetDrawer. Otherwise it draws the plan around a
 * rotation centre, then section 1-1, long section 2-2 (new drift) and long section 3-3 (old
 * drift), each in a nominal paper box, and places them afterwards by their real extents. K01Style,
 * read from a feature gate, chooses between two drawing styles in almost every helper. The
 * thread-static _planNotes flag is set by Draw only around the plan pass, and plan helpers read it
 * to leave out callouts that PlanNotesK01 replaces.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Autodesk.AutoCAD.Colors;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using DraneVik.Plugin.Features.Passport.Drawing;
using DraneVik.Plugin.Features.Passport.Logic;
using DraneVik.Plugin.Core;
using DraneVik.Plugin.Core.Drafting;
using Polyfills;
using Exception = Autodesk.AutoCAD.Runtime.Exception;

namespace DraneVik.Plugin.Features.Passport.Drawing;

/// <summary>
/// Junction sheet: plan, section 1-1, long sections 2-2 and 3-3, legend, notes and indicator table.
/// </summary>
public static class JunctionDrawer
{
    /// <summary>
    /// Number of new-drift supports shown in section 2-2. Long2Extent and DrawLongNew both take
    /// this many, so the measured extent and the drawn content agree.
    /// </summary>
    private const int LongSupports = 8;

    /// <summary>
    /// Per-thread flag, false by default. Draw sets it just before DrawPlan and clears it right
    /// after PlanNotesK01, so only helpers called during the plan pass can see it as true.
    /// </summary>
    [ThreadStatic]
    private static bool _planNotes;

    public const int DefaultAnnotationScale = 75;

    /// <summary>
    /// Paper offsets in mm, turned into drawing units by w.P. The end width dimensions use them;
    /// the excavation-width dimension sits at EndDim2, outside the inner-width one drawn at 3.
    /// </summary>
    private const double EndDim1 = 3;
    private const double EndDim2 = 5.6;

    /// <summary>
    /// Paper offset in mm for the ends of section marks and for the outer width dimension in the
    /// legacy cross-section.
    /// </summary>
    private const double EndCut = 10;

    /// <summary>
    /// Text heights used when K01Style is on, in place of the legacy 3.5 for the title and 2 for
    /// table cells.
    /// </summary>
    private const double K01TitleText = 3.8133333333333335;
    private const double K01TableText = 2.76;

    /// <summary>Half length of the old drift shown in section 3-3.</summary>
    private static double Long3Half(JunctionPlan plan, JunctionSpec spec) =>
        Math.Min(plan.OldHalfLength, Math.Max(Math.Abs(plan.OpeningExc.Item1), Math.Abs(plan.OpeningExc.Item2)) + 3 * spec.OldStep + 250);

    /// <summary>
    /// True only when the bar model is active and the profile is the K01 sample profile. Where it
    /// holds, sample blocks replace generated geometry.
    /// </summary>
    private static bool K01(SupportProfile p) => SupportBlocks.BarModel && SampleBlocks.IsK01Profile(p);

    /// <summary>
    /// Decides whether the opening is taken from JunctionOpening.Build. That needs an old drift
    /// that is not steep and the same gate key as K01Style, so a steep old drift always falls back
    /// to OpeningDetails and to the fixed-text legend line.
    /// </summary>
    private static bool K53(JunctionSpec spec) =>
        !spec.OldSetup.Steep && FeatureGate.FeatureOpen("kh53-ngaba");

    /// <summary>
    /// Read again on every call, so the style follows the gate at the moment each helper runs
    /// rather than a value cached when the sheet started.
    /// </summary>
    private static bool K01Style => FeatureGate.FeatureOpen("kh53-ngaba");

    /// <summary>Sizes given in mm at 1/75, scaled to the sheet.</summary>
    private static double Kx(SheetWriter w, double mmAt75) => mmAt75 * w.Scale / 75;

    /// <summary>
    /// Wraps w.Aligned on the dimension layer. A null or empty text keeps the measured value; any
    /// other text replaces what is shown.
    /// </summary>
    private static AlignedDimension Dim(SheetWriter w, V2 a, V2 b, V2 line, string text = null)
    {
        var d = w.Aligned(a, b, line, "HC-GC_KICH_THUOC");
        if (!string.IsNullOrEmpty(text))
        {
            d.DimensionText = text;
            // The block has to be rebuilt after DimensionText changes, otherwise the old measured
            // text stays visible.
            d.RecomputeDimensionBlock(true);
        }
        return d;
    }

    /// <summary>
    /// Turns a dimension from ticks to arrowheads. Dimtsz 0 turns ticks off and a null Dimblk picks
    /// the default arrow. The arrow size comes from Kx, so at scale 100 it is 150 × 100 / 75 = 200
    /// drawing units.
    /// </summary>
    private static void Arrowed(SheetWriter w, AlignedDimension d)
    {
        d.Dimtsz = 0;
        d.Dimblk = ObjectId.Null;
        d.Dimasz = Kx(w, 150);
        d.RecomputeDimensionBlock(true);
    }

    /// <summary>Break line between two points, drawn as a dash-dot polyline with a wave.</summary>
    private static void K01Break(SheetWriter w, V2 a, V2 b, V2 perp)
    {
        // u points along the break, m is its midpoint and n is the unit side direction used for
        // the wave.
        V2 u = (b - a).Unit, m = (a + b) * 0.5, n = perp.Unit;
        double k = w.Scale / 75.0;
        // Maps an (along, side) offset, given in mm at 1/75, to a drawing point near the midpoint.
        // At scale 150, k is 2, so P(-73.6, 0) lies 147.2 units before m.
        V2 P(double along, double side) => m + u * (along * k) + n * (side * k);
        // Only the four middle vertices form the wave, and their offsets from the midpoint are
        // fixed. A longer break therefore gets longer straight runs to a and b, not a wider wave.
        var pl = w.Poly(new[] { a, P(-73.6, 0), P(-11.9, 150), P(67.2, -180), P(111.3, 0), b }, "HC-LO_TIM", false);
        var lt = (LinetypeTable)w.Tr.GetObject(w.Db.LinetypeTableId, OpenMode.ForRead);
        // Loads the linetype into the database only the first time. A failed load is swallowed;
        // the table is read again and the Has check below then simply leaves the polyline on its
        // default linetype.
        if (!lt.Has("DASHDOT2"))
        {
            try { w.Db.LoadLineTypeFile("DASHDOT2", "acadiso.lin"); } catch (Exception) { }
            lt = (LinetypeTable)w.Tr.GetObject(w.Db.LinetypeTableId, OpenMode.ForRead);
        }
        if (lt.Has("DASHDOT2"))
        {
            pl.Linetype = "DASHDOT2";
            // Dividing by the database's global Ltscale keeps the effective dash scale at 400 ×
            // scale / 75 whatever global scale is set. The Max keeps a zero Ltscale from causing a
            // division by zero.
            pl.LinetypeScale = 400 * w.Scale / 75.0 / Math.Max(1e-9, w.Db.Ltscale);
        }
        // The colour is set explicitly to index 7 instead of following the layer.
        pl.Color = Color.FromColorIndex(ColorMethod.ByAci, 7);
    }

    /// <summary>(xMin, yMin, xMax, yMax) tuple width/height shorthands.</summary>
    private static double W((double xMin, double yMin, double xMax, double yMax) b) => b.xMax - b.xMin;
    private static double H((double xMin, double yMin, double xMax, double yMax) b) => b.yMax - b.yMin;

    /// <summary>Width and height of long section 2-2.</summary>
    private static (double width, double height) Long2Extent(JunctionPlan plan, JunctionSpec spec)
    {
        // Takes the same first LongSupports supports as DrawLongNew, so this extent matches the
        // section that gets drawn.
        var mk = plan.NewSupports.Take(LongSupports).ToList();
        // lo is the run of the new drift beyond the old drift's inner wall: the last support's
        // station, less the old inner half-width, plus an 800 margin. With no supports a 3000 run
        // is assumed.
        double lo = mk.Count == 0 ? 3000 : mk[^1].S - plan.OldInnerHalf + 800;
        double a = Incline.Rad(spec.NewSetup.Slope);
        // Width is the full old excavation width, plus the horizontal projection of the run, plus
        // 800. For example, OldExcHalf 2000, lo 5000 and a level drift give 4000 + 5000 + 800 =
        // 9800.
        double x = plan.OldExcHalf * 2 + lo * Math.Cos(a) + 800;
        // Height is the taller of the two profiles, plus 600, plus the vertical rise of the run,
        // plus the new profile's embedment below the floor.
        double h = Math.Max(spec.OldProfile.Height, spec.NewProfile.Height)
            + 600 + Math.Abs(lo * Math.Sin(a)) + spec.NewProfile.Embed;
        return (x, h);
    }

    /// <summary>
    /// Returns a short report on text scale, frame and support counts, together with the extents of
    /// everything drawn. topLeft is the sheet's top-left corner and scale converts paper mm to
    /// drawing units.
    /// </summary>
    public static (string report, Extents3d extents) Draw(Database db, Transaction tr, BlockTableRecord space,
        Point3d topLeft, int scale, JunctionPlan plan, JunctionSpec spec, JunctionLabels labels, bool frame = false)
    {
        // The sheet stays null unless K01Style is on. A steep old drift rising above 0 joined by a
        // level new drift selects Thuong. A level old drift with the new drift falling by 0.05 or
        // more selects Ngam. Slopes under 0.05 in magnitude count as level throughout this code.
        SampleSheet sheet = !K01Style ? null
            : spec.OldSetup.Steep && spec.OldSetup.Slope > 0 && Math.Abs(spec.NewSetup.Slope) < 0.05 ? ThuongSheetTexts.Thuong
            : Math.Abs(spec.OldSetup.Slope) < 0.05 && spec.NewSetup.Slope <= -0.05 ? ThuongSheetTexts.Ngam : null;
        if (sheet != null)
        {
            // The delegated drawer produces the whole sheet; only the two support counts are
            // appended to its report.
            var (repeat, content) = ThuongSheetDrawer.Draw(db, tr, space, topLeft, labels, sheet);
            return (repeat + $" {plan.OldSupports.Count} vì lò cũ, {plan.NewSupports.Count} vì lò mới.", content);
        }
        // Eight hex digits of a new GUID make the group name unique for each call, so repeated
        // sheets in one drawing do not collide.
        var w = new SheetWriter(db, tr, space, scale, "HC_NGABA_" + Guid.NewGuid().ToString("N")[..8]) { K01Notes = K01Style };
        // S converts paper millimetres into drawing units in Paper and in text widths.
        double S = scale;
        V2 o = new(topLeft.X, topLeft.Y);
        w.BeginGroup();
        // Plan coordinates are drawing units around the junction; bc is the centre of their
        // bounds.
        var (bL, bR) = plan.Bounds();
        V2 bc = (bL + bR) * 0.5;          // junction centre — the plan rotates about it
        // Fixed pivot 1000 paper mm right of and above topLeft. The plan is drawn around it and
        // rotated there. Its exact place does not matter, because Place moves the group
        // afterwards.
        V2 pc = Paper(1000, 1000);
        // Plan leader notes are used only in K01Style, with both profiles K01 and both drifts
        // level. In that case the plan helpers leave out their own callouts.
        _planNotes = K01Style && K01(spec.OldProfile) && K01(spec.NewProfile)
            && Math.Abs(spec.OldSetup.Slope) < 0.05 && Math.Abs(spec.NewSetup.Slope) < 0.05;
        DrawPlan(w, plan, spec, labels, Plan);
        // The whole plan group turns about pc. PlanNotesK01 runs after the turn and maps through
        // PlanTurned, so its leaders land on the turned geometry while their text stays
        // horizontal.
        w.RotateGroup(pc, -spec.PlanRotation);
        if (_planNotes)
            PlanNotesK01(w, plan, spec, labels, PlanTurned);
        // Cleared straight away so section and long-section helpers never see plan-note mode.
        _planNotes = false;
        if (!K01Style)
        {
            // Places the legacy plan title above the turned group's highest point. If the group
            // has no extents yet, it falls back to the unturned upper bound.
            double labelY = w.GroupExtents()?.MaxPoint.Y ?? Plan(bR).Y;
            w.Text("\\LCHIẾU BẰNG\\l", new V2(Plan(bc).X, labelY + w.P(5)), 2.5, "HC-GC_TEN_HINH",
                AttachmentPoint.BottomCenter, false, 0, 0);
        }
        var planG = w.EndGroup();

        w.BeginGroup();
        // Each view is drawn in its own Box, 3000 paper mm apart, so views cannot overlap while
        // being drawn. Their final positions are set only by Place below.
        DrawSection(w, spec.NewProfile, spec.NewSetup, "1 - 1", labels.NewName, Box(1), Paper);
        var sec11 = w.EndGroup();

        w.BeginGroup();
        DrawLongNew(w, plan, spec, labels, Box(2), Paper);
        var long2 = w.EndGroup();

        w.BeginGroup();
        DrawLongOld(w, plan, spec, labels, Box(3), Paper);
        var long3 = w.EndGroup();

        // Gaps are given in paper mm and converted by w.P, so the spacing looks the same at any
        // scale.
        double middleGap = w.P(25);
        double rowGap = w.P(18);
        double rowTop = o.Y - rowGap;

        // Row 1: plan, section 1-1 and the indicator table.
        Place(planG, o.X, rowTop);
        // Bounds are read after each Place, because the next group is positioned from the previous
        // group's moved extents.
        var planB = Bounds(planG);
        Place(sec11, planB.MaxPoint.X + middleGap, rowTop);
        var sec11b = Bounds(sec11);

        // Built only when K53 holds. The indicator table and the detailed legend line depend on
        // it; the plan and long sections rebuild the same layout from plan and spec on their own.
        var opening = K53(spec) ? JunctionOpening.Build(plan, spec, null) : null;
        double openRight = sec11b.MaxPoint.X, openBottom = sec11b.MinPoint.Y;
        if (opening != null)
        {
            double tableX = sec11b.MaxPoint.X + middleGap;
            double tableTop = rowTop - w.P(6);
            // IndicatorTable returns its bottom edge, which can lie below the plan and section.
            // Its right edge comes from the sum of the column widths.
            openBottom = IndicatorTable(w, JunctionIndicators.Rows(spec, opening, spec.Indicators), new V2(tableX, tableTop));
            openRight = tableX + w.P(TableWidths.Sum());
        }

        // Row 2: long sections 2-2 and 3-3.
        double row2Top = Math.Min(Math.Min(planB.MinPoint.Y, sec11b.MinPoint.Y), openBottom) - middleGap;
        Place(long2, o.X, row2Top);
        var long2b = Bounds(long2);
        Place(long3, long2b.MaxPoint.X + middleGap, row2Top);
        var long3b = Bounds(long3);

        // rowRight is the rightmost edge of every placed group and of the table. The title width
        // and the frame both use it.
        double rowRight = Math.Max(Math.Max(Math.Max(planB.MaxPoint.X, sec11b.MaxPoint.X), Math.Max(long2b.MaxPoint.X, long3b.MaxPoint.X)), openRight);
        double rowBottom = Math.Min(long2b.MinPoint.Y, long3b.MinPoint.Y);

        // The new drift name is upper-cased with Vietnamese culture rules so accented letters
        // convert correctly.
        string name = "HỘ CHIẾU THI CÔNG CHỐNG GIỮ NGÃ BA ĐIỂM MỞ " + labels.NewName.Trim().ToUpper(Vi);
        // MText inline codes for font and height factor. The factor is formatted with the
        // invariant culture so it gets a decimal point; Vietnamese formatting would write a comma
        // that MText cannot parse.
        string sub = "{\\fTimes New Roman|b0|i0|c0|p18;\\H" + 0.7142857142857143.ToString("0.###", CultureInfo.InvariantCulture) + "x;(Mở từ " +
                     labels.OldName.Trim() + ")}";
        // The title is centred over the full content width and wraps at blockW / S paper mm.
        double blockW = rowRight - o.X;
        if (K01Style)
        {
            var note = $"{{\\H0.725x;Tỷ lệ: 1/{scale}}}";
            w.Text("{\\L" + name + "}\\P" + note, new V2(o.X + blockW / 2, o.Y), K01TitleText, "HC-GC_TEN_HINH", AttachmentPoint.TopCenter,
                false, 0, blockW / S);
            // The K01Style branch returns here, so its sheet has no legend block and the bounds
            // end at the lowest long section.
            var bounds = new Extents3d(new Point3d(o.X, rowBottom, 0), new Point3d(rowRight, o.Y, 0));
            string extra = "";
            if (frame)
            {
                // K01Frame returns bounds grown by its padding and outer border, so the caller
                // gets the frame's extents, not the content's.
                bounds = K01Frame(w, bounds, labels);
                extra = ", khung như tờ mẫu k01";
            }
            return ($"Chữ theo tỷ lệ 1/{scale}{extra}; {plan.OldSupports.Count} vì lò cũ, {plan.NewSupports.Count} vì lò mới.",
                bounds);
        }
        w.Text(name + "\\P" + sub, new V2(o.X + blockW / 2, o.Y), 3.5, "HC-GC_TEN_HINH",
            AttachmentPoint.TopCenter, true, 0, blockW / S);

        // Legend + notes under the sections.
        var legend = new List<string>
        {
            "Ghi chú:",
            Describe(labels.OldName, spec.OldProfile, spec.OldStep, spec.OldSetup),
            Describe(labels.NewName, spec.NewProfile, spec.NewStep, spec.NewSetup) + " Góc mở " + plan.Angle.ToString("0", Vi) + "°.",
        };
        // Each plan note becomes a bullet line after the two drift descriptions.
        legend.AddRange(plan.Notes.Select(n => "- " + n));
        // Beam count is written with two digits (2 becomes 02) and beam length is converted from
        // mm to metres, so 5000 gives 5.
        if (opening != null)
            legend.Add($"- Điểm mở treo {opening.Beams.Count:00} thanh dầm {opening.Options.BeamSteel} L={(opening.Options.BeamLength / 1000.0).ToString("0.##", Vi)}m tăng cường + " +
                       $"{opening.HookCount} bộ gông móc; " +
                       $"tháo {opening.RemovedColumns} cột vì lò cũ trong luồng đi lại / luồng máng, giữ {opening.KeptColumns} cột giữa.");
        else
            legend.Add("- Điểm mở treo 02 thanh dầm tăng cường + gông móc; tháo cột vì lò cũ trong khoảng mở.");
        // The legend hangs from its top-left corner one gap below row 2 and wraps at the content
        // width.
        var legendText = w.Text(string.Join("\\P", legend), new V2(o.X, rowBottom - middleGap), 2,
            "HC-GC_GHI_CHU", AttachmentPoint.TopLeft, false, 0, blockW / S);

        // Uses the larger of the MText's measured height and an estimate of line count × 1.7 × the
        // 2 mm text height, so the bottom covers the legend even when ActualHeight reads low.
        double bottom = rowBottom - middleGap - Math.Max(legendText.ActualHeight, legend.Count * w.P(2) * 1.7);
        var frameBounds = new Extents3d(new Point3d(o.X, bottom, 0), new Point3d(rowRight, o.Y, 0));
        string frameText = "";
        // With the gate open the K01 frame is drawn; otherwise a scaled A3 frame block is
        // inserted.
        if (frame && FeatureGate.FeatureOpen("kh53-ngaba"))
        {
            frameBounds = K01Frame(w, frameBounds, labels);
            frameText = ", khung như tờ mẫu k01";
        }
        else if (frame)
        {
            double fw = rowRight - o.X, fh = o.Y - bottom;
            // Picks the smallest multiple of 25 that fits the content. For fw 9000 and fh 5000:
            // 9000 / 378 ≈ 23.8 and 5000 / 265 ≈ 18.9, so 23.8 / 25 rounds up to 1 and sc is 25. A
            // width of 12000 gives 31.7, which rounds up to 2 and gives 50.
            int sc = (int)Math.Ceiling(Math.Max(fw / 378, fh / 265) / 25) * 25;   // 378 × 265 mm content
            // Empty content makes the ceiling 0, so the scale is kept at 25 or more.
            sc = Math.Max(sc, 25);
            double mx = (o.X + rowRight) / 2, my = (o.Y + bottom) / 2;
            // The insertion point is offset from the content centre by 215 × 148.5 sheet mm times
            // sc. The returned bounds then cover 420 × 297 sheet mm from that point.
            double dMx = mx - 215.0 * sc, dMy = my - 148.5 * sc;
            FrameBlock.Insert(db, tr, space, new Point3d(dMx, dMy, 0), sc, labels.SetCode, labels.SheetNo, name);
            frameBounds = new Extents3d(new Point3d(dMx, dMy, 0), new Point3d(dMx + 420.0 * sc, dMy + 297.0 * sc, 0));
            frameText = $", khung A3 tỷ lệ 1/{sc}";
        }
        return ($"Chữ theo tỷ lệ 1/{scale}{frameText}; {plan.OldSupports.Count} vì lò cũ, {plan.NewSupports.Count} vì lò mới.",
            frameBounds);

        // Nominal paper box i, in paper mm: x from 3000·i to 3000·i + 2000 and y from 0 to 2000.
        // Helpers centre their view inside it.
        static (double, double, double, double) Box(int i) => (i * 3000, 0, i * 3000 + 2000, 2000);
        // Paper point in mm relative to topLeft, scaled to drawing units.
        V2 Paper(double x, double y) => o + new V2(x * S, y * S);
        // Translation only: plan coordinates are already drawing units, and moving bc onto pc puts
        // the junction centre on the rotation pivot.
        V2 Plan(V2 v) => pc + (v - bc);
        // Applies the same rotation that RotateGroup applied, so points given in plan coordinates
        // after the turn match the turned drawing.
        V2 PlanTurned(V2 c) => pc + (Plan(c) - pc).Rotate(-spec.PlanRotation);
        // An empty group has no extents; a zero-size box at topLeft keeps placement and bounds
        // arithmetic working.
        Extents3d Bounds(List<ObjectId> g) => w.Extents(g) ?? new Extents3d(SheetWriter.P3(o), SheetWriter.P3(o));
        void Place(List<ObjectId> g, double left, double top)
        {
            var e = Bounds(g);
            // Moves the group so its top-left extent corner lands on (left, top).
            w.Move(g, new Vector3d(left - e.MinPoint.X, top - e.MaxPoint.Y, 0));
        }
    }

    /// <summary>
    /// One legend line per drift: support code and nominal area, step converted from mm to m (for
    /// example 700 gives 0.7), then level or kind and absolute slope. Steep drifts get an extra
    /// clause.
    /// </summary>
    private static string Describe(string name, SupportProfile p, double step, DriftSetup d) =>
        "- " + name.Trim() + $": vì {p.Code} (Sđ = {p.NominalArea.ToString("0.0", Vi)} m²), bước chống " +
        (step / 1000).ToString("0.0#", Vi) + $" m/vì; {(Math.Abs(d.Slope) < 0.05 ? "lò bằng" : d.KindName.ToLower(Vi) + ", dốc " + Math.Abs(d.Slope).ToString("0.#", Vi) + "°")}" +
        $"{(d.Steep ? ", có bích sắt + be phân luồng" : "")}.";

    // --- Plan --------------------------------------------------------------

    private static void DrawPlan(SheetWriter w, JunctionPlan plan, JunctionSpec spec, JunctionLabels labels,
        Func<V2, V2> M)
    {
        // The old drift runs along x with its axis at y = 0, and the new drift leaves on the
        // negative-y side. All coordinates go through M before drawing.
        double oH = plan.OldHalfLength, oi = plan.OldInnerHalf, oe = plan.OldExcHalf;
        double oldSteel = spec.OldProfile.SteelHeight, newSteel = spec.NewProfile.SteelHeight;
        double ni = plan.NewInnerHalf;
        double span = oH + 500;
        w.Line(M(new V2(-span - 300, 0)), M(new V2(span + 300, 0)), "HC-LO_TIM");

        // Old drift lines stop at the opening on the new-drift side.
        Line(-span, oi, span, oi, "HC-VC_VI_MB");
        Line(-span, oe, span, oe, "HC-LO_BIEN_DAO");
        // On the negative-y side the inner and excavation lines are split at the opening, leaving
        // a gap where the new drift enters.
        Line(-span, -oi, plan.OpeningInner.Item1, -oi, "HC-VC_VI_MB");
        Line(plan.OpeningInner.Item2, -oi, span, -oi, "HC-VC_VI_MB");
        Line(-span, -oe, plan.OpeningExc.Item1, -oe, "HC-LO_BIEN_DAO");
        Line(plan.OpeningExc.Item2, -oe, span, -oe, "HC-LO_BIEN_DAO");

        // New-drift lines start where the old drift's steel ends: inner half-width plus old steel
        // height.
        double newOi = oi + oldSteel;
        // The new axis is offset by ±(inner half + steel) and each result is cut where it crosses
        // y = -newOi. Keep returns null when a path does not cross and does not lie entirely below
        // that line.
        var newInner = Keep(PathOps.Offset(plan.NewAxis, ni + newSteel), -newOi);
        var newExc = Keep(PathOps.Offset(plan.NewAxis, -(ni + newSteel)), -newOi);

        Line(-span, newOi, span, newOi, "HC-VC_CHEN_MB");
        if (newInner != null && newExc != null)
        {
            // The first x of each cut path bounds the gap in the line at -newOi. Min and max allow
            // for either path being the left one.
            double xIn = newInner[0].A.X, xEx = newExc[0].A.X;
            double xl = Math.Min(xIn, xEx), xr = Math.Max(xIn, xEx);
            Line(-span, -newOi, xl, -newOi, "HC-VC_CHEN_MB");
            Line(xr, -newOi, span, -newOi, "HC-VC_CHEN_MB");
            w.Path(ToPaper(newInner), "HC-VC_CHEN_MB", false);
            w.Path(ToPaper(newExc), "HC-VC_CHEN_MB", false);
        }

        w.Path(ToPaper(plan.NewAxis), "HC-LO_TIM", false);
        w.Path(ToPaper(plan.NewInnerLeft), "HC-VC_VI_MB", false);
        w.Path(ToPaper(plan.NewInnerRight), "HC-VC_VI_MB", false);
        w.Path(ToPaper(plan.NewExcLeft), "HC-LO_BIEN_DAO", false);
        w.Path(ToPaper(plan.NewExcRight), "HC-LO_BIEN_DAO", false);

        // Foot blocks for the old and new profiles, plus a smaller new-profile foot used where
        // feet crowd together.
        var footOld = SupportBlocks.Foot(w.Db, w.Tr, spec.OldProfile, false);
        var footNew = SupportBlocks.Foot(w.Db, w.Tr, spec.NewProfile, false);
        var footSmall = SupportBlocks.Foot(w.Db, w.Tr, spec.NewProfile, true);

        // With the gate open, supports use sample blocks instead of a crossbar and foot inserts.
        bool sampleFeet = FeatureGate.FeatureOpen("kh53-ngaba");
        var chanVi = sampleFeet ? SampleBlocks.Get(w.Db, w.Tr, "ZALDELIA_MAU_CHAN_VI") : ObjectId.Null;
        for (int i = 0; i < plan.OldSupports.Count; i++)
            Post(plan.OldSupports, i, oldSteel, footOld, null, spec.OldProfile);
        for (int i = 0; i < plan.NewSupports.Count; i++)
            Post(plan.NewSupports, i, newSteel, footNew, footSmall, spec.NewProfile);

        // Old-drift furniture follows a single axis segment and is not trimmed. The conveyor line
        // is added at offset 1140 only in plan-note mode.
        PlanFurniture(w, M, plan.OldSupports, new List<PathSeg> { new PathSeg(new V2(-oH, 0), new V2(oH, 0), 0) },
            spec.OldProfile, spec.OldSetup, null, _planNotes ? 1140 : 0);
        // The first new support is skipped and the paths are trimmed at -newOi, so the new drift's
        // furniture starts where it leaves the old drift.
        PlanFurniture(w, M, plan.NewSupports.Skip(1).ToList(), plan.NewAxis, spec.NewProfile,
            spec.NewSetup, -newOi, _planNotes ? 950 : 0);

        if (K53(spec)) OpeningK53(w, M, plan, spec);
        else OpeningDetails(w, M, plan, spec);

        // Width dimensions at each end of the old drift.
        foreach (double sgn in new[] { -1.0, 1.0 })
        {
            // At each end, the inner width is dimensioned 3 mm out and the excavation width
            // EndDim2 mm out, both vertical.
            w.Rotated(Math.PI / 2, M(new V2(sgn * span, -oi)), M(new V2(sgn * span, oi)), M(new V2(sgn * (span + w.P(3)), 0)), "HC-GC_KICH_THUOC");
            var dOld = w.Rotated(Math.PI / 2, M(new V2(sgn * span, -oe)), M(new V2(sgn * span, oe)), M(new V2(sgn * (span + w.P(EndDim2)), 0)), "HC-GC_KICH_THUOC");
            if (K01Style && SampleBlocks.IsK01Profile(spec.OldProfile))
            {
                // For the K01 profile the excavation dimension shows fixed text instead of the
                // measured value.
                dOld.DimensionText = "3920";
                dOld.RecomputeDimensionBlock(true);
            }
        }

        // Support spacing along the old drift; the opening side only away from the opening.
        var oldSorted = plan.OldSupports.OrderBy(s => s.P.X).ToList();
        // Every bay gets a spacing dimension on the upper excavation edge. The lower edge gets one
        // only when both supports keep their right legs and the bay ends at least 900 clear of the
        // opening.
        for (int i = 1; i < oldSorted.Count; i++)
        {
            double x0 = oldSorted[i - 1].P.X, x1 = oldSorted[i].P.X;
            w.Rotated(0, M(new V2(x0, oe)), M(new V2(x1, oe)),
                M(new V2(x1, oe + w.P(5))), "HC-GC_KICH_THUOC");
            if (oldSorted[i - 1].RightLeg && oldSorted[i].RightLeg
                && (x1 <= plan.OpeningExc.Item1 - 900 || x0 >= plan.OpeningExc.Item2 + 900))
                w.Rotated(0, M(new V2(x0, -oe)), M(new V2(x1, -oe)),
                    M(new V2(x1, -oe - w.P(5))), "HC-GC_KICH_THUOC");
        }

        var newSup = plan.NewSupports;
        // outerHalf is half the steel height, measured in from a foot; excOuterHalf is the
        // distance from the inner wall to the excavation edge.
        double outerHalf = newSteel / 2, excOuterHalf = plan.NewExcHalf - ni;
        // Spacing dimensions sit 5 paper mm beyond the excavation edge, measured from the steel
        // centre line.
        double stagger = excOuterHalf - outerHalf + w.P(5);
        for (int i = 1; i < newSup.Count; i++)
        {
            // The averaged normal of the two supports pushes each dimension outward, even on a
            // bend.
            V2 t = (newSup[i].N + newSup[i - 1].N).Unit;
            V2 a1 = newSup[i - 1].LeftFoot + newSup[i - 1].N * outerHalf;
            V2 b1 = newSup[i].LeftFoot + newSup[i].N * outerHalf;
            V2 a2 = newSup[i - 1].RightFoot - newSup[i - 1].N * outerHalf;
            V2 b2 = newSup[i].RightFoot - newSup[i].N * outerHalf;
            double len1 = (b1 - a1).Len;
            double len2 = (b2 - a2).Len;
            // On a bend only the longer (outer) side gets the spacing dimension.
            bool varying = Math.Abs(len1 - len2) > 1.0;
            if (!varying || len1 > len2)
                w.Aligned(M(a1), M(b1), M((a1 + b1) * 0.5 + t * stagger), "HC-GC_KICH_THUOC");
            if (!varying || len2 > len1)
                w.Aligned(M(a2), M(b2), M((a2 + b2) * 0.5 - t * stagger), "HC-GC_KICH_THUOC");
        }

        // Width dimensions at the far end of the new drift.
        if (newSup.Count > 0)
        {
            var last = newSup[^1];
            // Direction along the drift at its last support, taken perpendicular to that support's
            // normal; the end width dimensions are offset this way.
            V2 inDir = new(last.N.Y, -last.N.X);
            V2 axEnd = plan.NewAxis[^1].B;
            w.Aligned(M(axEnd + last.N * ni), M(axEnd - last.N * ni), M(axEnd + inDir * w.P(3)), "HC-GC_KICH_THUOC");
            var totNew = w.Aligned(M(axEnd + last.N * plan.NewExcHalf), M(axEnd - last.N * plan.NewExcHalf),
                M(axEnd + inDir * w.P(EndDim2)), "HC-GC_KICH_THUOC");
            if (K01Style && SampleBlocks.IsK01Profile(spec.NewProfile))
            {
                totNew.DimensionText = "3920";
                totNew.RecomputeDimensionBlock(true);
            }
        }
        // The legacy direction arrow runs from the fourth-last support to the last one, drawn 12
        // paper mm outside the excavation edge.
        if (!K01Style && newSup.Count > 3)
        {
            var sEdge = newSup[^4];
            var last = newSup[^1];
            V2 along = (last.P - sEdge.P).Unit;
            V2 norm = last.N * -1;
            double r = plan.NewExcHalf + w.P(12);
            V2 a1 = sEdge.P + norm * r, a2 = last.P + norm * r;
            w.Line(M(a1), M(a2), "HC-GC_GHI_CHU");
            w.Arrow(M(a2), along, 2, "HC-GC_GHI_CHU");
            // Upright keeps the text readable. t2 is the text's own up direction, and its sign
            // against the outward normal chooses the attachment so the label sits on the outer
            // side of the arrow line.
            double rot = Upright(along);
            V2 t2 = new(-Math.Sin(rot), Math.Cos(rot));
            V2 mid = (a1 + a2) * 0.5;
            double arrX = t2.Dot(norm) >= 0 ? 1 : -1;
            w.Text("Hướng thi công", M(mid) + t2 * (arrX * w.P(0.6)),
                2, "HC-GC_GHI_CHU", arrX > 0 ? AttachmentPoint.BottomCenter : AttachmentPoint.TopCenter, false, rot, 0);
        }

        // Break lines at the drift ends.
        BreakLine(w, M(new V2(-span, 0)), new V2(0, 1), new V2(1, 0), oe);
        BreakLine(w, M(new V2(span, 0)), new V2(0, 1), new V2(1, 0), oe);
        if (plan.NewAxis.Count > 0)
        {
            var ns = plan.NewAxis[^1];
            V2 ad = (ns.B - ns.A).Unit;
            BreakLine(w, M(ns.B), new V2(-ad.Y, ad.X), ad, plan.NewExcHalf);
        }
        if (newSup.Count > 2)
        {
            // The 1-1 mark goes at the support about two-thirds along, but never the last. Nine
            // supports give min(7, 6) = 6, and the mark sits midway to support 7.
            var s1 = newSup[Math.Min(newSup.Count - 2, newSup.Count * 2 / 3)];
            V2 cutAt = s1.P + (newSup[Math.Min(newSup.Count - 1, newSup.IndexOf(s1) + 1)].P - s1.P) * 0.5;
            Cut(w, M(cutAt), s1.N, new V2(s1.N.Y, -s1.N.X), plan.NewExcHalf, "1");
            V2 lastN = newSup[^1].N;
            V2 out2 = new(lastN.Y, -lastN.X);
            V2 ax2B = plan.NewAxis[^1].B;
            // The 2-2 mark runs from above the old drift to past the new drift's end. It looks
            // along the last support's normal as seen on paper, reversed in K01Style.
            CutAlong(w, M(new V2(0, oe + w.P(8))), M(ax2B + out2 * w.P(EndCut)),
                (M(newSup[^1].P + newSup[^1].N) - M(newSup[^1].P)) * (K01Style ? -1 : 1), "2");
        }
        // The 3-3 mark runs along the whole old drift axis and looks toward negative y.
        CutAlong(w, M(new V2(-span - w.P(EndCut), 0)), M(new V2(span + w.P(EndCut), 0)),
            new V2(0, -1), "3");

        // The old-drift label is placed at least one step past the opening and no farther in than
        // 2.5 steps from the drift end. Example: opening edge 1500, step 700, oH 6000 gives
        // max(2200, 4250) = 4250.
        V2 oldCallout = new(Math.Max(plan.OpeningExc.Item2 + spec.OldStep, oH - 2.5 * spec.OldStep), -oi * 0.35);
        if (!_planNotes)
            w.Callout(labels.OldName.Trim() + SlopeText(spec.OldSetup), M(oldCallout), 0, "HC-GC_GHI_CHU");

        if (newSup.Count > 1 && !_planNotes)
        {
            // The new-drift label sits at the support 40% along, moved 40% of the inner half-width
            // toward the right side.
            var s1 = newSup[(int)(newSup.Count * 0.4)];
            V2 newCallout = s1.P - s1.N * (ni * 0.4);
            w.Callout(labels.NewName.Trim() + SlopeText(spec.NewSetup), M(newCallout), 0, "HC-GC_GHI_CHU");
        }

        List<PathSeg> ToPaper(IEnumerable<PathSeg> s) => s.Select(x => x.Transform(M)).ToList();

        // Skips runs of 1 unit or less, and reversed ones, so an opening that covers a whole side
        // draws nothing there.
        void Line(double x0, double y0, double x1, double y1, string layer)
        {
            if (x1 - x0 > 1) w.Line(M(new V2(x0, y0)), M(new V2(x1, y1)), layer);
        }

        // Keeps the part of the path below y. If the trim finds no crossing, the path is kept only
        // when it already starts below y.
        static List<PathSeg> Keep(List<PathSeg> p, double y) =>
            p == null ? null : PathOps.TrimStartAtHorizontal(p, y) ?? (p[0].A.Y < y ? p : null);

        void Post(IReadOnlyList<SupportMark> all, int i, double h, ObjectId foot, ObjectId? small, SupportProfile prof)
        {
            var s = all[i];
            bool k01 = SampleBlocks.IsK01Profile(prof) || SampleBlocks.IsK01Mrt(prof);
            // A single sample block replaces the crossbar and both feet only when both legs exist,
            // the profile is K01 or MRT, the bar model is on and the gate is open.
            if (!(sampleFeet && s.LeftLeg && s.RightLeg && k01 && SupportBlocks.BarModel))
                w.Line(M(s.LeftFoot + s.N * h), M(s.RightFoot - s.N * h), "HC-VC_XA_MB");
            if (sampleFeet && s.LeftLeg && s.RightLeg && k01 && SupportBlocks.BarModel)
            {
                bool mrt = SampleBlocks.IsK01Mrt(prof);
                var blk = SampleBlocks.Get(w.Db, w.Tr, mrt ? "ZALDELIA_MAU_VI_MB_112MRT" : "ZALDELIA_MAU_VI_MB_112");
                // The block's rotation comes from the support normal as seen on paper, so it
                // follows the plan mapping.
                w.Add(SampleBlocks.Place(blk, mrt ? SampleBlocks.ViMb112MrtAnchor : SampleBlocks.ViMb112Anchor,
                    M(s.P), PaperAngle(M, s.P, s.N) - Math.PI / 2, 1, 1), "HC-VC_VI_MB");
                return;
            }
            if (sampleFeet)
            {
                // The foot sample block is stretched from its base size of 134 × 110 to the
                // profile's steel width and height.
                double fw = prof.SteelWidth / 134, fh = prof.SteelHeight / 110;
                if (s.LeftLeg)
                    w.Add(SampleBlocks.Place(chanVi, new V2(0, 0), M(s.LeftFoot), PaperAngle(M, s.LeftFoot, s.N) - Math.PI / 2, fw, fh),
                        "HC-VC_VI_MB");
                if (s.RightLeg)
                    w.Add(SampleBlocks.Place(chanVi, new V2(0, 0), M(s.RightFoot), PaperAngle(M, s.RightFoot, s.N * -1) - Math.PI / 2, fw, fh),
                        "HC-VC_VI_MB");
                // The gated branch returns here, so the foot inserts below are reached only with
                // the gate closed.
                return;
            }
            // The small foot is used when a neighbouring support's foot on the same side is closer
            // than 320. Feet 300 apart qualify; feet 350 apart do not.
            bool Small(Func<SupportMark, V2> f) =>
                small.HasValue && ((i > 0 && (f(all[i - 1]) - f(s)).Len < 320) ||
                    (i + 1 < all.Count && (f(all[i + 1]) - f(s)).Len < 320));
            if (s.LeftLeg) w.Insert(Small(x => x.LeftFoot) ? small.Value : foot, M(s.LeftFoot), s.N.Angle - Math.PI / 2, "HC-VC_VI_MB");
            // The right foot uses the reversed normal, so it is turned 180° relative to the left
            // one.
            if (s.RightLeg) w.Insert(Small(x => x.RightFoot) ? small.Value : foot, M(s.RightFoot), (s.N * -1).Angle - Math.PI / 2, "HC-VC_VI_MB");
        }
    }

    /// <summary>
    /// Empty for level drifts; otherwise the absolute degrees and a word chosen by the sign of
    /// Slope.
    /// </summary>
    private static string SlopeText(DriftSetup d) =>
        Math.Abs(d.Slope) < 0.05 ? "" : " (dốc " + Math.Abs(d.Slope).ToString("0.#", Vi) + "° " + (d.Slope > 0 ? "lên" : "xuống") + ")";

    /// <summary>Folds an angle into (-π/2, π/2] so text reads upright.</summary>
    private static double Upright(V2 t)
    {
        // Example: an angle of 2.5 rad exceeds π/2, so it becomes 2.5 − π ≈ −0.64. An angle of −2
        // becomes −2 + π ≈ 1.14. The 1e-9 margin sends exactly ±π/2 consistently to one side.
        double r = t.Angle;
        if (r > Math.PI / 2 + 1e-9) r -= Math.PI;
        if (r < -Math.PI / 2 + 1e-9) r += Math.PI;
        return r;
    }

    /// <summary>Text laid along a path at a fraction of its length, on the given side.</summary>
    private static void AlongLabel(SheetWriter w, Func<V2, V2> M, List<PathSeg> path, double frac, string text, int side = 1)
    {
        // Finds the point and tangent at the given fraction of the path length; the third value
        // from PathOps.At is ignored.
        double total = PathOps.Length(path);
        var (a, t, _) = PathOps.At(path, total * frac);
        double rot = Upright(t);
        V2 t2 = new(-Math.Sin(rot), Math.Cos(rot));
        // anchorT is the path normal on the requested side. Comparing it with the text's up
        // direction picks bottom or top attachment, so the label stays on that side even after
        // Upright turns the text.
        V2 anchorT = new V2(-t.Y, t.X) * side;
        bool above = anchorT.Dot(t2) >= 0;
        w.Text(text, M(a) + anchorT.Unit * w.P(0.5), 2, "HC-GC_GHI_CHU",
            above ? AttachmentPoint.BottomCenter : AttachmentPoint.TopCenter, false, rot, 0);
    }

    /// <summary>Roadway furniture in plan: the roadway axis label, the scraper conveyor line and, on steep
    /// drifts, the steel plates against every support.</summary>
    private static void PlanFurniture(SheetWriter w, Func<V2, V2> M, IReadOnlyList<SupportMark> sup,
        List<PathSeg> axis, SupportProfile p, DriftSetup d, double? trimY, double mang = 0)
    {
        var fur = DriftFurniture.For(p, d);
        // Axis labels sit 14% along an untrimmed path and 72% along a trimmed one.
        double off = trimY == null ? 0.14 : 0.72;
        var tim = Trimmed(0);
        // On steep drifts with the chute on the positive side the axis label moves to the other
        // side.
        if (tim != null) AlongLabel(w, M, tim, off, "Tim đường lò", fur.Steep && fur.ChuteX > 0 ? 1 : -1);
        if (mang > 0)
        {
            var col = Trimmed(mang);
            if (col != null)
            {
                w.Path(col.Select(x => x.Transform(M)).ToList(), "HC-LO_TIM", false);
                AlongLabel(w, M, col, off + 0.1, "Tim máng cào", -1);
            }
        }
        if (!fur.Steep) return;
        foreach (var s in sup)
        {
            // Each plate is a 150 × 250 rectangle centred on the point BichX back along the
            // support normal, with two lines across it and a narrower 320 × 60 rectangle over it.
            V2 foot = s.P - s.N * fur.BichX;
            V2 dir = s.N * 75, plate = new V2(s.N.Y, -s.N.X) * 125;
            w.Poly(new[] { M(foot - dir - plate), M(foot + dir - plate), M(foot + dir + plate), M(foot - dir + plate) },
                "HC-VC_BICH", true);
            foreach (double f in new[] { -0.4, +0.4 })
                w.Line(M(foot + dir * f - plate * 0.8), M(foot + dir * f + plate * 0.8), "HC-VC_CHEN");
            V2 t2 = s.N * 160, p2 = new V2(s.N.Y, -s.N.X) * 30;
            w.Poly(new[] { M(foot - t2 - p2), M(foot + t2 - p2), M(foot + t2 + p2), M(foot - t2 + p2) },
                "HC-VC_BICH", true);
        }
        if (sup.Count > 2)
            w.Callout("Bích sắt + ken gỗ", M(sup[sup.Count / 3].P - sup[sup.Count / 3].N * fur.BichX), 0, "HC-GC_GHI_CHU");

        // Offsets the axis by -x. With a trim line, the start is cut at trimY, or the path is
        // dropped when it never reaches below that line.
        List<PathSeg> Trimmed(double x)
        {
            var path = PathOps.Offset(axis, -x);
            if (path == null || trimY == null) return path;
            return PathOps.TrimStartAtHorizontal(path, trimY.Value) ?? (path[0].A.Y < trimY ? path : null);
        }
    }

    /// <summary>Opening reinforcement in plan: beams with hook clamps, boards at the opening, the walkway
    /// on steep drifts and the rock barriers at the opening edges.</summary>
    private static void OpeningDetails(SheetWriter w, Func<V2, V2> M, JunctionPlan plan, JunctionSpec spec)
    {
        // Legacy opening: two or more beams across the opening with hook clamps, boards in the
        // opening and, on steep drifts, a walkway and barriers.
        var p = spec.OldProfile;
        double oi = plan.OldInnerHalf;
        double minX = plan.OpeningInner.Item1, x2 = plan.OpeningInner.Item2;
        double ox = (minX + x2) / 2.0;
        var fur = DriftFurniture.For(p, spec.OldSetup);
        // arms holds the steel-plate line's y on steep drifts and is null otherwise. It is used to
        // keep beams off the plates and to bound the walkway.
        double? arms = fur.Steep ? -fur.BichX : (double?)null;
        double lw = p.SteelWidth, lenHalf = 2500, chute = -fur.ChuteX;
        // Beam centre lines: level drifts use oi − 550 and +200; steep drifts use the chute line
        // and the middle of the steps.
        var mix = !fur.Steep ? new List<double> { oi - 550, +200 }
                             : new List<double> { chute, -(fur.StepsX0 + fur.StepsX1) / 2 };
        if (arms != null)
        {
            double b = arms.Value;
            // A beam within 250 of the plate line is pushed to 350 beyond it on its own side. With
            // the line at −900, a beam at −1000 moves to −1250.
            for (int i = 0; i < mix.Count; i++) if (Math.Abs(mix[i] - b) < 250) mix[i] = b + (mix[i] >= b ? +350 : -350);
        }
        // Clamps go at old supports that lie inside the 5000 beam with 60 to spare: with the
        // centre at 0, x must be between −2440 and 2440.
        var locs = plan.OldSupports.Select(s => s.P.X).Where(x => x > ox - lenHalf + 60 && x < ox + lenHalf - 60).OrderBy(x => x).ToList();
        foreach (double z in mix)
        {
            w.Poly(new[] { M(new V2(ox - lenHalf, z - lw / 2)), M(new V2(ox + lenHalf, z - lw / 2)),
                           M(new V2(ox + lenHalf, z + lw / 2)), M(new V2(ox - lenHalf, z + lw / 2)) }, "HC-VC_DAM_TANG_CUONG", true);
            w.Line(M(new V2(ox - lenHalf, z)), M(new V2(ox + lenHalf, z)), "HC-VC_DAM_TANG_CUONG");
            for (int i = 0; i < locs.Count; i++)
            {
                // Clamps alternate sides of the beam, each 45 beyond its edge.
                double y = z + (i % 2 == 0 ? 1 : -1) * (lw / 2 + 45);
                V2 c = new V2(locs[i], y);
                w.Poly(new[] { M(c + new V2(-35, -35)), M(c + new V2(35, -35)),
                               M(c + new V2(35, 35)), M(c + new V2(-35, 35)) }, "HC-VC_GONG", true);
            }
        }
        double top = mix.Max();
        w.Callout("02 thanh dầm " + p.Steel + " L=5m tăng cường + gông móc",
            M(new V2(ox + lenHalf * 0.7, top)), 0, "HC-GC_GHI_CHU");
        if (x2 - minX > 1)
        {
            // Boards are 100 wide and 450 deep. The 1-unit allowance keeps the last board when the
            // width is an exact multiple, so an opening 1000 wide gets 10.
            for (double x = minX; x + 100 <= x2 + 1; x += 100)
                w.Poly(new[] { M(new V2(x, -oi)), M(new V2(x + 100, -oi)),
                               M(new V2(x + 100, -oi + 450)), M(new V2(x, -oi + 450)) }, "HC-VC_CUOC", true);
            w.Callout("Mặt cược", M(new V2(minX + (x2 - minX) * 0.3, -oi + 225)), 0, "HC-GC_GHI_CHU");
        }
        if (!arms.HasValue) return;
        // The walkway runs from the board ends to 75 short of the plate line. It is drawn only
        // when the chute is on the positive side and there is room.
        double a = arms.Value - 75;
        if (fur.ChuteX > 0 && a > -oi + 100 && (x2 - minX) > 1)
        {
            w.Fill(new[] { M(new V2(minX, -oi + 450)), M(new V2(x2, -oi + 450)),
                           M(new V2(x2, a)), M(new V2(minX, a)) }, "HC-TB_SAN", "ANSI37", 1.2);
            w.Callout("Sàn đi lại", M(new V2(minX + (x2 - minX) * 0.75, (a - oi + 450) / 2)), 0, "HC-GC_GHI_CHU");
        }
        // Barriers span from the chute lane edge cyL to the wall whose side the chute's sign
        // chooses. side follows the slope sign and picks which label text each barrier gets.
        double cyT = -Math.Sign(fur.ChuteX) * oi, cyL = -fur.ChuteLane0, side = spec.OldSetup.Slope >= 0 ? 1 : -1;
        var xs = plan.OldSupports.Select(s => s.P.X).OrderBy(x => x).ToList();
        // Nearest old supports just outside the excavation opening. Null when none exists, and the
        // loop below skips it.
        double? before = xs.Where(x => x < plan.OpeningExc.Item1 - 1).Cast<double?>().LastOrDefault();
        double? after = xs.Where(x => x > plan.OpeningExc.Item2 + 1).Cast<double?>().FirstOrDefault();
        foreach (var (at, away) in new[] { (before, side < 0), (after, side > 0) })
        {
            if (!(at is double edge)) continue;
            w.Poly(new[] { M(new V2(edge - 50, cyL)), M(new V2(edge + 50, cyL)), M(new V2(edge + 50, cyT)), M(new V2(edge - 50, cyT)) }, "HC-VC_CUOC", true);
            w.Line(M(new V2(edge, cyL)), M(new V2(edge, cyT)), "HC-VC_CHEN");
            w.Callout("Cược ngăn than, đất đá " + (away ? "phía trên" : "phía dưới"),
                M(new V2(edge, (cyL + cyT) / 2)), 0, "HC-GC_GHI_CHU");
        }
    }

    /// <summary>Closed outline with a wipeout behind it.</summary>
    private static void Masked(SheetWriter w, IReadOnlyList<V2> ring, string layer)
    {
        // The wipeout needs a closed point list, so the first point is repeated. It is added
        // before the outline so the outline draws over the blanked area.
        var pts = new Point2dCollection();
        foreach (var v in ring) pts.Add(new Point2d(v.X, v.Y));
        pts.Add(new Point2d(ring[0].X, ring[0].Y));
        var wo = new Wipeout();
        wo.SetDatabaseDefaults(w.Db);
        wo.SetFrom(pts, Vector3d.ZAxis);
        w.Add(wo, layer);
        w.Poly(ring, layer, true);
    }

    /// <summary>
    /// Angle of direction d after mapping through M, so inserted blocks turn with the rotated or
    /// mirrored plan.
    /// </summary>
    private static double PaperAngle(Func<V2, V2> M, V2 at, V2 d) => (M(at + d) - M(at)).Angle;

    private static string BeamLine1(OpeningLayout o) =>
        "Thanh dầm " + o.Options.BeamSteel + " L=" + (o.Options.BeamLength / 1000.0).ToString("0.##", Vi) + "m";

    /// <summary>Splits a drift name before " mức " into two lines.</summary>
    private static (string, string) TwoLines(string name)
    {
        // Splits at the first " mức ", case-insensitive, and drops the space before it. A name
        // starting with that text (k of 0) or lacking it stays on one line.
        string n = name.Trim();
        int k = n.IndexOf(" mức ", StringComparison.OrdinalIgnoreCase);
        return k <= 0 ? (n, "") : (n[..k], n[(k + 1)..]);
    }

    private static string BeamText(OpeningLayout o) =>
        o.Options.BeamSteel + " L=" + (o.Options.BeamLength / 1000.0).ToString("0.##", Vi) + "m tăng cường + gông móc";

    // --- Junction opening (beams, holder bar, boards) -------------------

    private static void OpeningK53(SheetWriter w, Func<V2, V2> M, JunctionPlan plan, JunctionSpec spec)
    {
        // The layout is rebuilt from plan and spec here, as it is in the other views.
        var op = JunctionOpening.Build(plan, spec, null);
        var p = spec.OldProfile;
        var gong = SampleBlocks.Get(w.Db, w.Tr, "ZALDELIA_MAU_GONG_CANH");
        bool k01 = K01(p);
        var mau = k01 ? SampleBlocks.Get(w.Db, w.Tr, "ZALDELIA_MAU_DAM_MB") : ObjectId.Null;
        foreach (var b in op.Beams)
        {
            // For K01 the beam centre is forced to ±647 by the sign of its y. The sample block is
            // mirrored on the negative side through its X scale.
            double yc = k01 ? Math.Sign(b.Y) * 647.0 : b.Y;
            if (k01)
            {
                var cR = new V2((b.X0 + b.X1) / 2, yc);
                w.Add(SampleBlocks.Place(mau, SampleBlocks.DamMbCenter, M(cR),
                    PaperAngle(M, cR, new V2(1, 0)) - Math.PI / 2, yc >= 0 ? 1 : -1, 1), "HC-VC_DAM_TANG_CUONG");
            }
            else
                w.Poly(new[] { M(new V2(b.X0, b.Y - 42.5)), M(new V2(b.X1, b.Y - 42.5)),
                               M(new V2(b.X1, b.Y + 42.5)), M(new V2(b.X0, b.Y + 42.5)) }, "HC-VC_DAM_TANG_CUONG", true);
            // Hook clamps along the beam, alternating in pairs.
            var hk = b.Hooks.Select(h => h.Item1).OrderByDescending(x => x).ToList();
            // Beam side and even or odd index together choose each clamp's angle and whether it is
            // mirrored, so pairs alternate along the beam.
            bool neg = yc < 0;
            for (int i = 0; i < hk.Count; i++)
            {
                bool one = i % 2 == 0;
                double rot, sc;
                if (!neg) { rot = one ? 244.4 : 117.2; sc = one ? -1 : +1; }
                else { rot = one ? 295.5 : 62.7; sc = one ? +1 : -1; }
                V2 c = new V2(hk[i], yc);
                double a = rot * Math.PI / 180;
                var r = w.Insert(gong, M(c), PaperAngle(M, c, new V2(Math.Cos(a), Math.Sin(a))),
                    "HC-VC_GONG");
                // Mirroring is done with a negative X scale on the reference instead of a separate
                // block.
                if (sc < 0) r.ScaleFactors = new Scale3d(-1, 1, 1);
            }
        }
        if (op.Beams.Count > 0 && !_planNotes)
        {
            // The beam callout points 85% along the beam with the largest y.
            var ref0 = op.Beams.MaxBy(b => b.Y);
            w.Callout($"{op.Beams.Count:00} thanh dầm {BeamText(op)}",
                M(new V2(ref0.X0 + (ref0.X1 - ref0.X0) * 0.85, k01 ? 647.0 : ref0.Y)), 0, "HC-GC_GHI_CHU");
        }
        double halfW = p.SteelWidth / 2;
        if (op.HolderX1 > op.HolderX0)
        {
            Masked(w, new[] { M(new V2(op.HolderX0, op.HolderY - halfW)), M(new V2(op.HolderX1, op.HolderY - halfW)),
                              M(new V2(op.HolderX1, op.HolderY + halfW)), M(new V2(op.HolderX0, op.HolderY + halfW)) }, "HC-VC_DAM_TANG_CUONG");
            var g = op.HolderGongs.OrderBy(x => x).ToList();
            // With more than two clamps on the holder bar, only the first and last are drawn.
            foreach (double x in g.Count <= 2 ? (IEnumerable<double>)g : new[] { g[0], g[^1] })
            {
                var c = new V2(x, op.HolderY);
                w.Insert(gong, M(c), PaperAngle(M, c, new V2(0, 1)), "HC-VC_GONG");
            }
            if (!K01Style)
                w.Callout("Thanh giữ mặt cược", M(new V2(op.HolderX0 + (op.HolderX1 - op.HolderX0) * 0.12, op.HolderY)),
                    0, "HC-GC_GHI_CHU");
        }
        // Boards are masked rectangles centred on each x, BoardWidth wide, between BoardY0 and
        // BoardY1.
        double bw = op.Options.BoardWidth / 2;
        foreach (double bx in op.Boards)
            Masked(w, new[] { M(new V2(bx - bw, op.BoardY0)), M(new V2(bx + bw, op.BoardY0)),
                              M(new V2(bx + bw, op.BoardY1)), M(new V2(bx - bw, op.BoardY1)) }, "HC-VC_CUOC");
        if (op.Boards.Count > 0 && !_planNotes)
            w.Callout("Mặt cược", M(new V2(op.Boards[^1], (op.BoardY0 + op.BoardY1) / 2)), 0, "HC-GC_GHI_CHU");
    }

    /// <summary>Tilt in degrees of the vault's inner line at x; 0 for other profiles.</summary>
    private static double VaultTilt(SupportProfile p, double x)
    {
        // Returns 0 unless the profile is a vault with geometry. x is folded to its absolute
        // value, so both sides give the same tilt.
        if (p.Kind != ProfileKind.Vom || ProfileGeometry.Vault(p) is not { } v) return 0;
        double xa = Math.Abs(x), h = ProfileGeometry.InnerHeightAt(p, xa);
        // Up to the tangent point the crown arc's centre is used; beyond it, the shoulder arc's.
        V2 c = xa <= v.Tangent.X ? v.CrownCenter : v.ShoulderCenter;
        // Atan2(dx, dy) measures from vertical, so a point straight above the centre gives 0 and a
        // point level with it gives 90.
        return Math.Atan2(xa - c.X, h - c.Y) * 180 / Math.PI;
    }

    private static void OpeningEnds(SheetWriter w, Func<double, double, V2> G, OpeningLayout o, SupportProfile po,
        bool flip = false, bool holder = true, bool note = true)
    {
        // Beam ends in a cross-section, at each beam's lateral offset; G maps (lateral offset,
        // height) to paper.
        var dam = SampleBlocks.Get(w.Db, w.Tr, "ZALDELIA_MAU_DAM_DAU");
        var canh = SampleBlocks.Get(w.Db, w.Tr, "ZALDELIA_MAU_THANH_CUOC");
        foreach (var b in o.Beams)
        {
            double y = b.Y, s = Math.Abs(y);
            double crown = ProfileGeometry.InnerHeightAt(po, s) - 61;
            // Follows the vault's tilt at the beam, less a fixed angle of the block. Negative-side
            // beams use the opposite rotation and a mirrored block.
            double rot = (VaultTilt(po, s) - 18.12) * Math.PI / 180;
            w.Add(SampleBlocks.Place(dam, new V2(0, 0), G(y, crown),
                y >= 0 ? -rot : rot, y >= 0 ? 1 : -1, 1), "HC-VC_DAM_TANG_CUONG");
        }
        if (note && o.Beams.Count > 0)
        {
            var ref0 = o.Beams.MaxBy(b => b.Y);
            w.Callout("Thanh dầm " + BeamText(o), G(ref0.Y, ProfileGeometry.InnerHeightAt(po, Math.Abs(ref0.Y)) - 61), 0, "HC-GC_GHI_CHU");
        }
        if (holder && o.HolderGongs.Count > 0 && po.Kind == ProfileKind.Vom)
        {
            // The holder bar sits at a fixed fraction of the half-width, above the vault's inner
            // line by the steel height plus 89. flip mirrors it to the other side.
            double halfW = 0.6929971988795518 * po.Width / 2, loft = ProfileGeometry.InnerHeightAt(po, halfW) + po.SteelHeight + 89;
            double tilt = VaultTilt(po, halfW) - 43.86;
            double rot = (flip ? 104.988 + tilt : -104.988 - tilt) * Math.PI / 180;
            double sx = flip ? -halfW : halfW;
            w.Add(SampleBlocks.Place(canh, SampleBlocks.ThanhCuocAnchor, G(sx, loft),
                rot, flip ? -1 : 1, 1), "HC-VC_DAM_TANG_CUONG");
            if (!K01Style)
                w.Callout("Thanh giữ mặt cược", G(sx, loft), 0, "HC-GC_GHI_CHU");
        }
    }

    private static void BeamSide(SheetWriter w, Func<double, double, V2> G, OpeningLayout o, SupportProfile po, bool note = true)
    {
        // Only the first beam is drawn, as seen from the side. With no beams nothing is drawn, not
        // even the callout.
        if (o.Beams.Count == 0) return;
        var b = o.Beams[0];
        double crown = ProfileGeometry.InnerHeightAt(po, Math.Abs(b.Y)) - 44, top = crown - 85;
        // Beam x and clamp x are negated so this side view matches the mirrored long section.
        double x1 = -b.X1, x2 = -b.X0;
        Masked(w, new[] { G(x1, top), G(x2, top), G(x2, crown), G(x1, crown) }, "HC-VC_DAM_TANG_CUONG");
        var gong = SampleBlocks.Get(w.Db, w.Tr, "ZALDELIA_MAU_GONG_CANH");
        var xs = b.Hooks.Select(h => -h.Item1).OrderBy(x => x).ToList();
        for (int i = 0; i < xs.Count; i++)
        {
            bool one = i % 2 == 0;
            var r = w.Insert(gong, G(xs[i], (crown + top) / 2),
                (one ? -39.1 : 40.1) * Math.PI / 180, "HC-VC_GONG");
            if (!one) r.ScaleFactors = new Scale3d(-1, 1, 1);
        }
        if (note)
            w.Callout($"{o.Beams.Count:00} thanh dầm {BeamText(o)}", G(-(b.X0 + (b.X1 - b.X0) * 0.8), top), 0, "HC-GC_GHI_CHU");
    }

    /// <summary>Double sheet frame around the content with the set code / sheet number box.</summary>
    private static Extents3d K01Frame(SheetWriter w, Extents3d content, JunctionLabels labels)
    {
        // Inner rectangle padded 6 mm around the content, with extra headroom at the top for the
        // code box. The outer rectangle is 8.48 mm beyond it and drawn thick.
        double pad = w.P(6);
        double o = w.P(8.48), tbW = w.P(53), tbH = w.P(9.1);
        double L = content.MinPoint.X - pad, B = content.MinPoint.Y - pad;
        double R = content.MaxPoint.X + pad, T = content.MaxPoint.Y + pad + tbH + w.P(2);
        double L2 = L - o, B2 = B - o, R2 = R + o, T2 = T + o;
        w.Poly(new[] { new V2(L2, B2), new V2(R2, B2), new V2(R2, T2), new V2(L2, T2) }, "KC-KHUNG", true).ConstantWidth = w.P(1.333);
        w.Poly(new[] { new V2(L, B), new V2(R, B), new V2(R, T), new V2(L, T) }, "KC-KHUNG", true);
        // The code and number box sits in the inner frame's top-right corner.
        double rx = R - tbW, ry = T - tbH;
        w.Poly(new[] { new V2(rx, ry), new V2(R, ry), new V2(R, T), new V2(rx, T) }, "KC-KHUNG", true);
        string code = labels.SetCode.Trim(), num = labels.SheetNo.Trim();
        // An empty code or number adds no text.
        if (code.Length > 0) w.Text(code + ".", new V2(rx + tbW * .45, ry + tbH / 2), 2.78, "KC-KHUNG", AttachmentPoint.MiddleCenter, false, 0, 0);
        if (num.Length > 0) w.Text(num, new V2(R - w.P(2), ry + tbH / 2), 2.78, "KC-KHUNG", AttachmentPoint.MiddleRight, false, 0, 0);
        return new Extents3d(new Point3d(L2, B2, 0), new Point3d(R2, T2, 0));
    }

    /// <summary>Leader notes on the rotated plan: beams, both drift names and the boards.</summary>
    private static void PlanNotesK01(SheetWriter w, JunctionPlan plan, JunctionSpec spec, JunctionLabels labels, Func<V2, V2> W)
    {
        // Note positions are fixed plan coordinates, mapped through the turned-plan function W.
        // The shelf runs horizontally from the knee, away from the arrow.
        void Note(V2 arrow, V2 knee, double tail, string l1, string l2)
        {
            V2 a = W(arrow), k = W(knee);
            double dir = k.X >= a.X ? 1 : -1;
            SectionNote(w, a, k, k + new V2(dir * tail, 0), l1, l2);
        }
        var openL = JunctionOpening.Build(plan, spec, null);
        var (newPrefix, newSuffix) = TwoLines(labels.NewName);
        var (oldPrefix, oldSuffix) = TwoLines(labels.OldName);
        if (openL.Beams.Count > 0)
            Note(new V2(-235, +650), new V2(-1765, +2550), 2260, BeamLine1(openL), "tăng cường + Gông móc");
        Note(new V2(+2915, +1560), new V2(+3835, +2670), 1550, oldPrefix, oldSuffix);
        Note(new V2(+1995, -4370), new V2(+3215, -5240), 1530, newPrefix, newSuffix);
        if (openL.Boards.Count > 0)
            Note(new V2(+1635, -1900), new V2(+3145, -2860), 880, "Mặt cược", "");
    }

    /// <summary>Arrowed leader with a horizontal shelf, one line above it and an optional one below.</summary>
    private static void SectionNote(SheetWriter w, V2 arrow, V2 knee, V2 end, string line1, string line2)
    {
        // Leader polyline from the tip through the knee to the end of the shelf.
        w.Poly(new[] { arrow, knee, end }, "HC-GC_GHI_CHU", false);
        // The arrow points from the knee toward the tip.
        w.Arrow(arrow, arrow - knee, 2, "HC-GC_GHI_CHU");
        // Text is centred on the shelf, line one 0.3 mm above it and line two 0.3 mm below.
        V2 mid = new((knee.X + end.X) / 2, knee.Y);
        w.Text(line1, mid + new V2(0, w.P(0.3)), 2, "HC-GC_GHI_CHU", AttachmentPoint.BottomCenter, false, 0, 0);
        if (line2.Length > 0)
            w.Text(line2, mid - new V2(0, w.P(0.3)), 2, "HC-GC_GHI_CHU", AttachmentPoint.TopCenter, false, 0, 0);
    }

    /// <summary>Technical-economic indicator table; returns its bottom edge.</summary>
    private static double IndicatorTable(SheetWriter w, List<IndicatorRow> rows, V2 topLeft)
    {
        // Header is 8.8 mm and each row 6 mm, so four rows give a table 32.8 mm tall.
        double headH = w.P(8.8), rowH = w.P(6);
        double[] cw = TableWidths.Select(w.P).ToArray();
        double tw = cw.Sum();
        double th = headH + rows.Count * rowH;
        double x = topLeft.X, top = topLeft.Y;
        double textH = K01Style ? K01TableText : 2;
        // The title sits 2 mm above the table and is centred on it.
        w.Text("\\LBẢNG CHỈ TIÊU KINH TẾ KỸ THUẬT\\l", new V2(x + tw / 2, top + w.P(2)), textH, "HC-GC_TEN_HINH",
            AttachmentPoint.BottomCenter, true, 0, 0);
        w.Poly(new[] { new V2(x, top), new V2(x + tw, top), new V2(x + tw, top - th), new V2(x, top - th) }, "HC-GC_GHI_CHU", true);
        double cx = x;
        // Inner column dividers only; the outline already draws the last edge.
        for (int i = 0; i < cw.Length - 1; i++)
        {
            cx += cw[i];
            w.Line(new V2(cx, top), new V2(cx, top - th), "HC-GC_GHI_CHU");
        }
        // j = 0 draws the line under the header; later lines separate the rows.
        for (int j = 0; j < rows.Count; j++)
            w.Line(new V2(x, top - headH - j * rowH), new V2(x + tw, top - headH - j * rowH), "HC-GC_GHI_CHU");
        var heads = new[] { "STT", "Tên chỉ tiêu", "Đơn vị", "Số lượng" };
        for (int k = 0; k < 4; k++)
            Cell(k, top, headH, heads[k]);
        for (int l = 0; l < rows.Count; l++)
        {
            double rowTop = top - headH - l * rowH;
            Cell(0, rowTop, rowH, rows[l].No.ToString(Vi));
            Cell(1, rowTop, rowH, rows[l].Name, true);
            Cell(2, rowTop, rowH, rows[l].Unit);
            Cell(3, rowTop, rowH, rows[l].Value);
        }
        return top - th;

        void Cell(int c, double cellTop, double cellH, string text, bool left = false)
        {
            // A cell's left edge is the sum of the widths of the columns before it.
            double x0 = x + cw.Take(c).Sum();
            V2 at = left ? new V2(x0 + w.P(1.2), cellTop - cellH / 2) : new V2(x0 + cw[c] / 2, cellTop - cellH / 2);
            // In K01Style, text is narrowed to a 0.9 width factor and 0.95 tracking.
            string body = K01Style ? "{\\W0.9;\\T0.95;" + text + "}" : text;
            var mt = w.Text(body, at, textH, "HC-GC_GHI_CHU", left ? AttachmentPoint.MiddleLeft : AttachmentPoint.MiddleCenter, false, 0, 0);
            double room = cw[c] - w.P(2);
            // Shrinks the width factor so the text fits with 1 mm each side. Room 50 and a
            // measured width of 60 give 0.9 × 50 / 60 = 0.75.
            if (K01Style && mt.ActualWidth > room && room > 0)
                mt.Contents = "{\\W" + (0.9 * room / mt.ActualWidth).ToString("0.###", CultureInfo.InvariantCulture) + ";\\T0.95;" + text + "}";
        }
    }

    /// <summary>
    /// K01Style draws the dash-dot wave from K01Break; otherwise a zigzag. Both run across the
    /// drift for `half` on each side of c.
    /// </summary>
    private static void BreakLine(SheetWriter w, V2 c, V2 across, V2 along, double half, double zigAt = 0)
    {
        if (K01Style)
        {
            K01Break(w, c - across * half, c + across * half, along);
            return;
        }
        double zig = w.P(3), tooth = w.P(2.5);
        // zigAt moves the zigzag's centre along the break line; the callers here leave it at 0.
        V2 z = c + across * zigAt;
        w.Poly(new[] { c - across * half, z - across * zig, z - across * (zig / 2) + along * tooth,
                       z + across * (zig / 2) - along * tooth, z + across * zig, c + across * half }, "HC-LO_BIEN_DAO", false);
    }

    private static void K01Mark(SheetWriter w, V2 p, V2 look, string label)
    {
        V2 u = look.Unit;
        V2 n = new(-u.Y, u.X);
        // Tick across the arrow, a 345 tail behind p, an arrowhead at p and the label 170 ahead,
        // all in 1/75 mm through Kx.
        w.Line(p - n * Kx(w, 95), p + n * Kx(w, 95), "HC-GC_VET_CAT");
        w.Line(p - u * Kx(w, 345), p, "HC-GC_VET_CAT");
        w.Arrow(p, u, 2, "HC-GC_VET_CAT");
        w.Text(label, p + u * Kx(w, 170), 2, "HC-GC_VET_CAT", AttachmentPoint.MiddleCenter, false, 0, 0);
    }

    /// <summary>Section mark across a drift at p.</summary>
    private static void Cut(SheetWriter w, V2 p, V2 across, V2 look, double half, string label)
    {
        if (K01Style)
        {
            foreach (int s in new[] { -1, 1 })
                K01Mark(w, p + across * (s * (half + Kx(w, 900))), look, label);
            return;
        }
        foreach (int s in new[] { -1, 1 })
        {
            V2 a = p + across * (s * (half + w.P(8)));
            V2 b = p + across * (s * (half + w.P(13)));
            w.Line(a, b, "HC-GC_VET_CAT");
            w.Line(b, b + look * w.P(4), "HC-GC_VET_CAT");
            w.Arrow(b + look * w.P(4), look, 2, "HC-GC_VET_CAT");
            w.Text(label, b + across * (s * w.P(2)) + look * w.P(2), 2.5, "HC-GC_VET_CAT",
                s > 0 ? AttachmentPoint.BottomCenter : AttachmentPoint.TopCenter, false, 0, 0);
        }
    }

    /// <summary>Section mark along a line from a to b.</summary>
    private static void CutAlong(SheetWriter w, V2 a, V2 b, V2 look, string label)
    {
        if (K01Style)
        {
            K01Mark(w, a, look, label);
            K01Mark(w, b, look, label);
            return;
        }
        V2 u = (b - a).Unit;
        foreach (var (end, sgn) in new[] { (a, -1.0), (b, 1.0) })
        {
            // Legacy marks start 3 mm beyond each end and extend to 9 mm, with the label 2 mm past
            // them.
            V2 p0 = end + u * (sgn * w.P(3));
            V2 p1 = end + u * (sgn * w.P(9));
            w.Line(p0, p1, "HC-GC_VET_CAT");
            w.Line(p1, p1 + look * w.P(4), "HC-GC_VET_CAT");
            w.Arrow(p1 + look * w.P(4), look, 2, "HC-GC_VET_CAT");
            w.Text(label, p1 + u * (sgn * w.P(2)), 2.5, "HC-GC_VET_CAT", AttachmentPoint.MiddleCenter, false, 0, 0);
        }
    }

    // --- Section 1-1 -----------------------------------------------------------

    private static void DrawSection(SheetWriter w, SupportProfile p, DriftSetup d, string no, string name,
        (double, double, double, double) box, Func<double, double, V2> paper)
    {
        // Inserts the support section block at the centre of the box and dimensions it. Q gives
        // offsets in drawing units from the block's insertion point.
        double exc = ProfileGeometry.ExcavationOffset(p);
        double steel = p.SteelHeight;
        double embed = p.Embed;
        double scale = w.Scale;
        // Paper mm above and below the floor, including margins. cy centres that span in the box:
        // above 40 and below −20 centre 10 mm below the box middle.
        double above = (p.Height + exc) / scale + 8;
        double below = -embed / scale - 15;
        double cy = (box.Item2 + box.Item4) / 2 - (above + below) / 2;
        V2 c = paper((box.Item1 + box.Item3) / 2 - 6, cy);
        w.Insert(SupportBlocks.Section(w.Db, w.Tr, p), c, 0, "HC-VC_VI");
        // K01 profiles leave out the generated furniture.
        if (!K01(p))
            SectionFurniture(w, p, d, Q);
        double half = p.Width / 2;
        double excHalf = half + exc;
        if (K01Style)
        {
            bool k01 = SampleBlocks.IsK01Profile(p);
            double excH = k01 ? 3201.2 : p.Height + exc;
            double legX = -(half + steel / 2);
            // Dimension offsets are given at 1/75. For K01 the total width and height show fixed
            // text instead of measured values.
            Dim(w, Q(-excHalf, 0), Q(excHalf, 0), Q(0, -Kx(w, 616)), k01 ? "3920" : null);
            Dim(w, Q(-half, 0), Q(half, 0), Q(0, -Kx(w, 396)));
            Dim(w, Q(legX, 0), Q(legX, -embed), Q(-(half + Kx(w, 376)), -embed));
            Dim(w, Q(0, excH), Q(0, 0), Q(-(half + Kx(w, 631)), 0), k01 ? "3100" : null);
            Dim(w, Q(0, 0), Q(0, p.Height), Q(-(half + Kx(w, 376)), p.Height));
            double k01TitleY = p.Height + exc + w.P(4);
            w.Text("\\LMẶT CẮT " + no + "\\l", Q(0, k01TitleY), 2.5, "HC-GC_TEN_HINH", AttachmentPoint.BottomCenter, false, 0, 0);
            // Note positions are written for a profile 3570 wide and 2980 high, then stretched to
            // this profile's width and height.
            double fx = p.Width / 3570, fy = p.Height / 2980;
            V2 S(double x, double y) => Q(x * fx, y * fy);
            var (l1, l2) = TwoLines(name);
            SectionNote(w, S(935, 2433), S(1485, 3103), S(3005, 3103), l1, l2);
            if (k01)
            {
                SectionNote(w, S(1838, 1880), S(2175, 2213), S(3415, 2213), "Chèn thép %%C6", "");
                SectionNote(w, S(1831, 1397), S(2165, 1733), S(2905, 1733), "Văng gỗ", "");
                w.Text("Máng cào", S(627, 521), 2, "HC-GC_GHI_CHU", AttachmentPoint.MiddleCenter, false, 0, 0);
            }
            // The K01Style branch ends here, without the legacy radius and caption.
            return;
        }
        // Legacy dimensions: inner and excavation widths below the floor, then leg, height and
        // excavation height on the right.
        w.Rotated(0, Q(-half, 0), Q(half, 0), Q(0, -embed - w.P(5)), "HC-GC_KICH_THUOC");
        w.Rotated(0, Q(-excHalf, 0), Q(excHalf, 0), Q(0, -embed - w.P(EndCut)), "HC-GC_KICH_THUOC");
        double dimX = excHalf + w.P(5);
        w.Rotated(Math.PI / 2, Q(half + steel, -embed), Q(half + steel, 0), Q(dimX, 0), "HC-GC_KICH_THUOC");
        w.Rotated(Math.PI / 2, Q(half, 0), Q(0, p.Height), Q(dimX, 0), "HC-GC_KICH_THUOC");
        w.Rotated(Math.PI / 2, Q(excHalf, 0), Q(0, p.Height + exc), Q(dimX + w.P(5), 0), "HC-GC_KICH_THUOC");
        if (p.Kind == ProfileKind.Vom && ProfileGeometry.Vault(p) is { } v)
        {
            double tangentAngle = (v.Tangent - v.CrownCenter).Angle;
            // A single arc is dimensioned at 135°. Otherwise the leader bisects 90° and the
            // mirrored tangent angle: with the tangent at 30°, that gives 90 + 30 = 120°, on the
            // left half of the crown arc.
            double crownAt = v.SingleArc ? 3 * Math.PI / 4 : Math.PI / 2 + (Math.PI / 2 - tangentAngle) / 2;
            w.Radial(Q(v.CrownCenter.X, v.CrownCenter.Y),
                Q(v.CrownCenter.X, v.CrownCenter.Y) + new V2(Math.Cos(crownAt), Math.Sin(crownAt)) * p.CrownRadius, 4, "HC-GC_KICH_THUOC");
            if (!v.SingleArc)
            {
                V2 shoulder = new(-v.ShoulderCenter.X, v.ShoulderCenter.Y);
                // Bisector of the direction toward the mirrored tangent point and −x, so the
                // shoulder radius leader lands on the left shoulder arc.
                V2 dir = ((new V2(-v.Tangent.X, v.Tangent.Y) - shoulder).Unit + new V2(-1, 0)).Unit;
                w.Radial(Q(shoulder.X, shoulder.Y), Q(shoulder.X, shoulder.Y) + dir * p.ShoulderRadius, 4, "HC-GC_KICH_THUOC");
            }
        }
        else
            w.Rotated(0, Q(-p.TopWidth / 2, p.Height), Q(p.TopWidth / 2, p.Height), Q(0, p.Height + exc + w.P(5)), "HC-GC_KICH_THUOC");
        // Vault titles sit 4 mm above the excavation; other profiles 10 mm, clearing the top-width
        // dimension.
        double titleY = p.Height + exc + w.P(p.Kind == ProfileKind.Vom ? 4 : 10);
        w.Text("\\LMẶT CẮT " + no + "\\l", Q(0, titleY), 2.5, "HC-GC_TEN_HINH", AttachmentPoint.BottomCenter, false, 0, 0);
        string area = p.NominalArea.ToString("0.0", Vi);
        w.Text(name.Trim() + " — vì " + p.Code + ", " + p.Steel + ", Sđ = " + area + " m²", Q(0, -embed - w.P(13)), 2,
            "HC-GC_GHI_CHU", AttachmentPoint.TopCenter, false, 0, 0);

        V2 Q(double x, double y) => c + new V2(x, y);
    }

    /// <summary>Roadway furniture in a cross-section: steel plate, divider, chute, steps and handrail on steep
    /// drifts; scraper conveyor and drain otherwise.</summary>
    private static void SectionFurniture(SheetWriter w, SupportProfile p, DriftSetup d, Func<double, double, V2> Q)
    {
        // Furniture follows the DriftFurniture layout, in profile coordinates from the floor
        // centre.
        var fur = DriftFurniture.For(p, d);
        if (fur.Steep)
        {
            double bichTop = ProfileGeometry.InnerHeightAt(p, fur.BichX);
            w.Poly(new[] { Q(fur.BichX - 50, -p.Embed), Q(fur.BichX + 50, -p.Embed), Q(fur.BichX + 50, bichTop), Q(fur.BichX - 50, bichTop) },
                "HC-VC_BICH", true);
            // The divider is 70 from the plate, toward the chute.
            double dir = Math.Sign(fur.ChuteX - fur.BichX);
            double beX = fur.BichX + dir * 70;
            // The divider stops at 1800 or 100 below the roof at the plate, whichever is lower.
            // Diagonal strokes every 200 fill it.
            double beTop = Math.Min(1800, bichTop - 100);
            for (double y = 100; y < beTop; y += 200)
                w.Line(Q(beX - 30, y), Q(beX + 30, y + 120), "HC-VC_BE");
            w.Line(Q(beX, 0), Q(beX, beTop), "HC-VC_BE");
            double chuteHalf = fur.ChuteWidth / 2;
            w.Poly(new[] { Q(fur.ChuteX - chuteHalf, 180), Q(fur.ChuteX - chuteHalf * 0.6, 20), Q(fur.ChuteX + chuteHalf * 0.6, 20), Q(fur.ChuteX + chuteHalf, 180) },
                "HC-TB_MANG_TRUOT", false);
            w.Poly(new[] { Q(fur.StepsX0, 0), Q(fur.StepsX0, 120), Q(fur.StepsX1, 120), Q(fur.StepsX1, 0) }, "HC-TB_BAC", false);
            V2 rail = Q(fur.HandrailX, 1000);
            w.Add(new Circle(SheetWriter.P3(rail), Vector3d.ZAxis, 25), "HC-TB_BAC");
            w.Callout("Bích sắt", Q(fur.BichX, bichTop * 0.6), 0, "HC-GC_GHI_CHU");
            w.Callout("Be phân luồng (lưới B40)", Q(beX, beTop * 0.5), 0, "HC-GC_GHI_CHU");
            w.Callout("Máng trượt", Q(fur.ChuteX, 100), 0, "HC-GC_GHI_CHU");
            w.Callout("Bậc đi lại", Q((fur.StepsX0 + fur.StepsX1) / 2, 60), 0, "HC-GC_GHI_CHU");
            w.Callout("Tay vịn", rail, 0, "HC-GC_GHI_CHU");
            return;
        }
        // Level drifts: a conveyor 700 wide and 220 high at ChuteX, and a drain 300 wide and 250
        // deep below the floor at DrainX.
        double mx = fur.ChuteX;
        w.Poly(new[] { Q(mx - 350, 0), Q(mx - 350, 220), Q(mx + 350, 220), Q(mx + 350, 0) }, "HC-TB_MANG_CAO", false);
        w.Line(Q(mx - 300, 80), Q(mx + 300, 80), "HC-TB_MANG_CAO");
        w.Line(Q(mx - 300, 150), Q(mx + 300, 150), "HC-TB_MANG_CAO");
        double rx = fur.DrainX;
        w.Poly(new[] { Q(rx - 150, 0), Q(rx - 150, -250), Q(rx + 150, -250), Q(rx + 150, 0) }, "HC-LO_RANH", false);
        w.Callout("Máng cào", Q(mx, 110), 0, "HC-GC_GHI_CHU");
        w.Callout("Rãnh nước", Q(rx, -120), 0, "HC-GC_GHI_CHU");
    }

    // --- Long section 2-2 / 3-3 ----------------------------------------------

    private static void DrawLongNew(SheetWriter w, JunctionPlan plan, JunctionSpec spec, JunctionLabels labels,
        (double, double, double, double) box, Func<double, double, V2> paper)
    {
        // Section 2-2: the old drift in cross-section with the new drift's supports running off to
        // one side.
        var po = spec.OldProfile;
        var pn = spec.NewProfile;
        double slope = spec.NewSetup.Slope;
        double oi = plan.OldInnerHalf, oe = plan.OldExcHalf;
        var mk = plan.NewSupports.Take(LongSupports).ToList();
        // Without supports nothing is drawn; Draw then places an empty group at its fallback
        // bounds.
        if (mk.Count == 0) return;
        double sEnd = mk[^1].S + 400;
        var (width, _) = Long2Extent(plan, spec);
        // Rise of the new floor between the old inner wall and sEnd, which sets the vertical
        // range.
        double rise = Incline.Rise(sEnd - oi, slope);
        double yMin = Math.Min(0, rise) - pn.Embed;
        double yMax = Math.Max(po.Height, rise + pn.Height) + 400;
        bool flip = FeatureGate.FeatureOpen("kh53-ngaba");
        // With the gate open the new drift runs to the left. m flips callout positions to match.
        double m = flip ? -1 : 1;
        // x0 is the left edge of the drawn width in section coordinates, chosen so the old drift
        // sits at the correct end.
        double x0 = flip ? oe + 400 - width : -oe - 400;
        double h = yMax - yMin;
        // Centres the extent in the box. A width of 9800 at scale 100 is 98 paper mm, so the left
        // edge sits (2000 − 98) / 2 = 951 mm into the box. Vertically, 18 mm at the bottom and 30
        // mm in total are held back.
        V2 origin = paper(box.Item1 + (W(box) - width / w.Scale) / 2, box.Item2 + 18 + (H(box) - 30 - h / w.Scale) / 2);

        if (K01(po))
            w.Add(SampleBlocks.Place(SampleBlocks.Get(w.Db, w.Tr, "ZALDELIA_MAU_MC_112_DOC"), new V2(0, 0), G(0, 0), 0, flip ? 1 : -1, 1), "HC-VC_VI");
        else
        {
            w.Insert(SupportBlocks.Section(w.Db, w.Tr, po), G(0, 0), 0, "HC-VC_VI");
            SectionFurniture(w, po, spec.OldSetup, G);
        }
        // A timber band is used when the new drift slopes or the two profiles differ in height; in
        // that case the holder bar is left out.
        bool wood = K01Style && (Math.Abs(spec.NewSetup.Slope) >= 0.05 || Math.Abs(pn.Height - po.Height) > 1);
        bool notes = K01Style && flip && Math.Abs(spec.NewSetup.Slope) < 0.05 && K01(po) && K01(pn);
        if (K53(spec) || K01Style)
            OpeningEnds(w, G, JunctionOpening.Build(plan, spec, null), po, flip, !wood, !K01Style);
        if (K01Style)
        {
            bool k01 = SampleBlocks.IsK01Profile(po);
            double exc = ProfileGeometry.ExcavationOffset(po);
            // Dimensions go on the side away from the new drift.
            double side = flip ? 1 : -1;
            Dim(w, G(-oe, 0), G(oe, 0), G(0, -Kx(w, 629)), k01 ? "3920" : null);
            Dim(w, G(-oi, 0), G(oi, 0), G(0, -Kx(w, 430)));
            Dim(w, G(0, k01 ? 3198.4 : po.Height + exc), G(0, 0), G(side * (oi + Kx(w, 695)), 0), k01 ? "3100" : null);
            Dim(w, G(0, 0), G(0, po.Height), G(side * (oi + Kx(w, 461)), po.Height));
        }
        // Sloped new drifts in K01Style are drawn by LongNewSloped; the straight LongDrift path is
        // skipped.
        bool sloped = K01Style && Math.Abs(spec.NewSetup.Slope) >= 0.05;
        if (sloped)
            LongNewSloped(w, G, plan, spec, labels, flip ? -1 : 1, oi);
        var stations = mk.Select(s => s.S).ToList();
        if (K01Style && mk.Count > 1)
        {
            // Stations measured along the legs, so the spacing dims read the real bay lengths.
            stations = new List<double> { mk[0].S };
            // Each station adds the distance between consecutive right feet, offset inward by half
            // the steel height, so on a bend the spacing grows with the real leg-to-leg length.
            double legHalf = pn.SteelHeight / 2;
            for (int i = 1; i < mk.Count; i++)
                stations.Add(stations[^1] + (mk[i].RightFoot - mk[i].N * legHalf - (mk[i - 1].RightFoot - mk[i - 1].N * legHalf)).Len);
            // The end is moved to follow the recomputed stations.
            sEnd = stations[^1] + 400;
        }
        if (!sloped)
            LongDrift(w, G, pn, spec.NewSetup, stations, oi, sEnd, oi, spec.NewSetup.Steep, "HC-VC_VI", null, flip, false, flip,
                spec.NewStep, 1, true);
        if (K01Style)
            CrownJoin(w, G, po, pn, oi, flip ? -1 : 1, wood);
        w.Text("\\LMẶT CẮT 2 - 2\\l", G(x0 + width / 2, yMax) + new V2(0, w.P(3)), 2.5, "HC-GC_TEN_HINH",
            AttachmentPoint.BottomCenter, false, 0, 0);
        if (notes)
        {
            var op = JunctionOpening.Build(plan, spec, null);
            var (newPrefix, newSuffix) = TwoLines(labels.NewName);
            var (oldPrefix, oldSuffix) = TwoLines(labels.OldName);
            SectionNote(w, G(-4500, 3169), G(-4687, 3375), G(-6470, 3375), "Chèn thép %%C6", "");
            SectionNote(w, G(-3094, 3112), G(-3375, 3375), G(-4170, 3375), "Văng gỗ", "");
            SectionNote(w, G(797, 2719), G(1969, 3919), G(4453, 3919), BeamLine1(op), "tăng cường + Gông móc");
            w.Text("Máng cào", G(-769, 581), 2, "HC-GC_GHI_CHU", AttachmentPoint.MiddleCenter, false, 0, 0);
            SectionNote(w, G(-4922, 94), G(-5812, -1078), G(-7312, -1078), newPrefix, newSuffix);
            SectionNote(w, G(1219, 375), G(2250, -534), G(3890, -534), oldPrefix, oldSuffix);
            return;
        }
        if (K01Style && flip && !sloped)
        {
            var op = JunctionOpening.Build(plan, spec, null);
            var (newPrefix, newSuffix) = TwoLines(labels.NewName);
            var (oldPrefix, oldSuffix) = TwoLines(labels.OldName);
            V2 beamAt = G(oi * 0.55, ProfileGeometry.InnerHeightAt(po, oi * 0.55));
            SectionNote(w, beamAt, beamAt + new V2(1100, 1300), beamAt + new V2(3600, 1300), BeamLine1(op), "tăng cường + Gông móc");
            SectionNote(w, G(-4922, 94), G(-5812, -1078), G(-7312, -1078), newPrefix, newSuffix);
            SectionNote(w, G(oi * 0.3, po.Height * 0.15), G(oi * 0.3 + 1000, -900), G(oi * 0.3 + 2640, -900), oldPrefix, oldSuffix);
            return;
        }
        // Legacy callouts. For a sloped drift only the old-drift one is drawn, because
        // LongNewSloped labels the new drift.
        w.Callout(labels.OldName.Trim(), G(-m * oi * 0.3, po.Height * 0.4), 0, "HC-GC_GHI_CHU");
        if (sloped) return;
        // Label point 70% along the run past the old wall.
        V2 floorAt = Incline.Floor((sEnd - oi) * 0.7, slope);
        w.Callout(labels.NewName.Trim(), G(m * (oi + floorAt.X), floorAt.Y + pn.Height * 0.4), 0, "HC-GC_GHI_CHU");

        // Section coordinates to paper: x measured from x0 and y from yMin.
        V2 G(double x, double y) => origin + new V2(x - x0, y - yMin);
    }

    /// <summary>Section 2-2 of an inclined new drift: supports fanned along the slope, struts between them,
    /// the floor / roof / excavation lines and the end dimensions.</summary>
    private static void LongNewSloped(SheetWriter w, Func<double, double, V2> G, JunctionPlan plan, JunctionSpec spec,
        JunctionLabels labels, int side, double oi)
    {
        // Sloped 2-2. Supports are fanned along the slope from the first new station, and every
        // line is built from the resulting poses.
        var p = spec.NewProfile;
        double steel = p.SteelHeight;
        double exc = ProfileGeometry.ExcavationOffset(p);
        double e = p.Embed;
        double a = Incline.Rad(spec.NewSetup.Slope);
        // Turning step; falls back to the steel width when InnerTurnStep is not positive.
        double turn = spec.InnerTurnStep > 0 ? spec.InnerTurnStep : p.SteelWidth;
        var poses = VerticalFan.Build(plan.NewSupports[0].S, -e, p.Height + steel + e, a, turn, spec.MaxStep, spec.NewStep, 6, out _);
        var sideDef = SupportBlocks.Side(w.Db, w.Tr, p);
        foreach (var ps in poses)
        {
            // Negative side mirrors both the rotation and the block's X scale, so the drift runs
            // left.
            var r = w.Insert(sideDef, P(ps.At(e)), side * ps.Tilt, "HC-VC_VI");
            if (side < 0) r.ScaleFactors = new Scale3d(-1, 1, 1);
        }
        double colHalf = p.SteelWidth / 2;
        if (K01(p))
        {
            // K01 uses fixed strut heights with short and long sample blocks. Other profiles take
            // the side strut heights of the full assembly and skip the top one, but draw at least
            // one.
            Struts(SampleBlocks.Get(w.Db, w.Tr, "ZALDELIA_MAU_VANG_K01_NGAN"), 3052);
            foreach (double y in new[] { 1288, 2371.5 })
                Struts(SampleBlocks.Get(w.Db, w.Tr, "ZALDELIA_MAU_VANG_K01_DAI"), y);
        }
        else
        {
            var heights = SupportAssembly.SideHeights(SupportAssembly.Build(p, AssemblyState.Du, null));
            var vang = SampleBlocks.Get(w.Db, w.Tr, "ZALDELIA_MAU_VANG_CANH");
            foreach (double y in heights.VangHeights.Take(Math.Max(1, heights.VangHeights.Count - 1)))
                Struts(vang, y);
        }
        var last = poses[^1];
        // Floor, steel top, lagging line midway to the excavation (at least 20 above the steel),
        // and the excavation line.
        Course(0, "HC-LO_NEN");
        Course(p.Height + steel, "HC-VC_VI");
        Course(p.Height + steel + Math.Max(20, (exc - steel) / 2), "HC-VC_CHEN");
        Course(p.Height + exc, "HC-LO_BIEN_DAO");
        // Bay dimensions between consecutive feet, 240 (at 1/75) below the floor.
        for (int i = 1; i < poses.Count; i++)
        {
            V2 f0 = poses[i - 1].Foot, f1 = poses[i].Foot;
            Dim(w, P(f0), P(f1), P((f0 + f1) * 0.5 - poses[i].Up * Kx(w, 240)));
        }
        // The drawing ends 400 past the last pose along the slope.
        V2 endF = last.At(e) + last.Along * 400;
        K01Break(w, End(0, 0), End(0, p.Height + exc), Flip(last.Along));
        bool k01 = SampleBlocks.IsK01Profile(p);
        Dim(w, End(0, -e), End(0, 0), End(Kx(w, 671), -e));
        Dim(w, End(0, 0), End(0, p.Height), End(Kx(w, 671), p.Height));
        Dim(w, End(Kx(w, 146), p.Height + exc), End(Kx(w, 146), 0), End(Kx(w, 911), 0), k01 ? "3100" : null);
        double tick = w.P(18);
        // Slope mark 900 past the last foot, under the dimensions: a horizontal tick and one along
        // the slope, with the angle in degrees.
        V2 mark = last.Foot + last.Along * 900 - last.Up * (Kx(w, 240) + w.P(6));
        w.Line(P(mark), P(mark + new V2(tick, 0)), "HC-GC_GHI_CHU");
        w.Line(P(mark), P(mark + last.Along * tick), "HC-GC_GHI_CHU");
        w.Text(Math.Abs(spec.NewSetup.Slope).ToString("0.#", Vi) + "°", P(mark + new V2(tick * 1.05, 0)) + new V2(0, w.P(0.5)), 2,
            "HC-GC_GHI_CHU", side > 0 ? AttachmentPoint.BottomLeft : AttachmentPoint.BottomRight, false, 0, 0);
        // The label goes at the pose two-thirds along but never the last: six poses give min(4, 4)
        // = 4.
        var label = poses[Math.Min(poses.Count - 2, poses.Count * 2 / 3)];
        w.Callout(labels.NewName.Trim(), P(label.At(e + p.Height * 0.4)), 0, "HC-GC_GHI_CHU");

        // Mirrors x by side, so every point follows the chosen direction.
        V2 P(V2 v) => G(side * v.X, v.Y);
        V2 Flip(V2 v) => new(side * v.X, v.Y);
        V2 End(double s, double hgt) => P(endF + last.Along * s + last.Up * hgt);

        // Stretches a strut block between each pair of poses at height y. Gaps under 250 are
        // skipped; a 700 gap with a block 350 wide gives an X scale of 2.
        void Struts(ObjectId def, double y)
        {
            var (xMin, xMax, yMin, yMax) = BlockBox(w, def);
            double dw = xMax - xMin;
            if (dw <= 1) return;
            for (int i = 1; i < poses.Count; i++)
            {
                V2 e0 = P(poses[i - 1].At(e + y)), e1 = P(poses[i].At(e + y));
                V2 run = e1 - e0;
                // Keeps the run pointing to +x, so the block is never upside down.
                if (run.X < 0) { run *= -1; (e0, e1) = (e1, e0); }
                V2 dir = run.Unit;
                double gap = run.Len - 2 * colHalf;
                if (gap < 250) continue;
                V2 start = e0 + dir * colHalf;
                double xf = gap / dw;
                // Moves the insertion so the block's scaled left edge lands on start and its
                // vertical centre on the strut line.
                V2 at = start - dir * (xMin * xf) - new V2(-dir.Y, dir.X) * ((yMin + yMax) / 2);
                w.Add(new BlockReference(SheetWriter.P3(at), def)
                {
                    Rotation = Math.Atan2(dir.Y, dir.X), ScaleFactors = new Scale3d(xf, 1, 1)
                }, "HC-VC_VANG");
            }
        }

        void Course(double y, string layer)
        {
            // Each course starts at the old inner wall (oi) at the first pose's height, runs
            // through every pose and ends 400 past the last.
            var pts = new List<V2> { P(new V2(oi, poses[0].At(e + y).Y)) };
            pts.AddRange(poses.Select(ps => P(ps.At(e + y))));
            pts.Add(P(last.At(e + y) + last.Along * 400));
            w.Poly(pts, layer, false);
        }
    }

    /// <summary>Section 3-3 of a steep old drift: the reinforcing beam with its hook clamps and the notes.</summary>
    private static void SteepBeamK01(SheetWriter w, Func<double, double, V2> G, JunctionPlan plan, JunctionSpec spec,
        JunctionLabels labels, double a, double L, double yMax)
    {
        var po = spec.OldProfile;
        var pn = spec.NewProfile;
        V2 up = Incline.Up(a);
        double crown = po.Height - 44, under = crown - 85;
        double half = 2595;
        Masked(w, new[] { F(-half, under), F(half, under), F(half, crown), F(-half, crown) }, "HC-VC_DAM_TANG_CUONG");
        var gong = SampleBlocks.Get(w.Db, w.Tr, "ZALDELIA_MAU_GONG_CANH");
        double rot = Incline.Rad(a);
        // Stations are negated to match the mirrored view; only supports at least 150 inside each
        // beam end get clamps.
        var xs = plan.OldSupports.Select(s => -s.S).Where(s => Math.Abs(s) <= half - 150).OrderBy(s => s).ToList();
        for (int i = 0; i < xs.Count; i++)
        {
            bool one = i % 2 == 0;
            // Clamps follow the slope angle and alternate a fixed tilt either way, every other one
            // mirrored.
            var r = w.Insert(gong, F(xs[i], (crown + under) / 2), rot + (one ? -39.1 : 40.1) * Math.PI / 180, "HC-VC_GONG");
            if (!one) r.ScaleFactors = new Scale3d(-1, 1, 1);
        }
        w.Text("\\LMẶT CẮT 3 - 3\\l", G(0, yMax) + new V2(0, w.P(3)), 2.5, "HC-GC_TEN_HINH", AttachmentPoint.BottomCenter, false, 0, 0);
        // Falls back to a fixed steel name when the opening options give none.
        string steel = string.IsNullOrWhiteSpace(spec.Opening.BeamSteel) ? "CBII-22" : spec.Opening.BeamSteel;
        V2 beamAt = F(half * 0.45, crown);
        SectionNote(w, beamAt, beamAt + new V2(1200, 1500), beamAt + new V2(3500, 1500), "Thanh dầm " + steel + " L=5m", "tăng cường + Gông móc");
        var (newPrefix, newSuffix) = TwoLines(labels.NewName);
        var (oldPrefix, oldSuffix) = TwoLines(labels.OldName);
        V2 newAt = G(-pn.Width * 0.25, pn.Height * 0.3);
        SectionNote(w, newAt, newAt + new V2(-900, -2300), newAt + new V2(-2500, -2300), newPrefix, newSuffix);
        V2 oldAt = F(L * 0.55, po.Height * 0.35);
        SectionNote(w, oldAt, oldAt + new V2(1300, -1500), oldAt + new V2(2900, -1500), oldPrefix, oldSuffix);

        // Point s along the sloped floor, lifted hgt perpendicular to it, then mapped to paper.
        V2 F(double s, double hgt)
        {
            var q = Incline.Floor(s, a) + up * hgt;
            return G(q.X, q.Y);
        }
    }

    /// <summary>Strut block stretched to fill the gap between two supports.</summary>
    private static void FaceToFace(SheetWriter w, ObjectId def, V2 pa, V2 pb, double steelW)
    {
        // Like Struts, but the gap is the run less one steel width. A 900 run with 140 steel
        // leaves 760; gaps under 120 are skipped.
        var (xMin, xMax, yMin, yMax) = BlockBox(w, def);
        double dw = xMax - xMin;
        V2 run = pb - pa;
        if (dw <= 1 || run.Len < 1) return;
        if (run.X < 0)
        {
            run *= -1;
            (pa, pb) = (pb, pa);
        }
        V2 dir = run.Unit;
        double gap = run.Len - steelW;
        if (gap < 120) return;
        double xf = gap / dw;
        V2 at = pa + dir * (steelW / 2) - dir * (xMin * xf) - new V2(-dir.Y, dir.X) * ((yMin + yMax) / 2);
        w.Add(new BlockReference(SheetWriter.P3(at), def)
        {
            Rotation = Math.Atan2(dir.Y, dir.X), ScaleFactors = new Scale3d(xf, 1, 1)
        }, "HC-VC_VANG");
    }

    /// <summary>Extents of a block definition as (xMin, xMax, yMin, yMax); zeros when unavailable.</summary>
    private static (double xMin, double xMax, double yMin, double yMax) BlockBox(SheetWriter w, ObjectId def)
    {
        // A temporary reference at the origin, never added to the database and disposed here,
        // gives the definition's extents. Definitions without geometry throw, which gives zeros;
        // callers then skip because the width is 1 or less.
        using (var r = new BlockReference(Point3d.Origin, def))
        {
            try
            {
                var e = r.GeometricExtents;
                return (e.MinPoint.X, e.MaxPoint.X, e.MinPoint.Y, e.MaxPoint.Y);
            }
            catch (Exception)
            {
                return (0, 0, 0, 0);
            }
        }
    }

    /// <summary>Joins the new drift's roof lines to the old drift's vault, optionally with a timber band.</summary>
    private static void CrownJoin(SheetWriter w, Func<double, double, V2> G, SupportProfile po, SupportProfile pn,
        double oi, int side, bool woodBand = false)
    {
        double excN = ProfileGeometry.ExcavationOffset(pn), steelN = pn.SteelHeight;
        double excO = ProfileGeometry.ExcavationOffset(po), steelO = po.SteelHeight;
        // All three roof courses are extended along this fixed direction until they meet the old
        // vault.
        V2 ray = new V2(-671, -338).Unit;
        // Each course: its height on the new-drift side, its offset from the vault's inner line,
        // and its layer. The steel course has no layer, so it is only recorded for the timber
        // band.
        var courses = new[]
        {
            (pn.Height + excN, excO, "HC-LO_BIEN_DAO"),
            (pn.Height + steelN + Math.Max(20, (excN - steelN) / 2), steelO + Math.Max(20, (excO - steelO) / 2), "HC-VC_CHEN"),
            (pn.Height + steelN, steelO, ""),
        };
        var hits = new List<(V2 from, V2 to)>();
        foreach (var (y, off, layer) in courses)
        {
            var curve = new List<V2>();
            // Samples the inner line every 20 and offsets each sample along the upward normal. The
            // normal comes from a 1-unit step, capped at oi.
            for (double s = 0; s <= oi; s += 20)
            {
                double s1 = Math.Min(oi, s + 1);
                double h0 = ProfileGeometry.InnerHeightAt(po, s);
                double h1 = ProfileGeometry.InnerHeightAt(po, s1);
                V2 t = new V2(s1 - s, h1 - h0).Unit;
                V2 n = new(t.Y, -t.X);
                // Makes the normal point upward, or +x when it is horizontal, so every offset goes
                // outside the vault.
                if (n.Y < 0 || Math.Abs(n.Y) < 1e-12 && n.X < 0) n *= -1;
                curve.Add(new V2(s, h0) + n * off);
            }
            V2 from = new(oi, y);
            V2? hit = null;
            double best = double.MaxValue;
            for (int i = 1; i < curve.Count; i++)
            {
                V2 c0 = curve[i - 1];
                V2 seg = curve[i] - c0;
                // Ray–segment intersection by 2D cross products. Parallel segments are skipped.
                // tRay over 1 needs a hit more than a unit from the start, and the nearest hit
                // wins.
                double den = ray.Cross(seg);
                if (Math.Abs(den) < 1e-12) continue;
                V2 rel = c0 - from;
                double tRay = rel.Cross(seg) / den;
                double tSeg = rel.Cross(ray) / den;
                if (tRay > 1 && tSeg >= 0 && tSeg <= 1 && tRay < best)
                {
                    best = tRay;
                    hit = from + ray * tRay;
                }
            }
            if (hit is V2 to)
            {
                hits.Add((from, to));
                if (layer.Length > 0)
                    w.Line(G(side * from.X, from.Y), G(side * to.X, to.Y), layer);
            }
        }
        // The band is drawn only when all three courses hit, filling the space between the steel
        // and lagging courses.
        if (woodBand && hits.Count == 3)
        {
            var (chenFrom, chenTo) = hits[1];
            var (steelFrom, steelTo) = hits[2];
            w.Poly(new[] { P(steelFrom), P(steelTo), P(chenTo), P(chenFrom) }, "HC-VC_VANG", true);
            foreach (double f in new[] { 1.0 / 3, 2.0 / 3 })
            {
                V2 b0 = steelFrom + (chenFrom - steelFrom) * f;
                V2 b1 = steelTo + (chenTo - steelTo) * f;
                double len = (b1 - b0).Len;
                V2 u = (b1 - b0).Unit;
                // Dashes 120 long every 200 along each third-line, with 60 margin at the start and
                // at least 40 at the end.
                for (double d = 60; d + 120 < len - 40; d += 200)
                    w.Line(P(b0 + u * d), P(b0 + u * (d + 120)), "HC-VC_VANG");
            }
        }

        V2 P(V2 v) => G(side * v.X, v.Y);
    }

    private static void DrawLongOld(SheetWriter w, JunctionPlan plan, JunctionSpec spec, JunctionLabels labels,
        (double, double, double, double) box, Func<double, double, V2> paper)
    {
        var po = spec.OldProfile;
        var pn = spec.NewProfile;
        // Slope negated so the view looks from the new drift. LongDrift mirrors with the same
        // sign, so these extents match its lines.
        double a = -spec.OldSetup.Slope;
        double L = Long3Half(plan, spec);
        double r0 = Incline.Rise(-L, a), r1 = Incline.Rise(L, a);
        double yMin = Math.Min(r0, r1) - po.Embed;
        double yMax = Math.Max(r0, r1) + po.Height + 500;
        // Symmetric about the junction: the horizontal projection of L plus 500 on each side.
        double x0 = -L * Math.Cos(Incline.Rad(a)) - 500;
        double width = -2 * x0;
        double height = yMax - yMin;
        V2 origin = paper(box.Item1 + (W(box) - width / w.Scale) / 2, box.Item2 + 18 + (H(box) - 30 - height / w.Scale) / 2);
        if (K01(pn))
        {
            w.Add(SampleBlocks.Place(SampleBlocks.Get(w.Db, w.Tr, "ZALDELIA_MAU_MC_112_33"), SampleBlocks.Mc112BaAnchor, G(0, 0), 0, 1, 1), "HC-VC_VI");
            w.Add(SampleBlocks.Place(SampleBlocks.Get(w.Db, w.Tr, "ZALDELIA_MAU_MANG_CAO"), new V2(0, 0),
                G(SampleBlocks.MangCaoAt33.X, SampleBlocks.MangCaoAt33.Y), 0, -1, 1), "HC-TB_MANG_CAO");
        }
        else
        {
            w.Insert(SupportBlocks.Section(w.Db, w.Tr, pn), G(0, 0), 0, "HC-VC_VI");
            SectionFurniture(w, pn, spec.NewSetup, G);
        }
        // Old supports without a right leg are cut in the opening and shown in their cut state.
        var removed = plan.OldSupports.Where(s => !s.RightLeg).Select(s => s.S).ToHashSet();
        // Only stations within ±L are drawn. Pivot 0 keeps the floor at height 0 at the junction;
        // both ends are broken and dimensioned.
        LongDrift(w, G, po, spec.OldSetup, plan.OldSupports.Select(s => s.S).Where(s => Math.Abs(s) <= L).ToList(),
            -L, L, 0, spec.OldSetup.Steep, "HC-VC_VI", removed, true, true, false, spec.OldStep, 2, false);
        if (K53(spec))
        {
            bool notes = K01Style && Math.Abs(spec.OldSetup.Slope) < 0.05 && K01(po) && K01(pn);
            var op = JunctionOpening.Build(plan, spec, null);
            // Leader notes replace the beam callout when every level K01 condition holds.
            BeamSide(w, G, op, po, !notes);
            w.Text("\\LMẶT CẮT 3 - 3\\l", G(0, yMax) + new V2(0, w.P(3)), 2.5, "HC-GC_TEN_HINH", AttachmentPoint.BottomCenter, false, 0, 0);
            if (notes)
            {
                var (newPrefix, newSuffix) = TwoLines(labels.NewName);
                var (oldPrefix, oldSuffix) = TwoLines(labels.OldName);
                SectionNote(w, G(1191, 3019), G(2175, 3909), G(4425, 3909), BeamLine1(op), "tăng cường + Gông móc");
                w.Text("Máng cào", G(1031, 656), 2, "HC-GC_GHI_CHU", AttachmentPoint.MiddleCenter, false, 0, 0);
                SectionNote(w, G(-872, 534), G(-169, -1125), G(1472, -1125), newPrefix, newSuffix);
                SectionNote(w, G(3956, 206), G(5034, -694), G(6581, -694), oldPrefix, oldSuffix);
                return;
            }
            // The old-drift label sits three-quarters of the way toward −L, 30% up the profile.
            V2 at = Incline.Floor(-L * 0.75, a);
            w.Callout(labels.OldName.Trim(), G(at.X, at.Y + po.Height * 0.3), 0, "HC-GC_GHI_CHU");
            return;
        }
        // For a steep old drift in K01Style the beam and notes come from SteepBeamK01.
        if (K01Style)
        {
            SteepBeamK01(w, G, plan, spec, labels, a, L, yMax);
            return;
        }
        V2 up = Incline.Up(a);
        double beamY = po.Height - 40;
        // Legacy beam 5000 long centred on the junction, 40 below the roof and 160 deep, following
        // the slope.
        V2 b0 = Incline.Floor(-2500, a) + up * beamY;
        V2 b1 = Incline.Floor(2500, a) + up * beamY;
        V2 depth = up * -160;
        w.Poly(new[] { G(b0.X, b0.Y), G(b1.X, b1.Y), G(b1.X + depth.X, b1.Y + depth.Y), G(b0.X + depth.X, b0.Y + depth.Y) },
            "HC-VC_DAM_TANG_CUONG", true);
        V2 mid = (b0 + b1) * 0.5;
        w.Callout("02 thanh dầm tăng cường L=5m + gông móc", G(mid.X + 800, mid.Y), 0, "HC-GC_GHI_CHU");
        w.Text("\\LMẶT CẮT 3 - 3\\l", G(0, yMax) + new V2(0, w.P(3)), 2.5, "HC-GC_TEN_HINH", AttachmentPoint.BottomCenter, false, 0, 0);
        V2 oldAt = Incline.Floor(-L * 0.75, a);
        w.Callout(labels.OldName.Trim(), G(oldAt.X, oldAt.Y + po.Height * 0.3), 0, "HC-GC_GHI_CHU");

        V2 G(double x, double y) => origin + new V2(x - x0, y - yMin);
    }

    /// <summary>Long section of a drift: floor, roof and excavation lines, supports, struts, spacing dims,
    /// slope mark and the driving direction arrow.</summary>
    private static void LongDrift(SheetWriter w, Func<double, double, V2> G, SupportProfile p, DriftSetup d,
        IReadOnlyList<double> stations, double sFrom, double sTo, double pivot, bool steep, string layer,
        ISet<double> removed = null, bool mirror = false, bool arrowLowSide = false, bool flipBlocks = false,
        double step = 0, int ends = 0, bool feetChain = false)
    {
        // ends 2 marks both ends. ends 1 marks the original sTo end: after mirroring that end
        // becomes sFrom.
        bool startEnd = ends == 2 || ends == 1 && mirror;
        bool endEnd = ends == 2 || ends == 1 && !mirror;
        // Mirroring negates stations, the range, the pivot and the removed set, so callers pass
        // unmirrored values.
        if (mirror)
        {
            stations = stations.Select(s => -s).ToList();
            (sFrom, sTo) = (-sTo, -sFrom);
            pivot = -pivot;
            removed = removed?.Select(s => -s).ToHashSet();
        }
        double a = mirror ? -d.Slope : d.Slope;
        double exc = ProfileGeometry.ExcavationOffset(p);
        double steel = p.SteelHeight;
        V2 up = Incline.Up(a);
        // Floor, steel top, lagging midline (at least 20 above the steel) and excavation line run
        // the full range.
        w.Line(At(sFrom, 0), At(sTo, 0), "HC-LO_NEN");
        w.Line(At(sFrom, p.Height + steel), At(sTo, p.Height + steel), layer);
        double chen = p.Height + steel + Math.Max(20, (exc - steel) / 2);
        w.Line(At(sFrom, chen), At(sTo, chen), "HC-VC_CHEN");
        w.Line(At(sFrom, p.Height + exc), At(sTo, p.Height + exc), "HC-LO_BIEN_DAO");
        double rot = Incline.Rad(a);
        var side = SupportBlocks.Side(w.Db, w.Tr, p);
        // A 1-unit allowance keeps stations that lie exactly on the range ends.
        var st = stations.Where(s => s >= sFrom - 1 && s <= sTo + 1).OrderBy(s => s).ToList();
        // Bar blocks unless the drift is steep in legacy style. Plates are added only for steep
        // drifts in K01Style.
        if (SupportBlocks.BarModel && (!steep || K01Style))
            LongDriftBars(w, At, p, st, removed, side, rot, layer, flipBlocks, mirror ? Math.Abs(step) : step, steep && K01Style);
        else
            LongDriftLegacy(w, At, p, st, removed, side, rot, layer, steep, steel);

        if (K01Style)
        {
            // With feetChain the spacing is measured at the feet below the floor; otherwise at the
            // floor.
            double base0 = feetChain ? -p.Embed : 0;
            double dimY = base0 - Kx(w, feetChain ? 240 : 470);
            for (int i = 1; i < st.Count; i++)
                if (removed == null || !removed.Contains(st[i]) && !removed.Contains(st[i - 1]))
                    Dim(w, At(st[i - 1], base0), At(st[i], base0), At((st[i - 1] + st[i]) / 2, dimY));
            bool k01 = SampleBlocks.IsK01Profile(p);
            double top = p.Height + exc;
            // One unit of station along the sloped floor on paper; used as the break direction.
            V2 along = At(1, 0) - At(0, 0);
            if (st.Count > 0)
            {
                foreach (var (station, dir, show, cut) in new[] { (st[0], -1.0, startEnd, sFrom), (st[^1], 1.0, endEnd, sTo) })
                {
                    if (!show) continue;
                    K01Break(w, At(cut, 0), At(cut, top), along);
                    // Dimension offsets in 1/75 mm, different for each end and for feetChain.
                    double legDim = Kx(w, feetChain ? 671 : dir < 0 ? 607 : 598);
                    double totalDim = Kx(w, feetChain ? 911 : dir < 0 ? 835 : 778);
                    double inset = feetChain ? 146 : dir < 0 ? 210 : 173;
                    if (feetChain)
                        Dim(w, At(station, -p.Embed), At(station, 0), At(station + dir * legDim, -p.Embed));
                    Dim(w, At(station, 0), At(station, p.Height), At(station + dir * legDim, p.Height));
                    Dim(w, At(station + dir * inset, top), At(station + dir * inset, 0), At(station + dir * totalDim, 0), k01 ? "3100" : null);
                }
            }
        }
        else
        {
            for (int i = 1; i < st.Count; i++)
                w.Aligned(At(st[i - 1], 0), At(st[i], 0), At((st[i - 1] + st[i]) / 2, -p.Embed - w.P(4)), "HC-GC_KICH_THUOC");
        }

        bool rising = a >= 0;
        // Sloped drifts get a degree mark at the low end's floor, below the embedment.
        if (Math.Abs(a) >= 0.05 && st.Count > 1)
        {
            double sgn = rising ? 1 : -1;
            V2 c = At(rising ? st[0] : st[^1], -p.Embed - w.P(EndCut));
            w.Line(c, c + new V2(sgn * w.P(18), 0), "HC-GC_GHI_CHU");
            w.Line(c, c + Incline.Floor(sgn * w.P(18), a), "HC-GC_GHI_CHU");
            w.Text(Math.Abs(a).ToString("0.#", Vi) + "°", c + new V2(sgn * w.P(20), w.P(1)), 2, "HC-GC_GHI_CHU",
                rising ? AttachmentPoint.BottomLeft : AttachmentPoint.BottomRight, false, 0, 0);
            if (steep && !K01Style)
                w.Callout("Bích sắt tăng cường", At((st[0] + st[1]) / 2, p.Height * 0.35), 0, "HC-GC_GHI_CHU");
        }
        if (K01Style) return;

        // Arrow placed 38% or 62% along on the low side, 80% or 20% otherwise, depending on which
        // way the floor rises.
        double k = arrowLowSide ? (rising ? 0.38 : 0.62) : (rising ? 0.8 : 0.2);
        double sMid = sFrom + k * (sTo - sFrom);
        V2 m = At(sMid, -p.Embed - w.P(20));
        V2 half = Incline.Floor(w.P(9), a);
        V2 from = m - half, to = m + half;
        // A mirrored view reverses the arrow so it keeps the real driving direction.
        if (mirror) (from, to) = (to, from);
        w.Line(from, to, "HC-GC_GHI_CHU");
        w.Arrow(to, to - from, 2, "HC-GC_GHI_CHU");
        w.Text("Hướng thi công", m - new V2(0, w.P(1.5) + Math.Abs(half.Y)), 2, "HC-GC_GHI_CHU",
            AttachmentPoint.TopCenter, false, 0, 0);

        // The floor is measured from pivot, so that station keeps height 0 at any slope.
        V2 Floor(double s) => new V2(pivot, 0) + Incline.Floor(s - pivot, a);
        V2 At(double s, double hgt)
        {
            var q = Floor(s) + up * hgt;
            return G(q.X, q.Y);
        }
    }

    private static void LongDriftLegacy(SheetWriter w, Func<double, double, V2> At, SupportProfile p, List<double> st,
        ISet<double> removed, ObjectId side, double rot, string layer, bool steep, double h)
    {
        double half = p.SteelWidth / 2;
        foreach (double s in st)
        {
            // A removed support is drawn as a stub from 250 below the roof up to the top of the
            // steel, one steel width wide.
            if (removed != null && removed.Contains(s))
                w.Poly(new[] { At(s, p.Height - 250) + Across(-half, rot), At(s, p.Height - 250) + Across(half, rot),
                               At(s, p.Height + h) + Across(half, rot), At(s, p.Height + h) + Across(-half, rot) }, layer, true);
            else
                w.Insert(side, At(s, 0), rot, layer);
        }
        for (int i = 1; i < st.Count; i++)
        {
            // Ties at 35% and 70% of the height. Bays touching a removed support are skipped.
            if (removed != null && (removed.Contains(st[i]) || removed.Contains(st[i - 1]))) continue;
            foreach (double f in new[] { 0.35, 0.7 })
                w.Line(At(st[i - 1], p.Height * f) + Across(half, rot), At(st[i], p.Height * f) + Across(-half, rot),
                    steep ? "HC-VC_BICH" : "HC-VC_GONG");
        }
    }

    private static void LongDriftBars(SheetWriter w, Func<double, double, V2> at, SupportProfile p, List<double> st,
        ISet<double> removed, ObjectId side, double rot, string layer, bool mirror = false, double step = 0, bool bich = false)
    {
        double half = p.SteelWidth / 2;
        // The cut-state block is prepared only when some support is removed; otherwise it stays
        // null and is never inserted.
        var cut = removed != null && removed.Count > 0
            ? SupportBlocks.EnsureState(w.Db, w.Tr, p, AssemblyState.ChiXa).Item2
            : ObjectId.Null;
        foreach (double s in st)
        {
            var r = w.Insert(removed != null && removed.Contains(s) ? cut : side, at(s, 0), rot, layer);
            if (mirror) r.ScaleFactors = new Scale3d(-1, 1, 1);
        }
        if (bich)
        {
            var plate = SampleBlocks.Get(w.Db, w.Tr, "ZALDELIA_MAU_BICH_CANH");
            foreach (double s in st)
            {
                if (removed != null && removed.Contains(s)) continue;
                var (xMin, xMax, yMin, yMax) = BlockBox(w, plate);
                // Plates are centred at 40 above the floor, turned 90° from the slope and scaled
                // to 0.784, mirrored in X.
                w.Add(SampleBlocks.Place(plate, new V2((xMin + xMax) / 2, (yMin + yMax) / 2), at(s, 40), rot + Math.PI / 2, -0.784, 0.784),
                    "HC-VC_BICH");
            }
        }
        if (K01(p))
        {
            var dai = SampleBlocks.Get(w.Db, w.Tr, "ZALDELIA_MAU_VANG_K01_DAI");
            var ngan = SampleBlocks.Get(w.Db, w.Tr, "ZALDELIA_MAU_VANG_K01_NGAN");
            double lo = removed != null && removed.Count > 0 ? removed.Min() : double.MaxValue;
            double hi = removed != null && removed.Count > 0 ? removed.Max() : double.MinValue;
            for (int i = 1; i < st.Count; i++)
            {
                // A bay is open when either end is removed or it lies between the lowest and
                // highest removed stations. Open bays lose the long struts; the short one at 3052
                // is always drawn.
                bool open = removed != null && (removed.Contains(st[i]) || removed.Contains(st[i - 1])
                    || st[i - 1] >= lo - 1 && st[i] <= hi + 1);
                if (!open)
                    foreach (double y in new[] { 1288, 2371.5 })
                        FaceToFace(w, dai, at(st[i - 1], y), at(st[i], y), p.SteelWidth);
                FaceToFace(w, ngan, at(st[i - 1], 3052), at(st[i], 3052), p.SteelWidth);
            }
            return;
        }
        var assembly = SupportAssembly.Build(p, AssemblyState.Du, null);
        var heights = SupportAssembly.SideHeights(assembly);
        var vang = heights.VangHeights;
        // When the full assembly has a crown strut, the highest strut height uses the crown block
        // with its own clearance.
        bool crownTie = assembly.Ties.Any(t => t.Kind == TieKind.Vang && t.Place == TiePlace.Dinh);
        var canh = SampleBlocks.Get(w.Db, w.Tr, "ZALDELIA_MAU_VANG_CANH");
        var noc = SampleBlocks.Get(w.Db, w.Tr, "ZALDELIA_MAU_VANG_NOC");
        double nocHalf = 212.39 * p.SteelWidth / 143.07 / 2;
        for (int i = 1; i < st.Count; i++)
        {
            bool cutBay = removed != null && (removed.Contains(st[i]) || removed.Contains(st[i - 1]));
            // Cut bays keep only the highest strut. With no struts the loop runs from 0 and draws
            // nothing.
            for (int k = cutBay ? Math.Max(0, vang.Count - 1) : 0; k < vang.Count; k++)
            {
                bool crown = crownTie && k == vang.Count - 1;
                double y = vang[k];
                double clear = crown ? nocHalf : half;
                // The clear length between supports; bays of 1 or less are skipped.
                double len = Math.Abs(st[i] - st[i - 1]) - 2 * clear;
                if (len <= 1) continue;
                V2 mid = (at(st[i - 1], y) + at(st[i], y)) * 0.5;
                var (def, anchor, baseLen) = crown
                    ? (noc, SampleBlocks.VangNocCenter, 287.62)
                    : (canh, SampleBlocks.VangCanhCenter, 356.97);
                // Stretches the block from its base length: 500 over 356.97 gives about 1.40.
                w.Add(SampleBlocks.Place(def, anchor, mid, rot, len / baseLen, 1), "HC-VC_VANG");
            }
            for (int g = 0; g < heights.GiangHeights.Count; g++)
            {
                double y = heights.GiangHeights[g];
                // Half the span height, at least 4, with 50 when no span is listed. Cut bays keep
                // only the highest one.
                double gh = Math.Max(8, heights.GiangSpans.Count > g ? heights.GiangSpans[g] : 50) / 2;
                if (!cutBay || g >= heights.GiangHeights.Count - 1)
                    w.Poly(new[] { at(st[i - 1], y - gh), at(st[i], y - gh), at(st[i], y + gh), at(st[i - 1], y + gh) },
                        "HC-VC_GONG", true);
            }
        }
    }

    /// <summary>
    /// Offset of mm along the slope direction, which gives the width of a support's leg in section.
    /// </summary>
    private static V2 Across(double mm, double rot) => new V2(Math.Cos(rot), Math.Sin(rot)) * mm;

    /// <summary>
    /// Vietnamese culture for numbers and case in every label, so decimals use a comma there.
    /// </summary>
    private static readonly CultureInfo Vi = CultureInfo.GetCultureInfo("vi-VN");
    /// <summary>
    /// Column widths in paper mm, converted by w.P.
    /// </summary>
    private static readonly double[] TableWidths = { 7.7, 55.6, 15, 20.3 };   // STT, Ten, Don vi, So luong
}
