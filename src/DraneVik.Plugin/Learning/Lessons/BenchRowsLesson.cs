/*
 * Reads the lesson's drawing state fresh on every call and derives pass flags, summaries and
 * verification lines from that one snapshot. The snapshot holds the terrain surface, the base
 * curve on layer DEMO-TK2-MEP, the row lines tagged to that curve and the latest bench run with
 * its plan surface. Check, Help, Summary and Verify all begin with Read, so nothing is cached
 * between calls. Help acts on the snapshot under a document lock, and each step throws a
 * UserException when an earlier step's output is missing, so steps must be done in order.
 * DrawExtras writes the demo base polyline and two notes into model space.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DraneVik.Plugin.Core;
using DraneVik.Plugin.Features.Learning.Logic;
using DraneVik.Plugin.Features.OpenPit;
using DraneVik.Plugin.Features.OpenPit.Logic;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;

namespace DraneVik.Plugin.Features.Learning.Lessons;

public sealed class BenchRowsLesson : ILessonRuntime, ILessonDemo, ILessonVerify
{
    public LessonDef Lesson => BenchRowsLessonDef.Lesson;

    /// <summary>
    /// Name of the section set that CreateSet deletes and recreates, so repeated help for "matcat"
    /// leaves only one set with this name.
    /// </summary>
    private const string SetName = "MC bờ công tác";

    /// <summary>
    /// Snapshot built by Read; when the layer has no curve, Base stays ObjectId.Null and BaseHandle
    /// stays empty.
    /// </summary>
    private sealed class State
    {
        public SurfaceDefinition Terrain;
        public BenchRunRecord Run;
        public SurfaceDefinition Plan;
        public List<SurfaceDefinition> Defs = new();
        public ObjectId Base = ObjectId.Null;
        public string BaseHandle = "";
        public List<(ObjectId Id, bool Drawn)> Rows = new();
    }

    /// <summary>
    /// Order matters: rows are found by the base handles, then the handles of non-drawn rows are
    /// added to those base handles and passed with 3 and the layer name to RunWith. Plan is the
    /// definition whose name equals the run's EffectiveSurfaceName, and it is null when there is no
    /// run or no such name, so a non-null Plan implies a non-null Run.
    /// </summary>
    private static State Read(Database db)
    {
        var s = new State { Defs = SurfaceStore.List(db) };
        s.Terrain = BenchLessonKit.Terrain(s.Defs, "DEMO-TK2-MEP");
        var cong = BenchLessonKit.CurvesOnLayer(db, "DEMO-TK2-MEP");
        // Case-insensitive so tag suffixes match the handles regardless of letter case.
        var baseHandles = new HashSet<string>(cong.Select(b => b.Handle), StringComparer.OrdinalIgnoreCase);
        if (cong.Count > 0)
        {
            // Only the first curve on the layer becomes the base; the others still contribute
            // handles for row matching.
            s.Base = cong[0].Id;
            s.BaseHandle = cong[0].Handle;
        }
        s.Rows = RowLines(db, baseHandles);
        var edited = new HashSet<string>(baseHandles, StringComparer.OrdinalIgnoreCase);
        foreach (var (id, drawn) in s.Rows)
            if (!drawn)
                edited.Add(id.Handle.ToString());
        s.Run = BenchLessonKit.RunWith(db, s.Defs, edited, 3, "DEMO-TK2-MEP");
        s.Plan = s.Run == null ? null : s.Defs.FirstOrDefault(d => d.Name == s.Run.Options.EffectiveSurfaceName);
        return s;
    }

    // Đường rải tầng gắn TK_RAITANG|<handle gốc>; Drawn = nằm trên layer chân tầng (CHAN).
    private static List<(ObjectId Id, bool Drawn)> RowLines(Database db, HashSet<string> bases)
    {
        var result = new List<(ObjectId, bool)>();
        // With no base handles no tag can match, so the drawing is not scanned.
        if (bases.Count == 0) return result;
        // A tag is the prefix followed by a handle; the suffix must be one of the base handles, so
        // rows tagged to any curve on the layer count.
        var ids = DrawHelper.Collect(db, t => t.StartsWith("TK_RAITANG|", StringComparison.Ordinal)
                                              && bases.Contains(t.Substring("TK_RAITANG|".Length)));
        using (var tr = db.TransactionManager.StartOpenCloseTransaction())
        {
            foreach (var id in ids)
                if (tr.GetObject(id, OpenMode.ForRead) is Entity e)
                    result.Add((id, e.Layer.IndexOf("CHAN", StringComparison.OrdinalIgnoreCase) >= 0));
            tr.Commit();
        }
        return result;
    }

    /// <summary>
    /// "raitang" needs at least three drawn and two non-drawn rows, so extra lines still pass; the
    /// later keys only read s.Run and s.Plan after `rows` is true, thanks to short-circuiting.
    /// </summary>
    public Dictionary<string, bool> Check(Document doc)
    {
        var db = doc.Database;
        var s = Read(db);
        // True only when both the run and its plan surface exist; every later step depends on it,
        // so none can pass before "botang".
        var rows = s.Run != null && s.Plan != null;
        return new Dictionary<string, bool>
        {
            ["bemat"] = s.Terrain != null,
            ["raitang"] = s.Rows.Count(r => r.Drawn) >= 3 && s.Rows.Count(r => !r.Drawn) >= 2,
            ["botang"] = rows,
            ["capnhat"] = rows && Edited(db, s) && BenchLessonKit.Consistent(db, s.Run),
            ["matcat"] = rows && s.Terrain != null && CrossSet(db, s) != null,
            ["khoiluong"] = rows && BenchLessonKit.HasTable(db, s.Run.Options.Terrain, s.Plan.Name)
        };
    }

    /// <summary>
    /// Returns on the first sign of a manual change: a run source with Self or Other set, an output
    /// piece flagged Edited, a moved base, or any row that strays. In Help, a false result makes
    /// "capnhat" move a vertex itself.
    /// </summary>
    private static bool Edited(Database db, State s)
    {
        if (s.Run == null) return false;
        if (s.Run.Sources.Any(x => x.Self != null || x.Other != null)) return true;
        if (BenchLessonKit.OutputPieces(db, s.Run.Period).Any(p => p.Piece.Edited)) return true;
        if (!s.Base.IsNull && BaseMoved(db, s.Base)) return true;     // bờ công tác bị dời
        foreach (var (id, drawn) in s.Rows)
            if (RowEdited(db, id)) return true;
        return false;
    }

    /// <summary>
    /// Compares vertex by vertex with a 0.05 tolerance on each axis; a different vertex count alone
    /// counts as moved, even if the shape is the same.
    /// </summary>
    private static bool BaseMoved(Database db, ObjectId id)
    {
        var pts = BenchLessonKit.Vertices(db, id);
        var truth = BenchRowsLessonDef.BaseLine;
        if (pts.Count != truth.Count) return true;
        for (var i = 0; i < pts.Count; i++)
            if (Math.Abs(pts[i].X - truth[i].X) > 0.05 || Math.Abs(pts[i].Y - truth[i].Y) > 0.05
                || Math.Abs(pts[i].Z - truth[i].Z) > 0.05) return true;
        return false;
    }

    /// <summary>
    /// A row counts as hand-edited when its depth below the base or its distance from the base is
    /// not uniform. Any depth more than 0.05 from the median flags it. The distance band is
    /// asymmetric, from 1 below to 2 above the median: distances 20, 20, 23 give median 20, and 23
    /// &gt; 22 flags the row. A row with fewer than two vertices never counts.
    /// </summary>
    private static bool RowEdited(Database db, ObjectId id)
    {
        var pts = BenchLessonKit.Vertices(db, id);
        if (pts.Count < 2) return false;
        var bases = BenchRowsLessonDef.BaseXy;
        var dz = pts.Select(p => p.Z - BenchRowsLessonDef.BaseZAt(p.X, p.Y)).ToList();    // độ sâu rải
        var dd = pts.Select(p => BenchRows.MinDistance(bases, closed: false, new[] { (p.X, p.Y) }, pieceClosed: false)).ToList(); // khoảng cách tới đường gốc
        var mz = Median(dz);
        var md = Median(dd);
        return dz.Any(z => Math.Abs(z - mz) > 0.05) || dd.Any(d => d < md - 1 || d > md + 2);
    }

    /// <summary>
    /// Sorts a copy; an even count averages the middle two, e.g. {4, 1, 3, 2} sorts to 1, 2, 3, 4
    /// and gives (2 + 3) / 2 = 2.5.
    /// </summary>
    private static double Median(List<double> v)
    {
        var s = v.OrderBy(x => x).ToList();
        return s.Count % 2 == 1 ? s[s.Count / 2] : (s[s.Count / 2 - 1] + s[s.Count / 2]) / 2;
    }

    // Hệ mặt cắt có ≥ 3 tuyến cắt đường gốc (drawn: đã vẽ mặt cắt cho cả hai bề mặt).
    private static SectionSet CrossSet(Database db, State s, bool drawn = true)
    {
        // Because Read sets Plan only when Run exists, s.Run is non-null past this check.
        if (s.Terrain == null || s.Plan == null) return null;
        var bases = BenchRowsLessonDef.BaseXy;
        foreach (var set in SectionService.ListRaw(db))
        {
            // With drawn, a set is skipped unless it has drawn sections for both the run's terrain
            // name and the plan name.
            if (drawn && (!set.DrawnSurfaces().Contains(s.Run.Options.Terrain)
                          || !set.DrawnSurfaces().Contains(s.Plan.Name)))
                continue;
            // Counts lines whose XY path crosses the base; with drawn, only lines that have a
            // Frame count. The first set in ListRaw order with at least three such lines is
            // returned.
            if (set.Lines.Count(l => (!drawn || l.Frame != null)
                && BenchLessonKit.Crosses(l.Points.Select(p => (p[0], p[1])).ToList(), bases)) >= 3)
                return set;
        }
        return null;
    }

    /// <summary>
    /// Moves the layers relevant to a step to the top of the draw order; other steps change
    /// nothing.
    /// </summary>
    public void Entered(Document doc, LessonStep step)
    {
        switch (step.Key)
        {
            case "raitang":
            case "botang":
            case "matcat":
                BenchLessonKit.MoveToTop(doc, l => l.Equals("DEMO-TK2-MEP", StringComparison.OrdinalIgnoreCase)
                                                || l.StartsWith("TK-MEP_TANG", StringComparison.OrdinalIgnoreCase));
                break;
            case "capnhat":
                BenchLessonKit.MoveToTop(doc, l => l.StartsWith("KH-MEP_TANG", StringComparison.OrdinalIgnoreCase));
                break;
        }
    }

    /// <summary>
    /// Holds the document lock for the whole step because every case writes. The snapshot is read
    /// once before acting, so each case sees the state as it was before the step.
    /// </summary>
    public void Help(Document doc, LessonStep step)
    {
        var db = doc.Database;
        using var _lock = doc.LockDocument();
        var s = Read(db);
        switch (step.Key)
        {
            case "bemat":
                BenchLessonKit.BuildTerrain(doc, "DEMO-TK2-MEP");
                break;
            case "raitang":
            {
                if (s.Base.IsNull) throw new UserException("Không thấy đường bờ công tác trên layer DEMO-TK2-MEP — tạo lại tệp demo của bài.");
                var b = BenchRowsCommands.ReadBase(db, s.Base) ?? throw new UserException("Đường bờ công tác không đọc được.");
                // The side is taken from the lesson's base XY and PitSide, not from the curve as
                // drawn.
                var toe = BenchEdge.SideOf(b.Line.Xy, false, BenchRowsLessonDef.PitSide);

                // Rows are laid from the base's own Z as a crest, using RowsOptions and period
                // "2027".
                BenchRowsCommands.Execute(doc, b.Line, BenchEdgeKind.Crest, b.Z, toe, RowsOptions(), "2027");
                break;
            }
            case "botang":
            {
                var earth = s.Terrain ?? throw new UserException("Chưa có bề mặt hiện trạng — làm bước 1 trước.");
                if (s.Base.IsNull || s.Rows.Count(r => !r.Drawn) < 2)
                    throw new UserException("Chưa rải tầng — làm bước 2 trước.");
                // Đường gốc cùng các mép tầng đã rải làm nguồn cho Bờ tầng KH.
                var ids = new List<ObjectId> { s.Base };
                // The base comes first, then the non-drawn rows in the order Read found them.
                ids.AddRange(s.Rows.Where(r => !r.Drawn).Select(r => r.Id));
                var lines = BenchEdgeCommands.ReadLines(db, ids);
                var side = BenchEdge.SideOf(BenchRowsLessonDef.BaseXy, false, BenchRowsLessonDef.PitSide);
                var options = new BenchEdgeOptions
                {
                    Terrain = earth.Name,
                    Mode = ComposeMode.Cut,
                    Side = BenchSide.Auto,
                    Kind = BenchEdgeKind.Crest,
                    Period = "2027",
                    ExtendToTerrain = true,
                    Taluy = true,
                    Labels = true
                };
                // The toe side passed to Preset comes from the side computed just above.
                BenchRowsCommands.Preset(options, RowsOptions(), "2027", BenchRows.ToeSide(false, side));
                var taluy = new TaluyOptions();
                BenchEdgeCommands.Execute(doc, lines, options, taluy);
                BenchEdgeCommands.SaveRun(doc, options, taluy, lines, null);
                break;
            }
            case "capnhat":
            {
                var run = s.Run ?? throw new UserException("Chưa có Bờ tầng KH — làm bước 3 trước.");
                if (!Edited(db, s)) MoveCrestVertex(db, run, s.BaseHandle);   // chưa sửa tay thì tự dời một đỉnh mép tầng
                // Update runs whether the edit was manual or made by MoveCrestVertex.
                BenchEdgeCommands.Update(doc, run);
                break;
            }
            case "matcat":
            {
                // One message covers a missing plan, run or terrain.
                var plan = s.Plan == null || s.Run == null || s.Terrain == null
                    ? throw new UserException("Chưa có bề mặt kế hoạch — làm bước 3 trước.") : s.Plan;
                // An existing set with three crossing lines is reused even if its sections are not
                // yet drawn; a new one is created only when none qualifies.
                var set = CrossSet(db, s, drawn: false) ?? CreateSet(doc, s);
                BenchLessonKit.DrawSections(doc, set, s.Run.Options.Terrain, plan.Name);
                break;
            }
            case "khoiluong":
            {
                var run = s.Run ?? throw new UserException("Chưa có bề mặt kế hoạch — làm bước 3 trước.");
                var plan = s.Plan ?? throw new UserException("Chưa có bề mặt kế hoạch — làm bước 3 trước.");
                // An empty set name is passed when no drawn set qualifies.
                BenchLessonKit.InsertVolume(doc, run.Options.Terrain, plan.Name, CrossSet(db, s)?.Name ?? "");
                break;
            }
            default:
                throw new UserException("Bước \"" + step.Title + "\" chưa có làm giúp.");
        }

    }
    /// <summary>
    /// A fresh instance on each call; Height 10 with Count 3 gives the −10/−20/−30 levels that
    /// Summary quotes.
    /// </summary>
    private static BenchRowsOptions RowsOptions() => new()
    {
        Height = 10, FaceAngle = 65, Berm = 20, Count = 3, Up = false,
        Kind = BenchEdgeKind.Crest
    };

    // Dời một đỉnh mép tầng KH máy vẽ 8 m theo X, như một lần sửa tay.
    private static void MoveCrestVertex(Database db, BenchRunRecord run, string baseHandle)
    {
        // Prefers the single crest piece tied to the base handle. If there is not exactly one, it
        // takes the first key that owns exactly one piece, so split pieces are never moved.
        var pieces = BenchLessonKit.OutputPieces(db, run.Period).Where(p => p.Role == BenchOutputRole.Crest).ToList();
        var rows = pieces.Where(p => p.Item2.Equals(baseHandle, StringComparison.OrdinalIgnoreCase)).ToList();
        if (rows.Count != 1)
            rows = pieces.GroupBy(p => p.Item2).Where(g => g.Count() == 1)
                .Select(g => g.First()).Take(1).ToList();
        if (rows.Count == 0)
            throw new UserException("Không thấy đường mép tầng máy vẽ ra (KH-MEP_TANG) nguyên một mảnh để sửa.");
        using var tr = db.TransactionManager.StartTransaction();
        var target = (Entity)tr.GetObject(rows[0].Id, OpenMode.ForWrite);
        const double dx = 8;
        if (target is Polyline3d p3)
        {
            var ids = p3.Cast<ObjectId>().ToList();
            // Index is min(2, count / 2): 5 vertices give index 2, 3 give 1, 2 give 1.
            var v = (PolylineVertex3d)tr.GetObject(ids[Math.Min(2, ids.Count / 2)], OpenMode.ForWrite);
            v.Position = new Point3d(v.Position.X + dx, v.Position.Y, v.Position.Z);
        }
        else if (target is Polyline p2)
        {
            // The same index rule applies to a 2D polyline; any other entity type is left
            // unchanged, but the transaction still commits.
            var index = Math.Min(2, p2.NumberOfVertices / 2);
            var p = p2.GetPoint2dAt(index);
            p2.SetPointAt(index, new Point2d(p.X + dx, p.Y));
        }
        tr.Commit();
    }

    /// <summary>
    /// Deletes every set named SetName before building a new one from the base curve's current
    /// vertices, or from the lesson's BaseXy when there is no base.
    /// </summary>
    private static SectionSet CreateSet(Document doc, State s)
    {
        foreach (var old in SectionService.ListRaw(doc.Database).Where(x => x.Name == SetName))
            SectionService.DeleteSet(doc, old);
        var axis = (s.Base.IsNull ? BenchRowsLessonDef.BaseXy
            : BenchLessonKit.Vertices(doc.Database, s.Base).Select(p => (p.X, p.Y)).ToList());
        var set = new SectionSet
        {
            Name = SetName, Spacing = 50, LeftWidth = 150, RightWidth = 150, AutoWidth = true,
            Before = s.Run.Options.Terrain, After = s.Plan.Name
        };
        return SectionService.CreateFromAxis(doc, set, axis, s.BaseHandle);
    }

    /// <summary>
    /// Any exception is logged and the lines gathered so far are returned, so a failure after the
    /// first line still yields a partial summary.
    /// </summary>
    public List<string> Summary(Document doc)
    {
        var lines = new List<string>();
        try
        {
            var db = doc.Database;
            var s = Read(db);
            // Slope percent is (last Z − first Z) / BaseLength × 100; for example, a drop of 6
            // over a length of 300 gives −2.0 %.
            lines.Add(FormattableString.Invariant($"Đường gốc cos {BenchRows.Level(BenchRowsLessonDef.BaseLine[0].Z)} → {BenchRows.Level(BenchRowsLessonDef.BaseLine[^1].Z)} (dốc ≈ {(BenchRowsLessonDef.BaseLine[^1].Z - BenchRowsLessonDef.BaseLine[0].Z) / BenchRowsLessonDef.BaseLength * 100:0.0} %): ") +
                "đáp án rải 3 tầng xuống = 3 chân (gốc − 10 / − 20 / − 30) + 2 mép (gốc − 10 / − 20), mọi đường dốc song song đường gốc.");
            lines.Add($"Anh/chị rải được: {s.Rows.Count(r => r.Drawn)} chân, {s.Rows.Count(r => !r.Drawn)} mép tầng.");
            if (BenchLessonKit.Volumes(doc, s.Run, s.Plan, null) is var (plan, estimate))
            {
                // Difference in percent, 0 when the estimate is not positive; plan 130000 against
                // estimate 100000 gives +30.0 %, which still counts as close.
                var diff = estimate > 0 ? (plan - estimate) / estimate * 100 : 0;
                lines.Add(FormattableString.Invariant($"Khối lượng đào kế hoạch (TIN chồng TIN): {VolumeService.N(plan)} m³ — đáp số ước tính của bài ≈ {VolumeService.N(estimate)} m³ (chênh {diff:+0.0;-0.0} %)."));
                lines.Add(Math.Abs(diff) <= 30
                    ? "→ Đúng cỡ đáp số (ước tính không gồm phần lấp hai đầu đường hở nên số thật thường lớn hơn chút)."
                    : "→ Lệch nhiều: xem lại H, α, B, số tầng, bề mặt địa hình gốc (chỉ kỳ 1) và các đường đã chọn cho Bờ tầng KH.");
            }
        }
        catch (Exception ex) { Log.Error("Tổng kết bài TK2", ex); }
        return lines;
    }

    public List<(bool Ok, string Text)> Verify(Document doc)
    {
        // Sorts descending and formats each value invariantly with "0.##" joined by " / "; the
        // same string is used for display and for comparing offset sets.
        string Describe(IEnumerable<double> xs) =>
            string.Join(" / ", xs.OrderByDescending(x => x).Select(x => x.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture)));

        var db = doc.Database;
        var s = Read(db);
        var w = new List<(bool Ok, string Text)>();
        var expects = BenchRowsLessonDef.ExpectedRows();
        var actual = new List<(bool Drawn, double Offset, double Err, bool Pline)>();
        using (var tr = db.TransactionManager.StartOpenCloseTransaction())
        {
            foreach (var (id, drawn) in s.Rows)
            {
                var e = tr.GetObject(id, OpenMode.ForRead);
                // Depth of each vertex below the base at the same XY.
                var z = BenchLessonKit.Vertices(db, id)
                    .Select(p => p.Z - BenchRowsLessonDef.BaseZAt(p.X, p.Y)).ToList();
                // The mean depth, rounded to two decimals, is the row's offset. Err is the largest
                // deviation from that mean rounded to a whole metre: depths −10.004 and −9.998
                // give offset −10.00 and Err 0.004.
                var median = z.Count > 0 ? z.Average() : double.NaN;
                actual.Add((drawn, Math.Round(median, 2),
                    z.Count > 0 ? z.Max(v => Math.Abs(v - Math.Round(median))) : double.NaN,
                    e is Polyline3d));
            }
            tr.Commit();
        }

        // Passes only when the total count matches and the drawn and non-drawn offset lists match
        // the expected ones as formatted strings.
        var areRows = actual.Count == expects.Count
                      && Describe(actual.Where(a => a.Drawn).Select(a => a.Offset)) ==
                      Describe(expects.Where(e => e.IsToe).Select(e => e.Z))
                      && Describe(actual.Where(a => !a.Drawn).Select(a => a.Offset)) ==
                      Describe(expects.Where(e => !e.IsToe).Select(e => e.Z));
        w.Add((areRows, $"rải {actual.Count(a => a.Drawn)} chân (chênh cos so gốc {Describe(actual.Where(a => a.Drawn).Select(a => a.Offset))}) + {actual.Count(a => !a.Drawn)} mép ({Describe(actual.Where(a => !a.Drawn).Select(a => a.Offset))}) — chờ 3 chân −10/−20/−30, 2 mép −10/−20"));

        // With no rows the spread is NaN, and NaN < 0.01 is false, so this check fails.
        var spread = actual.Any() ? actual.Max(a => a.Err) : double.NaN;
        w.Add((actual.Count > 0 && actual.All(a => a.Pline) && spread < 0.01,
            FormattableString.Invariant($"mọi đường rải là 3DPOLY dốc theo đường gốc (lệch cos lớn nhất {spread:0.####} m)")));
        // Requires exactly three run sources, height 10 and face angle 65.
        w.Add((s.Run != null && s.Run.Sources.Count == 3 && Math.Abs(s.Run.Options.Height - 10) < 1e-9
               && Math.Abs(s.Run.Options.FaceAngle - 65) < 1e-9,
            $"Bờ tầng KH: {s.Run?.Sources.Count ?? 0} đường mép (chờ 3), H {s.Run?.Options.Height}, α {s.Run?.Options.FaceAngle}"));

        // The probe stays NaN when there is no plan or the TIN has no Z there, and Abs(NaN − pdz)
        // < 0.3 is false.
        var (px, py, pdz) = BenchRowsLessonDef.FloorProbe(420);
        double probe = double.NaN;
        if (s.Plan != null)
            try { if (SurfaceService.GetOrBuild(doc, s.Plan).Tin.TryGetZ(px, py, out var pz)) probe = pz; }
            catch (UserException) { /* tin chưa vẽ là chỗ khác báo */ }
        w.Add((Math.Abs(probe - pdz) < 0.3,
            FormattableString.Invariant($"cos mặt tầng 1 tại ({px:0.0}, {py:0.0}): {probe:0.00} (chờ {pdz:0.00} = cos gốc tại đó − 10)")));
        w.Add((s.Run != null && s.Run.Sources.Any(x => x.Self != null) && BenchLessonKit.Consistent(db, s.Run),
            "Cập nhật KH đã dùng hình mép sửa tay (bản ghi kỳ giữ Self), không còn đường sửa chưa cập nhật"));
        if (BenchLessonKit.Volumes(doc, s.Run, s.Plan, null) is var (plan, estimate))
        {
            // Here diff is a fraction with a ±0.30 limit, whereas Summary uses percent.
            var diff = estimate > 0 ? (plan - estimate) / estimate : 0;
            w.Add((Math.Abs(diff) <= 0.30, FormattableString.Invariant($"khối lượng đào KH {plan:0} m³, ước tính {estimate:0} m³, chênh {diff * 100:+0.0;-0.0} % (cho phép ±30 %)")));
        }
        else
            w.Add((false, "không tính được khối lượng kế hoạch"));

        // Uses drawn = true, so the set must already have sections drawn for both surfaces.
        var set = CrossSet(db, s);
        w.Add((set != null, "mặt cắt ngang bờ: hệ \"" + (set?.Name) + "\" (≥ 3 tuyến cắt đường gốc đã vẽ mặt cắt)"));
        w.Add((s.Run != null && s.Plan != null && BenchLessonKit.HasTable(db, s.Run.Options.Terrain, s.Plan.Name),
            "bộ bảng khối lượng hiện trạng → kế hoạch đã chèn"));
        return w;
    }

    /// <summary>
    /// Everything is written in one transaction; the layers are ensured with colors 30 and 2, and
    /// the base becomes an open simple 3D polyline.
    /// </summary>
    public void DrawExtras(Database db, DemoData data)
    {
        using var tr = db.TransactionManager.StartTransaction();
        var layer = DemoDrawingBuilder.EnsureLayer(db, tr, "DEMO-TK2-MEP", 30);
        var notes = DemoDrawingBuilder.EnsureLayer(db, tr, "DEMO-GHICHU", 2);
        var style = DrawHelper.EnsureTextStyle(db, tr);
        var ms = (BlockTableRecord)tr.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(db), OpenMode.ForWrite);
        var pts = new Point3dCollection(BenchRowsLessonDef.BaseLine.Select(p => new Point3d(p.X, p.Y, p.Z)).ToArray());
        var line = new Polyline3d(Poly3dType.SimplePoly, pts, false);
        line.SetDatabaseDefaults(db);
        line.LayerId = layer;
        ms.AppendEntity(line);
        tr.AddNewlyCreatedDBObject(line, true);
        // Shares the transaction, model space and text style; text is placed at Z 0.
        void Text(string s, double x, double y, double h)
        {
            var t = new DBText();
            t.SetDatabaseDefaults(db);
            t.Position = new Point3d(x, y, 0);
            t.Height = h;
            t.TextString = s;
            t.TextStyleId = style;
            t.LayerId = notes;
            ms.AppendEntity(t);
            tr.AddNewlyCreatedDBObject(t, true);
        }
        var a = BenchRowsLessonDef.BaseLine[0];
        var b = BenchRowsLessonDef.BaseLine[^1];
        // Labels are offset from the first and last base vertices so they sit beside the line
        // ends.
        Text("Bờ công tác TK2 (mép tầng KH) — đầu nam cos " + BenchRows.Level(a.Z), a.X + 4, a.Y - 6, 3);
        Text("đầu bắc cos " + BenchRows.Level(b.Z), b.X + 4, b.Y + 3, 3);
        tr.Commit();
    }

    /// <summary>
    /// This lesson writes no files and always returns an empty list.
    /// </summary>
    public IReadOnlyList<string> WriteFiles(string folder, string baseName, DemoData data) => Array.Empty<string>();
}
