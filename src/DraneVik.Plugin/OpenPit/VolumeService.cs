/*
 * Computes cut and fill volumes between a BEFORE and an AFTER surface of the drawing, and turns
 * the results into table rows, field data and drawn tables. Compute works on a clone of the
 * request and checks it. It then builds VolumeOptions from level bands, the boundary polyline,
 * closed-polyline zones, material rules and optional plan classification. Next it runs the grid
 * volume, an exact TIN-vs-TIN check and, when a section set is named, the section volumes, and
 * returns a VolumeReport. The tabulating methods read a VolumeResult or section rows and format
 * every number through N and F. FieldTable.Build shapes each table and InsertTable draws it under
 * a document lock. The last request is kept in the drawing under Dict, and the material table in
 * the shared "vatlieu" settings.
 */
using DraneVik.Plugin.Core;
using DraneVik.Plugin.Features.OpenPit.Logic;
using Autodesk.AutoCAD.ApplicationServices;
using Polyfills;
using Autodesk.AutoCAD.Colors;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;

namespace DraneVik.Plugin.Features.OpenPit;

public static class VolumeService
{
    /// <summary>
    /// Drawing-dictionary name that holds stored requests. SaveLast writes into it under the key
    /// "last", and LoadLast and HasLast read back whatever DwgJsonStore lists there.
    /// </summary>
    public const string Dict = "ZALDELIA_LOTHIEN_KHOILUONG";
    /// <summary>
    /// Seven columns, one for each of the seven cells CoalRows builds per coal material, in the
    /// same order.
    /// </summary>
    public static readonly string[] CoalHeader = new[] { "Loại than", "V nguyên khối (m³)", "γ (t/m³)", "D₁ (%)", "D₂ (%)", "K thu hồi", "Than nguyên khai (tấn)" };
    /// <summary>
    /// Default layer for InsertTable when the caller names none.
    /// </summary>
    public const string TableLayer = "KL-BANG";

    /// <summary>
    /// Returns the first stored request, or a fresh one seeded from the shared material table. A
    /// stored request whose material list is empty is also given the shared table, so it does not
    /// stop at Compute's empty-table check.
    /// </summary>
    public static VolumeRequest LoadLast(Database db)
    {
        var r = DwgJsonStore.List<VolumeRequest>(db, Dict).FirstOrDefault() ?? new VolumeRequest { Materials = LoadMaterials() };
        if (r.Materials.Count == 0) r.Materials = LoadMaterials();
        return r;
    }
    /// <summary>
    /// Counts every stored entry, not only the one under the key "last".
    /// </summary>
    public static bool HasLast(Database db) => DwgJsonStore.List<VolumeRequest>(db, Dict).Count > 0;

    /// <summary>Mặc định (TRƯỚC, SAU). Ưu tiên cặp vừa dùng; nếu mới, suy từ mẫu TK2 ↔ /TK2 trên bản vẽ.</summary>
    public static (string Before, string After) DefaultPair(Database db, string? before, string? after)
    {
        // The surface list supplies two things: all surface names, and for each composite surface
        // the pair of its name and its trimmed base name. The pairs let the guess link a composite
        // to the surface it was built on.
        var surs = SurfaceStore.List(db);
        // This is the last section set that has both surfaces filled in, or null when there is
        // none. It is offered as the recently used pair.
        var last = SectionService.ListRaw(db).LastOrDefault(x => x.Before.Length > 0 && x.After.Length > 0);
        var names = surs.Select(d => d.Name).ToList();
        // The ! operators only silence nullable warnings, so null before or after values still
        // reach ForVolume unchanged.
        return SurfacePairGuess.ForVolume(names, (before!, after!),
            surs.Where(d => d.IsComposite).Select(d => (d.Name, d.ComposeBase.Trim())),
            last == null ? null : (last.Before, last.After));
    }

    /// <summary>
    /// Saves under the fixed key "last". LoadLast does not look up this key; it takes the first
    /// entry listed.
    /// </summary>
    public static void SaveLast(Database db, VolumeRequest r) => DwgJsonStore.Save(db, Dict, "last", r);

    // Bảng vật liệu cấp hệ thống — cận đã nghiệm thu không phải tham số dùng chung
    // giữa người dùng và thiết bị (SOP-6 §9.5)
    public static List<RockMaterial> LoadMaterials() => SettingsStore.Load<MaterialFile>("vatlieu").Materials;
    /// <summary>
    /// Each material is cloned and its AcceptedBefore is set to 0 before saving. The shared file
    /// therefore never carries a drawing's accepted quantity, and the caller's objects keep their
    /// values.
    /// </summary>
    public static void SaveMaterials(List<RockMaterial> m) => SettingsStore.Save("vatlieu",
        new MaterialFile { Materials = m.Select(x => { var c = x.Clone(); c.AcceptedBefore = 0; return c; }).ToList() });
    /// <summary>
    /// Settings wrapper. The property initializer yields RockMaterial.Defaults() whenever an
    /// instance is created and Materials is not assigned afterward.
    /// </summary>
    public sealed class MaterialFile
    {
        public List<RockMaterial> Materials { get; set; } = RockMaterial.Defaults();
    }

    /// <summary>
    /// Runs the whole volume command. With remember set to false the computed request is not
    /// written back to the drawing, which lets other callers compute without changing the stored
    /// "last" request.
    /// </summary>
    public static VolumeReport Compute(Document doc, VolumeRequest req, bool remember = true)
    {
        // Elapsed seconds from here to the report constructor are stored in the report as the run
        // time.
        var sw = Stopwatch.StartNew();
        // Every change made below goes to the clone, so the caller's request object is left
        // untouched.
        req = req.Clone();   // SOP-6 §11.1 — báo cáo giữ đúng tham số đã chạy
        // ToDictionary throws ArgumentException if two surfaces share a name. Lookups are exact
        // and case-sensitive.
        var defs = SurfaceStore.List(doc.Database).ToDictionary(d => d.Name);
        // Local lookup that turns a surface name into its TIN, building the surface through
        // GetOrBuild when needed. An unknown name stops the command with a user message.
        TinModel tin(string name) => defs.TryGetValue(name, out var d) ? SurfaceService.GetOrBuild(doc, d).Tin
                                                                       : throw new UserException($"Không có bề mặt \"{name}\".");
        // These checks run before any surface is built. An empty name, identical BEFORE and AFTER
        // surfaces, or an empty material table therefore fail quickly.
        if (req.Before.Length == 0 || req.After.Length == 0) throw new UserException("Chọn bề mặt TRƯỚC (hiện trạng) và SAU (kế hoạch / thiết kế).");
        if (req.Before == req.After) throw new UserException("Bề mặt trước và sau phải khác nhau.");
        if (req.Materials.Count == 0) throw new UserException("Bảng vật liệu trống.");

        // Regular level bands come from base and step. Custom bands, when chosen, are parsed from
        // the stored arrays and checked, and a non-null Validate message aborts with that text.
        var o = new VolumeOptions { CellSize = req.CellSize, LevelBase = req.LevelBase, LevelStep = req.LevelStep };
        if (req.LevelCustom)
        {
            var lv = LevelList.FromArrays(req.LevelBands);
            var msg = LevelList.Validate(lv);
            if (msg != null) throw new UserException("Danh sách mức: " + msg);
            o.LevelRanges = lv;
        }
        // Finds the section set by name. When none matches, sec is null and every section step
        // below is skipped, including the fallback boundary.
        var sec = SectionService.List(doc.Database).FirstOrDefault(x => x.Name == req.SectionSet);
        // The boundary is synced before BoundaryXy is read below, so the fallback boundary
        // reflects the current outer polyline.
        if (sec != null) SectionService.SyncBoundary(doc.Database, sec);   // kéo biên theo MC ngoài
        // SOP-6 §10 bài 0.5 / §9.5 — ranh giới phải là bề mặt tham chiếu sống
        // (kế thừa TTNC 130/225/226). Mã lưu trên bộ mặt cắt chỉ là dự phòng
        // cho bảng chưa chụp ranh giới riêng.
        if (req.BoundaryHandle.Length > 0)
            o.Boundary = DrawHelper.XyByHandle(doc.Database, req.BoundaryHandle)
                ?? throw new UserException("Polyline ranh giới tính không còn trong bản vẽ — chọn lại.");
        else if (sec?.BoundaryXy() is { } boundary) o.Boundary = boundary;
        // SOP-6 §10 bước 1 + bài 0.3 — một lần, ngay đầu lệnh: kín thật + trùng nhau
        var closed = ClosedPolylines(doc.Database, req.Classify
            ? new[] { req.ZoneLayer, req.SlideLayer, req.TempDumpLayer }
            : new[] { req.ZoneLayer });
        // Local helper that returns the closed polylines of a layer as read-only point lists. An
        // empty layer name, or a layer missing from the scan, gives an empty list rather than an
        // error.
        List<IReadOnlyList<(double X, double Y)>> zones(string layer) => layer.Length > 0 && closed.TryGetValue(layer, out var z)
            ? z.Cast<IReadOnlyList<(double X, double Y)>>().ToList() : new();
        // The closed-polyline map from the single scan above is passed in, so ApplyMaterialRules
        // does not scan model space a second time for the zone layer.
        ApplyMaterialRules(o, req, doc.Database, tin, closed);

        // SOP-6 §10 bài 1 (tt 34/2018 Điều 4) — phân loại theo bản đồ nền KẾ HOẠCH NĂM
        if (req.Classify)
        {
            // Classification cannot run without the annual plan surface. The design surface is
            // optional and stays null when it is not named.
            if (req.PlanSurface.Length == 0)
                throw new UserException("Phân loại theo kế hoạch năm: chọn bề mặt KẾ HOẠCH NĂM (TT 34/2018 Điều 4).");
            o.Classify = new PlanClassOptions
            {
                Plan = tin(req.PlanSurface),
                Design = req.DesignSurface.Length > 0 ? tin(req.DesignSurface) : null,
                PlanToe = req.PlanToe, PlanHeight = req.PlanHeight, DesignToe = req.DesignToe,
                // khoanh vùng kỳ này: polyline kín trên lớp trượt lở / đổ tạm — dùng lại
                // bộ đọc vùng của bài 0.5b, không thêm loại đối tượng mới
                Slides = zones(req.SlideLayer),
                TempDumps = zones(req.TempDumpLayer),
            };
        }

        // The composite path is taken only when AFTER is a composite whose trimmed base equals
        // BEFORE exactly. For example, a base stored as " A " matches a BEFORE named "A". In every
        // other case designBuilt is null.
        BuiltSurface? designBuilt = defs.TryGetValue(req.After, out var aft) && aft.IsComposite
            && aft.ComposeBase.Trim() == req.Before ? SurfaceService.GetOrBuild(doc, aft) : null;
        // When AFTER is missing from defs, aft is null and the mode falls back to Cut. In that
        // case tin(req.After) below throws first.
        var designTin = designBuilt?.DesignTin;
        var composeMode = aft?.ComposeMode ?? ComposeMode.Cut;

        // Bề mặt tổ hợp trên chính mặt TRƯỚC: cao độ SAU ghép từ mặt nền và mặt thiết kế.
        var beforeTin = tin(req.Before);
        // With a design TIN, the AFTER elevation at each grid point comes from the delegate, which
        // composes it from BEFORE and the design by the compose mode. Otherwise the AFTER TIN is
        // sampled directly.
        var res = designTin != null
            ? GridVolume.Compute(beforeTin, tin(req.After), o,
                (x, y) => SurfaceComposite.ComposedZ(beforeTin, designTin, composeMode, x, y))
            : GridVolume.Compute(beforeTin, tin(req.After), o);

        // Đối chứng chính xác TIN chồng TIN (tham khảo; thêm vào §13 thiết kế)
        try
        {
            // The exact check, the vertex scaling and σ_V are reference figures. Any failure other
            // than a UserException is logged and skipped, so the grid result still returns, while
            // user errors still stop the command.
            res.Exact = designTin != null
                ? SurfaceComposite.ExactVolume(beforeTin, designTin, composeMode, o.Boundary)
                : TinTinVolume.Compute(tin(req.Before), tin(req.After), o.Boundary);
            // The defs indexer cannot miss here, because tin() above has already resolved both
            // names.
            var builtA = SurfaceService.GetOrBuild(doc, defs[req.Before]);
            var builtB = SurfaceService.GetOrBuild(doc, defs[req.After]);
            var overlap = res.Exact.Area;
            // Only the share of each surface's vertices that falls inside the overlap is counted,
            // capped at the full count. Max(...,1) avoids dividing by a zero plan area. For
            // example, 10,000 vertices, a 200,000 m² plan area and a 50,000 m² overlap give 2,500.
            var sA = builtA.Data.VertexCount * Math.Min(1, overlap / Math.Max(builtA.Tin.PlanArea(), 1));
            var sB = builtB.Data.VertexCount * Math.Min(1, overlap / Math.Max(builtB.Tin.PlanArea(), 1));
            // Fixed height error in metres used for σ_V. ExactText prints it with one decimal.
            res.SigmaH = 0.2;
            res.SigmaV = TinTinVolume.VolumeSigma(res.SigmaH, overlap, sA, sB);
        }
        catch (Exception ex) when (ex is not UserException) { Log.Error("Không tính được đối chứng TIN chồng TIN", ex); }

        // Bài 8 thiết kế — mặt cắt tính khối lượng ngay trong lệnh
        List<SectionVolumeRow>? secRows = null;
        // These stay null unless a section set was found. The report then carries no section rows,
        // coal areas or band check.
        Dictionary<string, double>? coal = null;
        TinTinResult? bandExact = null;
        if (sec != null)
        {
            // The lines are synced before they are copied into secSet, so the section volumes use
            // the current section lines.
            SectionService.SyncLines(doc.Database, sec);
            // Surfaces is left empty here because the TINs are passed separately in the bands
            // dictionary to Compute and Volumes.
            var secSet = new SectionSet
            {
                Lines = sec.Lines, Before = req.Before, After = req.After,
                Surfaces = new(),
                Method = SectionVolumeMethods.CalcMethod(sec), Formula = sec.Formula,
                EdgeBlocks = SectionVolumeMethods.CalcEdgeBlocks(sec),
                EdgeHead = sec.EdgeHead, EdgeTail = sec.EdgeTail,
            };
            // Ranh giới tính khối lượng chung cho lệnh — kế thừa TTNC 130/225/226:
            // mở rộng được thì ranh giới tính mở rộng dải mặt cắt ngoài ranh giới
            secSet.BoundaryHandle = req.BoundaryHandle.Length > 0 ? req.BoundaryHandle : sec.BoundaryHandle;
            // An options boundary with at least three points is converted to [X, Y] arrays.
            // Otherwise the section set's own stored boundary is used.
            secSet.Boundary = o.Boundary is { Count: >= 3 } mask
                ? mask.Select(p => new[] { p.X, p.Y }).ToList()
                : sec.Boundary;
            // Bề mặt cho mặt cắt: TRƯỚC, SAU và — khi có — nóc/đáy vỉa.
            var bands = new Dictionary<string, TinModel>
                { [req.Before] = tin(req.Before), [req.After] = tin(req.After) };
            // Seam roof and floor are added only when both are named and differ. The dictionary
            // indexer overwrites, so a seam surface that shares a name with BEFORE or AFTER does
            // not add a duplicate key.
            if (req.SeamRoof.Length > 0 && req.SeamFloor.Length > 0 && req.SeamRoof != req.SeamFloor)
            {
                secSet.SeamRoof = req.SeamRoof;
                secSet.SeamFloor = req.SeamFloor;
                bands[req.SeamRoof] = tin(req.SeamRoof);
                bands[req.SeamFloor] = tin(req.SeamFloor);
            }
            // Profiles are computed first. The row volumes, limited by the options boundary, and
            // the coal areas by section name are both derived from these same results.
            var results = SectionService.Compute(secSet, bands);
            secRows = SectionService.Volumes(secSet, results, bands, o.Boundary);
            coal = SectionService.CoalAreas(secSet, results);
            // Đối chứng chính xác TIN chồng TIN trong chính dải mặt cắt (§13 thiết kế)
            if (SectionLayout.BandPolygon(sec.Lines) is { } band)
                try { bandExact = TinTinVolume.Compute(tin(req.Before), tin(req.After), band); }
                catch (Exception ex) when (ex is not UserException) { Log.Error("Không tính được khối lượng TIN trong dải mặt cắt", ex); }
        }

        // The request is saved only after every step above has succeeded. Any exception leaves the
        // previously stored request in place.
        if (remember) SaveLast(doc.Database, req);
        // The report takes the cloned request, so it records exactly the parameters that ran. With
        // no section set the method shows as Auto40 and edge blocks as false.
        // SectionBandOtherScope flags a band check that covers a different area from a
        // boundary-limited main result.
        return new VolumeReport(req, res, secRows, Path.GetFileName(doc.Name), sw.Elapsed.TotalSeconds, o.Zones.Count)
        {
            SectionMethod = sec != null ? SectionVolumeMethods.CalcMethod(sec) : SectionVolumeMethod.Auto40,
            SectionEdges = sec != null && SectionVolumeMethods.CalcEdgeBlocks(sec),
            SectionFormula = sec?.Formula,
            SectionCoal = coal,
            SectionBand = bandExact,
            SectionBandOtherScope = bandExact != null && o.Boundary is { Count: >= 3 },
        };
    }

    /// <summary>Áp bảng vật liệu, khu phun bồi, vỉa và khoanh vùng theo bản cắt vào bản tính. Dùng chung cho lệnh và bộ rà.</summary>
    public static void ApplyMaterialRules(VolumeOptions o, VolumeRequest req, Database db, Func<string, TinModel> tin,
        Dictionary<string, List<List<(double X, double Y)>>>? closed = null)
    {
        // The empty check is repeated because this method is also called outside Compute. Clamp
        // keeps the chosen indexes inside the table; with three materials, 7 becomes 2 and -1
        // becomes 0.
        if (req.Materials.Count == 0) throw new UserException("Bảng vật liệu trống.");
        o.Materials = req.Materials;
        o.DefaultMaterial = req.DefaultMaterial.Clamp(0, req.Materials.Count - 1);
        o.SeamMaterial = req.SeamMaterial.Clamp(0, req.Materials.Count - 1);
        // Zones exist only when a zone layer is named. If no scan was passed in, this layer alone
        // is scanned. A layer absent from the drawing yields no zones and no error.
        if (req.ZoneLayer.Length > 0)
        {
            var zm = req.ZoneMaterial.Clamp(0, req.Materials.Count - 1);
            closed ??= ClosedPolylines(db, new[] { req.ZoneLayer });
            o.Zones = (closed.TryGetValue(req.ZoneLayer, out var z) ? z : new())
                .Select(p => new MaterialZone(p, zm)).ToList();
        }
        // Seam surfaces are set whenever both names are given. Unlike the section step, this does
        // not require the two names to differ.
        if (req.SeamRoof.Length > 0 && req.SeamFloor.Length > 0)
        {
            o.SeamRoof = tin(req.SeamRoof);
            o.SeamFloor = tin(req.SeamFloor);
        }
    }

    /// <summary>Polyline KÍN trên lớp — SOP-6 §10 bài 0.5b. Bản mở bị bỏ.</summary>
    public static List<List<(double X, double Y)>> ClosedPolylines(Database db, string layer)
        => ClosedPolylines(db, new[] { layer }).TryGetValue(layer, out var v) ? v : new();

    /// <summary>Polyline KÍN theo từng lớp — một lượt quét cho cả bộ lớp (kỳ kế hoạch cần ranh giới + ba vùng).</summary>
    public static Dictionary<string, List<List<(double X, double Y)>>> ClosedPolylines(Database db, IEnumerable<string> layers)
    {
        // Case-insensitive keys let entity layer names match the requested names regardless of
        // case. A layer requested twice in different case keeps a single entry.
        var dict = new Dictionary<string, List<List<(double X, double Y)>>>(StringComparer.OrdinalIgnoreCase);
        // The read-only transaction is committed at the end, and the using declaration disposes it
        // on every exit path.
        using var t = db.TransactionManager.StartTransaction();
        var lt = (LayerTable)t.GetObject(db.LayerTableId, OpenMode.ForRead);
        foreach (var layer in layers.Where(x => !string.IsNullOrWhiteSpace(x)))
        {
            bool has;
            // Has can throw for a name the layer table rejects. Such a layer is treated as absent
            // and gets no entry.
            try { has = lt.Has(layer); }
            catch (Autodesk.AutoCAD.Runtime.Exception) { has = false; }
            // Only existing layers get a list. The scan below keeps an entity only when its layer
            // has an entry here.
            if (has && !dict.ContainsKey(layer))
                dict[layer] = new List<List<(double, double)>>();
        }
        // With no valid layer there is nothing to collect, so the model-space scan is skipped
        // entirely.
        if (dict.Count > 0)
        {
            // Only model space is read; polylines inside blocks or on layouts are not collected.
            var ms = (BlockTableRecord)t.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(db), OpenMode.ForRead);
            // Quét không kèm mội giới — SOP-6 §10 bài 0.5
            using var pr = new ScanProgress("ZALDELIA: đọc vùng polyline kín", db.ApproxNumObjects);
            foreach (ObjectId id in ms)
            {
                // Advances once for every model-space object, measured against the database's
                // approximate object count.
                pr.Step();
                // Filtering on the DXF class name before GetObject avoids opening every entity.
                // LWPOLYLINE opens as Polyline, and POLYLINE as Polyline2d or Polyline3d.
                if (id.ObjectClass.DxfName is not ("LWPOLYLINE" or "POLYLINE")) continue;
                if (t.GetObject(id, OpenMode.ForRead) is not Entity e || !dict.TryGetValue(e.Layer, out var list)) continue;
                // Only the Closed flag counts. A polyline that ends on its start point without the
                // flag set is skipped.
                var closed = (e is Polyline { Closed: true }) || (e is Polyline2d { Closed: true }) || (e is Polyline3d { Closed: true });
                if (!closed) continue;
                var pts = DrawHelper.Xy(e, t);
                // Point lists with fewer than three points cannot enclose an area and are dropped.
                if (pts != null && pts.Count >= 3) list.Add(pts);
            }
        }
        // Commits the read-only transaction.
        t.Commit();
        return dict;
    }

    // ===== Tabulate =====
    public static string[] SummaryHeader => new[] { "Vật liệu", "V nguyên khối (m³)", "Hệ số nở rời", "V nở rời (m³)", "Tỷ trọng (t/m³)", "Khối lượng (tấn)" };
    /// <summary>Hàng bảng tổng — bóc mỗi loại công tác bằng TỔ HỢP LỢI THẾ (QLXD §6 cap.5 P-5.32); 0 nghĩa là không kê loại đó.</summary>
    public static List<string[]> SummaryRows(VolumeResult r, double fillSwell = 0)
    {
        // Builds one row per material with positive cut, in the six columns of SummaryHeader. A
        // fillSwell of 0 or less omits the net-stripping row.
        var rows = new List<string[]>();
        for (int m = 0; m < r.Materials.Count; m++)
        {
            if (r.CutByMaterial[m] <= 0) continue;
            var mat = r.Materials[m];
            rows.Add(new[] { mat.Name, N(r.CutByMaterial[m]), F(mat.Swell), N(r.Loose(m)), F(mat.Density), N(r.Tonnes(m)) });
        }
        // The totals sum Loose and Tonnes over every material index, not only the rows listed
        // above.
        rows.Add(new[] { "Tổng đào", N(r.Cut), "", N(Enumerable.Range(0, r.Materials.Count).Sum(r.Loose)), "", N(Enumerable.Range(0, r.Materials.Count).Sum(r.Tonnes)) });
        // The fill row, and the net row that follows it, appear only when fill is positive. The
        // net row also needs a positive K. For example, cut 10,000, fill 2,400 and K 1.2 give
        // 10,000 − 2,000 = 8,000.
        if (r.Fill > 0) rows.Add(new[] { "Đắp (đổ thải)", N(r.Fill), "", "", "", "" });
        // Khối lượng thực bóc = V đào − V đắp / K — NĐ175 §6.2; K = k97 (Swell định mặc)
        if (r.Fill > 0 && fillSwell > 0)
            rows.Add(new[] { "Thực bóc = V đào − V đắp / K (K = " + F(fillSwell) + ")", N(r.Cut - r.Fill / fillSwell), "", "", "", "" });
        // Kỳ này theo vật liệu (NĐ67/2004 đ.6.4 khoản 3.a) — dòng về sau, không phải bảng thứ hai
        for (int m = 0; m < r.Materials.Count; m++)
        {
            // A null PeriodCut means no period figure for that material, and it gets no period
            // rows. Otherwise two rows follow: the accepted quantity, then this period with loose
            // volume and tonnes.
            var pc = r.PeriodCut(m);
            if (pc is not { } v) continue;
            var mat = r.Materials[m];
            rows.Add(new[] { mat.Name + " — đã nghiệm thu các tháng trước", N(mat.AcceptedBefore), "", "", "", "" });
            rows.Add(new[] { mat.Name + " — KỲ NÀY (lũy kế − đã nghiệm thu)", N(v), F(mat.Swell), N(v * mat.Swell), F(mat.Density), N(mat.TonnesOf(v)) });
        }
        return rows;
    }

    // SOP-6 §9 bài 1 — bảng số kế hoạch diện tích tt 34/2018
    public static string[] ClassHeader(VolumeResult r)
    {
        // The material columns use the same positive-cut filter as ClassRows, so header cells and
        // row cells line up.
        var header = new List<string> { "Loại (TT 34/2018 Điều 4)" };
        header.AddRange(r.Materials.Where((_, m) => r.CutByMaterial[m] > 0).Select(m => m.Name + " (m³)"));
        header.Add("Tổng (m³)");
        header.Add("Xử lý");
        return header.ToArray();
    }
    /// <summary>Hàng bảng phân loại theo kế hoạch năm — mỗi loại một dòng, thêm dòng được nghiệm thu và hệ số bóc.</summary>
    public static List<string[]> ClassRows(VolumeResult r)
    {
        // Without classification results the table has no rows.
        var rows = new List<string[]>();
        if (r.ClassCut == null) return rows;
        var used = Enumerable.Range(0, r.Materials.Count).Where(m => r.CutByMaterial[m] > 0).ToList();
        // Classes whose total is below 0.5 m³, which would print as 0, are left out. Each row
        // holds the name, the per-material cut read as ClassCut[class][material], the total and
        // the rule text.
        foreach (var c in PlanClassification.All)
        {
            var v = r.ClassTotal(c);
            if (v < 0.5) continue;
            rows.Add(new List<string> { PlanClassification.Name(c) }
                .Concat(used.Select(m => N(r.ClassCut![(int)c][m])))
                .Concat(new[] { N(v), PlanClassification.Rule(c) }).ToArray());
        }
        // The accepted row always follows the class rows and sums AcceptedCut over the listed
        // materials.
        rows.Add(new List<string> { "ĐƯỢC NGHIỆM THU (trong KH năm + trượt lở)" }
            .Concat(used.Select(m => N(r.AcceptedCut(m))))
            .Concat(new[] { N(used.Sum(r.AcceptedCut)), "TT 34/2018 Điều 4.1" }).ToArray());
        // SOP-6 §9 bài 5 — hệ số bóc = (đất đá được NT + đổ tạm) / than được NT
        if (StripRatio(r) is { } strip)
        {
            // Empty strings fill the material columns so the ratio and its note land in the total
            // and rule columns.
            rows.Add(new List<string> { "Hệ số bóc (đất đá ĐƯỢC NT ÷ than ĐƯỢC NT)" }
                .Concat(used.Select(_ => ""))
                .Concat(new[] { F(strip) + " m³/t", "Không gồm ngoài thiết kế, đổ tạm (Điều 4.1b, 4.3)" }).ToArray());
        }
        return rows;
    }
    /// <summary>
    /// Rock is summed as accepted volume in m³, while coal is summed as tonnes of accepted coal
    /// volume. For example, 120,000 m³ of rock over 15,000 t of coal gives 8. With no
    /// classification or no coal tonnes the result is null.
    /// </summary>
    public static double? StripRatio(VolumeResult r)
    {
        if (r.ClassCut == null) return null;
        double rock = 0, coal = 0;
        for (int m = 0; m < r.Materials.Count; m++)
        {
            if (r.Materials[m].IsCoal) coal += r.Materials[m].TonnesOf(r.AcceptedCut(m)); else rock += r.AcceptedCut(m);
        }
        return coal > 0 ? rock / coal : null;
    }

    // Bảng than (SOP-6 §7.4) — chỉ ở dạng thể tích nguyên khối + than nguyên khai
    public static List<string[]> CoalRows(VolumeResult r)
    {
        // One row per coal material with positive cut, in CoalHeader column order.
        var used = Enumerable.Range(0, r.Materials.Count).Where(m => r.Materials[m].IsCoal && r.CutByMaterial[m] > 0).ToList();
        var rows = used.Select(m => { var mat = r.Materials[m]; return new[] {
            mat.Name, N(r.CutByMaterial[m]), F(mat.Density), F(mat.DirtActual), F(mat.DirtAllowed), F(mat.Recovery), N(r.Tonnes(m)) }; }).ToList();
        // A total row is added only when more than one coal material is listed.
        if (used.Count > 1) rows.Add(new[] { "Tổng than", N(used.Sum(m => r.CutByMaterial[m])), "", "", "", "", N(used.Sum(r.Tonnes)) });
        return rows;
    }

    // Bảng theo mức (bài 2.3)
    public static string[] LevelHeader(VolumeResult r)
    {
        // The material columns match those of LevelRows, followed by total cut, tonnes and fill.
        var header = new List<string> { "Mức" };
        header.AddRange(r.Materials.Where((_, m) => r.CutByMaterial[m] > 0).Select(m => m.Name + " (m³)"));
        header.Add("Tổng khối lượng đào (m³)");
        header.Add("Khối lượng (tấn)");
        header.Add("Khối lượng đắp (m³)");
        return header.ToArray();
    }
    // SOP-6 §7.15 — mỗi cột cộng bằng đúng ô tổng dòng (sai khác làm tròn gom về ô này)
    public static List<string[]> LevelRows(VolumeResult r)
    {
        // Each column goes through RoundToTotal on its own. The total row then adds the rounded
        // integers, so every printed column sums exactly to its total cell.
        var used = Enumerable.Range(0, r.Materials.Count).Where(m => r.CutByMaterial[m] > 0).ToList();
        var cols = new List<long[]>();
        foreach (var m in used) cols.Add(RoundToTotal(r.Levels.Select(l => l.Cut[m]).ToList()));
        cols.Add(RoundToTotal(r.Levels.Select(l => l.CutTotal).ToList()));
        // Tonnes per level add TonnesOf for each listed material's cut at that level.
        cols.Add(RoundToTotal(r.Levels.Select(l => used.Sum(m => r.Materials[m].TonnesOf(l.Cut[m]))).ToList()));
        cols.Add(RoundToTotal(r.Levels.Select(l => l.Fill).ToList()));
        // Each level row starts with the level label, followed by one rounded cell from each
        // column.
        var rows = r.Levels.Select((l, i) => new[] { l.Label }
            .Concat(cols.Select(c => N(c[i]))).ToArray()).ToList();
        rows.Add(new[] { "Tổng" }.Concat(cols.Select(c => N(c.Sum()))).ToArray());
        return rows;
    }
    /// <summary>Làm tròn và phân bổ phần dư vào cột lớn nhất — thuật toán dùng chung ở phần lõi (SOP-6 §7.15).</summary>
    public static long[] RoundToTotal(IReadOnlyList<double> values) => VolumeRounding.RoundToTotal(values);

    /// <summary>
    /// Joins the basis lines with the MText paragraph code \P plus two spaces, so each line begins
    /// indented on its own paragraph.
    /// </summary>
    public static string SectionNote(SectionVolumeMethod method, bool edgeBlocks, double fillSwell = 0, CustomVolumeFormula? custom = null)
        => string.Join("\\P  ", SectionVolume.Basis(method, edgeBlocks, fillSwell, 0, false, custom));

    /// <summary>Bảng mặt cắt dưới dạng field value (SOP-6 §5 bài 0.2) — một cấu trúc cho bảng vẽ, báo cáo và export.</summary>
    public static FieldData SectionFields(List<SectionVolumeRow> rows, double fillSwell = 0,
        SectionVolumeMethod method = SectionVolumeMethod.Auto, CustomVolumeFormula? custom = null,
        IReadOnlyDictionary<string, double>? coal = null)
    {
        // The field set always holds the core section fields. The net-stripping field is added
        // only with a positive K, and the four coal fields only when coal areas are passed.
        var data = new FieldData().Has("TU_MC", "DEN_MC", "TEN_MC", "KHOANG_CACH", "KC_CONGDON",
            "S_DAO1", "S_DAO2", "S_DAO_TB", "V_DAO", "V_DAO_LK", "S_DAP1", "S_DAP2", "V_DAP", "CONG_THUC");
        if (fillSwell > 0) data.Has("V_THUCBOC");
        if (coal != null) data.Has("S_THAN1", "S_THAN2", "V_THAN", "V_DATDA");
        // The formatted strings come from SectionRows, so the drawn, reported and exported texts
        // agree. shown has one more entry than rows: the total row.
        var shown = SectionRows(rows, fillSwell);
        // kc accumulates distance over non-edge rows only, cum accumulates cut over all rows, and
        // coalCum accumulates the coal volume.
        double kc = 0, cum = 0, coalCum = 0;
        for (int i = 0; i < rows.Count; i++)
        {
            var s = rows[i]; var sh = shown[i];
            var r = data.NewRow();
            r["TU_MC"] = FieldValue.Of(sh[0]); r["DEN_MC"] = FieldValue.Of(sh[1]);
            r["TEN_MC"] = FieldValue.Of(s.From + " → " + s.To);
            r["KHOANG_CACH"] = FieldValue.Of(s.Distance, sh[2]);
            if (!s.Edge) kc += s.Distance;
            r["KC_CONGDON"] = FieldValue.Of(kc, F(kc));
            r["S_DAO1"] = FieldValue.Of(s.CutA1, sh[3]); r["S_DAO2"] = FieldValue.Of(s.CutA2, sh[4]);
            r["S_DAO_TB"] = FieldValue.Of((s.CutA1 + s.CutA2) / 2, F((s.CutA1 + s.CutA2) / 2));
            r["V_DAO"] = FieldValue.Of(s.Cut, sh[5]); cum += s.Cut;
            r["V_DAO_LK"] = FieldValue.Of(cum, N(cum));
            r["S_DAP1"] = FieldValue.Of(s.FillA1, sh[6]); r["S_DAP2"] = FieldValue.Of(s.FillA2, sh[7]);
            r["V_DAP"] = FieldValue.Of(s.Fill, sh[8]);
            if (fillSwell > 0) r["V_THUCBOC"] = FieldValue.Of(s.Cut - s.Fill / fillSwell, sh[9]);
            r["CONG_THUC"] = FieldValue.Of(RowFormula(s, method, custom));
            if (coal != null)
            {
                // Edge rows are labelled "Ven rìa" and carry no coal area, and a section name
                // missing from the map also counts as zero.
                double coalSide(string name) => name == "Ven rìa" ? 0
                    : coal.TryGetValue(name, out var c) ? c : 0;
                // The row's cut is split by the coal share of the two cut areas. For example, cut
                // areas 100 and 60 m², coal areas 20 and 12 m² and a cut of 8,000 m³ give 1,600 m³
                // of coal and 6,400 m³ of rock. The 1e-9 guard avoids dividing by zero.
                var volC = s.CutA1 + s.CutA2 > 1e-9 ? s.Cut * (coalSide(s.From) + coalSide(s.To)) / (s.CutA1 + s.CutA2) : 0;
                coalCum += volC;
                r["S_THAN1"] = FieldValue.Of(coalSide(s.From), F(coalSide(s.From)));
                r["S_THAN2"] = FieldValue.Of(coalSide(s.To), F(coalSide(s.To)));
                r["V_THAN"] = FieldValue.Of(volC, N(volC));
                r["V_DATDA"] = FieldValue.Of(s.Cut - volC, N(s.Cut - volC));
            }
        }
        // The last formatted row is always the total, because SectionRows adds it even when rows
        // is empty.
        var tot = shown[^1];
        double all = rows.Sum(x => x.Cut), allFill = rows.Sum(x => x.Fill);
        var t = data.NewRow();
        // The total label is written in both the "from" field and the name field, so templates
        // using either column show it.
        t["TU_MC"] = FieldValue.Of(tot[0]); t["TEN_MC"] = FieldValue.Of(tot[0]);
        t["KHOANG_CACH"] = FieldValue.Of(kc, tot[2]);
        t["V_DAO"] = FieldValue.Of(all, tot[5]); t["V_DAP"] = FieldValue.Of(allFill, tot[8]);
        // Net stripping for the total uses raw sums. Its text comes from the total row that
        // SectionRows formatted the same way.
        if (fillSwell > 0) t["V_THUCBOC"] = FieldValue.Of(all - allFill / fillSwell, tot[9]);
        if (coal != null) { t["V_THAN"] = FieldValue.Of(coalCum, N(coalCum)); t["V_DATDA"] = FieldValue.Of(all - coalCum, N(all - coalCum)); }
        return data;
    }

    /// <summary>Ghi chú công thức của một hàng — tên cách tính hoặc biểu thức tùy chỉnh.</summary>
    public static string RowFormula(SectionVolumeRow s, SectionVolumeMethod method, CustomVolumeFormula? custom)
    {
        // Edge rows report the custom edge expression, or the edge rule h'/3·S when another method
        // is used.
        if (s.Edge) return method == SectionVolumeMethod.Custom
            ? "V = " + VolumeExpression.Pretty((custom ?? new CustomVolumeFormula()).EdgeText)
            : "ven rìa h'/3·S";
        // b is the smaller cut area divided by the larger one. It is 1 when both are zero, so an
        // empty row picks the average.
        double a = Math.Max(s.CutA1, s.CutA2), b = a > 0 ? Math.Min(s.CutA1, s.CutA2) / a : 1;
        // Auto40 chooses the frustum when the smaller area is more than 40 % below the larger. For
        // example, 100 and 50 give b = 0.5 and the frustum, while 100 and 70 give the average.
        // Other methods, such as Auto, use a cut-off of about 2/3: 100 and 65 give the frustum.
        var pick = method switch
        {
            SectionVolumeMethod.Average => "TBC",
            SectionVolumeMethod.Frustum => "chóp cụt",
            SectionVolumeMethod.Auto40 => b < 0.599999999999 ? "chóp cụt (> 40 %)" : "TBC (≤ 40 %)",
            SectionVolumeMethod.Custom => "V = " + VolumeExpression.Pretty((custom ?? new CustomVolumeFormula()).ExpressionFor(s.CutA1, s.CutA2)),
            _ => a > 0 && b <= 0.6666666666676666 ? "chóp cụt" : "TBC",
        };
        // The result is only the label of the chosen rule; the volume itself is computed
        // elsewhere.
        return pick;
    }

    /// <summary>
    /// Builds the section field data and lays it out with the active "klmc" template, the same
    /// template the FieldData overload below uses.
    /// </summary>
    public static (string[] Header, List<string[]> Rows, double[] Widths) SectionTable(List<SectionVolumeRow> rows,
        double textHeight, double fillSwell = 0, SectionVolumeMethod method = SectionVolumeMethod.Auto, CustomVolumeFormula? custom = null,
        IReadOnlyDictionary<string, double>? coal = null)
        => FieldTable.Build(FieldTemplateStore.Active("klmc"), FieldCatalogs.SectionVolumeTable,
            SectionFields(rows, fillSwell, method, custom, coal), textHeight);

    /// <summary>Bảng theo mức (bài 2.3) dưới dạng field value.</summary>
    public static FieldData LevelFields(VolumeResult r, double fillSwell = 0)
    {
        // Uses the same positive-cut material filter as LevelRows, so the expanded columns line up
        // with its formatted cells.
        var used = Enumerable.Range(0, r.Materials.Count).Where(m => r.CutByMaterial[m] > 0).ToList();
        var data = new FieldData().Has("MUC", "MUC_DUOI", "MUC_TREN", "V_VL", "V_DAO", "V_DAP", "TY_LE");
        // The tonnes field is always declared, and the net field only with a positive K.
        data.Has("TAN");
        if (fillSwell > 0) data.Has("V_THUCBOC");
        // V_VL expands into one column per listed material, and each expanded key gets its own
        // label with the material name and unit.
        data.Expand["V_VL"] = used.Select(m => r.Materials[m].Name).ToList();
        foreach (var m in used) data.Labels[FieldData.Key("V_VL", r.Materials[m].Name)] = r.Materials[m].Name + " (m³)";
        data.Labels["V_DAO"] = "Tổng khối lượng đào (m³)";
        // shown holds one formatted row per level plus the total row at index Levels.Count. Its
        // cells are the label, then nm material cells, then total cut, tonnes and fill.
        var shown = LevelRows(r);
        int nm = used.Count;
        // The grand total is the denominator for the percentage. When K is positive, net volumes
        // per level are rounded from the raw cut and fill, not from already rounded cells.
        double totalAll = r.Levels.Sum(l => l.CutTotal);
        // V thực bóc theo MỨC — làm từ THÔ, không làm tròn rồi ghép (SOP-6 §7.15).
        // Array.Empty chỉ để câu lệnh biên dịch; khi không có K thì không đọc tới.
        var netLvl = fillSwell > 0
            ? VolumeRounding.RoundNet(r.Levels.Select(l => l.CutTotal).ToList(), r.Levels.Select(l => l.Fill).ToList(), fillSwell)
            : Array.Empty<long>();
        // The loop runs once more than there are levels; the extra pass writes the total row.
        for (int i = 0; i <= r.Levels.Count; i++)
        {
            bool tong = i == r.Levels.Count;
            var sh = shown[i];
            var row = data.NewRow();
            row["MUC"] = FieldValue.Of(sh[0]);
            // Cận mức chỉ ghi cho dòng mức thường — dòng tổng và dòng ngoài dải mức để trống.
            if (!tong && !r.Levels[i].Outside)
            {
                // Bounds are written only for ordinary levels. The total row and the outside-range
                // rows leave MUC_DUOI and MUC_TREN empty.
                row["MUC_DUOI"] = FieldValue.Of(r.Levels[i].From, F(r.Levels[i].From));
                row["MUC_TREN"] = FieldValue.Of(r.Levels[i].To, F(r.Levels[i].To));
            }
            for (int c = 0; c < nm; c++)
            {
                int m = used[c];
                // Values stay raw while texts come from the rounded cells, so exported numbers
                // keep full precision.
                double v = tong ? r.Levels.Sum(l => l.Cut[m]) : r.Levels[i].Cut[m];
                row[FieldData.Key("V_VL", r.Materials[m].Name)] = FieldValue.Of(v, sh[1 + c]);
            }
            double all = tong ? totalAll : r.Levels[i].CutTotal;
            double fillLvl = tong ? r.Levels.Sum(l => l.Fill) : r.Levels[i].Fill;
            row["V_DAO"] = FieldValue.Of(all, sh[1 + nm]);
            double tonnes = tong ? r.Levels.Sum(l => used.Sum(m => r.Materials[m].TonnesOf(l.Cut[m])))
                : used.Sum(m => r.Materials[m].TonnesOf(r.Levels[i].Cut[m]));
            row["TAN"] = FieldValue.Of(tonnes, sh[2 + nm]);
            row["V_DAP"] = FieldValue.Of(fillLvl, sh[^1]);
            // The value is the raw level difference. Its text is the rounded net figure, summed
            // over all levels for the total row.
            if (fillSwell > 0) row["V_THUCBOC"] = FieldValue.Of(all - fillLvl / fillSwell, N(tong ? netLvl.Sum() : netLvl[i]));
            // The share is taken of the total cut. For example, 2,500 of 10,000 m³ prints as
            // "25.0", and the total row shows 100.0 whenever total cut is positive.
            double pct = totalAll > 0 ? all / totalAll * 100 : 0;
            row["TY_LE"] = FieldValue.Of(pct, pct.ToString("0.0", Num));
        }
        return data;
    }
    /// <summary>
    /// Lays out prepared level fields with the active "klmuc" template.
    /// </summary>
    public static (string[] Header, List<string[]> Rows, double[] Widths) LevelTable(FieldData data, double textHeight)
        => FieldTable.Build(FieldTemplateStore.Active("klmuc"), FieldCatalogs.LevelVolumeTable, data, textHeight);

    /// <summary>Bảng khối lượng đào/đắp theo mặt cắt (bài 8 thiết kế) — header hướng dẫn TT34/2018 §2 IV.</summary>
    public static (string[] Header, List<string[]> Rows, double[] Widths) SectionTable(FieldData data, double textHeight)
        => FieldTable.Build(FieldTemplateStore.Active("klmc"), FieldCatalogs.SectionVolumeTable, data, textHeight);

    /// <summary>
    /// Nine columns matching the nine cells SectionRows writes per row. SectionHeaderFor appends a
    /// tenth when K is positive.
    /// </summary>
    public static string[] SectionHeader => new[] {
        "Từ MC", "Đến MC", "Khoảng cách / h' (m)", "Diện tích đào MC đầu (m²)", "Diện tích đào MC cuối (m²)", "Khối lượng đào (m³)",
        "Diện tích đắp MC đầu (m²)", "Diện tích đắp MC cuối (m²)", "Khối lượng đắp (m³)" };

    public static string[] SectionHeaderFor(double fillSwell)
        => fillSwell > 0 ? SectionHeader.Concat(new[] { "Khối lượng thực bóc (m³)" }).ToArray() : SectionHeader;

    // Ô số liệu khối lượng xuất số — bảng là báo cáo thống kê, không phải quan hệ
    // hình học thiết kế (SOP-3 §13.6; NĐ68/2025 §23.8 điểm a).
    public static List<string[]> SectionRows(List<SectionVolumeRow> rows, double fillSwell = 0)
    {
        // Distances and areas are formatted with F, and volumes with N. The net cell is appended
        // only when K is positive.
        var data = rows.Select(s => new[] {
            s.From, s.To, F(s.Distance), F(s.CutA1), F(s.CutA2), N(s.Cut),
            F(s.FillA1), F(s.FillA2), N(s.Fill) }
            .Concat(fillSwell > 0 ? new[] { N(s.Cut - s.Fill / fillSwell) } : Array.Empty<string>()).ToArray()).ToList();
        // In the total row, distance sums only non-edge rows, matching the cumulative distance in
        // SectionFields.
        double all = rows.Sum(x => x.Cut), allFill = rows.Sum(x => x.Fill);
        data.Add(new[] { "Tổng", "", F(rows.Where(s => !s.Edge).Sum(s => s.Distance)), "", "", N(all), "", "", N(allFill) }
            .Concat(fillSwell > 0 ? new[] { N(all - allFill / fillSwell) } : Array.Empty<string>()).ToArray());
        return data;
    }

    /// <summary>
    /// Vẽ bảng vào bản vẽ; trả về chiều cao bảng đã chiếm.
    /// <paramref name="noteBelow"/> true: ghi chú vẽ thành MText ở ĐÁY bảng thay cho dòng cuối.
    /// </summary>
    public static double InsertTable(Document doc, Point3d at, string title, string[] header, List<string[]> rows,
        double textHeight, string layer = TableLayer, string? note = null, string? tag = null, double[]? widths = null, bool noteBelow = false,
        (short Cut, short Fill)? tint = null)
    {
        // A template that leaves no columns would make a table with no columns, so the user is
        // told to fix the template instead.
        if (header.Length == 0) throw new UserException(
            "Mẫu bảng đang dùng không có cột nào có số liệu cho bảng \"" + title + "\" — sửa mẫu (ZALDELIA_LT_MAUBANG).");
        // The document lock is released in the finally block on every path, including exceptions
        // thrown while building the table.
        var dlk = doc.LockDocument();
        try
        {
            // tag là dấu của LẦN NHẬP (tùy chọn qua ghi chú chung khi nhập hàng loạt);
            // không truyền thì mỗi lệnh một dấu rời.
            using var d = new DrawHelper(doc.Database, tag ?? "KL_BANG|" + title);
            // cols comes from the header, so row cells beyond it are ignored and missing cells
            // stay empty.
            int cols = header.Length;
            // With noteBelow, the note is kept for an MText under the table and cleared here, so
            // the table gets no note row.
            var noteAtTop = noteBelow ? note : null;   // khi noteBelow: ghi chú ở đáy, dòng một = tiêu đề
            if (noteBelow) note = null;
            // Rows are title, header, the data rows and one optional note row. For example, five
            // data rows with a note give eight.
            int rowCount = rows.Count + 2 + (note != null ? 1 : 0);
            var t = new Table { Position = at, TableStyle = doc.Database.Tablestyle };
            t.SetSize(rowCount, cols);
            // All rows start at twice the text height; the title and header rows are raised below
            // where needed.
            double rowH = textHeight * 2.0;
            for (int i = 0; i < rowCount; i++) t.Rows[i].Height = rowH;
            // A positive width supplied for a column is used as given; any other column is sized
            // from its header and cell texts.
            for (int c = 0; c < cols; c++)
                t.Columns[c].Width = widths != null && c < widths.Length && widths[c] > 0 ? widths[c]
                    : SectionSheetTable.ColumnWidth(header[c], rows.Select(x => c < x.Length ? x[c] : ""), textHeight);
            // The title spans the whole first row.
            t.MergeCells(CellRange.Create(t, 0, 0, 0, cols - 1));
            void Set(int r, int c, string s, double h)
            {
                t.Cells[r, c].TextStyleId = d.TextStyle;   // SOP-6 §7.7 / SOP-8 §8.1 — chữ nằm trong TIEU-NGU
                t.Cells[r, c].TextString = s; t.Cells[r, c].TextHeight = h; t.Cells[r, c].Alignment = CellAlignment.MiddleCenter;
            }
            // The title is 1.2 times the text height, and its row is made taller when the note
            // goes below.
            Set(0, 0, title, textHeight * 1.2);
            if (noteBelow) t.Rows[0].Height = textHeight * 2.6;
            for (int c = 0; c < cols; c++)
            {
                // The header text is wrapped, and when tint colours are given each cut or fill
                // column header is coloured by TintOf.
                Set(1, c, SectionSheetTable.WrapHeader(header[c]), textHeight);
                // màu nhận ra khối lượng trong bảng — SOP-6 §7.11 (site màu 2/3 chỉ số)
                if (tint is (var tc, var tf) && TintOf(header[c], tc, tf) is { } lay)
                    t.Cells[1, c].ContentColor = Color.FromColorIndex(ColorMethod.ByAci, lay);
            }
            // Headers over 14 characters wrap, so the header row is raised to keep wrapped text
            // from spilling onto the data rows.
            if (header.Any(x => x.Length > 14)) t.Rows[1].Height = textHeight * 3.4;   // ô wrap chồm dòng dữ liệu
            for (int r = 0; r < rows.Count; r++)
                for (int c = 0; c < cols && c < rows[r].Length; c++)
                {
                    // Non-breaking spaces keep a small gap from the cell border. The first column
                    // is left-aligned and the number columns right-aligned.
                    Set(r + 2, c, c == 0 ? "\u00A0\u00A0" + rows[r][c] : rows[r][c] + "\u00A0\u00A0", textHeight);
                    t.Cells[r + 2, c].Alignment = c == 0 ? CellAlignment.MiddleLeft : CellAlignment.MiddleRight;
                }
            // The note row spans all columns and is set in smaller text, aligned left.
            if (note != null)
            {   // ghi chú gắn dưới cùng bảng — một đối tượng, không khối rời (SOP-6 §7.3)
                t.MergeCells(CellRange.Create(t, rowCount - 1, 0, rowCount - 1, cols - 1));
                Set(rowCount - 1, 0, "  " + note, textHeight * 0.8);
                t.Cells[rowCount - 1, 0].Alignment = CellAlignment.MiddleLeft;
            }
            // The table is added to the drawing before GenerateLayout so that its laid-out height
            // can be read.
            d.Add(t, layer);
            // Chiều cao thực sau GenerateLayout — không nhỏ hơn tổng chiều cao dòng đã đặt.
            t.GenerateLayout();
            // The height is at least the sum of the set row heights, even if the laid-out table
            // reports less.
            double h = Math.Max(rowH * rowCount, t.Height);
            if (!string.IsNullOrWhiteSpace(noteAtTop))
            {
                // Lời dẫn thêm DÒNG ở ĐÁY bảng (SOP-6 §10 bài 8): MText gắn mép trái bảng.
                double tableWidth = 0;
                // The note MText is as wide as the sum of the column widths and starts one gap
                // below the table's bottom edge.
                for (int c = 0; c < cols; c++) tableWidth += t.Columns[c].Width;
                double ntH = textHeight * 0.8, gap = textHeight * 0.8;
                var extra = new MText
                {
                    Location = new Point3d(at.X, at.Y - h - gap, 0),
                    Attachment = AttachmentPoint.TopLeft, TextHeight = ntH, Width = tableWidth,
                    TextStyleId = d.TextStyle, Contents = noteAtTop,
                };
                d.Add(extra, layer);
                // If ActualHeight is not positive, the height is estimated from the \P line count.
                // For example, two lines at an MText height of 2 give 6.8.
                int lines = noteAtTop!.Split(new[] { "\\P" }, StringSplitOptions.None).Length;
                double est = extra.ActualHeight;
                h += gap + (est > 0 ? est : lines * ntH * 1.7);
            }
            // The table and note are committed together, and the height is returned so callers can
            // stack the next table below.
            d.Commit();
            return h;
        }
        finally { dlk.Dispose(); }
    }

    /// <summary>Màu theo tiêu đề cột bảng mẫu: đào hay đắp (SOP-6 §7.11).</summary>
    internal static short? TintOf(string header, short cut, short fill)
    {
        // Net stripping is checked first, so a header that also names cut or fill stays
        // uncoloured. A header naming both cut and fill gets the cut colour, because cut is tested
        // first.
        var h = header.ToLowerInvariant();
        if (h.Contains("thực bóc")) return null;   // thực bóc là hiệu đào − đắp — không tô
        if (h.Contains("đào")) return cut;
        if (h.Contains("đắp")) return fill;
        return null;
    }
    public static string ExactText(VolumeResult r)
    {
        var e = r.Exact;
        if (e == null) return "";
        string s = $"Đối chứng TIN chồng TIN (chính xác): đào {N(e.Cut)} m³, đắp {N(e.Fill)} m³, diện tích {e.Area / 1e4:0.###} ha — " +
                   $"lưới ô vuông chênh {(e.Cut > 0 ? (r.Cut - e.Cut) / e.Cut * 100 : 0):+0.00;-0.00} % (đào)";
        // The σ_V clause is appended only when SigmaV is a number.
        if (!double.IsNaN(r.SigmaV)) s += $"; sai số khối lượng ước lượng σ_V ≈ ±{N(r.SigmaV)} m³ (σ_h = ±{r.SigmaH:0.0} m, thông lệ — tham khảo)";
        return s + ".";
    }
    /// <summary>
    /// Number formats and the N and F helpers all delegate to VolumeText, so every table here
    /// formats numbers the same way.
    /// </summary>
    public static readonly NumberFormatInfo Num = VolumeText.Num;
    public static string N(double v) => VolumeText.N(v);   // thống nhất với phần lõi (SOP-6 §7.15)
    public static string F(double v) => VolumeText.F(v);
}
