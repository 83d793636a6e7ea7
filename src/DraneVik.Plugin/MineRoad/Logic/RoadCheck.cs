/*
 * Audits one computed road result against the selected standard and returns one RoadIssue for each
 * checked item, whether it passes or fails. Run works through the result in a fixed order. It
 * checks whole-route widths and cross slope first, then each horizontal curve and the tangents
 * between consecutive curves. Next come each grade segment and vertical curve of the profile, then
 * cut-drainage runs along the cross sections, and finally berm heights and slope-height runs on
 * each side. Nearly every check appends through the local Add helper, which formats the limit with
 * its unit and takes the citation and default note from the RoadLimit. Runs merges consecutive
 * stations that fail a side test into one issue.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace DraneVik.Plugin.Features.MineRoad.Logic
{
    /// <summary>
    ///     Kiểm toán thiết kế: đối chiếu từng đồ án với tiêu chuẩn đang chọn. Ngưỡng lấy từ
    ///     <see cref="RoadStandard"/>; với đường mỏ còn đối chiếu thêm <see cref="RoadStandard.MinePitCurve"/>.
    /// </summary>
    public static class RoadCheck
    {
        /// <summary>
        /// Invariant culture keeps the decimal separator a dot whatever the machine's regional
        /// settings are.
        /// </summary>
        private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

        /// <summary>
        /// Formats with at most dec decimals and drops trailing zeros, e.g. N(7.50) gives "7.5" and
        /// N(0.12345, 3) gives "0.123". Every value and limit shown in the issues passes through
        /// it.
        /// </summary>
        private static string N(double v, int dec = 2) { return v.ToString("0." + new string('#', dec), Inv); }

        /// <summary>Chạy kiểm toán, trả về danh sách kết quả theo từng mục.</summary>
        public static List<RoadIssue> Run(RoadResult r)
        {
            var d = r.Design;
            Alignment a = r.Alignment;
            // Passing and failing checks both land here, except for a few checks further down that
            // only ever add failures.
            var list = new List<RoadIssue>();

            // --- bề rộng --------------------------------------------------------------------------
            if (d.Class != RoadClass.Mine)
            {
                // Non-mine classes compare the built roadway with the standard's lane count times
                // lane width. The template stores one side, so it is doubled: 2 lanes × 3.5 m =
                // 7.0 m against a template lane of 3.5 m gives 7.0 m, which passes. The 1e-6
                // margin stops rounding from failing an exact match.
                var cs = RoadStandard.CrossSection(d.Class, d.Terrain);
                double roadway = cs.Lanes * cs.LaneWidth;
                double built = 2.0 * d.Template.Lane;
                Add("Toàn tuyến", "Bề rộng phần xe chạy", N(built) + " m", new RoadLimit(roadway, cs.Item5, ""),
                    built >= roadway - 1e-6, " m");
                Add("Toàn tuyến", "Bề rộng lề mỗi bên", N(d.Template.Shoulder) + " m",
                    new RoadLimit(cs.VergeWidth, cs.Item5, ""), d.Template.Shoulder >= cs.VergeWidth - 1e-6, " m");
            }
            else
            {
                double built = 2.0 * d.Template.Lane;
                // Mine roads take the required width from the design vehicle width, lane count and
                // pedestrian strip. The note adds a warning while the vehicle still carries
                // example values.
                var li = RoadStandard.RoadwayWidth(d.Vehicle.Width, d.Lanes, d.PedestrianWay);
                Add("Toàn tuyến", "Bề rộng lòng đường (phần xe chạy)", N(built) + " m", li,
                    built >= li.Value - 1e-6, " m",
                    li.Note + (d.Vehicle.Example ? "; xe thiết kế đang là số VÍ DỤ — nhập xe thực tế" : ""));
            }

            // --- dốc ngang mặt đường (TCVN 4054:2005, Bảng 9, điều 4.9) ----------------------------
            if (d.Template.CrossSlope < 1.5 - 1e-9)
                list.Add(new RoadIssue("Toàn tuyến", "Dốc ngang mặt đường", N(d.Template.CrossSlope) + " %",
                    "≥ 1,5 %", "TCVN 4054:2005, điều 4.9, Bảng 9; điều 8.4",
                    false, ""));

            // --- cong nằm -------------------------------------------------------------------------
            RoadLimit rMin = RoadStandard.MinRadius(d.Speed).Item1;
            // ctrl holds the mine-pit curve limits only for mine roads and is null otherwise.
            // Below, Item1 is compared with the radius, Item3 with the spiral length and Item4
            // with the widening.
            var ctrl = d.Class == RoadClass.Mine ? RoadStandard.MinePitCurve(d.Speed) : (ValueTuple<RoadLimit, RoadLimit, RoadLimit, RoadLimit, RoadLimit>?)null;
            // The turning-radius limit comes from the vehicle's own turning radius and is applied
            // to every curve.
            var ri = RoadStandard.TurnRadius(d.Vehicle.TurnRadius);
            foreach (CurveInfo c in a.Curves)
            {
                // Labels each curve issue with the curve name and its vertex station.
                string where = c.Name + " (" + Stationing.Format(c.StationVertex) + ")";
                // A curve whose tangents overlapped was built with a smaller radius than
                // requested. This is always reported as failed, with the built radius in the note,
                // and the checks below use the built radius.
                if (c.Reduced)
                    list.Add(new RoadIssue(where, "Tiếp tuyến chồng nhau", "R yêu cầu " + N(c.RequestedRadius) + " m",
                        "T trước + T sau ≤ cạnh", "Hình học tuyến", false,
                        "tạm dựng với R = " + N(c.Radius) + " m"));

                Add(where, "Bán kính cong nằm tối thiểu giới hạn", N(c.Radius) + " m", rMin,
                    c.Radius >= rMin.Value - 1e-6, " m");
                if (ctrl.HasValue)
                    Add(where, "Bán kính cong nhỏ nhất (đường mỏ)", N(c.Radius) + " m", ctrl.Value.Item1,
                        c.Radius >= ctrl.Value.Item1.Value - 1e-6, " m");
                Add(where, "Bán kính quay vòng ≥ 1,7 × R quay xe", N(c.Radius) + " m", ri,
                    c.Radius >= ri.Value - 1e-6, " m",
                    d.Vehicle.Example ? "xe thiết kế đang là số VÍ DỤ" : "");

                // Per-curve settings are looked up by the curve's vertex index, so c.Vertex must
                // be a valid index into d.Pis.
                RoadPi pi = d.Pis[c.Vertex];

                // siêu cao
                if (pi.Super > 0)
                {
                    // The entered superelevation must lie within 2–8 % inclusive, allowing a tiny
                    // rounding margin.
                    bool supOk = pi.Super <= 8.0 + 1e-9 && pi.Super >= 2.0 - 1e-9;
                    list.Add(new RoadIssue(where, "Độ dốc siêu cao",
                        N(pi.Super) + " %", "2 – 8 %",
                        "TCVN 4054:2005, điều 5.5.1", supOk, ""));
                    // A superelevation below the normal cross slope is always flagged as failed.
                    if (pi.Super < d.Template.CrossSlope - 1e-9)
                        list.Add(new RoadIssue(where, "Siêu cao nhỏ hơn dốc ngang mặt đường",
                            N(pi.Super) + " %", "≥ " + N(d.Template.CrossSlope) + " % (dốc một mái)",
                            "TCVN 4054:2005, điều 5.5.1, 5.5.5",
                            false, "ZALDELIA vẽ theo dốc ngang mặt đường để mặt đường thành một mái"));

                    // Superelevation returns the required rate and the runoff length for this
                    // radius and speed, where 0 means not required. A manual rate below the
                    // required one fails; an automatic rate is not compared here.
                    var (sup, run) = RoadStandard.Superelevation(c.Radius, d.Speed);
                    if (sup.Value > 0 && pi.Super < sup.Value - 1e-9 && !pi.Auto) // siêu cao nhập tay nhỏ hơn yêu cầu
                        Add(where, "Độ dốc siêu cao theo R, V", N(pi.Super) + " %", sup, false, " %");
                    if (run.Value > 0)
                        Add(where, "Chiều dài đoạn nối siêu cao", N(pi.Runoff) + " m", run,
                            pi.Runoff >= run.Value - 1e-6, " m");
                }
                else
                {
                    // With no superelevation set, the curve fails only when the standard asks for
                    // a positive rate at this radius and speed.
                    RoadLimit need = RoadStandard.Superelevation(c.Radius, d.Speed).Item1;
                    if (need.Value > 0)
                        Add(where, "Cần làm siêu cao (R nhỏ hơn bán kính không siêu cao)",
                            "0 %", need, false, " %");
                }

                // đường cong chuyển tiếp
                if (c.HasSpiral)
                {
                    // The required spiral length is the largest of the comfort length, the
                    // superelevation runoff length and, on mine roads, the pit-curve limit. For
                    // example, 25 m, 30 m and 20 m give 30 m.
                    double lMin = Math.Max(Clothoid.MinByComfort(d.Speed, c.Radius),
                                           RoadStandard.Superelevation(c.Radius, d.Speed).Item2.Value);
                    if (ctrl.HasValue)
                        lMin = Math.Max(lMin, ctrl.Value.Item3.Value);
                    list.Add(new RoadIssue(where, "Chiều dài đường cong chuyển tiếp",
                        N(c.Spiral) + " m", "≥ " + N(lMin) + " m",
                        "TCVN 4054:2005, điều 5.6 (L = V³ / 23,5R — chờ đối chiếu bản in); Bảng 14" +
                        (ctrl.HasValue ? "; QCVN 04:2009/BCT Bảng 2-02" : ""),
                        c.Spiral >= lMin - 1e-6,
                        "A = " + N(c.A) + " m, p = " + N(c.Shift, 3) + " m"));
                }
                else if (d.Speed >= 60 - 1e-9)
                    list.Add(new RoadIssue(where, "Đường cong chuyển tiếp (V ≥ 60 km/h)",
                        "không có", "phải bố trí", "TCVN 4054:2005, điều 5.2.1, 5.6.1",
                        false, "gán L chuyển tiếp ở thẻ Đường cong hoặc ZALDELIA_DM_CONG"));

                // độ mở rộng trong cong khi R ≤ 250 m
                if (c.Radius <= 250 + 1e-9)
                {
                    // Widening is checked only for radii up to 250 m. A null from Widening means
                    // the standard gives no value for this case, so only the mine limit, if any,
                    // applies.
                    var ext = RoadStandard.Widening(c.Radius, d.WidenKind, d.Lanes);
                    if (ext != null)
                        Add(where, "Độ mở rộng trong cong", N(pi.Widening) + " m", ext,
                            pi.Widening >= ext.Value - 1e-6, " m");
                    if (ctrl.HasValue)
                        Add(where, "Nới rộng đường cong (đường mỏ)", N(pi.Widening) + " m", ctrl.Value.Item4,
                            pi.Widening >= ctrl.Value.Item4.Value - 1e-6, " m");
                }
            }

            // --- đoạn thẳng giữa hai cong (điều 5.2.2, 5.5.6) -------------------------------------
            for (int i = 0; i + 1 < a.Curves.Count; i++)
            {
                // Goes through consecutive curve pairs. The gap runs from the end station of the
                // first curve to the start station of the second.
                CurveInfo c1 = a.Curves[i], c2 = a.Curves[i + 1];
                double gap = c2.StationTd - c1.StationTc;
                // Each curve without a spiral needs half its runoff on the tangent, and a
                // spiralled curve contributes nothing. For example, runoffs of 40 m and 30 m need
                // 35 m; when both curves have spirals the pair is skipped.
                double need = ((c1.HasSpiral ? 0 : d.Pis[c1.Vertex].Runoff) +
                               (c2.HasSpiral ? 0 : d.Pis[c2.Vertex].Runoff)) / 2.0;
                if (need <= 0) continue;
                // Opposite deflection signs mean reverse curves. This changes only the label, not
                // the limit.
                bool opp = Math.Sign(c1.AlphaDeg) != Math.Sign(c2.AlphaDeg);
                list.Add(new RoadIssue(c1.Name + " – " + c2.Name,
                    opp ? "Đoạn chêm giữa 2 cong ngược chiều" : "Đoạn thẳng giữa 2 cong cùng chiều",
                    N(gap) + " m", "≥ " + N(need) + " m (½ đoạn nối mỗi cong)",
                    "TCVN 4054:2005, điều 5.2.2, 5.5.6", gap >= need - 1e-6, ""));
            }

            // --- dốc dọc; chiết giảm dốc trong đường cong -----------------------------------------
            VerticalAlignment v = r.Vertical;
            // The grade limit shown is the design's own MaxGrade, which can differ from the
            // standard's value. The citation and note still come from the standard.
            var grade = new RoadLimit(d.MaxGrade, RoadStandard.MaxGrade(d.Class, d.Terrain).Cite,
                                      RoadStandard.MaxGrade(d.Class, d.Terrain).Note);
            var gLen = RoadStandard.MinGradeLength(d.Speed);
            for (int i = 0; i + 1 < v.Pvis.Count; i++)
            {
                double s0 = v.Pvis[i].Station, s1 = v.Pvis[i + 1].Station;
                // Grades are stored as fractions, so 0.07 becomes 7 %. Segment i runs between PVI
                // i and PVI i+1.
                double gp = v.Grades[i] * 100.0;
                double len = s1 - s0;
                string where = Stationing.Format(s0) + " – " + Stationing.Format(s1);

                Add(where, "Độ dốc dọc lớn nhất", N(Math.Abs(gp)) + " %", grade,
                    Math.Abs(gp) <= d.MaxGrade + 1e-6, " %");
                RoadLimit gl = RoadStandard.GradeLength(gp, d.Speed);
                // A null GradeLength means there is no length limit at this grade. A limit whose
                // value is 0 or less always fails.
                if (gl != null)
                    Add(where, "Chiều dài dốc " + N(Math.Abs(gp), 1) + " %", N(len) + " m", gl,
                        gl.Value > 0 && len <= gl.Value + 1e-6, " m");
                // The minimum length between grade changes is checked only when the profile has at
                // least one interior PVI.
                if (v.Pvis.Count > 2)
                    Add(where, "Chiều dài tối thiểu đổi dốc", N(len) + " m", gLen,
                        len >= gLen.Value - 1e-6, " m");

                foreach (CurveInfo c in a.Curves)
                {
                    // Keeps curves that overlap this grade segment, ending at or after s0 and
                    // starting at or before s1. A curve spanning a PVI is therefore checked
                    // against both segments.
                    if (c.StationTc < s0 || c.StationTd > s1) continue;
                    RoadLimit cut = RoadStandard.GradeReduction(c.Radius);
                    if (cut.Value <= 0) continue;
                    // The allowed grade inside the curve is the design maximum minus the reduction
                    // for this radius, e.g. 8 % − 1 % = 7 %.
                    double allowed = d.MaxGrade - cut.Value;
                    list.Add(new RoadIssue(c.Name + " trên " + where, "Dốc dọc trong cong (chiết giảm)",
                        N(Math.Abs(gp)) + " %", "≤ " + N(allowed) + " % (" + N(d.MaxGrade) + " − " + N(cut.Value) + ")",
                        cut.Cite, Math.Abs(gp) <= allowed + 1e-6, cut.Note));
                }
            }

            // đường đỏ đổi dốc: cong đứng lồi / lõm
            RoadLimit cgRadius = RoadStandard.VerticalCurveNeeded(d.Speed);
            // Crest and sag radius limits and the minimum vertical curve length, all for the
            // design speed.
            var (crest, _, sag, _, length) = RoadStandard.VerticalRadius(d.Speed);
            for (int i = 1; i + 1 < v.Pvis.Count; i++)                 // nút đầu và cuối đường đỏ không đổi dốc
            {
                // Grade change at PVI i in percent, e.g. +3 % followed by −2 % gives 5 %.
                double bend = Math.Abs(v.Grades[i] - v.Grades[i - 1]) * 100.0;
                string where = "Đỉnh đường đỏ " + Stationing.Format(v.Pvis[i].Station);
                // Vertical curves are matched to the PVI by index.
                VerticalCurve c = v.Curves.FirstOrDefault(x => x.Index == i);

                // A grade change above the threshold with no vertical curve fails. Without a
                // curve, no further check runs for that PVI.
                if (bend > cgRadius.Value + 1e-9 && c == null)
                    Add(where, "Đổi dốc phải có cong đứng", N(bend) + " %", cgRadius,
                        false, " %");
                if (c == null) continue;

                RoadLimit rl = c.Crest ? crest : sag;
                Add(where, c.Crest ? "Bán kính cong đứng lồi" : "Bán kính cong đứng lõm",
                    N(c.Radius) + " m", rl, c.Radius >= rl.Value - 1e-6, " m");
                // Curve length is taken as twice the tangent length T.
                Add(where, "Chiều dài cong đứng", N(2 * c.T) + " m", length,
                    2 * c.T >= length.Value - 1e-6, " m");
            }

            // --- taluy / nền đào / nền đắp --------------------------------------------------------
            RoadLimit minCut = RoadStandard.MinCutGrade;        // điều 9.3.3

            // dốc dọc ở nền đào < 0,5 % (riêng: đoạn ≤ 50 m được giảm còn 0,3 %)
            double runStart = double.NaN, runLen = 0;
            // Scans consecutive section pairs, and the profile grade at their midpoint decides
            // each pair. A pair counts when either side is in cut and the grade is below the
            // minimum. Consecutive counting pairs extend one open run, and any other pair closes
            // it. For example, cut pairs 0–20 and 20–40 at 0.3 % form one 40 m run.
            for (int i = 0; i + 1 < r.Sections.Count; i++)
            {
                CrossResult s1 = r.Sections[i], s2 = r.Sections[i + 1];
                bool cutHere = s1.Left.Kind == SideKind.Cut || s1.Right.Kind == SideKind.Cut;
                double gp = Math.Abs(v.Grade((s1.Station + s2.Station) / 2.0)) * 100.0;
                if (cutHere && gp < minCut.Value - 1e-9)
                {
                    if (double.IsNaN(runStart)) runStart = s1.Station;
                    runLen += s2.Station - s1.Station;
                }
                else FlushGradeRun();
            }
            // Closes a run that is still open at the last section.
            FlushGradeRun();

            // bờ an toàn
            var bermH = RoadStandard.BermHeight(d.Vehicle.Tire);
            // A template berm height of 0 falls back to the tire-derived limit itself, so that
            // case always passes.
            double idh = d.Template.BermHeight > 0 ? d.Template.BermHeight : bermH.Value;
            // Berm height is checked only when a berm is enabled on at least one side.
            if (d.Template.BermLeft || d.Template.BermRight)
                Add("Mẫu mặt cắt", "Chiều cao bờ an toàn ≥ 2/3 đường kính lốp",
                    N(idh) + " m", bermH, idh >= bermH.Value - 1e-6, " m",
                    d.Vehicle.Example ? "xe thiết kế đang là số VÍ DỤ" : "");

            foreach (bool left in new[] { true, false })
            {
                string side = left ? "trái" : "phải";
                bool withBerm = left ? d.Template.BermLeft : d.Template.BermRight;

                // Cut slopes over 12 m are always listed as failed, so each such run carries the
                // stability note.
                Runs(r, list, left, s => s.Kind == SideKind.Cut && s.Height > 12,
                    "Taluy đào bên " + side + " cao > 12 m", "kiểm toán ổn định K ≥ 1,25; rãnh đỉnh",
                    "TCVN 4054:2005, điều 7.7.2, 9.4.1", _ => false);
                // Fills over 16 m fail only when the highest station in the run exceeds 20 m.
                Runs(r, list, left, s => s.Kind == SideKind.Fill && s.Height > 16.0,
                    "Nền đắp bên " + side + " cao", "đất ≤ 16 m, đá ≤ 20 m (không nên cao hơn)",
                    "TCVN 4054:2005, điều 7.8.5", h => h <= 20.0);
                // When the template has no berm on this side, fill stations at least BermMinFill
                // high with no berm in the section geometry are always listed as failed.
                if (!withBerm)
                    Runs(r, list, left, s => s.Kind == SideKind.Fill && s.Height >= d.Template.BermMinFill && s.Berm.Count == 0,
                        "Bên " + side + " đắp cao, chưa có bờ an toàn",
                        "đoạn nguy hiểm phải có bờ / tường chắn",
                        "QCVN 04:2009/BCT, Điều 45 khoản 4", _ => false);
            }

            return list;

            // ------------------------------------------------------------------------------------

            void Add(string w, string item, string value, RoadLimit lim, bool ok, string unit = "", string note = "")
            {
                // The limit is printed with its unit. A non-empty note replaces the limit's own
                // note.
                list.Add(new RoadIssue(w, item, value, N(lim.Value) + unit, lim.Cite, ok,
                    note.Length > 0 ? note : lim.Note));
            }

            // Emits one failure for the open run, if there is one, then resets. A runStart of NaN
            // means no run is open.
            void FlushGradeRun()
            {
                if (!double.IsNaN(runStart) && runLen > 0)
                    list.Add(new RoadIssue(
                        Stationing.Format(runStart) + " – " + Stationing.Format(runStart + runLen),
                        "Dốc dọc nền đào (thoát nước rãnh)", "< " + N(minCut.Value) + " % trên " + N(runLen, 1) + " m",
                        "≥ 0,5 % (khó khăn 0,3 % đoạn ≤ 50 m)", minCut.Cite + "; TCVN 4054:2005, điều 9.3.3",
                        false, ""));
                runStart = double.NaN;
                runLen = 0;
            }
        }

        /// <summary>Gộp các cọc liên tiếp thành từng đoạn để hiển thị.</summary>
        private static void Runs(RoadResult r, List<RoadIssue> list, bool left,
                                 Func<CrossSide, bool> bad, string item, string limit, string cite,
                                 Func<double, bool> ok)
        {
            // A start of −1 means no run is open. worst tracks the highest side reached at any
            // station in the run.
            int start = -1;
            double worst = 0;
            // Loops one step past the end with a null side, so a run that reaches the last section
            // is still closed.
            for (int i = 0; i <= r.Sections.Count; i++)
            {
                CrossSide s = i < r.Sections.Count ? (left ? r.Sections[i].Left : r.Sections[i].Right) : null;
                if (s != null && bad(s))
                {
                    if (start < 0) { start = i; worst = 0; }
                    worst = Math.Max(worst, s.Height);
                }
                else if (start >= 0)
                {
                    int end = i - 1;
                    // r.Stakes is indexed like r.Sections, so every section index needs a stake. A
                    // one-station run shows that stake; longer runs show both ends and the station
                    // count.
                    string w = start == end ? r.Stakes[start].Name + " (" + Stationing.Format(r.Stakes[start].Station) + ")"
                        : r.Stakes[start].Name + " – " + r.Stakes[end].Name + " (" + Stationing.Format(r.Stakes[start].Station) +
                          " – " + Stationing.Format(r.Stakes[end].Station) + ", " + (end - start + 1) + " cọc)";
                    // ok decides pass or fail from the run's highest value.
                    list.Add(new RoadIssue(w, item, "cao nhất " + N(worst, 1) + " m", limit, cite, ok(worst), ""));
                    start = -1;
                }
            }
        }
    }
}
