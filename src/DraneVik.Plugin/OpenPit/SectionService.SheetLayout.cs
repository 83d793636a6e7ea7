/*
 * Lays out pit cross-sections in the drawing, either as a free grid from the set's origin or on
 * titled paper sheets at the set's scale, and draws a legend for whatever kinds of line and region
 * appear. DrawFresh orders the results and measures each one, then hands off to DrawSheet when
 * sheets are on, and otherwise grids and draws the results itself. Both paths erase the previous
 * entities in the same DrawHelper transaction, after the new ones are drawn. Redraw reuses each
 * line's stored Frame origin instead of laying out again, and puts the lines' state back if
 * drawing throws. FrameSpanOf decides how long a line's frame window is, either for that line
 * alone or agreed across all active lines.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Encodings.Web;
using System.Text.Json;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;
using DraneVik.Plugin.Core;
using DraneVik.Plugin.Features.OpenPit.Logic;

namespace DraneVik.Plugin.Features.OpenPit;

/// <summary>
/// Orchestrates a section set: rolls the lines up the profiles, measures, and
/// (re)draws — one over the other up the sheet, or each on its own frame. This is
/// where the pieces meet; the maths and the layout stay in Logic.
/// </summary>
public static partial class SectionService
{
    // ───────────────────────── Lay out ─────────────────────────

    private static List<SectionResult> DrawFresh(Document doc, SectionSet set,
        List<SectionResult> results, IReadOnlyDictionary<string, string> sums,
        SectionBores bores, (double W, double H)? level, List<ObjectId> old, string sheet)
    {
        // Lines that got no result lose their frame, so a later Redraw, which skips lines with a
        // null Frame, will not try to draw them where they no longer stand.
        var kept = results.Select(r => r.Line).ToHashSet();
        foreach (var l in set.Lines.Where(l => !kept.Contains(l))) l.Frame = null;

        // All drawing and the erasing of the old entities go through this one helper and are
        // committed once at the end.
        using var d = new DrawHelper(doc.Database, sheet);
        double th = set.TextHeight;
        var look = set.Look();

        // This order fixes the slot index: the slots are matched to the results by position, so
        // whatever is first here takes the first slot.
        var ordered = SectionArrange.Ordered(results, look.Descending);

        // #30 — sheets. Lay out to paper, then re-print on as many sheets as
        // it takes so the scale stays true. Off, and nothing changes: the grid
        // just breaks when the frames stop fitting one sheet.
        if (set.Sheet.Enabled)
        {
            // In sheet mode the old entities are erased only after DrawSheet has drawn, and in the
            // same transaction; if Plan throws, nothing is committed.
            DrawSheet(d, set, ordered, look, sums, bores, level);
            foreach (var o in old) DrawHelper.Erase(d.Tr, o);
            d.Commit();
            return results;
        }
        // The grid path uses no sheets, so a count left over from an earlier sheet layout is reset
        // and old frames are cleared.
        set.Sheet.SheetCount = 0;
        foreach (var r in results) r.Line.Frame = null;

        // Results whose Measure returns null are dropped and take no slot; measured, geoms and
        // slots all share the same index.
        var measured = ordered.Select(r => (R: r, Geom: Measure(set, r, bores)))
                              .Where(x => x.Geom != null).ToList();
        var geoms = measured.Select(x => (x.Geom!.Width, x.Geom.Height)).ToList();

        var (gx, gy) = SectionArrange.FreeGaps(look, set.Scale, th);
        // A legacy look always packs tight and ignores its own Pack setting.
        var pack = IsLegacy(look) ? SectionPack.Tight : look.Pack;
        var slots = SectionArrange.Grid(geoms, SectionArrange.FreeColumns(look),
                                        look.Order, set.Origin[0], set.Origin[1],
                                        gx, gy, pack);

        for (int i = 0; i < measured.Count; i++)
            DrawOne(d, set, measured[i].R, slots[i].X, slots[i].Y, sums, bores);

        // There is no legend when nothing could be measured and drawn.
        if (look.Legend && measured.Count > 0)
        {
            // Cut and fill entries are requested only if at least one drawn section actually has
            // those polygons.
            var legendItems = SectionLegend.Items(set, look,
                measured.Any(x => HasCut(x.R)), measured.Any(x => HasFill(x.R)));
            if (legendItems.Count > 0)
            {
                var lb = SectionLegend.Box(legendItems, th);
                // The legend is placed from the laid-out grid, using the same horizontal gap as
                // the frames.
                var (lx, ly) = SectionArrange.LegendAt(geoms, slots,
                    (lb.W, lb.H), set.Origin[0], set.Origin[1], gx);
                // The legend is drawn under the set's sheet tag.
                d.Tag = SheetTag(set);
                DrawLegend(d, set, look, legendItems, lb, lx, ly);
            }
        }

        foreach (var o in old) DrawHelper.Erase(d.Tr, o);
        d.Commit();
        return results;
    }

    /// <summary>
    /// A null CutFill fails the property pattern, so a section with no cut/fill data counts as
    /// having no cut.
    /// </summary>
    private static bool HasCut(SectionResult r)
        => r.CutFill is { CutPolygons.Count: > 0 };

    private static bool HasFill(SectionResult r)
        => r.CutFill is { FillPolygons.Count: > 0 };

    /// <summary>Paper layout: pack the measured cuts onto titled sheets, then draw
    /// every tile at its real size on the shared scale.</summary>
    private static void DrawSheet(DrawHelper d, SectionSet set, List<SectionResult> results,
        SectionStyle look, IReadOnlyDictionary<string, string> sums, SectionBores bores,
        (double W, double H)? level)
    {
        // opts is written back at the end (sheet count, detail and level positions), so the caller
        // sees the plan's outcome on the set.
        var opts = set.Sheet;
        var measured = results.Select(r => (R: r, Geom: Measure(set, r, bores)))
                              .Where(x => x.Geom != null).ToList();
        foreach (var l in from r in results select r.Line) l.Frame = null;

        // With nothing measurable, no sheet is drawn and the count is zero; the caller still
        // erases the old entities, so the previous sheets disappear.
        if (measured.Count == 0) { opts.SheetCount = 0; return; }

        // The legend is measured before the page is laid out; with no items
        // there is no legend block.
        var legendItems = look.Legend
            ? SectionLegend.Items(set, look,
                  measured.Any(x => HasCut(x.R)), measured.Any(x => HasFill(x.R)))
            : new List<LegendItem>();
        // The box is always measured, but it is handed to the planner only when there are items,
        // so an empty legend takes no room on the page.
        var box = SectionLegend.Box(legendItems, set.TextHeight);

        SheetPlan layout;
        try
        {
            // The sizes go in measured order, so layout.Slots[i] belongs to measured[i]. A bad
            // sheet setting in Plan surfaces to the user as a UserException carrying the same
            // message.
            layout = SectionSheetLayout.Plan(opts, set.Scale, set.Origin[0], set.Origin[1],
                measured.Select(x => (x.Geom!.Width, x.Geom!.Height)).ToList(), level,
                look.Columns, look.Order, look.Pack, look.GapXMm, look.GapYMm,
                legendItems.Count > 0 ? (box.W, box.H) : null);
        }
        catch (ArgumentException ex) { throw new UserException(ex.Message); }

        for (int i = 0; i < measured.Count; i++)
            DrawOne(d, set, measured[i].R, layout.Slots[i].X, layout.Slots[i].Y, sums, bores);

        d.Tag = SheetTag(set);

        // Sheet line widths and text heights are multiples of the plan's unit: 0.8 and 0.25 for
        // the borders, 6 for the title and 3 for the scale tag.
        double u = layout.Unit;
        string title = SectionSheetLayout.Title(opts, set.Name);

        foreach (var fr in layout.Sheets)
        {
            // Header and footer appear on every sheet, on their own layer.
            d.Poly(new (double, double)[]
            {
                (fr.X0, fr.Y0), (fr.X0 + fr.W, fr.Y0),
                (fr.X0 + fr.W, fr.Y0 - fr.H), (fr.X0, fr.Y0 - fr.H),
            }, SheetLayer, true, width: 0.8 * u);
            d.Poly(new (double, double)[]
            {
                (fr.InX0, fr.InY0), (fr.InX0 + fr.InW, fr.InY0),
                (fr.InX0 + fr.InW, fr.InY0 - fr.InH), (fr.InX0, fr.InY0 - fr.InH),
            }, SheetLayer, true, width: 0.25 * u);

            d.Text(title, fr.InX0 + fr.InW / 2, fr.TitleY, 6 * u, SheetLayer,
                TextHorizontalMode.TextMid, TextVerticalMode.TextVerticalMid);
            // Invariant formatting keeps the scale free of culture separators: at scale 500 this
            // gives "Tỷ lệ 1:500", and with three sheets the second gets " · Tờ 2/3" appended.
            string tag = FormattableString.Invariant($"Tỷ lệ 1:{set.Scale:0}")
                + (layout.Sheets.Count > 1 ? $" · Tờ {fr.Index + 1}/{layout.Sheets.Count}" : "");
            d.Text(tag, fr.InX0 + fr.InW - 4 * u, fr.TitleY, 3 * u, SheetLayer,
                TextHorizontalMode.TextRight, TextVerticalMode.TextVerticalMid);

            if (legendItems.Count > 0)
            {
                // When the plan has no legend position for this sheet, the legend's top goes 4
                // units plus the box height above the sheet's top edge. Because the box hangs down
                // by H, its bottom then sits 4 units above the sheet.
                var at = layout.Legends.ElementAtOrDefault(fr.Index) ?? (fr.X0, fr.Y0 + 4 * u + box.H);
                DrawLegend(d, set, look, legendItems, box, at.X, at.Y);
            }
        }

        opts.SheetCount = layout.Sheets.Count;
        opts.DetailAt = new[] { layout.Detail.X, layout.Detail.Y };
        // LevelAt is cleared to null when the plan placed no level block.
        opts.LevelAt = layout.Level is var (hx, hy) ? new[] { hx, hy } : null;
    }

    // The legend block — one swatch per item, sized from the text height.
    private static void DrawLegend(DrawHelper d, SectionSet set, SectionStyle look,
        IReadOnlyList<LegendItem> items, LegendBox b, double x, double y)
    {
        double th = set.TextHeight;
        // Scale the linetype pattern along with the swatch line that carries it.
        double unitMm = set.Scale / 1000;
        double ltScale = Math.Max(0.01, unitMm * 0.4);

        d.Poly(new (double, double)[] { (x, y), (x + b.W, y), (x + b.W, y - b.H), (x, y - b.H) },
            NoteLayer, true, 8);
        d.Text("CHÚ GIẢI", x + b.W / 2, y + b.TitleY, b.TitleTextH, NoteLayer,
            TextHorizontalMode.TextMid, TextVerticalMode.TextVerticalMid);
        d.Poly(new (double, double)[] { (x, y + b.RuleY), (x + b.W, y + b.RuleY) },
            NoteLayer, false, 8);

        for (int i = 0; i < items.Count; i++)
        {
            var it = items[i];
            // Rows are placed relative to the box's top edge y, and each swatch is centred on its
            // row.
            double ky = y + b.RowY(i);
            double bx = x + b.SwatchX0, ex = x + b.SwatchX1;

            switch (it.Kind)
            {
                case LegendKind.Before:
                case LegendKind.After:
                    bool before = it.Kind == LegendKind.Before;
                    // Surface swatches sit on the surface's own layer, with the plot width in mm
                    // turned into drawing units; 0.5 mm at scale 1000 draws 0.5 wide.
                    d.Poly(new (double, double)[] { (bx, ky), (ex, ky) },
                        SurfaceLayer(before ? set.Before : set.After), false, it.Color,
                        (before ? look.BeforeWidthMm : look.AfterWidthMm) * unitMm);
                    break;

                case LegendKind.Cut:
                case LegendKind.Fill:
                    bool cut = it.Kind == LegendKind.Cut;
                    string region = cut ? CutLayer : FillLayer;
                    // A band SwatchH tall, centred on the row.
                    var band = new List<(double, double)>
                    {
                        (bx, ky - b.SwatchH / 2), (ex, ky - b.SwatchH / 2),
                        (ex, ky + b.SwatchH / 2), (bx, ky + b.SwatchH / 2),
                    };
                    // The legend follows the drawing's own fill setting (#32).
                    switch (look.Fill)
                    {
                        case SectionFillMode.Hatch:
                            // Cut and fill get different hatch patterns, spaced from the text
                            // height and outlined on the same layer.
                            d.Hatch(band, region, cut ? "ANSI31" : "ANSI37",
                                th * 0.15, it.Color);
                            d.Poly(band, region, true, it.Color);
                            break;
                        case SectionFillMode.Tint:
                            // The transparency is set only when a hatch was actually returned.
                            var tint = d.Hatch(band, region, "SOLID", 1, it.Color);
                            if (tint != null) tint.Transparency =
                                new Autodesk.AutoCAD.Colors.Transparency(90);
                            d.Poly(band, region, true, it.Color);
                            break;
                        default:
                            // Outline-only mode shows the band as a widened polyline and draws no
                            // hatch.
                            d.Poly(band, region, true, it.Color, width: th * 0.06);
                            break;
                    }
                    break;

                default:
                    // Any kind other than the two limits falls through to the level layer.
                    string lineLayer = it.Kind switch
                    {
                        LegendKind.PlanLimit   => PlanLimitLayer,
                        LegendKind.DesignLimit => DesignLimitLayer,
                        _                      => LevelLayer,
                    };
                    var line = d.Poly(new (double, double)[] { (bx, ky), (ex, ky) },
                        lineLayer, false, it.Color);
                    // Plinegen makes the linetype run continuously along the polyline, and the
                    // scale keeps the dashes readable at the swatch's length.
                    line.LinetypeScale = ltScale;
                    line.Plinegen = true;
                    break;
            }

            // Labels are left-aligned at TextX and vertically centred on the row.
            d.Text(it.Label, x + b.TextX, ky, b.TextH, NoteLayer,
                TextHorizontalMode.TextLeft, TextVerticalMode.TextVerticalMid);
        }
    }

    // ───────────────────────── Redraw in place ─────────────────────────

    /// <summary>
    /// Re-measure and re-draw the given lines where they stand — the bore data,
    /// the design surface or the window changed. No re-roll: every position the
    /// user made survives, because the frame where each line stands is already
    /// decided.
    /// </summary>
    public static List<SectionResult> Redraw(Document doc, SectionSet set,
        IReadOnlyDictionary<string, TinModel> tins, IEnumerable<SectionLine> lines)
    {
        using var _ = doc.LockDocument();
        SyncDesigns(doc.Database, set, doc.Editor);
        var sums = Checksums(tins);
        var bores = SectionBores.Load(doc, set, doc.Editor);
        // Duplicates are removed, and lines with no frame are skipped because they have no
        // position to redraw at.
        var redo = lines.Distinct().Where(l => l.Frame != null).ToList();
        // The old entities are collected before anything is drawn, so the new entities are never
        // in the erase list.
        var tags = redo.SelectMany(l => new[] { LineTag(set, l), DesignTag(set, l) })
                       .ToHashSet();
        // A single cleanup transaction, not one per line.
        var old = DrawHelper.Collect(doc.Database, tags.Contains);
        // A snapshot of the lines taken before any line is computed, used to undo changes if
        // drawing fails.
        var before = LineState.Of(redo);
        var done = new List<SectionResult>();
        try
        {
            using var d = new DrawHelper(doc.Database, SheetTag(set));
            foreach (var l in redo)
            {
                var fr = l.Frame!;
                var r = ComputeLine(set, l, tins);
                // Only lines that DrawOne reports as drawn are returned.
                if (DrawOne(d, set, r, fr.X0, fr.Y0, sums, bores)) done.Add(r);
            }
            foreach (var o in old) DrawHelper.Erase(d.Tr, o);
            d.Commit();
        }
        catch
        {
            // A line that would not re-draw (#20) must not move — put back what
            // was changed before the failure.
            LineState.Restore(before);
            throw;
        }
        // The set is saved only after a successful commit; on failure the exception is rethrown
        // before this is reached.
        Save(doc.Database, set);
        return done;
    }

    #region Frames

    internal static FrameSpan FrameSpanOf(SectionSet set, SectionStyle look,
        SectionLine line, double len)
    {
        // By the line, there is nothing to agree on — each frame is its own.
        if (look.FrameWidth == SectionFrameWidth.ByLine)
            return SectionFrameFit.ByLine(len, MinFrameLength(set, look, line));

        // One frame chases its own line: every other line shares the widest one's
        // window, or half the profile stages would run off the frame.
        var span = set.ActiveLines();
        if (!span.Contains(line)) span.Add(line);

        // The shared minimum is the largest that any line in the span needs.
        double mn = span.Max(l => MinFrameLength(set, look, l));

        // Axis points with fewer than two coordinates are dropped; with fewer than two axis
        // points, no axis is passed.
        var y = set.Axis.Count >= 2
            ? set.Axis.Where(p => p.Length >= 2).Select(p => (p[0], p[1])).ToList()
            : null;
        var stubs = SectionFrameFit.Uniform(
            span.Select(l => (IReadOnlyList<(double X, double Y)>)l.Xy()).ToList(), y, mn);
        // The stubs come back in span order, so the index of this line picks its own result.
        var mine = stubs[span.IndexOf(line)];

        // Do not shorten its wings just because others reach further: keep the
        // window that fits this line and grow the one that does not.
        return mine.S1 >= len ? mine
            : new FrameSpan(mine.Shift, mine.Length + len - mine.S1);
    }

    #endregion
}
