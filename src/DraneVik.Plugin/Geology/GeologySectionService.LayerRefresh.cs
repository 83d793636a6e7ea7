/*
 * Keeps the geology layer of one section frame up to date. Seam bands come from curves tagged with
 * the frame's section tag plus VIA, a code, an index and V (roof) or H (floor), and the frame
 * converts between drawing X,Y and section S,Z. Refresh deletes the frame's FILL hatches and fills
 * every band that has both lines. It can then re-trace the non-fixed drawn regions, and finally
 * rebuilds f.Areas from band fills plus region hatches and saves it with the frame. Regions parses
 * region hatch tags, and IsClosed, Flatten and CurveArea are curve helpers.
 */
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.Colors;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using DraneVik.Plugin.Features.Geology.Logic;
using DraneVik.Plugin.Features.OpenPit;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using AcApp = Autodesk.AutoCAD.ApplicationServices.Application;
using AcDb = Autodesk.AutoCAD.DatabaseServices;
using AcGe = Autodesk.AutoCAD.Geometry;
using AcRx = Autodesk.AutoCAD.Runtime;

namespace DraneVik.Plugin.Features.Geology
{
    /// <summary>
    /// Lớp địa chất trên mặt cắt: các dải vỉa giữa đường vách và đường trụ, cùng các vùng dựng tô bằng hatch;
    /// diện tích từng vỉa/loại đá được cộng vào khung mặt cắt.
    /// </summary>
    public static partial class GeologySectionService
    {
        // --- đọc/ghi đường vỉa — cùng bộ thẻ V\.../H\... như OpenPit, geometry ở đây là (S,Z) trên mặt phẳng mặt cắt ---

        public static Dictionary<(string code, int idx), (List<(double, double)> v, List<(double, double)> h)> ReadSeams(
            Database db, GeoSectionFrame f)
        {
            // Keyed by (seam code, index from the tag); Item1 holds the roof (V) points and Item2
            // the floor (H) points, both in (S,Z).
            var map = new Dictionary<(string, int), (List<(double, double)>, List<(double, double)>)>();
            // A null frame returns an empty map without opening a transaction.
            if (f == null) return map;
            string mark = f.SectionTag + "|VIA|";
            using (var tr = db.TransactionManager.StartOpenCloseTransaction())
            {
                var ms = (BlockTableRecord)tr.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(db), OpenMode.ForRead);
                foreach (ObjectId id in ms)
                {
                    // Only splines count here, while Refresh accepts any Curve with a matching
                    // tag.
                    var sp = tr.GetObject(id, OpenMode.ForRead) as Spline;
                    if (sp == null) continue;
                    string t = DrawHelper.TagOf(sp);
                    if (t == null || !t.StartsWith(mark, StringComparison.Ordinal)) continue;
                    // A tag "<SectionTag>|VIA|C1|2|V" gives p = {"C1", "2", "V"}.
                    var p = t.Substring(mark.Length).Split('|');  // code | idx | V|H
                    if (p.Length < 3 || !int.TryParse(p[1], out int idx)) continue;
                    // Uses the spline's control points, not a sampled curve, each mapped through
                    // f.ToSz into (S,Z).
                    var uv = ControlPoints(sp).Select(q => f.ToSz(q.X, q.Y)).ToList();
                    var key = (p[0], idx);
                    var pair = map.TryGetValue(key, out var x) ? x : (new List<(double, double)>(), new List<(double, double)>());
                    // Any third field other than "V" is stored as the floor line; a later curve
                    // with the same key and side replaces the earlier one.
                    map[key] = p[2] == "V" ? (uv, pair.Item2) : (pair.Item1, uv);
                }
                // After commit, bands with fewer than two points on either line are dropped and
                // each code's survivors are renumbered 0,1,2… in index order, so C1 with complete
                // indices 0, 3, 5 comes back as 0, 1, 2.
                tr.Commit();
                // dải nào thiếu đủ cả hai đường coi như chưa vẽ lớp, bỏ qua
                return map.Where(kv => kv.Value.Item1.Count >= 2 && kv.Value.Item2.Count >= 2)
                          .GroupBy(kv => kv.Key.Item1)
                          .SelectMany(g => g.OrderBy(kv => kv.Key.Item2)
                                            .Select((kv, i) => new KeyValuePair<(string, int), (List<(double, double)>, List<(double, double)>)>(
                                                (g.Key, i), kv.Value)))
                          .ToDictionary(x => x.Key, x => x.Value);
            }
        }

        // --- vẽ hatch ---

        /// <summary>
        /// Xóa các dải tô cũ rồi tô lại từng dải vỉa có đủ đường vách và trụ; khi <paramref name="radiateFromSaved"/> thì dò lại
        /// các vùng dựng theo điểm bấm hoặc theo đường kín nguồn. Dải thiếu đường và vùng không dò lại được báo vào
        /// <paramref name="warnings"/>. Diện tích cộng vào f.Areas rồi lưu cùng khung mặt cắt.
        /// </summary>
        public static Dictionary<string, double> Refresh(Document doc, GeoSectionFrame f,
            bool radiateFromSaved = false, List<string> warnings = null)
        {
            // The lock spans the whole refresh because hatches are erased and created and the
            // frame is saved.
            using (doc.LockDocument())
            {
                var db = doc.Database;
                string fillPrefix = f.SectionTag + "|FILL|";
                string viaPrefix = f.SectionTag + "|VIA|";
                // Old band fills go first so repeated refreshes never stack duplicates; only this
                // section's FILL tags match, so region hatches and other sections stay.
                DrawHelper.Clear(db, t => t.StartsWith(fillPrefix, StringComparison.Ordinal));
                // Only ObjectIds are kept; the curves are reopened later inside the DrawHelper
                // transaction.
                var seams = new Dictionary<(string code, int idx), (ObjectId v, ObjectId h)>();
                using (var tr = db.TransactionManager.StartOpenCloseTransaction())
                {
                    var ms = (BlockTableRecord)tr.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(db), OpenMode.ForRead);
                    foreach (ObjectId id in ms)
                    {
                        var c = tr.GetObject(id, OpenMode.ForRead) as Curve;
                        if (c == null) continue;
                        string t = DrawHelper.TagOf(c);
                        if (t == null || !t.StartsWith(viaPrefix, StringComparison.Ordinal)) continue;
                        var p = t.Substring(viaPrefix.Length).Split('|');
                        if (p.Length < 3 || !int.TryParse(p[1], out int idx)) continue;
                        var key = (p[0], idx);
                        // ObjectId.Null marks a side not yet seen; if it stays Null the band is
                        // warned about below and never filled.
                        var pair = seams.TryGetValue(key, out var x) ? x : (ObjectId.Null, ObjectId.Null);
                        seams[key] = p[2] == "V" ? (id, pair.Item2) : (pair.Item1, id);
                    }
                    tr.Commit();
                }

                // Both dictionaries are rebuilt from scratch on every refresh, so areas of deleted
                // bands or regions do not linger.
                f.Areas = new Dictionary<string, double>();
                f.Crossed = new Dictionary<string, double>();
                // Warnings are ordered by code (case-insensitive) then index so the list reads the
                // same on every run.
                foreach (var kv in seams.Where(kv => kv.Value.v.IsNull || kv.Value.h.IsNull)
                    .OrderBy(kv => kv.Key.code, StringComparer.OrdinalIgnoreCase).ThenBy(kv => kv.Key.idx))
                {
                    // vách/trụ vắng đường → dải không tô, KHÔNG cộng diện tích → báo để vẽ lại
                    if (warnings != null)
                        warnings.Add($"vỉa {kv.Key.code} trên mặt cắt tuyến {f.Line} thiếu đường "
                            + (kv.Value.v.IsNull ? "vách" : "trụ") + " — dải này không tô, không tính diện tích (lấy lại đường đã xóa bằng U / Undo, hoặc vẽ lại mặt cắt bằng ZALDELIA_DC_MATCAT).");
                }
                // All band fills are created in this one DrawHelper transaction and written
                // together by the Commit after the loop.
                using (var dh = new DrawHelper(db, f.SectionTag))
                {
                    foreach (var seam in seams.Where(kv => !kv.Value.v.IsNull && !kv.Value.h.IsNull))
                    {
                        // Each fill carries a per-band FILL tag, which is what the Clear call
                        // finds on the next refresh.
                        dh.Tag = $"{f.SectionTag}|FILL|{seam.Key.code}|{seam.Key.idx}";
                        double a = FillSeam(dh, (Curve)dh.Tr.GetObject(seam.Value.v, OpenMode.ForRead),
                            (Curve)dh.Tr.GetObject(seam.Value.h, OpenMode.ForRead), f, seam.Key.code);
                        // Band areas are summed per code: C1 bands with 120.0 and 35.5 give
                        // Areas["C1"] = 155.5.
                        f.Areas[seam.Key.code] = f.Areas.TryGetValue(seam.Key.code, out var s) ? s + a : a;
                    }
                    dh.Commit();
                }

                // The rock table is needed both for retracing and for naming region areas
                // afterwards.
                var rocks = GeologyService.LoadRocks();
                // Tô LẠI các vùng dựng: theo đường kín nguồn nếu có, còn lại theo điểm bấm (S, Z).
                if (radiateFromSaved)
                {
                    // One set is passed to every retrace call in this pass, so whatever they
                    // record in it carries from one region to the next.
                    var sharedDrawnPaths = new SortedSet<string>(StringComparer.OrdinalIgnoreCase);
                    foreach (var rf in Regions(db, f))
                    {
                        // Fixed regions keep their current hatch and are still counted by
                        // AddRegionAreas.
                        if (rf.Fixed) continue;                 // vùng cố định: không dò lại
                        if (rf.Source.Length > 0)
                        {
                            // vỏ theo đường kín — dò lại theo đường kín
                            var src = ObjectId.Null;
                            // Source holds a hex handle; an unparsable or unknown handle leaves
                            // src as ObjectId.Null, and the exception is swallowed.
                            try { db.TryGetObjectId(new Handle(Convert.ToInt64(rf.Source, 16)), out src); } catch (Exception) { }
                            var spec = rocks.Find(rf.Code);
                            if (spec == null || !FillFromCurve(doc, f, src, spec, rf.Label, sharedDrawnPaths, out _, rf.Id))
                                warnings?.Add($"Vùng {(rf.Label.Length > 0 ? rf.Label : rocks.NameOf(rf.Code))}"
                                    + $" theo đường kín #{rf.Source}: {LastError}; giữ mảng tô cũ.");
                            // A region with a source curve never falls through to the pick-point
                            // retrace, even when its retrace failed.
                            continue;
                        }
                        // The stored (S,Z) pick point is turned back into drawing X,Y at z 0.
                        var (px, py) = f.ToXy(rf.S, rf.Z);
                        var rock = rocks.Find(rf.Code);
                        if (rock == null || !FillRegion(doc, f, new AcGe.Point3d(px, py, 0), rock, rf.Label, sharedDrawnPaths, out _, rf.Id))
                            warnings?.Add($"Vùng {(rf.Label.Length > 0 ? rf.Label : rocks.NameOf(rf.Code))}"
                                + $" (S {rf.S:0.0}, Z {rf.Z:0.00}) không dò lại được — đường bao hở hoặc điểm bấm đã ra ngoài vùng; giữ mảng tô cũ.");
                    }
                }

                // Runs whether or not retrace was asked; region names share f.Areas with seam
                // codes, so a label equal to a seam code adds into that seam's total.
                AddRegionAreas(db, f, rocks);
                // Saving the frame here stores the fresh Areas, Codes and Crossed with the
                // section.
                SaveFrame(db, f);   // lưu diện tích cùng khung mặt cắt
                return f.Areas;
            }
        }

        /// <summary>Các vùng dựng trên mặt cắt: hatch thẻ NT — vị trí, loại vỏ, đường kín nguồn, có bị gãy vách/trụ không.
        /// Diện tích lấy theo hatch thật (÷ K); không đọc được thì dùng giá trị ghi trong thẻ.</summary>
        public static List<RegionFill> Regions(Database db, GeoSectionFrame f)
        {
            var list = new List<RegionFill>();
            // Region hatches are the ones whose tag starts with the section tag followed by
            // RegionMark.
            string mark = f.SectionTag + RegionMark;
            var inv = CultureInfo.InvariantCulture;
            using (var tr = db.TransactionManager.StartOpenCloseTransaction())
            {
                var ms = (BlockTableRecord)tr.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(db), OpenMode.ForRead);
                foreach (ObjectId id in ms)
                {
                    var ht = tr.GetObject(id, OpenMode.ForRead) as Hatch;
                    if (ht == null) continue;
                    string t = DrawHelper.TagOf(ht);
                    if (t == null || !t.StartsWith(mark, StringComparison.Ordinal)) continue;
                    var p = t.Substring(mark.Length).Split('|');     // code|label|S|Z[|area[|H:nguồn|A|C]]
                    if (p.Length < 4 || !int.TryParse(p[0], out int code)) continue;
                    // The area stored in the tag is read with invariant culture; a missing or
                    // unreadable value gives 0.
                    double area = p.Length > 4 && double.TryParse(p[4], NumberStyles.Float, inv, out var a) ? a : 0;
                    // The real hatch area divided by K wins when it differs by more than 0.001:
                    // with K 4, tag 12.5 and hatch 60 the area becomes 15; with hatch 50 the tag
                    // value stays.
                    try { if (ht.Area > 0 && Math.Abs(ht.Area / f.K - area) > 1e-3) area = ht.Area / f.K; }   // nguồn THẬT — nhận cả lúc vừa tô xong
                    catch (AcRx.Exception) { }
                    // A sixth field starting with "H:" carries the source curve handle; otherwise
                    // Source is empty and the region is retraced by its pick point.
                    string src = p.Length > 5 && p[5].StartsWith("H:", StringComparison.Ordinal) ? p[5].Substring(2) : "";
                    // Crossed is set only when the sixth field is exactly "A" or "C".
                    bool cross = p.Length > 5 && (p[5] == "A" || p[5] == "C");
                    // S and Z are parsed with invariant culture; an empty label makes callers fall
                    // back to the rock name.
                    list.Add(new RegionFill(id, code, p[1], double.Parse(p[2], inv),
                        double.Parse(p[3], inv), area, src, cross));
                }
                tr.Commit();
                return list;
            }
        }

        /// <summary>Cộng diện tích từng vùng (đọc lại từ các hatch) vào f.Areas — dùng chung cho cả vẽ mới và bảo toàn.</summary>
        static void AddRegionAreas(Database db, GeoSectionFrame f, RockTable rocks)
        {
            // Codes is rebuilt each time and maps each area name to its rock code; two regions
            // with the same name sum their areas and the later code wins.
            f.Codes = new Dictionary<string, int>();
            foreach (var rf in Regions(db, f))
            {
                var name = rf.Label.Length > 0 ? rf.Label : rocks.NameOf(rf.Code);
                // Adds onto f.Areas rather than resetting it, so it must run after the band areas
                // have been filled in.
                f.Areas[name] = f.Areas.TryGetValue(name, out var s) ? s + rf.Area : rf.Area;
                f.Codes[name] = rf.Code;
            }
        }

        /// <summary>Đường tô được: đã đóng (từ polyline đóng kín) hoặc đầu-cuối trùng.</summary>
        public static bool IsClosed(Curve c)
        {
            // Endpoints closer than 1e-6 drawing units also count as closed; an AutoCAD error on
            // either property gives false.
            try { return c.Closed || c.StartPoint.DistanceTo(c.EndPoint) < 1e-6; }
            catch (AcRx.Exception) { return false; }
        }

        /// <summary>LWPOLYLINE phẳng giữ nguyên (giữ arc) nhưng đưa Z về 0 cho khớp mặt cắt; còn lại thì chiếu lên z=0.</summary>
        static Curve Flatten(Curve c)
        {
            try
            {
                // A polyline whose normal lies along Z is cloned so its arcs and bulges survive,
                // and only its elevation is set to 0.
                if (c is Polyline pl && pl.Normal.IsParallelTo(AcGe.Vector3d.ZAxis))
                {
                    var flat = (Polyline)pl.Clone();
                    flat.Elevation = 0;
                    // An open polyline whose last vertex repeats the first is closed instead: five
                    // vertices with vertex 4 equal to vertex 0 become four vertices with Closed
                    // set.
                    if (!flat.Closed && flat.NumberOfVertices > 2 &&
                        flat.GetPoint2dAt(0).GetDistanceTo(flat.GetPoint2dAt(flat.NumberOfVertices - 1)) < 1e-6)
                    { flat.RemoveVertexAt(flat.NumberOfVertices - 1); flat.Closed = true; }
                    return flat;
                }
                // Lines are rebuilt with both ends at z 0.
                if (c is Line ln) return new Line(new AcGe.Point3d(ln.StartPoint.X, ln.StartPoint.Y, 0),
                    new AcGe.Point3d(ln.EndPoint.X, ln.EndPoint.Y, 0));
                // Any other curve is projected along Z onto the XY plane; every branch returns a
                // new object that is not in the database, and any AutoCAD error returns null.
                return c.GetProjectedCurve(new AcGe.Plane(AcGe.Point3d.Origin, AcGe.Vector3d.ZAxis), AcGe.Vector3d.ZAxis);
            }
            catch (AcRx.Exception) { return null; }
        }

        /// <summary>
        /// The absolute value makes the result independent of curve direction; a curve whose Area
        /// cannot be read gives 0.
        /// </summary>
        static double CurveArea(Curve c)
        { try { return Math.Abs(c.Area); } catch (AcRx.Exception) { return 0; } }
    }
}
