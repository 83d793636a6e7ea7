/*
 * Plans printing sheets for a run of sections. The public Plan runs the private Plan once with the
 * legend corner left open. Only if some sheet then lacks a legend spot does it run again with that
 * corner blocked, keeping the second result only when every sheet gets a spot. The private Plan
 * turns paper millimetres into model metres through the scale and works out each sheet's usable
 * slot below the title band. It then places sections either in a grid of equal cells or through
 * Shelves and Centre, all in a local frame (top-left origin, +y down). Frames maps that frame onto
 * model coordinates, after which the level and legend spots are sought.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace DraneVik.Plugin.Features.OpenPit.Logic
{
    /// <summary>
    /// Lay a set of cross-sections onto printing sheets, to scale: every section is drawn from
    /// elevations in metres at 1:scale, so a sheet lays out, measures and scales back to real size.
    /// The sections go either into a grid of equal cells or onto shelves of per-section slots on
    /// the usable area (below the title band), in row or column order; when the sections overrun
    /// the sheet the run continues on the next sheet of the same size. All values below are
    /// metres in drawing units.
    /// </summary>
    public static class SectionSheetLayout
    {
        /// <summary>
        /// Title block band height, mm, at the top of each sheet's usable area.
        /// </summary>
        public const double TitleMm = 16.0;

        /// <summary>
        /// Applied on both sides of the usable area, so PerRow and Plan each subtract 2 × PadMm
        /// from the available width.
        /// </summary>
        public const double PadMm = 4.0;    // gap around each section inside its slot
        /// <summary>
        /// Frames spaces consecutive sheets along +x by the sheet width plus this gap, scaled to
        /// model units.
        /// </summary>
        public const double SheetGapMm = 30.0;   // gap between adjacent sheets after an overrun

        /// <summary>
        /// Plans the sheets for a run of section footprints (width, height) in model units.
        /// </summary>
        /// <param name="level">
        /// Self-leveller footprint (width, height) to place after the run, null for none; its
        /// spot comes back on the plan only when a free one exists.
        /// </param>
        /// <param name="columns">Explicit column count; 0 keeps the width-derived count.</param>
        /// <param name="pack">
        /// <see cref="SectionPack.Tight"/> gives each section a slot of its own width x height on
        /// shelves instead of a grid of cells sized to the largest section.
        /// </param>
        /// <param name="gapXMm">&gt; 0 overrides the options' inter-section gap along x.</param>
        /// <param name="gapYMm">&gt; 0 overrides the options' inter-section gap along y.</param>
        /// <param name="legend">
        /// The colour legend's footprint (width, height), null for none. When the plain plan
        /// leaves a sheet without a legend spot, a second pass reserves the legend corner from
        /// the sections; that plan is kept only if every sheet then gets its spot
        /// (<see cref="SheetPlan.LegendReserved"/>).
        /// </param>
        public static SheetPlan Plan(SectionSheetOptions o, double scale,
            double x0, double y0, IReadOnlyList<(double w, double h)> sizes,
            (double w, double h)? level = null, int columns = 0,
            SectionOrder order = SectionOrder.Rows,
            SectionPack pack = SectionPack.Uniform,
            double gapXMm = 0.0, double gapYMm = 0.0,
            (double w, double h)? legend = null)
        {
            // The first pass never blocks the legend corner, so sections keep all the room they
            // can use; its result is also the fallback for every later branch.
            var free = Plan(o, scale, x0, y0, sizes, level, columns, order, pack,
                gapXMm, gapYMm, legend, reserveLegend: false);
            // Returns early when no legend is requested, when it has a non-positive side, or when
            // every sheet already found a legend spot without a reservation.
            if (legend is not ({ } lw, { } lh) || lw <= 0 || lh <= 0
                || free.Legends.All(l => l.HasValue))
                return free;
            try
            {
                // The reserving pass blocks the legend corner plus one gap to its left and above.
                // Sections that would have sat there are pushed to later cells or sheets.
                var reserved = Plan(o, scale, x0, y0, sizes, level, columns, order,
                    pack, gapXMm, gapYMm, legend, reserveLegend: true);
                // Keep the reserving plan only if every sheet finds its legend spot.
                return reserved.Legends.All(l => l.HasValue) ? reserved : free;
            }
            catch (ArgumentException)
            {
                // Only ArgumentException is caught, which is the exception both Plan and Shelves
                // raise when sections or reservations do not fit.
                return free;   // reserving the spot made the sections overrun — plan without it
            }
        }

        /// <summary>
        /// How many sections of the given paper width (mm) fit side by side on a sheet; 0 when
        /// not even one fits.
        /// </summary>
        public static int PerRow(SectionSheetOptions o, double maxWidthMm, double gapXMm = 0.0)
        {
            var (paperW, _) = o.PaperMm();
            // Example: paper 420 wide, margin 10, band 5 gives 420 − 20 − 10 − 8 = 382 mm usable.
            double usable = paperW - 2 * o.MarginMm - 2 * o.BandMm - 2 * PadMm;
            double gap = gapXMm > 0 ? gapXMm : o.GapMm;
            // A width larger than the usable span returns 0 rather than a negative or fractional
            // count; a non-positive width is refused the same way.
            if (maxWidthMm <= 0 || maxWidthMm > usable + 1e-9)
                return 0;
            // n sections need n × width + (n − 1) × gap, hence the extra gap in the numerator.
            // Example: usable 382, gap 10, width 120 gives floor(392 / 130) = 3, and 3 × 120 + 2 ×
            // 10 = 380 fits.
            return (int)Math.Floor((usable + gap + 1e-9) / (maxWidthMm + gap));
        }

        /// <summary>
        /// Estimated paper width (mm) of a section of the given length at 1:scale, including its
        /// ruler and side columns.
        /// </summary>
        public static double EstimateWidthMm(double lengthM, double scale, bool band, SectionRulerSide ruler)
        {
            // The ruler width is measured for a fixed label and text height, so the estimate does
            // not depend on the section's actual elevations.
            double rulerW = SectionFrameDecor.RulerWidth(2.5, new[] { "+100" });
            double left = SectionFrameDecor.LeftColumn(2.5, band, ruler, rulerW, 0.0);
            // Max(1, scale) keeps a zero or sub-unit scale from dividing by zero or inflating the
            // result. Example: 500 m at 1:1000 is 500 mm of drawing plus the side columns.
            return lengthM * 1000 / Math.Max(1, scale) + left + SectionFrameDecor.RightColumn(ruler, rulerW);
        }

        /// <summary>
        /// Works entirely in model metres. All cell and slot rectangles are local to a sheet's
        /// slot, with x to the right and y downward, and Global converts them only when building
        /// the returned plan.
        /// </summary>
        private static SheetPlan Plan(SectionSheetOptions o, double scale,
            double x0, double y0, IReadOnlyList<(double w, double h)> sizes,
            (double w, double h)? level, int columns, SectionOrder order, SectionPack pack,
            double gapXMm, double gapYMm, (double w, double h)? legend, bool reserveLegend)
        {
            // Example: at 1:500, u = 0.5, so one paper millimetre is half a model metre and every
            // mm setting below is multiplied by u.
            double u = scale / 1000;                 // metres of model per mm on paper
            var (paperW, paperH) = o.PaperMm();
            double wm = (paperW - 2 * o.MarginMm) * u;
            double hm = (paperH - 2 * o.MarginMm) * u;
            double band = o.BandMm * u;
            double pad = PadMm * u;
            double gx = (gapXMm > 0 ? gapXMm : o.GapMm) * u;
            double gy = (gapYMm > 0 ? gapYMm : o.GapMm) * u;

            // The band is removed from both sides in each direction, matching the usable rectangle
            // that Frames builds.
            double usableW = wm - 2 * band;
            double usableH = hm - 2 * band;
            double titleH = TitleMm * u;             // title block band
            double slotW = usableW - 2 * pad;
            // The title band is taken only once, from the top, while the padding is taken from
            // both top and bottom.
            double slotH = usableH - titleH - 2 * pad; // clear of the title block

            // An empty run is refused before Max is called on the sizes, which would otherwise
            // throw.
            if (sizes.Count == 0)
                throw new ArgumentException("Không có mặt cắt nào để xếp vào tờ.");
            double maxW = sizes.Max(s => s.w), maxH = sizes.Max(s => s.h);
            // Cell pitch is the largest section plus one gap; the grid path uses it, and Shelves
            // ignores it.
            double cellW = maxW + gx, cellH = maxH + gy;
            string paper = o.Paper + " " + (o.Portrait ? "đứng" : "ngang");
            // A section larger than the slot cannot be placed on any sheet, so the whole plan is
            // refused here; the tolerance lets an exact fit pass.
            if (maxW > slotW + 1e-9 || maxH > slotH + 1e-9)
                throw new ArgumentException(
                    $"Mặt cắt lớn nhất {maxW / u:0} × {maxH / u:0} mm giấy không vừa khổ {paper} ở tỷ lệ 1:{scale:0} "
                    + $"(chỗ trống {slotW / u:0} × {slotH / u:0} mm) — chọn khổ lớn hơn, đổi hướng giấy hoặc tỷ lệ nhỏ hơn.");

            // Carve the "chừa" reservation out of the bottom-right of each sheet's usable area;
            // no section is placed there. Zero size = reserve nothing.
            double resW = Math.Min(o.ReserveW * u, slotW);
            // Both reservation sides are clamped to the slot, so an oversized reservation can
            // cover the whole slot but never reach outside it.
            double resH = Math.Min(o.ReserveH * u, slotH);
            // A reservation with either side at or below the tolerance is treated as none. A real
            // one is anchored to the slot's bottom-right corner.
            SheetRect? reserved = (resW > 1e-9 && resH > 1e-9)
                ? new SheetRect(slotW - resW, slotH - resH, slotW, slotH) : null;

            var blocked = new List<SheetRect>();
            // The same blocked list is applied to every sheet, so each sheet leaves the same
            // corners free.
            if (reserved is { } resSlot) blocked.Add(resSlot);

            // The colour-legend corner spot when a legend is requested: along the bottom edge of
            // the usable area, just left of the "chừa" spot when there is one.
            SheetRect? legendSpot = null;
            if (legend is ({ } legW, { } legH) && legW > 0 && legH > 0)
            {
                // With a "chừa" corner, the legend sits one x-gap to its left; otherwise it ends
                // at the slot's right edge.
                double rightX = reserved is { } r ? r.X0 - gx : slotW;
                // Max(0, …) keeps a legend wider or taller than the room from starting outside the
                // slot.
                legendSpot = new SheetRect(Math.Max(0, rightX - legW), Math.Max(0, slotH - legH),
                    rightX, slotH);
                // Only the reserving pass keeps the sections (and their gap) off the spot.
                if (reserveLegend)
                    blocked.Add(new SheetRect(legendSpot.Value.X0 - gx, legendSpot.Value.Y0 - gy,
                        legendSpot.Value.X1, legendSpot.Value.Y1));
            }

            var placed = new List<(int sheet, SheetRect cell)>();
            SheetRect? levelSpot = null;

            double offX = 0;
            bool byCol = false;
            int cols, rows;
            // Tight mode fills placed from Shelves, while the grid branch below builds it cell by
            // cell; both feed the same sheet and frame code after the branch.
            if (pack == SectionPack.Tight)
            {
                // Tight packing: each section gets a slot of exactly its own size on shelves
                // (rows, or columns in column order), so a short section no longer sits in the
                // row of the tallest one.
                placed = Shelves(sizes, slotW, slotH, blocked, gx, gy,
                    order == SectionOrder.Columns, columns, u, paper, scale, o);
                // Centring happens before the level spot is chosen, so TightLevel measures against
                // the shifted positions.
                Centre(placed, slotW, blocked);   // a short run sits central, not flush-left
                if (level is ({ } lw, { } lh))
                    levelSpot = TightLevel(placed, order == SectionOrder.Columns, lw, lh,
                        slotW, slotH, blocked, gx, gy);
                // Report the grid the shelves actually formed: the most sections on one shelf
                // and the most shelves on one sheet.
                bool byColT = order == SectionOrder.Columns;
                // Sections on one shelf share the same start along the stacking axis. Rounding
                // that start to 0.001 paper mm keeps floating noise from splitting one shelf into
                // two groups.
                var shelves = placed.GroupBy(p => (p.sheet,
                    Math.Round((byColT ? p.cell.X0 : p.cell.Y0) / u, 3))).ToList();
                int maxInShelf = shelves.Max(g => g.Count());
                int maxShelves = shelves.GroupBy(g => g.Key.sheet)
                    .Max(g => g.Count());
                // In column order the shelves are columns, so the shelf count per sheet becomes
                // the column count and the shelf length the row count.
                cols = byColT ? maxShelves : maxInShelf;
                rows = byColT ? maxInShelf : maxShelves;
            }
            else
            {
            // The extra gx allows for the last cell needing no trailing gap. Example: slot 190,
            // widest 60, gap 5 gives floor(195 / 65) = 3 columns.
            cols = (int)Math.Floor((slotW + gx + 1e-9) / cellW);
            rows = (int)Math.Floor((slotH + gy + 1e-9) / cellH);

            // An explicit count wider than the sheet fits is refused. A smaller one replaces the
            // computed count, so the grid wraps earlier.
            if (columns > cols)
                throw new ArgumentException(
                    $"Chọn {columns} cột nhưng khổ {paper} ở 1:{scale:0} chỉ vừa {cols} cột "
                    + $"(mặt cắt lớn nhất rộng {maxW / u:0} mm giấy) — bớt cột (số mặt cắt / hàng), đổi Ô xếp sang \"Ô sát theo từng mặt cắt\" "
                    + "(thẻ Kiểu trình bày), giảm khoảng hở, chọn khổ lớn hơn hoặc đổi hướng giấy.");
            if (columns > 0) cols = columns;   // the editor's column count — wraps the plan across

            // Centre the grid block horizontally so a partially filled LAST row leaves an equal
            // margin BOTH left and right of it — not the whole run crammed against the left edge.
            // Cells overlapping a blocked spot stay free.
            double blockW = cols * cellW - gx;        // grid width MINUS its trailing gap
            // Example: slot 190, three cells of 65 with gap 5 gives a block of 190, so offX = 0;
            // with two columns the block is 125 and offX = 32.5.
            offX = (slotW - blockW) / 2;              // local-x offset that centres the block
            // offX must be set before this, because CellAt reads it when testing cells against the
            // blocked spots.
            var occupied = new bool[rows, cols];
            for (int r = 0; r < rows; r++)
                for (int c = 0; c < cols; c++)
                    occupied[r, c] = blocked.Any(b => b.Overlaps(CellAt(r, c), 1e-9));
            // Every sheet shares the same blocked cells, so the free count is the capacity of each
            // sheet.
            int freeCells = cols * rows
                - occupied.Cast<bool>().Count(b => b);
            // No free cell means no sheet can take any section, so the whole plan is refused.
            if (freeCells < 1) throw ReserveError(o);
            // The sheet count is the section count divided by the free cells, rounded up. Example:
            // 7 sections and 3 free cells give 3 sheets; this sizes the spirit array's first
            // dimension.
            int perSheet = (sizes.Count + freeCells - 1) / freeCells;

            byCol = order == SectionOrder.Columns;   // column-major: fill column by column, top -> down
            // cell counts across all sheets, so cell / (rows × cols) gives the sheet and the
            // remainder gives the position within it.
            int cell = 0, lastCell = -1, lastSheet = 0;
            // Records which cells hold sections on each sheet, so the level search can skip them.
            var spirit = new bool[perSheet, rows, cols];
            int n = 0;
            while (n < sizes.Count)
            {
                int sheet = cell / (rows * cols);
                int lin = cell % (rows * cols);
                // Example with 2 rows and 3 columns at linear index 4: row order gives (1, 1) and
                // column order gives (0, 2).
                var (r, c) = Coord(lin);             // (row, col) from a linear fill index
                cell++;
                // The index still advances past a blocked cell, so later sections keep their order
                // and simply skip the cell.
                if (occupied[r, c]) continue;        // skip cells that overlap a blocked spot
                var rc = CellAt(r, c);
                // The section is centred in its cell; the cell pitch (incl. the per-section cell
                // gap) spaces them apart, so the gap is uniform whatever the section's size.
                placed.Add((sheet, SheetRect.At(rc.X0 + (cellW - gx - sizes[n].w) / 2, rc.Y0, sizes[n].w, sizes[n].h)));
                // Only x is centred within the cell width (cellW − gx); the section keeps the
                // cell's top edge.
                spirit[sheet, r, c] = true;
                // After the loop these hold the final section's position, which is where the level
                // search starts.
                lastCell = lin; lastSheet = sheet;
                n++;
            }

            // Self-leveller spot: the first cell after the run's last placed cell whose block of
            // cells covering the footprint is free on the last sheet — neither blocked nor taken
            // by a section.
            if (level is ({ } lw, { } lh))
            {
                // The level may span several cells. Example: width 70, gap 5, pitch 65 gives
                // ceil(75 / 65) = 2 cells across; the tolerance stops an exact fit from rounding
                // up to an extra cell.
                int de = Math.Max(1, (int)Math.Ceiling((lw + gx - 1e-9) / cellW));
                int dh = Math.Max(1, (int)Math.Ceiling((lh + gy - 1e-9) / cellH));
                // The search runs only forward from the last placed section, within the last
                // sheet, and stops at the first free block; it leaves levelSpot null when none is
                // found.
                for (int l = lastCell + 1; l < cols * rows && levelSpot == null; l++)
                {
                    var (r, c) = Coord(l);
                    // Blocks that would run past the grid's bottom or right edge are skipped
                    // rather than clipped.
                    if (r + dh > rows || c + de > cols) continue;
                    bool free = true;
                    for (int dr = 0; dr < dh && free; dr++)
                        for (int dc = 0; dc < de && free; dc++)
                            free = !occupied[r + dr, c + dc] && !spirit[lastSheet, r + dr, c + dc];
                    // The level sits at the block's top-left cell corner without centring, at its
                    // own size rather than the cell size.
                    if (free) levelSpot = SheetRect.At(CellAt(r, c).X0, CellAt(r, c).Y0, lw, lh);
                }
            }
            }

            // Both branches produce at least one placement, because sizes is non-empty, so Max is
            // safe and the last sheet index is count − 1.
            int count = placed.Max(p => p.sheet) + 1;
            int multi = count - 1;
            // Frames must exist before Global is called, since Global reads each sheet's usable
            // origin from them.
            var frames = Frames(o, scale, x0, y0, count);
            var slots = placed.Select(p =>
            {
                // Global adds the padding and title band to the local offsets and turns +y down
                // into decreasing model y.
                var (lx, ly) = Global(p.sheet, p.cell.X0, p.cell.Y0);
                return new SheetSlot(p.sheet, lx, ly);
            }).ToList();

            // Self-leveller spot, on the run's last sheet.
            (double lx, double ly)? levelLocal = levelSpot is { } ls ? Global(multi, ls.X0, ls.Y0) : null;
            // Every sheet gets its colour-legend spot, null where the sheet cannot host it.
            var legends = new List<(double lx, double ly)?>();
            // Without a usable legend the list stays empty rather than holding one null per sheet.
            if (legend is ({ } legW2, { } legH2) && legW2 > 0 && legH2 > 0)
                for (int s = 0; s < count; s++)
                {
                    var items = placed.Where(p => p.sheet == s).Select(p => p.cell).ToList();
                    // The level spot matters only on the last sheet, the only one that can hold
                    // it.
                    var spot = LegendSpot(items, s == multi ? levelSpot : null,
                        reserved, legendSpot, legW2, legH2, slotW, slotH, gx, gy) is { } f
                        ? Global(s, f.X0, f.Y0) : ((double lx, double ly)?)null;
                    legends.Add(spot);
                }
            // The run's label point sits at the first sheet's left edge, 10 paper mm below the
            // sheet frames.
            var title = (x0, y0 - hm - 10 * u);   // label 10 mm below the sheets
            return new SheetPlan(frames, slots, cols, rows, cellW, cellH, levelLocal, title, u)
            {
                Legends = legends,
                LegendReserved = reserveLegend,
            };

            // Cells are the pitch minus one gap in each direction. Column c starts at offX + c ×
            // cellW and row r at r × cellH, both local to the slot.
            SheetRect CellAt(int r, int c) => SheetRect.At(offX + c * cellW, r * cellH,
                cellW - gx, cellH - gy);
            (int r, int c) Coord(int cell) => byCol ? (cell % rows, cell / rows)
                : (cell / cols, cell % cols);
            (double x, double y) Global(int sheet, double lx, double ly) =>
                (frames[sheet].InX0 + pad + lx, frames[sheet].InY0 - titleH - pad - ly);
        }

        /// <summary>
        /// Shared by the grid and tight paths for the case where the reservations leave no room for
        /// even the first section.
        /// </summary>
        private static ArgumentException ReserveError(SectionSheetOptions o) =>
            new($"Chỗ chừa khung tên {o.ReserveW:0} × {o.ReserveH:0} mm chiếm hết tờ — giảm chỗ chừa hoặc chọn khổ lớn hơn.");

        /// <summary>
        /// Tight shelf packing: each section gets a slot of exactly its own width × height, so a
        /// short section no longer sits in the row of the run's tallest one. Shelves are rows (or
        /// columns in column order, where each shelf walks down instead); a shelf takes only what
        /// its free span allows, so the blocked corners stay clear. When a shelf no longer fits
        /// the sheet the run continues on the next sheet. An explicit column count fixes the
        /// sections per row (or the columns per sheet in column order) and is refused when a
        /// sheet cannot take it.
        /// </summary>
        private static List<(int sheet, SheetRect cell)> Shelves(
            IReadOnlyList<(double w, double h)> sizes, double useW, double useH,
            List<SheetRect> blocked, double gx, double gy, bool byCol, int columns,
            double u, string paper, double scale, SectionSheetOptions o)
        {
            // A runs along a shelf, B stacks the shelves; in column order the axes swap.
            double A = byCol ? useH : useW;                  // shelf-run axis
            // Rectangles and sizes are mapped into (run, stack) axes once, so the packing below is
            // written for rows only, and Shelf maps placements back.
            double B = byCol ? useW : useH;                  // shelf-stack depth
            double ga = byCol ? gy : gx;
            double gb = byCol ? gx : gy;
            // Each blocked rectangle becomes its start along the run plus its extent along the
            // stack.
            var bl = blocked.Select(b => byCol ? (s: b.Y0, p0: b.X0, p1: b.X1)
                : (s: b.X0, p0: b.Y0, p1: b.Y1)).ToList();
            (double a, double b) At(int i) => byCol ? (sizes[i].h, sizes[i].w) : (sizes[i].w, sizes[i].h);
            // Free run length for a shelf at offset s with the given depth: the nearest start of
            // any blocked rectangle overlapping that band, else the whole axis. Example: a
            // reservation from x 150 overlapping the band gives a span of 150.
            double Span(double s, double depth) => bl.Where(b => b.p0 < s + depth - 1e-9 && b.p1 > s + 1e-9)
                .Select(b => b.s).DefaultIfEmpty(A).Min();

            // An explicit count fixes sections per row in row order, or caps shelves per sheet in
            // column order; 0 means unconstrained.
            int perShelf = !byCol && columns > 0 ? columns : 0;
            int colCap = byCol && columns > 0 ? columns : 0;
            var placed = new List<(int sheet, SheetRect cell)>();
            int from = 0, sheet = 0, inSheet = 0;
            double shelfD = 0;   // the shelf's offset along the stack
            while (from < sizes.Count)
            {
                // The wrap is checked before a new shelf is built, so a sheet never holds more
                // than the explicit column count.
                if (colCap > 0 && inSheet == colCap)   // wrap to the next sheet
                    { sheet++; inSheet = 0; shelfD = 0; }
                int n = 0;
                double rowD = 0;
                if (perShelf > 0)
                {
                    n = Math.Min(perShelf, sizes.Count - from);
                    var (wr, hr) = Row(n);                      // the explicit row of cells
                    // An explicit row wider than the whole axis could never fit, even on an empty
                    // sheet, so it is refused outright.
                    if (wr > A + 1e-9)
                        throw new ArgumentException(
                            $"Chọn {columns} cột nhưng hàng mặt cắt thứ {from + 1} – {from + n} (ô sát) rộng {wr / u:0} mm giấy, khổ {paper} ở 1:{scale:0} "
                            + $"chỉ có {A / u:0} mm — bớt cột, giảm khoảng hở, chọn khổ lớn hơn hoặc đổi hướng giấy.");
                    // A row too deep for the remaining stack sets n = 0, which moves on to the
                    // next sheet below.
                    if (shelfD + hr > B + 1e-9) n = 0;         // the row is deeper than the sheet has left
                    while (n > 0)
                    {
                        // Trim the row to the shelf's free span.
                        (wr, hr) = Row(n);
                        // The row is shortened one section at a time until it fits the span left
                        // free by the blocked corners; the removed sections start the next shelf.
                        if (wr <= Span(shelfD, hr) + 1e-9) { rowD = hr; break; }
                        n--;
                    }
                    (double, double) Row(int m)
                    {
                        double wr2 = 0, hr2 = 0;
                        for (int k = 0; k < m; k++)
                        {
                            var (x, y) = At(from + k);
                            // Every section after the first adds one run gap before its own
                            // length.
                            wr2 += x + (k > 0 ? ga : 0);
                            hr2 = Math.Max(hr2, y);
                        }
                        return (wr2, hr2);
                    }
                }
                else
                {
                    double rowS = 0;
                    while (from + n < sizes.Count)
                    {
                        var (w, h) = At(from + n);
                        double d = Math.Max(rowD, h);
                        // The first section needs no leading gap, and each later one adds a gap to
                        // the running extent.
                        double need = n == 0 ? 0 : rowS + ga;   // cumulative extent + gap
                        // The shelf depth grows to the tallest section so far, and the span is
                        // rechecked with that depth, because a deeper shelf can reach a blocked
                        // corner lower down.
                        if (shelfD + d > B + 1e-9 || need + w > Span(shelfD, d) + 1e-9) break;
                        rowD = d;
                        rowS = need + w;
                        n++;
                    }
                }
                // n == 0 means the next section did not fit on the current shelf position.
                if (n == 0)
                {
                    // If nothing fits on a fresh sheet, nothing ever will, so it throws instead of
                    // looping through sheets forever.
                    if (inSheet == 0) throw ReserveError(o);
                    // In column order with an explicit cap, a sheet that fills before the cap is
                    // reached cannot honour the chosen column count.
                    if (colCap > 0 && shelfD + At(from).b > B + 1e-9)
                        throw new ArgumentException(
                            $"Chọn {columns} cột nhưng khổ {paper} ở 1:{scale:0} chỉ vừa {inSheet} cột (ô sát, theo cỡ từng mặt cắt) "
                            + "— bớt cột, giảm khoảng hở, chọn khổ lớn hơn hoặc đổi hướng giấy.");
                    sheet++; inSheet = 0; shelfD = 0;
                    continue;
                }
                // Place the shelf along the axis, each section at the shelf's edge — the stack
                // gap gb keeps the shelves apart.
                double p = 0;
                for (int k = 0; k < n; k++)
                {
                    var (wk, hk) = At(from + k);
                    placed.Add((sheet, Shelf(p, shelfD, wk, hk)));
                    // Sections sit flush at the shelf's near edge; shorter ones leave space only
                    // past their own depth.
                    p += wk + ga;
                }
                from += n;
                // The next shelf starts below the deepest section of this one plus the stack gap.
                shelfD += rowD + gb;
                inSheet++;

                // In column order the run axis is y, so x and y, and width and height, swap back.
                SheetRect Shelf(double sx, double sy, double w, double h) =>
                    byCol ? SheetRect.At(sy, sx, h, w) : SheetRect.At(sx, sy, w, h);
            }
            return placed;
        }

        /// <summary>
        /// Shifts the packed sections right by half the width left free, so a short run sits
        /// centred — but never so far that a section reaches a blocked spot lying to its right.
        /// </summary>
        private static void Centre(List<(int sheet, SheetRect cell)> placed, double useW,
            List<SheetRect> blocked)
        {
            // Half the free width to the right of the rightmost section across all sheets.
            // Example: useW 190 and rightmost edge 150 give a shift of 20.
            double a = (useW - placed.Max(p => p.cell.X1)) / 2;
            // The shift is capped by the distance from any section to a blocked spot on its right
            // that it overlaps vertically. Example: a section ending at 150 with a reservation
            // from 160 caps the shift at 10.
            foreach (var (sh, r) in placed)
                foreach (var blk in blocked.Where(b => b.Y0 < r.Y1 - 1e-9 && r.Y0 < b.Y1 - 1e-9
                    && b.X0 >= r.X1 - 1e-9))
                    a = Math.Min(a, blk.X0 - r.X1);
            // A zero or negative shift, such as a section already touching a blocked spot, leaves
            // positions unchanged.
            if (a <= 1e-9) return;
            for (int i = 0; i < placed.Count; i++)
                placed[i] = (placed[i].sheet, placed[i].cell.Shift(a));
        }

        /// <summary>
        /// Spirit-level spot for the tight mode: right of (row order) or below (column order)
        /// the run's last section on its sheet, otherwise past the sheet's whole block. Null
        /// when neither spot fits: the level is good-to-have, never a reason to throw.
        /// </summary>
        private static SheetRect? TightLevel(List<(int sheet, SheetRect cell)> placed,
            bool byCol, double lw, double lh, double useW, double useH,
            List<SheetRect> blocked, double gx, double gy)
        {
            // Only the last sheet can host the level, since the run ends there.
            int sheet = placed[placed.Count - 1].sheet;
            var on = placed.Where(p => p.sheet == sheet).Select(p => p.cell).ToList();
            var last = on[on.Count - 1];
            // Row order tries right of the last section, then under the sheet's whole block at its
            // left edge. Column order tries under the last section, then right of the whole block
            // at its top.
            foreach (var (cx, cy) in byCol
                ? new[] { (last.X0, last.Y1 + gy), (on.Max(r => r.X1) + gx, on.Min(r => r.Y0)) }
                : new[] { (last.X1 + gx, last.Y0), (on.Min(r => r.X0), on.Max(r => r.Y1) + gy) })
            {
                var spot = SheetRect.At(cx, cy, lw, lh);
                // A candidate must lie inside the slot, clear of every blocked spot, and at least
                // one gap away from every section on the sheet.
                if (spot.Inside(useW, useH, 1e-9)
                    && !blocked.Any(b => b.Overlaps(spot, 1e-9))
                    && !on.Any(it => it.Inflate(gx, gy).Overlaps(spot, 1e-9)))
                    return spot;
            }
            return null;
        }

        /// <summary>
        /// Spot for a sheet's colour legend in its usable local area (origin = top-left of the
        /// usable space below the title band, +x right, +y down): the bottom-left corner, the
        /// legend corner spot, beside/below the level's spot, otherwise beside/below one of the
        /// sheet's placed sections — clear of the reserved "chừa" corner and of the level's spot
        /// and every placed section inflated by the inter-section gap. Null when no spot fits.
        /// </summary>
        private static SheetRect? LegendSpot(List<SheetRect> items, SheetRect? level,
            SheetRect? titleBlock, SheetRect? legendSlot,
            double w, double h, double useW, double useH, double gx, double gy)
        {
            // Sections and the level are inflated by one gap, so the legend keeps the same spacing
            // as the sections keep from each other.
            var obstacles = items.Select(r => r.Inflate(gx, gy)).ToList();
            if (level is { } lv) obstacles.Add(lv.Inflate(gx, gy));
            // Candidates are tried in list order, and the first one that fits wins, so this fixed
            // order sets the preference.
            var corners = new List<(double x, double y)> { (0, useH - h) };   // bottom-left corner
            if (legendSlot is { } ls) corners.Add((ls.X1 - w, useH - h));     // the legend corner spot
            if (level is { } lv2) { corners.Add((lv2.X1 + gx, lv2.Y0)); corners.Add((lv2.X0, lv2.Y1 + gy)); }
            // Walking backwards puts the spots near the sheet's latest sections ahead of those
            // near earlier ones.
            for (int i = items.Count - 1; i >= 0; i--)          // last-placed sections first
            {
                corners.Add((items[i].X0, items[i].Y1 + gy));   // below a section
                corners.Add((items[i].X1 + gx, items[i].Y0));   // tiled beside one
            }
            foreach (var (x, y) in corners)
            {
                var c = SheetRect.At(x, y, w, h);
                if (!c.Inside(useW, useH, 1e-9)) continue;
                // The reserved corner is checked without inflation, so a legend may touch it but
                // not overlap it.
                if (titleBlock is { } tb && tb.Overlaps(c, 1e-9)) continue;
                if (!obstacles.Any(o => o.Overlaps(c, 1e-9))) return c;
            }
            return null;
        }

        /// <summary>
        /// Frame rectangles for each sheet of a run in model units (metres): the sheet's
        /// outline, its usable area and the title band. The sheets sit side by side from x0,
        /// <see cref="SheetGapMm"/> apart; the slots add another offset local to each usable area.
        /// </summary>
        public static List<SheetFrame> Frames(SectionSheetOptions o, double scale,
            double x0, double y0, int count)
        {
            double u = scale / 1000;
            // Frames repeats Plan's millimetre-to-metre conversion, so the two must use the same
            // margin, band and title sizes to line up.
            double gap = SheetGapMm * u;
            var (paperW, paperH) = o.PaperMm();
            double wm = (paperW - 2 * o.MarginMm) * u;
            double hm = (paperH - 2 * o.MarginMm) * u;
            double band = o.BandMm * u;
            double titleH = TitleMm * u;
            var frames = new List<SheetFrame>();
            for (int k = 0; k < count; k++)
            {
                // Sheets advance along +x by their width plus the gap and all share the top edge
                // y0.
                double sx = x0 + k * (wm + gap);
                // The usable area starts one band inside the top-left corner, and its top is y0 −
                // band because model y decreases downward. The last value is the y midway down the
                // title band.
                frames.Add(new SheetFrame(k, sx, y0, wm, hm, sx + band, y0 - band,
                    wm - 2 * band, hm - 2 * band, y0 - band - titleH / 2));
            }
            return frames;
        }

        /// <summary>Auto title line: "MẶT CẮT TÍNH KHỐI LƯỢNG - &lt;tên bộ mặt cắt&gt;".</summary>
        public static string Title(SectionSheetOptions o, string setName)
        {
            // A title that is blank or only spaces falls back to the automatic line, with the set
            // name upper-cased using invariant culture rules.
            return o.Title.Trim().Length > 0
                ? o.Title.Trim()
                : "MẶT CẮT TÍNH KHỐI LƯỢNG - " + setName.ToUpperInvariant();
        }
    }
}
