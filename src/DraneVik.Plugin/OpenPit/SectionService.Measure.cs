/*
 * Computes the layout of a cross-section frame and draws its parts. MinFrameLength passes
 * worst-case placeholder numbers through the same subtitle and card builders used for drawing, so
 * the measured widths cover any real value. Measure gathers the drawn profiles, the design line
 * and the nearby boreholes to fix the elevation range, the stations, the band rows and the column
 * widths, and returns a SectionGeom. Its total height adds AreaCellHeight and TopBand. Shade,
 * Swatch, Card and DrawGrid emit hatches, polylines and texts through a DrawHelper. Nearly every
 * branch follows the style from set.Look(), and the legacy-named style falls back to fixed sizes.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using DraneVik.Plugin.Features.Geology.Logic;
using DraneVik.Plugin.Features.OpenPit.Logic;
using Autodesk.AutoCAD.Colors;
using Autodesk.AutoCAD.DatabaseServices;

namespace DraneVik.Plugin.Features.OpenPit
{
    public static partial class SectionService
    {
        /// <summary>Độ dài khung lý thuyết (m) — nhỏ nhất mà vẫn chứa được thông tin dưới.</summary>
        internal static double MinFrameLength(SectionSet set, SectionStyle look, SectionLine line)
        {
            // The legacy style imposes no minimum, so the caller's own length stands.
            if (IsLegacy(look)) return 0;
            double h = set.TextHeight;
            // Paper millimetres become drawing units through the scale, e.g. 5 mm at scale 1000
            // gives 5.
            double titSide = look.TitleMm * set.Scale / 1000.0;
            string title = look.TitleText(set, line);
            // A title placed on the left side runs beside the frame, so it adds no width to the
            // title column.
            double leftCol = look.TitlePlace == SectionTitlePlace.LeftSide
                ? 0 : SectionFrameFit.TextWidth(title, titSide);
            bool hasDesign = line.DesignPoints().Count >= 2;
            // The 99999.99 placeholders stand for the widest numbers expected. The to-next tuple
            // exists only when volumes are shown, matching what SubText prints.
            var held = look.AreaVolume ? ((string, double, double)?)(line.Name + "'", 99999.99, 99999.99) : null;
            // Coal width is reserved only when a roof or floor seam is set, because SubText prints
            // coal only for a positive area.
            double coalF = look.SubCoal && (set.SeamRoof.Length > 0 || set.SeamFloor.Length > 0) ? 99999.99 : 0;
            // Exaggeration is clamped to 0.1 exactly as in Measure, so the scale suffix measured
            // here matches the one drawn.
            double subCol = SectionFrameFit.TextWidth(
                SubText(set, look, line, Math.Max(set.VerticalExaggeration, 0.1),
                    (99999.99, 99999.99), held, coalF, hasDesign,
                    line.Edited.Keys.ToList()), h * 0.9);
            // Eight text heights are the default space under the frame.
            double rightCol = 0, bottom = h * 8;
            if (look.Area == SectionAreaDisplay.Card)
            {
                // These rows mirror the ones Card builds: two area rows, plus two volume rows when
                // volumes are on.
                var texts = new List<string> { "Diện tích đào", "Diện tích đắp" };
                var nums = new List<string> { M2(99999.99) + " m²", M2(99999.99) + " m²" };
                if (look.AreaVolume)
                {
                    texts.Add("Khối lượng đào tới " + line.Name + "'"); nums.Add(M3(99999.99) + " m³");
                    texts.Add("Khối lượng đắp tới " + line.Name + "'"); nums.Add(M3(99999.99) + " m³");
                }
                rightCol = SectionFrameFit.CardWidth(texts, nums, h);
            }
            else if (look.Area == SectionAreaDisplay.Table)
            {
                // The table changes only the height below the frame, not the right column. The
                // band adds 16 text heights to its floor.
                var texts = new List<string> { "    Diện tích đào (m²)", "    Diện tích đắp (m²)" };
                var nums = new List<string> { (99999.99).ToString("0.00", CultureInfo.InvariantCulture), (99999.99).ToString("0.00", CultureInfo.InvariantCulture) };
                if (look.AreaVolume)
                {
                    texts.Add("    Khối lượng đào tới MC " + line.Name + "' (m³)"); nums.Add(M3(99999.99));
                    texts.Add("    Khối lượng đắp tới MC " + line.Name + "' (m³)"); nums.Add(M3(99999.99));
                }
                bottom = Math.Max(bottom, SectionFrameFit.AreaTableFloor(texts, nums, h, look.Band ? h * 16 : 0));
            }
            return SectionFrameFit.MinLength(leftCol, subCol, rightCol, look.TitlePlace, h, bottom);
        }

        /// <summary>
        /// Joins the enabled subtitle pieces with " · ". It returns an empty string when no flag
        /// applies.
        /// </summary>
        private static string SubText(SectionSet set, SectionStyle look, SectionLine line, double k,
            ValueTuple<double, double>? areas, ValueTuple<string, double, double>? toNext, double coalArea, bool hasDesign,
            IReadOnlyCollection<string> edited)
        {
            var p = new List<string>();
            if (look.SubStation)
                p.Add(FormattableString.Invariant($"Lý trình {line.Station:0.#} m"));
            // The vertical factor is appended only when k differs from 1, e.g. k = 2 adds " (đứng
            // ×2)".
            if (look.SubScale)
                p.Add(FormattableString.Invariant($"Tỷ lệ 1:{set.Scale:0}") + (Math.Abs(k - 1) > 1e-9 ? FormattableString.Invariant($" (đứng ×{k:0.##})") : ""));
            // Areas are printed here only for Text display or the legacy style. The pattern skips
            // a null tuple, and to-next volumes are nested so they never appear without areas.
            if ((look.Area == SectionAreaDisplay.Text || IsLegacy(look)) && areas is (var cut, var fill))
            {
                p.Add("Diện tích đào " + cut.ToString("#,##0.0", VolumeService.Num) + " m²");
                p.Add("Diện tích đắp " + fill.ToString("#,##0.0", VolumeService.Num) + " m²");
                if (toNext is (var name, var cv, var fv))
                    p.Add($"Khối lượng tới MC {name}: đào {M3(cv)} m³, đắp {M3(fv)} m³");
            }
            if (look.SubCoal && coalArea > 0)
                p.Add("Than " + coalArea.ToString("#,##0.0", VolumeService.Num) + " m²");
            if (look.SubNotes & hasDesign)
                p.Add("Kế hoạch vẽ trên mặt cắt");
            if (look.SubNotes && edited.Count > 0)
                p.Add("Hiệu chỉnh tay: " + string.Join(", ", edited));
            return string.Join(" · ", p);
        }

        /// <summary>Chiều cao ô bảng diện tích.</summary>
        private static double AreaCellHeight(SectionSet set)
        {
            // Each table row is 2.2 text heights, with 4 rows when volumes are shown and 2
            // otherwise. For example, h = 2.5 with volumes gives 22. Display modes other than
            // Table give zero.
            var look = set.Look();
            if (look.Area != SectionAreaDisplay.Table) return 0;
            return set.TextHeight * 2.2 * (look.AreaVolume ? 4 : 2);
        }

        private static int CardRows(SectionStyle look) => look.AreaVolume ? 4 : 2;

        /// <summary>
        /// Legacy layout is chosen solely by comparing the style name with this fixed string.
        /// </summary>
        private static bool IsLegacy(SectionStyle look) => look.Name == "Như bản trước 2.9";

        /// <summary>
        /// Dải phía trên khung: tiêu đề + phụ đề, hoặc thẻ diện tích — lấy phần cao hơn,
        /// không cộng dồn hai phần.
        /// </summary>
        internal static double TopBand(SectionSet set)
        {
            var look = set.Look();
            double h = set.TextHeight;
            // The legacy style keeps a fixed eight-text-height band.
            if (IsLegacy(look)) return h * 8;
            // A title counts here only when it sits above the frame. It takes 1.3 times its
            // height.
            double title = look.Title != SectionTitleKind.None && look.TitlePlace != SectionTitlePlace.LeftSide
                ? look.TitleMm * set.Scale / 1000.0 * 1.3 : 0;
            double sub = HasSubItems(look) ? h * 1.4 : 0;
            double card = look.Area == SectionAreaDisplay.Card ? CardRows(look) * h * 1.3 + h * 0.8 : 0;
            // The title block and the card overlap, so the taller one counts, plus a margin of
            // 1.6h. For example, h = 2, no title, a subtitle and a 4-row card give max(2.8, 12.0)
            // + 3.2 = 15.2.
            return Math.Max(title + sub, card) + h * 1.6;
        }

        /// <summary>
        /// Text area display counts as a subtitle item, so space is kept even when there are no
        /// areas yet.
        /// </summary>
        private static bool HasSubItems(SectionStyle look) =>
            look.SubStation || look.SubScale || look.SubCoal || look.SubNotes
            || look.Area == SectionAreaDisplay.Text;

        /// <summary>Khối lượng đến MC kế tiếp (đào, đắp, m³) — tính theo khoảng cách lý trình giữa hai MC.</summary>
        internal static (string name, double cut, double fill)? ToNext(SectionSet set, SectionLine line)
        {
            double[] a = line.Areas;
            // Both cut (index 0) and fill (index 1) areas are needed. A line without them has no
            // volume.
            if (a == null || a.Length < 2) return null;
            var lines = set.ActiveLines();
            int i = lines.IndexOf(line);
            if (i < 0) return null;
            // Later active lines with no areas are skipped, so the volume runs to the next line
            // that has areas.
            var next = lines.Skip(i + 1).FirstOrDefault(l => l.Areas != null && l.Areas.Length >= 2);
            if (next == null) return null;
            // The absolute station difference makes the gap independent of the direction of the
            // stations.
            double gap = Math.Abs(next.Station - line.Station);
            SectionVolumeMethod m = SectionVolumeMethods.CalcMethod(set);
            return (next.Name,
                SectionVolume.Between(a[0], next.Areas[0], gap, m),
                SectionVolume.Between(a[1], next.Areas[1], gap, m));
        }

        /// <summary>
        /// Areas are shown with two decimals and volumes with none, both grouped by thousands.
        /// </summary>
        private static string M2(double v) => v.ToString("#,##0.00", VolumeText.Num);
        private static string M3(double v) => v.ToString("#,##0", VolumeText.Num);

        private static void Shade(DrawHelper d, SectionStyle look, List<(double S, double Z)> ring,
            string layer, string pattern, short color, double h)
        {
            // Hatch scales the pattern to 2.5h. Tint lays a 90%-transparent solid under a closed
            // outline of the same colour. Outline draws only a closed polyline 0.06h wide. Any
            // other mode draws nothing.
            switch (look.Fill)
            {
                case SectionFillMode.Hatch:
                    d.Hatch(ring, layer, pattern, h * 2.5, color);
                    break;
                case SectionFillMode.Tint:
                    // Hatch SOLID trong suốt, trên đầu là đường viền cùng màu — mặt cắt rạch ròi.
                    var fill = d.Hatch(ring, layer, "SOLID", 1, color);
                    // Hatch can return null, so the transparency is set only when a hatch was
                    // created.
                    if (fill != null) fill.Transparency = new Transparency(90);
                    d.Poly(ring, layer, closed: true, colorIndex: color);
                    break;
                case SectionFillMode.Outline:
                    d.Poly(ring, layer, true, color, h * 0.06);
                    break;
            }
        }

        private static void Swatch(DrawHelper d, SectionStyle look, double sx, double sy, double sw, short c)
        {
            // A square of side sw with its lower-left corner at (sx, sy). It is always solid but
            // transparent only in Tint, so the legend matches how the section is shaded.
            var ring = new List<(double, double)>
            {
                (sx, sy), (sx + sw, sy), (sx + sw, sy + sw), (sx, sy + sw)
            };
            var f = d.Hatch(ring, NoteLayer, "SOLID", 1, c);
            if (f != null && look.Fill == SectionFillMode.Tint) f.Transparency = new Transparency(90);
            d.Poly(ring, NoteLayer, closed: true, colorIndex: c);
        }

        private static void Card(DrawHelper d, SectionStyle look, CutFill cf,
            ValueTuple<string, double, double>? toNext, (double X, double Y) corner, double h)
        {
            // Rows are 1.3h apart with 0.9h glyphs, and the swatch side equals the glyph height.
            double glyph = h * 0.9, pitch = h * 1.3, sw = glyph;
            var rows = new List<ValueTuple<short?, string, string>>
            {
                (look.CutColor, "Diện tích đào", cf == null ? "-" : M2(cf.CutArea) + " m²"),
                (look.FillColor, "Diện tích đắp", cf == null ? "-" : M2(cf.FillArea) + " m²"),
            };
            if (look.AreaVolume)
            {
                // Volume labels name the next section when it is known, otherwise a generic
                // phrase. Their values become "-".
                string p = toNext == null ? " tới MC sau" : " tới " + toNext.Value.Item1;
                rows.Add((null, "Khối lượng đào" + p, toNext == null ? "-" : M3(toNext.Value.Item2) + " m³"));
                rows.Add((null, "Khối lượng đắp" + p, toNext == null ? "-" : M3(toNext.Value.Item3) + " m³"));
            }
            // Widths are estimated from character counts: numW from the label column (Item2) at
            // 0.75 glyph per character, and textW from the value column (Item3) at 0.85.
            double numW = rows.Max(r => r.Item2.Length) * glyph * 0.75;
            double textW = rows.Max(r => r.Item3.Length) * glyph * 0.85;
            // Left to right: pad, swatch, pad, label, a gap of h, value, pad.
            double pad = h * 0.4, cardW = pad + sw + pad + numW + h + textW + pad;
            double cardH = rows.Count * pitch + pad;
            // The card's right edge sits on corner.X and its bottom 0.5h above corner.Y, so it
            // grows left and up.
            double x1 = corner.X, y0 = corner.Y + h * 0.5, x0 = x1 - cardW, y1 = y0 + cardH;
            d.Poly(new List<ValueTuple<double, double>> { (x0, y0), (x1, y0), (x1, y1), (x0, y1) },
                NoteLayer, closed: true, colorIndex: 8);
            for (int i = 0; i < rows.Count; i++)
            {
                // Row centres run from the top down, e.g. row 0 is centred at y1 − pad/2 −
                // pitch/2.
                double cy = y1 - pad / 2 - pitch * (i + 0.5);
                var swatch = rows[i].Item1;
                // Volume rows carry a null colour and get no swatch.
                if (swatch is short sc) Swatch(d, look, x0 + pad, cy - sw / 2, sw, sc);
                d.Text(rows[i].Item2, x0 + pad * 2 + sw, cy, glyph, NoteLayer,
                    TextHorizontalMode.TextLeft, TextVerticalMode.TextVerticalMid, 0, null);
                var t = d.Text(rows[i].Item3, x1 - pad, cy, glyph, NoteLayer,
                    TextHorizontalMode.TextRight, TextVerticalMode.TextVerticalMid, 0, null);
                // "-" placeholders stay plain text. Only real values are marked as numbers.
                if (rows[i].Item3 != "-") d.AsNumber(t);
            }
        }

        internal static SectionGeom Measure(SectionSet set, SectionResult res, SectionBores bores = null)
        {
            SectionLine line = res.Line;
            // Vách/đáy vỉa chỉ tham gia khung khi đang được vẽ.
            var shown = set.DrawnSurfaces().ToHashSet();
            // Seam roof and floor profiles count only when drawn. Every other non-empty profile
            // counts regardless.
            var profiles = res.Profiles.Where(kv => !kv.Value.IsEmpty &&
                (shown.Contains(kv.Key) || (kv.Key != set.SeamRoof && kv.Key != set.SeamFloor)))
                .Select(kv => kv.Value).ToList();
            // Returns null when no shown profile has data. Callers then have nothing to lay out.
            if (profiles.Count == 0) return null;
            var design = line.DesignPoints();
            bool hasDesign = design.Count >= 2;
            double h = set.TextHeight;
            double k = Math.Max(set.VerticalExaggeration, 0.1);
            // Keeps the drawing order of surfaces, limited to those that have a profile.
            List<string> surfaces = set.DrawnSurfaces().Where(res.Profiles.ContainsKey).ToList();
            // The section length comes from the first profile in res.Profiles, whether or not it
            // passed the filter.
            double len = res.Profiles.Values.First().Length;
            var look = set.Look();
            // Lưới cọc và chuỗi khoảng cách phải ăn khớp với khung.
            FrameSpan frame = FrameSpanOf(set, look, line, len);
            bool densify = look.FrameWidth == SectionFrameWidth.Uniform;
            // Uniform: cọc dàn theo khung; còn lại: cọc cách đều BandStep từ đầu tuyến.
            var stations = new List<double>();
            // In uniform mode, stations follow the frame so the band lines up with the ruler. This
            // also applies the frame's shift to the band rows.
            if (densify) stations = SectionFrameFit.Stations(frame, len, set.BandStep);
            else
            {
                double s = 0;
                // Stations step from 0 by BandStep, and the end is always added, e.g. len 230 with
                // step 50 gives 0, 50, 100, 150, 200, 230. The 1e-6 tolerance stops an exact
                // multiple from adding the end twice.
                while (s < len - 1e-6) { stations.Add(s); s += set.BandStep; }
                stations.Add(len);
            }
            var bandRows = look.Band
                ? SectionBand.Rows(set, res.Profiles, surfaces, design, stations, h,
                    BeforeAfter(set, line, res.Profiles), FieldTemplateStore.Active("bangmc"),
                    densify ? frame.Shift : 0)
                : new List<SectionBand.Row>();
            double band = bandRows.Sum(b => b.Height);

            double areaCell = AreaCellHeight(set);

            // With no borehole set, the list is empty and the elevation range comes only from
            // surfaces and design.
            var bores2 = bores?.Near(line.Xy(), set.BoreDistance) ?? new List<SectionHole>();
            double minZ = profiles.Min(p => p.MinZ), maxZ = profiles.Max(p => p.MaxZ);
            if (hasDesign) { minZ = Math.Min(minZ, design.Min(p => p.Z)); maxZ = Math.Max(maxZ, design.Max(p => p.Z)); }
            // Only holes whose collar projects inside the section widen the range: collars raise
            // the top and seam floors lower the bottom.
            foreach (SectionHole b in bores2.Where(x => x.Collar.S >= -1e-6 && x.Collar.S <= len + 1e-6))
            {
                maxZ = Math.Max(maxZ, b.Collar.Z);
                foreach (SectionSeam m in b.Seams) minZ = Math.Min(minZ, m.Floor.Z);
            }
            (double frameZ0, double frameZ1) = SectionLayout.FrameLevels(minZ, maxZ, set.GridZ);
            // The ruler is as wide as the widest formatted level label.
            double rulerW = SectionFrameDecor.RulerWidth(h,
                SectionFrameDecor.Levels(frameZ0, frameZ1, set.GridZ).Select(FormatLevel));
            double titleSide = !IsLegacy(look) && look.Title != SectionTitleKind.None
                               && look.TitlePlace == SectionTitlePlace.LeftSide
                ? look.TitleMm * set.Scale / 1000.0 : 0;
            double leftCol = SectionFrameDecor.LeftColumn(h, look.Band, look.Ruler, rulerW, titleSide);
            // The right edge is the left column plus the frame length plus the right ruler column.
            double rightCol = leftCol + frame.Length + SectionFrameDecor.RightColumn(look.Ruler, rulerW);

            // Total height is band + area cell + elevation span × k + top band. For example, 20 +
            // 0 + (180 − 100) × 2 + 15 = 195.
            return new SectionGeom(len, leftCol,
                band, areaCell, frameZ0, frameZ1, k,
                rightCol, band + areaCell + (frameZ1 - frameZ0) * k + TopBand(set),
                surfaces, design, bandRows, stations, bores2, frame);
        }

        private static void DrawGrid(DrawHelper d, SectionSet set, SectionStyle look, Func<double, double, (double X, double Y)> W,
            double s0, double s1, double bottom, double top, double h)
        {
            bool thick = look.Grid == SectionGridMode.Full;
            bool left = SectionFrameDecor.RulerLeft(look.Ruler);
            bool right = SectionFrameDecor.RulerRight(look.Ruler);
            // Marks are expected sorted by level. The cursor below consumes them only while their
            // Z equals the current level exactly.
            var marks = SectionFrameDecor.GridMarks(look.Grid, look.Ruler, s1 - s0, bottom, top, set.GridZ, h * 0.8);
            // Mốc lưới sắp theo mức cao độ: vẽ hết các đoạn của một mức rồi ghi nhãn mức đó.
            int at = 0;
            foreach (double z in SectionFrameDecor.Levels(bottom, top, set.GridZ))
            {
                for (; at < marks.Count && marks[at].Y == z; at++)
                    d.Poly(new List<ValueTuple<double, double>>
                    {
                        W(s0 + marks[at].X1, z), W(s0 + marks[at].X2, z)
                    }, GridLayer, false, colorIndex: thick ? (short)9 : (short)8);

                string lab = FormatLevel(z);
                if (left)
                {
                    var a = W(s0, z);
                    // The bottom label is bottom-aligned slightly above its line, so it stays
                    // inside the frame and does not overlap the band.
                    bool floor = Math.Abs(z - bottom) < 1e-6;
                    d.AsNumber(d.Text(lab, a.X - h * 0.5, floor ? a.Y + h * 0.15 : a.Y, h * 0.8, GridLayer,
                        TextHorizontalMode.TextRight, floor ? TextVerticalMode.TextBottom : TextVerticalMode.TextVerticalMid,
                        0, colorIndex: 8));
                }
                if (right)
                {
                    var b2 = W(s1, z);
                    d.AsNumber(d.Text(lab, b2.X + h * 0.5, b2.Y, h * 0.8, GridLayer,
                        TextHorizontalMode.TextLeft, TextVerticalMode.TextVerticalMid, 0, colorIndex: 8));
                }
            }
        }

        private static (short Color, double Width) SurfaceStroke(SectionSet set, SectionStyle look, List<string> surfaces, int i)
        {
            short color = ColorFor(set, surfaces, i);
            // Every surface other than After uses BeforeWidthMm. Colour overrides apply only when
            // positive, otherwise the ColorFor palette colour stays.
            double mm = look.BeforeWidthMm;
            if (surfaces[i] == set.Before)
            {
                if (look.BeforeColor > 0) color = look.BeforeColor;
            }
            else if (surfaces[i] == set.After)
            {
                if (look.AfterColor > 0) color = look.AfterColor;
                mm = look.AfterWidthMm;
            }
            return (color, SectionFrameDecor.LineWidth(mm, set.Scale, set.TextHeight));
        }
    }
}
