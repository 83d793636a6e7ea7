/*
 * Reads model space in one read-only transaction and turns survey objects into the point,
 * breakline, boundary and hole lists of a surface. Collect is the main path: a scan sorts every
 * object by layer and by the surface's Add-list, then elevation texts become points, then
 * breaklines from other-period layers are dropped, then everything is clipped to the boundary.
 * Summarize and Suggest propose layers from per-layer counts, and Agreement builds a TIN from one
 * layer to score another layer's lines against it. The static Last* and ZFromTextCount fields
 * carry the results of the latest read to callers, so reads must not overlap.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.Geometry;
using DraneVik.Plugin.Core;
using DraneVik.Plugin.Features.Layers.Logic;
using DraneVik.Plugin.Features.OpenPit.Logic;
using A = Autodesk.AutoCAD.DatabaseServices;


namespace DraneVik.Plugin.Features.OpenPit
{
    /// <summary>Reads the survey points and breaklines of a surface from model space, and suggests point / breakline layers.</summary>
    public static class PointCollector
    {
        /// <summary>Ngưỡng kỳ đo khác.</summary>
        public const int OtherPeriodPoints = 50;
        /// <summary>Điểm sát mặt điểm đo tới mức này mới coi là đường đo hợp lệ.</summary>
        public const double AgreeShare = 0.6;
        /// <summary>...trong vòng dung sai này (m).</summary>
        public const double AgreeDz = 0.5;
        /// <summary>Số chữ cao độ được dời sang tâm vòng tròn ở lần đọc vừa rồi.</summary>
        internal static int LastSnappedTexts;

        /// <summary>
        /// Compared against a proxy's OriginalClassName and against a native object's runtime class
        /// name. Both kinds of Measure Point are recognised by this one string.
        /// </summary>
        public const string MeasurePointClass = "PointMeasureObj"; // Phantom "Measure Point" class-name
        public const string MeasureDxfPattern = "*MEASURE*";

        /// <summary>Số điểm lấy cao độ theo chữ ghi thay cho Z hình học ở lần đọc vừa rồi.</summary>
        internal static int ZFromTextCount;
        /// <summary>
        /// When set, Z is taken from geometry alone. The label-based Z correction in
        /// TryExplodedPoint and the paired-block reading in BlockElevation are both skipped.
        /// </summary>
        internal static bool LegacyCos;

        /// <summary>
        /// When false, Collect gives the mark index an empty ring list, so every elevation text
        /// keeps its own insertion point.
        /// </summary>
        internal static bool SnapTextToMarks = true;
        /// <summary>
        /// When false, Collect keeps points and breaklines outside the boundary polyline; the
        /// boundary itself is still read and returned.
        /// </summary>
        internal static bool FilterByRegion = true;
        /// <summary>(vị trí chữ, tâm vòng tròn) mỗi chữ dời về tâm ký hiệu.</summary>
        internal static List<(P3 From, P3 To)> LastSnapMoves = new();
        /// <summary>
        /// Set at the end of Collect: milliseconds spent on the model-space scan, then milliseconds
        /// spent on everything after it.
        /// </summary>
        internal static string LastTiming = "";

        /// <summary>Suggested point layer (the one with most point objects, preferring layers not yet used) and breakline
        /// layers (3D polylines on layers without their own survey, agreeing with the point layer when a check is given).</summary>
        public static (List<string>, List<string>) Suggest(IReadOnlyList<LayerDataSummary> layers, IEnumerable<string> used = null, Func<string, string, double> agree = null)
        {
            // Usually holds at most one layer. Both lists are returned in suggestion order.
            var points = new List<string>();
            var lines = new List<string>();
            // Layers already given to other surfaces are avoided, but only as a preference. If
            // every candidate is taken, the first candidate is still suggested.
            var taken = new HashSet<string>(used ?? Array.Empty<string>(), StringComparer.OrdinalIgnoreCase);
            // Real point objects rank first and PointLike only breaks ties. A layer with 200
            // Measure Points and 10 texts beats one with 150 points and 900 texts.
            var candidates = layers.Where(l => l.PointLike > 0)
                .OrderByDescending(l => l.ProxyPoints + l.Points + l.ElevationBlocks)
                .ThenByDescending(l => l.PointLike)
                .ToList();
            var best = candidates.FirstOrDefault(l => !taken.Contains(l.Layer)) ?? candidates.FirstOrDefault();
            if (best != null)
            {
                points.Add(best.Layer);
                // The point layer is also suggested as a line layer when it carries line-like data
                // of its own.
                if (best.LineLike > 0) lines.Add(best.Layer);
            }
            // A layer with 3D polylines but OtherPeriodPoints or more points of its own is treated
            // as separate survey and is never suggested. With no point layer or no agree callback
            // the check is skipped; otherwise the layer needs an agreement of at least AgreeShare.
            foreach (var extra in layers.Where(l => l.Polylines3d > 0 && l.ProxyPoints + l.Points < OtherPeriodPoints && !lines.Contains(l.Layer)))
                if (points.Count == 0 || agree == null || agree(points[0], extra.Layer) >= AgreeShare)
                    lines.Add(extra.Layer);
            return (points, lines);
        }

        /// <summary>Share of a line layer's vertices lying within <see cref="AgreeDz"/> of the TIN built from a point layer;
        /// 0 when either side has too little data.</summary>
        public static double Agreement(A.Database db, string pointLayer, string lineLayer)
        {
            // Collect runs twice with throw-away definitions, so each layer is read by the same Z,
            // zero and text rules as a real surface.
            var pts = Collect(db, new SurfaceDefinition { Name = pointLayer, PointLayers = new List<string> { pointLayer } }, out _);
            var lns = Collect(db, new SurfaceDefinition { Name = lineLayer, BreaklineLayers = new List<string> { lineLayer } }, out _);
            // A TIN needs at least three points, so fewer points, or no lines to test, give 0
            // rather than an exception.
            if (pts.Points.Count < 3 || lns.Breaklines.Count == 0) return 0;
            var cloud = new SurfaceData();
            cloud.Points.AddRange(pts.Points);
            TinModel tin;
            // KeepPoints mode with a 0.001 tolerance. The build throws InvalidOperationException
            // on degenerate input such as collinear points, and that counts as no agreement.
            try { tin = TinBuilder.Build(cloud, new TinBuildOptions(0, 0.001, EdgeMode.KeepPoints)).Tin; }
            catch (InvalidOperationException) { return 0; }
            int tot = 0, hit = 0;
            foreach (var p in lns.Breaklines.SelectMany(b => b.Points))
            {
                // Vertices outside the TIN footprint are left out of the denominator, so only
                // overlapping data is scored. If 10 vertices fall on the TIN and 7 are within 0.5
                // m, the result is 0.7.
                if (tin.TryGetZ(p.X, p.Y, out double z))
                {
                    tot++;
                    if (Math.Abs(z - p.Z) <= AgreeDz) hit++;
                }
            }
            return tot != 0 ? (double)hit / tot : 0;
        }

        /// <summary>Per-layer count of survey-like objects in model space (optionally only inside a boundary polyline).</summary>
        public static List<LayerDataSummary> Summarize(A.Database db, string regionHandle = null)
        {
            var map = new Dictionary<string, LayerDataSummary>(StringComparer.OrdinalIgnoreCase);
            // Creates the summary row for a layer on first use. The map ignores case, so "Survey"
            // and "SURVEY" share one row.
            LayerDataSummary Of(string layer)
            {
                if (!map.TryGetValue(layer, out var found)) map[layer] = found = new LayerDataSummary { Layer = layer };
                return found;
            }
            using (var tr = db.TransactionManager.StartTransaction())
            {
                PolygonIndex region = null;
                (double MinX, double MinY, double MaxX, double MaxY) box = default;
                if (!string.IsNullOrEmpty(regionHandle))
                {
                    var ring = ReadBoundary(db, tr, regionHandle);
                    // A boundary that is gone, or has fewer than three vertices, leaves region
                    // null, and then every object counts.
                    if (ring is { Count: >= 3 })
                    {
                        region = new PolygonIndex(ring);
                        box = (ring.Min(p => p.X), ring.Min(p => p.Y), ring.Max(p => p.X), ring.Max(p => p.Y));
                    }
                }
                // The bounding box is tested first, so the polygon test runs only for objects that
                // could be inside.
                bool Inside(double x, double y) =>
                    region == null || x >= box.MinX && x <= box.MaxX && y >= box.MinY && y <= box.MaxY && region.Contains(x, y);

                foreach (A.ObjectId id in ModelSpace(db, tr))
                {
                    string dxf = id.ObjectClass.DxfName;
                    // Runs before classification, so objects outside the boundary are not counted
                    // at all.
                    if (region != null && !InRegion(id, tr, Inside)) continue;
                    // Native Measure Points have their own DXF name, so they are caught here
                    // before the switch on DXF names.
                    if (IsNativeMeasurePoint(id))
                    {
                        Of(((A.Entity)tr.GetObject(id, A.OpenMode.ForRead)).Layer).ProxyPoints++;
                        continue;
                    }
                    switch (dxf)
                    {
                        case "ACAD_PROXY_ENTITY":
                            // Only proxies whose original class is the Measure Point class count;
                            // other proxy entities are ignored.
                            if (tr.GetObject(id, A.OpenMode.ForRead) is A.ProxyEntity px && px.OriginalClassName == MeasurePointClass)
                                Of(px.Layer).ProxyPoints++;
                            break;
                        case "POINT":
                            Of(((A.Entity)tr.GetObject(id, A.OpenMode.ForRead)).Layer).Points++;
                            break;
                        case "MTEXT":
                        case "TEXT":
                        {
                            var te = (A.Entity)tr.GetObject(id, A.OpenMode.ForRead);
                            // A text counts only if its whole string parses as an elevation. Texts
                            // that are not DBText are taken to be MText here.
                            if (ElevationText.TryParse(te is A.DBText dt ? dt.TextString : ((A.MText)te).Text, out _))
                                Of(te.Layer).ElevationTexts++;
                            break;
                        }
                        case "INSERT":
                        {
                            var br = (A.BlockReference)tr.GetObject(id, A.OpenMode.ForRead);
                            // Uses the same elevation rules as Collect, so a block counted here is
                            // a block Collect would read as a point.
                            if (BlockElevation(br, tr, out _)) Of(br.Layer).ElevationBlocks++;
                            break;
                        }
                        case "POLYLINE":
                        {
                            var pe = (A.Entity)tr.GetObject(id, A.OpenMode.ForRead);
                            if (pe is A.Polyline3d p3)
                            {
                                // A 3D polyline lying flat at Z = 0 everywhere is a plan line, not
                                // survey. One vertex off zero is enough to count it.
                                if (p3.Cast<A.ObjectId>().Any(v => Math.Abs(((A.PolylineVertex3d)tr.GetObject(v, A.OpenMode.ForRead)).Position.Z) > 1e-9))
                                    Of(pe.Layer).Polylines3d++;
                            }
                            else if (pe is A.Polyline2d p2 && Math.Abs(p2.Elevation) > 1e-9)
                                Of(pe.Layer).ElevationPolylines++;
                            break;
                        }
                        case "LWPOLYLINE":
                        {
                            var lw = (A.Polyline)tr.GetObject(id, A.OpenMode.ForRead);
                            if (Math.Abs(lw.Elevation) > 1e-9) Of(lw.Layer).ElevationPolylines++;
                            break;
                        }
                    }
                }
                // A layer is On only when it is neither off nor frozen. Rows whose layer is
                // missing from the table keep the default value.
                var lt = (A.LayerTable)tr.GetObject(db.LayerTableId, A.OpenMode.ForRead);
                foreach (var sum in map.Values)
                    if (lt.Has(sum.Layer) && tr.GetObject(lt[sum.Layer], A.OpenMode.ForRead) is A.LayerTableRecord ltr)
                        sum.On = !ltr.IsOff && !ltr.IsFrozen;
                tr.Commit();
                // Layers with nothing survey-like, and the plugin's own layers, are dropped.
                // Richer layers come first.
                return map.Values
                    .Where(s => s.PointLike + s.LineLike > 0 && !PluginLayers.IsPluginLayer(s.Layer))
                    .OrderByDescending(s => s.PointLike + s.LineLike)
                    .ToList();
            }
        }

        /// <summary>Whether an object lies (at least partly) inside the region test.</summary>
        private static bool InRegion(A.ObjectId id, A.Transaction tr, Func<double, double, bool> inside)
        {
            // A non-entity cannot be placed, so it counts as outside.
            if (!(tr.GetObject(id, A.OpenMode.ForRead) is A.Entity e)) return false;
            switch (e)
            {
                case A.DBPoint dp:
                    return inside(dp.Position.X, dp.Position.Y);
                case A.DBText t:
                    return inside(t.Position.X, t.Position.Y);
                case A.MText mt:
                    return inside(mt.Location.X, mt.Location.Y);
                case A.BlockReference br:
                    return inside(br.Position.X, br.Position.Y);
                case A.Polyline pl:
                    // Polylines and lines count as inside when any single vertex is inside, so a
                    // breakline crossing the boundary is kept whole here.
                    for (int i = 0; i < pl.NumberOfVertices; i++)
                    {
                        var pt = pl.GetPoint2dAt(i);
                        if (inside(pt.X, pt.Y)) return true;
                    }
                    return false;
                case A.Polyline3d pl3:
                    foreach (A.ObjectId vid in pl3)
                        if (tr.GetObject(vid, A.OpenMode.ForRead) is A.PolylineVertex3d v && inside(v.Position.X, v.Position.Y)) return true;
                    return false;
                case A.Polyline2d pl2:
                    foreach (A.ObjectId vid in pl2)
                        if (tr.GetObject(vid, A.OpenMode.ForRead) is A.Vertex2d v && inside(v.Position.X, v.Position.Y)) return true;
                    return false;
                case A.Line ln:
                    return inside(ln.StartPoint.X, ln.StartPoint.Y) || inside(ln.EndPoint.X, ln.EndPoint.Y);
                case A.ProxyEntity px:
                    // A proxy is placed by its exploded geometry. A proxy that cannot be exploded,
                    // or is not a Measure Point, counts as outside.
                    return TryProxyPoint(px, out var pp) && inside(pp.X, pp.Y);
                default:
                    // Objects of other types count only if they are native Measure Points with a
                    // readable position.
                    return IsNativeMeasurePoint(id) && TryMeasurePoint(e, out var mp) && inside(mp.X, mp.Y);
            }
        }

        /// <summary>Role of an object in a surface's data.</summary>
        public enum AddedKind { None, Point, Line, Mesh }

        /// <summary>Whether the surface's layer lists alone would read this object in the given role.</summary>
        public static bool UsedByLayer(SurfaceDefinition def, A.Entity e, AddedKind kind) => kind switch
        {
            AddedKind.Point => def.PointLayers.Any(l => string.Equals(l, e.Layer, StringComparison.OrdinalIgnoreCase)
                                                     || string.Equals(l + "_LOC", e.Layer, StringComparison.OrdinalIgnoreCase)),
            AddedKind.Line => def.BreaklineLayers.Contains(e.Layer, StringComparer.OrdinalIgnoreCase)
                              && (!def.PointLayers.Any(l => string.Equals(l, e.Layer, StringComparison.OrdinalIgnoreCase)
                                                     || string.Equals(l + "_LOC", e.Layer, StringComparison.OrdinalIgnoreCase))
                                  || def.Use2dLinesOnPointLayers || e is A.Polyline3d),
            _ => false,
        };

        /// <summary>All vertices of a 3D face / mesh / SubD object; a vertex shared between faces collapses by rounding to
        /// 0.0001.</summary>
        internal static List<P3> MeshVertices(A.Entity e, A.Transaction tr)
        {
            // Keyed on coordinates rounded to 4 decimals, so a corner shared by neighbouring
            // faces, or repeated within one face, is added once. The first exact coordinates are
            // the ones kept.
            var seen = new HashSet<(double x, double y, double z)>();
            var list = new List<P3>();
            void AddVertex(Point3d p)
            {
                if (seen.Add((Math.Round(p.X, 4), Math.Round(p.Y, 4), Math.Round(p.Z, 4))))
                    list.Add(new P3(p.X, p.Y, p.Z));
            }
            switch (e)
            {
                case A.Face f:
                    // A Face always reports four corners; a triangular face repeats one, and the
                    // rounding key drops the repeat.
                    for (short i = 0; i < 4; i++) AddVertex(f.GetVertexAt(i));
                    break;
                case A.PolyFaceMesh pf:
                    foreach (A.ObjectId vid in pf)
                        if (tr.GetObject(vid, A.OpenMode.ForRead) is A.PolyFaceMeshVertex v) AddVertex(v.Position);
                    break;
                case A.PolygonMesh pg:
                    foreach (A.ObjectId vid in pg)
                        if (tr.GetObject(vid, A.OpenMode.ForRead) is A.PolygonMeshVertex v && v.VertexType != A.Vertex3dType.ControlVertex)
                            AddVertex(v.Position);
                    break;
                case A.SubDMesh sd:
                    foreach (Point3d v in sd.Vertices) AddVertex(v);
                    break;
            }
            // Entities of any other type give an empty list.
            return list;
        }

        /// <summary>What an added object feeds a surface: a survey point, a breakline with elevation, a 3D mesh, or
        /// nothing.</summary>
        public static AddedKind Classify(A.Entity e, A.Transaction tr) => e switch
        {
            A.ProxyEntity px when px.OriginalClassName == MeasurePointClass => TryProxyPoint(px, out _) ? AddedKind.Point : AddedKind.None,
            A.Entity me when IsNativeMeasurePoint(me.ObjectId) => TryMeasurePoint(me, out _) ? AddedKind.Point : AddedKind.None,
            A.DBPoint dp => Math.Abs(dp.Position.Z) > 1e-9 ? AddedKind.Point : AddedKind.None,
            A.DBText t => ElevationText.TryParse(t.TextString, out _) ? AddedKind.Point : AddedKind.None,
            A.MText mt => ElevationText.TryParse(mt.Text, out _) ? AddedKind.Point : AddedKind.None,
            A.BlockReference br => BlockElevation(br, tr, out _) ? AddedKind.Point : AddedKind.None,
            A.Face or A.PolyFaceMesh or A.PolygonMesh or A.SubDMesh => MeshVertices(e, tr).Any(v => Math.Abs(v.Z) > 1e-9) ? AddedKind.Mesh : AddedKind.None,
            _ => TryBreakline(e, tr, out var bl) && bl.Points.Any(p => Math.Abs(p.Z) > 1e-9) ? AddedKind.Line : AddedKind.None,
        };

        /// <summary>Points, breaklines, boundary and holes of one surface, read from model space. Objects on the surface's
        /// Add-list are read whatever their layer.</summary>
        public static SurfaceData Collect(A.Database db, SurfaceDefinition def, out CollectStats stats)
        {
            // Each point layer also brings its "_LOC" sibling, matching UsedByLayer, so both
            // layers are read as point layers.
            var pointLayers = new HashSet<string>(def.PointLayers.Concat(def.PointLayers.Select(l => l + "_LOC")), StringComparer.OrdinalIgnoreCase);
            var breaklineLayers = new HashSet<string>(def.BreaklineLayers, StringComparer.OrdinalIgnoreCase);
            var data = new SurfaceData();
            var texts = new List<(P3 pos, double height, string layer, double cx, double cy)>(); // cx,cy: tâm khung chữ
            var rings = new List<(string layer, double cx, double cy, double r)>();; // ký hiệu thay chữ: bán kính thật của vòng tròn
            // nProxy counts native and proxy Measure Points together, nP plain points, nBlock
            // elevation blocks; these feed CollectStats.
            int nProxy = 0, nP = 0, nBlock = 0;
            // filtered counts every rejected Z, for vertices as well as points, including zeros.
            // ZFromTextCount is reset here because TryExplodedPoint and BlockElevation add to it
            // during the scan.
            int filtered = 0, nMiss2d = 0; ZFromTextCount = 0;
            bool ZOk(double z)
            {
                // Zero is always rejected because it marks a missing elevation. ZMin and ZMax are
                // inclusive and optional: with ZMin 100, Z = 100 passes and 99.9 fails.
                bool ok = Math.Abs(z) > 1e-9 && (def.ZMin is null || z >= def.ZMin) && (def.ZMax is null || z <= def.ZMax);
                if (!ok) filtered++;
                return ok;
            }
            bool Accept(P3 p)
            {
                if (ZOk(p.Z)) return true;
                // Only zero-Z points are kept aside in ZeroPoints; points outside the range are
                // simply dropped.
                if (Math.Abs(p.Z) < 1e-9) data.ZeroPoints.Add(p);
                return false;
            }
            // Add-list entries are object handles written in hex. Entries that do not parse are
            // ignored, and the warning at the end counts only parsed handles that were never
            // found.
            var addedIds = new HashSet<long>();
            foreach (string hex in def.AddedHandles)
                if (TryParseHandle(hex, out long v)) addedIds.Add(v);
            var consumedAdded = new HashSet<long>();
            int meshVerts = 0;
            // Breaklines from Add-list objects are kept apart so that they avoid the other-period
            // and agreement filters, and are appended last.
            var addedLines = new List<Breakline>();
            // Per breakline-only layer, the number of survey points found on it. OtherPeriodPoints
            // or more marks the layer as survey from another period.
            var foreign = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            // Layer of each breakline in data.Breaklines, read by the other-period filter below.
            var lineLayerOf = new List<string>();
            var sw = System.Diagnostics.Stopwatch.StartNew();
            using (var progress = new ScanProgress("ZALDELIA: đọc số liệu bề mặt " + def.Name, db.ApproxNumObjects))
            using (var tr = db.TransactionManager.StartTransaction())
            {
                foreach (A.ObjectId id in ModelSpace(db, tr))
                {
                    progress.Step();
                    // Model space can hold non-entity objects; they carry no layer or geometry and
                    // are skipped.
                    if (!(tr.GetObject(id, A.OpenMode.ForRead) is A.Entity e)) continue;
                    void AddLine(Breakline b)
                    {
                        data.Breaklines.Add(b);
                        lineLayerOf.Add(e.Layer);
                    }
                    bool onPointLayer = pointLayers.Contains(e.Layer), onLineLayer = breaklineLayers.Contains(e.Layer);
                    if (addedIds.Count > 0 && addedIds.Contains(e.Handle.Value))
                    {
                        consumedAdded.Add(e.Handle.Value);
                        // Classify may read block or label elevations, and these add to
                        // ZFromTextCount. The counter is restored so that a point is counted once,
                        // in the layer path below.
                        int zText = ZFromTextCount;
                        var kind = Classify(e, tr);
                        ZFromTextCount = zText;
                        switch (kind)
                        {
                            case AddedKind.Mesh:
                                // Every mesh vertex that passes the Z test becomes a survey point,
                                // whatever layer the mesh is on.
                                foreach (var pm in MeshVertices(e, tr)) if (Accept(pm)) { data.Points.Add(pm); meshVerts++; }
                                continue;
                            case AddedKind.Line:
                                if (!TryBreakline(e, tr, out var br)) continue;
                                var seg = new List<P3>();
                                foreach (var p in br.Points)
                                {
                                    // Same splitting as for layer breaklines below: a vertex that
                                    // fails the Z test ends the current piece, and only pieces of
                                    // two or more vertices are kept.
                                    if (ZOk(p.Z)) { seg.Add(p); continue; }
                                    if (seg.Count >= 2) addedLines.Add(new Breakline(seg, false));
                                    seg = new List<P3>();
                                }
                                // When no vertex failed, the original breakline is kept with its
                                // closed flag; cut pieces are always open.
                                if (seg.Count == br.Points.Count) addedLines.Add(br);
                                else if (seg.Count >= 2) addedLines.Add(new Breakline(seg, false));
                                continue;
                            case AddedKind.Point:
                                // An added point object goes down the point-layer path even if its
                                // layer is on neither list, or only on the line list.
                                onPointLayer = true; onLineLayer = false;
                                break;
                            default:
                                continue;
                        }
                    }
                    // Objects the user added on purpose are valid regardless of the (maybe wrong / empty) layer lists.
                    if (onPointLayer || onLineLayer)
                    {
                        // Survey points on a breakline-only layer: that layer carries its own survey (often another period).
                        if (onLineLayer && !onPointLayer)
                        {
                            // This test is only a count. BlockElevation may add to ZFromTextCount,
                            // so the counter is restored around it.
                            int zText = ZFromTextCount;
                            if (e is A.ProxyEntity fp && fp.OriginalClassName == MeasurePointClass || IsNativeMeasurePoint(e.ObjectId) || e is A.DBPoint
                                || e is A.BlockReference fb && BlockElevation(fb, tr, out _))
                                foreign[e.Layer] = foreign.TryGetValue(e.Layer, out int fc) ? fc + 1 : 1;
                            ZFromTextCount = zText;
                        }
                        if (onPointLayer)
                        {
                            switch (e)
                            {
                                case A.ProxyEntity px when px.OriginalClassName == MeasurePointClass:
                                    // Only proxies of the Measure Point class are read; any other
                                    // proxy on a point layer matches no case and is skipped.
                                    if (TryProxyPoint(px, out var pp) && Accept(pp)) { data.Points.Add(pp); nProxy++; }
                                    break;
                                case A.Entity me when IsNativeMeasurePoint(me.ObjectId):
                                    if (TryMeasurePoint(me, out var mp) && Accept(mp)) { data.Points.Add(mp); nProxy++; }
                                    break;
                                case A.DBPoint dp:
                                    // A plain point keeps its own Z. The range and zero checks
                                    // apply as for any other point.
                                    if (Accept(new P3(dp.Position.X, dp.Position.Y, dp.Position.Z))) { data.Points.Add(new P3(dp.Position.X, dp.Position.Y, dp.Position.Z)); nP++; }
                                    break;
                                case A.DBText t:
                                    // Texts are only queued here. They become points after the
                                    // scan, once all real points are known, so a label that sits
                                    // on its own point can be recognised. Justified text uses its
                                    // alignment point.
                                    if (ElevationText.TryParse(t.TextString, out double tz)) { var (cx, cy) = TextCenter(t, TextPoint(t)); texts.Add((new P3(TextPoint(t).X, TextPoint(t).Y, tz), t.Height, e.Layer, cx, cy)); }
                                    break;
                                case A.MText mt:
                                    if (ElevationText.TryParse(mt.Text, out double tz2)) { var (cx, cy) = TextCenter(mt, mt.Location); texts.Add((new P3(mt.Location.X, mt.Location.Y, tz2), mt.TextHeight, e.Layer, cx, cy)); }
                                    break;
                                // Ký hiệu thay chữ: chữ cao độ nằm trong vòng tròn (điểm đo phân tán).
                                case A.Circle ci when ci.Radius > 1e-6:
                                    // Circles are kept as possible ring symbols around elevation
                                    // texts. Degenerate circles of near-zero radius are ignored.
                                    rings.Add((e.Layer, ci.Center.X, ci.Center.Y, ci.Radius));
                                    break;
                                case A.BlockReference br:
                                    // The block's insertion X and Y are always used; only Z comes
                                    // from BlockElevation.
                                    if (BlockElevation(br, tr, out double bz) && Accept(new P3(br.Position.X, br.Position.Y, bz))) { data.Points.Add(new P3(br.Position.X, br.Position.Y, bz)); nBlock++; }
                                    break;
                            }
                        }
                        if (onLineLayer && onPointLayer && !def.Use2dLinesOnPointLayers && e is not A.Polyline3d) // pure point layer → its own 2D lines (spot heights, frames) are not breaklines
                        {
                            // Counted only for the warning or log after the scan; these objects
                            // are not read as breaklines.
                            if (e is A.Polyline or A.Polyline2d or A.Line) nMiss2d++;
                        }
                        else if (onLineLayer && TryBreakline(e, tr, out var bl))
                        {
                            // Split at vertices outside the Z range.
                            if (bl.Points.Any(p => Math.Abs(p.Z) < 1e-9)) data.ZeroLines.Add(bl);
                            // Example: Z values 100, 101, 0, 102, 103, 104 keep the first two and
                            // last three vertices as two open breaklines. A lone vertex left
                            // between two rejected vertices is dropped.
                            var keep = bl.Points.Select(p => ZOk(p.Z)).ToList();
                            if (keep.All(k => k)) AddLine(bl);
                            else
                            {
                                var seg = new List<P3>();
                                for (int i = 0; i < bl.Points.Count; i++)
                                {
                                    if (keep[i]) { seg.Add(bl.Points[i]); continue; }
                                    if (seg.Count >= 2) AddLine(new Breakline(seg, false));
                                    seg = new List<P3>();
                                }
                                if (seg.Count >= 2) AddLine(new Breakline(seg, false));
                            }
                        }
                        else if (onLineLayer && TryZeroLine(e, tr, out var zl)) data.ZeroLines.Add(zl);
                    }
                }
                if (!string.IsNullOrEmpty(def.BoundaryHandle))
                {
                    // Read in the same transaction as the scan. Null means the handle no longer
                    // resolves to a polyline.
                    data.Boundary = ReadBoundary(db, tr, def.BoundaryHandle);
                    // A handle that no longer resolves (polyline erased while the list keeps the hex) must NOT read as "no boundary"
                    // silently — the surface would build wider than the user's plan with nothing to say why.
                    if (data.Boundary is null) data.Warnings.Add("Polyline ranh giới đã bị xóa khỏi bản vẽ — bề mặt dựng KHÔNG có ranh giới; đặt lại bằng nút Ranh giới.");
                }
                int nBndGone = 0;
                foreach (string hx in def.HoleHandles)
                {
                    var h = ReadBoundary(db, tr, hx);
                    // A hole handle that is gone, unreadable or has fewer than three vertices is
                    // skipped and counted for one warning.
                    if (h is { Count: >= 3 }) data.Holes.Add(h); else nBndGone++;
                }
                if (nBndGone > 0) data.Warnings.Add($"{nBndGone} polyline lỗ / vùng bỏ qua đã bị xóa khỏi bản vẽ — bỏ qua lỗ đó; thêm lại bằng Sửa TIN → Lỗ / vùng bỏ qua.");
                // Added handles not met during the scan are no longer in model space.
                int missing = addedIds.Count - consumedAdded.Count;
                if (missing > 0) data.Warnings.Add($"{missing} đối tượng thêm riêng vào bề mặt đã bị xóa khỏi bản vẽ — bỏ qua; dọn danh sách bằng Sửa TIN → Thêm đối tượng → Bo.");
                if (consumedAdded.Count > 0)
                    Log.Info($"Bề mặt {def.Name}: lấy {consumedAdded.Count} đối tượng thêm riêng{(meshVerts > 0 ? $" ({meshVerts} đỉnh mặt 3D)" : "")}.");
                // Each flip needs four numbers, read as two XY points; each excluded triangle
                // needs six numbers, read as three XY points. Shorter entries are skipped.
                foreach (var f in def.Flips.Where(f => f.Length >= 4)) data.Flips.Add(((f[0], f[1]), (f[2], f[3])));
                foreach (var t in def.ExcludedTriangles.Where(t => t.Length >= 6)) data.Excluded.Add(new[] { (t[0], t[1]), (t[2], t[3]), (t[4], t[5]) });
                tr.Commit();
            }
            long tRead = sw.ElapsedMilliseconds;
            // An elevation text becomes a point; a text inside a ring symbol is placed at the ring centre.
            int nText = 0;
            if (texts.Count > 0)
            {
                // Built from the points gathered in the scan, before any text points are added, so
                // texts never block one another.
                var grid = new PointIndex(data.Points);
                // With SnapTextToMarks off, the index gets no rings and cannot move any text.
                var marks = new ElevationMarkIndex(SnapTextToMarks ? rings : new());
                int snapped = 0;
                var moved = new List<(P3 From, P3 To)>();
                foreach (var (pos, h, layer, cx, cy) in texts)
                {
                    var snapPos = marks.Snap(pos, h, layer, cx, cy);
                    // A text already on a point block (or sitting within ~3 text heights of one) is the point's own label — not a new point.
                    if (grid.HasWithin(snapPos.X, snapPos.Y, Math.Max(3 * h, 1.5)) || !ZOk(snapPos.Z)) continue;
                    data.Points.Add(snapPos); nText++;
                    // Only texts that actually moved are recorded, as (original position, new
                    // position) pairs.
                    if (snapPos != pos) { snapped++; moved.Add((pos, snapPos)); }
                }
                LastSnappedTexts = snapped;
                LastSnapMoves = moved;
                if (snapped > 0) Log.Info($"Bề mặt {def.Name}: {snapped} chữ cao độ nằm trong vòng tròn ký hiệu — lấy tâm vòng tròn làm vị trí điểm (không lấy điểm chèn chữ).");
            }
            else { LastSnappedTexts = 0; LastSnapMoves = new(); }
            // Breaklines of layers that carry their own survey points (another period) are dropped.
            var foreignDrop = foreign.Where(kv => kv.Value >= OtherPeriodPoints).Select(kv => kv.Key).ToList();
            // Lines are dropped only when the surface has point layers to measure against and the
            // user has not asked to keep other-period lines.
            if (foreignDrop.Count > 0 && !def.KeepOtherPeriodLines && def.PointLayers.Count > 0)
            {
                var drop = new HashSet<string>(foreignDrop, StringComparer.OrdinalIgnoreCase);
                int nAll = data.Breaklines.Count; var keepLines = new List<Breakline>(nAll); var keepLayer = new List<string>(nAll);
                // lineLayerOf gives each breakline's layer. This holds because added lines never
                // went into data.Breaklines.
                for (int i = 0; i < nAll; i++) if (!drop.Contains(lineLayerOf[i])) { keepLines.Add(data.Breaklines[i]); keepLayer.Add(lineLayerOf[i]); }
                int dropped = nAll - keepLines.Count;
                data.Breaklines.Clear(); data.Breaklines.AddRange(keepLines);
                // The remaining line layers with no point layer and no survey points of their own
                // are checked against a TIN of the collected points.
                var solo = keepLayer.Distinct(StringComparer.OrdinalIgnoreCase)
                    .Where(l => !drop.Contains(l) && !pointLayers.Contains(l) && !foreign.ContainsKey(l)).ToList();
                if (solo.Count > 0 && data.Points.Count >= 3)
                {
                    var dcat = new SurfaceData(); dcat.Points.AddRange(data.Points);
                    TinModel tin = null;
                    // A TIN that cannot be built skips the check and keeps those layers.
                    try { tin = TinBuilder.Build(dcat, new TinBuildOptions(0, 0.001, EdgeMode.KeepPoints)).Tin; } catch (InvalidOperationException) { }
                    if (tin is not null)
                    foreach (var l in solo)
                    {
                        int tot = 0, hit = 0;
                        for (int i = 0; i < keepLines.Count; i++)
                            if (string.Equals(keepLayer[i], l, StringComparison.OrdinalIgnoreCase))
                                foreach (var p in keepLines[i].Points)
                                    if (tin.TryGetZ(p.X, p.Y, out double tz) && ++tot > 0 && Math.Abs(tz - p.Z) <= AgreeDz) hit++;
                        // At least 20 vertices over the TIN are needed before a layer is judged.
                        // For example, 20 hits out of 40 vertices gives 0.5, below 0.6, so the
                        // layer is dropped.
                        if (tot >= 20 && (double)hit / tot < AgreeShare)
                        {
                            drop.Add(l);
                            Log.Info($"Bề mặt {def.Name}: bỏ đường của layer \"{l}\" — chỉ {(hit * 100 / tot)} % đỉnh nằm sát mặt điểm đo (đường thiết kế / kế hoạch, bị tick ở bản cũ).");
                        }
                    }
                    // Lines are rebuilt only if a layer actually failed the check; otherwise the
                    // earlier filtered list stands.
                    if (solo.Any(drop.Contains))
                    {
                        var k2 = new List<Breakline>(keepLines.Count);
                        for (int i = 0; i < keepLines.Count; i++) if (!drop.Contains(keepLayer[i])) k2.Add(keepLines[i]);
                        keepLines = k2;
                        data.Breaklines.Clear(); data.Breaklines.AddRange(keepLines);
                    }
                }
                Log.Info($"Bề mặt {def.Name}: bỏ {dropped} đường gãy của layer có điểm đo riêng (kỳ đo khác) " + string.Join(", ", foreignDrop.Select(l => $"\"{l}\" ({VolumeText.N(foreign[l])} điểm)")) + " — chỉ lấy đường gãy cùng kỳ.");
            }
            else if (foreignDrop.Count > 0)
                data.Warnings.Add("Đường gãy lấy cả layer có điểm đo riêng " + string.Join(", ", foreignDrop.Select(l => $"\"{l}\" ({VolumeText.N(foreign[l])} điểm)")) + " — thường là KỲ ĐO KHÁC: mép / chân tầng của kỳ đó kéo bề mặt này lệch cos, mặt cắt răng cưa. Đang lấy theo lựa chọn khi sửa bề mặt.");
            if (nMiss2d > 0)
            {
                string tail = $"Không lấy {nMiss2d} đường 2D có cao độ / line trên layer điểm đo làm đường gãy (đồng mức kỳ trước, khung, ký hiệu) — chỉ polyline 3D";
                // With no breaklines at all, the skipped 2D lines become a user warning; otherwise
                // they are only logged.
                if (data.Breaklines.Count == 0)
                    data.Warnings.Add(tail + ". Bề mặt chỉ dựng từ điểm đo; nếu các đường đó đúng là đường gãy: Sửa bề mặt → tick \"Lấy cả đường 2D có cao độ trên layer điểm\".");
                else Log.Info($"Bề mặt {def.Name}: " + tail + ".");
            }
            // ZFromTextCount now holds only label-based Z corrections made on the layer path.
            if (ZFromTextCount > 0) data.Warnings.Add(VolumeText.N(ZFromTextCount) + " điểm cos lấy cao độ theo chữ ghi (block phần nguyên + phần thập phân, điểm đo phần mềm cũ) vì Z hình học lệch chữ quá 1 đơn vị chữ số cuối — bản vẽ từng bị copy / dời Z. Điểm có Z khớp chữ vẫn lấy Z (chính xác hơn chữ).");
            // Drop everything outside the (margin-padded) boundary — points and breakline pieces.
            var region = data.Boundary;
            // A boundary of fewer than three vertices is treated as no boundary.
            if (region is { Count: >= 3 } && FilterByRegion)
            {
                // The margin depends on the surface's maximum edge length, so points just outside
                // the boundary can still shape edge triangles.
                var rf = new RegionFilter(region, RegionFilter.MarginFor(def.MaxEdge));
                // bp and bl2 are taken before filtering, so the log reports what the filter
                // removed.
                int bp = data.Points.Count, bl2 = data.Breaklines.Count + addedLines.Count;
                var fp = rf.Points(data.Points);
                data.Points.Clear(); data.Points.AddRange(fp);
                var fl = rf.Lines(data.Breaklines);
                data.Breaklines.Clear(); data.Breaklines.AddRange(fl);
                // Added lines are clipped like the others, but only after the other-period and
                // agreement filters, which they skip.
                addedLines = rf.Lines(addedLines);
                if (bp > data.Points.Count || bl2 > data.Breaklines.Count + addedLines.Count)
                    Log.Info($"Bề mặt {def.Name}: theo vùng ranh giới (lề {RegionFilter.MarginFor(def.MaxEdge):0} m) bỏ {VolumeText.N(bp - data.Points.Count)} / {VolumeText.N(bp)} điểm ngoài vùng; "
                        + $"đường gãy còn {VolumeText.N(data.Breaklines.Count + addedLines.Count)} khúc (trước {VolumeText.N(bl2)} đường).");
            }
            data.AddedLinesFrom = data.Breaklines.Count; // breaklines from here on came from the Add-object list
            data.Breaklines.AddRange(addedLines);
            LastTiming = $"đọc {tRead} · sau đọc {sw.ElapsedMilliseconds - tRead}";
            // The breakline count includes added lines, because it is taken after they are
            // appended.
            stats = new CollectStats(nProxy, nP, nText, nBlock, data.Breaklines.Count, filtered, data.Boundary is not null);
            return data;
        }

        private static bool TryParseHandle(string hex, out long value)
        {
            // Zero and negative values are rejected. Unparsable text gives false through the
            // caught exceptions.
            try { value = Convert.ToInt64(hex, 16); return value > 0; }
            catch (Exception ex) when (ex is FormatException or OverflowException or ArgumentException) { value = 0; return false; }
        }

        /// <summary>A native (non-proxy) Measure Point object: class "PointMeasureObj" with a DXF name other than
        /// ACAD_PROXY_ENTITY.</summary>
        public static bool IsNativeMeasurePoint(A.ObjectId id) =>
            id.ObjectClass.Name.Equals(MeasurePointClass, StringComparison.OrdinalIgnoreCase)
            && id.ObjectClass.DxfName != "ACAD_PROXY_ENTITY";

        /// <summary>
        /// Covers both forms: proxies by original class name, and native objects by runtime class.
        /// </summary>
        public static bool IsMeasurePoint(A.Entity e) =>
            e is A.ProxyEntity px ? px.OriginalClassName == MeasurePointClass : IsNativeMeasurePoint(e.ObjectId);

        /// <summary>Position of a Measure Point, proxy or native.</summary>
        public static bool TryMeasurePoint(A.Entity e, out P3 point)
        {
            // Proxies can only be read by exploding them; native objects have other sources to try
            // first.
            if (e is A.ProxyEntity px) return TryProxyPoint(px, out point);
            return TryNativePoint(e, out point, out _);
        }

        /// <summary>A native Measure Point: its exploded geometry first, then its grips, its stretch points, its extents
        /// centre — the first with a non-zero Z wins; <paramref name="how"/> names the source.</summary>
        internal static bool TryNativePoint(A.Entity e, out P3 point, out string how)
        {
            point = default; how = "";
            // Each source is tried in turn, and AutoCAD or state errors from one source just move
            // on to the next. A source whose Z is zero is passed over.
            try { if (TryExplodedPoint(e, out point) && Math.Abs(point.Z) > 1e-9) { how = "phá hình"; return true; } }
            catch (Autodesk.AutoCAD.Runtime.Exception) { } catch (InvalidOperationException) { }
            try { var grips = new Point3dCollection(); e.GetGripPoints(grips, new IntegerCollection(), new IntegerCollection());
                  if (grips.Count > 0 && Math.Abs(grips[0].Z) > 1e-9) { point = new P3(grips[0].X, grips[0].Y, grips[0].Z); how = "grip"; return true; } }
            catch (Autodesk.AutoCAD.Runtime.Exception) { } catch (InvalidOperationException) { }
            try { var sp = new Point3dCollection(); e.GetStretchPoints(sp);
                  if (sp.Count > 0 && Math.Abs(sp[0].Z) > 1e-9) { point = new P3(sp[0].X, sp[0].Y, sp[0].Z); how = "kéo giãn"; return true; } }
            catch (Autodesk.AutoCAD.Runtime.Exception) { } catch (InvalidOperationException) { }
            // The extents centre is the last resort; it can differ from the surveyed spot for an
            // asymmetric symbol.
            try { var ext = e.GeometricExtents; double cz = (ext.MinPoint.Z + ext.MaxPoint.Z) / 2; if (Math.Abs(cz) > 1e-9) { point = new P3((ext.MinPoint.X + ext.MaxPoint.X) / 2, (ext.MinPoint.Y + ext.MaxPoint.Y) / 2, cz); how = "khung bao"; return true; } }
            catch (Autodesk.AutoCAD.Runtime.Exception) { } catch (InvalidOperationException) { }
            return false;
        }

        internal static bool TryProxyPoint(A.ProxyEntity px, out P3 point)
        {
            // Any failure, of any exception type, reads as no point.
            try { return TryExplodedPoint(px, out point); }
            catch { point = default; return false; }
        }

        static bool TryExplodedPoint(A.Entity px, out P3 point)
        {
            point = default;
            var bag = new A.DBObjectCollection();
            try
            {
                // Explode produces new objects outside the database. The finally block disposes
                // all of them, whichever path returns.
                px.Explode(bag);
                var circle = bag.OfType<A.Circle>().FirstOrDefault();
                // Labels are sorted left to right, so labels[^1] is the rightmost.
                var labels = bag.OfType<A.MText>().OrderBy(m => m.Location.X).ToList();
                double FixZ(double z)
                {
                    // Skipped under LegacyCos, or when the labels give no usable value pair.
                    // Otherwise CosAttributePair picks label or geometry Z, and a label-based
                    // choice adds to ZFromTextCount.
                    if (LegacyCos || !CosAttributePair.TryLabelValue(
                            labels.Select(m => (m.Text, m.Location.X, m.TextHeight)).ToList(), out double aRe, out double aMa)) return z;
                    var r = CosAttributePair.Choose(aRe, aMa, z);
                    if (r.FromText) ZFromTextCount++;
                    return r.Z;
                }
                // A circle in the symbol gives the position directly: its centre, with Z passed
                // through FixZ.
                if (circle is not null) { point = new P3(circle.Center.X, circle.Center.Y, FixZ(circle.Center.Z)); return true; }
                if (labels.Count == 0) return false;
                var lab = labels[^1]; double zv;
                // One label: X comes from that label's insertion X and Y from its insertion Y. Two
                // or more labels: X and Y come from the rightmost label's position and height
                // through ProxyPointFromDecimalLabel.
                if (labels.Count < 2) zv = lab.Location.X; // single label
                else { var (ax, ay) = ElevationText.ProxyPointFromDecimalLabel(lab.Location.X, lab.Location.Y, lab.TextHeight); point = new P3(ax, ay, FixZ(lab.Location.Z)); return Math.Abs(point.Z) > 1e-9; }
                // As in every branch, a zero Z after correction means no point.
                point = new P3(zv, lab.Location.Y, FixZ(lab.Location.Z)); return Math.Abs(point.Z) > 1e-9;
            }
            catch { return false; }
            finally { foreach (A.DBObject o in bag) o.Dispose(); }
        }

        /// <summary>Centre of a text's extents; <paramref name="fallback"/> when the database gives no extents.</summary>
        static (double, double) TextCenter(A.Entity t, Point3d fallback)
        {
            // Extents can be missing, for example for empty text, and AutoCAD then throws; the
            // given anchor is used instead.
            try { var ext = t.GeometricExtents; return ((ext.MinPoint.X + ext.MaxPoint.X) / 2, (ext.MinPoint.Y + ext.MaxPoint.Y) / 2); }
            catch (Autodesk.AutoCAD.Runtime.Exception) { return (fallback.X, fallback.Y); }
        }

        /// <summary>
        /// Left-baseline text is anchored at Position. Any other justification is anchored at
        /// AlignmentPoint, so that point is taken.
        /// </summary>
        static Point3d TextPoint(A.DBText t) =>
            t.HorizontalMode != A.TextHorizontalMode.TextLeft || t.VerticalMode != A.TextVerticalMode.TextBase
                ? t.AlignmentPoint : t.Position;

        internal static bool BlockElevation(A.BlockReference br, A.Transaction tr, out double z)
        {
            // The order matters. A recognised elevation-point block trusts its insertion Z, even
            // zero; a paired-value block comes next; then the first parsable attribute; and last
            // the insertion Z.
            if (CosPointBlock.IsCos(br, tr)) { z = br.Position.Z; return true; }
            // A paired reading can choose Z from the text over geometry, and each such choice adds
            // to ZFromTextCount.
            if (!LegacyCos && BlockCos.TryPair(br, tr, out var cp)) { if (cp.FromText) ZFromTextCount++; z = cp.Z; return true; }
            foreach (A.ObjectId aid in br.AttributeCollection)
                if (tr.GetObject(aid, A.OpenMode.ForRead) is A.AttributeReference ar && ElevationText.TryParse(ar.TextString, out z)) return true;
            // No elevation attribute: fall back to the insertion Z.
            z = br.Position.Z;
            // A block with no elevation data and insertion Z = 0 is not a point.
            return Math.Abs(z) > 1e-9;
        }

        /// <summary>A flat line / polyline (zero elevation) on a breakline layer.</summary>
        static bool TryZeroLine(A.Entity e, A.Transaction tr, out Breakline bl)
        {
            bl = null;
            switch (e)
            {
                // Flat here means an elevation within 1e-9 of zero, mirroring TryBreakline. A
                // polyline needs two vertices to make a line.
                case A.Polyline pl when Math.Abs(pl.Elevation) <= 1e-9 && pl.NumberOfVertices >= 2:
                    bl = new Breakline(Enumerable.Range(0, pl.NumberOfVertices).Select(i => pl.GetPoint3dAt(i)).Select(p => new P3(p.X, p.Y, p.Z)).ToList(), pl.Closed);
                    break;
                case A.Polyline2d pl2 when Math.Abs(pl2.Elevation) <= 1e-9:
                    var z2 = new List<P3>();
                    // Curve-fit vertices are generated by fitting, so only the defining vertices
                    // are kept; the result needs at least two of them.
                    foreach (A.ObjectId vid in pl2) if (tr.GetObject(vid, A.OpenMode.ForRead) is A.Vertex2d v && v.VertexType != A.Vertex2dType.CurveFitVertex) { var pv = pl2.VertexPosition(v); z2.Add(new P3(pv.X, pv.Y, pv.Z)); }
                    if (z2.Count >= 2) bl = new Breakline(z2, pl2.Closed);
                    break;
                // The opposite of the Line case in TryBreakline, so any line is classed by exactly
                // one of the two.
                case A.Line ln when Math.Abs(ln.StartPoint.Z) <= 1e-9 || Math.Abs(ln.EndPoint.Z) <= 1e-9: // flat at either end = plan line (frame, paving)
                    bl = new Breakline(new[] { new P3(ln.StartPoint.X, ln.StartPoint.Y, ln.StartPoint.Z), new P3(ln.EndPoint.X, ln.EndPoint.Y, ln.EndPoint.Z) }, false);
                    break;
            }
            return bl != null;
        }

        static bool TryBreakline(A.Entity e, A.Transaction tr, out Breakline bl)
        {
            bl = null;
            switch (e)
            {
                // Spline control vertices are skipped so that only vertices on the curve are used.
                // There is no Z test here; callers test the Z of each vertex.
                case A.Polyline3d pl3:
                    var z3 = new List<P3>();
                    foreach (A.ObjectId vid in pl3) if (tr.GetObject(vid, A.OpenMode.ForRead) is A.PolylineVertex3d v && v.VertexType != A.Vertex3dType.ControlVertex)
                        z3.Add(new P3(v.Position.X, v.Position.Y, v.Position.Z));
                    if (z3.Count >= 2) bl = new Breakline(z3, pl3.Closed);
                    break;
                // Lightweight polylines are flat, so every vertex takes the polyline's elevation;
                // an elevation of zero goes to TryZeroLine instead.
                case A.Polyline pl when Math.Abs(pl.Elevation) > 1e-9:
                    var z = Enumerable.Range(0, pl.NumberOfVertices).Select(i => pl.GetPoint3dAt(i)).Select(p => new P3(p.X, p.Y, p.Z)).ToList();
                    if (z.Count >= 2) bl = new Breakline(z, pl.Closed);
                    break;
                case A.Polyline2d pl2 when Math.Abs(pl2.Elevation) > 1e-9:
                    var z2 = new List<P3>();
                    foreach (A.ObjectId vid in pl2) if (tr.GetObject(vid, A.OpenMode.ForRead) is A.Vertex2d v && v.VertexType != A.Vertex2dType.CurveFitVertex) { var pv = pl2.VertexPosition(v); z2.Add(new P3(pv.X, pv.Y, pv.Z)); }
                    if (z2.Count >= 2) bl = new Breakline(z2, pl2.Closed);
                    break;
                // Both ends need a non-zero Z. A line with one zero end is not a breakline and is
                // read by TryZeroLine.
                case A.Line ln when Math.Abs(ln.StartPoint.Z) > 1e-9 && Math.Abs(ln.EndPoint.Z) > 1e-9: // 2-point data lines
                    bl = new Breakline(new[] { new P3(ln.StartPoint.X, ln.StartPoint.Y, ln.StartPoint.Z), new P3(ln.EndPoint.X, ln.EndPoint.Y, ln.EndPoint.Z) }, false);
                    break;
            }
            return bl != null;
        }

        /// <summary>Load a polyline by handle hex and return its model-space XY ring; null if gone / not a polyline.</summary>
        static IReadOnlyList<(double X, double Y)> ReadBoundary(A.Database db, A.Transaction tr, string handleHex)
        {
            try
            {
                // Any failure, from a bad hex string to an object that cannot be opened, is caught
                // below and returns null.
                var h = new A.Handle(Convert.ToInt64(handleHex, 16));
                if (!db.TryGetObjectId(h, out var id) || id.IsErased) return null;
                // Only the three polyline kinds are accepted. Any other entity at the handle gives
                // null, which callers treat like an erased boundary.
                return tr.GetObject(id, A.OpenMode.ForRead) is A.Entity e && (e is A.Polyline or A.Polyline2d or A.Polyline3d) ? DrawHelper.Xy(e, tr) : null;
            }
            catch { return null; }
        }

        /// <summary>Object ids in model space.</summary>
        internal static IEnumerable<A.ObjectId> ModelSpace(A.Database db, A.Transaction tr)
        {
            // The iterator is lazy: the transaction must stay open until enumeration ends, as it
            // does in every caller here.
            var tb = (A.BlockTable)tr.GetObject(db.BlockTableId, A.OpenMode.ForRead);
            var ms = (A.BlockTableRecord)tr.GetObject(tb[A.BlockTableRecord.ModelSpace], A.OpenMode.ForRead);
            foreach (A.ObjectId id in ms) yield return id;
        }

        /// <summary>Point positions indexed in 5 m cells, so "is there a point near this text" is a short cell walk instead of
        /// a scan of every point.</summary>
        private sealed class PointIndex
        {
            private const double Size = 5;
            private readonly Dictionary<(long, long), List<P3>> _cells = new();

            public PointIndex(IEnumerable<P3> pts)
            {
                foreach (var p in pts)
                {
                    // Math.Floor keeps negative coordinates in the correct cell: X = -0.1 falls in
                    // cell -1, not 0.
                    var key = ((long)Math.Floor(p.X / Size), (long)Math.Floor(p.Y / Size));
                    if (!_cells.TryGetValue(key, out var cell)) _cells[key] = cell = new List<P3>();
                    cell.Add(p);
                }
            }

            public bool HasWithin(double x, double y, double r)
            {
                long cx = (long)Math.Floor(x / Size), cy = (long)Math.Floor(y / Size);
                // Walks (2n+1)² cells around the query. A 6 m radius gives n = 2, so 5×5 cells.
                int n = (int)Math.Ceiling(r / Size);
                for (long i = cx - n; i <= cx + n; i++)
                    for (long j = cy - n; j <= cy + n; j++)
                        if (_cells.TryGetValue((i, j), out var cell) && cell.Any(p => (p.X - x) * (p.X - x) + (p.Y - y) * (p.Y - y) <= r * r))
                            return true;
                return false;
            }
        }
    }
}
