/*
 * Computes the geometry of earthwork quantity charts without calling the CAD host. Levels,
 * Sections and Periods turn report quantities into a ChartData. Build turns that into a
 * ChartLayoutResult made of frame lines, texts, legend swatches, bars and a curve. Build reserves
 * a title band at the top and legend rows at the bottom, then passes the band between them to
 * HorizontalLayout or VerticalLayout, which size label margins, choose a rounded axis through Nice
 * and place ticks, grid, bars and labels. Build mutates series lists by padding them with NaN.
 * Problems are reported through L.Error, never by throwing.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace DraneVik.Plugin.Features.OpenPit.Logic {
    // CÁCH TRÌNH BÀY biểu đồ khối lượng đất theo màu và kích thước chữ của người dùng.
    //
    // Đây là hình học thuần túy (không AutoCAD) nên biểu đồ khối lượng theo kỳ,
    // lũy kế theo mặt cắt và kết quả đào/đắp theo mức dùng CÙNG một cách bố trí.
    public static class ChartLayout {
        /// <summary>
        /// Besides estimating lowercase glyph width, this 0.7 ratio also sets value text height,
        /// the share of a slot filled by a bar group and some label offsets, so changing it moves
        /// all of them.
        /// </summary>
        public const double CharWidth = 0.7;

        /// <summary>
        /// NaN marks a missing value everywhere here (Build pads short series with it), and every
        /// sum, range, bar and curve loop skips values that fail this test.
        /// </summary>
        public static bool Ok (double v) => !double.IsNaN (v) && !double.IsInfinity (v);

        // Bề rộng ước lượng của một chuỗi ở cao `h`: chữ hoa rộng hơn chữ thường.
        public static double TextWidth (string s, double h) {
            // Uppercase letters count 0.85 h and every other character 0.7 h, spaces and digits
            // included; for example "Ab" at h = 2 gives (0.85 + 0.7) × 2 = 3.1, and a null string
            // gives 0.
            double w = 0;
            foreach (char c in s ?? "")
                w += char.IsUpper (c) ? 0.85 : CharWidth;
            return w * h;
        }

        // 1–2–5 × 10^n gần nhất: bước chia trục mà người đọc nhẩm được.
        public static double NiceStep (double raw) {
            // Non-positive, NaN (the negated comparison is true for NaN) or infinite input returns
            // 1, so callers always get a positive step.
            if (!(raw > 0) || double.IsInfinity (raw)) return 1;
            // pow is the power of ten at or below raw, so f falls in [1, 10).
            double pow = Math.Pow (10, Math.Floor (Math.Log10 (raw)));
            double f = raw / pow;
            // The small tolerance lets f that is a rounding hair above 1, 2 or 5 still snap down;
            // raw 0.23 gives pow 0.1, f 2.3 and step 0.5, while raw 74 gives f 7.4 and step 100.
            return (f <= 1.000000001 ? 1 : f <= 2.000000001 ? 2 : f <= 5.000000001 ? 5 : 10) * pow;
        }

        // Dải giá trị thành dải "tròn": bội số của bước đẹp, phủ trọn [lo, hi].
        public static AxisScale Nice (double lo, double hi, int target = 5, bool includeZero = true) {
            // Non-finite bounds fall back to 0 instead of poisoning the step computation.
            if (!Ok (lo)) lo = 0;
            if (!Ok (hi)) hi = 0;
            if (hi < lo) (lo, hi) = (hi, lo);
            // Widening to include zero keeps the base of every bar, which is drawn from zero,
            // inside the axis.
            if (includeZero) {
                lo = Math.Min (lo, 0);
                hi = Math.Max (hi, 0);
            }
            double span = hi - lo;
            double mag = Math.Max (Math.Abs (lo), Math.Abs (hi));
            // A span that is zero or negligible against the magnitude is padded by 10 % of the
            // magnitude, or by 1 when both bounds are zero; without includeZero, lo = hi = 50
            // becomes 45..55, and all-zero data with includeZero becomes 0..1.
            if (!(span > mag * 1e-12) || span <= 0) {
                double pad = mag > 0 ? mag * 0.1 : 1;
                if (includeZero && lo == 0 && hi == 0) hi = 1;
                else if (includeZero && lo >= 0) hi += pad;
                else if (includeZero && hi <= 0) lo -= pad;
                else { lo -= pad; hi += pad; }
            }
            target = Math.Max (1, target);
            // Worked case: lo −30, hi 370, target 5 gives raw 80, step 100, min floor(−0.3) × 100
            // = −100 and max ceil(3.7) × 100 = 400.
            double step = NiceStep ((hi - lo) / target);
            // The 1e-9 nudges keep a bound already on a multiple, such as 400 / 100 computing as
            // 4.0000000001, from gaining an extra step.
            double min = Math.Floor (lo / step + 1e-9) * step;
            double max = Math.Ceiling (hi / step - 1e-9) * step;
            // This guarantees at least one step between min and max, and also catches NaN
            // comparisons.
            if (!(max - min >= step)) max = min + step;
            return new AxisScale (min, max, step);
        }

        // Số vạch nhãn phải đủ số lẻ để khi bước chia là 0,5 thì 0,5 chứ không phải 1.
        public static string FormatTick (double v, double step) {
            // Non-finite ticks print as an empty label rather than "NaN".
            if (!Ok (v)) return "";
            if (Math.Abs (v) < Math.Abs (step) * 1e-6) v = 0; // tránh "-0"
            // Decimals are the digits needed to show the step: 0.5 gives ceil(0.301) = 1 decimal,
            // 0.05 gives 2, steps of 1 or more (and non-positive steps) give none, and the count
            // never exceeds 6.
            int dec = step >= 1 || !(step > 0)
                 ? 0
                 : Math.Min (6, (int)Math.Ceiling (-Math.Log10 (step) - 1e-9));
            // The format string gives thousands grouping, and VolumeText.Num is the format
            // provider.
            return v.ToString (dec == 0 ? "#,##0" : "#,##0." + new string ('0', dec), VolumeText.Num);
        }

        /// <summary>
        /// Non-finite values become an empty string; dec picks VolumeText.F, otherwise
        /// VolumeText.N.
        /// </summary>
        public static string FormatValue (double v, bool dec) => Ok (v) ? dec ? VolumeText.F (v) : VolumeText.N (v) : "";

        // v[0]+…+v[i], cộng lại từ đầu khi sang nhóm (năm) mới.
        public static List<double> Cumulative (IReadOnlyList<double> values, IReadOnlyList<int>? groups = null) {
            // The result always has one entry per input value; non-finite entries add nothing but
            // still repeat the running total, so a line built from it keeps a point per category.
            var r = new List<double> (values.Count);
            double run = 0;
            for (int i = 0; i < values.Count; i++) {
                // A change of group from the previous index restarts the total, so values [10, 20,
                // 5, 7] with groups [1, 1, 2, 2] give [10, 30, 5, 12]; indices past the end of
                // groups never restart.
                if (groups != null && i > 0 && i < groups.Count && groups[i] != groups[i - 1]) run = 0;
                if (Ok (values[i])) run += values[i];
                r.Add (run);
            }
            return r;
        }

        // Lũy kế khối lượng theo dọc công trình. Khối lượng của mỗi đoạn cộng vào mặt
        // cắt cuối đoạn, hoặc vào mặt cắt đầu đoạn khi cuối đoạn là mặt cắt biên
        // `edgeName`; mặt cắt không có trong danh sách thì bỏ qua.
        public static List<double> SectionCumulative (IReadOnlyList<string> names,
                                                      IReadOnlyList<SectionVolumeRow> rows,
                                                      string edgeName, bool fill = false) {
            // With duplicate section names the later index wins.
            var at = new Dictionary<string, int> ();
            for (int i = 0; i < names.Count; i++)
                at[names[i]] = i;
            var totals = new double[names.Count];
            foreach (var r in rows) {
                // Rows whose end is the edge section credit their start section: with rows A→B cut
                // 100 and B→C cut 40 and edgeName C, B gets 140, so the totals [0, 140, 0]
                // accumulate to [0, 140, 140].
                string end = r.To == edgeName ? r.From : r.To;
                double v = fill ? r.Fill : r.Cut;
                // Rows ending at an unlisted section, or carrying a non-finite volume, are dropped
                // silently.
                if (at.TryGetValue (end, out int i) && Ok (v))
                    totals[i] += v;
            }
            // No groups are passed, so the running volume never restarts along the route.
            return Cumulative (totals);
        }

        // Tiêu đề phụ sang tối đa hai dòng ở điểm ngắt "·" gần giữa nhất.
        public static List<string> WrapSubtitle (string s, double h, double maxWidth) {
            // Text that already fits is returned as its single line.
            if (TextWidth (s, h) <= maxWidth) return [s];
            int at = -1;
            // Every " · " occurrence is scanned, and the one whose index is nearest the middle of
            // the string wins; on a tie the earlier one is kept.
            for (int i = s.IndexOf (" · ", StringComparison.Ordinal);
                 i >= 0;
                 i = s.IndexOf (" · ", i + 1, StringComparison.Ordinal))
                if (at < 0 || Math.Abs (i - s.Length / 2) < Math.Abs (at - s.Length / 2)) at = i;
            // The separator itself is removed and both halves trimmed; either half may still be
            // too wide, which Build handles with Fit, and text without a separator comes back
            // unwrapped.
            return at >= 0
                ? [s[..at].Trim (), s[(at + " · ".Length)..].Trim ()]
                : [s];
        }

        /// <summary>
        /// Truncates text with an ellipsis so its estimated width fits maxWidth; null counts as
        /// empty.
        /// </summary>
        public static string Fit (string s, double h, double maxWidth) {
            s ??= "";
            if (TextWidth (s, h) <= maxWidth) return s;
            // First guess: the number of lowercase-width characters that fit, minus one for the
            // ellipsis, clamped to [1, length]; maxWidth 10 at h 1 gives floor(14.28) − 1 = 13.
            int n = Math.Min (s.Length,
                              Math.Max (1, (int)Math.Floor (maxWidth / (h * CharWidth)) - 1));
            while (n > 1 && TextWidth (s[..n].TrimEnd () + "…", h) > maxWidth) n--;
            return s[..n].TrimEnd () + "…";
        }

        // ── Dàn trang ──────────────────────────────────────────────────────
        //
        // Tiêu đề và tiêu đề phụ căn giữa ở dải trên; chú giải màu căn giữa ở dải
        // dưới đáy khung; phần giữa là vùng vẽ với trục giá trị và trục hạng mục.
        public static ChartLayoutResult Build (ChartData data, double width, double height, double h,
                                               bool valueLabels = true, bool grid = true) {
            // Width and height are set before any checks, so error results still carry the frame
            // size.
            var L = new ChartLayoutResult { Width = width, Height = height };
            // The negated comparisons reject zero, negatives and NaN, and Ok rejects infinities.
            if (!(width > 0) || !(height > 0) || !(h > 0)
                || !Ok (width) || !Ok (height) || !Ok (h)) {
                L.Error = "Rộng, cao, cao chữ của biểu đồ phải là số dương.";
                return L;
            }
            // Every later loop runs over n categories; series shorter than n are padded with NaN
            // just below (a null Line is dropped by OfType).
            int n = data.Categories.Count;
            // With no categories or no bar series, L is returned before any frame line is added.
            if (n == 0 || data.Bars.Count == 0) {
                L.Error = "Không có số liệu để vẽ biểu đồ.";
                return L;
            }

            // Số liệu của một chuỗi được bảo đảm dài bằng hạng mục.
            foreach (var s in data.Bars.Append (data.Line).OfType<ChartSeries> ())
                while (s.Values.Count < n) s.Values.Add (double.NaN);

            // Khung biểu đồ — viền khổ giấy, không phải dữ liệu.
            L.Lines.Add (new ChartSegment (0, 0, width, 0, ChartLineRole.Frame));
            // Coordinates have their origin at the bottom-left with y growing upward, so the frame
            // runs bottom, right, top, left.
            L.Lines.Add (new ChartSegment (width, 0, width, height, ChartLineRole.Frame));
            L.Lines.Add (new ChartSegment (width, height, 0, height, ChartLineRole.Frame));
            L.Lines.Add (new ChartSegment (0, height, 0, 0, ChartLineRole.Frame));

            // Every spacing and text size scales with the text height h, so one value resizes the
            // whole chart consistently.
            double m = h * 0.6;                 // lề
            double tickH = h * 0.8;             // chữ trên trục: dưới chuẩn một chút
            double valH = h * CharWidth;        // chữ giá trị ghi cạnh cột
            double legH = h * 0.8;              // chữ chú giải: nhường tiêu đề

            // top is a cursor that moves down as the title and subtitle rows are placed.
            double top = height - m;

            // — TIÊU ĐỀ, và tiêu đề phụ ngay dưới.
            double titleH = h * 1.4;
            double tw = TextWidth (data.Title, titleH);
            // A title wider than width − 2h is scaled down in proportion, but never below h; for
            // width 100, h 2 and 40 lowercase characters, tw = 78.4 < 96 keeps 2.8, and Fit
            // truncates whatever is still too wide.
            if (tw > width - 2 * h)
                titleH = Math.Max (h, titleH * (width - 2 * h) / tw);
            L.Texts.Add (new ChartText (Fit (data.Title, titleH, width - 2 * h),
                                        width / 2, top, titleH, ChartAlign.TopCenter,
                                        0, ChartTextRole.Title, false));
            top -= titleH;

            // Each subtitle row, at most two of them, is preceded by one margin and takes 0.9 h.
            if (data.Subtitle.Trim ().Length > 0) {
                foreach (var sub in WrapSubtitle (data.Subtitle.Trim (), h * 0.9, width - 2 * h)) {
                    top -= m;
                    L.Texts.Add (new ChartText (Fit (sub, h * 0.9, width - 2 * h),
                                                width / 2, top, h * 0.9, ChartAlign.TopCenter,
                                                0, ChartTextRole.Subtitle, false));
                    top -= h * 0.9;
                }
            }
            // This gap separates the last title row from the plot band.
            top -= h * 1.2;

            // — CHÚ GIẢI MÀU, dưới đáy khung, căn giữa từng hàng.
            var items = data.Bars.Select (s => (s.Name, s.Color, false)).ToList ();
            // The cumulative line is added last and flagged, so its swatch is drawn as a stroke
            // instead of a box.
            if (data.Line != null) items.Add ((data.Line.Name, data.Line.Color, true));
            double swatch = h * 1.6, gapSw = h * 0.4, gapIt = h * 1.5;
            // rows starts with one empty row, so rows[^1] always exists in the loop.
            var rows = new List<List<(string Text, short Color, bool Line, double W)>> {
                new List<(string, short, bool, double)> ()
            };
            double rowW = 0;
            foreach (var (name, color, isLine) in items) {
                // Each name is truncated to fit a row on its own next to its swatch.
                string t = Fit (name, legH, width - 2 * h - swatch - gapSw);
                double itemW = swatch + gapSw + TextWidth (t, legH);
                var cur = rows[^1];
                // Greedy wrapping never leaves a row empty: with width − 2h = 60, gaps of 3 and
                // items 25 wide, the first row holds 25 + 3 + 25 = 53, and the third item would
                // reach 81, so it starts row two.
                if (cur.Count > 0 && rowW + gapIt + itemW > width - 2 * h) {
                    rows.Add (new List<(string, short, bool, double)> ());
                    rowW = 0;
                }
                // rowW counts items and the gaps between them, so it matches thisW below.
                rowW += (rows[^1].Count > 0 ? gapIt : 0) + itemW;
                rows[^1].Add ((t, color, isLine, itemW));
            }
            double legH2 = h * 1.4;
            // legTop is the upper edge of the legend block, and rows stack downward from it; h = 2
            // with two rows gives legTop 6.8 and row centres 5.4 and 2.6.
            double legTop = h * 0.6 + rows.Count * legH2;
            for (int r = 0; r < rows.Count; r++) {
                // Each row is centred on its own measured width.
                double thisW = rows[r].Sum (i => i.W) + gapIt * Math.Max (0, rows[r].Count - 1);
                double x = (width - thisW) / 2;
                double py = legTop - (r + 0.5) * legH2;
                foreach (var (t, color, isLine, itemW) in rows[r]) {
                    // Line entries get a horizontal stroke through the row centre, and bar entries
                    // get a box 0.8 h tall.
                    L.Legend.Add (isLine
                          ? new ChartSwatch (x, py, x + swatch, py, color, true)
                          : new ChartSwatch (x, py - h * 0.4, x + swatch, py + h * 0.4, color, false));
                    L.Texts.Add (new ChartText (t, x + swatch + gapSw, py, legH,
                                                ChartAlign.MiddleLeft, 0, ChartTextRole.Legend, false));
                    x += itemW + gapIt;
                }
            }
            // bottom is the floor left for the axis titles, one h above the legend block.
            double bottom = legTop + h * 1.0;

            // Only ChartData.Horizontal chooses the layout; Levels is the report here that sets
            // it.
            if (data.Horizontal)
                HorizontalLayout (L, data, h, m, tickH, valH, top, bottom, valueLabels, grid);
            else
                VerticalLayout (L, data, h, m, tickH, valH, top, bottom, valueLabels, grid);
            // L is returned even when a layout set Error, keeping whatever was added before that
            // point.
            return L;
        }

        // Miền giá trị của nhiều chuỗi chung một trục — luôn chứa cả 0.
        static (double Lo, double Hi) Range (IEnumerable<ChartSeries> series) {
            // Starting both bounds at 0 makes the range always include zero; with no finite values
            // it stays (0, 0).
            double lo = 0, hi = 0;
            foreach (double v in series.SelectMany (s => s.Values).Where (Ok)) {
                lo = Math.Min (lo, v);
                hi = Math.Max (hi, v);
            }
            return (lo, hi);
        }

        // Thông báo khi chữ và chú giải chiếm hết chỗ vẽ, kèm phần còn thiếu.
        static string TooSmall (double needW, double needH)
            => "Khung biểu đồ quá nhỏ so với cao chữ (chữ và chú giải "
               + "chiếm hết chỗ vẽ cột) — tăng rộng / cao "
               + "hoặc giảm cao chữ"
               + (needW > 0 || needH > 0
                 ? $" (thiếu khoảng {Math.Max (needW, needH):0.#} m)."
                 : ".");

        /// <summary>
        /// Horizontal bars: categories run top to bottom along the left axis, and the value axis
        /// lies along the bottom. Label margins are measured first, and the scale is fixed only
        /// after lo has been widened for negative labels.
        /// </summary>
        static void HorizontalLayout (ChartLayoutResult L, ChartData d, double h, double m,
                                      double tickH, double valH, double top, double bottom,
                                      bool valueLabels, bool grid) {
            int n = d.Categories.Count;
            int nb = d.Bars.Count;
            var (lo, hi) = Range (d.Bars);

            // Category labels are truncated to 35 % of the chart width.
            double maxCat = L.Width * 0.35;
            var cats = d.Categories.Select (c => Fit (c, tickH, maxCat)).ToList ();
            // Left margin: the frame pad, the rotated axis title (h), a margin, the widest
            // category label and a margin.
            double catW = h * 0.6 + h + m + cats.Max (c => TextWidth (c, tickH)) + m;
            // NaN values format as empty strings and add no width.
            double valW = valueLabels
                ? d.Bars.SelectMany (s => s.Values.Select (v => TextWidth (FormatValue (v, s.Decimal), valH)))
                        .DefaultIfEmpty (0)
                        .Max ()
                : 0;
            // Chỗ cho nhãn giá trị bên phải, không quá một phần tư bề rộng khung.
            double rightLab = h * 0.6 + (valueLabels ? Math.Min (valW, L.Width * 0.25) + m : h);
            // The plot floor sits above the value axis title, a margin, the tick labels and
            // another margin.
            double plotBottom = bottom + h + m + tickH + m;
            double x0 = catW;
            double x1 = L.Width - rightLab;
            // Both plot dimensions must be at least 6h; the deficits go to TooSmall, and the early
            // return leaves the frame, titles and legend without a plot.
            if (x1 - x0 < 6 * h || top - plotBottom < 6 * h) { L.Error = TooSmall (6 * h - (x1 - x0), 6 * h - (top - plotBottom)); return; }

            // Có giá trị âm thì nới trục về bên trái để nhãn của cột âm còn chỗ.
            if (valueLabels && lo < 0) {
                // frac is the share of the plot a label needs, capped at 35 %; subtracting span ×
                // frac / (1 − frac) makes the added part exactly frac of the new span, so lo −100,
                // hi 300 with frac 0.2 becomes lo −200, and 100 of 500 is 20 %.
                double frac = Math.Min (0.35, (valW + m) / (x1 - x0));
                lo -= (hi - lo) * frac / (1 - frac);
            }
            var vs = Nice (lo, hi);
            // SetPlot stores the plot rectangle and the value scale in L for later drawing.
            SetPlot (L, x0, plotBottom, x1, top, vs);

            // X maps a value to x through the scale fraction, clamped to [0, 1] so a bar never
            // runs past the plot edges.
            Func<double, double> X = x => x0 + Math.Max (0, Math.Min (1, vs.Fraction (x))) * (x1 - x0);

            foreach (double t in vs.Ticks ()) {
                double px = X (t);
                // Grid lines that coincide with the plot edges are skipped, since the axes are
                // drawn there.
                if (grid && px > x0 + 1e-9 && px < x1 - 1e-9)
                    L.Lines.Add (new ChartSegment (px, plotBottom, px, top, ChartLineRole.Grid));
                L.Lines.Add (new ChartSegment (px, plotBottom, px, plotBottom - h * 0.4, ChartLineRole.Tick));
                L.Texts.Add (new ChartText (FormatTick (t, vs.Step), px, plotBottom - h * 0.4 - m * 0.5,
                                            tickH, ChartAlign.TopCenter, 0, ChartTextRole.Tick, true));
            }
            L.Lines.Add (new ChartSegment (x0, plotBottom, x1, plotBottom, ChartLineRole.Axis));
            L.Lines.Add (new ChartSegment (x0, plotBottom, x0, top, ChartLineRole.Axis));
            // A zero line is drawn only when the axis actually spans both signs.
            if (vs.Min < 0 && vs.Max > 0)
                L.Lines.Add (new ChartSegment (X (0), plotBottom, X (0), top, ChartLineRole.Zero));

            // — TIÊU ĐỀ HAI TRỤC: dưới (giá trị) và trái (hạng mục, quay đứng).
            L.Texts.Add (new ChartText (Fit (d.ValueTitle, h, x1 - x0),
                                        (x0 + x1) / 2, bottom, h, ChartAlign.BottomCenter,
                                        0, ChartTextRole.AxisTitle, false));
            // The category title is rotated 90°, so its length is fitted to the plot height.
            L.Texts.Add (new ChartText (Fit (d.CategoryTitle, h, top - plotBottom),
                                        h * 0.6 + h / 2, (plotBottom + top) / 2, h,
                                        ChartAlign.MiddleCenter, 90, ChartTextRole.AxisTitle, false));

            // With a plot 100 high, n = 5 and two series, slot is 20, bw 14 and barW 7.
            double slot = (top - plotBottom) / n;
            double bw = slot * CharWidth;             // khối nhóm giữ nguyên tỉ lệ
            double barW = bw / nb;                    // như khi nhóm được nhiều cột — chỉ cột mỏng đi
            // Label height is limited to 85 % of bar thickness, and all labels are dropped when
            // that falls under a quarter of h.
            double labApart = Math.Min (valH, barW * 0.85);
            bool labelBars = valueLabels && labApart >= h * 0.25;

            for (int c = 0; c < n; c++) {
                // The first category is placed at the top slot.
                double cy = top - (c + 0.5) * slot;
                L.Texts.Add (new ChartText (cats[c], x0 - m, cy, tickH, ChartAlign.MiddleRight,
                                            0, ChartTextRole.Category, false));
                for (int b = 0; b < nb; b++) {
                    double v = d.Bars[b].Values[c];
                    // NaN or zero values produce neither a bar nor a label.
                    if (!Ok (v) || v == 0) continue;
                    // Series b starts b bar thicknesses below the top of the group, so series 0 is
                    // uppermost.
                    double yA = cy + bw / 2 - b * barW;   // cột trên cùng trải xuống dưới
                    double yB = yA - barW;
                    double zero = X (0), pos = X (v);
                    // A bar that collapses to zero length after clamping is skipped.
                    if (Math.Abs (pos - zero) < 1e-9) continue;
                    L.Bars.Add (new ChartBar (Math.Min (zero, pos), yB,
                                              Math.Max (zero, pos), yA, b, c, v, d.Bars[b].Color));
                    // A label is omitted when its text contains only zeros, spaces, separators or
                    // minus signs, and when the bar is shorter than a quarter of the label height.
                    if (labelBars && FormatValue (v, d.Bars[b].Decimal).Trim ("0 ,.-".ToCharArray ()).Length > 0
                        && Math.Abs (pos - zero) >= labApart * 0.25) {
                        // Positive labels sit just right of the bar end, and negative ones just
                        // left of it.
                        bool right = v > 0;
                        L.Texts.Add (new ChartText (FormatValue (v, d.Bars[b].Decimal),
                                                    right ? pos + m * 0.5 : pos - m * 0.5,
                                                    (yB + yA) / 2, labApart,
                                                    right ? ChartAlign.MiddleLeft : ChartAlign.MiddleRight,
                                                    0, ChartTextRole.Value, true));
                    }
                }
            }
        }

        // Cột đứng: hạng mục trên trục hoành (theo vị trí thực nếu có), trục giá trị
        // bên trái, đường lũy kế theo trục phụ bên phải. Nhãn hạng mục quay đứng khi
        // không vừa bề rộng một ô.
        static void VerticalLayout (ChartLayoutResult L, ChartData d, double h, double m,
                                    double tickH, double valH, double top, double bottom,
                                    bool valueLabels, bool grid) {
            // Vertical bars: x positions come from real stations when usable. A secondary scale on
            // the right serves the running-total curve.
            int n = d.Categories.Count;
            int nb = d.Bars.Count;
            var (lo, hi) = Range (d.Bars);

            // Lề trái đủ cho nhãn vạch chia của một dải ước lượng rộng hơn dải thật.
            var rough = Nice (lo - (hi - lo) * 0.5 * (lo < 0 ? 1 : 0), hi + (hi - lo) * 0.5);
            // catW holds the left margin here, and further down it is reused for the height of the
            // category label band.
            double catW = h * 0.6 + h + m
                  + rough.Ticks ().Select (t => TextWidth (FormatTick (t, rough.Step), tickH)).Max ()
                  + m;
            // The line is used only when it has at least one finite value.
            var line = d.Line != null && d.Line.Values.Any (Ok) ? d.Line : null;
            AxisScale? sec = null;
            double rightLab = h * 1.2;
            if (line != null) {
                var (secLo, secHi) = Range (new[] { line });
                // The secondary top is raised 8 % so the curve end and its label stay below the
                // plot top.
                var secScale = Nice (secLo, secHi + (secHi - secLo) * 0.08);
                sec = secScale;
                // Right margin: tick, margin, widest secondary tick label, margin, rotated
                // secondary title (h) and frame pad.
                rightLab = h * 0.4 + m + secScale.Ticks ().Max (t => TextWidth (FormatTick (t, secScale.Step), tickH)) + m + h + h * 0.6;
            }
            double x0 = catW;
            double x1 = L.Width - rightLab;
            // Only width is checked here, because the height depends on the label band computed
            // below.
            if (x1 - x0 < 6 * h) { L.Error = TooSmall (6 * h - (x1 - x0), 0); return; }

            // — TÂM TỪNG HẠNG MỤC: theo vị trí thực (lý trình) khi đủ và hợp lệ, ô rộng
            // bằng khoảng cách nhỏ nhất giữa hai vị trí; không thì chia đều.
            var xs = new double[n];
            var pos = d.Positions;
            double minGap = 0;
            // Thiếu vị trí cho một hạng mục nào đó thì chia đều.
            if (pos != null && pos.Count >= n && n > 1) {
                if (pos.Take (n).All (Ok)) {
                    var s = pos.Take (n).OrderBy (p => p).ToList ();
                    // minGap is the smallest positive gap between sorted stations, so duplicates
                    // are ignored; when all stations are equal it stays 0 and spacing falls back
                    // to even.
                    minGap = Enumerable.Range (1, n - 1)
                           .Select (i => s[i] - s[i - 1])
                           .Where (g => g > 1e-9).DefaultIfEmpty (0).Min ();
                }
            }
            if (minGap > 0) {
                // The span extends half a gap past both ends so the end groups fit; stations 0,
                // 20, 50 give minGap 20 and a span of −10..60, which puts station 20 at 30/70 of
                // the width.
                double span0 = pos.Take (n).Min () - minGap / 2;
                double span1 = pos.Take (n).Max () + minGap / 2;
                for (int c = 0; c < n; c++)
                    xs[c] = x0 + (pos[c] - span0) / (span1 - span0) * (x1 - x0);
            } else {
                double slot0 = (x1 - x0) / n;
                for (int c = 0; c < n; c++)
                    xs[c] = x0 + (c + 0.5) * slot0;
            }
            // slot is minGap's share of the plot width; in that example a 140-wide plot gives
            // 20/70 × 140 = 40.
            double slot = minGap > 0 ? minGap / ((pos.Take (n).Max () + minGap / 2) - (pos.Take (n).Min () - minGap / 2)) * (x1 - x0)
                                     : (x1 - x0) / n;
            double bw = slot * CharWidth;
            // Bars are kept at least 0.15 h wide, so a group may be wider than bw (handled where
            // bars are placed).
            double barW = Math.Max (bw / nb, h * 0.15);

            // Nhãn hạng mục quay đứng khi không vừa ô; có vị trí thực thì ghi kèm
            // vị trí trong ngoặc.
            double maxCat = L.Height * 0.3;
            bool annotated = minGap > 0;
            var labels = d.Categories.Select ((c, i) => c).ToList ();
            // Labels are rotated when any name, or any formatted station, is wider than 95 % of a
            // slot.
            bool rotated = labels.Any (c => TextWidth (c, tickH) > slot * 0.95)
                || annotated && Enumerable.Take (pos, n).Any (p =>
                       TextWidth (FormatValue (p, true), tickH * 0.85) > slot * 0.95);
            if (rotated) {
                if (annotated)
                    labels = labels.Select ((c, i) => $"{c} ({FormatValue (pos[i], true)})").ToList ();
                labels = labels.Select (c => Fit (c, tickH, maxCat)).ToList ();
                // catW now becomes the height of the label band: the longest rotated label, or one
                // row of tickH plus an optional smaller station row.
                catW = labels.Max (c => TextWidth (c, tickH));
            } else {
                catW = tickH + (annotated ? m * 0.5 + tickH * 0.85 : 0);
            }
            // Chân vùng vẽ nằm trên tiêu đề trục hoành và dải nhãn hạng mục.
            double plotBottom = bottom + h + m + catW + m * 1.5;
            double y0 = plotBottom;
            double y1 = top;
            // The plot height must be at least 6h after the label band has been removed.
            if (y1 - y0 < 6 * h) { L.Error = TooSmall (0, 6 * h - (y1 - y0)); return; }

            // labGap is the value label height; rotated labels are also limited to 90 % of the bar
            // width.
            double labGap = Math.Min (valH, barW * 0.9);
            bool rightV = false;
            double labPeak = 0;
            bool avail = valueLabels;
            if (avail) {
                labPeak = d.Bars.SelectMany (s => s.Values.Select (v => TextWidth (FormatValue (v, s.Decimal), valH)))
                          .DefaultIfEmpty (0).Max ();
                // Labels are rotated along the bar when the widest one is wider than a bar.
                rightV = labPeak > barW * 1.05;
                if (!rightV) labGap = valH;
                // Labels under a quarter of h are turned off and the range is left unwidened.
                if (labGap < h * 0.25) avail = false;
                else {
                    // extra is the room a label takes beyond the bar end, either rotated label
                    // length at its height or text height, plus a margin; frac is capped at 40 %
                    // and applied like the horizontal case, so lo 0, hi 100, frac 0.2 gives hi
                    // 125.
                    double extra = (rightV ? labPeak * labGap / valH : labGap) + m;
                    double frac = Math.Min (0.4, extra / (y1 - y0));
                    // An all-zero range skips widening.
                    double dLo = Math.Max (hi - lo, 0);
                    if (dLo > 0) {
                        if (hi > 0) hi += dLo * frac / (1 - frac);
                        if (lo < 0) lo -= dLo * frac / (1 - frac);
                    }
                }
            }
            var vs = Nice (lo, hi);
            SetPlot (L, x0, y0, x1, y1, vs);
            // The secondary scale is stored even though the curve is drawn last.
            L.Secondary = sec;

            // Y maps a value to y through the primary scale, clamped to the plot.
            Func<double, double> Y = v => y0 + Math.Max (0, Math.Min (1, vs.Fraction (v))) * (y1 - y0);

            foreach (double t in vs.Ticks ()) {
                double py = Y (t);
                if (grid && py > y0 + 1e-9 && py < y1 - 1e-9)
                    L.Lines.Add (new ChartSegment (x0, py, x1, py, ChartLineRole.Grid));
                L.Lines.Add (new ChartSegment (x0, py, x0 - h * 0.4, py, ChartLineRole.Tick));
                L.Texts.Add (new ChartText (FormatTick (t, vs.Step), x0 - h * 0.4 - m * 0.5, py,
                                            tickH, ChartAlign.MiddleRight, 0, ChartTextRole.Tick, true));
            }
            L.Lines.Add (new ChartSegment (x0, y0, x1, y0, ChartLineRole.Axis));
            L.Lines.Add (new ChartSegment (x0, y0, x0, y1, ChartLineRole.Axis));
            if (vs.Min < 0 && vs.Max > 0)
                L.Lines.Add (new ChartSegment (x0, Y (0), x1, Y (0), ChartLineRole.Zero));

            L.Texts.Add (new ChartText (Fit (d.ValueTitle, h, y1 - y0), h * 0.6 + h / 2,
                                        (y0 + y1) / 2, h, ChartAlign.MiddleCenter, 90,
                                        ChartTextRole.AxisTitle, false));
            L.Texts.Add (new ChartText (Fit (d.CategoryTitle, h, x1 - x0), (x0 + x1) / 2, bottom,
                                        h, ChartAlign.BottomCenter, 0, ChartTextRole.AxisTitle, false));

            // Nhãn quay đứng quá sát nhau thì bỏ bớt để chữ không đè lên nhau.
            bool[] showLabel = CategoryLabelsToShow (xs, tickH * 1.5);
            // showLabel is consulted only for rotated labels; horizontal labels are always drawn.
            for (int c = 0; c < n; c++) {
                double cx = xs[c];
                // Nét dọc bên dưới đánh dấu từng hạng mục trên trục hoành.
                L.Lines.Add (new ChartSegment (cx, y0, cx, y0 - h * 0.3, ChartLineRole.Tick));
                if (rotated) {
                    if (showLabel[c])
                        L.Texts.Add (new ChartText (labels[c], cx, y0 - h * 0.3 - m * 0.5,
                                                    tickH, ChartAlign.MiddleRight, 90,
                                                    ChartTextRole.Category, false));
                } else {
                    L.Texts.Add (new ChartText (labels[c], cx, y0 - h * 0.3 - m * 0.5,
                                                tickH, ChartAlign.TopCenter, 0,
                                                ChartTextRole.Category, false));
                    // Unrotated labels get the station on a smaller second row beneath them.
                    if (annotated)
                        L.Texts.Add (new ChartText (FormatValue (pos[c], true), cx,
                                                    y0 - h * 0.3 - m - tickH,
                                                    tickH * 0.85, ChartAlign.TopCenter, 0,
                                                    ChartTextRole.Category, true));
                }
                for (int b = 0; b < nb; b++) {
                    double v = d.Bars[b].Values[c];
                    if (!Ok (v) || v == 0) continue;
                    // The group is centred on the category x and uses the larger of bw and the
                    // actual bar total; bw 14, three series and barW 4.67 starts at cx − 7.
                    double xA = cx - Math.Max (bw, barW * nb) / 2 + b * barW;
                    double xB = xA + barW;
                    double zero = Y (0), py = Y (v);
                    if (Math.Abs (py - zero) < 1e-9) continue;
                    L.Bars.Add (new ChartBar (xA, Math.Min (zero, py), xB,
                                              Math.Max (zero, py), b, c, v, d.Bars[b].Color));
                    if (avail) {
                        string lab = FormatValue (v, d.Bars[b].Decimal);
                        // Labels reading as zero, or on bars shorter than a quarter of the label
                        // height, are skipped, but the bar itself stays.
                        if (lab.Trim ("0 ,.-".ToCharArray ()).Length == 0
                            || Math.Abs (py - zero) < labGap * 0.25) continue;
                        double cx1 = (xA + xB) / 2;
                        // Rotated labels run along the bar past its end; flat labels sit centred
                        // above positive bars and below negative ones.
                        L.Texts.Add (rightV
                              ? new ChartText (lab, cx1, v > 0 ? py + m * 0.5 : py - m * 0.5,
                                               labGap, v > 0 ? ChartAlign.MiddleLeft : ChartAlign.MiddleRight, 90,
                                               ChartTextRole.Value, true)
                              : new ChartText (lab, cx1, v > 0 ? py + m * 0.5 : py - m * 0.5,
                                               labGap, v > 0 ? ChartAlign.BottomCenter : ChartAlign.TopCenter, 0,
                                               ChartTextRole.Value, true));
                    }
                }
            }

            // — ĐƯỜNG LŨY KẾ theo trục phụ bên phải.
            if (line != null && sec != null) {
                var secAxis = sec;
                Func<double, double> S = v => y0 + Math.Max (0, Math.Min (1, secAxis.Fraction (v))) * (y1 - y0);
                // CurveColor carries the line colour separately, because curve points hold no
                // colour.
                L.CurveColor = line.Color;
                // A right axis is drawn only when a curve exists.
                L.Lines.Add (new ChartSegment (x1, y0, x1, y1, ChartLineRole.Axis));
                foreach (double t in secAxis.Ticks ()) {
                    double py = S (t);
                    L.Lines.Add (new ChartSegment (x1, py, x1 + h * 0.4, py, ChartLineRole.Tick));
                    L.Texts.Add (new ChartText (FormatTick (t, secAxis.Step), x1 + h * 0.4 + m * 0.5,
                                                py, tickH, ChartAlign.MiddleLeft, 0, ChartTextRole.Tick, true));
                }
                L.Texts.Add (new ChartText (Fit (d.SecondaryTitle, h, y1 - y0),
                                            L.Width - h * 0.6 - h / 2, (y0 + y1) / 2, h,
                                            ChartAlign.MiddleCenter, 90, ChartTextRole.AxisTitle, false));

                for (int c = 0; c < n; c++) {
                    // Non-finite values add no point, so the curve joins the remaining points
                    // across gaps at their category x positions.
                    if (!Ok (line.Values[c])) continue;
                    L.Curve.Add ((xs[c], S (line.Values[c])));
                }
                if (L.Curve.Count > 0 && valueLabels) {
                    var (lastX, lastY) = L.Curve[^1];
                    // The label shows the last finite value, which matches the last curve point
                    // when the series has no entries past n.
                    double val = line.Values.Where (Ok).Last ();
                    L.Texts.Add (new ChartText (FormatValue (val, line.Decimal),
                                                lastX - m * 0.5, lastY + m * CharWidth,
                                                valH, ChartAlign.BottomRight, 0, ChartTextRole.Value, true));
                }
            }
        }

        // Nhãn đặt dọc trên trục hoành: hai nhãn gần nhau hơn `minGap` thì chỉ giữ
        // một. Giữ nhãn đầu tiên, và luôn giữ nhãn cuối cùng (bỏ nhãn giữ ngay trước
        // nó nếu hai nhãn lấn nhau).
        public static bool[] CategoryLabelsToShow (IReadOnlyList<double> centers, double minGap) {
            // Labels are visited in order of position, and each is kept when it lies at least
            // minGap after the last kept one; an empty list gives an empty result.
            int n = centers.Count;
            var keep = new bool[n];
            var order = Enumerable.Range (0, n).OrderBy (i => centers[i]).ToList ();
            int last = -1;
            foreach (int i in order) {
                if (last < 0 || centers[i] - centers[last] >= minGap) {
                    keep[i] = true;
                    last = i;
                }
            }
            if (n > 1) {
                int end = order[^1];
                // When the rightmost label was dropped, the last kept one gives way to it: centres
                // 0, 10, 15, 20 with minGap 12 keep 0 and 15, then swap 15 for 20; centres 0 and 5
                // end up showing only 5.
                if (!keep[end]) {
                    keep[last] = false;
                    keep[end] = true;
                }
            }
            return keep;
        }

        /// <summary>
        /// Records the plot rectangle and primary scale in L; both layouts call it after their size
        /// checks pass.
        /// </summary>
        static void SetPlot (ChartLayoutResult L, double x0, double y0, double x1, double y1, AxisScale sc) {
            L.PlotX0 = x0;
            L.PlotY0 = y0;
            L.PlotX1 = x1;
            L.PlotY1 = y1;
            L.Value = sc;
        }

        // ── Biểu đồ của từng báo cáo ──────────────────────────────────────

        // Khối lượng đào/đắp theo TỪNG MỨC CAO ĐỘ, bỏ các mức rỗng ở hai đầu.
        public static ChartData Levels (
            IReadOnlyList<(string Label, double Cut, double Fill)> levels,
            string subtitle, short cutColor, short fillColor, string title = "") {
            // Empty levels are trimmed from both ends only; interior empty levels stay, and when
            // all are empty the loops stop with a single level left.
            int a = 0, b = levels.Count - 1;
            while (a < b && Empty (levels[a])) a++;
            while (b > a && Empty (levels[b])) b--;
            // An empty list would make b = −1, so slicing is skipped.
            if (levels.Count > 0)
                levels = levels.Skip (a).Take (b - a + 1).ToList ();
            // The totals shown in the legend names sum finite values of the kept levels.
            double cut = levels.Sum (l => Ok (l.Cut) ? l.Cut : 0);
            double fill = levels.Sum (l => Ok (l.Fill) ? l.Fill : 0);
            var data = new ChartData {
                Title = title.Trim ().Length > 0
                      ? title.Trim ()
                      : "BIỂU ĐỒ KHỐI LƯỢNG ĐÀO / ĐẮP THEO MỨC",
                Subtitle = subtitle,
                Horizontal = true,
                CategoryTitle = "Mức (m)",
                ValueTitle = "Khối lượng (m³)",
                Categories = levels.Select (l => l.Label).ToList (),
                Bars = new List<ChartSeries> {
                    new () { Name = "Đào — Σ " + VolumeText.N (cut) + " m³", Color = cutColor,
                             Values = levels.Select (l => l.Cut).ToList () },
                },
            };
            // A fill series is added only when some level has fill of at least 0.5 in magnitude;
            // otherwise the chart shows cut alone.
            if (levels.Any (l => Ok (l.Fill) && Math.Abs (l.Fill) >= 0.5))
                data.Bars.Add (new ChartSeries
                {
                    Name = "Đắp — Σ " + VolumeText.N (fill) + " m³", Color = fillColor,
                    Values = levels.Select (l => l.Fill).ToList ()
                });
            return data;
        }

        /// <summary>
        /// A level counts as empty when both cut and fill are non-finite or below 0.5 in magnitude;
        /// the negated comparison also treats NaN as empty.
        /// </summary>
        internal static bool Empty ((string Label, double Cut, double Fill) l)
            => (!Ok (l.Cut) || !(Math.Abs (l.Cut) >= 0.5))
               && (!Ok (l.Fill) || !(Math.Abs (l.Fill) >= 0.5));

        // Mặt cắt ngang theo lý trình: diện tích đào/đắp dạng cột, khối lượng lũy kế
        // dọc công trình dạng đường theo trục phụ bên phải.
        public static ChartData Sections (
            IReadOnlyList<(string Label, double Station, double Cut, double Fill)> sections,
            IReadOnlyList<double>? cumulative,
            string subtitle, short cutColor, short fillColor, short lineColor,
            string title = "", bool cumulativeFill = false) {
            // cumulativeFill only changes the wording; the cumulative values are passed in by the
            // caller.
            string cumNoun = cumulativeFill ? "V đắp" : "V đào";
            var data = new ChartData {
                Title = title.Trim ().Length > 0
                      ? title.Trim ()
                      : "BIỂU ĐỒ DIỆN TÍCH VÀ KHỐI LƯỢNG THEO MẶT CẮT",
                Subtitle = subtitle,
                CategoryTitle = "Mặt cắt — lý trình (m)",
                ValueTitle = "Diện tích (m²)",
                SecondaryTitle = cumNoun + " lũy kế (m³)",
                Categories = sections.Select (s => s.Label).ToList (),
                Positions = sections.Select (s => s.Station).ToList (),
                Bars = new List<ChartSeries> {
                    new () { Name = "S đào (m²)", Color = cutColor, Decimal = true,
                             Values = sections.Select (s => s.Cut).ToList () },
                },
            };
            // Fill areas use a finer 0.005 threshold than the 0.5 used for level volumes.
            if (sections.Any (s => Ok (s.Fill) && Math.Abs (s.Fill) >= 0.005))
                data.Bars.Add (new ChartSeries
                {
                    Name = "S đắp (m²)", Color = fillColor, Decimal = true,
                    Values = sections.Select (s => s.Fill).ToList ()
                });
            // The line total is taken from the last cumulative entry, and the entries must follow
            // the section order; Build pads a short list with NaN.
            if (cumulative != null && cumulative.Count > 0) {
                data.Line = new ChartSeries
                {
                    Name = cumNoun + " lũy kế — Σ "
                         + VolumeText.N (cumulative[^1]) + " m³",
                    Color = lineColor, Values = cumulative.ToList ()
                };
            }
            return data;
        }

        // Khối lượng theo kỳ: mỗi chuỗi một màu cột; đường lũy kế của một chuỗi,
        // tính lại từ đầu mỗi năm.
        public static ChartData Periods (
            IReadOnlyList<string> periods, IReadOnlyList<int> years,
            IReadOnlyList<(string Name, IReadOnlyList<double> Values, short Color)> series,
            int cumulativeOf, string unit, string subtitle, short lineColor, string title) {
            // Each bar name shows the sum of that series' finite values.
            var data = new ChartData {
                Title = title, Subtitle = subtitle,
                CategoryTitle = "Kỳ", ValueTitle = "Khối lượng (" + unit + ")",
                SecondaryTitle = "Lũy kế năm (" + unit + ")",
                Categories = periods.ToList (),
                Bars = series.Select (s => new ChartSeries
                {
                    Name = s.Name + " — Σ " + VolumeText.N (s.Values.Where (Ok).Sum ())
                         + " " + unit,
                    Color = s.Color, Values = s.Values.ToList ()
                }).ToList ()
            };
            // An index outside the series list, such as −1, produces no line.
            if (cumulativeOf >= 0 && cumulativeOf < series.Count) {
                // The running total restarts whenever years changes between neighbouring periods.
                if (series[cumulativeOf].Values.Any (Ok))
                    data.Line = new ChartSeries
                    {
                        Name = "Lũy kế năm "
                             + series[cumulativeOf].Name.ToLowerInvariant ()
                             + " (" + unit + ")",
                        Color = lineColor,
                        Values = Cumulative (series[cumulativeOf].Values, years)
                    };
            }
            return data;
        }
    }
}
