/*
 * Runs one guided lesson. DrawExtras adds a closed pit-floor polyline at elevation −160 and a
 * centred label to the demo drawing. Check reads the drawing back to mark each step done, Help
 * performs a step on request, and Summary and Verify compare the trainee's design with the
 * expected result. Every check finds the design through Designs, which accepts only composite cut
 * surfaces whose base surface exists and whose breakline layers carry the design prefix. Expected
 * figures come from a terrain generated once and shared by all instances.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using DraneVik.Plugin.Core;
using DraneVik.Plugin.Features.Learning.Logic;
using DraneVik.Plugin.Features.OpenPit;
using DraneVik.Plugin.Features.OpenPit.Logic;
using DraneVik.Plugin.Features.OpenPit.UI;

namespace DraneVik.Plugin.Features.Learning.Lessons;

/// <summary>
/// TK4 — tầng khai thác tự động đến mép moong, đáy moong z=−160.
/// </summary>
public sealed class AutoBenchLesson : ILessonRuntime, ILessonDemo, ILessonVerify
{
    /// <summary>
    /// This is generated lazily on first use of Data and never reassigned, so every Summary and
    /// Verify compares against the same generated terrain.
    /// </summary>
    private static DemoData? _data;
    private static DemoData Data => _data ??= DemoTerrain.Generate();

    /// <summary>Tiền tố lớp đường gãy của mặt-tầng TK.</summary>
    private const string DesignPrefix = "TK-BO_TANG_3D-";

    public LessonDef Lesson => AutoBenchLessonDef.Lesson;

    /// <summary>Chỉ thêm đáy moong (polyline + ghi chú).</summary>
    public void DrawExtras(Database db, DemoData data)
    {
        // One transaction covers the layer, the text style and both entities, so nothing is saved
        // unless the Commit at the end is reached.
        using var tr = db.TransactionManager.StartTransaction();
        var layer = DemoDrawingBuilder.EnsureLayer(db, tr, "DEMO-TK4-DAY", 40);
        var style = DrawHelper.EnsureTextStyle(db, tr);
        var ms = (BlockTableRecord)tr.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(db), OpenMode.ForWrite);
        // Database defaults are applied first so that the lesson layer set afterwards overrides
        // the default layer. The entity must be registered with the transaction to be saved on
        // commit.
        void Add(Entity g)
        {
            g.SetDatabaseDefaults(db);
            g.LayerId = layer;
            ms.AppendEntity(g);
            tr.AddNewlyCreatedDBObject(g, true);
        }
        // Vertices follow the order of the Bottom list, each tuple read as (x, y) with zero bulge;
        // the constant width is applied once all vertices exist. Closed joins the last vertex to
        // the first, and Elevation puts the outline at −160, the level Verify later samples.
        var pl = new Polyline();
        var bottom = AutoBenchLessonDef.Bottom;
        for (var i = 0; i < bottom.Count; i++)
        {
            pl.AddVertexAt(i, new Point2d(bottom[i].Item1, bottom[i].Item2), 0, 0, 0);
        }
        pl.ConstantWidth = 0.6;
        pl.Closed = true;
        pl.Elevation = -160;
        Add(pl);
        var c = AutoBenchLessonDef.Center;
        // With centre and middle alignment, the text is placed by AlignmentPoint, so it is given
        // the same point as Position.
        Add(new DBText
        {
            Position = new Point3d(c.Item1, c.Item2, 0),
            Height = 4,
            TextString = "Đáy moong KH −160",
            TextStyleId = style,
            HorizontalMode = TextHorizontalMode.TextCenter,
            VerticalMode = TextVerticalMode.TextVerticalMid,
            AlignmentPoint = new Point3d(c.Item1, c.Item2, 0),
        });
        tr.Commit();
    }

    public IReadOnlyList<string> WriteFiles(string folder, string baseName, DemoData data) => Array.Empty<string>();

    /// <summary>Trạng thái từng bước, đọc lại từ bản vẽ.</summary>
    public System.Collections.Generic.Dictionary<string, bool> Check(Document doc)
    {
        var db = doc.Database;
        var surfaces = SurfaceStore.List(db);
        var designs = Designs(surfaces);
        // Each flag is recomputed from the drawing on every call, so a step counts as done while
        // its result exists, whatever order the steps were done in. The gochan flag also requires
        // a design surface, and the khoiluong flag needs a volume table whose after-surface is one
        // of the accepted designs.
        return new()
        {
            ["bemat"] = BenchPlanLesson.Terrain(surfaces, new[] { "DEMO-TK4-DAY" }) is not null,
            ["tang"] = designs.Count > 0,
            ["gochan"] = designs.Count > 0 && BenchPlanLesson.CountOnLayers(db, IsBermLayer) > 0,
            ["khoiluong"] = VolumeTables.List(db).Any(g => designs.Any(s => s.Name == g.Request.After)),
        };
    }

    /// <summary>Mặt-tầng thiết kế TK: ghép Đào trên địa hình có trong bản vẽ, có lớp đường gãy tiền tố TK-BO_TANG_3D-.</summary>
    private static List<SurfaceDefinition> Designs(List<SurfaceDefinition> list) => list
        .Where(d => d.IsComposite && d.ComposeMode == ComposeMode.Cut
            && d.BreaklineLayers.Any(l => l.StartsWith(DesignPrefix, StringComparison.OrdinalIgnoreCase))
            && list.Any(b => b.Name == d.ComposeBase.Trim()))
        .ToList();

    /// <summary>
    /// Any entity on a layer starting with either prefix counts, ignoring case, so one of the two
    /// kinds is enough for Check.
    /// </summary>
    private static bool IsBermLayer(string l) =>
        l.StartsWith("TK-GO_CHAN-", StringComparison.OrdinalIgnoreCase)
        || l.StartsWith("TK-RANH_CO-", StringComparison.OrdinalIgnoreCase);

    /// <summary>Đưa đáy moong lên trên cùng khi vào bước dựng tầng.</summary>
    public void Entered(Document doc, LessonStep step)
    {
        // Only the two bench steps bring the floor-layer entities to the top; entering any other
        // step does nothing.
        if (step.Key is "tang" or "gochan")
        {
            BenchPlanLesson.MoveToTop(doc, e => e.Layer.Equals("DEMO-TK4-DAY", StringComparison.OrdinalIgnoreCase));
        }
    }

    public void Help(Document doc, LessonStep step)
    {
        var db = doc.Database;
        // Every branch writes to the drawing, so the lock is taken first and released when Help
        // returns or throws.
        using var _ = doc.LockDocument();
        switch (step.Key)
        {
            case "bemat":
                BenchPlanLesson.BuildTerrain(doc, new[] { "DEMO-TK4-DAY" });
                return;
            case "tang":
            case "gochan":
            {
                // Both bench steps run the same generator and differ only in the flag passed to
                // Params. The terrain must exist from the first step and the closed floor outline
                // from DrawExtras; otherwise a UserException names the missing step.
                var terrain = BenchPlanLesson.Terrain(SurfaceStore.List(db), new[] { "DEMO-TK4-DAY" })
                              ?? throw new UserException("Chưa có bề mặt hiện trạng kỳ 1 — làm bước 1 trước.");
                var line = BottomLine(db)
                           ?? throw new UserException("Không thấy polyline kín đáy moong (layer DEMO-TK4-DAY) — tạo lại tệp demo.");
                // Verify later looks up the surface and daylight layer using the same TK period,
                // so the two must stay in step.
                var req = new BenchRequest
                {
                    Params = AutoBenchLessonDef.Params(step.Key == "gochan"),
                    Terrain = terrain.Name,
                    Period = "TK",
                    Taluy = true, TaluyStep = 5, MakeSurface = true,
                };
                DesignCommands.DrawBenchesCore(doc, line.Handle, line.Pts, req);
                return;
            }
            case "khoiluong":
            {
                // Takes the first accepted design. Its trimmed ComposeBase becomes the
                // before-surface and the design becomes the after-surface of the tables.
                var design = Designs(SurfaceStore.List(db)).FirstOrDefault()
                             ?? throw new UserException("Chưa có bề mặt thiết kế tầng — làm bước 2 trước.");
                BenchPlanLesson.InsertVolumeTables(doc, design.ComposeBase.Trim(), design.Name);
                return;
            }
            default:
                // A step key with no case here throws rather than silently doing nothing.
                throw new UserException("Bước \"" + step.Title + "\" chưa có làm giúp.");
        }
    }

    /// <summary>Polyline kín trên lớp đáy moong trong không gian mô hình.</summary>
    private static (string Handle, List<(double, double)> Pts)? BottomLine(Database db)
    {
        // Returns the first closed polyline on the floor layer in model-space order, skipping open
        // polylines and other entity types. The handle and XY points are read before Commit, while
        // the object is still open.
        using var transaction = db.TransactionManager.StartTransaction();
        foreach (var id in (BlockTableRecord)transaction.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(db), OpenMode.ForRead))
        {
            if (transaction.GetObject(id, OpenMode.ForRead) is not Polyline pl || !pl.Closed
                || !pl.Layer.Equals("DEMO-TK4-DAY", StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }
            var pts = DrawHelper.PolyXy(pl);
            var handle = pl.Handle.ToString();
            transaction.Commit();
            return (handle, pts);
        }
        transaction.Commit();
        return null;
    }

    /// <summary>Tổng kết: đáp số và khối lượng đào học viên dựng được.</summary>
    public List<string> Summary(Document doc)
    {
        var lines = new List<string>();
        // Uses the same call and flag as Verify, so both report the same expected answer.
        var a = AutoBenchLessonDef.Expected(Data, true);
        lines.Add($"Đáp số (đáy −160, H 15 · α 60° · mặt tầng 10 m, gờ chắn + rãnh cơ): {a.Benches} tầng, mép tầng trên cùng cos {a.TopZ:0} — "
                  + "khối lượng đào thiết kế ≈ " + N(a.Cut) + " m³ (đáy " + N(a.FloorArea) + " m²).");
        // Everything after the expected answer is best effort: on failure the error is logged and
        // the lines added so far are still returned.
        try
        {
            var surfaces = SurfaceStore.List(doc.Database);
            var design = Designs(surfaces).FirstOrDefault();
            if (design is not null)
            {
                var terrain = surfaces.FirstOrDefault(s => s.Name == design.ComposeBase.Trim());
                if (terrain is not null)
                {
                    var cut = DesignCut(doc, design, terrain);
                    // The difference is a percentage of the expected cut, and it is 0 when the
                    // expected cut is not positive. For example, 105000 built against 100000
                    // expected gives +5.0 %, inside the 8 % band.
                    var diff = a.Cut > 0 ? (cut - a.Cut) / a.Cut * 100.0 : 0;
                    lines.Add($"Anh/chị dựng được (\"{design.Name}\" ghép trên \"{terrain.Name}\"): đào {N(cut)} m³ — chênh {Math.Round(diff, 1):+0.0;-0.0;0.0} % so với đáp số.");
                    lines.Add(Math.Abs(diff) <= 8
                        ? "→ Sát đáp số: đáy, thông số tầng và bề mặt địa hình đúng."
                        : "→ Lệch nhiều: xem lại cao độ đáy (−160), H · α · bề rộng mặt tầng, số tầng tối đa và đã chọn bề mặt địa hình ở \"Dừng khi mép tầng vượt bề mặt\" chưa.");
                }
            }
            lines.Add("Xem moong thiết kế trong 3D: ZALDELIA Bản đồ → Xem 3D, tick địa hình và \"Thiết kế tầng <kỳ>\".");
        }
        catch (Exception ex)
        {
            Log.Error("Tổng kết bài TK4: không tính lại được khối lượng", ex);
        }
        return lines;
    }

    public List<(bool ok, string text)> Verify(Document doc)
    {
        var r = new List<(bool, string)>();
        var db = doc.Database;
        var e = AutoBenchLessonDef.Expected(Data, true);
        var surfaces = SurfaceStore.List(db);
        // Unlike Summary, Verify accepts only the design named for the TK period. It stops after
        // the first row when that design or its base terrain is missing, because the later rows
        // need both.
        var design = Designs(surfaces).FirstOrDefault(x => x.Name == DesignCommands.BenchSurfaceName("TK"));
        var terrain = design is null ? null : surfaces.FirstOrDefault(b => b.Name == design.ComposeBase.Trim());
        r.Add((design is not null && terrain is not null, "bề mặt \"" + DesignCommands.BenchSurfaceName("TK") + "\" ghép Đào trên địa hình \"" + (terrain?.Name ?? "—") + "\""));
        if (design is null || terrain is null)
        {
            return r;
        }
        // This row depends only on the expected answer: it fails if the generated terrain is never
        // reached by a bench edge, whatever the trainee built.
        r.Add((e.Reached, $"đáp số: {e.Benches} tầng, mép trên cùng {e.TopZ:0} đã vượt địa hình (không phải kéo sườn)"));
        var c = AutoBenchLessonDef.Center;
        var built = SurfaceService.GetOrBuild(doc, design);
        // Samples the built surface at the lesson centre. A failed lookup shows a dash and fails
        // the row; otherwise the value must be within 0.05 of −160, so −159.97 passes and −159.9
        // fails.
        var foot = built.Tin.TryGetZ(c.Item1, c.Item2, out var footZ);
        r.Add((foot && Math.Abs(footZ - -160d) <= 0.05,
            FormattableString.Invariant($"cos đáy moong {(foot ? footZ.ToString("0.000") : "—")} (đúng {-160d:0})")));
        var cut = DesignCut(doc, design, terrain);
        // The band is 8 % either way: 93000 against 100000 is −7.0 % and passes, while 91000 is
        // −9.0 % and fails.
        var diffPct = (cut - e.Cut) / e.Cut * 100;
        r.Add((Math.Abs(diffPct) <= 8, $"khối lượng đào {N(cut)} / đáp số {N(e.Cut)} m³ (chênh {Math.Round(diffPct, 1):+0.0;-0.0;0.0} %, ≤ 8 %)"));
        var day = DesignCommands.BenchDaylightLayer("TK");
        var dayCount = BenchPlanLesson.CountOnLayers(db, l => l.Equals(day, StringComparison.OrdinalIgnoreCase));
        // These rows match exact layer names ending in TK, which is stricter than the prefixes in
        // IsBermLayer, and both layers need at least one entity.
        var bermsCore = BenchPlanLesson.CountOnLayers(db, l => l.Equals("TK-GO_CHAN-TK", StringComparison.OrdinalIgnoreCase));
        var drainCore = BenchPlanLesson.CountOnLayers(db, l => l.Equals("TK-RANH_CO-TK", StringComparison.OrdinalIgnoreCase));
        r.Add((dayCount >= 1, $"biên khai thác {dayCount} đường ({day})"));
        r.Add((bermsCore >= 1 && drainCore >= 1,
            $"gờ chắn {bermsCore} đường, rãnh cơ {drainCore} đường"));
        // The table must pair exactly this terrain as before and this design as after; a table for
        // any other pair does not count.
        r.Add((VolumeTables.List(db).Any(g => g.Request.After == design.Name && g.Request.Before == terrain.Name),
            "có bộ bảng khối lượng địa hình → thiết kế tầng"));
        return r;
    }

    /// <summary>
    /// When the built design carries a separate DesignTin, the exact composite cut of the terrain
    /// over that TIN is used. Otherwise a plain TIN-to-TIN difference between the terrain and the
    /// built surface is taken. Only the Cut part of either result is returned.
    /// </summary>
    private static double DesignCut(Document doc, SurfaceDefinition design, SurfaceDefinition terrain)
    {
        var built = SurfaceService.GetOrBuild(doc, design);
        var after = SurfaceService.GetOrBuild(doc, terrain).Tin;
        var currentBottom = built.DesignTin;
        return (currentBottom is null
            ? TinTinVolume.Compute(after, built.Tin, null)
            : SurfaceComposite.ExactVolume(after, currentBottom, ComposeMode.Cut, null)).Cut;
    }

    /// <summary>
    /// All volumes and areas in the messages go through this one formatter.
    /// </summary>
    private static string N(double v) => VolumeService.N(v);
}
