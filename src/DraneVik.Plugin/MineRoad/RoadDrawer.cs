/*
 * Turns a computed road result into drawing entities and table sheets in the open AutoCAD
 * document. Each public draw method locks the document, erases everything carrying the same
 * design-and-part tag, adds entities through one DrawHelper on the named layers below, commits,
 * and returns a count of items drawn, so drawing a part again replaces it. Plan sizes scale from
 * the plan text height Th, while the profile and cross-sections scale from their own style scales.
 * Cross-sections are paired with stakes by list index everywhere. The header and row builders
 * return plain string arrays, which Table passes to VolumeService.InsertTable.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using DraneVik.Plugin.Core;
using DraneVik.Plugin.Features.MineRoad.Logic;
using DraneVik.Plugin.Features.OpenPit;
using DraneVik.Plugin.Features.OpenPit.Logic;

namespace DraneVik.Plugin.Features.MineRoad;

#pragma warning disable SA1600
/// <summary>
/// Stateless: every method reads only its arguments, the style on the design and the active field
/// templates, so the draw methods can be called in any order.
/// </summary>
public static class RoadDrawer
{
    /// <summary>
    /// Layer names for the plan, profile and cross-section entities and for the tables; the draw
    /// methods refer to them only through these constants.
    /// </summary>
    public const string Tim = "VC-DM_TIM", Coc = "VC-DM_COC", Mep = "VC-DM_MEP", Taluy = "VC-DM_TALUY",
        Ranh = "VC-DM_RANH", Boat = "VC-DM_BOAT", Tn = "MC-DM_TN", Tk = "MC-DM_TK", Luoi = "MC-DM_LUOI",
        Chu = "MC-DM_CHU", Bang = "KL-DM_BANG";
    /// <summary>
    /// Layers for cut and fill hatching, pavement layer outlines and stripping lines in the
    /// cross-sections.
    /// </summary>
    public const string ToDao = "MC-TO_DAO", ToDap = "MC-TO_DAP", AoDuong = "MC-DM_AODUONG", Boc = "MC-DM_BOC";
    /// <summary>
    /// Appended to the curve element table note only when some curve has a transition (see
    /// CurveTables).
    /// </summary>
    public const string SpiralNote = "Chuyển tiếp clôtôit đối xứng (thông lệ thiết kế đường, chờ đối chiếu giáo"
        + " trình): A² = R·L; τ = L/2R; p = y(L) − R(1 − cos τ); k = x(L) − R·sin τ;"
        + " T = (R + p)·tg(α/2) + k; K = R(α − 2τ) + 2L; P = (R + p)·sec(α/2) − R; TĐ, TC là đầu /"
        + " cuối cung tròn, NĐ, NC là đầu / cuối đường cong.";
    /// <summary>
    /// Invariant culture keeps the decimal point as '.' in every number written, whatever the
    /// machine's regional settings are.
    /// </summary>
    private static readonly System.Globalization.CultureInfo Inv = System.Globalization.CultureInfo.InvariantCulture;
    /// <summary>
    /// Two fixed decimals, e.g. 3.14159 gives "3.14" and 7 gives "7.00"; this is the fallback
    /// format wherever a template row gives no decimal count.
    /// </summary>
    private static string F2(double v) => v.ToString("0.00", Inv);
    // Default row height as a multiple of the text height, for rows whose template leaves RowMm at 0;
    // a template row may override it in millimetres of the printed sheet.
    private static readonly Dictionary<string, double> DefaultRowH = new()
    {
        ["CAO_TK"] = 8, ["CAO_TN"] = 8, ["DAO_DAP"] = 7, ["DOC"] = 4, ["KC_LE"] = 3.5,
        ["KC_CONGDON"] = 7, ["TEN_COC"] = 6, ["LY_TRINH"] = 10, ["BINH_DO"] = 5,
        ["F_DAO"] = 7, ["F_DAP"] = 7,
    };

    /// <summary>
    /// Draws the plan: axis, curve chords and labels, stake ticks, template edges and side lines;
    /// returns the item count.
    /// </summary>
    public static int Plan(Document doc, RoadResult r)
    {
        // The tag names this design's plan part, and everything drawn below carries it so the
        // Clear on the next draw finds it.
        var d = r.Design; var al = r.Alignment; var tag = RoadService.Tag(d, "plan"); int n = 0;
        using (doc.LockDocument())
        {
            // Erasing the old plan before adding entities makes a redraw replace the previous one
            // instead of stacking on top of it.
            DrawHelper.Clear(doc.Database, tag);
            using var h = new DrawHelper(doc.Database, tag);
            // Th = TextMm × PlanScale / 1000, e.g. 2.5 mm at 1:1000 gives 2.5 drawing units; every
            // plan size below is a multiple of it.
            double th = Th(d);
            // Axis — one polyline, densified, keeping arcs.
            var pl = new Polyline(); int i = 0;
            // Each vertex carries its bulge, so curve segments stay true arcs in the single
            // polyline rather than being broken into chords.
            foreach (var (x, y, bul) in al.PlanVertices(1)) { pl.AddVertexAt(i++, new Point2d(x, y), bul, 0, 0); }
            h.Add(pl, Tim);
            n++;
            foreach (var cv in al.Curves)
            {
                // TD and TC are the curve's end stations and P its middle point; the three-point
                // polyline draws the two tangent legs meeting at the vertex.
                var td = al.At(cv.StationTd); var tc = al.At(cv.StationTc); var p = al.At(cv.StationP);
                h.Poly(new[] { (td.X, td.Y), (cv.X, cv.Y), (tc.X, tc.Y) }, Coc, false, 8);
                // Label on the vertex side of the curve, a few text heights from the vertex.
                double vx = cv.X - p.X, vy = cv.Y - p.Y, vm = Math.Sqrt(vx * vx + vy * vy);
                // When the middle point sits on the vertex the direction is undefined, so the
                // label falls back to straight up instead of dividing by zero.
                if (vm < 1e-9) { vx = 0; vy = 1; vm = 1; }
                // Label anchor lies two text heights beyond the vertex, away from the curve, e.g.
                // with th 2.5 and the vertex due north of P, 5 units north of it.
                double lx = cv.X + vx / vm * 2 * th, ly = cv.Y + vy / vm * 2 * th;
                // Left-aligned text when the label direction points right and right-aligned
                // otherwise, so the three lines always grow away from the curve.
                var hAlign = vx >= 0 ? TextHorizontalMode.TextLeft : TextHorizontalMode.TextRight;
                h.Text(cv.Name, lx, ly + 1.3 * th, th * 1.2, Coc, hAlign);
                h.Text("R = " + F2(cv.Radius) + (cv.HasSpiral ? "  L = " + F2(cv.Spiral) : ""), lx, ly, th, Coc, hAlign);
                h.Text("α = " + (cv.Left ? "trái" : "phải") + " " + Alignment.Dms(Math.Abs(cv.AlphaDeg)), lx, ly - 1.3 * th, th, Coc, hAlign);
                // Four items per curve: the tangent polyline and three text lines.
                n += 4;
            }
            foreach (var s in r.Stakes)
            {
                var sp = al.At(s.Station);
                // (sin h, −cos h) is perpendicular to the heading vector (cos h, sin h); the tick
                // runs along it across the axis.
                double nx = Math.Sin(sp.Heading), ny = -Math.Cos(sp.Heading);   // unit normal of heading
                // Main stakes get a longer tick and larger text than the others.
                double half = s.Main ? 1.5 * th : 0.8 * th;
                h.Poly(new[] { (sp.X - nx * half, sp.Y - ny * half), (sp.X + nx * half, sp.Y + ny * half) }, Coc);
                double ang = Math.Atan2(ny, nx);
                // A normal pointing into the left half-plane would give upside-down text; it is
                // turned by π and right-aligned so it reads upright and still starts at the tick
                // end.
                bool flip = ang is > Math.PI / 2 or < -Math.PI / 2;       // keep text the right way up
                double tx = sp.X + nx * (half + 0.4 * th), ty = sp.Y + ny * (half + 0.4 * th);
                h.Text(s.Name, tx, ty, s.Main ? th : 0.8 * th, Coc,
                    flip ? TextHorizontalMode.TextRight : TextHorizontalMode.TextLeft, TextVerticalMode.TextVerticalMid,
                    flip ? ang + Math.PI : ang);
                n += 2;
            }
            // Template edges along the alignment.
            var stations = al.Samples(al.StartStation, al.EndStation, Math.Max(1, th)).ToList();
            // Stake stations are added so the edge lines have a vertex exactly at every
            // cross-section.
            stations = stations.Concat(r.Stakes.Select(s => s.Station)).ToList();
            for (int k = 0; k < al.Curves.Count && k < r.CurveParams.Count; k++)
            {
                // The second CurveParams value is the length shown as the "L nối" column; marks
                // half of it either side of TD and TC give the edges a vertex where the template
                // starts and ends changing around each curve.
                double l = r.CurveParams[k].Item2;
                double[] marks = { al.Curves[k].StationTd - l / 2, al.Curves[k].StationTd + l / 2,
                    al.Curves[k].StationTc - l / 2, al.Curves[k].StationTc + l / 2 };
                // Marks outside the alignment are dropped, since the edges must not run past the
                // ends.
                foreach (var m in marks) if (m > al.StartStation && m < al.EndStation) stations.Add(m);
            }
            // Distinct then sorted: the samples, stakes and marks overlap, and Offset needs
            // stations in order for a clean polyline.
            stations = stations.Distinct().OrderBy(x => x).ToList();
            // EdgeOffsets is evaluated with the road state at each station, so widening or other
            // changes along the curve bend the edge lines.
            var offs = stations.Select(s => (s, CrossSection.EdgeOffsets(d.Template, r.StateAt(s)))).ToList();
            // The first and third edge offsets are negated and the others taken as they are,
            // giving four edge lines, each drawn as one polyline along all the stations.
            foreach (Func<(double, double, double, double), double> f in new Func<(double, double, double, double), double>[]
                { e => -e.Item1, e => e.Item3, e => -e.Item2, e => e.Item4 })
            {
                h.Poly(offs.Select(e => al.Offset(e.s, f(e.Item2))), Mep);
                n++;
            }
            // Both sides share the same station pairing and gap rules; only the side picked from
            // each section differs.
            n += SideLines(h, r, th, left: true) + SideLines(h, r, th, left: false);
            h.Commit();
            return n;
        }
    }

    // Side slopes, ditches and berm seams of one side, drawn in plan between the cross-sections.
    private static int SideLines(DrawHelper h, RoadResult r, double th, bool left)
    {
        var a = r.Alignment;
        static bool Open(CrossResult x, bool l) { var s = l ? x.Left : x.Right; return s != null && s.Kind != SideKind.None && s.Points.Count > 0; }
        static CrossSide Side(CrossResult x, bool l) => l ? x.Left : x.Right;
        // Zip pairs the n-th section with the n-th stake's station and stops at the shorter list;
        // sides with no kind or no points are left out before any line is drawn.
        var pts = r.Sections.Zip(r.Stakes, (x, s) => (x, s.Station))
            .Where(t => Open(t.x, left)).ToList();
        int n = 0;
        // Catch-point line: closed sides contribute their catch offset, open ones a null that ends
        // the current run.
        n += Runs(h, pts.Select(t => (t.Station,
            Side(t.x, left).Closed ? Side(t.x, left).Catch : (double?)null)).ToList(), a, Taluy);

        // Tick spacing along the slope, never under 0.5 m; e.g. th 2.5 gives 3.75.
        double gap = Math.Max(0.5, 1.5 * th);
        for (int i = 0; i + 1 < pts.Count; i++)
        {
            var x = pts[i].x; var st = pts[i].Station; var nx = pts[i + 1].x; var nst = pts[i + 1].Station;
            var A = Side(x, left); var B = Side(nx, left);
            // Ticks only between two consecutive closed sides of the same kind, since
            // interpolating a cut slope into a fill slope would be meaningless.
            if (A.Kind != B.Kind || !A.Closed || !B.Closed) continue;
            // E.g. sections 20 m apart with gap 3.75 give ceil(5.33) = 6 ticks at t = 0, 1/6 …
            // 5/6; t = 1 is left to the next pair so no tick is drawn twice.
            int steps = Math.Max(1, (int)Math.Ceiling((nst - st) / gap));
            for (int k = 0; k < steps; k++)
            {
                double t = k / (double)steps;
                double s = st + t * (nst - st);
                // Slope start and catch are interpolated linearly between the two sections at the
                // same t as the station.
                double sS = A.SlopeStart + t * (B.SlopeStart - A.SlopeStart);   // slope foot
                double sC = A.Catch + t * (B.Catch - A.Catch);                  // catch point
                // Slopes under 0.2 m wide are skipped, as a tick there would be too short to read.
                if (Math.Abs(sC - sS) < 0.2) continue;
                // In cut the tick starts at the catch point and runs toward the slope start; in
                // fill it starts at the slope start and runs toward the catch point.
                double inner = A.Kind == SideKind.Cut ? sC : sS;
                double outer = A.Kind == SideKind.Cut ? sS : sC;
                // The signed length makes the tick point toward the outer end whichever side is
                // greater; even ticks are full width and odd ones half, e.g. k = 0 full, k = 1
                // half.
                double len = (k % 2 == 0 ? 1.0 : 0.5) * (outer - inner);        // long and short ticks in turn
                h.Poly(new[] { a.Offset(s, inner), a.Offset(s, inner + len) }, Taluy);
                n++;
            }
        }

        // Inner and outer ditch lines each become their own runs; a section without that ditch
        // breaks the line.
        foreach (Func<CrossSide, double?> f in new Func<CrossSide, double?>[] { x => x.DitchIn, x => x.DitchOut })
        {
            n += Runs(h, pts.Select(t => (t.Station, f(Side(t.x, left)))).ToList(), a, Ranh);
        }

        // Berm seams — points 1 to 3 of a four-point berm.
        for (int seam = 1; seam <= 3; seam++)
            n += Runs(h, pts.Select(t => (t.Station,
                Side(t.x, left).Berm.Count == 4 ? Side(t.x, left).Berm[seam].O : (double?)null)).ToList(), a, Boat);
        // Sum of the catch runs, slope ticks, ditch runs and berm seam runs drawn for this side.
        return n;
    }

    // Emits one polyline per run of present offsets along the alignment.
    private static int Runs(DrawHelper h, List<(double off, double? catchOff)> pts, Alignment al, string layer)
    {
        int n = 0;
        var run = new List<(double, double)>();
        // Runs of fewer than two points are dropped, e.g. offsets 1, 2, null, 3 give one two-point
        // polyline and nothing for the lone 3.
        void Flush() { if (run.Count >= 2) { h.Poly(run, layer); n++; } run.Clear(); }
        foreach (var (off, offVal) in pts)
            if (offVal is { } o) run.Add(al.Offset(off, o));
            else Flush();
        // The last run is flushed after the loop, since no null follows it.
        Flush();
        return n;
    }

    // Rows of the longitudinal profile table from the active "dmdoc" template; the cut and fill area
    // rows only when there are cross-sections. Sizes are millimetres of the printed sheet.
    private static List<Row> ProfileRows(RoadResult r, double th)
    {
        // Marks which fields have data, so FieldTable.Columns can pick the template rows that
        // apply.
        var fd = new FieldData().Has("CAO_TK", "CAO_TN", "DAO_DAP", "DOC", "KC_LE", "KC_CONGDON",
            "TEN_COC", "LY_TRINH", "BINH_DO");
        if (r.Sections.Count > 0) fd.Has("F_DAO", "F_DAP");
        // Converts sheet millimetres to drawing units at the profile's horizontal scale, e.g.
        // ProfileH 1000 turns a 10 mm row into 10 units.
        double mm = r.Design.Style.ProfileH / 1000.0;
        // Row heights come from the template in millimetres, otherwise from DefaultRowH times th;
        // text height likewise from TextMm or th; a colour of 0 or below becomes null; the decimal
        // count is passed through, negative meaning the two-decimal fallback.
        return FieldTable.Columns(FieldTemplateStore.Active("dmdoc"), FieldCatalogs.RoadProfileTable, fd)
            .Select(c => new Row(c.Def.Code, c.Header,
                c.Item.RowMm > 0 ? c.Item.RowMm * mm : DefaultRowH[c.Def.Code] * th,
                c.Item.TextMm > 0 ? c.Item.TextMm * mm : th,
                c.Item.Color > 0 ? c.Item.Color : (short?)null,
                c.Item.Decimals)).ToList();
    }

    /// <summary>
    /// One data-table row of the profile: field code, title, height and text height in drawing
    /// units, optional colour, and decimal count.
    /// </summary>
    private sealed record Row(string Code, string Label, double Height, double Text, short? Color, int Decimals);

    /// <summary>
    /// Draws the long profile with its grid, ground and design lines, vertical curve notes and the
    /// data table below, all placed from `at` as the datum corner; returns the item count.
    /// </summary>
    public static int Profile(Document doc, RoadResult r, Point3d at)
    {
        var d = r.Design; var al = r.Alignment; var vert = r.Vertical;
        var tag = RoadService.Tag(d, "profile");
        using (doc.LockDocument())
        {
            DrawHelper.Clear(doc.Database, tag);
            using var h = new DrawHelper(doc.Database, tag);
            // Text height on the profile sheet and the vertical exaggeration.
            double th = d.Style.TextMm * d.Style.ProfileH / 1000.0;
            // Vertical exaggeration, e.g. 1:1000 horizontal and 1:100 vertical give k = 10, so one
            // metre of height spans ten drawing units.
            double k = d.Style.ProfileH / d.Style.ProfileV;
            double s0 = al.StartStation, s1 = al.EndStation;
            double x0 = at.X, y0 = at.Y;
            int n = 0;

            // Ground profile: every ground part clipped to the alignment, drawn per part.
            var ground = r.GroundLong.Parts.Select(p => p.Where(q => q.S >= s0 - 1e-6 && q.S <= s1 + 1e-6).ToList()).Where(p => p.Count >= 2).ToList();

            // Design stations: ends, grade breaks and every metre through vertical curves.
            var levels = new List<double> { s0, s1 };
            // Only grade breaks strictly inside the alignment, since the two ends are already in
            // the list.
            levels.AddRange(vert.Pvis.Select(p => p.Station).Where(s => s > s0 && s < s1));
            foreach (var cv in vert.Curves)
                for (double s = Math.Max(s0, cv.Start); s <= Math.Min(s1, cv.End); s++) levels.Add(s);
            levels = levels.Distinct().OrderBy(x => x).ToList();
            // The elevation range covers both ground and design, so neither line leaves the grid.
            double zMin = ground.SelectMany(p => p.Select(q => q.Z)).Concat(levels.Select(vert.Elevation)).Min();
            double zMax = ground.SelectMany(p => p.Select(q => q.Z)).Concat(levels.Select(vert.Elevation)).Max();
            // Grid step: at least three text heights on the sheet and at most 40 lines.
            double zStep = new[] { 0.5, 1, 2, 5, 10, 20, 50, 100 }.FirstOrDefault(s => s * k >= 3 * th && (zMax - zMin) / s <= 40);
            // When no listed step fits, the step is rounded up from both limits; FirstOrDefault
            // returns 0 in that case, which is what the test sees.
            if (zStep <= 0) zStep = Math.Max(Math.Ceiling(3 * th / k), Math.Ceiling((zMax - zMin) / 40));
            if (zStep <= 0) zStep = 1;                      // all profile levels coincide — avoid a zero-step loop
            // The grid starts at least one step below the lowest level, e.g. zMin 101.3 with step
            // 1 gives floor(100.3) = 100, and zTop likewise lies at least one step above the
            // highest.
            double zBase = Math.Floor((zMin - zStep) / zStep) * zStep;
            double zTop = Math.Ceiling((zMax + zStep) / zStep) * zStep;
            // Stations map one to one from x0, while heights are exaggerated by k above zBase,
            // which sits on y0.
            double X(double s) => x0 + (s - s0);
            double Y(double z) => y0 + (z - zBase) * k;
            // Records the frame origin, datum, exaggeration and station and height limits on the
            // design under "profileFrame".
            d.Placed["profileFrame"] = new ProfileFrame(x0, y0, zBase, k, s0, s1, zTop).ToArray();
            // Horizontal grid lines + height values on the left edge.
            double labelCol = 34 * th;
            // The small tolerance keeps the top line when repeated addition of the step lands just
            // above zTop.
            for (double z = zBase; z <= zTop + 1e-6; z += zStep)
            {
                h.Poly(new[] { (x0, Y(z)), (X(s1), Y(z)) }, Luoi, false, 9);
                h.Text(z.ToString("0.##", Inv), x0 - 0.5 * th, Y(z), th, Chu, TextHorizontalMode.TextRight, TextVerticalMode.TextVerticalMid);
                n += 2;
            }
            // Vertical line at the left edge of the chart.
            h.Poly(new[] { (x0, y0), (x0, Y(zTop)) }, Luoi);
            // Datum, title and scales.
            h.Text("MSS " + zBase.ToString("0.00", Inv), x0 - labelCol, y0 + 0.5 * th, th, Chu);
            h.Text("TRẮC DỌC " + d.Name.ToUpperInvariant(), x0 + (s1 - s0) / 2, Y(zTop) + 3 * th, 2 * th, Chu, TextHorizontalMode.TextMid);
            h.Text($"Tỷ lệ ngang 1:{d.Style.ProfileH:0}, đứng 1:{d.Style.ProfileV:0}", x0 + (s1 - s0) / 2, Y(zTop) + 1.2 * th, th, Chu, TextHorizontalMode.TextMid);
            n += 4;

            foreach (var p in ground)
            {
                h.Poly(p.Select(q => (X(q.S), Y(q.Z))), Tn);
                n++;
            }
            // Design grade line, densified through the vertical curves.
            h.Poly(levels.Select(s => (X(s), Y(vert.Elevation(s)))), Tk);
            n++;
            // Stake lines from the datum up to the higher of design and ground.
            foreach (var s in r.Stakes)
            {
                // The stake line reaches the higher of design and ground, or the design level when
                // there is no ground at that station.
                double zS = vert.Elevation(s.Station), zN = r.Ground(s.Station) is double g ? Math.Max(zS, g) : vert.Elevation(s.Station);
                h.Poly(new[] { (X(s.Station), y0), (X(s.Station), Y(zN)) }, Luoi, false, 8);
                n++;
            }

            // Vertical curves: a short stub plus T and P.
            foreach (var cv in vert.Curves)
            {
                // The stub and the two text lines rise from the curve's station and level, with
                // text offset right of the stub.
                double x = X(cv.Station), z = Y(cv.Elevation);
                h.Poly(new[] { (x, z), (x, z + 6 * th) }, Tk);
                h.Text($"{(cv.Crest ? "Cong lồi" : "Cong lõm")} R = {cv.Radius:0}", x + 0.3 * th, z + 5 * th, th, Chu);
                h.Text("T = " + F2(cv.T) + "  P = " + F2(cv.P), x + 0.3 * th, z + 3.6 * th, th, Chu);
                n += 3;
            }

            // Data table under the chart.
            var rows = ProfileRows(r, th);

            // Total table height is the sum of row heights; the frame is drawn first, then each
            // row's title and bottom line.
            double tableH = rows.Sum(x => x.Height);
            // The table starts labelCol left of the chart, leaving that band for row titles; `ty`
            // walks down row by row.
            double tx = x0 - labelCol, tR = X(s1), ty = y0;
            var tops = new List<double>();
            var rowAt = new Dictionary<string, int>(StringComparer.Ordinal);
            h.Poly(new[] { (tx, y0), (tR, y0), (tR, y0 - tableH), (tx, y0 - tableH) }, Luoi, true);
            foreach (var row in rows)
            {
                // Maps a field code to its first row; if a template repeats a code, only the first
                // row gets cell text.
                if (!rowAt.ContainsKey(row.Code)) rowAt[row.Code] = tops.Count;
                tops.Add(ty);
                h.Text(row.Label, tx + 0.5 * th, ty - row.Height / 2, row.Text, Chu, TextHorizontalMode.TextLeft,
                    TextVerticalMode.TextVerticalMid, 0, row.Color);
                ty -= row.Height;
                h.Poly(new[] { (tx, ty), (tR, ty) }, Luoi);
                n += 2;
            }
            // Divider between the row titles and the data.
            h.Poly(new[] { (x0, y0), (x0, y0 - tableH) }, Luoi);

            // Writes one cell rotated a quarter turn, centred in its row at the given x; codes
            // absent from the template are silently skipped.
            void CellText(string code, double x, string s)
            {
                if (!rowAt.TryGetValue(code, out int i)) return;
                var row = rows[i];
                h.Text(s, x, tops[i] - row.Height / 2, row.Text, Chu, TextHorizontalMode.TextMid,
                    TextVerticalMode.TextVerticalMid, Math.PI / 2, row.Color);
                n++;
            }
            // Uses the row's own decimal count when it is zero or more, e.g. 3 gives "0.000" and 0
            // gives "0"; otherwise two decimals.
            string Num(string code, double v) => rowAt.TryGetValue(code, out int i) && rows[i].Decimals >= 0
                ? v.ToString(rows[i].Decimals > 0 ? "0." + new string('0', rows[i].Decimals) : "0", Inv) : F2(v);
            string Sto(double st) => Stationing.Format(st, 2);
            // Three-section format: explicit plus, a literal minus sign, and an unsigned zero,
            // e.g. with two decimals 2.2 prints "+2.20" and −0.45 prints "−0.45".
            string Sgn(string code) => rowAt.TryGetValue(code, out int i) && rows[i].Decimals >= 0
                ? "+0" + (rows[i].Decimals > 0 ? "." + new string('0', rows[i].Decimals) : "") + ";−0"
                  + (rows[i].Decimals > 0 ? "." + new string('0', rows[i].Decimals) : "") + ";0"
                : "+0.00;−0.00;0.00";
            for (int i = 0; i < r.Stakes.Count; i++)
            {
                var s = r.Stakes[i]; double sX = X(s.Station);
                // Design level comes from the grade line and vertical curves; ground may be
                // missing, in which case its cells stay empty.
                double zS = vert.Elevation(s.Station); double? gn = r.Ground(s.Station);
                CellText("CAO_TK", sX, Num("CAO_TK", zS));
                // Difference is ground minus design, so cut is positive, e.g. ground 105.2 over
                // design 103.0 gives "+2.20".
                if (gn != null) { CellText("CAO_TN", sX, Num("CAO_TN", gn.Value)); CellText("DAO_DAP", sX, (gn.Value - zS).ToString(Sgn("DAO_DAP"), Inv)); }
                // Cumulative distance is measured from the alignment start, not from the first
                // stake.
                CellText("KC_CONGDON", sX, Num("KC_CONGDON", s.Station - s0));
                CellText("TEN_COC", sX, s.Name);
                CellText("LY_TRINH", sX, Sto(s.Station));
                // Areas are written only for stakes that have a cross-section at the same index.
                if (i < r.Sections.Count) { CellText("F_DAO", sX, Num("F_DAO", r.Sections[i].Cut)); CellText("F_DAP", sX, Num("F_DAP", r.Sections[i].Fill)); }
                if (rowAt.TryGetValue("KC_LE", out int krow))
                {
                    // A tick marks each stake inside the spacing row; the spacing to the previous
                    // stake is written centred between the two ticks.
                    h.Poly(new[] { (sX, tops[krow]), (sX, tops[krow] - rows[krow].Height) }, Luoi, false, 8);
                    n++;
                    if (i > 0)
                    {
                        double prevX = X(r.Stakes[i - 1].Station);
                        h.Text(Num("KC_LE", s.Station - r.Stakes[i - 1].Station), (prevX + sX) / 2, tops[krow] - rows[krow].Height / 2,
                            0.8 * rows[krow].Text, Chu, TextHorizontalMode.TextMid, TextVerticalMode.TextVerticalMid, 0, rows[krow].Color);
                        n++;
                    }
                }
            }
            // Gradient row: one sloped line per grade segment, with its percentage above and its length below.
            if (rowAt.TryGetValue("DOC", out int drow))
            {
                for (int pi = 0; pi + 1 < vert.Pvis.Count; pi++)
                {
                    // Each grade segment lies between two consecutive PVIs, clipped to the
                    // alignment; segments shorter than 1e-6 after clipping are skipped.
                    double a = Math.Max(s0, vert.Pvis[pi].Station), b = Math.Min(s1, vert.Pvis[pi + 1].Station);
                    if (b - a < 1e-6) continue;
                    // Grades are fractions, so −0.035 becomes −3.5 %.
                    double g = vert.Grades[pi] * 100, topY = tops[drow], botY = topY - rows[drow].Height, tT = rows[drow].Text;
                    // The diagonal rises left to right for a non-negative grade and falls
                    // otherwise, so the sign is read from the line; the text shows only the size.
                    h.Poly(new[] { (X(a), topY), (X(a), botY) }, Luoi); h.Poly(g >= 0 ? new[] { (X(a), botY), (X(b), topY) } : new[] { (X(a), topY), (X(b), botY) }, Luoi, false, 8);
                    // E.g. g = −3.5 with the default decimals prints "3.50%".
                    h.Text(rows[drow].Decimals < 0 ? $"{Math.Abs(g):0.00}%" : Math.Abs(g).ToString(rows[drow].Decimals > 0 ? "0." + new string('0', rows[drow].Decimals) : "0", Inv) + "%", (X(a) + X(b)) / 2, topY - 0.3 * th,
                        0.9 * tT, Chu, TextHorizontalMode.TextMid, TextVerticalMode.TextTop, 0, rows[drow].Color);
                    h.Text("L = " + F2(b - a), (X(a) + X(b)) / 2, botY + 0.3 * th, 0.9 * tT,
                        Chu, TextHorizontalMode.TextMid, TextVerticalMode.TextBottom, 0, rows[drow].Color);
                    n += 4;
                }
            }
            // Plan row: a step at each horizontal curve, up for left curves and down for right ones,
            // labelled with the curve's name and radius.
            if (rowAt.TryGetValue("BINH_DO", out int crow))
            {
                // The row's middle line is the base of the step line; each curve lifts it 1.5 th
                // for a left curve and lowers it for a right one between TD and TC.
                double ctp = tops[crow] - rows[crow].Height / 2, cT = rows[crow].Text;
                var zig = new List<(double, double)> { (X(s0), ctp) };
                foreach (var cv in r.Alignment.Curves)
                {
                    double dir = cv.Left ? 1 : -1, off = dir * 1.5 * th;
                    zig.Add((X(cv.StationTd), ctp)); zig.Add((X(cv.StationTd), ctp + off)); zig.Add((X(cv.StationTc), ctp + off)); zig.Add((X(cv.StationTc), ctp));
                    // The label sits just outside the step, above it for left curves and below for
                    // right ones.
                    h.Text($"{cv.Name} R = {cv.Radius:0.##}", (X(cv.StationTd) + X(cv.StationTc)) / 2, ctp + off + (cv.Left ? 0.3 : -0.3) * th, 0.8 * cT, Chu, TextHorizontalMode.TextMid, cv.Left ? TextVerticalMode.TextBottom : TextVerticalMode.TextTop, 0, rows[crow].Color);
                    n++;
                }
                // The line runs from the alignment start to its end, so straights show as flat
                // stretches.
                zig.Add((X(s1), ctp));
                h.Poly(zig, Luoi);
                n++;
            }
            h.Commit();
            return n;
        }
    }

    /// <summary>
    /// Draws every cross-section on a grid of uniform cells starting at `at` and going down, each
    /// with its datum, axis, hatching, lines and text block; returns the item count.
    /// </summary>
    public static int Cross(Document doc, RoadResult r, Point3d at)
    {
        var d = r.Design;
        var tag = RoadService.Tag(d, "cross");
        using (doc.LockDocument())
        {
            DrawHelper.Clear(doc.Database, tag);
            using var h = new DrawHelper(doc.Database, tag);
            // Text height at the cross-section scale; cross-sections are drawn 1:1 in both
            // directions, with no exaggeration.
            double th = d.Style.TextMm * d.Style.CrossScale / 1000.0;
            int colsMax = Math.Max(1, d.Style.CrossColumns);
            var frames = new List<(double lo, double hi, double zBase, double zTop)>();
            foreach (var x in r.Sections)
            {
                // The chart spans the design line widened to at least the lane half-width on each
                // side, plus 5 m of margin; it needs a non-empty design line.
                double lo = Math.Min(x.Design[0].O, -d.Template.Lane) - 5, hi = Math.Max(x.Design[^1].O, d.Template.Lane) + 5;
                var zs = x.Ground.Parts.SelectMany(p => p).Where(p => p.S >= lo && p.S <= hi).Select(p => p.Z)
                    .Concat(x.Design.Select(p => p.Z))
                    .Concat(x.Left.Berm.Concat(x.Right.Berm).Select(p => p.Z)).ToList();
                // The datum is the floor of the lowest level less one metre, and the top one metre
                // above the highest.
                frames.Add((lo, hi, Math.Floor(zs.Min() - 1), zs.Max() + 1));
            }
            var labelRows = CrossLines(d, th);
            // Room under each chart for the text lines.
            double labelHeader = Math.Max(6 * th, 1.4 * th + labelRows.Skip(1).Sum(l => l.Gap) + (labelRows.Count > 0 ? labelRows[^1].Text : 0));
            // Every cell gets the widest chart width and the tallest chart height, so sections
            // line up in columns and rows.
            double colW = frames.Max(f => f.hi - f.lo) + 6 * th, rowH = frames.Max(f => f.zTop - f.zBase) + 3 * th + labelHeader;
            int n = 0;
            for (int idx = 0; idx < r.Sections.Count; idx++)
            {
                var f = frames[idx]; var x = r.Sections[idx];
                // Index fills columns left to right, then rows downward, e.g. 3 columns and idx 4
                // give column 1, row 1; the datum sits labelHeader above the cell bottom.
                double cx = at.X + (idx % colsMax) * colW + colW / 2, datumY = at.Y - (idx / colsMax) * rowH - rowH + labelHeader;
                double X(double o) => cx + o;
                double Y(double z) => datumY + (z - f.zBase);
                // Datum line and its level.
                h.Poly(new[] { (X(f.lo), datumY), (X(f.hi), datumY) }, Luoi);
                h.Text("MSS " + f.zBase.ToString("0.00", Inv), X(f.lo), datumY + 0.3 * th, 0.8 * th, Chu);
                // Axis from the datum to the top of the chart.
                h.Poly(new[] { (cx, datumY), (cx, Y(f.zTop)) }, Coc, false, 8);
                // Cut and fill hatching, then the ground, the design line, the pavement and the berms.
                if (d.Style.HatchCross)
                {
                    // A hatch counts only when the helper returns one.
                    foreach (var g in x.CutPolygons) if (h.Hatch(g.Select(p => (X(p.S), Y(p.Z))).ToList(), ToDao, "ANSI31", th / 3) != null) n++;
                    foreach (var g in x.FillPolygons) if (h.Hatch(g.Select(p => (X(p.S), Y(p.Z))).ToList(), ToDap, "ANSI31", th / 3) != null) n++;
                }
                foreach (var g in x.Ground.Parts)
                {
                    var pts = g.Where(p => p.S >= f.lo && p.S <= f.hi).Select(p => (X(p.S), Y(p.Z))).ToList();
                    if (pts.Count >= 2) { h.Poly(pts, Tn); n++; }
                }
                h.Poly(x.Design.Select(p => (X(p.O), Y(p.Z))), Tk);
                // The pavement note goes 5.8 th below the datum, under the text lines.
                n += PavementLines(h, d, x, X, Y, cx, datumY - 5.8 * th, th);
                foreach (var bm in new[] { x.Left.Berm, x.Right.Berm })
                    if (bm.Count == 4) { h.Poly(bm.Select(p => (X(p.O), Y(p.Z))), Boat, true); n++; }
                // Text lines under the datum.
                var s = r.Stakes[idx];
                double laneY = datumY - 1.4 * th;
                for (int li = 0; li < labelRows.Count; li++)
                {
                    var line = labelRows[li];
                    // The gap is applied even when the previous line was empty, so line positions
                    // do not depend on the data.
                    if (li > 0) laneY -= line.Gap;   // gap below the line above
                    string cell = CrossText(line, x, s);
                    if (cell.Length > 0)
                    {
                        h.Text(cell, cx, laneY, line.Text, Chu, TextHorizontalMode.TextMid, TextVerticalMode.TextBase, 0, line.Color);
                        n++;
                    }
                }
                // Datum line, datum text, axis and design line.
                n += 4;
            }
            h.Commit();
            return n;
        }
    }

    // Pavement layer outlines, stripping lines and the area note of one cross-section; returns the
    // item count drawn.
    private static int PavementLines(DrawHelper h, RoadDesign d, CrossResult x, Func<double, double> px,
        Func<double, double> py, double cx, double ty, double th)
    {
        int n = 0;
        for (int i = 0; i < x.LayerPolygons.Count; i++)
            if (x.LayerPolygons[i].Count >= 3)
            {
                // Closed outlines of layers with at least three points, colour 5 and 4 in turn by
                // layer index.
                h.Poly(x.LayerPolygons[i].Select(p => (px(p.O), py(p.Z))), AoDuong, true,
                    (short)(i % 2 == 0 ? 5 : 4));
                n++;
            }
        foreach (var line in x.StripLines)
        {
            h.Poly(line.Select(p => (px(p.O), py(p.Z))), Boc);
            n++;
        }
        var parts = new List<string>();
        if (x.Strip > 0) parts.Add("F bóc " + F2(x.Strip) + " m²");
        // Layer areas pair with template pavement layers by index, limited by the shorter list;
        // only positive areas are listed.
        for (int i = 0; i < x.Layers.Length && i < d.Template.Pavement.Count; i++)
            if (x.Layers[i] > 0) parts.Add("F " + d.Template.Pavement[i].Name + " " + F2(x.Layers[i]));
        if (parts.Count > 0)
        {
            h.Text(string.Join("   ", parts), cx, ty, th, Chu, TextHorizontalMode.TextMid);
            n++;
        }
        return n;
    }

    /// <summary>
    /// One text line under a cross-section: field code, label, text height and gap in drawing
    /// units, optional colour, and decimal count.
    /// </summary>
    private sealed record CrossLine(string Code, string Label, double Text, double Gap, short? Color, int Decimals);

    // Text lines under each cross-section from the active "dmngang" template; text height and line gap
    // in millimetres of the printed sheet.
    private static List<CrossLine> CrossLines(RoadDesign d, double th)
    {
        // Sheet millimetres to drawing units at the cross-section scale.
        double mm = d.Style.CrossScale / 1000.0;
        // Every catalog field is marked as present, so the template alone decides which lines
        // appear.
        var fd = new FieldData().Has(FieldCatalogs.RoadCrossTable.Fields.Select(f => f.Code).ToArray());
        return FieldTable.Columns(FieldTemplateStore.Active("dmngang"), FieldCatalogs.RoadCrossTable, fd).Select(c =>
        {
            string code = c.Def.Code, label = c.Item.Label.Trim();
            // Without a template height, the TEN_LT line is 1.2 th and the rest th; without a gap,
            // 1.5 th.
            double text = c.Item.TextMm > 0 ? c.Item.TextMm * mm : (code == "TEN_LT" ? 1.2 * th : th);
            double gap = c.Item.RowMm > 0 ? c.Item.RowMm * mm : 1.5 * th;
            return new CrossLine(code, label, text, gap, c.Item.Color > 0 ? c.Item.Color : (short?)null, c.Item.Decimals);
        }).ToList();
    }

    // Text of one line for one cross-section, prefixed with its label.
    private static string CrossText(CrossLine cl, CrossResult x, Stake s)
    {
        // Same decimal rule as the profile: a negative count falls back to two decimals.
        string N(double v) => cl.Decimals < 0 ? F2(v) : v.ToString(cl.Decimals > 0 ? "0." + new string('0', cl.Decimals) : "0", Inv);
        string body = cl.Code switch
        {
            "TEN_LT" => s.Name + "   " + Stationing.Format(x.Station, 2),
            "CAO" => "TK " + N(x.DesignZ) + "   TN " + (x.GroundZ is double g ? N(g) : "—"),
            "DIEN_TICH" => "F đào " + N(x.Cut) + " m²   F đắp " + N(x.Fill) + " m²" + (x.Ditch > 0 ? "   F rãnh " + N(x.Ditch) : "") + (x.Berm > 0 ? "   F bờ " + N(x.Berm) : ""),
            "TEN_COC" => s.Name,
            "LY_TRINH" => Stationing.Format(x.Station, 2),
            "CAO_TK" => N(x.DesignZ),
            "CAO_TN" => x.GroundZ is double g2 ? N(g2) : "—",
            "F_DAO" => N(x.Cut) + " m²",
            "F_DAP" => N(x.Fill) + " m²",
            "F_RANH" => x.Ditch > 0 ? N(x.Ditch) + " m²" : "",
            "F_BO" => x.Berm > 0 ? N(x.Berm) + " m²" : "",
            _ => "",
        };
        // An empty body suppresses the whole line, which is how F_RANH and F_BO vanish when their
        // area is zero.
        if (body.Length == 0) return "";
        // The template label wins; otherwise only these codes take the catalog label, and the rest
        // are written without one.
        string label = cl.Label.Length > 0 ? cl.Label
            : (cl.Code is "CAO_TK" or "CAO_TN" or "F_DAO" or "F_DAP" or "F_RANH" or "F_BO"
                ? FieldCatalogs.RoadCrossTable.Find(cl.Code).Label : "");
        return label.Length > 0 ? $"{label} {body}" : body;
    }

    // Text height of the plan sheet — the unit the road tables scale from.
    private static double Th(RoadDesign d) => d.Style.TextMm * d.Style.PlanScale / 1000.0;

    // Draws one data table with its top-left at `at`, title and note line, tagged so a later draw
    // replaces it; returns its height.
    private static double Table(Document doc, RoadDesign d, string part, Point3d at, string title,
        string[] header, List<string[]> rows, string note)
    {
        // Tables are tagged per part, so each table is cleared separately.
        var tag = RoadService.Tag(d, part);
        // The lock covers only the clear; the insert happens after it.
        using (doc.LockDocument()) DrawHelper.Clear(doc.Database, tag);
        return VolumeService.InsertTable(doc, at, title, header, rows, Th(d), Bang, note, tag);
    }

    /// <summary>
    /// Thirteen columns, matching the thirteen entries of each basic row in CurveRows.
    /// </summary>
    public static readonly string[] CurveHeader = { "Đỉnh", "Lý trình đỉnh", "Góc α", "R (m)", "T (m)", "K (m)", "P (m)", "D (m)",
        "isc (%)", "L nối (m)", "Mở rộng (m)", "TĐ", "TC" };
    public static readonly string[] SpiralHeader = { "L ct (m)", "A (m)", "τ", "p (m)", "k (m)", "K₀ cung tròn (m)", "NĐ", "NC" };
    // Spiral columns only when some curve has a transition.
    public static bool HasSpiral(RoadResult r) => r.Alignment.Curves.Any(c => c.HasSpiral);
    /// <summary>
    /// When any curve has a transition, every row gets the eight spiral columns so all rows have
    /// the same width.
    /// </summary>
    public static string[] CurveHeaderOf(RoadResult r) => HasSpiral(r)
        ? CurveHeader.Concat(SpiralHeader).ToArray()
        : CurveHeader;
    /// <summary>
    /// One row per curve; the CurveParams values are matched by curve index and left blank when
    /// there are fewer of them.
    /// </summary>
    public static List<string[]> CurveRows(RoadResult r) => r.Alignment.Curves.Select((c, i) =>
    {
        string[] basic =
        [
            c.Name, Stationing.Format(c.StationVertex, 2),
            (c.Left ? "Trái " : "Phải ") + Alignment.Dms(Math.Abs(c.AlphaDeg)),
            F2(c.Radius), F2(c.T), F2(c.K), F2(c.P), F2(c.D),
            i < r.CurveParams.Count ? F2(r.CurveParams[i].Item1) : "",
            i < r.CurveParams.Count ? F2(r.CurveParams[i].Item2) : "",
            i < r.CurveParams.Count ? F2(r.CurveParams[i].Item3) : "",
            Stationing.Format(c.StationSc, 2), Stationing.Format(c.StationCs, 2),
        ];
        if (!HasSpiral(r)) return basic;
        // No transition on this curve — zero length, the whole length as circle, the rest empty.
        string[] spiral = c.HasSpiral
            ? [F2(c.Spiral), F2(c.A), Alignment.Dms(c.TauDeg), c.Shift.ToString("0.000", Inv),
                F2(c.Xk), F2(c.CircleLength), Stationing.Format(c.StationTd, 2), Stationing.Format(c.StationTc, 2)]
            : ["0", "", "", "", "", F2(c.K), "", ""];
        return basic.Concat(spiral).ToArray();
    }).ToList();

    public static readonly string[] StakeoutHeader = { "Đường cong", "Gốc", "l (m)", "x (m)", "y (m)", "X (Bắc)", "Y (Đông)", "Lý trình" };
    public static List<string[]> StakeoutRows(RoadResult r)
    {
        var st = r.Design.Style;
        // The stakeout step is chosen from the curve radius and the three style steps; each curve
        // yields its stakeout points in order.
        return r.Alignment.Curves.SelectMany(c => Stationing.Stakeout(r.Alignment, c, Stationing.CurveStep(c.Radius, st.CurveStep100, st.CurveStep500, st.CurveStepBig)))
            .Select(p => new[] { p.Curve, p.From, F2(p.L), p.Xl.ToString("0.000", Inv), p.Yl.ToString("0.000", Inv),
                p.Y.ToString("0.000", Inv), p.X.ToString("0.000", Inv), Stationing.Format(p.Station, 2) }).ToList();
    }

    // Curve element table and detailed stakeout table stacked at `at`, elements on top; returns
    // their total height.
    public static double CurveTables(Document doc, RoadResult r, Point3d at)
    {
        var d = r.Design;
        // No curves means no table, and the user is told before anything is cleared.
        if (r.Alignment.Curves.Count == 0) throw new UserException("Tuyến chưa có đường cong (gán bán kính tại đỉnh trước).");
        string csd = "Căn cứ: TCVN 4054:2005 Đường ô tô — Yêu cầu thiết kế (vận dụng: mục 1.1 xếp đường công nghiệp"
            + " vào tiêu chuẩn ngành) — Bảng 11 (R), 12 (mở rộng), 13 – 14 (siêu cao, đoạn nối); QCVN 04:2009/BCT"
            + " Quy chuẩn kỹ thuật quốc gia về an toàn trong khai thác mỏ lộ thiên (ban hành kèm Thông tư 20/2009/TT-BCT)"
            + " — Điều 8 Bảng 2-02, Điều 45.7. T = R·tg(α/2); K = πRα/180; P = R(sec(α/2) − 1); D = 2T − K."
            + (HasSpiral(r) ? " " + SpiralNote : "");
        double h1 = Table(doc, d, "tbl:curves", at, "BẢNG YẾU TỐ ĐƯỜNG CONG — " + d.Name.ToUpperInvariant(),
            CurveHeaderOf(r), CurveRows(r), csd);
        string cnd = "Cắm cong bằng toạ độ vuông góc từ TĐ (nửa đầu) và TC (nửa sau): φ = l/R; x = R·sin φ; y = R·(1 − cos φ). X Bắc, Y Đông theo hệ toạ độ bản vẽ."
            + (HasSpiral(r) ? " Cong có chuyển tiếp: gốc NĐ / NC; trên clôtôit x = l − l⁵/40A⁴ + l⁹/3456A⁸,"
                + " y = l³/6A² − l⁷/336A⁶; trên cung tròn φ = τ + (l − L)/R, x = k + R·sin φ, y = p + R·(1 − cos φ)." : "");
        // The stakeout table is placed under the element table with a 3 Th gap.
        double h2 = Table(doc, d, "tbl:stakeout", new Point3d(at.X, at.Y - h1 - 3 * Th(d), 0),
            "BẢNG CẮM CONG CHI TIẾT — " + d.Name.ToUpperInvariant(), StakeoutHeader, StakeoutRows(r), cnd);
        // E.g. heights 40 and 120 with Th 2.5 give 167.5.
        return h1 + h2 + 3 * Th(d);
    }

    public static readonly string[] StakeHeader = { "Cọc", "Lý trình", "X (Bắc)", "Y (Đông)", "Cao độ TN (m)", "Cao độ TK (m)",
        "Đào (+) / đắp (−) (m)" };
    public static List<string[]> StakeRows(RoadResult r) => r.Stakes.Select(s =>
    {
        // Coordinates follow the same swap as the stakeout table: drawing Y as X (north), drawing
        // X as Y (east).
        var p = r.Alignment.At(s.Station);
        double zS = r.Vertical.Elevation(s.Station); double? zN = r.Ground(s.Station);
        // Ground and difference cells stay empty where there is no ground; the difference is
        // ground minus design with an ASCII minus sign.
        return new[] { s.Name, Stationing.Format(s.Station, 2), p.Y.ToString("0.000", Inv), p.X.ToString("0.000", Inv),
            zN is double v ? F2(v) : "", F2(zS), zN is double v2 ? (v2 - zS).ToString("+0.00;-0.00;0.00", Inv) : "" };
    }).ToList();

    // The stake coordinate table as its own sheet.
    public static double StakeTable(Document doc, RoadResult r, Point3d at) => Table(doc, r.Design, "tbl:stakes", at,
        "BẢNG TOẠ ĐỘ CỌC — " + r.Design.Name.ToUpperInvariant(), StakeHeader, StakeRows(r),
        "Cọc Km, H (100 m), TĐ / P / TC, chi tiết C, địa hình ĐH, bổ sung BS (thông lệ khảo sát đường). Cao độ TK theo đường đỏ + cong đứng; TN trên địa hình đã chọn.");

    public static readonly string[] VolumeHeader = { "Cọc", "Lý trình", "KC (m)", "F đào (m²)", "F đắp (m²)", "F rãnh (m²)", "F bờ (m²)",
        "V đào (m³)", "V đắp (m³)", "V rãnh (m³)", "V bờ (m³)" };

    // Cut, fill, ditch and berm areas and volumes per stake, with a totals row.
    public static List<string[]> VolumeRows(RoadVolumeTable t)
    {
        // Spacing and volume cells are left blank on rows whose distance is not positive, while
        // the areas are always written.
        var rows = t.Rows.Select(x => new[] { x.Stake, Stationing.Format(x.Station, 2), x.Distance > 0 ? F2(x.Distance) : "",
            F2(x.Cut), F2(x.Fill), F2(x.Ditch), F2(x.Berm),
            x.Distance > 0 ? VolumeService.F(x.VCut) : "", x.Distance > 0 ? VolumeService.F(x.VFill) : "",
            x.Distance > 0 ? VolumeService.F(x.VDitch) : "", x.Distance > 0 ? VolumeService.F(x.VBerm) : "" }).ToList();
        // The totals row leaves the area columns blank and sums only volumes.
        rows.Add(new[] { "TỔNG", "", "", "", "", "", "", VolumeService.F(t.Cut), VolumeService.F(t.Fill),
            VolumeService.F(t.Ditch), VolumeService.F(t.Berm) });
        return rows;
    }

    /// <summary>
    /// Header and rows come from the *Of / *All builders, so stripping and pavement layer columns
    /// are included.
    /// </summary>
    public static double VolumeTable(Document doc, RoadResult r, Point3d at) => Table(doc, r.Design, "tbl:volume", at,
        "BẢNG KHỐI LƯỢNG ĐÀO ĐẮP NỀN ĐƯỜNG — " + r.Design.Name.ToUpperInvariant(),
        VolumeHeaderOf(r.Volume), VolumeRowsAll(r.Volume),
        string.Join(" ", RoadVolumeTable.Basis(r.Volume.Method, r.Design.Vehicle.Tire, r.Design.Template)));

    // Volume header plus the stripping columns and one column per pavement layer.
    public static string[] VolumeHeaderOf(RoadVolumeTable t)
    {
        var basic = VolumeHeader.ToList();
        if (t.HasStrip) basic.AddRange(["F bóc (m²)", "V bóc (m³)"]);
        basic.AddRange(t.LayerNames.Select(n => "V " + n + " (m³)"));
        return basic.ToArray();
    }

    /// <summary>
    /// Adds the same extra columns to every data row and to the totals row that VolumeRows appended
    /// last.
    /// </summary>
    public static List<string[]> VolumeRowsAll(RoadVolumeTable t)
    {
        var rows = VolumeRows(t);
        // With no stripping and no layers the basic table is returned unchanged.
        if (!t.HasStrip && t.LayerNames.Count == 0) return rows;
        for (int i = 0; i < t.Rows.Count; i++)
        {
            var x = t.Rows[i];
            var more = new List<string>();
            if (t.HasStrip) more.AddRange([F2(x.Strip), x.Distance > 0 ? VolumeService.F(x.VStrip) : ""]);
            for (int j = 0; j < t.LayerNames.Count; j++)
                more.Add(x.Distance > 0 && j < x.VLayers.Length ? VolumeService.F(x.VLayers[j]) : "");
            rows[i] = rows[i].Concat(more).ToArray();
        }
        var tot = new List<string>();
        if (t.HasStrip) tot.AddRange(["", VolumeService.F(t.Strip)]);
        for (int j = 0; j < t.LayerNames.Count; j++) tot.Add(VolumeService.F(t.LayerTotal(j)));
        // The last row is the totals row; its stripping area cell is blank like the other area
        // totals.
        rows[^1] = rows[^1].Concat(tot).ToArray();
        return rows;
    }

    // Clears every drawing of this design (plan, profile, cross-sections, tables).
    public static int ClearAll(Database db, RoadDesign d) => DrawHelper.Clear(db, t => t.StartsWith($"DM|{d.Name}|", StringComparison.Ordinal));
}
