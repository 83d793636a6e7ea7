/*
 * Builds three kinds of volume chart from data already stored in the drawing, and draws them.
 * Build picks level bands, cross-sections or periods from the settings and returns a ChartBuild
 * holding the chart data, a tag and a one-line summary; it never opens a dialog and throws
 * UserException when the data it needs is missing. Draw takes a laid-out ChartLayoutResult and the
 * tag, and writes lines, solid hatches, circles and texts on one layer. It then erases whatever
 * carried the same tag before, so a chart is replaced and not stacked. Sources reports which
 * inputs exist, using the same filters that Build applies.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using DraneVik.Plugin.Core;
using DraneVik.Plugin.Features.OpenPit.Logic;

namespace DraneVik.Plugin.Features.OpenPit
{
    /// <summary>
    /// BIỂU ĐỒ KHỐI LƯỢNG. Số liệu lấy từ các bề mặt, hệ tuyến và các kỳ đã lưu trên bản vẽ, không mở hộp thoại.
    /// Vẽ LINE + HATCH SOLID + TEXT theo lớp KL-BIEU_DO; vẽ lại thì biểu đồ mới thay biểu đồ cũ cùng tag.
    /// </summary>
    public static class ChartService
    {
        /// <summary>
        /// Every entity Draw creates goes on this layer, and Draw sets the layer up with color 7.
        /// </summary>
        public const string Layer = "KL-BIEU_DO";
        /// <summary>
        /// Key under which SettingsStore reads and writes ChartSettings; Load and Save must use the
        /// same key.
        /// </summary>
        public const string SettingsName = "bieu-do-khoi-luong";
        /// <summary>
        /// Every chart tag starts with this prefix, followed by a kind segment (MUC, MC or KY) and
        /// a qualifier. Draw replaces only entities whose tag equals the whole string, so the
        /// qualifier decides which earlier chart counts as the same one.
        /// </summary>
        public const string TagPrefix = "BIEUDO|";
        /// <summary>
        /// Thrown by PeriodChart when forecast, period and filtered acceptance lists are all empty.
        /// </summary>
        public const string NoPeriodData =
            "Bản vẽ chưa có số liệu theo kỳ — lưu kỳ bằng \"Phép tính theo kỳ\" (ZALDELIA_LT_KYTINH), "
            + "\"Dự kiến khối lượng\" (ZALDELIA_LT_DUKIEN) hoặc \"Nghiệm thu TT 34\" (ZALDELIA_LT_NGHIEMTHU) rồi vẽ lại biểu đồ.";

        /// <summary>Cấu hình biểu đồ đã lưu (tuỳ chọn mở) — không có file thì trả về mặc định.</summary>
        public static ChartSettings Load() => SettingsStore.Load<ChartSettings>(SettingsName);
        /// <summary>
        /// Persists under SettingsName, the key Load reads back.
        /// </summary>
        public static void Save(ChartSettings s) => SettingsStore.Save(SettingsName, s);

        /// <summary>
        /// Any kind other than Sections or Periods gets the level-band label, which is the same
        /// default arm Build falls into.
        /// </summary>
        public static string KindName(ChartKind k) => k switch
        {
            ChartKind.Sections => "Diện tích / khối lượng theo mặt cắt",
            ChartKind.Periods => "Khối lượng theo kỳ",
            _ => "Khối lượng theo mức"
        };

        /// <summary>
        /// Forecast, and any value not listed, falls to the default arm.
        /// </summary>
        public static string SourceName(ChartPeriodSource s) => s switch
        {
            ChartPeriodSource.Periods => "Phép tính theo kỳ (ZALDELIA_LT_KYTINH)",
            ChartPeriodSource.Acceptance => "Nghiệm thu TT 34 (ZALDELIA_LT_NGHIEMTHU)",
            _ => "Dự kiến khối lượng (ZALDELIA_LT_DUKIEN)"
        };

        /// <summary>Nguồn có thể vẽ trên bản vẽ hiện tại: có dữ liệu nào thì đưa vào danh sách.</summary>
        public static ChartSources Sources(Database db)
        {
            // Only the names of surfaces and section sets are kept, for the caller to offer as
            // choices.
            var surfaces = SurfaceStore.List(db).Select(d => d.Name).ToList();
            var sets = SectionService.List(db).Select(s => s.Name).ToList();
            var forecast = ForecastService.List(db);
            var periods = VolumePeriods.List(db);
            // Acceptance records go through the same 0.5 filter as PeriodChart, so the count shown
            // here matches what would be drawn.
            var accepted = Accepted(db);

            // Sources are listed in the order Forecast, Periods, Acceptance, and empty ones are
            // left out. This is the same order PeriodChart uses when the chosen source has no
            // data.
            var src = new List<(ChartPeriodSource, string)>();
            if (forecast.Count > 0)
                src.Add((ChartPeriodSource.Forecast, $"{SourceName(ChartPeriodSource.Forecast)} — {forecast.Count} kỳ"));
            if (periods.Count > 0)
                src.Add((ChartPeriodSource.Periods, $"{SourceName(ChartPeriodSource.Periods)} — {periods.Count} kỳ"));
            if (accepted.Count > 0)
                src.Add((ChartPeriodSource.Acceptance, $"{SourceName(ChartPeriodSource.Acceptance)} — {accepted.Count} kỳ"));

            // Hạng mục của các kỳ dự kiến (gộp theo khoá)
            var items = forecast.SelectMany(p => p.Items).GroupBy(i => i.Key)
                .Select(g => (g.Key, $"{g.First().Name} ({g.First().Unit})")).ToList();

            // The surface pair of the last volume calculation is returned as the default
            // Before/After pair.
            var last = VolumeService.LoadLast(db);
            return new ChartSources(surfaces, sets, src, items, last.Before, last.After);
        }

        /// <summary>
        /// A record is kept when either |rock| or |coal| is at least 0.5. Rock 0.3 with coal −0.2
        /// is dropped, while rock −0.6 is kept. Sorting by period end and then site keeps the sites
        /// of one period next to each other.
        /// </summary>
        private static List<AcceptanceRecord> Accepted(Database db) => AcceptanceService.List(db)
            // Bỏ các kỳ có cả khối lượng đất đá và than gần bằng 0.
            .Where(r => Math.Abs(r.PeriodRock) >= 0.5 || Math.Abs(r.PeriodCoal) >= 0.5)
            .OrderBy(r => r.PeriodEnd).ThenBy(r => r.Site).ToList();

        /// <summary>Dựng dữ liệu biểu đồ theo loại đã chọn — không mở hộp thoại.</summary>
        public static ChartBuild Build(Autodesk.AutoCAD.ApplicationServices.Document doc, ChartSettings s)
            => s.Kind switch
            {
                ChartKind.Sections => SectionChart(doc, s),
                ChartKind.Periods => PeriodChart(doc, s),
                _ => LevelChart(doc, s)
            };

        /// <summary>
        /// Only the file name goes into titles; the folder is left out.
        /// </summary>
        private static string Dwg(Autodesk.AutoCAD.ApplicationServices.Document doc)
            => Path.GetFileName(doc.Name);

        /// <summary>Khối lượng theo mức, tính lại theo thông số của lần tính khối lượng gần nhất.</summary>
        private static ChartBuild LevelChart(Autodesk.AutoCAD.ApplicationServices.Document doc, ChartSettings s)
        {
            var db = doc.Database;
            // Level bands need a pair of surfaces, so fewer than two stored surfaces stops the
            // chart at once.
            if (SurfaceStore.List(db).Count < 2)
                throw new UserException("Cần ít nhất 2 bề mặt (vd hiện trạng và kế hoạch) — tạo bề mặt (ZALDELIA_LT_TAO)"
                    + " rồi tính khối lượng (ZALDELIA_LT_KHOILUONG).");

            // Cặp bề mặt: tuỳ chọn trong hộp; không thì lần tính gần nhất.
            var req = VolumeService.LoadLast(db);
            // An empty setting keeps the surface from the last calculation, and a non-empty one
            // overrides it.
            if (s.Before.Length > 0) req.Before = s.Before;
            if (s.After.Length > 0) req.After = s.After;
            req.SectionSet = "";          // khối lượng theo mức đi qua khung lưới
            req.Classify = false;

            // The request passes if it has a custom level list or a positive step. Written as
            // !(step > 0), the check also rejects a NaN step.
            if (!req.LevelCustom && !(req.LevelStep > 0))
                throw new UserException($"Lần tính khối lượng gần nhất không chia theo mức (bước mức = 0) — mở"
                    + $" Khối lượng (ZALDELIA_LT_KHOILUONG), nhập bước mức hoặc danh sách mức, tính lại rồi vẽ biểu đồ.");

            var result = VolumeService.Compute(doc, req, remember: false);
            var bands = result.Grid.Levels;
            // The check fails when no bands exist, or when every band has both cut and fill below
            // 0.5 m³.
            if (bands.Count == 0 || bands.All(l => l.CutTotal < 0.5 && l.Fill < 0.5))
                throw new UserException($"Không có khối đào / đắp giữa \"{req.Before}\" và \"{req.After}\""
                    + $" trong phạm vi tính — kiểm tra bề mặt, ranh giới (ZALDELIA_LT_KHOILUONG).");

            // Area is divided by 10000 to give hectares, so 125000 m² prints as "12.5 ha".
            var title = $"Bản vẽ: {Dwg(doc)} · {req.Before} → {req.After}"
                + $" · diện tích {result.Grid.Area / 10000:0.##} ha";
            // Series color slots: 0 for cut, 1 for fill.
            var data = ChartLayout.Levels(bands.Select(l => (l.Label, l.CutTotal, l.Fill)).ToList(),
                title, s.Color(0), s.Color(1), s.Title);
            // The tag is upper-cased invariantly, so pairs that differ only in letter case replace
            // each other. For example, "ht → kh" becomes BIEUDO|MUC|HT → KH. Each distinct surface
            // pair keeps its own chart.
            var tag = TagPrefix + "MUC|" + (req.Before + " → " + req.After).ToUpperInvariant();
            var summary = $"{bands.Count} dải mức, đào {VolumeService.N(result.Grid.Cut)} m³, đắp {VolumeService.N(result.Grid.Fill)} m³"
                + $" ({req.Before} → {req.After})";
            return new ChartBuild(data, tag, summary);
        }

        /// <summary>Diện tích + khối lượng đào/đắp từng mặt cắt — tính theo bề mặt trước / sau của hệ tuyến được chọn.</summary>
        private static ChartBuild SectionChart(Autodesk.AutoCAD.ApplicationServices.Document doc, ChartSettings s)
        {
            var db = doc.Database;
            var sets = SectionService.List(db);
            if (sets.Count == 0)
                throw new UserException("Chưa có hệ tuyến mặt cắt — tạo hệ tuyến (ZALDELIA_LT_TUYEN) và vẽ mặt cắt ("
                    + "ZALDELIA_LT_MATCAT) trước.");

            // A SectionSet name that matches no stored set falls back to the first set, not to an
            // error.
            var set = sets.FirstOrDefault(x => x.Name == s.SectionSet) ?? sets[0];
            // Cut and fill need two different, non-empty surfaces on the set.
            if (set.Before.Length == 0 || set.After.Length == 0 || set.Before == set.After)
                throw new UserException($"Hệ tuyến \"{set.Name}\" chưa chọn bề mặt TRƯỚC và SAU để tính đào / đắp"
                    + $" — chọn trong hộp Vẽ mặt cắt (ZALDELIA_LT_MATCAT).");

            var surfaces = SurfaceStore.List(db);
            var tins = SectionPlanCommands.Tins(doc, set, surfaces);
            // Lines are synced before Compute, which reads the set's lines.
            SectionService.SyncLines(db, set);

            var results = SectionService.Compute(set, tins);
            var volumes = SectionService.Volumes(set, results, tins, null);
            // Only sections that got a cut/fill result are plotted, ordered by station. The totals
            // below, however, sum every entry that Volumes returned.
            var rows = results.Where(r => r.CutFill != null).OrderBy(r => r.Line.Station).ToList();
            if (rows.Count == 0)
                throw new UserException($"Không mặt cắt nào của \"{set.Name}\" nằm trên cả bề mặt"
                    + $" \"{set.Before}\" và \"{set.After}\".");

            var names = rows.Select(r => r.Line.Name).ToList();
            var cut = volumes.Sum(v => v.Cut);
            var fill = volumes.Sum(v => v.Fill);
            // On a tie, fillDominant is false, so cut is treated as the dominant side.
            var fillDominant = fill > cut;
            // The cumulative curve is built only when Cumulative is set; otherwise null goes to
            // the layout.
            var cum = s.Cumulative ? ChartLayout.SectionCumulative(names, volumes, "Ven rìa", fillDominant)
                : null;
            var title = $"Bản vẽ: {Dwg(doc)} · {set.Name}: {set.Before} → {set.After}"
                + $" · V đào {VolumeService.N(cut)} m³, V đắp {VolumeService.N(fill)} m³";
            // Color slots 0 and 1 are used for cut and fill areas, and slot 4 for the curve.
            var data = ChartLayout.Sections(rows.Select(r => (r.Line.Name, r.Line.Station,
                r.CutFill!.CutArea, r.CutFill.FillArea)).ToList(), cum, title,
                s.Color(0), s.Color(1), s.Color(4), s.Title, fillDominant);
            var summary = $"{rows.Count} mặt cắt của \"{set.Name}\", V đào {VolumeService.N(cut)} m³, V đắp {VolumeService.N(fill)} m³";
            // The tag uses the set name as it stands, not upper-cased as the level tag is, so each
            // set keeps its own chart.
            return new ChartBuild(data, TagPrefix + "MC|" + set.Name, summary);
        }

        /// <summary>Khối lượng theo kỳ từ nguồn được chọn trong hộp.</summary>
        private static ChartBuild PeriodChart(Autodesk.AutoCAD.ApplicationServices.Document doc, ChartSettings s)
        {
            var db = doc.Database;
            var forecast = ForecastService.List(db);
            var periods = VolumePeriods.List(db);
            var acceptance = Accepted(db);
            if (forecast.Count == 0 && periods.Count == 0 && acceptance.Count == 0)
                throw new UserException(NoPeriodData);

            // Nguồn đang chọn nếu có dữ liệu; nếu không thì lấy nguồn đầu tiên có dữ liệu.
            var src = HasSource(s.PeriodSource) ? s.PeriodSource
                : new[] { ChartPeriodSource.Forecast, ChartPeriodSource.Periods, ChartPeriodSource.Acceptance }
                    .First(HasSource);
            // Color 0 goes with no cumulative curve; otherwise the curve takes slot 4.
            short curveColor = s.Cumulative ? s.Color(4) : (short)0;
            // This local function is declared after its first use above, which C# allows for local
            // functions. Its default arm covers Acceptance.
            bool HasSource(ChartPeriodSource x) => x switch
            {
                ChartPeriodSource.Forecast => forecast.Count > 0,
                ChartPeriodSource.Periods => periods.Count > 0,
                _ => acceptance.Count > 0
            };
            // Index of the series whose running total becomes the curve, or −1 for none. Forecast
            // accumulates series 1 (actual), the others series 0.
            int RunningCol(int i) => s.Cumulative ? i : -1;
            // A non-blank user title, trimmed, replaces the automatic heading.
            string RowTitle(string auto) => s.Title.Trim().Length > 0 ? s.Title.Trim() : auto;

            ChartData data; string tag, summary;
            switch (src)
            {
                // When no period has any item, key becomes "" and slots ends up empty, which leads
                // to the error below.
                case ChartPeriodSource.Forecast:
                {
                    // Hạng mục đang chọn nếu có trong các kỳ; không thì hạng mục đầu tiên.
                    var key = forecast.SelectMany(p => p.Items).Any(i => i.Key == s.PeriodItem)
                        ? s.PeriodItem
                        : (forecast.SelectMany(p => p.Items).Select(i => i.Key).FirstOrDefault() ?? "");
                    // Periods lacking the chosen item are left out of the chart entirely, not
                    // drawn as zero.
                    var slots = forecast.Select(p => (p, item: p.Items.FirstOrDefault(i => i.Key == key))).Where(x => x.item != null).ToList();
                    if (slots.Count == 0)
                        throw new UserException($"Các kỳ dự kiến chưa có hạng mục nào — mở Dự kiến khối lượng (ZALDELIA_LT_DUKIEN) để nhập.");
                    // Name and unit come from the first period that has the item.
                    var item = slots[0].item!;
                    var planned = slots.Select(x => x.item!.Planned).ToList();
                    // A missing actual value becomes NaN; the summary counts these as periods
                    // without an actual bar.
                    var actual = slots.Select(x => x.item!.Actual ?? double.NaN).ToList();
                    data = ChartLayout.Periods(slots.Select(x => x.p.Name).ToList(), slots.Select(x => x.p.Date.Year).ToList(),
                        new (string, IReadOnlyList<double>, short)[] { ("Dự kiến", planned, s.Color(2)), ("Thực hiện", actual, s.Color(3)) },
                        RunningCol(1), item.Unit,
                        $"Bản vẽ: {Dwg(doc)} · hạng mục: {item.Name} ({item.Unit}) · {slots[0].p.Name} → {slots[^1].p.Name}",
                        curveColor,
                        RowTitle("BIỂU ĐỒ KHỐI LƯỢNG DỰ KIẾN VÀ THỰC HIỆN THEO KỲ"));
                    // The item key is part of the tag, so each forecast item keeps its own chart.
                    tag = TagPrefix + "KY|DUKIEN|" + key;
                    var notDone = actual.Count(v => double.IsNaN(v));
                    summary = $"{slots.Count} kỳ dự kiến, hạng mục {item.Name} ({item.Unit})"
                        + (notDone > 0 ? $"; {notDone} kỳ chưa có số thực hiện (không vẽ cột)" : "");
                    break;
                }
                case ChartPeriodSource.Periods:
                    // Indexing periods[0] and periods[^1] is in range here, because this source is
                    // chosen only when HasSource found periods.
                    data = ChartLayout.Periods(periods.Select(p => p.Name).ToList(), periods.Select(p => p.Date.Year).ToList(),
                        new (string, IReadOnlyList<double>, short)[]
                        {
                            ("Đào", periods.Select(p => p.Cut).ToList(), s.Color(0)),
                            ("Đắp", periods.Select(p => p.Fill).ToList(), s.Color(1))
                        }, RunningCol(0), "m³",
                        $"Bản vẽ: {Dwg(doc)} · phép tính theo kỳ · {periods[0].Name} → {periods[^1].Name}",
                        curveColor,
                        RowTitle("BIỂU ĐỒ KHỐI LƯỢNG ĐÀO / ĐẮP THEO KỲ TÍNH"));
                    // Period charts use a fixed tag, so a redraw always replaces the previous one.
                    tag = TagPrefix + "KY|KYTINH";
                    summary = $"{periods.Count} kỳ tính, đào {VolumeService.N(periods.Sum(p => p.Cut))} m³, đắp {VolumeService.N(periods.Sum(p => p.Fill))} m³";
                    break;
                default:
                {
                    // Đất đá bóc luôn có cột; than chỉ thêm khi có kỳ có số than.
                    var names = acceptance.Select(r => r.PeriodName
                        + (r.Site.Trim().Length > 0 ? " " + r.Site.Trim() : "")).ToList();
                    // A coal series is added only if at least one record has |coal| ≥ 0.5. Rock is
                    // always plotted.
                    var coal = acceptance.Exists(r => Math.Abs(r.PeriodCoal) >= 0.5);
                    var sets = new List<(string, IReadOnlyList<double>, short)>
                    {
                        ("Đất đá bóc", acceptance.Select(r => r.PeriodRock).ToList(), s.Color(3))
                    };
                    if (coal) sets.Add(("Than", acceptance.Select(r => r.PeriodCoal).ToList(), s.Color(2)));
                    // Years come from each record's own Year, not from PeriodEnd.
                    data = ChartLayout.Periods(names,
                        acceptance.Select(r => r.Year).ToList(), sets, RunningCol(0), "m³",
                        $"Bản vẽ: {Dwg(doc)} · khối lượng kỳ nghiệm thu (TT 34/2018/TT-BCT Điều 11.3) · {names[0]} → {names[^1]}",
                        curveColor,
                        RowTitle("BIỂU ĐỒ KHỐI LƯỢNG NGHIỆM THU THEO KỲ"));
                    tag = TagPrefix + "KY|NGHIEMTHU";
                    // The summary totals rock only, even when a coal series is drawn.
                    summary = $"{acceptance.Count} kỳ nghiệm thu, đất đá {VolumeService.N(acceptance.Sum(r => r.PeriodRock))} m³";
                    break;
                }
            }
            return new ChartBuild(data, tag, summary);
        }

        /// <summary>Vẽ biểu đồ đã dàn trang thành nét / khối / chữ trên lớp KL-BIEU_DO, thay biểu đồ cũ cùng tag.</summary>
        public static int Draw(Autodesk.AutoCAD.ApplicationServices.Document doc, ChartLayoutResult L,
            Point3d at, string tag, double textHeight)
        {
            // A layout error is reported before the document is locked or anything is drawn.
            if (L.Error != null) throw new UserException(L.Error);
            var db = doc.Database;
            using (doc.LockDocument())
            {
                // Old entities are collected before the new ones exist, so the list holds only the
                // earlier chart. They are erased only after Commit, so if drawing throws, the old
                // chart stays.
                var old = DrawHelper.Collect(db, t => t == tag);   // biểu đồ cũ bị thay, không đè chồng
                // Layout coordinates are offsets from the insertion point, which the At helper
                // adds back.
                double ox = at.X, oy = at.Y;      // gốc của biểu đồ là góc dưới trái
                double H = textHeight;
                (double, double) At(double x, double y) => (ox + x, oy + y);
                using (var d = new DrawHelper(db, tag))
                {
                    d.Layer(Layer, 7, LineWeight.ByLineWeightDefault);
                    // A closed frame with the layout's full width and height.
                    d.Poly(new[] { At(0, 0), At(L.Width, 0), At(L.Width, L.Height), At(0, L.Height) },
                        Layer, true);

                    // Decor lines are not drawn. Grid lines get color 8, while axis and zero lines
                    // get lineweight 0.30; all others use the layer defaults.
                    foreach (var g in L.Lines)
                        if (g.Role != ChartLineRole.Decor)
                        {
                            var line = d.Add(new Line(new Point3d(ox + g.X1, oy + g.Y1, 0), new Point3d(ox + g.X2, oy + g.Y2, 0)),
                                Layer, g.Role == ChartLineRole.Grid ? (short)8 : null);
                            if (g.Role is ChartLineRole.Axis or ChartLineRole.Zero) line.LineWeight = LineWeight.LineWeight030;
                        }

                    foreach (var b in L.Bars)
                        Box(d, At(b.X0, b.Y0), At(b.X1, b.Y1), b.Color);

                    // A polyline needs at least two points, so a single point is drawn only as a
                    // dot.
                    if (L.Curve.Count > 0)   // LWPOLYLINE đi qua từng điểm có số
                    {
                        if (L.Curve.Count > 1)
                            d.Poly(L.Curve.Select(c => At(c.Item1, c.Item2)), Layer, false, L.CurveColor)
                                .LineWeight = LineWeight.LineWeight035;
                        // The dot radius is H × 0.3, so text height 2.5 gives a radius of 0.75.
                        foreach (var (px, py) in L.Curve)   // chấm nhỏ ⌀ = 0,6 chiều cao chữ tại mỗi điểm
                            d.Add(new Circle(new Point3d(ox + px, oy + py, 0), Vector3d.ZAxis, H * 0.3),
                                Layer, L.CurveColor);
                    }

                    // Legend entries are either a filled box, or a short line with a dot at its
                    // midpoint, placed at Y0.
                    foreach (var w in L.Legend)
                        if (!w.IsLine) Box(d, At(w.X0, w.Y0), At(w.X1, w.Y1), w.Color);
                        else
                        {
                            d.Add(new Line(new Point3d(ox + w.X0, oy + w.Y0, 0), new Point3d(ox + w.X1, oy + w.Y1, 0)),
                                Layer, w.Color).LineWeight = LineWeight.LineWeight035;
                            d.Add(new Circle(new Point3d(ox + (w.X0 + w.X1) / 2, oy + w.Y0, 0),
                                Vector3d.ZAxis, H * 0.3), Layer, w.Color);
                        }

                    foreach (var t in L.Texts)
                    {
                        // Blank texts are skipped entirely.
                        if (t.Text.Trim().Length == 0) continue;   // bỏ chữ rỗng
                        var (ah, av) = Modes(t.Align);
                        // The layout gives rotation in degrees and the entity takes radians, so 90
                        // becomes π/2.
                        var obj = d.Text(t.Text, ox + t.X, oy + t.Y, t.Height, Layer, ah, av,
                            t.Rotation * Math.PI / 180.0);
                        // Texts flagged as numbers get DrawHelper's number treatment.
                        if (t.Number) d.AsNumber(obj);
                    }
                    d.Commit();
                }
                // Old entities are erased only after the new chart is committed.
                DrawHelper.Erase(db, old);
                // Returns how many entities carry the tag once the old chart is erased.
                var now = DrawHelper.Collect(db, t => t == tag);
                return now.Count;
            }
        }

        /// <summary>
        /// Draws a solid fill and then a closed outline over the same four corners. a and b are
        /// opposite corners and may come in either order.
        /// </summary>
        private static void Box(DrawHelper d, (double X, double Y) a, (double X, double Y) b, short color)
        {
            var pts = new List<(double, double)> { (a.X, a.Y), (b.X, a.Y), (b.X, b.Y), (a.X, b.Y) };
            d.Hatch(pts, Layer, "SOLID", 1, color);        // tô đặc theo màu
            d.Poly(pts, Layer, true);                      // viền
        }

        /// <summary>
        /// Maps a chart alignment to AutoCAD text modes; anything not listed, including TopRight,
        /// becomes right/top.
        /// </summary>
        private static (TextHorizontalMode, TextVerticalMode) Modes(ChartAlign a) => a switch
        {
            ChartAlign.BottomLeft => (TextHorizontalMode.TextLeft, TextVerticalMode.TextBottom),
            ChartAlign.BottomCenter => (TextHorizontalMode.TextCenter, TextVerticalMode.TextBottom),
            ChartAlign.BottomRight => (TextHorizontalMode.TextRight, TextVerticalMode.TextBottom),
            ChartAlign.MiddleLeft => (TextHorizontalMode.TextLeft, TextVerticalMode.TextVerticalMid),
            ChartAlign.MiddleCenter => (TextHorizontalMode.TextCenter, TextVerticalMode.TextVerticalMid),
            ChartAlign.MiddleRight => (TextHorizontalMode.TextRight, TextVerticalMode.TextVerticalMid),
            ChartAlign.TopLeft => (TextHorizontalMode.TextLeft, TextVerticalMode.TextTop),
            ChartAlign.TopCenter => (TextHorizontalMode.TextCenter, TextVerticalMode.TextTop),
            _ => (TextHorizontalMode.TextRight, TextVerticalMode.TextTop)
        };
    }
}
