/*
 * Draws one geological cross-section into the drawing through DrawHelper, with a separate call
 * that adds fault traces to it. DrawOne collects every elevation the section must show and builds
 * a frame from them, or widens a shared anchor frame. It then draws the grid, titles, ground line,
 * seam bands, drifts and holes. Every point passes through the frame's ToXy, which turns section
 * distance and elevation into drawing coordinates using the vertical factor K. The returned frame
 * carries per-seam area totals and is the one DrawFaults must be given afterwards, and d.Tag is
 * shared state that each block sets and then restores.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;
using DraneVik.Plugin.Features.Geology.Exploration.Logic;
using DraneVik.Plugin.Features.Geology.Logic;
using DraneVik.Plugin.Features.OpenPit;
using DraneVik.Plugin.Features.OpenPit.Logic;

namespace DraneVik.Plugin.Features.Geology;

// Ve mat cat dia chat: luoi cao do, dia hinh, via than, cong trinh lo, lo khoan va dut gay.
public static partial class GeologySectionService
{
    /// <summary>
    /// Only bands whose index is in drawn are drawn, and substituted is handed on to Fill. The
    /// returned size is the padded block: for example h=2, len=500, fb=-100, ft=100 and k=2 give
    /// width 10+500+10=520 and height 12+400+4=416.
    /// </summary>
    private static (double Width, double Height, GeoSectionFrame Frame) DrawOne(DrawHelper d,
        SectionSet set, string name, double len, List<SectionHole> holes, List<SeamBand> bands,
        ISet<int> drawn, List<(string, double, double, double)> drifts, Profile? prof, GeoProject p,
        RockTable rocks, GeoSectionStyle s, double x0, double y0, double h,
        ISet<string> substituted, GeoSectionFrame? anchor = null, IEnumerable<double>? extraZ = null)
    {
        // Lop + mau khi ve moi
        foreach (var (ln, color) in new[] {
            (HoleLayer, (short)7), (RockLayer, (short)8), (SeamLayer, (short)7),
            (NoteLayer, (short)7), (GroundLayer, (short)3), (GridLayer, (short)8), (DriftLayer, (short)5) })
            d.Layer(ln, color, LineWeight.ByLineWeightDefault);

        // k is kept at 0.1 or more because it scales every height and divides the top padding
        // below, so a zero or negative Vertical setting cannot collapse or flip the section.
        double k = Math.Max(s.Vertical, 0.1), col = s.ColumnWidth;
        // Gathers every elevation that must fit: hole trace Z, seam roof and floor Z, drift floor
        // Z (Item3) and any extra levels from the caller.
        var zs = holes.SelectMany(x => x.Trace.Select(t => t.Z))
            .Concat(bands.SelectMany(b => b.Roof.Concat(b.Floor).Select(q => q.Item2)))
            .Concat(drifts.Select(x => x.Item3)).Concat(extraZ ?? Array.Empty<double>()).ToList();
        if (prof is { IsEmpty: false }) { zs.Add(prof.MinZ); zs.Add(prof.MaxZ); }
        // With nothing to show, the frame spans from 0 up to one grid step.
        if (zs.Count == 0) zs.AddRange(new[] { 0.0, s.GridZ });
        // The top is raised by six text heights expressed in section metres so titles fit above
        // the highest point; for example h=2 and k=2 add 6 m.
        var (fb, ft) = SectionLayout.FrameLevels(zs.Min(), zs.Max() + h * 6 / k, s.GridZ);
        double wPad = h * 5, hPad = h * 6;
        // y0 is the top edge of the block, so the frame bottom oy lies below it by the padding
        // plus the frame height scaled by k.
        double ox = x0 + wPad, oy = y0 - hPad - (ft - fb) * k;
        // A shared frame takes the union of both level ranges, and oy moves so the anchor's bottom
        // level keeps its drawing y: an anchor bottom of -100 with fb=-150 and k=1 shifts oy down
        // 50, keeping equal elevations level across sections.
        if (anchor is not null)                 // dung chung khung voi mat cat khac
        { fb = Math.Min(fb, anchor.Bottom); ft = Math.Max(ft, anchor.Top);
          ox = anchor.Ox; oy = anchor.Oy - (anchor.Bottom - fb) * k; }
        var f = new GeoSectionFrame { Ox = ox, Oy = oy, Bottom = fb, Top = ft, K = k, Length = len };
        (double, double) xy(double sx, double sz) => f.ToXy(sx, sz);

        // Vien mat cat
        d.Poly(new[] { xy(0, fb), xy(len, fb), xy(len, ft), xy(0, ft) }, GridLayer, true, null, 0);

        // Luoi ngang theo cao do + nhan hai ben
        for (double z = fb; z <= ft + 1e-9; z += s.GridZ)
        {
            var (x1, y1) = xy(0, z);
            var (x2, y2) = xy(len, z);
            // The border already draws the bottom and top lines, so only inner levels get a grid
            // line, while every level gets labels; the 1e-9 tolerances let float steps still reach
            // ft.
            bool draw_inner_grid = z > fb + 1e-9 && z < ft - 1e-9;
            if (draw_inner_grid)
                d.Add(new Line(new Point3d(x1, y1, 0), new Point3d(x2, y2, 0)), GridLayer, 9);
            var txt_left = d.Text(SectionService.FormatLevel(z), x1 - h * 0.5, y1, h * 0.8, GridLayer,
                horiz: TextHorizontalMode.TextRight, vert: TextVerticalMode.TextVerticalMid);
            var txt_right = d.Text(SectionService.FormatLevel(z), x2 + h * 0.5, y2, h * 0.8, GridLayer,
                vert: TextVerticalMode.TextVerticalMid);
            d.AsNumber(txt_left);
            d.AsNumber(txt_right);
        }
        var (bMx, bMy) = xy(0, ft);
        var (bMx2, _) = xy(len, ft);
        d.Text($"MẶT CẮT ĐỊA CHẤT TUYẾN {name} - {name}'", (bMx + bMx2) / 2, bMy + h * 3.2,
            h * 1.6, NoteLayer, horiz: TextHorizontalMode.TextCenter);
        // The exaggeration note is added only when k differs from 1.
        d.Text($"Tỷ lệ 1:{set.Scale:0}" + (Math.Abs(k - 1) > 1e-9 ? $" · phóng đứng ×{k:0.##}" : ""),
            (bMx + bMx2) / 2, bMy + h * 1.4, h * 0.8, NoteLayer, horiz: TextHorizontalMode.TextCenter);
        d.Text(name, bMx, bMy + h * 0.6, h * 1.2, NoteLayer, horiz: TextHorizontalMode.TextCenter);
        d.Text(name + "'", bMx2, bMy + h * 0.6, h * 1.2, NoteLayer, horiz: TextHorizontalMode.TextCenter);

        // Duong dia hinh
        if (prof is not null)
        {
            // Parts with fewer than two points cannot form a line and are skipped.
            foreach (var part in prof.Parts.Where(pt => pt.Count >= 2))
                d.Poly(part.Select(q => xy(q.S, q.Z)), GroundLayer, false, null, h * .08);
        }

        // Each seam's roof, floor and fill get their own tag fields (prefix|VIA|seam|index|V or T,
        // prefix|FILL|...), and the prefix is restored before the label and after the loop.
        string tagPrefix = d.Tag;
        // Via than: vach tren, vach duoi, to vung giua va ten via
        for (int bi = 0; bi < bands.Count; bi++)
        {
            if (!drawn.Contains(bi)) continue;
            SeamBand b = bands[bi];
            d.Tag = $"{tagPrefix}|VIA|{SafeName(b.Seam)}|{bi}|V";
            Spline splR = SeamSpline(d, b.Roof.Select(q => xy(q.Item1, q.Item2)).ToList());
            d.Tag = $"{tagPrefix}|VIA|{SafeName(b.Seam)}|{bi}|T";
            Spline splF = SeamSpline(d, b.Floor.Select(q => xy(q.Item1, q.Item2)).ToList());
            d.Tag = $"{tagPrefix}|FILL|{SafeName(b.Seam)}|{bi}";    // to vung giua vach tren va vach duoi
            // FillSeam returns the band's area, which is summed per seam name, so a seam split
            // into several bands gets one total in f.Areas.
            double areaM2 = FillSeam(d, splR, splF, f, b.Seam);
            f.Areas[b.Seam] = f.Areas.TryGetValue(b.Seam, out var a0) ? a0 + areaM2 : areaM2;
            // The label sits at the midpoint of the middle roof segment; five roof points give
            // mid=2, between points 1 and 2, and a roof with fewer than two points would index out
            // of range.
            int mid = b.Roof.Count / 2;
            var (mx, my) = xy((b.Roof[mid - 1].Item1 + b.Roof[mid].Item1) / 2,
                (b.Roof[mid - 1].Item2 + b.Roof[mid].Item2) / 2);
            d.Tag = tagPrefix;                          // ten via: giua vach tren
            d.Text(b.Seam, mx, my + h * 0.4, h * 0.9, SeamLayer, horiz: TextHorizontalMode.TextCenter);
        }

        d.Tag = tagPrefix;
        // Cong trinh lo
        foreach (var (text, c, cz, w) in drifts)
        {
            // The outline is two walls rising to cz+arcH-aw, topped by a half circle of radius aw
            // built from 15-degree steps, so the crown is at cz+arcH; for example w=4 and arcH=3
            // give walls to cz+1 and a crown at cz+3.
            double aw = w / 2, arcH = GeoSection.DriftHeight(s.DriftHeight, w);
            var pts = new List<(double, double)> { xy(c - aw, cz), xy(c - aw, cz + arcH - aw) };
            for (int i = 1; i < 12; i++) { double t = Math.PI * i / 12; pts.Add(xy(c - aw * Math.Cos(t), cz + arcH - aw + aw * Math.Sin(t))); }
            pts.Add(xy(c + aw, cz + arcH - aw)); pts.Add(xy(c + aw, cz));
            d.Poly(pts, DriftLayer, true);
            var (tx, ty) = xy(c, cz + arcH);
            d.Text(text, tx, ty + h * .4, h * .8, DriftLayer, horiz: TextHorizontalMode.TextCenter);
            var (lx, ly) = xy(c, cz);
            d.AsNumber(d.Text(Fmt(cz), lx, ly - h * .3, h * .6, DriftLayer, horiz: TextHorizontalMode.TextCenter, vert: TextVerticalMode.TextTop));
        }

        foreach (var hole in holes)
        {
            // Planned holes show only their trace, a downward triangle at the collar, name, status
            // and depth; continue skips strips, seams and dips.
            if (!hole.Hole.Real)
            {
                // Lo khoan phuong an
                d.Layer(PlannedLayer, 5, LineWeight.ByLineWeightDefault);
                d.Poly(hole.Trace.Select(t => xy(t.S, t.Z)), PlannedLayer);
                var (dx, dy) = xy(hole.Collar.S, hole.Collar.Z);
                double dh = h * .9;
                d.Poly(new[] { (dx - dh * .6, dy + dh * 1.2), (dx + dh * .6, dy + dh * 1.2), (dx, dy) }, PlannedLayer, true);
                d.Text($"%%U{hole.Hole.Name}", dx, dy + dh * 1.5 + h * 1.2, h, PlannedLayer, horiz: TextHorizontalMode.TextCenter);
                d.Text(HoleStatuses.Short(hole.Hole.Status, hole.Hole.Year), dx, dy + dh * 1.5, h * .7, PlannedLayer,
                    horiz: TextHorizontalMode.TextCenter);
                var (bx, by) = xy(hole.Bottom.S, hole.Bottom.Z);
                d.AsNumber(d.Text(Fmt(hole.Hole.Bottom), bx, by - h * .4, h * .7, PlannedLayer,
                    horiz: TextHorizontalMode.TextCenter, vert: TextVerticalMode.TextTop));
                continue;
            }
            foreach (var st in hole.Strips)
            {
                var (x1, y1) = xy(st.Top.S, st.Top.Z);
                var (x2, y2) = xy(st.Bottom.S, st.Bottom.Z);
                // Each strip becomes a band col wide centred on its segment: (dx, dy) is the unit
                // normal times col/2, so a vertical strip with bx=0 and by=-10 gives dx=col/2 and
                // dy=0. Zero-length strips are skipped to avoid dividing by zero.
                double bx = x2 - x1, by = y2 - y1, bl = Math.Sqrt(bx * bx + by * by);
                if (bl < 1e-6) continue;
                double dx = -by / bl * col / 2, dy = bx / bl * col / 2;
                var seg = new List<(double, double)> {
                    (x1 + dx, y1 + dy), (x2 + dx, y2 + dy), (x2 - dx, y2 - dy), (x1 - dx, y1 - dy) };
                var rock = rocks.Find(st.Interval.Code);
                // The fill is drawn before the outline so the outline stays on top.
                Fill(d, seg, rock, set.Scale, substituted);
                d.Poly(seg, HoleLayer, true);
            }
            var (cx, cy) = xy(hole.Collar.S, hole.Collar.Z);
            double ch = h * .9;
            // Ky hieu mieng: hao la hinh chu nhat, lo khoan la tam giac
            if (ExpGeometry.IsPit(hole.Hole))
                d.Poly(new[] { (cx - ch * .6, cy), (cx + ch * .6, cy), (cx + ch * .6, cy + ch * 1.2), (cx - ch * .6, cy + ch * 1.2) }, HoleLayer, true);
            else
                d.Poly(new[] { (cx - ch * .6, cy + ch * 1.2), (cx + ch * .6, cy + ch * 1.2), (cx, cy) }, HoleLayer, true);
            d.AsNumber(d.Text(hole.Hole.Z.ToString("0.00", CultureInfo.InvariantCulture), cx, cy + ch * 1.5, h * .8, HoleLayer, horiz: TextHorizontalMode.TextCenter));
            d.Text($"%%U{hole.Hole.Name}" + (hole.Hole.Status == HoleStatus.InProgress ? $" ({HoleStatuses.Short(hole.Hole.Status, hole.Hole.Year)})" : ""),
                cx, cy + ch * 1.5 + h * 1.2, h, HoleLayer, horiz: TextHorizontalMode.TextCenter);
            // The offset note appears only when the hole lies more than 0.5 m from the line.
            if (hole.MinOffset > 0.5)                                           // lo nam ngoai tuyen
                d.Text($"cách tuyến {hole.MinOffset:0.#} m", cx, cy + ch * 1.5 + h * 2.6,
                    h * .55, NoteLayer, horiz: TextHorizontalMode.TextCenter);
            foreach (var sm in hole.Seams)
            {
                var (rx, ry) = xy(sm.Roof.S, sm.Roof.Z);
                var (fx2, fy2) = xy(sm.Floor.S, sm.Floor.Z);
                d.Add(new DBPoint(new Point3d(rx, ry, 0)), SeamLayer);
                d.Add(new DBPoint(new Point3d(fx2, fy2, 0)), SeamLayer);
                // Roof and floor values go left of the column, and length with coal length in
                // brackets goes right of it at mid-height.
                d.AsNumber(d.Text(Fmt(sm.Hit.Roof), rx - col / 2 - h * .3, ry, h * .7, NoteLayer, horiz: TextHorizontalMode.TextRight, vert: TextVerticalMode.TextBottom));
                d.AsNumber(d.Text(Fmt(sm.Hit.Floor), fx2 - col / 2 - h * .3, fy2, h * .7, NoteLayer, horiz: TextHorizontalMode.TextRight, vert: TextVerticalMode.TextTop));
                d.AsNumber(d.Text(Fmt(sm.Hit.Length) + " (" + Fmt(sm.Hit.CoalLength) + ")",
                    (rx + fx2) / 2 + col / 2 + h * .3, (ry + fy2) / 2, h * .7, NoteLayer, vert: TextVerticalMode.TextVerticalMid));
            }
            // Goc doc theo chieu sau do
            var traj = hole.Hole.Trajectory(p.UseDeviation);
            // Dips deeper than the hole bottom are skipped, and holes with an empty trace show
            // none; the position takes S from the nearest trace point and Z from the trajectory,
            // which follows p.UseDeviation.
            foreach (var d1 in hole.Hole.Dips.Where(x => x.Depth <= hole.Hole.Bottom && hole.Trace.Count > 0))
            {
                var (tx, ty) = xy(NearestS(hole, d1.Depth), Borehole.At(traj, d1.Depth).Z);
                d.Text($"{d1.Dip:0.#}°", tx + col / 2 + h * .3, ty, h * .6, NoteLayer, vert: TextVerticalMode.TextVerticalMid);
            }
            var (nx, ny) = xy(hole.Bottom.S, hole.Bottom.Z);
            d.AsNumber(d.Text(Fmt(hole.Hole.Bottom), nx, ny - h * .4, h * .7, NoteLayer,
                horiz: TextHorizontalMode.TextCenter, vert: TextVerticalMode.TextTop));
        }
        double width = wPad * 2 + len, height = hPad + (ft - fb) * k + h * 2;
        return (width, height, f);
    }

    /// <summary>
    /// The pipe is the tag field separator, so it is replaced in names used inside tags.
    /// </summary>
    internal static string SafeName(string s) => s.Replace('|', '/');

    /// <summary>Vet dut gay tren mat cat — tag <c>DG|...</c>.</summary>
    internal static void DrawFaults(DrawHelper d, GeoSectionFrame frame, IEnumerable<GeoFault> faults,
        IReadOnlyList<(double E, double N)> xy, double h)
    {
        // The caller's tag is kept so each fault can be tagged prefix|DG|name, and it is restored
        // at the end.
        string keep = d.Tag;
        foreach (var f in faults)
        {
            // Segments come back limited to the frame levels, and faults that miss the section are
            // skipped before the fault layer is created.
            var segs = FaultGeometry.OnSection(f, xy, frame.Bottom, frame.Top);
            if (segs.Count == 0) continue;
            d.Layer(FaultLayer, 1, LineWeight.LineWeight035);
            d.Tag = keep + "|DG|" + SafeName(f.Name);
            foreach (var seg in segs)
            {
                d.Poly(seg.Select(q => frame.ToXy(q.Item1, q.Item2)), FaultLayer);
                // Each segment's label goes at its highest point, 0.3 text heights above.
                var (s, z) = seg.OrderByDescending(q => q.Item2).First();
                var (tx, ty) = frame.ToXy(s, z);
                d.Text(f.Label, tx, ty + h * .3, h * .8, FaultLayer, horiz: TextHorizontalMode.TextCenter);
            }
        }
        d.Tag = keep;
    }
}
