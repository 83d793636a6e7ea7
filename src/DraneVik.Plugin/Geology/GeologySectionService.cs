// =====================================================================
// GeologySectionService.cs
// Vẽ mặt cắt địa chất dưới dạng CẮT NGANG ĐỊA TẦNG.
// =====================================================================
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Windows.Forms;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using DraneVik.Plugin.Core;
using DraneVik.Plugin.Features.Geology.Exploration;
using DraneVik.Plugin.Features.Geology.Logic;
using DraneVik.Plugin.Features.OpenPit;
using DraneVik.Plugin.Features.OpenPit.Logic;
using DraneVik.Plugin.Features.Survey;
using DraneVik.Plugin.Features.Survey.Logic;
using Polyline = Autodesk.AutoCAD.DatabaseServices.Polyline;

namespace DraneVik.Plugin.Features.Geology
{
    public static partial class GeologySectionService
    {
        // ---- Vẽ -------------------------------------------------------
        public const string Tag = "DCMC|"; const string RegionMark = "|NT|"; const string TempLayer = "ZALDELIA-TAM-DO-BIEN";
        public const string HoleLayer = "DC-MC_LO_KHOAN";
        public const string RockLayer = "DC-MC_NHAM_THACH";
        public const string SeamLayer = "DC-MC_VIA";
        public const string NoteLayer = "DC-MC_GHI_CHU";
        public const string GroundLayer = "DC-MC_DIA_HINH";
        public const string GridLayer = "MC-LUOI";
        public const string DriftLayer = "DC-MC_CONG_TRINH_LO";
        const string StyleKey = "ZALDELIA_DIACHAT_MC";
        const string FrameDict = "ZALDELIA_DIACHAT_MCF";
        const string PlaceDict = "ZALDELIA_DIACHAT_DIEMDAT";
        const string AutoMark = "|A", CopyMark = "|C";
        public const string PlannedLayer = "DC-LO_KHOAN_PHUONG_AN";
        public const string FaultLayer = "DC-MC_DUT_GAY";

        internal static HashSet<ObjectId> TraceOnly;

        public static GeoSectionStyle LoadStyle(Database db)
        { return DwgJsonStore.List<GeoSectionStyle>(db, StyleKey).FirstOrDefault() ?? new GeoSectionStyle(); }
        public static void SaveStyle(Database db, GeoSectionStyle s) { DwgJsonStore.Save(db, StyleKey, "last", s); }

        public static List<GeoSectionFrame> Frames(Database db) { return DwgJsonStore.List<GeoSectionFrame>(db, FrameDict); }
        public static GeoSectionFrame Frame(Database db, string set, string line)
        { return Frames(db).FirstOrDefault(f => f.Set == set && f.Line == line); }
        public static void SaveFrame(Database db, GeoSectionFrame f) { DwgJsonStore.Save(db, FrameDict, f.Set + "|" + f.Line, f); }
        public static void DeleteFrame(Database db, GeoSectionFrame f) { DwgJsonStore.Delete(db, FrameDict, f.Set + "|" + f.Line); }

        /// <summary>Khung mặt cắt chứa một điểm (nhỏ nhất nếu trùng), null nếu không có.</summary>
        public static GeoSectionFrame FrameAt(Database db, double x, double y)
        { return Frames(db).Where(f => f.Contains(x, y)).OrderBy(f => f.Length * (f.Top - f.Bottom) * f.K).FirstOrDefault(); }

        /// <summary>true: cập nhật LẠI tại chỗ (đúng toạ độ cũ, đúng hệ số đang dùng);
        /// false: lấy chỗ trống bên cạnh.</summary>
        public static bool RedrawsInPlace(Database db, SectionSet set, SectionLine line, GeoSectionStyle s)
        {
            GeoSectionFrame old = Frame(db, set.Name, line.Name);
            return old != null && !old.External && System.Math.Abs(old.K - System.Math.Max(s.Vertical, 0.1)) <= 1e-9;
        }

        /// <summary>Chỗ trống bên cạnh những mặt cắt hiện có — vẽ lại KHÔNG chồng lên mặt cắt cũ.</summary>
        public static Point3d? BesideExisting(Database db, SectionSet set)
        {
            // Only this set's non-external frames count. A null result means nothing exists yet to
            // sit beside.
            var fs = Frames(db).Where(f => f.Set == set.Name && !f.External).ToList();
            if (fs.Count == 0) return null;
            double h = set.TextHeight, gap = h * 5, band = h * 6;
            // The right edge and the top are maximised separately, so the point lies to the right
            // of and above every frame, even when these come from different frames.
            double x = fs.Max(f => f.Ox + f.Length), y = fs.Max(f => f.Oy + (f.Top - f.Bottom) * f.K);
            // With TextHeight 2, gap is 10, band is 12 and h * 12 is 24. The point is therefore 34
            // right of the rightmost edge and 12 above the highest top.
            return new Point3d(x + gap + h * 12, y + band, 0);
        }
        public static Point3d? LastPlace(Database db, string key)
        {
            // The first stored record with a matching key wins. The result is null when the key
            // was never saved.
            var r = DwgJsonStore.List<PlaceRec>(db, PlaceDict).FirstOrDefault(x => x.Key == key);
            return r == null ? (Point3d?)null : new Point3d(r.X, r.Y, 0);
        }
        /// <summary>
        /// Only X and Y are stored, so a place read back by LastPlace always has Z = 0.
        /// </summary>
        public static void SavePlace(Database db, string key, Point3d p) { DwgJsonStore.Save(db, PlaceDict, key, new PlaceRec { Key = key, X = p.X, Y = p.Y }); }

        /// <summary>
        /// Each line is drawn into its own grid cell. Its seam outlines, drifts, faults and fills
        /// are drawn and committed, the previous entities for that line are erased, and its frame
        /// is saved. A report is returned for each drawn line, along with warnings collected across
        /// all lines.
        /// </summary>
        public static (List<GeoSectionReport> Done, List<string> Warnings) Draw(
            Document doc, SectionSet set, IReadOnlyList<SectionLine> lines, GeoProject p, RockTable rocks, GeoSectionStyle s, Point3d origin, TinModel ground = null)
        {
            var done = new List<GeoSectionReport>();
            var warn = new List<string>();
            var missingFill = new SortedSet<string>(System.StringComparer.OrdinalIgnoreCase);
            double H = set.TextHeight;
            // ox and oy give the current cell's corner, and rowH is the tallest Top seen in the
            // current row.
            double ox = origin.X, oy = origin.Y, rowH = 0;
            int col = 0;

            // The document lock is held for the whole batch, including the frame saves and
            // erasures.
            using (doc.LockDocument())
            {
                var drifts = s.Drifts ? SurveyStore.ListDrifts(doc.Database) : new List<Survey.Logic.Drift>();
                // Lines are processed in Station order, so the grid fills left to right and then
                // downward by station.
                foreach (SectionLine line in lines.OrderBy(l => l.Station))
                {
                    List<(double E, double N)> xy = line.Xy();
                    // A line with fewer than two points is skipped and takes no grid cell.
                    if (xy.Count < 2) continue;
                    string tag = Tag + set.Name + "|" + line.Name;
                    GeoSectionFrame old = Frame(doc.Database, set.Name, line.Name);
                    bool reset = s.ResetSeams;
                    Dictionary<(string Seam, int No), (List<(double S, double Z)> Roof, List<(double S, double Z)> Floor)> prev =
                        reset ? new Dictionary<(string, int), (List<(double, double)>, List<(double, double)>)>() : ReadSeams(doc.Database, old);
                    // This collects the previous entities of this line. The exact tag and any
                    // sub-tag are included, except region entities, which are included only when
                    // they end with AutoMark. Hand-drawn regions therefore stay in the drawing.
                    List<ObjectId> old1 = DrawHelper.Collect(doc.Database, t => t == tag || (t.StartsWith(tag + "|", System.StringComparison.Ordinal) && (!t.StartsWith(tag + RegionMark, System.StringComparison.Ordinal) || t.EndsWith(AutoMark, System.StringComparison.Ordinal))));

                    ExplorationOnSection expl = s.Exploration ? ExplorationService.ForSection(p, rocks, xy, s.MaxOffset) : null;
                    // Planned holes are kept only when PlannedHoles is set. Exploration pits are
                    // added, and everything is sorted by collar position along the line.
                    List<SectionHole> hs = GeoSection.Holes(p, rocks, xy, s.MaxOffset).Where(x => s.PlannedHoles || x.Hole.Real)
                        .Concat(expl?.Pits ?? new List<SectionHole>()).OrderBy(x => x.Collar.S).ToList();
                    // Faults that do not cross the line are dropped. Their crossing pieces are
                    // flattened into cuts, which are used both for building bands and for
                    // auto-filling.
                    // The faults are traced over the depth the holes reach, with a margin.
                    double zLo = hs.Count > 0 ? hs.Min(h => h.Bottom.Z) - 100 : -1000, zHi = hs.Count > 0 ? hs.Max(h => h.Collar.Z) + 100 : 1000;
                    var faults = s.Faults ? p.Faults.Select(fl => (F: fl, Parts: FaultGeometry.OnSection(fl, xy, zLo, zHi))).Where(x => x.Parts.Count > 0).ToList() : new List<(GeoFault F, List<List<(double, double)>> Parts)>();
                    List<IReadOnlyList<(double, double)>> cuts = faults.SelectMany(x => x.Parts).Select(l => (IReadOnlyList<(double, double)>)l).ToList();
                    List<SeamBand> bands = GeoSection.Bands(hs, cuts);
                    int drawn = 0;
                    // drawnSet holds the indexes of bands that will be drawn. instanceNo counts
                    // how many times each seam has appeared so far, and used records which stored
                    // outlines were applied.
                    var drawnSet = new HashSet<int>(); var instanceNo = new Dictionary<string, int>(System.StringComparer.Ordinal);
                    var used = new HashSet<(string, int)>();
                    for (int b = 0; b < bands.Count; b++)   // vẽ lại tại chỗ: nhân công hiệu chỉnh không mất
                    {
                        string sc = SafeName(bands[b].Seam);
                        // For example, if seam V1 occurs twice, its bands get keys (V1,0) and
                        // (V1,1). A stored (V1,1) outline therefore replaces only the second V1
                        // band.
                        int occ = instanceNo.TryGetValue(sc, out int cx) ? cx : 0; instanceNo[sc] = occ + 1;
                        if (prev.TryGetValue((sc, occ), out var pv))
                        { bands[b] = bands[b] with { Roof = pv.Roof, Floor = pv.Floor }; drawn++; drawnSet.Add(b); used.Add((sc, occ)); }
                        else if (s.AutoSeams) drawnSet.Add(b);

                    }
                    // Stored outlines that matched no band from the holes are still drawn as extra
                    // bands, with an empty list, so hand-edited seams are kept.
                    foreach (var kv in prev.Where(kv => !used.Contains(kv.Key)))
                    { bands.Add(new SeamBand(kv.Key.Seam, kv.Value.Roof, kv.Value.Floor, new List<string>())); drawnSet.Add(bands.Count - 1); drawn++; }
                    var drifted = new List<(string Name, double S, double H, double W)>();
                    foreach (Survey.Logic.Drift d in drifts)
                    {
                        // A drift is traced from its start point through its faces in order.
                        var pts = new List<(double E, double N, double? H)> { (d.StartE, d.StartN, d.StartH) };
                        pts.AddRange(d.Faces.Select(f => (f.E, f.N, f.H)));
                        foreach (var c in GeoSection.Crossings(xy, pts))
                            if (c.Item2 is double dz)
                            {
                                drifted.Add((d.Name, c.Item1, dz, d.Width));
                                // When the drift's seam cannot be resolved to a name, no band is
                                // fitted.
                                string tsn = p.Canon(d.Seam);
                                // Every drawn band whose seam matches, ignoring case, is passed to
                                // FitToDrift. This includes bands restored from stored outlines.
                                foreach (int k in drawnSet)
                                    if (tsn.Length > 0 && string.Equals(bands[k].Seam, tsn, System.StringComparison.OrdinalIgnoreCase))
                                        GeoSection.FitToDrift(bands[k].Roof, bands[k].Floor, c.Item1, dz, GeoSection.DriftHeight(s.DriftHeight, d.Width));
                            }
                    }
                    double lineLen = GeoSection.Length(xy);
                    // A ground profile is sampled only when a terrain model is supplied.
                    Profile ps = ground != null ? ProfileSampler.Sample(ground, xy) : null;
                    GeoSectionFrame keepK = old != null && !old.External ? old : null;
                    // A stored frame is passed on only when its K still matches. Otherwise the
                    // user is warned that old fills and traced lines no longer line up, and the
                    // section is drawn without it.
                    if (keepK != null && System.Math.Abs(keepK.K - System.Math.Max(s.Vertical, 0.1)) > 1e-9)
                    { warn.Add(string.Format("Tuyến {0}: hệ số phóng đứng đổi ×{1:0.##} → ×{2:0.##} — vùng tô nham thạch / đường tự vẽ cũ không còn khớp, ", line.Name, keepK.K, System.Math.Max(s.Vertical, 0.1)) + "chạy ZALDELIA_DC_CAPNHATMC (dò lại) hoặc vẽ lại các vùng đó."); keepK = null; }
                    double W, Top;
                    GeoSectionFrame frame;
                    // All entities for this line are created under the line's tag, so the next
                    // redraw can collect them.
                    using (var draw = new DrawHelper(doc.Database, tag))
                    {
                        (W, Top, frame) = DrawOne(draw, set, line.Name, lineLen, hs, bands, drawnSet, drifted,
                            ps, p, rocks, s, ox, oy, H, missingFill, keepK, expl?.Levels);
                        // Exploration, faults and automatic rock fills are drawn into the same
                        // frame after the main section. AutoFill is told which seams are drawn.
                        if (expl != null) ExplorationService.DrawOnSection(draw, frame, expl, rocks, set.Scale, s.ColumnWidth, H, missingFill);
                        DrawFaults(draw, frame, faults.Select(x => x.F), xy, H);
                        if (s.AutoRocks) AutoFill(draw, frame, hs, p, rocks, set.Scale, s.ColumnWidth,
                            cuts, missingFill, new HashSet<string>(drawnSet.Select(k => bands[k].Seam), System.StringComparer.OrdinalIgnoreCase));
                        // The frame is given its set, line, station and scale before the commit,
                        // and before the frame is stored.
                        draw.Tag = tag; frame.Set = set.Name; frame.Line = line.Name; frame.Station = line.Station; frame.Scale = set.Scale; draw.Commit();
                    }
                    // Old entities are erased only after the new ones have been committed.
                    DrawHelper.Erase(doc.Database, old1);

                    // Region areas are added to the frame before it is saved, so the report below
                    // can read frame.Areas.
                    AddRegionAreas(doc.Database, frame, rocks);
                    SaveFrame(doc.Database, frame);
                    // The report lists only the drawn bands. Drifts are given as name, position
                    // along the line and floor elevation.
                    done.Add(new GeoSectionReport(line.Name, lineLen, hs, bands.Where((b, k) => drawnSet.Contains(k)).ToList(),
                        drifted.Select(x => string.Format("{0} (S {1:0.0}, nền {2:0.00})", x.Name, x.S, x.H)).ToList(), frame.Areas, drawn));

                    rowH = System.Math.Max(rowH, Top);
                    // The column count is at least 1. For example, with H = 2 and Columns = 2, the
                    // second section starts W + 24 to the right. The third returns to origin.X and
                    // moves down by the tallest Top in that row plus 16.
                    if (++col >= System.Math.Max(1, s.Columns)) { col = 0; ox = origin.X; oy -= rowH + H * 8; rowH = 0; }
                    else ox += W + H * 12;
                }
                // The set removes duplicates regardless of case, giving one warning per pattern.
                // The warning names the substitute pattern when Fallback has one, and otherwise
                // says the layer was left as an outline only.
                warn.AddRange(missingFill.Select(x => Fallback.TryGetValue(x, out var a)
                    ? "Máy chưa có mẫu tô " + x + " của phòng (tệp " + x + ".pat) — đã dùng mẫu AutoCAD " + a.Item1 + " thay."
                    : "Không có mẫu tô " + x + " (không có tệp " + x + ".pat, cũng không phải mẫu AutoCAD) — lớp đó chỉ có khung, sửa tên mẫu trong bảng mã đá."));
                return (done, warn);
            }
        }
    }
}
