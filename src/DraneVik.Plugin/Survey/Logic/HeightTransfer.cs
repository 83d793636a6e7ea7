/*
 * Computes height transfer three ways: down a vertical shaft, along chained trigonometric legs,
 * and by levelling stations. It then turns each result into report tables. Shaft calls ShaftRun
 * once per non-empty run, averages the runs and checks them against limits read from ShaftLimits
 * by key. Trigonometric and Leveling validate and reduce each leg, build cumulative heights when a
 * start height is given, and add DirectionCheck entries and warnings. The three *Sheet methods
 * only format an already computed result, so each must be called after its calculation method.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace DraneVik.Plugin.Features.Survey.Logic
{
    public static class HeightTransfer
    {
        static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
        /// <summary>
        /// Formats with exactly d decimals in the invariant culture, so the decimal separator is
        /// always a dot; for example F(1.23456, 4) gives "1.2346".
        /// </summary>
        static string F(double v, int d = 3) => v.ToString("0." + new string('0', d), Inv);

        /// <summary>
        /// Reduces one shaft run to a corrected length and the height difference dh = a − l − b. A
        /// missing a or b, unequal tape reading counts, or no length readings throw
        /// ArgumentException prefixed with the label.
        /// </summary>
        public static ShaftHeightRunResult ShaftRun(ShaftHeightRun r, ShaftHeightOptions o, string label)
        {
            double a = r.RodTop ?? throw new ArgumentException(label + ": thiếu số đọc mia trên mốc mặt đất (a).");
            double b = r.RodBottom ?? throw new ArgumentException(label + ": thiếu số đọc mia trên mốc dưới hầm (b).");
            List<double> L;
            // In EDM mode each Bottom value is already a full length and Top is ignored.
            if (o.Mode == ShaftLengthMode.Edm) L = r.Bottom.ToList();
            else
            {
                if (r.Top.Count != r.Bottom.Count)
                    throw new ArgumentException($"{label}: số lần đọc thước trên ({r.Top.Count}) và dưới ({r.Bottom.Count}) không bằng nhau.");
                // For a tape, each length is the absolute difference of paired readings. For
                // example, top 0.512 and bottom 125.843 give 125.331 m, whichever end reads
                // higher.
                L = r.Top.Zip(r.Bottom, (t, d) => Math.Abs(d - t)).ToList();
            }
            if (L.Count == 0) throw new ArgumentException(label + ": chưa có số đọc chiều dài.");
            var lm = L.Average();
            var spread = (L.Max() - L.Min()) * 1000; // m → mm
            // Calibration is given in mm per 100 m and converted to metres. For example, 125.331 m
            // at 2 mm/100 m gives 125.331·2/1000/100 ≈ 0.0025 m.
            double calib = o.Mode == ShaftLengthMode.TapeSteel ? lm * o.CalibMmPer100 / 1000 / 100 : 0;
            // Temperature correction is applied only to a steel tape and only when both
            // temperatures are present. It uses their mean minus the reference T0, scaled by the
            // expansion coefficient and the mean length.
            double temp = o.Mode == ShaftLengthMode.TapeSteel && r.T1.HasValue && r.T2.HasValue
                ? lm * o.Expansion * ((r.T1!.Value + r.T2!.Value) / 2 - o.T0)
                : 0;
            double lCorr = lm + calib + temp;
            // Example: a = 1.500, corrected l = 125.3335 and b = 1.200 give dh = −125.0335 m,
            // which is negative going down.
            double dh = a - lCorr - b;
            return new ShaftHeightRunResult(L, spread, lm, calib, temp, lCorr, dh);
        }

        public static ShaftHeightResult Shaft(IReadOnlyList<ShaftHeightRun> runs, ShaftHeightOptions o,
            double? hTop, ShaftLimits lim)
        {
            // Empty runs are dropped before numbering, so "Lần 2" means the second non-empty run,
            // not the second input row.
            var used = runs.Where(r => !r.IsEmpty).ToList();
            if (used.Count == 0) throw new ArgumentException("Chưa có số liệu chuyền cao lần nào.");
            var res = used.Select((r, i) => ShaftRun(r, o, used.Count > 1 ? $"Lần {i + 1}" : "Lần 1")).ToList();
            double dh = res.Average(x => x.Dh);
            // A positive o.Depth overrides the measured depth used in the tolerance; otherwise the
            // mean corrected length stands in.
            double depth = o.Depth > 0 ? o.Depth : res.Average(x => x.LCorr);
            // The tolerance grows linearly with depth: cc.shaft_a + cc.shaft_b·depth, in mm.
            double limitMm = lim["cc.shaft_a"] + lim["cc.shaft_b"] * depth;

            // Only the first two runs are compared; any further runs still enter the mean dh but
            // not this difference.
            double? diffMm = res.Count >= 2 ? (res[1].Dh - res[0].Dh) * 1000 : null;
            var r = new ShaftHeightResult
            {
                Dh = dh,
                DiffMm = diffMm,
                LimitMm = limitMm,
                HBottom = hTop is double t ? t + dh : null,
            };
            r.Runs.AddRange(res);

            for (int i = 0; i < res.Count; i++)
                r.Checks.Add(new DirectionCheck(
                    $"Lần {i + 1}: chênh các số đọc chiều dài trong trạm ({res[i].L.Count} lần)",
                    $"{res[i].SpreadMm:0.0} mm", lim.Text("cc.station", "≤"),
                    res[i].SpreadMm <= lim["cc.station"] + 1e-9, lim.Clause("cc.station")));

            string rule = $"≤ {lim["cc.shaft_a"]:0.##} + {lim["cc.shaft_b"]:0.##}·{depth:0} = {limitMm:0.0} mm";
            // With a single run the pair check is still added, but recorded as failed with "chưa
            // có lần 2", so reports always show it.
            r.Checks.Add(diffMm.HasValue
                ? new DirectionCheck("Hai lần chuyền độc lập lệch nhau", $"{Math.Abs(diffMm.Value):0.0} mm", rule,
                    Math.Abs(diffMm.Value) <= limitMm + 1e-9, lim.Clause("cc.shaft_a"))
                : new DirectionCheck("Hai lần chuyền độc lập lệch nhau", "chưa có lần 2", rule, false, lim.Clause("cc.shaft_a")));

            if (res.Count < 2) r.Warnings.Add("Mới có 1 lần chuyền — TCVN yêu cầu chuyền 2 lần độc lập (10.1.3).");
            if (res.Any(x => x.L.Count < 10)) r.Warnings.Add("Thông thường đọc thước mỗi bên khoảng 10 lần (10.1.4).");
            // Lambda parameter r here shadows the result variable r by name only; it refers to
            // each used run.
            if (o.Mode == ShaftLengthMode.TapeSteel && used.Any(r => !r.T1.HasValue || !r.T2.HasValue))
                r.Warnings.Add("Chưa nhập nhiệt độ trên / dưới — chưa hiệu chỉnh nhiệt độ thước.");
            if (!hTop.HasValue) r.Warnings.Add("Chưa có độ cao mốc mặt đất — chỉ tính được chênh cao.");
            return r;
        }

        /// <summary>Lượng giác một cạnh: (cạnh nghiêng, góc từ nguồn) → (chênh ngang, chênh cao).</summary>
        static (double Horiz, double H) Trig(double s, double v, bool zenith, double hi, double ht)
        {
            // A zenith distance is turned into an elevation angle by 90 − v before conversion. For
            // example, zenith 60 becomes elevation 30.
            double rad = Angle.ToRad(zenith ? 90 - v : v);
            // Example: s = 100, angle 30, hi = 1.5, ht = 1.2 gives horizontal 86.603 m and height
            // 50 + 0.3 = 50.3 m.
            return (s * Math.Cos(rad), s * Math.Sin(rad) + hi - ht);
        }

        public static TrigResult Trigonometric(IReadOnlyList<TrigLeg> legs, bool zenith, double? hStart,
            double? vertAccuracy, IReadOnlyList<double> mo, double? readPrecision, ShaftLimits lim)
        {
            var done = new List<TrigLegResult>();
            // Legs with both names blank are skipped silently; any other leg must have forward
            // slope and angle or an exception is thrown.
            foreach (var l in legs.Where(l => l.From.Trim().Length > 0 || l.To.Trim().Length > 0))
            {
                string tag = l.From.Trim() + " → " + l.To.Trim();
                double fs = l.SlopeF ?? throw new ArgumentException($"Cạnh {tag}: thiếu cạnh nghiêng / góc đứng đo đi.");
                double fv = l.VertF ?? throw new ArgumentException($"Cạnh {tag}: thiếu cạnh nghiêng / góc đứng đo đi.");
                var f = Trig(fs, fv, zenith, l.HiF ?? 0, l.HtF ?? 0);

                double? hb = null, hq = null;
                // A backward measurement is used only when both slope and angle are present; a
                // partial one is ignored.
                if (l.SlopeB is double bs && l.VertB is double bv)
                {
                    var b = Trig(bs, bv, zenith, l.HiB ?? 0, l.HtB ?? 0);
                    hb = b.Horiz;
                    hq = b.H;
                }
                // The backward height runs the other way, so it is subtracted before halving. For
                // example, forward +10.012 and backward −10.008 give 10.010 m.
                double hTb = hq.HasValue ? (f.H - hq.Value) / 2 : f.H;
                double horizAvg = hb.HasValue ? (f.Horiz + hb.Value) / 2 : f.Horiz;
                // Forward plus backward should be near zero, so their sum in mm is the misclosure.
                // The example above gives +4.0 mm.
                double? diff = hq.HasValue ? (f.H + hq.Value) * 1000 : null;
                // The per-leg limit scales with the mean horizontal length, using only the forward
                // length when no backward measurement exists.
                double sideLim = lim["cc.trig_station"] * 10 * horizAvg;
                done.Add(new TrigLegResult(l.From.Trim(), l.To.Trim(), f.Horiz, f.H, hb, hq, hTb, diff, sideLim,
                    hb.HasValue ? (f.Horiz - hb.Value) * 1000 : null));
            }
            if (done.Count == 0) throw new ArgumentException("Chưa có cạnh lượng giác nào.");

            int n1 = done.Count;
            int n2 = done.Count(x => x.Hb.HasValue);
            double sumF = done.Sum(x => x.Hf);
            // SumB is set only when every leg has a backward measurement; otherwise it stays null
            // and the route check below fails.
            double? sumB = n2 == n1 ? done.Sum(x => x.Hb!.Value) : null;
            var r = new TrigResult
            {
                SumF = sumF, SumB = sumB,
                Dh = done.Sum(x => x.H), N1 = n1, N2 = n2
            };
            r.Legs.AddRange(done);

            // Heights are accumulated in input order, starting at the first leg's From point, so
            // legs must form a chain.
            if (hStart is double h0)
            {
                double at = h0;
                r.Heights.Add((done[0].From, h0));
                foreach (var l in done) { at += l.H; r.Heights.Add((l.To, at)); }
            }

            if (vertAccuracy is double va)
                r.Checks.Add(new DirectionCheck("Độ chính xác đo góc đứng của máy", $"{va:0.#}\"", lim.Text("cc.vert", "≤"),
                    va <= lim["cc.vert"] + 1e-9, lim.Clause("cc.vert")));
            // The MO check needs at least two values and a positive reading precision. For
            // example, values 12.3", 14.1" and 13.0" with precision 1" give spread 1.8" ≤ 2",
            // which passes.
            if (mo.Count >= 2 && readPrecision is double rp && rp > 0)
            {
                double spread = mo.Max() - mo.Min();
                r.Checks.Add(new DirectionCheck($"Dao động MO trong 1 vòng đo ({mo.Count} trị)", $"{spread:0.0}\"",
                    $"≤ 2 × {rp:0.#}\" = {2 * rp:0.#}\"", spread <= 2 * rp + 1e-9, "TCVN 10673:2015 10.2.1.2"));
            }
            foreach (var x in done)
            {
                if (x.DiffMm is double dm)
                    r.Checks.Add(new DirectionCheck($"Cạnh {x.From} → {x.To}: chênh cao đi – về", $"{dm:+0.0;-0.0} mm",
                        $"≤ {lim["cc.trig_station"]:0.##}·l = {x.LimitMm:0.0} mm", Math.Abs(dm) <= x.LimitMm + 1e-9,
                        lim.Clause("cc.trig_station")));
                if (x.SideDiffMm is double sd)
                    r.Checks.Add(new DirectionCheck($"Cạnh {x.From} → {x.To}: cạnh bằng đi – về lệch", $"{sd:+0.0;-0.0} mm",
                        lim.Text("cc.trig_side", "≤"), Math.Abs(sd) <= lim["cc.trig_side"] + 1e-9, lim.Clause("cc.trig_side")));
            }

            // The route limit grows with the square root of forward plus backward leg counts.
            // Three legs measured both ways give cc.incline·√6 ≈ 2.449·cc.incline.
            double inclineLimit = lim["cc.incline"] * Math.Sqrt(n1 + n2);
            string incRule = $"≤ {lim["cc.incline"]:0.##}·√({n1} + {n2}) = {inclineLimit:0.0} mm";
            r.Checks.Add(sumB is double sb
                ? new DirectionCheck("Toàn tuyến: Σh đi + Σh về", $"{(sumF + sb) * 1000:+0.0;-0.0} mm", incRule,
                    Math.Abs((sumF + sb) * 1000) <= inclineLimit + 1e-9, lim.Clause("cc.incline"))
                : new DirectionCheck("Toàn tuyến: Σh đi + Σh về", $"thiếu đo về {n1 - n2} cạnh", incRule, false,
                    lim.Clause("cc.incline")));

            // The warning appears whenever any leg lacks a backward measurement, alongside the
            // failed route check.
            if (n2 < n1) r.Warnings.Add("Chuyền cao qua giếng nghiêng phải đo 2 lần (đi – về) — còn cạnh chưa đo về (10.1.3).");
            if (!hStart.HasValue) r.Warnings.Add("Chưa có độ cao điểm đầu — chỉ tính được chênh cao.");
            return r;
        }

        public static LevelResult Leveling(IReadOnlyList<LevelLeg> legs, double? hStart, double? hEnd,
            double? backSum, ShaftLimits lim)
        {
            // Each station tuple keeps both single-reading differences, their mean, the
            // two-reading difference in mm, the back/forward distance difference in m, and the
            // station length.
            var done = new List<(LevelLeg L, double H1, double? H2, double H, double? Two, double? DistDiff, double Dist)>();
            foreach (var l in legs.Where(l => l.From.Trim().Length > 0 || l.To.Trim().Length > 0))
            {
                string tag = l.From.Trim() + " → " + l.To.Trim();
                double s1 = l.S1 ?? throw new ArgumentException($"Trạm {tag}: thiếu số đọc mia sau / trước lần 1.");
                double t1 = l.T1 ?? throw new ArgumentException($"Trạm {tag}: thiếu số đọc mia sau / trước lần 1.");
                // Height difference is back reading minus forward reading, so a positive h means
                // the forward point is higher.
                double h1 = s1 - t1;
                double? h2 = l.S2.HasValue && l.T2.HasValue ? l.S2.Value - l.T2.Value : null;
                double h = h2.HasValue ? (h1 + h2.Value) / 2 : h1;
                // A missing distance counts as 0 in the length, but the distance difference is
                // then left null and not checked.
                double dist = (l.DistB ?? 0) + (l.DistF ?? 0);
                done.Add((l, h1, h2, h, h2.HasValue ? (h1 - h2.Value) * 1000 : null,
                    l.DistB.HasValue && l.DistF.HasValue ? (l.DistB!.Value - l.DistF!.Value) : null, dist));
            }
            if (done.Count == 0) throw new ArgumentException("Chưa có trạm thủy chuẩn nào.");

            double sum = done.Sum(x => x.H);
            double lenM = done.Sum(x => x.Dist);
            double lenKm = lenM / 1000;
            // The closure is in mm and exists only when both end heights are known: start + Σh −
            // end.
            double? closure = hStart.HasValue && hEnd.HasValue ? (hStart.Value + sum - hEnd.Value) * 1000 : null;
            // Clamping the length to 1e-6 km keeps the square root defined when no distances were
            // entered, which gives a very small limit.
            double limitMm = lim["cc.lev_route"] * Math.Sqrt(Math.Max(lenKm, 1e-6));

            var r = new LevelResult { Sum = sum, LengthKm = lenKm, ClosureMm = closure, LimitMm = limitMm };

            // Without hStart, the running value starts at 0 and no closure exists, so it holds
            // uncorrected cumulative differences.
            double at = hStart ?? 0;
            foreach (var x in done)
            {
                // Corrections remove the closure in proportion to station length; with zero total
                // length they are split equally per station. For example, closure +6 mm, route 600
                // m and station 150 m give −0.0015 m. The corrections sum to −closure, so the last
                // height equals hEnd.
                double corr = closure is double cl && lenM > 0
                    ? -cl / 1000 * x.Dist / lenM
                    : closure is double cz ? -cz / 1000 / done.Count : 0;
                at += x.H + corr;
                r.Legs.Add(new LevelLegResult(x.L.From.Trim(), x.L.To.Trim(), x.H1, x.H2, x.H, x.Two, x.DistDiff, x.Dist, corr, at));
            }

            // Checks read the finished leg results, so they run after the correction loop.
            foreach (var x in r.Legs)
            {
                if (x.TwoDiffMm is double td)
                    r.Checks.Add(new DirectionCheck($"Trạm {x.From} → {x.To}: 2 mặt mia / 2 chiều cao máy",
                        $"{td:+0.0;-0.0} mm", lim.Text("cc.lev_two", "≤"), Math.Abs(td) <= lim["cc.lev_two"] + 1e-9,
                        lim.Clause("cc.lev_two")));
                if (x.DistDiff is double dd)
                    r.Checks.Add(new DirectionCheck($"Trạm {x.From} → {x.To}: khoảng cách máy – mia sau / trước chênh",
                        $"{Math.Abs(dd):0.0} m", lim.Text("cc.lev_dist", "≤"), Math.Abs(dd) <= lim["cc.lev_dist"] + 1e-9,
                        lim.Clause("cc.lev_dist")));
            }

            string rule = $"≤ {lim["cc.lev_route"]:0.##}√L = {limitMm:0.0} mm (L = {lenKm:0.000} km)";
            // The end-height closure takes priority. A backward Σh is used only for a route with
            // no known end height, and the same √L limit applies.
            if (closure is double c)
                r.Checks.Add(new DirectionCheck("Sai số khép tuyến f_h", $"{c:+0.0;-0.0} mm", rule,
                    Math.Abs(c) <= limitMm + 1e-9, lim.Clause("cc.lev_route")));
            else if (backSum is double bk)
                r.Checks.Add(new DirectionCheck("Tuyến treo: Σh đi + Σh về", $"{(sum + bk) * 1000:+0.0;-0.0} mm", rule,
                    Math.Abs((sum + bk) * 1000) <= limitMm + 1e-9, lim.Clause("cc.lev_route")));
            else
                r.Warnings.Add("Tuyến chưa có độ cao điểm cuối, cũng chưa có tổng chênh cao đo về — chưa kiểm được sai số khép (10.2.2.5).");

            // The zero-length warning goes with the clamped limit above.
            if (lenM <= 0) r.Warnings.Add("Chưa nhập khoảng cách máy – mia — không tính được chiều dài tuyến L, hạn sai lấy L ≈ 0.");
            if (!hStart.HasValue) r.Warnings.Add("Chưa có độ cao điểm đầu — cột độ cao chỉ là chênh cao cộng dồn.");
            return r;
        }

        // =============== Biểu bảng sheet ===============

        public static List<SheetBlock> ShaftSheet(ShaftHeightResult r, ShaftHeightOptions o, string top, string bottom, double? hTop)
        {
            var rows = new List<string[]>();
            for (int i = 0; i < r.Runs.Count; i++)
            {
                var x = r.Runs[i];
                rows.Add(new[] { $"Lần {i + 1}: chiều dài l trung bình ({x.L.Count} lần)", $"{F(x.LMean, 4)} m (chênh {x.SpreadMm:0.0} mm)", "10.1.2" });
                if (o.Mode == ShaftLengthMode.TapeSteel)
                    rows.Add(new[] { $"Lần {i + 1}: hiệu chỉnh kiểm định · nhiệt độ", $"{x.CalibCorr * 1000:+0.0;-0.0} · {x.TempCorr * 1000:+0.0;-0.0} mm", "Thông lệ" });
                rows.Add(new[] { $"Lần {i + 1}: Δh = a − l − b", $"{F(x.Dh, 4)} m", "" });
            }
            rows.Add(new[] { "Chênh cao trung bình", F(r.Dh, 4) + " m", r.Runs.Count > 1 ? "Trung bình 2 lần" : "1 lần" });
            // The surface and bottom heights are listed only when known; the bottom height comes
            // from the result, not recomputed here.
            if (hTop is double t) rows.Add(new[] { "Độ cao mốc mặt đất " + top, F(t, 3), "" });
            if (r.HBottom is double hb) rows.Add(new[] { "Độ cao mốc dưới hầm " + bottom, F(hb, 3), "" });
            foreach (var w in r.Warnings) rows.Add(new[] { "Lưu ý", w, "" });

            return new List<SheetBlock>
            {
                new SheetBlock("CHUYỀN ĐỘ CAO QUA GIẾNG ĐỨNG — " + (o.Mode == ShaftLengthMode.TapeSteel ? "THƯỚC THÉP" : "MÁY ĐO XA"),
                    new[] { "Đại lượng", "Trị số", "Căn cứ" }, rows),
                new SheetBlock("KIỂM TRA THEO TCVN 10673:2015", ShaftOrientation.CheckHeader, ShaftOrientation.CheckRows(r.Checks)),
            };
        }

        public static List<SheetBlock> TrigSheet(TrigResult r)
        {
            var legRows = r.Legs.Select((x, i) => new[] { x.From + " → " + x.To, F(x.HorizF), F(x.Hf, 4), x.Hb is double hb ? F(hb, 4) : "",
                x.DiffMm is double df ? $"{df:+0.0;-0.0}" : "", F(x.H, 4), r.Heights.Count > i + 1 ? F(r.Heights[i + 1].H) : "" }).ToList();

            var rows = new List<string[]>
            {
                new[] { "Σh đi · Σh về", F(r.SumF, 4) + " · " + (r.SumB is double sb ? F(sb, 4) : "—") + " m", "10.1.3" },
                new[] { "Chênh cao trung bình toàn tuyến", F(r.Dh, 4) + " m", "" },
            };
            // Only the last accumulated height, at the route end, appears in the summary.
            if (r.Heights.Count > 0) rows.Add(new[] { "Độ cao " + r.Heights[^1].To, F(r.Heights[^1].H), "" });
            foreach (var w in r.Warnings) rows.Add(new[] { "Lưu ý", w, "" });

            return new List<SheetBlock>
            {
                new SheetBlock("CHUYỀN ĐỘ CAO LƯỢNG GIÁC ĐI – VỀ", new[] { "Đại lượng", "Trị số", "Căn cứ" }, rows),
                new SheetBlock("CÁC CẠNH", new[] { "Cạnh", "Cạnh bằng (m)", "h đi", "h về", "Đi + về (mm)", "h dùng", "H điểm cuối" }, legRows),
                new SheetBlock("KIỂM TRA THEO TCVN 10673:2015", ShaftOrientation.CheckHeader, ShaftOrientation.CheckRows(r.Checks)),
            };
        }

        public static List<SheetBlock> LevelSheet(LevelResult r)
        {
            var legRows = r.Legs.Select(x => new[] { x.From + " → " + x.To, F(x.H1, 4), x.H2 is double a2 ? F(a2, 4) : "",
                x.TwoDiffMm is double td ? $"{td:+0.0;-0.0}" : "", F(x.Length, 1), $"{x.Correction * 1000:+0.0;-0.0}", F(x.HTo, 3) }).ToList();

            var rows = new List<string[]>
            {
                new[] { "Tổng chênh cao Σh", F(r.Sum, 4) + " m", "" },
                new[] { "Chiều dài tuyến L", F(r.LengthKm, 3) + " km", "" },
            };
            // The closure row appears only when both end heights were given; a backward-sum
            // comparison shows only in the check table.
            if (r.ClosureMm is double c)
                rows.Add(new[] { "Sai số khép f_h · giới hạn", $"{c:+0.0;-0.0} · ±{r.LimitMm:0.0} mm", "10.2.2.5" });
            foreach (var w in r.Warnings) rows.Add(new[] { "Lưu ý", w, "" });

            return new List<SheetBlock>
            {
                new SheetBlock("THỦY CHUẨN HÌNH HỌC TRONG LÒ (< 8°)", new[] { "Đại lượng", "Trị số", "Căn cứ" }, rows),
                new SheetBlock("CÁC TRẠM", new[] { "Trạm", "h lần 1", "h lần 2", "Chênh (mm)", "Dài (m)", "Hiệu chỉnh (mm)", "H điểm cuối" }, legRows),
                new SheetBlock("KIỂM TRA THEO TCVN 10673:2015", ShaftOrientation.CheckHeader, ShaftOrientation.CheckRows(r.Checks)),
            };
        }
    }
}
