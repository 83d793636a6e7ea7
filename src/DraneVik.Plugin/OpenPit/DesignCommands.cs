/*
 * Provides three AutoCAD commands for open-pit design: stepped benches from a closed outline,
 * slope-hatch ticks between crest and toe lines, and road grade checks. For benches, the picked
 * outline and saved settings go through a dialog. DrawBenchesCore then offsets the outline once
 * per bench line, collects ticks and berm features, and can build a cut surface composed with the
 * terrain, clipping the drawn lines to it. Ticks are drawn by DrawTaluy under a tag built from the
 * crest and toe handles, which lets RedrawTaluySet rebuild them from the record stored in the
 * drawing. Every run first clears or collects the entities under its tag, so repeating a command
 * replaces the old output rather than adding to it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;
using DraneVik.Plugin.Core;
using DraneVik.Plugin.Features.Layers.Logic;
using DraneVik.Plugin.Features.OpenPit.Logic;
using DraneVik.Plugin.Features.OpenPit.UI;

namespace DraneVik.Plugin.Features.OpenPit;

/// <summary>
/// Lệnh thiết kế mỏ lộ thiên (ZALDELIA_LT_*): tầng thiết kế, vạch taluy, kiểm tra dốc dọc đường.
/// </summary>
public class DesignCommands
{
    // Layer đường đỏ: đoạn tuyến dốc vượt ngưỡng.
    public const string GradeLayer = "ZALDELIA-VC-KIEM_TRA_DOC";
    // Layer gờ chắn bánh và rãnh cơ (khi vẽ tầng thêm hậu tố kỳ).
    public const string BundLayer = "TK-GO_CHAN";
    public const string DitchLayer = "TK-RANH_CO";
    /// <summary>
    /// SettingsStore key for the user's current tick options. The per-set copies saved with each
    /// drawn tick set live separately in TaluyDict.
    /// </summary>
    public const string TaluySettingsName = "taluy";
    // Từ điển trong bản vẽ lưu thiết lập của từng bộ vạch taluy (theo tag).
    internal const string TaluyDict = "ZALDELIA_TALUY_BO";

    /// <summary>
    /// ZALDELIA_LT_TANG — vẽ tầng thiết kế bậc thang từ polyline kín: chân tầng dưới cùng
    /// (vẽ lên) hoặc mép tầng trên cùng (vẽ xuống).
    /// </summary>
    [CommandMethod("ZALDELIA_LT_TANG")]
    public void Benches()
    {
        CommandGuard.Run("ZALDELIA_LT_TANG", (doc, ed) =>
        {
            // Only the first three entries of CurveTypes (Polyline, Polyline2d, Polyline3d) are
            // allowed here, so a Line can never be picked as the outline.
            var p = new PromptEntityOptions("\nChọn polyline kín là CHÂN tầng dưới cùng (đáy moong / biên đáy) — hoặc MÉP tầng trên cùng nếu vẽ xuống: ");
            p.SetRejectMessage("\nChỉ chọn polyline.");
            foreach (var t in CurveTypes.Take(3))
                p.AddAllowedClass(t, true);
            var r = ed.GetEntity(p);
            if (r.Status != PromptStatus.OK) return;

            // ReadCurve gives the vertex list, the elevation (0 for 3D polylines) and whether the
            // curve is closed, either by flag or because its first and last points coincide.
            var (xy, firstZ, closed) = ReadCurve(doc.Database, r.ObjectId);
            if (xy.Count < 3 || !closed)
                throw new UserException("Cần polyline KÍN (đáy moong).");

            var req = SettingsStore.Load<BenchRequest>("thietke-tang");
            // Validate returns null when the parameters are acceptable. Any message means the
            // saved parameters are replaced wholesale by defaults.
            if (BenchDesign.Validate(req.Params) != null) req.Params = new BenchParams();
            var surfaces = SurfaceStore.List(doc.Database);
            var names = surfaces.Select(d => d.Name).ToList();
            // First use depends on the saved state. If a terrain name was saved, first use means
            // that surface no longer exists in this drawing. If none was saved, it means no
            // settings file exists yet. Only on first use is the terrain preset, to the last
            // volume run's "Before" surface when that surface is present.
            bool firstUse = req.Terrain.Length > 0
                ? !names.Contains(req.Terrain)
                : !File.Exists(SettingsStore.PathOf("thietke-tang"));
            var lastBefore = VolumeService.LoadLast(doc.Database).Before;
            if (firstUse) req.Terrain = names.Contains(lastBefore) ? lastBefore : "";

            (double Z, string Surface)? suggested = null;
            // A nonzero outline elevation always wins. A flat outline gets a suggested bottom only
            // when drawing upward. When drawing down with a flat outline, the saved BottomZ stays.
            if (Math.Abs(firstZ) > 1e-9)
                req.Params.BottomZ = firstZ;                       // polyline chọn đã ở cao độ — dùng luôn
            else if (req.Params.Direction == BenchDirection.Up)
            {
                suggested = SuggestBottom(doc, xy, req.Terrain);   // polyline đáy ở cao độ 0 (mặt bằng 2D): đề xuất theo bề mặt
                if (suggested is { } s)
                {
                    req.Params.BottomZ = Math.Round(s.Z, 2);
                    ed.WriteMessage($"\n[ZALDELIA] Polyline đáy ở cao độ 0 — đề xuất cao độ đáy {req.Params.BottomZ:0.##} m (thấp nhất của bề mặt \"{s.Surface}\" trong vùng đáy), sửa được trong hộp thoại.");
                }
            }
            // Besides being first use with no terrain yet, the suggested surface is taken as
            // terrain only when it is not itself a composite surface.
            if (firstUse && req.Terrain.Length == 0)
                // Đề xuất tự bật chỉ có LẦN ĐẦU: dùng làm mặc định, người dùng luôn đổi
                // được trong hộp thoại, và KHÔNG thắng lựa chọn đã lưu của lần trước.
                if (suggested is { } pick && surfaces.FirstOrDefault(d => d.Name == pick.Surface) is { IsComposite: false })
                    req.Terrain = pick.Surface;

            // The dialog edits req in place. Settings are saved only after it is confirmed and
            // before drawing, so the choices persist even if drawing then throws.
            if (!BenchDialog.Show(req, names)) return;
            SettingsStore.Save("thietke-tang", req);

            // The outline's handle goes into the entity tags, so running the command again on the
            // same outline replaces the earlier benches.
            var rep = DrawBenchesCore(doc, r.ObjectId.Handle.ToString(), xy, req);
            foreach (var w in rep.Warnings) ed.WriteMessage($"\n[ZALDELIA] ⚠ {w}");
            ed.WriteMessage($"\n[ZALDELIA] {rep.Message}\n");
        });
    }

    /// <summary>Vẽ tầng thiết kế, dùng chung cho lệnh và RunOp.</summary>
    internal static string DrawBenches(Document doc, string baseHandle, List<(double X, double Y)> xy, BenchRequest req)
        => DrawBenchesCore(doc, baseHandle, xy, req).Message;

    /// <summary>Layer đường gãy 3D của thiết kế tầng theo kỳ.</summary>
    public static string BenchDesignLayer(string period) => "TK-BO_TANG_3D-" + period;
    /// <summary>
    /// Both names are derived from the period alone. Two runs with the same period therefore share
    /// a daylight layer and a surface definition.
    /// </summary>
    public static string BenchDaylightLayer(string period) => "TK-BIEN_KHAI_THAC-" + period;
    public static string BenchSurfaceName(string period) => "Thiết kế tầng " + period;
    /// <summary>
    /// Composite is true only when a surface composed with the terrain was built. Daylight, Cut and
    /// Fill stay 0 otherwise.
    /// </summary>
    internal sealed record BenchDrawReport(
        string Message, string? Surface, bool Composite, int Lines, int Ticks, int Daylight,
        double Cut, double Fill, List<string> Warnings);

    /// <summary>
    /// Vẽ tầng thiết kế: đường chân/mép trên layer TK-CHAN_TANG-&lt;kỳ&gt;/TK-MEP_TANG-&lt;kỳ&gt;,
    /// vạch taluy, gờ chắn / rãnh cơ. Có địa hình và chọn dựng bề mặt thì dựng bề mặt
    /// thiết kế ghép với địa hình (phần đào), chỉ vẽ phần nằm dưới địa hình, vẽ biên
    /// khai thác và tính khối lượng đào.
    /// </summary>
    internal static BenchDrawReport DrawBenchesCore(Document doc, string baseHandle, List<(double X, double Y)> xy, BenchRequest req)
    {
        Database db = doc.Database;
        TinModel? terrain = null;
        SurfaceDefinition? terrainDef = null;
        // An empty terrain name means no terrain. A name not found among the stored surfaces
        // aborts the whole drawing.
        if (req.Terrain.Length > 0)
        {
            terrainDef = SurfaceStore.List(db).FirstOrDefault(d => d.Name == req.Terrain)
                ?? throw new UserException($"Không có bề mặt \"{req.Terrain}\".");
            terrain = SurfaceService.GetOrBuild(doc, terrainDef).Tin;
        }
        // Returns null outside the terrain TIN or when there is no terrain. The BenchEdge helpers
        // take it as their terrain lookup callback.
        double? TerrainZ(double x, double y)
            => terrain != null && terrain.TryGetZ(x, y, out double tz) ? tz : null;

        // A composite surface needs both a terrain and the MakeSurface option. MakeSurface without
        // terrain falls through to the plain surface built near the end.
        bool composite = terrain != null && req.MakeSurface;
        string surfaceName = BenchSurfaceName(req.Period);
        // The design surface is defined with the terrain as its base, so a period whose name
        // equals the terrain's would make a surface based on itself.
        if (composite && surfaceName == terrainDef!.Name)
            throw new UserException($"Bề mặt thiết kế \"{surfaceName}\" trùng tên bề mặt địa hình — đổi kỳ hoặc đổi tên bề mặt địa hình.");

        // All output layers carry the period as a suffix, so designs for different periods coexist
        // on separate layers.
        string toeLayer = "TK-CHAN_TANG-" + req.Period;
        string crestLayer = "TK-MEP_TANG-" + req.Period;
        string taluyLayer = "TK-TALUY-" + req.Period;
        string bundLayer = BundLayer + "-" + req.Period;
        string ditchLayer = DitchLayer + "-" + req.Period;
        string designLayer = BenchDesignLayer(req.Period);
        string daylightLayer = BenchDaylightLayer(req.Period);
        // Two tags keep the 2D plan output and the 3D breaklines apart. Both are cleared at the
        // start of each run for this outline.
        string tag = "TK_TANG|" + baseHandle;
        string tagLines3d = "TK_TANG3D|" + baseHandle;
        // Sequence yields the ordered toe and crest lines with offset, Z and bench number.
        // BermFeatures adds bund and ditch lines and counts the berms too narrow to hold them.
        var lines = BenchDesign.Sequence(req.Params);
        var (feats, skippedBerms) = BenchDesign.BermFeatures(lines, req.Params);
        // Widest horizontal run of a single face over all groups: height / tan(face angle). For
        // example, 10 m at 45° gives 10 m, and 10 m at 60° gives 5.77 m. It caps tick length
        // below.
        double bandMax = req.Params.EffectiveGroups().Max(g => g.Height / Math.Tan(g.FaceAngle * Math.PI / 180));

        var warnings = new List<string>();
        using (doc.LockDocument())
        {
            DrawHelper.Clear(db, tag);
            DrawHelper.Clear(db, tagLines3d);
            // Temporary polyline that is never added to the drawing. It is only the source for
            // every offset.
            using var basePl = new Polyline();
            for (int i = 0; i < xy.Count; i++) basePl.AddVertexAt(i, new Point2d(xy[i].X, xy[i].Y), 0, 0, 0);
            basePl.Closed = true;
            double outwardSign = OutwardSign(basePl); // +1 = ra ngoài (diện tích tăng khi offset)

            // flatOffs keeps each plan line with its bench line, its closed vertex ring and its
            // layer. Whether an entry gets written or disposed is decided in step 4 and the
            // finally block.
            var flatOffs = new List<(Polyline Pl, BenchLine Line, List<(double X, double Y)> Xy, string Layer)>();
            var ticks = new List<((double X, double Y) A, (double X, double Y) B)>();
            var feats3d = new List<(Polyline Pl, BenchLine Line, string Layer)>();
            int crests = 0, lastBench = 0;
            List<(double X, double Y)>? prevXy = null;
            BenchLine? prevLine = null;
            // Label height is a sixth of the first group's bench height, at least 1. For example,
            // 15 m gives 2.5 and 4 m gives 1.0.
            double textHeight = Math.Max(req.Params.EffectiveGroups()[0].Height / 6, 1.0);
            bool down = req.Params.Direction == BenchDirection.Down;
            try
            {
                // 1) Các đường mặt bằng (chân/mép) + vạch taluy giữa hai đường liền kề.
                foreach (var bl in lines)
                {
                    // The offset is signed by outwardSign, so positive bench offsets always grow
                    // the outline. A failed offset ends the sequence; no later line is attempted.
                    var pl = Offset(basePl, outwardSign * bl.Offset);
                    if (pl == null) break;
                    pl.Elevation = bl.Z;
                    // The first vertex is appended to close the ring, so tick generation covers
                    // the closing segment.
                    List<(double X, double Y)> xyp = DrawHelper.PolyXy(pl); xyp.Add(xyp[0]);
                    flatOffs.Add((pl, bl, xyp, BenchDesign.IsToe(bl.Kind) ? toeLayer : crestLayer));
                    lastBench = bl.Bench;
                    if (bl.Kind == BenchLineKind.Crest) crests++;
                    // Ticks are made only between neighbouring lines at different Z, i.e. across a
                    // face. Two lines at the same Z bound a flat berm and get none.
                    if (req.Taluy && prevLine is { } outer && prevXy != null && Math.Abs(outer.Z - bl.Z) > 1e-9)
                    {
                        // Whichever of the two lines is higher is passed as the top edge, so the
                        // pair order from Sequence does not matter.
                        var (topXy, botXy) = outer.Z > bl.Z ? (prevXy, xyp) : (xyp, prevXy);
                        // Tick length is capped at 1.5 × bandMax + 1. For example, bandMax 10
                        // gives 16 m.
                        ticks.AddRange(Taluy.Ticks(topXy, botXy, req.TaluyStep, 0.5, bandMax * 1.5 + 1));
                    }
                    prevLine = bl; prevXy = xyp;
                    // Only applies when drawing upward with terrain and StopAtTerrain set, and is
                    // checked only on crest lines. The crest that triggers the stop has already
                    // been added.
                    if (!down && bl.Kind == BenchLineKind.Crest && terrain != null && req.Params.StopAtTerrain)
                    {
                        bool inside = xyp.Any(p => terrain.TryGetZ(p.X, p.Y, out double tz) && tz > bl.Z);
                        if (!inside) break; // đường này đã ở dưới hoặc ngang địa hình: dừng hẳn
                    }
                }

                // 2) Gờ chắn / rãnh cơ trên các mặt tầng đã vẽ.
                foreach (var f in feats.Where(b => b.Bench < lastBench))
                {
                    var pl = Offset(basePl, outwardSign * f.Offset);
                    // Unlike plan lines, a failed feature offset just skips that one feature.
                    if (pl == null) continue;
                    pl.Elevation = f.Z;
                    bool isBund = f.Kind is BenchLineKind.BundInner or BenchLineKind.BundOuter;
                    feats3d.Add((pl, f, isBund ? bundLayer : ditchLayer));
                }

                // 3) Bề mặt thiết kế ghép với địa hình.
                BuiltSurface? built = null;
                int extended = 0;
                // A surface needs at least two plan lines. With fewer, no surface is built and
                // lines are drawn unclipped.
                if (composite && flatOffs.Count >= 2)
                {
                    // Every plan line and berm feature becomes a 3D breakline at its own Z.
                    var breaks = flatOffs.Select(l => (Xy: Dense(l.Pl), Z: l.Line.Z))
                        .Concat(feats3d.Select(f => (Xy: Dense(f.Pl), Z: f.Line.Z)))
                        .ToList();
                    var outermost = flatOffs.OrderByDescending(l => l.Line.Offset).First();
                    // If the outermost line does not reach the terrain, the last face is extended
                    // outward so the design surface can meet the ground.
                    if (!BenchEdge.Reached(Dense(outermost.Pl), outermost.Line.Z, TerrainZ, true))
                    {
                        // Kéo tiếp sườn ngoài cùng cho tới khi chạm địa hình: giãn gấp đôi, tối đa 6 lần.
                        var faceG = down ? req.Params.EffectiveGroups()[0] : req.Params.EffectiveGroups().Last();
                        double faceT = Math.Tan(faceG.FaceAngle * Math.PI / 180);
                        bool reached = false;
                        List<(double X, double Y)>? added = null;
                        double addedZ = 0;
                        // Six tries with extra height H·2^g, from 1·H to 32·H. For example, H = 10
                        // m at 60° first adds 10 m height (5.77 m offset) and finally 320 m (184.8
                        // m offset). Only the last attempted ring is kept, reached or not.
                        for (int g = 0; g <= 5 && !reached; g++)
                        {
                            double extraZ = faceG.Height * Math.Pow(2, g);
                            // Dense copies the vertices, so the offset polyline can be disposed at
                            // the end of each iteration.
                            using var pl = Offset(basePl, outwardSign * (outermost.Line.Offset + extraZ / faceT));
                            if (pl == null) break;
                            added = Dense(pl);
                            addedZ = outermost.Line.Z + extraZ;
                            reached = BenchEdge.Reached(added, addedZ, TerrainZ, true);
                        }
                        // The last extension is kept as a breakline even when it still falls
                        // short. The warning below then reports the remaining step at the edge.
                        if (added != null)
                        {
                            breaks.Add((added, addedZ));
                            extended++;
                        }
                        if (!reached)
                            warnings.Add($"Đường tầng ngoài cùng (cao độ {outermost.Line.Z:0.##}) chưa nhô hết khỏi địa hình, sườn kéo dài (tới +{faceG.Height * 32:0} m) vẫn chưa gặp hết — bề mặt thiết kế có bậc ở mép; tăng số tầng hoặc tick \"dừng ở địa hình\".");
                    }

                    // Checked before the breaklines are added, so the layer is switched off only
                    // when this run introduced it.
                    bool designLayerExisted = HasLayer(db, designLayer);
                    using (DrawHelper h3 = new(db, tagLines3d))
                    {
                        foreach (var (pts, z) in breaks)
                            h3.Add(new Polyline3d(Poly3dType.SimplePoly,
                                new Point3dCollection(pts.Select(p => new Point3d(p.X, p.Y, z)).ToArray()), true), designLayer);
                        if (!designLayerExisted)
                        {
                            // Layer đường gãy 3D mới tạo: tắt sẵn (trừ khi đang là layer hiện hành).
                            var lt = (LayerTable)h3.Tr.GetObject(db.LayerTableId, OpenMode.ForRead);
                            if (lt.Has(designLayer) && db.Clayer != lt[designLayer])
                                ((LayerTableRecord)h3.Tr.GetObject(lt[designLayer], OpenMode.ForWrite)).IsOff = true;
                        }
                        h3.Commit();
                    }

                    // An existing definition with this name is reused, keeping its contour
                    // settings. Otherwise one is created with contour interval max(1, H/3) (15 m
                    // gives 5, 2 m gives 1) and text height and map scale copied from the terrain.
                    var def = SurfaceStore.List(db).FirstOrDefault(x => x.Name == surfaceName)?.Clone();
                    if (def == null)
                    {
                        def = new SurfaceDefinition
                        {
                            Name = surfaceName,
                            ContourInterval = Math.Max(1.0, req.Params.EffectiveGroups()[0].Height / 3),
                            MajorEvery = 3,
                            TextHeight = terrainDef!.TextHeight,
                            MapScale = terrainDef.MapScale,
                        };
                    }
                    // The source is reset to the 3D breakline layer only and tied to the terrain
                    // in Cut mode, whether or not the definition already existed.
                    def.PointLayers = new List<string>();
                    def.BreaklineLayers = new List<string> { designLayer };
                    def.ComposeBase = terrainDef!.Name;
                    def.ComposeMode = ComposeMode.Cut;
                    def.Note = $"ZALDELIA_LT_TANG: thiết kế tầng ghép với \"{terrainDef.Name}\" ({SurfaceComposite.ModeText(ComposeMode.Cut)})";
                    def.Updated = DateTime.Now;
                    SurfaceStore.Save(db, def);
                    // Forget runs before Build so the rebuild uses the just-saved definition and
                    // new breaklines.
                    SurfaceService.Forget(doc, surfaceName);
                    built = SurfaceService.Build(doc, def);
                    warnings.AddRange(built.Result.Warnings);
                }

                // 4) Ghi entity vào bản vẽ; có bề mặt ghép thì chỉ vẽ phần nằm dưới địa hình.
                int lines2d = 0, ticks2d = 0, feats2d = 0;
                // Sampling step for terrain clipping: a quarter of the terrain's index cell, at
                // least 0.25. A cell of 4 gives 1.0; a cell of 0.5 gives 0.25.
                double clipStep = terrain != null ? Math.Max(0.25, terrain.IndexCell / 4) : 1.0;
                using (DrawHelper h = new(db, tag))
                {
                    foreach (var (pl, bl, lxy, layer) in flatOffs)
                    {
                        // Without a built surface the offset polyline itself is added. Once in the
                        // drawing it has an ObjectId, so the finally block leaves it alone.
                        if (built == null)
                        {
                            h.Add(pl, layer);
                            lines2d++;
                            // Only toe lines get a level label, placed at the first vertex.
                            if (bl.Kind == BenchLineKind.Toe)
                                h.AsNumber(h.Text(SectionService.FormatLevel(bl.Z), lxy[0].X, lxy[0].Y, textHeight, toeLayer));
                        }
                        else
                        {
                            bool labeled = false;
                            // With a surface, new polylines are drawn for the parts below the
                            // terrain (Cut mode). The original offset stays out of the drawing and
                            // is disposed in finally. Only the first part of a toe gets a label.
                            foreach (var part in BenchEdge.ClipByTerrain(Dense(pl), true, bl.Z, TerrainZ, ComposeMode.Cut, clipStep, 0.01))
                            {
                                h.Poly(part.Points.Select(p => (p.X, p.Y)), layer, part.Closed).Elevation = bl.Z;
                                lines2d++;
                                if (bl.Kind == BenchLineKind.Toe && !labeled)
                                {
                                    h.AsNumber(h.Text(SectionService.FormatLevel(bl.Z), part.Points[0].X, part.Points[0].Y, textHeight, toeLayer));
                                    labeled = true;
                                }
                            }
                        }
                    }

                    var planTin = built?.Tin;
                    // With a built surface, ticks are kept only where the design TIN differs from
                    // the terrain by more than 5 mm, i.e. where excavation actually changes the
                    // ground.
                    var drawTicks = planTin == null
                        ? ticks
                        : BenchEdge.ClipTicks(ticks,
                            (x, y) => terrain!.TryGetZ(x, y, out double tz) && planTin.TryGetZ(x, y, out double pz) && Math.Abs(pz - tz) > 0.005,
                            0.15, 16);
                    foreach (var (a, b) in drawTicks)
                    {
                        h.Poly(new[] { a, b }, taluyLayer);
                        ticks2d++;
                    }

                    // Berm features follow the same rule as plan lines: whole when no surface was
                    // built, otherwise only the parts below the terrain.
                    foreach (var (pl, f, layer) in feats3d)
                    {
                        if (built == null)
                        {
                            h.Add(pl, layer);
                            feats2d++;
                        }
                        else
                        {
                            foreach (var part in BenchEdge.ClipByTerrain(Dense(pl), true, f.Z, TerrainZ, ComposeMode.Cut, clipStep, 0.01))
                            {
                                h.Poly(part.Points.Select(p => (p.X, p.Y)), layer, part.Closed).Elevation = f.Z;
                                feats2d++;
                            }
                        }
                    }

                    // Daylight edges from the built surface are drawn as 3D polylines, keeping
                    // their real Z.
                    if (built != null)
                    {
                        foreach (var edge in built.Daylight)
                            h.Add(new Polyline3d(Poly3dType.SimplePoly,
                                new Point3dCollection(edge.Points.Select(p => new Point3d(p.X, p.Y, p.Z)).ToArray()), edge.Closed), daylightLayer);
                    }
                    h.Commit();
                }

                var prm = req.Params;
                // Without groups or step offsets the overall slope angle comes from the parameters
                // alone. Otherwise it is measured from the generated lines. Zero crests are
                // counted as 1.
                double overall = prm.Groups.Count == 0 && prm.StepHeight <= 0
                    ? BenchDesign.OverallAngle(prm, Math.Max(crests, 1))
                    : BenchDesign.OverallAngle(lines, Math.Max(crests, 1));
                string msg = $"Đã vẽ {crests} tầng ({lines2d} đường, {ticks2d} vạch taluy) trên layer {toeLayer}, {crestLayer}"
                    + $"; góc bờ tổng {overall:0.#}°.";
                if (prm.Groups.Count > 0)
                    msg += $" {prm.Groups.Count} nhóm tầng.";
                if (down)
                    msg += " Vẽ xuống từ mép tầng trên cùng.";
                if (prm.StepHeight > 0)
                    msg += FormattableString.Invariant($" Giật cơ cao {prm.StepHeight:0.##} m, rộng {prm.StepWidth:0.##} m.");
                if (feats2d > 0)
                    msg += $" Gờ chắn / rãnh cơ: {feats2d} đường (layer {bundLayer}, {ditchLayer}).";
                if (skippedBerms > 0)
                    msg += $" ⚠ {skippedBerms} mặt tầng không đủ rộng cho gờ chắn / rãnh cơ — bỏ qua.";

                // The exact cut is used when the build exposes the design TIN. Otherwise the
                // composed TIN is compared with the terrain TIN.
                if (built != null)
                {
                    var designTin = built.DesignTin;
                    var vol = designTin != null
                        ? SurfaceComposite.ExactVolume(terrain!, designTin, ComposeMode.Cut, null)
                        : TinTinVolume.Compute(terrain!, built.Tin, null);
                    // Storing Before/After makes the volume command open with this terrain and
                    // design surface already selected.
                    var last = VolumeService.LoadLast(db);
                    last.Before = terrainDef!.Name;
                    last.After = surfaceName;
                    VolumeService.SaveLast(db, last);
                    OpenPitController.Instance.Refresh(doc);
                    string modeText = SurfaceComposite.ModeText(ComposeMode.Cut);
                    msg += $" Chỉ vẽ phần nằm dưới địa hình \"{terrainDef.Name}\"."
                        + $"\n[ZALDELIA] Bề mặt \"{surfaceName}\" = thiết kế tầng ghép với \"{terrainDef.Name}\" ({modeText}), {VolumeService.N(built.Tin.TriangleCount)} tam giác"
                        + (extended > 0 ? ", sườn ngoài cùng kéo tới địa hình" : "")
                        + $"; biên khai thác {built.Daylight.Count} đường (layer {daylightLayer}); đường gãy 3D đủ trên layer {designLayer} (tắt sẵn)."
                        + $"\n[ZALDELIA] Khối lượng đào thiết kế (TIN chồng TIN): {VolumeService.N(vol.Cut)} m³"
                        + (vol.Fill > 0.5 ? ", đắp " + VolumeService.N(vol.Fill) + " m³" : "")
                        + $".\n[ZALDELIA] Khối lượng (ZALDELIA_LT_KHOILUONG) đã chọn sẵn Trước = \"{terrainDef.Name}\", Sau = \"{surfaceName}\" — bảng theo mức / mặt cắt.";
                    Log.Info("ZALDELIA_LT_TANG " + msg);
                    return new BenchDrawReport(msg, surfaceName, true, lines2d, ticks2d, built.Daylight.Count, vol.Cut, vol.Fill, warnings);
                }

                // Without a terrain, a plain surface is built from the drawn 2D lines, whose
                // elevations carry the Z. Bund and ditch layers are added only when features were
                // drawn.
                if (req.MakeSurface && flatOffs.Count >= 2)
                {
                    var layers = new List<string> { toeLayer, crestLayer };
                    if (feats2d > 0) layers.AddRange(new[] { bundLayer, ditchLayer });
                    var def = new SurfaceDefinition
                    {
                        Name = surfaceName,
                        BreaklineLayers = layers,
                        ContourInterval = Math.Max(1.0, prm.EffectiveGroups()[0].Height / 3),
                        MajorEvery = 3,
                    };
                    var existing = SurfaceStore.List(db).FirstOrDefault(x => x.Name == def.Name);
                    if (existing != null)
                    {
                        existing.BreaklineLayers = def.BreaklineLayers; // cập nhật layer nguồn, giữ các thiết lập khác
                        existing.ComposeBase = "";                      // không ghép với địa hình → bề mặt thường
                        def = existing;
                    }
                    SurfaceStore.Save(db, def);
                    SurfaceService.Forget(doc, def.Name);
                    var plain = SurfaceService.Build(doc, def);
                    OpenPitController.Instance.Refresh(doc);
                    msg += $" Bề mặt \"{def.Name}\": {VolumeService.N(plain.Tin.TriangleCount)} tam giác — dùng để cắt mặt cắt / tính khối lượng với địa hình.";
                }
                Log.Info("ZALDELIA_LT_TANG " + msg);
                // The surface name is reported only when the plain surface branch above actually
                // ran.
                return new BenchDrawReport(msg, req.MakeSurface && flatOffs.Count >= 2 ? surfaceName : null, false,
                    lines2d, ticks2d, 0, 0, 0, warnings);
            }
            finally
            {
                // Đường chưa ghi vào bản vẽ (đã cắt lại theo địa hình hoặc bỏ) thì giải phóng.
                foreach (var f in flatOffs)
                    if (f.Pl.ObjectId.IsNull) f.Pl.Dispose();
                foreach (var f in feats3d)
                    if (f.Pl.ObjectId.IsNull) f.Pl.Dispose();
            }
        }
    }

    /// <summary>
    /// Same vertices as the plan polyline; all terrain and breakline helpers take this plain
    /// coordinate list.
    /// </summary>
    private static List<(double X, double Y)> Dense(Polyline p) => DrawHelper.PolyXy(p);

    /// <summary>
    /// Read-only lookup in its own open-close transaction, independent of any DrawHelper
    /// transaction.
    /// </summary>
    private static bool HasLayer(Database db, string name)
    {
        using var tr = db.TransactionManager.StartOpenCloseTransaction();
        bool has = ((LayerTable)tr.GetObject(db.LayerTableId, OpenMode.ForRead)).Has(name);
        tr.Commit();
        return has;
    }

    /// <summary>
    /// Offsets a copy by +1 and compares areas. If the area grew, positive distances point outward
    /// (+1). If it shrank or the offset failed, the sign is −1.
    /// </summary>
    private static double OutwardSign(Polyline pl)
    {
        double area = pl.Area;
        using var grown = Offset(pl, 1);
        return grown != null && grown.Area > area ? 1 : -1;
    }

    /// <summary>Offset polyline; nhiều kết quả thì lấy đường có diện tích lớn nhất, lỗi thì null.</summary>
    private static Polyline? Offset(Polyline pl, double dist)
    {
        // A zero distance returns a plain clone, so the caller always receives a polyline it owns.
        if (Math.Abs(dist) < 1e-9)
            return (Polyline)pl.Clone();
        try
        {
            Polyline? best = null;
            // Self-intersecting offsets can split into several curves. The largest-area polyline
            // is kept and every other result is disposed.
            foreach (DBObject o in pl.GetOffsetCurves(dist))
            {
                if (o is Polyline c && (best == null || c.Area > best.Area))
                {
                    best?.Dispose();
                    best = c;
                    continue;
                }
                o.Dispose();
            }
            return best;
        }
        catch (Autodesk.AutoCAD.Runtime.Exception)
        {
            return null;
        }
    }

    /// <summary>Cao độ thấp nhất trong vùng đáy theo bề mặt (ưu tiên bề mặt đã chọn).</summary>
    private static (double Z, string Surface)? SuggestBottom(Document doc, List<(double X, double Y)> xy, string preferred)
    {
        // The preferred surface is tried first, the rest in stored order. A surface whose TIN has
        // no point inside the outline, or that fails to build, passes to the next.
        foreach (var def in SurfaceStore.List(doc.Database).OrderBy(s => s.Name == preferred ? 0 : 1).ToList())
        {
            try
            {
                if (SurfaceService.GetOrBuild(doc, def).Tin.MinZInside(xy) is double z)
                    return (z, def.Name);
            }
            catch (UserException)
            {
                // bề mặt không dựng được: thử bề mặt kế tiếp
            }
        }
        // No surface had data inside the outline, so the bottom level is left as it was.
        return null;
    }

    private static (List<(double X, double Y)> Xy, double Z, bool Closed) ReadCurve(Database db, ObjectId id)
    {
        using var tr = db.TransactionManager.StartTransaction();
        var ent = (Entity)tr.GetObject(id, OpenMode.ForRead);
        List<(double X, double Y)> xy = DrawHelper.Xy(ent, tr) ?? new List<(double X, double Y)>();
        // Elevation is read only from Polyline and Polyline2d. Polyline3d, Line and anything else
        // report 0.
        double z = ent switch
        {
            Polyline pl => pl.Elevation,
            Polyline2d p2 => p2.Elevation,
            _ => 0,
        };
        // A curve counts as closed by its flag or by coincident ends (within 1e-6, more than 2
        // points). In the second case the duplicate end vertex stays in the list.
        bool closed = ent is Polyline { Closed: true } || ent is Polyline2d { Closed: true } || ent is Polyline3d { Closed: true }
            || (xy.Count > 2 && Math.Abs(xy[0].X - xy[xy.Count - 1].X) < 1e-6 && Math.Abs(xy[0].Y - xy[xy.Count - 1].Y) < 1e-6);
        tr.Commit();
        return (xy, z, closed);
    }

    /// <summary>ZALDELIA_LT_TALUY — kẻ vạch taluy giữa đường mép và đường chân (hoặc hàng loạt).</summary>
    [CommandMethod("ZALDELIA_LT_TALUY")]
    public void TaluyCommand()
    {
        CommandGuard.Run("ZALDELIA_LT_TALUY", (doc, ed) =>
        {
            // Typing the keyword switches to batch mode. AppendKeywordsToMessage is off because
            // the prompt text already shows it.
            var pc = new PromptEntityOptions("\nChọn đường MÉP tầng hoặc [Hangloat]: ") { AppendKeywordsToMessage = false };
            pc.SetRejectMessage("\nChỉ chọn polyline hoặc line.");
            foreach (var t in CurveTypes)
                pc.AddAllowedClass(t, true);
            pc.Keywords.Add("Hangloat", "Hangloat", "Hàng loạt");
            var rc = ed.GetEntity(pc);
            if (rc.Status == PromptStatus.Keyword)
            {
                TaluyBatchRun(doc, ed);
                return;
            }
            if (rc.Status != PromptStatus.OK) return;
            ObjectId crestId = rc.ObjectId;

            // Enter gives PromptStatus.None, meaning no toe. Ticks are then drawn at the fixed
            // length from the options.
            var pt = new PromptEntityOptions("\nChọn đường CHÂN tầng <Enter = không có, vạch dài cố định>: ") { AllowNone = true };
            pt.SetRejectMessage("\nChỉ chọn polyline hoặc line.");
            foreach (var t in CurveTypes)
                pt.AddAllowedClass(t, true);
            var rt = ed.GetEntity(pt);
            if (rt.Status != PromptStatus.OK && rt.Status != PromptStatus.None) return;
            ObjectId toeId = rt.Status == PromptStatus.OK ? rt.ObjectId : ObjectId.Null;

            var (crest, _, crestClosed) = ReadCurve(doc.Database, crestId);
            // Two vertices is the minimum; an open crest may be a single segment or a Line.
            if (crest.Count < 2)
                throw new UserException("Đường mép không đủ 2 đỉnh.");
            // Closed crests get their first point appended so the path covers the closing segment,
            // just like BatchPath.
            if (crestClosed) crest.Add(crest[0]);
            List<(double X, double Y)>? toe = null;
            if (!toeId.IsNull)
            {
                var (toeXy, _, toeClosed) = ReadCurve(doc.Database, toeId);
                if (toeClosed) toeXy.Add(toeXy[0]);
                toe = toeXy;
            }

            var opt = LoadTaluyOptions();
            (double S0, double S1)? stretch = null;
            double length = TaluyStretch.Length(crest);
            // PromptStep returns "" after a step is entered, which ends the loop. "Doan" picks a
            // stretch; a cancelled pick keeps the previous one. "Cauong" is offered only while a
            // stretch exists and clears it. Null aborts the command.
            while (true)
            {
                string message = stretch is { } cur
                    ? FormattableString.Invariant($"\nBước vạch taluy (m) — ĐOẠN dài {TaluyStretch.StretchLength(cur.S0, cur.S1, crestClosed, length):0.##} m")
                    : "\nBước vạch taluy (m)";
                string? key = PromptStep(ed, opt, message, stretch.HasValue ? new[] { "Doan", "Cauong" } : new[] { "Doan" });
                if (key == null) return;
                if (key == "Doan")
                {
                    if (PickStretch(ed, crest, crestClosed) is { } picked)
                        stretch = picked;
                }
                else if (key == "Cauong")
                    stretch = null;
                else
                    break;
            }

            // The crest's layer decides the tick layer through TaluyLayerFor.
            string crestLayer = LayerOf(doc.Database, crestId);
            // An empty toe handle tells DrawTaluy to build the tag with "-" in place of a toe.
            var (count, layer, replaced) = DrawTaluy(doc, crestId.Handle.ToString(), toeId.IsNull ? "" : toeId.Handle.ToString(),
                crestLayer, crest, crestClosed, toe, opt, stretch);
            string where = stretch is { } st
                ? FormattableString.Invariant($" trên đoạn lý trình {st.S0:0.##} → {st.S1:0.##} m của đường mép (dài {TaluyStretch.StretchLength(st.S0, st.S1, crestClosed, length):0.##} m)")
                : "";
            string noToe = toe == null ? $" (không có đường chân — vạch dài {opt.FixedLength:0.##} m)" : "";
            string scope = stretch.HasValue ? "trong đoạn" : "của cặp mép / chân này";
            ed.WriteMessage($"\n[ZALDELIA] Đã vẽ {count} vạch taluy{where} trên layer {layer}{noToe}"
                + (replaced > 0 ? $"; thay {replaced} vạch cũ {scope}" : "")
                + ". Ở bước nhập bước vạch: T (Thiết lập) đổi nhịp vạch dài / ngắn, hướng, đảo chiều, cắt theo chân; D (Đoạn) chỉ kẻ giữa 2 điểm trên đường mép.\n");
        });
    }

    /// <summary>
    /// Saved options that fail validation are replaced by defaults and not saved back here.
    /// </summary>
    private static TaluyOptions LoadTaluyOptions()
    {
        var opt = SettingsStore.Load<TaluyOptions>(TaluySettingsName);
        return opt.Validate() == null ? opt : new TaluyOptions();
    }

    /// <summary>
    /// Hỏi bước vạch: số → lưu và trả "", từ khoá khác "Thietlap" → trả từ khoá,
    /// "Thietlap" → mở hộp thoại rồi hỏi lại; huỷ → null.
    /// </summary>
    private static string? PromptStep(Editor ed, TaluyOptions opt, string message, IEnumerable<string> extra)
    {
        // Each accepted step value is saved at once, so it persists even if the command is later
        // cancelled.
        while (true)
        {
            var po = new PromptDistanceOptions(message)
            {
                DefaultValue = opt.Step,
                UseDefaultValue = true,
                AllowNegative = false,
                AllowZero = false,
            };
            po.Keywords.Add("Thietlap", "Thietlap", "Thiết lập");
            foreach (var k in extra)
            {
                string display = k switch
                {
                    "Doan" => "Đoạn",
                    "Cauong" => "Cả đường",
                    _ => k,
                };
                po.Keywords.Add(k, k, display);
            }
            var r = ed.GetDistance(po);
            if (r.Status == PromptStatus.Keyword)
            {
                if (r.StringResult != "Thietlap") return r.StringResult;
                // Dialog edits are copied into the caller's opt instance and saved, then the step
                // prompt is shown again with the updated default.
                var edited = TaluyDialog.Show(opt);
                if (edited != null)
                {
                    CopyTaluy(edited, opt);
                    SettingsStore.Save(TaluySettingsName, opt);
                }
                continue;
            }
            if (r.Status != PromptStatus.OK) return null;
            opt.Step = r.Value;
            SettingsStore.Save(TaluySettingsName, opt);
            return "";
        }
    }

    /// <summary>
    /// Field-by-field copy used both for dialog edits and for the per-set records through
    /// CloneTaluy. A TaluyOptions property left out here is neither kept from the dialog nor stored
    /// with a tick set.
    /// </summary>
    private static void CopyTaluy(TaluyOptions from, TaluyOptions to)
    {
        to.Step = from.Step;
        to.LongCount = from.LongCount;
        to.ShortCount = from.ShortCount;
        to.ShortRatio = from.ShortRatio;
        to.Direction = from.Direction;
        to.UseFixedLength = from.UseFixedLength;
        to.FixedLength = from.FixedLength;
        to.TrimAtToe = from.TrimAtToe;
        to.Reverse = from.Reverse;
        to.BatchMaxDistance = from.BatchMaxDistance;
        to.BatchUnpairedFixed = from.BatchUnpairedFixed;
    }

    /// <summary>Chọn đoạn (lý trình đầu → cuối) trên đường mép; huỷ → null.</summary>
    private static (double, double)? PickStretch(Editor ed, List<(double X, double Y)> crest, bool closed)
    {
        // GetPoint returns UCS coordinates, while the crest vertices are world coordinates, so
        // both picks are transformed before projecting.
        Matrix3d ucs = ed.CurrentUserCoordinateSystem;
        var r0 = ed.GetPoint(new PromptPointOptions("\nĐiểm ĐẦU đoạn trên đường mép (bắt điểm Nearest hoặc bấm gần đường): "));
        if (r0.Status != PromptStatus.OK) return null;
        Point3d w0 = r0.Value.TransformBy(ucs);
        // Item1 is the station along the crest and Item3 the distance from the pick to the crest,
        // as used in the messages below.
        var p0 = TaluyStretch.Project(crest, (w0.X, w0.Y));

        var opts = new PromptPointOptions("\nĐiểm CUỐI đoạn trên đường mép: ")
        {
            UseBasePoint = true,
            BasePoint = r0.Value,
            UseDashedLine = true,
        };
        var r1 = ed.GetPoint(opts);
        if (r1.Status != PromptStatus.OK) return null;
        Point3d w1 = r1.Value.TransformBy(ucs);
        var p1 = TaluyStretch.Project(crest, (w1.X, w1.Y));

        foreach (var (pr, name) in new[] { (p0, "đầu"), (p1, "cuối") })
        {
            if (pr.Item3 > 0.01)
                ed.WriteMessage(FormattableString.Invariant($"\n[ZALDELIA] Điểm {name} cách đường mép {pr.Item3:0.##} m — đã chiếu vuông góc lên đường mép (lý trình {pr.Item1:0.##} m)."));
        }
        // Coincident stations return null, so the caller keeps whatever stretch it had.
        if (Math.Abs(p0.Item1 - p1.Item1) < 1e-6)
        {
            ed.WriteMessage("\n[ZALDELIA] Điểm đầu và điểm cuối trùng nhau — giữ như cũ.");
            return null;
        }

        bool reverse = false;
        double length = TaluyStretch.Length(crest);
        // On a closed crest two stations bound two possible stretches, so the user chooses one.
        // The shorter way is the default: a length of 100 with forward 70 gives backward 30, so
        // the default is Nguoc.
        if (closed)
        {
            double forward = TaluyStretch.StretchLength(p0.Item1, p1.Item1, true, length);
            double backward = length - forward;
            string preferredWay = backward < forward ? "Nguoc" : "Thuan";
            var pk = new PromptKeywordOptions(FormattableString.Invariant(
                $"\nĐường mép kín — đi từ điểm đầu tới điểm cuối theo chiều vẽ ({forward:0.##} m) hay ngược chiều ({backward:0.##} m)? [Thuan/Nguoc] <{preferredWay}>: "))
            {
                AllowNone = true,
                AppendKeywordsToMessage = false,
            };
            pk.Keywords.Add("Thuan", "Thuan", "Thuận");
            pk.Keywords.Add("Nguoc", "Nguoc", "Ngược");
            pk.Keywords.Default = preferredWay;
            var rk = ed.GetKeywords(pk);
            // Cancel abandons the pick; Enter (None) takes the default direction.
            if (rk.Status == PromptStatus.Cancel) return null;
            reverse = (rk.Status == PromptStatus.OK ? rk.StringResult : preferredWay) == "Nguoc";
        }
        return TaluyStretch.Normalize(p0.Item1, p1.Item1, closed, reverse);
    }

    private static string LayerOf(Database db, ObjectId id)
    {
        using var tr = db.TransactionManager.StartTransaction();
        string layer = ((Entity)tr.GetObject(id, OpenMode.ForRead)).Layer;
        tr.Commit();
        return layer;
    }

    /// <summary>
    /// Tag format is TALUY|crest handle|toe handle, with "-" when there is no toe, e.g.
    /// "TALUY|1F|-". Stretch sets append a further "|" part.
    /// </summary>
    internal static string TaluyTag(string crestHandle, string toeHandle)
        => "TALUY|" + crestHandle + "|" + (toeHandle.Length == 0 ? "-" : toeHandle);

    /// <summary>
    /// Overload for callers that do not know whether the crest is closed. It passes false and drops
    /// the replaced count.
    /// </summary>
    internal static (int Count, string Layer) DrawTaluy(Document doc, string crestHandle, string toeHandle, string crestLayer,
        List<(double X, double Y)> crest, List<(double X, double Y)>? toe, TaluyOptions opt)
    {
        var (count, layer, _) = DrawTaluy(doc, crestHandle, toeHandle, crestLayer, crest, false, toe, opt);
        return (count, layer);
    }

    /// <summary>
    /// Kẻ vạch taluy cho cặp mép / chân (cả đường hoặc một đoạn), thay các vạch cũ cùng tag,
    /// lưu thiết lập và đăng ký tự cập nhật khi đường mép / chân đổi.
    /// </summary>
    internal static (int Count, string Layer, int Replaced) DrawTaluy(Document doc, string crestHandle, string toeHandle, string crestLayer,
        List<(double X, double Y)> crest, bool crestClosed, List<(double X, double Y)>? toe, TaluyOptions opt,
        (double S0, double S1)? stretch = null, double maxLength = double.MaxValue)
    {
        string layer = TaluyLayerFor(crestLayer);
        string baseTag = TaluyTag(crestHandle, toeHandle);
        // A stretch draws ticks only between its two stations; otherwise the whole pattern along
        // the crest is used.
        var ticks = stretch is { } s
            ? TaluyStretch.Ticks(crest, crestClosed, toe, opt, s.S0, s.S1, maxLength)
            : TaluyPattern.Ticks(crest, toe, opt, maxLength);
        // Stretch tags append the stations at two decimals with invariant culture, e.g.
        // "|12.50~48.00", so different stretches of one pair get separate tags.
        string tag = stretch is { } st
            ? baseTag + FormattableString.Invariant($"|{st.S0:0.00}~{st.S1:0.00}")
            : baseTag;

        int replaced;
        var ids = new List<ObjectId>();
        using (doc.LockDocument())
        {
            // Collects the whole-line set and every stretch set of this crest/toe pair. For a
            // stretch, only ticks whose first vertex lies inside it are replaced.
            var old = DrawHelper.Collect(doc.Database, t => t == baseTag || t.StartsWith(baseTag + "|", StringComparison.Ordinal));
            if (stretch is { } range)
                old = TicksInStretch(doc.Database, old, crest, crestClosed, range.S0, range.S1);
            replaced = old.Count;
            // New ticks are committed before the old ones are erased, so an exception while
            // drawing leaves the previous ticks in place.
            using (var h = new DrawHelper(doc.Database, tag))
            {
                foreach (var (a, b) in ticks)
                    ids.Add(h.Poly(new[] { a, b }, layer).ObjectId);
                h.Commit();
            }
            DrawHelper.Erase(doc.Database, old);
            // A whole-line redraw also drops the auto-update registrations of this pair's stretch
            // sets, since their ticks were just erased.
            if (!stretch.HasValue)
                TaluyAutoUpdater.Forget(doc.Database, t => t.StartsWith(baseTag + "|", StringComparison.Ordinal));
            // Options are cloned so later prompt edits do not alter this set's record. MaxLength 0
            // in the record means no cap, standing for double.MaxValue.
            SaveTaluyRecord(doc.Database, new TaluySetRecord
            {
                Tag = tag,
                Options = CloneTaluy(opt),
                MaxLength = maxLength >= double.MaxValue / 2 ? 0 : maxLength,
            });
            // From here on the tick ids are tied to the tag, which RedrawTaluySet later receives
            // when a source line changes.
            TaluyAutoUpdater.Register(doc.Database, tag, ids);
        }
        return (ticks.Count, layer, replaced);
    }

    internal static void SaveTaluyRecord(Database db, TaluySetRecord r)
        => DwgJsonStore.Save(db, TaluyDict, r.Tag, r);

    private static TaluyOptions CloneTaluy(TaluyOptions o)
    {
        var copy = new TaluyOptions();
        CopyTaluy(o, copy);
        return copy;
    }

    /// <summary>
    /// Vẽ lại một bộ vạch taluy theo tag khi đường mép / chân thay đổi; mép đã xoá thì xoá
    /// vạch và bản ghi. Trả về id các vạch hiện có.
    /// </summary>
    internal static List<ObjectId> RedrawTaluySet(Database db, string tag, IReadOnlyList<ObjectId> oldIds)
    {
        var created = new List<ObjectId>();
        // A tag that does not parse yields an empty list and changes nothing.
        if (TaluyTagInfo.Parse(tag) is not { } info) return created;
        var old = oldIds.Where(id => !id.IsNull && !id.IsErased).ToList();
        ObjectId crestId = IdOf(db, info.Crest);
        ObjectId toeId = info.HasToe ? IdOf(db, info.Toe) : ObjectId.Null;
        // If the crest handle no longer resolves, the set's ticks and its record are removed and
        // no ids are returned.
        if (crestId.IsNull)
        {
            DrawHelper.Erase(db, old);
            DwgJsonStore.Delete(db, TaluyDict, tag);
            return created;
        }

        var (crest, _, closed) = ReadCurve(db, crestId);
        // If the crest has degenerated below two vertices, the existing ticks are kept unchanged.
        if (crest.Count < 2) return old.ToList();
        if (closed) crest.Add(crest[0]);
        List<(double X, double Y)>? toe = null;
        if (!toeId.IsNull)
        {
            var (toeXy, _, toeClosed) = ReadCurve(db, toeId);
            if (toeClosed && toeXy.Count > 0) toeXy.Add(toeXy[0]);
            // A toe that no longer resolves, or has fewer than two vertices, is treated as absent
            // and ticks fall back to the fixed length.
            if (toeXy.Count >= 2) toe = toeXy;
        }

        var rec = DwgJsonStore.Get<TaluySetRecord>(db, TaluyDict, tag);
        var saved = rec?.Options;
        // The set's own stored options are preferred. Invalid or missing ones fall back to the
        // current user options.
        var opt = saved != null && saved.Validate() == null ? saved : LoadTaluyOptions();
        double maxLength = rec != null && rec.MaxLength > 0 ? rec.MaxLength : double.MaxValue;
        // Stretch stations are clamped to the crest's current length. If Clamp returns nothing,
        // the stretch is gone and no ticks are drawn.
        var ticks = !info.IsStretch
            ? TaluyPattern.Ticks(crest, toe, opt, maxLength)
            : info.Clamp(TaluyStretch.Length(crest), closed) is { } range
                ? TaluyStretch.Ticks(crest, closed, toe, opt, range.Item1, range.Item2, maxLength)
                : new List<((double, double), (double, double))>();

        string layer;
        using (var tr = db.TransactionManager.StartOpenCloseTransaction())
        {
            // The layer of the first surviving old tick is kept (forceOpenOnLockedLayer is set, so
            // locked layers can be read). With no surviving tick, it is derived from the crest
            // layer.
            layer = old.Select(id => tr.GetObject(id, OpenMode.ForRead, false, true) as Entity).FirstOrDefault(e => e != null)?.Layer
                ?? TaluyLayerFor(((Entity)tr.GetObject(crestId, OpenMode.ForRead)).Layer);
            tr.Commit();
        }
        using (var h = new DrawHelper(db, tag))
        {
            foreach (var (a, b) in ticks)
                created.Add(h.Poly(new[] { a, b }, layer).ObjectId);
            h.Commit();
        }
        DrawHelper.Erase(db, old);
        return created;
    }

    /// <summary>
    /// Handles are hexadecimal strings. An empty, unparsable, unknown or erased handle all give
    /// ObjectId.Null.
    /// </summary>
    internal static ObjectId IdOf(Database db, string handle)
    {
        try
        {
            if (string.IsNullOrEmpty(handle)) return ObjectId.Null;
            ObjectId id = db.GetObjectId(false, new Handle(Convert.ToInt64(handle, 16)), 0);
            return id.IsNull || id.IsErased ? ObjectId.Null : id;
        }
        catch (System.Exception)
        {
            return ObjectId.Null;
        }
    }

    /// <summary>
    /// A tick belongs to the stretch when its first vertex projects inside [s0, s1]. Entries that
    /// cannot be opened as polylines are dropped from the list.
    /// </summary>
    private static List<ObjectId> TicksInStretch(Database db, List<ObjectId> ids, List<(double X, double Y)> crest, bool closed, double s0, double s1)
    {
        var inside = new List<ObjectId>();
        using var tr = db.TransactionManager.StartOpenCloseTransaction();
        foreach (var id in ids)
        {
            if (tr.GetObject(id, OpenMode.ForRead, false, true) is Polyline pl && pl.NumberOfVertices >= 1)
            {
                Point2d p = pl.GetPoint2dAt(0);
                if (TaluyStretch.TickInStretch(crest, closed, (p.X, p.Y), s0, s1))
                    inside.Add(id);
            }
        }
        tr.Commit();
        return inside;
    }

    /// <summary>Layer vạch taluy: KH-/TK-…-&lt;kỳ&gt; → &lt;tiền tố&gt;-TALUY-&lt;kỳ&gt;, còn lại TD-TALUY.</summary>
    internal static string TaluyLayerFor(string crestLayer)
    {
        var parts = crestLayer.Split('-');
        if (parts.Length == 3 && (parts[0] == "KH" || parts[0] == "TK") && LayerStandard.IsPeriod(parts[2]))
            return parts[0] + "-TALUY-" + parts[2];
        return "TD-TALUY";
    }

    private static void TaluyBatchRun(Document doc, Editor ed)
    {
        var ps = new PromptSelectionOptions
        {
            MessageForAdding = "\nChọn các đường MÉP và CHÂN tầng (layer có MEP_TANG / CHAN_TANG, vd TD-MEP_TANG, KH-CHAN_TANG-2027): ",
        };
        // The DXF type POLYLINE covers both 2D and 3D heavy polylines; LWPOLYLINE is the
        // lightweight Polyline.
        var filter = new SelectionFilter(new[] { new TypedValue((int)DxfCode.Start, "LWPOLYLINE,POLYLINE,LINE") });
        var sel = ed.GetSelection(ps, filter);
        if (sel.Status != PromptStatus.OK) return;
        var lines = ReadBatchLines(doc.Database, sel.Value.GetObjectIds());
        if (lines.Count == 0)
            throw new UserException("Không có đường hợp lệ trong các đối tượng đã chọn.");
        var opt = LoadTaluyOptions();
        // Only the step and the settings dialog are offered; batch mode has no stretch keywords.
        if (PromptStep(ed, opt, "\nBước vạch taluy (m)", Array.Empty<string>()) == null) return;
        var rep = DrawBatch(doc, lines, opt);
        foreach (var w in rep.Warnings) ed.WriteMessage("\n[ZALDELIA] ⚠ " + w);
        ed.WriteMessage("\n[ZALDELIA] " + rep.Message + "\n");
    }

    internal static List<TaluyBatchLine> ReadBatchLines(Database db, IEnumerable<ObjectId> ids)
    {
        var result = new List<TaluyBatchLine>();
        using var tr = db.TransactionManager.StartTransaction();
        foreach (var id in ids)
        {
            // Only the four curve types are read; anything else in the selection is skipped
            // silently.
            if (tr.GetObject(id, OpenMode.ForRead) is not Entity e || e is not (Polyline or Polyline2d or Polyline3d or Line))
                continue;
            List<(double X, double Y)>? xy = DrawHelper.Xy(e, tr);
            if (xy == null || xy.Count < 2) continue;

            bool closed = e is Polyline { Closed: true } || e is Polyline2d { Closed: true } || e is Polyline3d { Closed: true };
            // A coincident closing vertex is removed and the line is marked closed, so the stored
            // ring never repeats its start. BatchPath adds it back when drawing.
            if (xy.Count > 2 && Math.Abs(xy[0].X - xy[xy.Count - 1].X) < 1e-6 && Math.Abs(xy[0].Y - xy[xy.Count - 1].Y) < 1e-6)
            {
                xy.RemoveAt(xy.Count - 1);
                closed = true;
            }
            // A closed line needs at least three distinct vertices; otherwise it is treated as
            // open.
            if (closed && xy.Count < 3) closed = false;

            // For 3D polylines the elevation is the mean of the nonzero vertex Z values. For
            // example, Z values 100, 0 and 110 give 105. A Line uses the mean of its two end Z
            // values.
            double z = e switch
            {
                Polyline pl => pl.Elevation,
                Polyline2d p2 => p2.Elevation,
                Polyline3d p3 => p3.Cast<ObjectId>()
                    .Select(v => ((PolylineVertex3d)tr.GetObject(v, OpenMode.ForRead)).Position.Z)
                    .Where(v => Math.Abs(v) > 1e-9)
                    .DefaultIfEmpty(0)
                    .Average(),
                Line ln => (ln.StartPoint.Z + ln.EndPoint.Z) / 2,
                _ => 0,
            };
            // Zero elevation is recorded as null, meaning unknown, rather than as ground level 0.
            double? elevation = Math.Abs(z) > 1e-9 ? z : null;
            result.Add(new TaluyBatchLine(e.Handle.ToString(), e.Layer, xy, closed, elevation));
        }
        tr.Commit();
        return result;
    }

    internal static TaluyBatchReport DrawBatch(Document doc, List<TaluyBatchLine> lines, TaluyOptions opt)
    {
        // The trailing 3 is the factor used when BatchMaxDistance is 0 and the distance is derived
        // from the typical face run. The summary message reports it as "3 ×".
        var pairing = TaluyBatch.Pair(lines, opt.BatchMaxDistance, 3);
        var byId = lines.ToDictionary(l => l.Id);
        var warnings = new List<string>();
        int ticks = 0, fixedCrests = 0;
        // Ticks are capped at 1.5 × the pairing distance. For example, 12 m allows ticks up to 18
        // m. A zero distance means no cap.
        double maxLength = pairing.MaxDistance > 0 ? pairing.MaxDistance * 1.5 : double.MaxValue;
        var layers = new HashSet<string>();

        foreach (var pair in pairing.Pairs)
        {
            var crest = byId[pair.CrestId];
            var toe = byId[pair.ToeId];
            // Every pair goes through DrawTaluy, so running the batch again replaces each pair's
            // ticks rather than duplicating them.
            var r = DrawTaluy(doc, crest.Id, toe.Id, crest.Layer, BatchPath(crest), crest.Closed, BatchPath(toe), opt, null, maxLength);
            ticks += r.Count;
            layers.Add(r.Layer);
            if (pair.Ambiguous)
                warnings.Add($"Mép {crest.Id}: có 2 đường chân gần như nhau ({toe.Id}, {pair.AlternativeToeId}) — đã chọn {toe.Id}; sai thì vẽ riêng cặp đó (ZALDELIA_LT_TALUY, chọn từng đường).");
            if (!pair.SameLayerKey)
                warnings.Add($"Mép {crest.Id} ({crest.Layer}) ghép với chân {toe.Id} ({toe.Layer}) khác bộ layer (tiền tố / kỳ) — không có chân cùng bộ trong phạm vi.");
        }
        // Unpaired crests are drawn only when enabled, with no toe and no length cap, so they get
        // fixed-length ticks.
        if (opt.BatchUnpairedFixed)
        {
            foreach (var id in pairing.UnpairedCrests)
            {
                var crest = byId[id];
                var r = DrawTaluy(doc, crest.Id, "", crest.Layer, BatchPath(crest), crest.Closed, null, opt);
                ticks += r.Count;
                layers.Add(r.Layer);
                fixedCrests++;
            }
        }

        int shared = pairing.Pairs.Count(p => p.Shared);
        string msg = $"Hàng loạt: {pairing.Pairs.Count} cặp mép – chân"
            + (shared > 0 ? $" ({shared} mép dùng chung chân)" : "")
            + FormattableString.Invariant($", khoảng cách tối đa {pairing.MaxDistance:0.##} m")
            + (opt.BatchMaxDistance > 0
                ? " (thiết lập)"
                : FormattableString.Invariant($" (tự động = 3 × bề rộng sườn điển hình {pairing.TypicalRun:0.##} m)"))
            + $"; đã vẽ {ticks} vạch taluy"
            + (layers.Count > 0 ? " trên layer " + string.Join(", ", layers.OrderBy(x => x, StringComparer.Ordinal)) : "")
            + ".";

        // Lists at most 12 handles. For example, 15 handles show the first 12 followed by "…
        // (+3)".
        static string Ids(List<string> ids)
            => string.Join(", ", ids.Take(12)) + (ids.Count > 12 ? $"… (+{ids.Count - 12})" : "");

        if (pairing.UnpairedCrests.Count > 0)
            msg += opt.BatchUnpairedFixed
                ? $"\n[ZALDELIA] {pairing.UnpairedCrests.Count} mép không tìm được chân — đã kẻ vạch dài cố định {opt.FixedLength:0.##} m: {Ids(pairing.UnpairedCrests)}."
                : $"\n[ZALDELIA] {pairing.UnpairedCrests.Count} mép không tìm được chân — không vẽ (Thiết lập → \"vẫn kẻ vạch dài cố định\" nếu muốn): {Ids(pairing.UnpairedCrests)}.";
        if (pairing.UnusedToes.Count > 0)
            msg += $"\n[ZALDELIA] {pairing.UnusedToes.Count} đường chân không ghép với mép nào: {Ids(pairing.UnusedToes)}.";
        if (pairing.Unknown.Count > 0)
            msg += $"\n[ZALDELIA] {pairing.Unknown.Count} đường không nhận được là mép hay chân (layer không có MEP_TANG / CHAN_TANG) — bỏ qua: {Ids(pairing.Unknown)}.";
        Log.Info("ZALDELIA_LT_TALUY " + msg);
        return new TaluyBatchReport(pairing, ticks, fixedCrests, warnings, msg);
    }

    /// <summary>
    /// Returns a copy, closing it with the first point when needed; the batch line's own vertex
    /// list is never changed.
    /// </summary>
    private static List<(double X, double Y)> BatchPath(TaluyBatchLine l)
    {
        List<(double X, double Y)> path = l.Xy.ToList();
        if (l.Closed) path.Add(path[0]);
        return path;
    }

    /// <summary>ZALDELIA_LT_DOCDUONG — kiểm tra độ dốc dọc tim tuyến đường, tô đỏ đoạn vượt ngưỡng.</summary>
    [CommandMethod("ZALDELIA_LT_DOCDUONG")]
    public void RoadGradeCommand()
    {
        CommandGuard.Run("ZALDELIA_LT_DOCDUONG", (doc, ed) =>
        {
            // Any curve type may be picked. Only Polyline3d carries its own heights; the others
            // are sampled from a surface.
            ObjectId id = Pick(ed, "\nChọn tim tuyến đường (polyline 3D, hoặc 2D để lấy cao độ theo bề mặt): ");
            if (id.IsNull) return;
            var settings = SettingsStore.Load<RoadGradeSettings>("doc-duong");
            var po = new PromptDoubleOptions("\nĐộ dốc dọc cho phép (%)")
            {
                DefaultValue = settings.MaxPercent,
                UseDefaultValue = true,
                AllowNegative = false,
                AllowZero = false,
            };
            var r = ed.GetDouble(po);
            if (r.Status != PromptStatus.OK) return;
            // The entered tolerance becomes the saved default for the next run.
            settings.MaxPercent = r.Value;
            SettingsStore.Save("doc-duong", settings);

            var profile = RoadProfile(doc, ed, id);
            if (profile.Count < 2)
                throw new UserException("Không lấy được cao độ tuyến (polyline 2D cần nằm trên một bề mặt đã tạo).");
            // Segments groups the profile into runs, using MinLength. An empty result means no
            // plan length at all.
            var segs = RoadGrade.Segments(profile, settings.MaxPercent, settings.MinLength);
            if (segs.Count == 0)
                throw new UserException("Tuyến không có chiều dài trên mặt bằng (các đỉnh trùng nhau) — chọn tim tuyến khác.");

            // Segment stations are mapped onto this plan vertex list by PointAt and SubLine.
            List<(double X, double Y)> line = DrawHelper.XyByHandle(doc.Database, id.Handle.ToString());
            using (doc.LockDocument())
            {
                // Output is tagged with the route's handle, so checking the same route again
                // clears the old marks first.
                string tag = "DOC|" + id.Handle.ToString();
                DrawHelper.Clear(doc.Database, tag);
                using var h = new DrawHelper(doc.Database, tag);
                double textH = 2;
                foreach (var seg in segs)
                {
                    // Each label sits at the middle station of its segment. Angles outside ±90°
                    // are turned by π so the text never reads upside down.
                    var (x, y, angle) = PointAt(line, (seg.From + seg.To) / 2);
                    if (seg.Over)
                        h.Poly(SubLine(line, seg.From, seg.To), GradeLayer, false, 1, 1.5);
                    if (angle > Math.PI / 2 || angle < -Math.PI / 2) angle += Math.PI; // chữ không lộn ngược
                    // The format always shows a sign, e.g. "+6.3%" or "-9.1%". The color index is
                    // 1 (red) for segments over the limit and 3 (green) otherwise.
                    h.Text($"{seg.GradePercent:+0.0;-0.0}%", x, y + textH * 0.6, textH, GradeLayer,
                        TextHorizontalMode.TextMid, TextVerticalMode.TextBottom, angle, (short)(seg.Over ? 1 : 3));
                }
                h.Commit();
            }

            int over = segs.Count(g => g.Over);
            // Total length is the span of profile stations, first to last.
            double total = profile[profile.Count - 1].S - profile[0].S;
            double maxGrade = segs.Max(g => Math.Abs(g.GradePercent));
            string msg = $"Tuyến dài {VolumeService.N(total)} m, {segs.Count} đoạn, dốc lớn nhất {maxGrade:0.0}%; "
                + (over == 0
                    ? $"không đoạn nào vượt {settings.MaxPercent}%."
                    : $"{over} đoạn vượt {settings.MaxPercent}% (tô đỏ, layer {GradeLayer}), tổng {VolumeService.N(segs.Where(g => g.Over).Sum(g => g.To - g.From))} m.");
            ed.WriteMessage("\n[ZALDELIA] " + msg + "\n");
            Log.Info("ZALDELIA_LT_DOCDUONG " + msg);
        });
    }

    /// <summary>Trắc dọc tuyến: polyline 3D lấy cao độ đỉnh; đường 2D lấy theo bề mặt người dùng chọn.</summary>
    private static List<SZ> RoadProfile(Document doc, Editor ed, ObjectId id)
    {
        using (var tr = doc.Database.TransactionManager.StartTransaction())
        {
            // For a 3D polyline the station is cumulative plan distance and the height is the
            // vertex Z. For example, (0,0,100) then (30,40,104) gives stations 0 and 50, a grade
            // of 8%.
            if (tr.GetObject(id, OpenMode.ForRead) is Polyline3d p3)
            {
                var pts = p3.Cast<ObjectId>()
                    .Select(v => ((PolylineVertex3d)tr.GetObject(v, OpenMode.ForRead)).Position)
                    .ToList();
                tr.Commit();
                var prof = new List<SZ>();
                double s = 0;
                for (int i = 0; i < pts.Count; i++)
                {
                    if (i > 0)
                        s += Math.Sqrt(Math.Pow(pts[i].X - pts[i - 1].X, 2) + Math.Pow(pts[i].Y - pts[i - 1].Y, 2));
                    prof.Add(new SZ(s, pts[i].Z));
                }
                return prof;
            }
            tr.Commit();
        }

        List<(double X, double Y)> xy = DrawHelper.XyByHandle(doc.Database, id.Handle.ToString()) ?? new List<(double X, double Y)>();
        var surfaces = SurfaceStore.List(doc.Database);
        // With no surfaces, a 2D route cannot get heights; the empty profile makes the caller
        // report an error.
        if (surfaces.Count == 0) return new List<SZ>();
        var names = surfaces.Select(x => x.Name).ToList();
        // Surfaces are offered as keywords S1…Sn. Arbitrary input is allowed and PickIndex parses
        // it. Enter or an unparsed reply falls back to the first surface; cancel returns an empty
        // profile.
        var pk = new PromptKeywordOptions("\nLấy cao độ theo bề mặt") { AllowNone = true, AllowArbitraryInput = true };
        for (int i = 0; i < names.Count; i++)
            pk.Keywords.Add($"S{i + 1}", $"S{i + 1}", $"{i + 1}:{names[i]}");
        pk.Keywords.Default = "S1";
        ed.WriteMessage("\n" + string.Join("  ", names.Select((n, i) => $"S{i + 1} = {n}")));
        var r = ed.GetKeywords(pk);
        if (r.Status == PromptStatus.Cancel) return new List<SZ>();
        int index = r.Status == PromptStatus.OK && SurfaceToolCommands.PickIndex(r.StringResult, surfaces.Count) is int picked ? picked : 0;
        var tin = SurfaceService.GetOrBuild(doc, surfaces[Polyfills.Polyfill.Clamp(index, 0, surfaces.Count - 1)]).Tin;
        // The sampler may return several pieces; the one with the most points is used as the
        // profile.
        return ProfileSampler.Sample(tin, xy).Parts.OrderByDescending(x => x.Count).FirstOrDefault() ?? new List<SZ>();
    }

    /// <summary>Điểm và hướng (rad) tại lý trình s trên đường mặt bằng.</summary>
    private static (double X, double Y, double Angle) PointAt(List<(double X, double Y)> line, double s)
    {
        // Walks segments accumulating plan length. A station past the end lands on the last
        // segment, t is clamped to [0, 1], and a zero-length segment uses its start point. For
        // example, on (0,0),(10,0),(10,10) with s = 15, t = 0.5 gives (10,5) and angle π/2.
        double run = 0;
        for (int i = 0; i + 1 < line.Count; i++)
        {
            var (x0, y0) = line[i];
            var (x1, y1) = line[i + 1];
            double len = Math.Sqrt((x1 - x0) * (x1 - x0) + (y1 - y0) * (y1 - y0));
            if (run + len >= s || i == line.Count - 2)
            {
                double t = len < 1e-9 ? 0 : Polyfills.Polyfill.Clamp((s - run) / len, 0.0, 1.0);
                return (x0 + t * (x1 - x0), y0 + t * (y1 - y0), Math.Atan2(y1 - y0, x1 - x0));
            }
            run += len;
        }
        return (line[0].X, line[0].Y, 0);
    }

    /// <summary>
    /// Builds start point, every vertex whose station lies strictly between from and to, then end
    /// point. For example, on (0,0),(10,0),(10,10) from 5 to 15 gives (5,0),(10,0),(10,5).
    /// </summary>
    private static List<(double X, double Y)> SubLine(List<(double X, double Y)> line, double from, double to)
    {
        var (fx, fy, _) = PointAt(line, from);
        var pts = new List<(double X, double Y)> { (fx, fy) };
        double run = 0;
        for (int i = 0; i + 1 < line.Count; i++)
        {
            run += Math.Sqrt(Math.Pow(line[i + 1].X - line[i].X, 2) + Math.Pow(line[i + 1].Y - line[i].Y, 2));
            if (run > from && run < to)
                pts.Add(line[i + 1]);
        }
        var (tx, ty, _) = PointAt(line, to);
        pts.Add((tx, ty));
        return pts;
    }

    /// <summary>
    /// Any status other than OK, including cancel, returns ObjectId.Null, which the caller treats
    /// as an abort.
    /// </summary>
    private static ObjectId Pick(Editor ed, string msg)
    {
        var p = new PromptEntityOptions(msg);
        p.SetRejectMessage("\nChỉ chọn polyline hoặc line.");
        foreach (var t in CurveTypes)
            p.AddAllowedClass(t, true);
        var r = ed.GetEntity(p);
        return r.Status == PromptStatus.OK ? r.ObjectId : ObjectId.Null;
    }

    /// <summary>
    /// Order matters: Benches takes the first three entries, leaving Line out of the outline pick.
    /// </summary>
    private static readonly Type[] CurveTypes = { typeof(Polyline), typeof(Polyline2d), typeof(Polyline3d), typeof(Line) };

    internal sealed record TaluyBatchReport(
        TaluyBatchResult Pairing, int Ticks, int FixedCrests, List<string> Warnings, string Message);

    /// <summary>
    /// Persisted under "doc-duong". The defaults are an 8% grade limit and a 20 m minimum segment
    /// length.
    /// </summary>
    public sealed class RoadGradeSettings
    {
        public double MaxPercent { get; set; } = 8;
        public double MinLength { get; set; } = 20;
    }
}
