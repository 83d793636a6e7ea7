/*
 * Builds and grades a monthly volume acceptance lesson on an AutoCAD drawing. DrawExtras adds
 * end-of-month and plan points, plan breaklines and a statistics label to the demo file, then
 * registers three surfaces. Find locates those surfaces by point layer, and Check, Help, Verify
 * and Summary all work from them. Help performs one step per key, and later steps read what
 * earlier ones saved: volume periods feed the forecast, the comparison and the record. Check
 * reports whether each step's result exists, while Verify compares saved results with volumes
 * computed from the regenerated demo data.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using DraneVik.Plugin.Core;
using DraneVik.Plugin.Features.Learning.Logic;
using DraneVik.Plugin.Features.OpenPit;
using DraneVik.Plugin.Features.OpenPit.Logic;

namespace DraneVik.Plugin.Features.Learning.Lessons;

/// <summary>Bài KL2 — nghiệm thu khối lượng theo tháng: kỳ đào kế hoạch + kỳ đào thực hiện → dự kiến hoàn thành → đối chiếu số thống kê → biểu đồ so kỳ → biên bản nghiệm thu lưu xuống sổ.</summary>
public sealed class AcceptanceLesson : ILessonRuntime, ILessonDemo, ILessonVerify
{
    public LessonDef Lesson => AcceptanceLessonDef.Lesson;
    /// <summary>
    /// Each access calls Generate again, so Verify, Summary and the chart placement compare against
    /// freshly generated demo data rather than anything read from the drawing.
    /// </summary>
    private static DemoData Data => DemoTerrain.Generate();

    public void DrawExtras(Database db, DemoData data)
    {
        // Build returns the end-of-month points, the plan points and the plan breakline vertex
        // lists. All three are drawn below in one transaction.
        var (end, planPts, planPolys) = AcceptanceLessonDef.Build(data);
        using (var tr = db.TransactionManager.StartTransaction())
        {
            var ms = (BlockTableRecord)tr.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(db), OpenMode.ForWrite);
            // Every new entity takes the database defaults, goes on the given layer and is
            // registered with the transaction. Without AddNewlyCreatedDBObject it would not be
            // committed properly.
            void Add(Entity e, ObjectId layer)
            {
                e.SetDatabaseDefaults(db);
                e.LayerId = layer;
                ms.AppendEntity(e);
                tr.AddNewlyCreatedDBObject(e, true);
            }
            // EnsureLayer's last argument is the color index. The two plan layers are switched off
            // right after creation, so only the end-of-month points show at first.
            ObjectId endPoints = DemoDrawingBuilder.EnsureLayer(db, tr, "DEMO-KL2-T9-DIEM", 2);     // vàng
            ObjectId planPoints = DemoDrawingBuilder.EnsureLayer(db, tr, "DEMO-KL2-KH-DIEM", 5);     // xanh dương — TẮT mặc định, bật để bắt điểm tạo KH
            ObjectId planLines = DemoDrawingBuilder.EnsureLayer(db, tr, "DEMO-KL2-KH-MEP", 140);     // lam — TẮT mặc định
            ((LayerTableRecord)tr.GetObject(planPoints, OpenMode.ForWrite)).IsOff = true;
            ((LayerTableRecord)tr.GetObject(planLines, OpenMode.ForWrite)).IsOff = true;
            foreach (var p in end)
                Add(new DBPoint(new Point3d(p.East, p.North, p.Z)), endPoints);
            foreach (var p in planPts)
                Add(new DBPoint(new Point3d(p.East, p.North, p.Z)), planPoints);
            foreach (var poly in planPolys)
                Add(new Polyline3d(Poly3dType.SimplePoly, new Point3dCollection(poly.Select(q => new Point3d(q.E, q.N, q.Z)).ToArray()), false), planLines);
            // The statistics label is anchored to the northernmost boundary vertex: 60 units west
            // and 12 north of it, at elevation 0.
            var topRight = data.Boundary.OrderByDescending(b => b.Y).First();
            Add(new DBText
            {
                Position = new Point3d(topRight.X - 60, topRight.Y + 12, 0),
                Height = 4,
                TextStyleId = DrawHelper.EnsureTextStyle(db, tr),
                TextString = "Số thống kê đất đá bóc tháng 9 (sổ xe): 117 800 m³"
            }, endPoints);
            // The commit comes before the surface declarations below, so the layers and entities
            // already exist when surfaces refer to them by layer name.
            tr.Commit();
        }
        // Bề mặt khai báo sẵn: đầu kỳ tháng 8, cuối kỳ tháng 9 và kế hoạch tháng 9.
        foreach (var (name, pointLayer, bpLayer) in new[] { ("T8-2026", "DEMO-KY1-DIEM", "DEMO-KY1-MEP"), ("T9-2026", "DEMO-KL2-T9-DIEM", "DEMO-KY2-MEP"), ("KH T9-2026", "DEMO-KL2-KH-DIEM", "DEMO-KL2-KH-MEP") })
            SurfaceStore.Save(db, new SurfaceDefinition { Name = name, PointLayers = [pointLayer], BreaklineLayers = [bpLayer], ContourInterval = 5, MajorEvery = 5, MapScale = 1000, Note = "Bài KL2: khai báo sẵn trong tệp demo" });
    }

    /// <summary>
    /// This lesson writes no extra files beside the demo drawing.
    /// </summary>
    public IReadOnlyList<string> WriteFiles(string folder, string baseName, DemoData data) => [];

    /// <summary>Bề mặt gắn trong tệp demo, gom theo lớp điểm: đầu kỳ (KY1), cuối kỳ tháng 9 (T9, không lẫn điểm KH) và kế hoạch (KH). Null nếu chưa khai báo.</summary>
    private sealed record Surfaces(SurfaceDefinition? Start, SurfaceDefinition? End, SurfaceDefinition? Plan);

    /// <summary>
    /// Layer names are compared case-insensitively, so a surface declared with "demo-ky1-diem"
    /// still matches.
    /// </summary>
    private static bool Has(List<string> layers, string layer) => layers.Any(l => l.Equals(layer, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Composite surfaces are skipped. Each role takes the first declared surface carrying the
    /// role's point layer. For the end role, a surface that also has the plan point layer is
    /// excluded, so a surface mixing both point sets counts only as the plan.
    /// </summary>
    private static Surfaces Find(Database db)
    {
        var all = SurfaceStore.List(db).Where(d => !d.IsComposite).ToList();
        return new Surfaces(
            all.FirstOrDefault(d => Has(d.PointLayers, "DEMO-KY1-DIEM")),
            all.FirstOrDefault(d => Has(d.PointLayers, "DEMO-KL2-T9-DIEM") && !Has(d.PointLayers, "DEMO-KL2-KH-DIEM")),
            all.FirstOrDefault(d => Has(d.PointLayers, "DEMO-KL2-KH-DIEM")));
    }

    /// <summary>
    /// This returns null if either surface is missing. Otherwise it matches periods by the exact
    /// surface names stored in the request and takes the one with the latest Date. When names
    /// repeat, the last one in list order wins.
    /// </summary>
    private static VolumePeriod? PeriodOf(List<VolumePeriod> periods, SurfaceDefinition? start, SurfaceDefinition? after)
        => start is null || after is null ? null : periods.Where(p => p.Request.Before == start.Name && p.Request.After == after.Name).OrderBy(p => p.Date).LastOrDefault();

    /// <summary>
    /// This reads the stripped-rock cubic-metre entry from the period's forecast values. It assumes
    /// the period produced that key.
    /// </summary>
    private static double Rock(VolumePeriod p) => ForecastService.FromPeriod(p)[ForecastMath.Key("Đất đá bóc", "m³")];

    /// <summary>
    /// The returned keys match the step keys handled in Help, and each value says whether that
    /// step's result is present in the drawing.
    /// </summary>
    public Dictionary<string, bool> Check(Document doc)
    {
        var db = doc.Database;
        var s = Find(db);
        var periods = VolumePeriods.List(db);
        var kh = PeriodOf(periods, s.Start, s.Plan);      // kế hoạch: đầu kỳ → bề mặt kế hoạch
        var th = PeriodOf(periods, s.Start, s.End);
        // A step counts as done if any saved forecast has an item with a positive plan and a
        // positive actual. When the plan or actual period exists, the values must also be within 2
        // of that period's rock volume. If a period is missing, its comparison is skipped.
        bool forecast = ForecastService.List(db).Any(p => p.Items.Any(i => i.Planned > 0 && i.Actual is > 0
            && (kh is null || AcceptanceLessonDef.Near(i.Planned, Rock(kh), 2))
            && (th is null || AcceptanceLessonDef.Near(i.Actual!.Value, Rock(th), 2))));
        // A non-coal statistics row passes when its reference is within 1 of 117 800 and its
        // positive computed value is within 3 of the actual period's rock. The Verify messages
        // label these tolerances as percent.
        bool match = VolumeCheckService.Load(db).Rows.Any(r => r.Kind == VolumeCheckKind.Statistics && !r.Coal && AcceptanceLessonDef.Near(r.Reference, 117_800, 1)
            && r.Computed > 0 && (th is null || AcceptanceLessonDef.Near(r.Computed, Rock(th), 3)));
        // The chart is detected only by an entity tag with the ordinal prefix "BIEUDO|KY|", not by
        // reading the forecast.
        bool chart = DrawHelper.Collect(db, t => t.StartsWith("BIEUDO|KY|", StringComparison.Ordinal)).Count > 0;
        return new()
        {
            { "kehoach", kh is not null },
            { "thuchien", th is not null },
            { "dukien", forecast },
            { "doichieu", match },
            { "bieudo", chart },
            { "nghiemthu", AcceptanceService.List(db).Any(a => a.Year == 2026 && a.Period == 9 && !a.Quarterly && a.RockCumulative > 0) }
        };
    }

    /// <summary>
    /// This runs when a step is entered and acts only for the two excavation steps. Curves on
    /// DEMO-RANHGIOI are moved to the top of the draw order so they sit above the surface points.
    /// Their layer name is matched exactly here.
    /// </summary>
    public void Entered(Document doc, LessonStep step)
    {
        // Ở hai bước tính kỳ đào, đưa các đường trên lớp DEMO-RANHGIOI lên trên cùng.
        if (step.Key is not ("kehoach" or "thuchien"))
            return;
        var db = doc.Database;
        // The document is locked because the database is modified outside a command context.
        using var _ = doc.LockDocument();
        using var tr = db.TransactionManager.StartTransaction();
        var ms = (BlockTableRecord)tr.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(db), OpenMode.ForRead);
        var ids = new ObjectIdCollection();
        foreach (ObjectId id in ms)
            if (tr.GetObject(id, OpenMode.ForRead) is Curve c && c.Layer == "DEMO-RANHGIOI")
                ids.Add(id);
        if (ids.Count > 0)
            ((DrawOrderTable)tr.GetObject(ms.DrawOrderTableId, OpenMode.ForWrite)).MoveToTop(ids);
        tr.Commit();
    }

    /// <summary>
    /// This performs the step for the user. The base surface is required for every step, so a
    /// missing DEMO-KY1-DIEM surface throws before any key is dispatched.
    /// </summary>
    public void Help(Document doc, LessonStep step)
    {
        var db = doc.Database;
        using var _ = doc.LockDocument();
        var s = Find(db);
        var start = s.Start ?? throw new UserException("Không thấy bề mặt đầu kỳ (điểm DEMO-KY1-DIEM) — tạo lại tệp demo của bài.");
        switch (step.Key)
        {
            case "kehoach":
                // The plan and actual periods are both measured from the same base surface. The
                // names passed here become the period names shown as sources in the forecast.
                SavePeriod(doc, start, s.Plan ?? throw new UserException("Không thấy bề mặt kế hoạch (điểm DEMO-KL2-KH-DIEM)."), "KH tháng 9/2026");
                break;
            case "thuchien":
                SavePeriod(doc, start, s.End ?? throw new UserException("Không thấy bề mặt cuối kỳ (điểm DEMO-KL2-T9-DIEM)."), "TH tháng 9/2026");
                break;
            case "dukien":
            {
                // "dukien" depends on both earlier steps. Each missing period throws a message
                // naming the step to do first.
                var kh = PeriodOf(VolumePeriods.List(db), start, s.Plan) ?? throw new UserException("Chưa có kỳ tính kế hoạch — làm bước 1 trước.");
                var th = PeriodOf(VolumePeriods.List(db), start, s.End) ?? throw new UserException("Chưa có kỳ tính thực hiện — làm bước 2 trước.");
                var forecast = ForecastService.Create("Tháng 9/2026");
                forecast.Date = DemoSite.Period2Date;
                var plan = ForecastService.FromPeriod(kh);
                var actual = ForecastService.FromPeriod(th);
                foreach (var item in forecast.Items)
                {
                    // Values are rounded to 2 decimals and tagged with the source period's name.
                    // Items whose key is absent from a period keep the defaults from Create.
                    if (plan.TryGetValue(item.Key, out var p)) { item.Planned = Math.Round(p, 2); item.PlannedSource = "Kỳ tính: " + kh.Name; }
                    if (actual.TryGetValue(item.Key, out var a)) { item.Actual = Math.Round(a, 2); item.ActualSource = "Kỳ tính: " + th.Name; }
                    if (item.Key == ForecastMath.Key("Đất đá bóc", "m³"))
                    {
                        // Only the rock item gets a percent tolerance band, with both bounds set
                        // to 5. Verify expects this item's completion to land between 95 and 98
                        // percent.
                        item.Mode = ForecastTolerance.Percent;
                        item.Low = item.High = 5; // dải ±5 %
                    }
                }
                ForecastService.Save(db, forecast);
                break;
            }
            case "doichieu":
            {
                var th = PeriodOf(VolumePeriods.List(db), start, s.End) ?? throw new UserException("Chưa có kỳ tính thực hiện — làm bước 2 trước.");
                var set = VolumeCheckService.Load(db);
                set.Title = start.Name + " → " + th.Request.After;
                // Every non-coal row is dropped before the new row is inserted at the top. This
                // keeps coal rows and stops repeated runs from stacking rock rows.
                set.Rows.RemoveAll(r => !r.Coal);                               // chỉ giữ các dòng than
                set.Rows.Insert(0, new VolumeCheckRow
                {
                    Item = "Đất đá bóc tháng 9", Computed = Math.Round(Rock(th)), Reference = 117_800, Kind = VolumeCheckKind.Statistics
                });
                VolumeCheckService.Save(db, set);
                break;
            }
            case "bieudo":
            {
                // The chart plots the rock item across saved forecasts. It is placed 400 units
                // east of the demo extents' maximum E and 150 north of their minimum N.
                var settings = new ChartSettings { Kind = ChartKind.Periods, PeriodSource = ChartPeriodSource.Forecast, PeriodItem = ForecastMath.Key("Đất đá bóc", "m³") };
                var data = ChartService.Build(doc, settings);
                var pic = ChartLayout.Build(data.Data, settings.Width, settings.Height, settings.TextHeight, settings.ValueLabels, settings.Grid);
                var d = Data.Extents;
                ChartService.Draw(doc, pic, new Point3d(d.MaxE + 400, d.MinN + 150, 0), data.Tag, settings.TextHeight);
                break;
            }
            case "nghiemthu":
            {
                var end = s.End ?? throw new UserException("Không thấy bề mặt cuối kỳ (điểm DEMO-KL2-T9-DIEM).");
                var rec = new AcceptanceRecord { Site = "Demo", Year = 2026, Period = 9, MeasureDate = DemoSite.Period2Date, BaseSurface = start.Name, EndSurface = end.Name };
                rec.Name = AcceptanceService.DefaultName(rec);
                // The measurement between the base and end surfaces fills the cumulative values.
                // Earlier accepted amounts must be stored in RockBefore and CoalBefore before
                // Compute, because Compute derives the period values from the record.
                AcceptanceService.FillCumulative(rec, AcceptanceService.Measure(doc, start.Name, end.Name, ""));
                var (br, bc) = AcceptanceCalc.AcceptedBefore(AcceptanceService.List(db), rec);
                rec.RockBefore = br;
                rec.CoalBefore = bc;
                var result = AcceptanceCalc.Compute(rec);
                // Period results are rounded to 0.1. Check only needs RockCumulative above zero,
                // while Verify compares PeriodRock with the expected actual volume within 3.
                rec.PeriodRock = Math.Round(result.PeriodRock, 1);
                rec.PeriodCoal = Math.Round(result.PeriodCoal, 1);
                AcceptanceService.Save(db, rec);
                break;
            }
            default:
                throw new UserException($"Bước \"{step.Title}\" chưa có làm giúp.");
        }
    }

    /// <summary>Tính kỳ đào giữa 2 bề mặt trong ranh giới lô (theo thiết lập tính lần trước) và lưu thành kỳ tính (VolumePeriods).</summary>
    private static void SavePeriod(Document doc, SurfaceDefinition start, SurfaceDefinition after, string name)
    {
        var db = doc.Database;
        // The last volume request is reused so its other settings carry over. Surfaces, boundary,
        // sectioning and level banding (base 0, step 10) are then overridden, and default
        // materials are added only when the request has none.
        var req = VolumeService.LoadLast(db);
        req.Before = start.Name;
        req.After = after.Name;
        req.BoundaryHandle = LotHandle(db);
        req.SectionSet = "";
        req.Classify = false;
        req.LevelBase = 0;
        req.LevelStep = 10;
        if (req.Materials.Count == 0) req.Materials = RockMaterial.Defaults();
        var report = VolumeService.Compute(doc, req, true);
        var periods = VolumePeriods.List(db);
        var existing = periods.FirstOrDefault(p => p.Name == name);
        // A recomputed period with an existing name keeps that period's color. A new period takes
        // the palette entry at the current period count, wrapping around with the modulo.
        var p = VolumePeriods.From(name, report, existing?.Color ?? VolumePeriods.Palette[periods.Count % VolumePeriods.Palette.Length]);
        // Both periods get the same date. PeriodOf picks the latest by date, so ties fall back to
        // list order.
        p.Date = DemoSite.Period2Date;
        VolumePeriods.Save(db, p);
    }

    /// <summary>Handle của polyline khép kín đầu tiên trên lớp DEMO-RANHGIOI, để chỉ tính khối lượng trong ranh giới.</summary>
    private static string LotHandle(Database db)
    {
        using var tr = db.TransactionManager.StartTransaction();
        var ms = (BlockTableRecord)tr.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(db), OpenMode.ForRead);
        var handle = "";
        foreach (ObjectId id in ms)
            if (tr.GetObject(id, OpenMode.ForRead) is Polyline pl && pl.Closed && pl.Layer.Equals("DEMO-RANHGIOI", StringComparison.OrdinalIgnoreCase))
            {
                handle = pl.Handle.ToString();
                break;
            }
        tr.Commit();
        return handle;
    }

    public List<(bool, string)> Verify(Document doc)
    {
        // The checklist text is formatted with the invariant culture, so numbers always use a
        // point as the decimal separator whatever the user's locale.
        string Inv(FormattableString s) => s.ToString(System.Globalization.CultureInfo.InvariantCulture);
        var db = doc.Database;
        var s = Find(db);
        var periods = VolumePeriods.List(db);
        var th = PeriodOf(periods, s.Start, s.End);
        var kh = PeriodOf(periods, s.Start, s.Plan);
        // The expected actual and plan volumes come from the regenerated demo data, not from
        // anything stored in the drawing.
        var (actualVolume, _) = DemoTerrain.ExpectedVolume(Data);
        var (plannedVolume, _) = AcceptanceLessonDef.ExpectedPlanVolume(Data);
        var rows = new List<(bool, string)>
        {
            (th is not null && AcceptanceLessonDef.Near(th.Cut, actualVolume, 2), Inv($"đào thực hiện {th?.Cut ?? 0:0} m³ ≈ đáp số {actualVolume:0} m³ (± 2 %)")),
            (kh is not null && AcceptanceLessonDef.Near(kh.Cut, plannedVolume, 2), Inv($"đào kế hoạch {kh?.Cut ?? 0:0} m³ ≈ đáp số {plannedVolume:0} m³ (± 2 %)")),
        };
        // Only the most recently listed forecast is graded. It is evaluated against all saved
        // forecasts, and its rock row must be Within with completion strictly between 95 and 98
        // percent.
        var forecast = ForecastService.List(db).LastOrDefault();
        var volumeChart = forecast is null ? null
            : ForecastMath.Evaluate(forecast, ForecastService.List(db)).FirstOrDefault(r => r.Item.Key == ForecastMath.Key("Đất đá bóc", "m³"));
        rows.Add((volumeChart?.Verdict == ForecastVerdict.Within && volumeChart.Completion is > 95 and < 98,
            Inv($"dự kiến: hoàn thành {volumeChart?.Completion ?? 0:0.0} % → \"{volumeChart?.VerdictText}\" (cần Trong khoảng, ≈ 96 %)")));
        // The first non-coal statistics row must pass evaluation with a difference strictly
        // between 0 and 3 percent. A row matching the reference exactly therefore still fails.
        var stat = VolumeCheckService.Load(db).Rows.FirstOrDefault(r => r.Kind == VolumeCheckKind.Statistics && !r.Coal);
        var match = stat is null ? null : VolumeAcceptance.Evaluate(stat);
        rows.Add((match?.Pass == true && match.DiffPercent is > 0 and < 3, Inv($"đối chiếu số thống kê: chênh {match?.DiffPercent ?? 0:0.00} % → {match?.Verdict} (hạn ±3 %)")));
        var rec = AcceptanceService.List(db).FirstOrDefault(a => a.Year == 2026 && a.Period == 9 && !a.Quarterly);
        rows.Add((rec is not null && AcceptanceLessonDef.Near(rec.PeriodRock, actualVolume, 3), Inv($"nghiệm thu tháng 9: đất đá {rec?.PeriodRock ?? 0:0} m³ ≈ thực hiện {actualVolume:0} m³ (± 3 %)")));
        return rows;
    }

    /// <summary>
    /// The reference answers are listed first, then the user's figures only when both periods
    /// exist. Any exception is logged and the lines gathered so far are returned, so a partial
    /// summary is shown instead of an error.
    /// </summary>
    public List<string> Summary(Document doc)
    {
        var lines = new List<string>();
        try
        {
            var (actualTruth, _) = DemoTerrain.ExpectedVolume(Data);
            var (planTruth, _) = AcceptanceLessonDef.ExpectedPlanVolume(Data);
            lines.Add($"Đáp số của bộ số liệu (TIN chồng TIN, trong ranh giới): kế hoạch {VolumeService.N(planTruth)} m³, thực hiện {VolumeService.N(actualTruth)} m³ — hoàn thành {(actualTruth / planTruth * 100).ToString("0.0", CultureInfo.InvariantCulture)} %.");
            var db = doc.Database;
            var s = Find(db);
            var periods = VolumePeriods.List(db);
            var th = PeriodOf(periods, s.Start, s.End);
            var kh = PeriodOf(periods, s.Start, s.Plan);
            if (th is not null && kh is not null)
                lines.Add($"Anh/chị tính được: kế hoạch {VolumeService.N(kh.Cut)} m³, thực hiện {VolumeService.N(th.Cut)} m³ ({(th.Cut / Math.Max(kh.Cut, 1) * 100).ToString("0.0", CultureInfo.InvariantCulture)} %) — trong khoảng ±5 % thì đạt kế hoạch.");
            lines.Add("Số thống kê 117 800 m³ lệch số đo khoảng 2 % — trong hạn ±3 % của TCVN 10673:2015 5.2.4.10 (than ±1,5 %).");
            lines.Add("→ Nghiệm thu theo TT 34 lấy số ĐO (lũy kế từ đầu năm − đã nghiệm thu); số kế hoạch và số thống kê chỉ để so, không thay số đo.");
        }
        catch (Exception ex)
        {
            Log.Error("Tổng kết bài KL2", ex);
        }
        return lines;
    }
}
