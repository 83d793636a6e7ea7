/*
 * Draws one cross-section into the sheet cell whose top-left corner is (x0, y0), and returns false
 * with the line's frame cleared when Measure yields no geometry. The measured SectionFrame maps a
 * (station, elevation) pair to drawing coordinates through At, and every later layer goes through
 * that mapping. Drawing runs from background to foreground: frame and grid, levels, cut/fill
 * shading, seam, outcrops, boreholes, surfaces, edited labels, limit lines, data band, drop lines,
 * area table, titles, and last the design line. d.Tag is reassigned as the steps go, so the
 * entities drawn after each assignment carry the line tag, then the design tag, then the sheet
 * tag. The line object gets back its Frame, DesignHandle and Signature.
 */
using System.Globalization;
using Autodesk.AutoCAD.DatabaseServices;
using DraneVik.Plugin.Features.Geology.Logic;
using DraneVik.Plugin.Features.OpenPit.Logic;

namespace DraneVik.Plugin.Features.OpenPit;

public static partial class SectionService
{
    static bool DrawOne(DrawHelper d, SectionSet set, SectionResult res, double x0, double y0,
        IReadOnlyDictionary<string, string> sums, SectionBores? bores = null)
    {
        var line = res.Line;
        var geom = Measure(set, res, bores);
        // Clearing Frame here keeps a failed measurement from leaving the line with a frame from
        // an earlier draw.
        if (geom is null) { line.Frame = null; return false; }
        var surfaces = geom.Surfaces; var design = geom.Design; var band = geom.Band;
        var stations = geom.Stations;
        var holes = geom.Holes;
        // The design line needs at least two points; the same flag is passed on to SubText for the
        // caption.
        var two = design.Count >= 2;
        var th = set.TextHeight;
        var openK = geom.K; var openLen = geom.Len;
        var labW = geom.LabelW; var bandH = geom.BandH;
        var bottom = geom.Bottom; var top = geom.Top;
        var width = geom.Width; var height = geom.Height;
        var span = geom.Span;
        var s0 = span.S0; var s1 = span.S1;
        var spanLen = span.Length;
        var ax = x0 + labW;   // trục số thẳng đứng, ngay sát phải cột nhãn
        var bx = ax + spanLen;
        // The chart's base sits above the data band and area table, both stacked at the cell
        // bottom, e.g. y0=1000, height=300, bandH=60, AreaH=20 gives baseY=780.
        var baseY = y0 - height + bandH + geom.AreaH;
        var ox = ax + span.Shift;
        var f = new SectionFrame
        {
            Ox = ox, Oy = baseY, Bottom = bottom, Top = top,
            K = openK, Length = openLen, X0 = x0, Y0 = y0, W = width, H = height,
        };
        // The frame is stored on the line before any drawing, so the line keeps the mapping this
        // drawing was built with.
        line.Frame = f;

        // Every entity drawn from here until the design line carries this line's tag.
        d.Tag = LineTag(set, line);
        var style = set.Look();

        // Khung cỡ tờ (vẽ trước cho nét khung ĐỨNG trên nền).
        d.Poly(
            [f.At(s0, bottom), f.At(s1, bottom), f.At(s1, top), f.At(s0, top)],
            GridLayer, true, 8);

        // The grid is drawn after the outline so it uses the same s0..s1 by bottom..top extent.
        DrawGrid(d, set, style, f.At, s0, s1, bottom, top, th);

        // Nhãn mức lùi xa mép phải hơn khi thước đánh số nằm bên phải.
        var rulerStep = style.Grid == SectionGridMode.Ticks && SectionFrameDecor.RulerRight(style.Ruler) ? th * 1.2 : th * 0.4;

        // Mức — mỗi bước một đoạn ngang và một chữ.
        var levels = SectionPlan.Levels(set.LevelFrom, set.LevelTo, set.LevelStep);
        // Only levels that fall inside the frame's elevation range get a line and a label.
        foreach (var L in levels.Where(x => f.InRange(x)))
        {
            // The linetype scale follows the drawing scale: 1000 gives 0.4, while 10 would give
            // 0.004 and is raised to the 0.01 floor so the scale stays positive.
            d.Poly([f.At(s0, L), f.At(s1, L)], LevelLayer).LinetypeScale =
                Math.Max(0.01, set.Scale / 1000.0 * 0.4);
            var lab = f.At(s1, L);
            // The label is right-aligned at the frame's right end, pulled left by rulerStep and
            // set 0.3 text heights above the level line.
            d.Text("Mức " + FormatLevel(L), lab.x - rulerStep, lab.y + th * 0.3, th * 0.8,
                LevelLayer, TextHorizontalMode.TextRight, TextVerticalMode.TextBottom);
        }

        // Đa giác đào/đắp của mặt cắt, tô theo kiểu riêng.
        var cf = res.CutFill;
        // Without cut/fill results nothing is shaded, the seam area stays 0 and the area table
        // shows "-".
        if (cf is not null)
        {
            // Polygon vertices are mapped through f.At; cut and fill differ only by layer, pattern
            // (ANSI31 vs ANSI37) and style colour.
            foreach (var cut in cf.CutPolygons)
                Shade(d, style, cut.Select(z => f.At(z.S, z.Z)).ToList(), CutLayer, "ANSI31", style.CutColor, th);
            foreach (var fill in cf.FillPolygons)
                Shade(d, style, fill.Select(z => f.At(z.S, z.Z)).ToList(), FillLayer, "ANSI37", style.FillColor, th);
        }

        // Vỉa: tô phần vỉa giữa hai mặt trước/sau, rồi vẽ vách và trụ vỉa trong khung.
        var sb = 0d;
        // The seam block runs only when Seam returns both a roof and a floor profile.
        if (Seam(set, res.Profiles) is (var roof, var floor))
        {
            if (BeforeAfter(set, line, res.Profiles) is (var sb1, var sb2) && cf is not null)
            {
                // sb is the seam area between the before and after surfaces, later shown in the
                // subtitle; it stays 0 unless both surfaces and cut/fill exist.
                sb = SectionStrata.CutArea(sb1, sb2, null, null, roof, floor);
                foreach (var surface in SectionStrata.CoalPolygons(sb1, sb2, roof, floor, cf.From, cf.To, 400))
                    d.Hatch(surface.Select(z => f.At(z.S, z.Z)).ToList(), CoalLayer, "SOLID", 1, 250);
            }
            // Roof and floor are clipped to bottom..top, so seam lines never run outside the
            // frame.
            foreach (var (prof, lyr) in new[] { (roof, RoofLayer), (floor, FloorLayer) })
                foreach (var part in prof.Parts)
                    foreach (var seg in ClipZ(part, bottom, top))
                        d.Poly(seg.Select(z => f.At(z.S, z.Z)), lyr, false, 6, th * 0.06);
        }

        // Dấu lộ vỉa trên mặt địa hình trước.
        if (set.OutcropLayer.Length > 0 && set.Before.Length > 0
            && res.Profiles.TryGetValue(set.Before, out var outcrop))
            foreach (double lo in OutcropStations(d, set.OutcropLayer, line.Xy()))
                if (outcrop.TryZ(lo, out var zTop))
                {
                    // A closed triangle with its apex on the outcrop point and its base 1.2 text
                    // heights above, one text height wide; marks appear only where the before
                    // surface has an elevation at that station.
                    var p = f.At(lo, zTop);
                    d.Poly([(p.x, p.y), (p.x - th * 0.5, p.y + th * 1.2), (p.x + th * 0.5, p.y + th * 1.2)],
                        OutcropMarkLayer, true, 6, 0d);
                    d.Text("Lộ vỉa", p.x, p.y + th * 1.5, th * 0.7, OutcropMarkLayer, TextHorizontalMode.TextMid,
                        TextVerticalMode.TextBottom, 0d, 6);
                }

        // Hố khoan cắt qua tuyến.
        foreach (var hole in holes)
            SectionBores.Draw(d, hole, f.At, bottom, top, openLen, th);

        // Plan and design surfaces are skipped here because they are drawn below as dashed limit
        // lines; colour and width come from the surface's index.
        for (var si = 0; si < surfaces.Count; si++)
        {
            if (surfaces[si] == set.PlanSurface || surfaces[si] == set.DesignSurface) continue;
            var prof = res.Profiles[surfaces[si]];
            var (col, w) = SurfaceStroke(set, style, surfaces, si);
            foreach (var part in prof.Parts)
                d.Poly(part.Select(f.At), SurfaceLayer(surfaces[si]), false, col, w);
        }

        // Nhãn cao độ tại từng điểm của các mặt đã sửa; bỏ qua tên không tra được tầng.
        if (line.EditLabels)
            foreach (var surface in line.Edited.Keys.Where(res.Profiles.ContainsKey))
                foreach (var part in res.Profiles[surface].Parts)
                    foreach (var pt in part)
                    {
                        // Each point of an edited surface gets a vertical line down to the frame
                        // bottom and its elevation written upright (rotated 90°) at that foot.
                        var up = f.At(pt.S, pt.Z); var bot = f.At(pt.S, bottom);
                        d.Poly([(up.x, up.y), (bot.x, bot.y)], GridLayer, false, 8, 0);
                        d.AsNumber(d.Text(pt.Z.ToString("0.00", CultureInfo.InvariantCulture),
                            bot.x - th * 0.15, bot.y + th * 0.3, th * 0.6, NoteLayer,
                            TextHorizontalMode.TextLeft, TextVerticalMode.TextBase, Math.PI / 2));
                    }

        // Giới hạn khai thác — «KH năm» và «thiết kế»: nhãn «KH năm» nằm trên, nhãn «thiết kế» nằm dưới
        // điểm cuối đường.
        foreach (var (profile, layerName, label) in new (string, string, string)[]
            {
                (set.PlanSurface, PlanLimitLayer, "Giới hạn KH năm"),
                (set.DesignSurface, DesignLimitLayer, "Giới hạn thiết kế"),
            })
        {
            // A limit is skipped when its surface name is empty, has no profile, or the profile is
            // empty.
            if (profile.Length == 0 || !res.Profiles.TryGetValue(profile, out var lim) || lim.IsEmpty) continue;
            foreach (var part in lim.Parts)
            {
                var pgen = d.Poly(part.Select(f.At), layerName, false);
                pgen.LinetypeScale = Math.Max(0.01, set.Scale / 1000.0 * 0.4);
                // Plinegen lets the dash pattern run continuously across vertices instead of
                // restarting on each segment.
                pgen.Plinegen = true;
            }
            // The label anchors at the last point of the part ending at the greatest station;
            // parts with fewer than two points are ignored.
            var top3 = lim.Parts.Where(pt => pt.Count >= 2).OrderByDescending(pt => pt[pt.Count - 1].S).First();
            var end = top3[top3.Count - 1];
            var tail = f.At(end.S, end.Z);
            // For the design limit the text is top-aligned 0.3 text heights below the end point;
            // for the plan limit it is bottom-aligned 0.3 above, so the two never overlap.
            var atTop = layerName == DesignLimitLayer;   // nhãn «thiết kế» dưới «KH năm»
            d.Text(label, tail.x - th * 0.4, atTop ? tail.y - th * 0.3 : tail.y + th * 0.3, th * 0.8, layerName,
                TextHorizontalMode.TextRight, atTop ? TextVerticalMode.TextTop : TextVerticalMode.TextBottom);
        }

        // Bảng số liệu dưới mặt cắt — mỗi hàng một đường kẻ ngang, tiêu đề bên trái.
        var bandTop = baseY;
        // Rows stack downward from baseY; bandYs keeps each row's top and inset for the short drop
        // ticks drawn later.
        double rowY = bandTop; var bandYs = new List<(double rowY, double inset)>();
        foreach (var row in band)
        {
            var yTop = rowY; var yBot = rowY - row.Height;
            rowY = yBot;
            // The inset is 80% of half the spare row height, capped at half a text height, e.g.
            // height 10, value height 4, th 2 gives min(1, 2.4) = 1; a value taller than its row
            // gives 0.
            var innerPad = Math.Min(th * 0.5,
                Math.Max(0d, (row.Height - row.ValueHeight) / 2d * 0.8));
            bandYs.Add((yTop, innerPad));
            d.Poly([(x0, yBot), (bx, yBot)], GridLayer, false, 8, 0);
            // Row titles are cut to 22 characters by Fit so they fit the label column.
            d.Text(Fit(row.Title, 22), x0 + th * 0.4,
                (yTop + yBot) / 2, row.TitleHeight, NoteLayer,
                TextHorizontalMode.TextLeft, TextVerticalMode.TextVerticalMid, 0, row.Color);

            // Hàng toàn chữ số thì dùng bề rộng chữ số.
            var vw = row.Values.All(q => SectionBand.IsAsciiNumber(q.T)) ? d.NumberWidth : 1.0;
            double mid = (yTop + yBot) / 2;
            // Layout gets each value's start and text along the span and returns slots with an
            // index, an x offset from ax, a placement and a text height.
            foreach (var slot in SectionBand.Layout(row.Values.Select(q => (start: q.X, text: q.T)).ToList(),
                spanLen, row.ValueHeight, row.Height, vw))
            {
                var text = row.Values[slot.Index].T;
                (TextHorizontalMode hMode, double rot) = slot.Place switch
                {
                    SectionBand.Place.Start => (TextHorizontalMode.TextLeft, 0d),
                    SectionBand.Place.End => (TextHorizontalMode.TextRight, 0d),
                    SectionBand.Place.Upright => (TextHorizontalMode.TextMid, Math.PI / 2),
                    _ => (TextHorizontalMode.TextMid, 0d),
                };
                var bt = d.Text(text, ax + slot.X, mid,
                    slot.Height, NoteLayer, hMode, TextVerticalMode.TextVerticalMid, rot, row.Color);
                // Only plain ASCII numbers are marked as numbers, even in mixed rows.
                if (SectionBand.IsAsciiNumber(text)) d.AsNumber(bt);
            }
        }

        // Đường dóng đứng: từ mặt trên cùng xuống đáy khung, và vạch ngắn trong các hàng bảng.
        var p1 = ProfileStart(res, surfaces); var p2 = ProfileEnd(res, surfaces);
        var drops = style.DropLines;
        // Stations are shifted to span-relative values for DropStations and shifted back
        // afterwards, so the drops stay in the frame's station units.
        var stns = stations.Select(t => t - span.S0).ToList();
        var drops1 = SectionBand.DropStations(drops, stns, p1 - span.S0, p2 - span.S0, spanLen)
            .Select(v => v + span.S0)
            .ToList();

        // Khung ô nhãn bảng và vạch chia tại các điểm đo.
        if (style.Band && bandH > 1e-9)
        {
            // These four lines box the label column and close the band's right edge at bx.
            d.Poly([(x0, bandTop), (ax, bandTop)], GridLayer, false, 8, 0);               // đáy ô nhãn
            d.Poly([(x0, bandTop), (x0, bandTop - bandH)], GridLayer, false, 8, 0);       // mép trái
            d.Poly([(ax, bandTop), (ax, bandTop - bandH)], GridLayer, false, 8, 0);       // mép phải ô nhãn
            d.Poly([(bx, bandTop), (bx, bandTop - bandH)], GridLayer, false, 8, 0);       // mép phải bảng
            // Ticks half a text height long mark each station strictly past s0 and inside the
            // frame.
            foreach (var s in stations.Where(t => t - s0 > Geom.FsEps && t - s1 <= Geom.FsEps))
                d.Poly([(ox + s, bandTop), (ox + s, bandTop - th * 0.5)], GridLayer, false, 8, 0);
        }

        foreach (var s in drops1)
        {
            // A drop runs from the topmost surface (capped at the frame top) to the bottom, only
            // when that top lies more than 1e-6 above the bottom.
            double? z2 = TopAt(res, surfaces, design, s);
            var tail = f.At(s, bottom);
            if (z2 is { } top3 && top3 > bottom + 1e-6)
                d.Poly([f.At(s, Math.Min(top3, top)), (tail.x, tail.y)], GridLayer, false, 8, 0);
            // Band ticks need the band on; each row with a nonzero inset gets a tick from its top
            // down by that inset.
            if (!(style.Band && bandH > 1e-9)) continue;
            foreach (var (rowBot, inset) in bandYs.Where(r => r.inset > 1e-9))
                d.Poly([(tail.x, rowBot), (tail.x, rowBot - inset)], GridLayer, false, 8, 0);
        }

        // Khối lượng tới mặt cắt kế tiếp (khi bật).
        var areaVolume = style.AreaVolume ? ToNext(set, line) : null;

        // Bảng diện tích đào/đắp, thêm khối lượng khi bật.
        if (geom.AreaH > 0)
        {
            // Each row holds a caption, a value text and whether that value is numeric.
            var rows = new List<(string t, string v, bool n)>
            {
                ("Diện tích đào (m²)", res.CutFill?.CutArea.ToString("0.00", CultureInfo.InvariantCulture) ?? "-", res.CutFill is not null),
                ("Diện tích đắp (m²)", res.CutFill?.FillArea.ToString("0.00", CultureInfo.InvariantCulture) ?? "-", res.CutFill is not null),
            };
            if (style.AreaVolume)
            {
                var lab = areaVolume is { } a ? "tới MC " + a.name : "tới MC sau";
                rows.Add(($"Khối lượng đào {lab} (m³)", areaVolume is { } av ? M3(av.cut) : "-", areaVolume is not null));
                rows.Add(($"Khối lượng đắp {lab} (m³)", areaVolume is { } af ? M3(af.fill) : "-", areaVolume is not null));
            }
            var bY = bandTop - bandH;
            // Cells share AreaH equally, e.g. AreaH 20 with four volume rows gives 5 per row.
            var cellH = geom.AreaH / rows.Count;
            double areaX2 = bx;
            // The caption column takes the left 45% of the table width.
            var areaColX = x0 + (areaX2 - x0) * 0.45;
            d.Poly([(x0, bY), (areaX2, bY), (areaX2, bY - geom.AreaH), (x0, bY - geom.AreaH)], GridLayer, true, 8);
            d.Poly([(areaColX, bY), (areaColX, bY - geom.AreaH)], GridLayer, false, 8, 0);
            for (int i = 0; i < rows.Count; i++)
            {
                double ym = bY - cellH * (i + 0.5);
                if (i > 0) d.Poly([(x0, bY - cellH * i), (areaX2, bY - cellH * i)], GridLayer, false, 8, 0);
                // Ô màu nhỏ cao bằng chữ, ngay trước nhãn.
                var swH = th * 0.9;
                var swW = SectionFrameFit.TextWidth(rows[i].t, th * 0.9);
                // The centred caption is shifted right by 0.8 swatch heights, and the swatch
                // starts 1.6 swatch heights left of the caption's left edge; even rows get the cut
                // colour and odd rows the fill colour, so cut rows must stay at even indices.
                var tx = (x0 + areaColX) / 2 + swH * 0.8;
                Swatch(d, style, tx - swW / 2 - swH * 1.6, ym - swH / 2, swH, i % 2 == 0 ? style.CutColor : style.FillColor);
                d.Text(rows[i].t, tx, ym, th * 0.9,
                    NoteLayer, TextHorizontalMode.TextMid, TextVerticalMode.TextVerticalMid);
                var vt = d.Text(rows[i].v, (areaColX + areaX2) / 2, ym,
                    th * 0.9, NoteLayer, TextHorizontalMode.TextMid, TextVerticalMode.TextVerticalMid);
                if (rows[i].n) d.AsNumber(vt);
            }
        }

        // Tiêu đề và dòng chú thích mặt cắt.
        var (cx, cy) = f.At((s0 + s1) / 2, top);
        // Edited surfaces that have a profile are listed in the subtitle.
        var edited = line.Edited.Keys.Where(res.Profiles.ContainsKey).ToList();
        (double, double)? areas = cf is null ? null : (cf.CutArea, cf.FillArea);
        var title = style.TitleText(set, line);
        var subtitle = SubText(set, style, line, openK, areas, areaVolume, sb, two, edited);
        // The title size is in millimetres on paper and becomes drawing units through the scale,
        // e.g. 5 mm at 1000 gives 5.
        var titleMm = style.TitleMm * set.Scale / 1000.0;

        // The legacy style centres the title 4.2 text heights above the frame top and the subtitle
        // 1.8 above.
        if (IsLegacy(style))
        {
            // Kiểu cũ: căn giữa phía trên khung.
            if (title.Length > 0)
                d.Text(title, cx, cy + th * 4.2, titleMm, NoteLayer,
                    TextHorizontalMode.TextMid, TextVerticalMode.TextBase);
            if (subtitle.Length > 0)
                d.Text(subtitle, cx, cy + th * 1.8, th * 0.9, NoteLayer, TextHorizontalMode.TextMid, TextVerticalMode.TextBase);
        }
        else
        {
            // Tiêu đề trên cùng, chú thích ngay dưới; đặt bên trái thì neo theo mép trái khung.
            var stackTop = cy + th * 0.9;
            // With a subtitle, the title sits 1.9 text heights higher so the subtitle fits just
            // beneath it.
            var titleY = stackTop + (subtitle.Length > 0 ? th * 1.9 : 0);
            var leftSide = style.TitlePlace == SectionTitlePlace.TopLeft;
            var xLeft = f.At(s0, top).x;   // mép trái khung
            var txLeft = leftSide ? xLeft : cx;
            var anchorMode = leftSide ? TextHorizontalMode.TextLeft : TextHorizontalMode.TextCenter;
            // A LeftSide title is written upright in the left margin, centred on the frame's
            // mid-height; the subtitle still uses the top anchor.
            if (title.Length > 0 && style.TitlePlace == SectionTitlePlace.LeftSide)
            {
                var tMid = f.At(s0, (top + bottom) / 2).y;	//tiêu đề bên trái của khung biểu đồ
                d.Text(title, x0 + titleMm * 0.8, tMid, titleMm, NoteLayer,
                    TextHorizontalMode.TextMid, TextVerticalMode.TextVerticalMid, Math.PI / 2);
            }
            else if (title.Length > 0)
                d.Text(title, txLeft, titleY, titleMm, NoteLayer,
                    anchorMode, TextVerticalMode.TextBase);
            if (subtitle.Length > 0)
                d.Text(subtitle, txLeft, stackTop, th * 0.9,
                    NoteLayer, anchorMode, TextVerticalMode.TextBase);
            // The golden-ratio card is anchored at the frame's top-right corner.
            if (style.Area == SectionAreaDisplay.Card)
                Card(d, style, res.CutFill, areaVolume, f.At(s1, top), th);
        }

        // Đường thiết kế: chỉ vẽ khi có từ hai điểm trở lên.
        line.DesignHandle = "";
        // DesignHandle is emptied first, so a line without a drawn design line keeps no stale
        // handle.
        if (two)
        {
            // Only the design line carries the design tag; the sheet tag follows right after.
            d.Tag = DesignTag(set, line);
            var dline = d.Poly(design.Select(f.At), DesignLayer, false, default, th * 0.12);
            // Handle để phương án lấy lại đúng đường đã vẽ thay vì tính lại.
            line.DesignHandle = dline.Handle.ToString();
        }

        // Mốc tờ vẽ.
        d.Tag = SheetTag(set);
        // Chữ ký để nhận ra khi số liệu phương án thay đổi.
        line.Signature = SectionPlan.Signature(set, line, sums);
        return true;
    }
}
