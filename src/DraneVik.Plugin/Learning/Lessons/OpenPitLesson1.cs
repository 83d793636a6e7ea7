/*
 * Checks and performs each step of a guided lesson by reading the drawing's real contents and
 * comparing them with a generated demo dataset. Check turns stored surface definitions, section
 * sets, the last volume run and acceptance records into one pass/fail flag per step key. Help does
 * the same step for the learner under a document lock, using the same stores and services, and is
 * written so it can run again without duplicating work. Summary recomputes the last volume and
 * compares it with the dataset's expected answer. The dataset and a coordinate index over its
 * second-period points are built lazily once and shared as static state by every instance.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using DraneVik.Plugin.Core;
using DraneVik.Plugin.Core.Geometry;
using DraneVik.Plugin.Features.Layers;
using DraneVik.Plugin.Features.Learning.Logic;
using DraneVik.Plugin.Features.OpenPit;
using DraneVik.Plugin.Features.OpenPit.Logic;
using LessonDef = DraneVik.Plugin.Features.Learning.Logic.LessonDef;

namespace DraneVik.Plugin.Features.Learning.Lessons
{
    /// <summary>Bài 1 — Xây bề mặt và tính khối lượng. Kiểm tra và dàn dựng dựa vào đối tượng vẽ.</summary>
    public sealed class OpenPitLesson1 : ILessonRuntime
    {
        /// <summary>Layer điểm cao độ riêng của lần đo kỳ 2 — khai báo để tách khỏi kỳ 1.</summary>
        private const string K2PointLayer = "TD-DIEM_COS";

        /// <summary>
        /// Generated on first access through Data and reused afterwards, so every check, index and
        /// expected answer reads the same points.
        /// </summary>
        private static DemoData _data;
        private static DemoData Data => _data ?? (_data = DemoTerrain.Generate());

        public LessonDef Lesson => OpenPitLesson1Def.Lesson;

        /// <summary>
        /// Only reads the drawing, so it can be called as often as needed; the keys it fills are
        /// the same keys Help switches on.
        /// </summary>
        public Dictionary<string, bool> Check(Document doc)
        {
            var db = doc.Database;
            var defs = SurfaceStore.List(db);
            // Surfaces are recognised by their point layers, not their names, so a surface the
            // learner built under any name is found; each lookup is null when nothing matches, and
            // every later flag that needs a surface is then false.
            var period1 = Period1(defs);
            var period2 = Period2(defs);
            var sets = SectionService.ListRaw(db);

            var result = new Dictionary<string, bool>
            {
                // Ngưỡng thay vì 100% — một vài điểm đè khít lên đường khác chỉ ảnh hưởng 1 mắt TIN.
                ["nhapdiem"] = ImportedShare(db) >= 0.95,
                ["bemat1"] = period1 != null,
                ["bemat2"] = period2 != null
            };
            // Kỳ 2 là LẦN ĐO THỨ HAI: nếu người dùng chưa nhập/vẽ lần đo này thì mặc định
            // là chưa làm xong.
            result["kiemtra"] = period2 != null && BadPointsLeft(db) == 0;
            // A set passes with at least ten lines; if it carries a boundary, that boundary must
            // also match the site area, while a set with no boundary passes on line count alone.
            result["hetuyen"] = sets.Any(s => s.Lines.Count >= 10
                                              && (!s.HasBoundary || IsLotBoundary(s.BoundaryXy())));

            // One set must show both period surfaces by their current names and have at least one
            // line with a frame, that is, sections actually drawn.
            result["matcat"] = period1 != null && period2 != null
                               && sets.Any(s => s.DrawnSurfaces().Contains(period1.Name)
                                                && s.DrawnSurfaces().Contains(period2.Name)
                                                && s.Lines.Any(l => l.Frame != null));

            // Lần tính khối lượng gần nhất phải dùng đúng hai bề mặt kỳ 1/kỳ 2 và ranh giới của cả khu.
            var last = VolumeService.LoadLast(db);
            // A stored boundary handle is resolved to its outline in the drawing; without one, the
            // boundary of the section set named in the run is used, and if no set has that name
            // the value is null and the volume flag fails.
            var axis = last.BoundaryHandle.Length > 0
                ? DrawHelper.XyByHandle(db, last.BoundaryHandle)
                : sets.FirstOrDefault(s => s.Name == last.SectionSet)?.BoundaryXy();
            // Before and After are compared exactly, so a run with the two surfaces swapped does
            // not pass.
            result["khoiluong"] = period1 != null && period2 != null
                                  && last.Before == period1.Name
                                  && last.After == period2.Name
                                  && IsLotBoundary(axis);

            var acceptance = AcceptanceService.List(db);
            // Only a non-quarterly record with the year and period that the "nghiemthu" branch of
            // Help writes counts, so records for other periods never satisfy this step.
            result["nghiemthu"] = acceptance.Any(a =>
                a.Year == 2026 && a.Period == 9 && !a.Quarterly);
            return result;
        }

        /// <summary>
        /// Only the two step keys that need the learner to pick the axis or boundary do any work;
        /// all others return before the document is locked.
        /// </summary>
        public void Entered(Document doc, LessonStep step)
        {
            // Đưa trục và ranh giới lên trên cùng để CHỌN được ở các bước dùng đến chúng.
            if (step.Key != "hetuyen" && step.Key != "khoiluong") return;

            var db = doc.Database;
            // The lock lets the draw-order table be opened for write when this runs outside a
            // command.
            using (doc.LockDocument())
            using (var tr = db.TransactionManager.StartTransaction())
            {
                var space = (BlockTableRecord)tr.GetObject(
                    SymbolUtilityServices.GetBlockModelSpaceId(db), OpenMode.ForRead);
                var ids = new ObjectIdCollection();
                // Every curve on the two demo layers is collected, whether an open axis or a
                // closed boundary.
                foreach (ObjectId id in space)
                    if (tr.GetObject(id, OpenMode.ForRead) is Curve c
                        && (c.Layer == "DEMO-TRUC" || c.Layer == "DEMO-RANHGIOI"))
                        ids.Add(id);
                // MoveToTop is skipped when nothing was found; the transaction is still committed.
                if (ids.Count > 0)
                    ((DrawOrderTable)tr.GetObject(space.DrawOrderTableId, OpenMode.ForWrite)).MoveToTop(ids);
                tr.Commit();
            }
        }

        /// <summary>
        /// Performs one step for the learner inside a single document lock and reports a missing
        /// prerequisite as a UserException that names the step to do first. Branches are
        /// re-runnable: existing point positions are skipped, an existing period surface is reused
        /// and a section set with the fixed demo name is replaced.
        /// </summary>
        public void Help(Document doc, LessonStep step)
        {
            var db = doc.Database;
            using (doc.LockDocument())
            {
                switch (step.Key)
                {
                    case "nhapdiem":
                        // Positions already present within 2 cm are skipped, so pressing help
                        // twice adds nothing.
                        InsertPoints(doc, Data.Points2);
                        break;

                    case "bemat1":
                        // Returns at once when a period-one surface already exists by the layer
                        // rule.
                        BuildSurface(doc, "T8-2026", "DEMO-KY1-DIEM", "DEMO-KY1-MEP");
                        break;

                    case "bemat2":
                        // Điểm kỳ 2 chưa nhập đủ thì nhập trước khi dựng bề mặt.
                        if (ImportedShare(db) < 0.95) InsertPoints(doc, Data.Points2);
                        BuildSurface(doc, "T9-2026", K2PointLayer, "DEMO-KY2-MEP");
                        break;

                    case "kiemtra":
                        // Erasing changes the points the period-two surface is built from, so a
                        // surface built earlier is rebuilt below.
                        FixBadPoints(doc);
                        // Đã dựng mà điểm bị sửa sau đó: dựng lại để bề mặt khớp lôgic hiện tại.
                        var p2 = Period2(SurfaceStore.List(db));
                        if (p2 != null)
                        {
                            // Forget is called before Build with the same definition, so the
                            // surface comes from the points left after the erase.
                            SurfaceService.Forget(doc, p2.Name);
                            SurfaceService.Build(doc, p2);
                        }
                        break;

                    case "hetuyen":
                    {
                        var axis = AxisOf(db);
                        // The farthest demo boundary vertex from the axis plus 20 is passed as
                        // both of the last two arguments; for example, a vertex 180 units off the
                        // axis gives 200 for each.
                        double maxE = Data.Boundary.Max(p => DistanceToPolyline(p.X, p.Y, axis.Axis)) + 20;
                        const string name = "Hệ tuyến demo";
                        // Removing any set with this fixed name keeps repeated help from stacking
                        // copies; sets the learner named differently are left alone.
                        foreach (var old in SectionService.ListRaw(db).Where(s => s.Name == name))
                            SectionService.DeleteSet(doc, old);
                        SectionService.CreateFromAxis(doc, name, axis.Axis, axis.Handle, 20, maxE, maxE);
                        break;
                    }

                    case "matcat":
                    {
                        var defsM = SurfaceStore.List(db);
                        var period1 = Period1(defsM) ?? throw new UserException("Chưa có bề mặt kỳ 1 — làm bước 2 trước.");
                        var period2 = Period2(defsM) ?? throw new UserException("Chưa có bề mặt kỳ 2 — làm bước 3 trước.");
                        // Uses the same ten-line threshold as Check and takes the first such set
                        // in list order.
                        var set = SectionService.ListRaw(db).FirstOrDefault(s => s.Lines.Count >= 10)
                                  ?? throw new UserException("Chưa có hệ tuyến — làm bước 5 trước.");
                        // The set is pointed at the two layer-detected surfaces before drawing, so
                        // the drawn sections carry the names Check compares against.
                        set.Surfaces = new List<string>();
                        set.Before = period1.Name;
                        set.After = period2.Name;
                        // Đặt các mặt cắt bên phải khu đo.
                        double x = Data.Extents.MaxE + 400;
                        double y = Data.Extents.MaxN;
                        SectionCommands.DrawAt(doc, doc.Editor, set, new Point3d(x, y, 0), true, defsM);
                        break;
                    }

                    case "khoiluong":
                    {
                        var defsV = SurfaceStore.List(db);
                        var s1 = Period1(defsV) ?? throw new UserException("Chưa có bề mặt kỳ 1 — làm bước 2 trước.");
                        var s2 = Period2(defsV) ?? throw new UserException("Chưa có bề mặt kỳ 2 — làm bước 3 trước.");
                        // The boundary is the first closed polyline on DEMO-RANHGIOI, or an empty
                        // handle when there is none, in which case Check falls back to the named
                        // section set's boundary. SectionSet is the first set showing both
                        // surfaces, or an empty string.
                        var req = new VolumeRequest
                        {
                            Before = s1.Name,
                            After = s2.Name,
                            BoundaryHandle = HandleOnLayer(db, "DEMO-RANHGIOI", true),
                            LevelBase = 0,
                            LevelStep = 10,
                            SectionSet = SectionService.ListRaw(db)
                                             .FirstOrDefault(s => s.DrawnSurfaces().Contains(s1.Name)
                                                                  && s.DrawnSurfaces().Contains(s2.Name))?.Name
                                         ?? "",
                            Materials = RockMaterial.Defaults()
                        };
                        // Check, Summary and the acceptance branch all read this run back through
                        // VolumeService.LoadLast.
                        VolumeService.Compute(doc, req, true);
                        break;
                    }

                    case "nghiemthu":
                    {
                        // Nghiệm thu lấy thông số vật liệu của LẦN TÍNH KHỐI LƯỢNG GẦN NHẤT.
                        var defsA = SurfaceStore.List(db);
                        var base0 = Period1(defsA) ?? throw new UserException("Chưa có bề mặt kỳ 1 — làm bước 2 trước.");
                        var end0 = Period2(defsA) ?? throw new UserException("Chưa có bề mặt kỳ 2 — làm bước 3 trước.");
                        // An empty Before name means no volume run has been saved, so the
                        // acceptance record would have no material settings to take.
                        if (VolumeService.LoadLast(db).Before.Length == 0)
                            throw new UserException("Nghiệm thu lấy thông số vật liệu của lần tính khối lượng gần "
                                                    + "nhất — làm bước 7 trước.");
                        var record = new AcceptanceRecord
                        {
                            Site = "Demo",
                            Year = 2026,
                            Period = 9,
                            MeasureDate = DemoSite.Period2Date,
                            BaseSurface = base0.Name,
                            EndSurface = end0.Name
                        };
                        // The name is derived from the record, so it is set only after the other
                        // fields are filled.
                        record.Name = AcceptanceService.DefaultName(record);
                        // Measure compares the base and end surfaces, and its result is copied
                        // into the record before Save writes it to the drawing.
                        AcceptanceService.FillCumulative(record,
                            AcceptanceService.Measure(doc, base0.Name, end0.Name));
                        AcceptanceService.Save(db, record);
                        break;
                    }

                    default:
                        // A step key with no branch above cannot be done for the learner and is
                        // reported by title.
                        throw new UserException($"Bước \"{step.Title}\" chưa có làm giúp.");
                }
            }
        }

        /// <summary>
        /// The first line, the dataset answer, is always present; the comparison lines appear only
        /// when a last run exists and both of its surfaces are still defined. Any failure during
        /// the recomputation is logged and the lines built so far are returned, so the summary
        /// itself never throws.
        /// </summary>
        public List<string> Summary(Document doc)
        {
            var lines = new List<string>();
            // The expected cut and fill come from the generated dataset, not from the drawing.
            var (theoCut, theoFill) = DemoTerrain.ExpectedVolume(Data);
            lines.Add($"Đáp số của bộ số liệu (TIN chồng TIN trên số liệu sạch, trong ranh giới): "
                      + $"đào {VolumeService.N(theoCut)} m³, đắp {VolumeService.N(theoFill)} m³.");

            // Có lần tính gần nhất thì tính lại TIN chồng TIN và so với đáp số.
            try
            {
                var last = VolumeService.LoadLast(doc.Database);
                if (last.Before.Length > 0)
                {
                    var defs = SurfaceStore.List(doc.Database);
                    var beforeDef = defs.FirstOrDefault(d => d.Name == last.Before);
                    var afterDef = defs.FirstOrDefault(d => d.Name == last.After);
                    // If either surface was deleted or renamed after the run, only the expected
                    // answer is shown.
                    if (beforeDef == null || afterDef == null) return lines;

                    var before = SurfaceService.GetOrBuild(doc, beforeDef).Tin;
                    var after = SurfaceService.GetOrBuild(doc, afterDef).Tin;
                    // Dùng đúng ranh giới lúc tính; không có thì so trên vùng chung 2 bề mặt.
                    var poly = last.BoundaryHandle.Length > 0
                        ? DrawHelper.XyByHandle(doc.Database, last.BoundaryHandle)
                        : null;
                    var both = TinTinVolume.Compute(before, after, poly);
                    // Cut deviation in percent; an expected cut of 10000 and a computed 10250 give
                    // +2.5 %, shown with an explicit sign. An expected cut of zero yields 0, which
                    // then reads as a close match.
                    double diff = theoCut > 0 ? (both.Cut - theoCut) / theoCut * 100 : 0;
                    lines.Add($"Anh/chị tính được (TIN chồng TIN"
                              + (poly != null ? ", trong ranh giới đã chọn" : ", vùng chung 2 bề mặt") + "): "
                              + $"đào {VolumeService.N(both.Cut)} m³, đắp {VolumeService.N(both.Fill)} m³ — "
                              + $"chênh đào {diff:+0.0;-0.0} % so với đáp số.");
                    // Within three percent either way counts as matching the answer.
                    lines.Add(Math.Abs(diff) <= 3
                        ? "→ Sát đáp số: mô hình 2 kỳ và ranh giới đúng."
                        : "→ Lệch nhiều: xem lại ranh giới đã chọn, layer điểm / đường gãy của từng kỳ, và các điểm sai ở bước 4.");
                }
            }
            catch (Exception e) { Core.Log.Error("Tổng kết bài 1: không tính lại được khối lượng", e); }
            return lines;
        }

        /// <summary>Ranh giới phải có diện tích lệch không quá 3% so với ranh giới khu đo.</summary>
        private static bool IsLotBoundary(IReadOnlyList<(double X, double Y)> poly)
        {
            // Fewer than three vertices cannot enclose an area, so the boundary is rejected.
            if (poly == null || poly.Count < 3) return false;
            double lot = Polygon2D.Area(Data.Boundary.Select(p => (p.X, p.Y)).ToList());
            // Only area is compared: for a site of 100000 m², a polygon of 97500 m² differs by 2.5
            // % and passes, while one of 96000 m² differs by 4 % and fails.
            return lot > 0 && Math.Abs(Polygon2D.Area(poly.ToList()) - lot) / lot <= 0.03;
        }

        /// <summary>Bề mặt kỳ 1: không phải composite, có layer điểm kỳ 1 và không có layer điểm kỳ 2.</summary>
        private static SurfaceDefinition Period1(List<SurfaceDefinition> list) =>
            list.FirstOrDefault(d => !d.IsComposite
                                     && Has(d.PointLayers, "DEMO-KY1-DIEM")
                                     && !Has(d.PointLayers, K2PointLayer));

        /// <summary>Bề mặt kỳ 2: dùng layer điểm RIÊNG (<see cref="K2PointLayer"/>), không có layer điểm kỳ 1.</summary>
        private static SurfaceDefinition Period2(List<SurfaceDefinition> list) =>
            list.FirstOrDefault(d => !d.IsComposite
                                     && Has(d.PointLayers, K2PointLayer)
                                     && !Has(d.PointLayers, "DEMO-KY1-DIEM"));

        /// <summary>
        /// Layer names match case-insensitively, as elsewhere in this class.
        /// </summary>
        private static bool Has(IReadOnlyList<string> layers, string layer) =>
            layers.Any(l => l.Equals(layer, StringComparison.OrdinalIgnoreCase));

        // ------------------------------------------------------------ kiểm tra nhập

        /// <summary>Tra điểm kỳ 2 của bộ số liệu theo tọa độ.</summary>
        private static PointIndex Index => _index ?? (_index = new PointIndex(Data.Points2));
        /// <summary>
        /// Built lazily over the dataset's second-period points only and shared by the import
        /// checks.
        /// </summary>
        private static PointIndex _index;

        /// <summary>
        /// Tỷ lệ vị trí (làm tròn cm) của điểm kỳ 2 trong bộ số liệu đã có trong bản vẽ.
        /// </summary>
        private static double ImportedShare(Database db)
        {
            // Positions are rounded to centimetres and deduplicated, so repeated dataset points
            // count once; with 400 distinct positions a share of 0.95 needs 380 of them found.
            int total = Data.Points2.Select(p => (Math.Round(p.East, 2), Math.Round(p.North, 2))).Distinct().Count();
            if (total == 0) return 0;
            // The set also deduplicates, so several drawing points near one dataset position count
            // once and the share cannot exceed 1.
            var have = new HashSet<(double, double)>();
            foreach (var p in PointsInModel(db))
            {
                // Period-one points are already excluded by PointEntities, so they never count
                // toward the second period.
                var dp = Index.Find(p.X, p.Y);
                if (dp != null) have.Add((Math.Round(dp.East, 2), Math.Round(dp.North, 2)));
            }
            return (double)have.Count / total;
        }

        /// <summary>
        /// Zero only when every erroneous dataset point either matches its true height or is absent
        /// from the drawing.
        /// </summary>
        private static int BadPointsLeft(Database db) => BadEntities(db).Count;

        /// <summary>Điểm lỗi (trừ lỗi trùng vị trí) mà cao độ còn lệch quá 0,5 m so với cao độ đúng.</summary>
        private static List<ObjectId> BadEntities(Database db)
        {
            var ids = new List<ObjectId>();
            // Indexes only points with a recorded error other than a duplicate position, so
            // duplicates never count as bad.
            var bad = new PointIndex(Data.Points2.Where(p => IsBad(p.Name)));
            using (var tr = db.TransactionManager.StartTransaction())
            {
                foreach (var (id, p) in PointEntities(db, tr))
                {
                    var dp = bad.Find(p.X, p.Y);
                    // A drawing point within 2 cm of a bad point stays bad while its height is
                    // more than 0.5 m off; with a true height of 112.30, a drawn 115.30 fails and
                    // 112.50 passes.
                    if (dp != null && Math.Abs(p.Z - TrueZ(dp.Name)) > 0.5) ids.Add(id);
                }
                tr.Commit();
                return ids;
            }
        }

        /// <summary>
        /// First always finds an entry here, because it is only called for names that IsBad already
        /// matched in the same error list.
        /// </summary>
        private static double TrueZ(string name) =>
            Data.Points2Errors.First(e => e.Name == name).TrueZ;

        /// <summary>
        /// Tra điểm theo ô lưới 1 m, chấp nhận sai lệch tọa độ 2 cm.
        /// </summary>
        private sealed class PointIndex
        {
            /// <summary>
            /// Coordinates within 2 cm on each axis independently count as the same position.
            /// </summary>
            private const double Tol = 0.02;
            /// <summary>
            /// Points are bucketed by the floor of their easting and northing, giving one-unit
            /// cells.
            /// </summary>
            private readonly Dictionary<(long, long), List<DemoPoint>> _cells =
                new Dictionary<(long, long), List<DemoPoint>>();

            public PointIndex(IEnumerable<DemoPoint> points)
            {
                foreach (var p in points)
                {
                    var key = ((long)Math.Floor(p.East), (long)Math.Floor(p.North));
                    if (!_cells.TryGetValue(key, out var list))
                        _cells[key] = list = new List<DemoPoint>();
                    list.Add(p);
                }
            }

            /// <summary>
            /// The 3×3 cell search lets a match straddle a cell edge: a query at x = 100.01 lies in
            /// cell 100 yet finds a point at 99.995 in cell 99. The first match in scan order is
            /// returned.
            /// </summary>
            public DemoPoint Find(double x, double y)
            {
                long ei = (long)Math.Floor(x), ni = (long)Math.Floor(y);
                for (long de = ei - 1; de <= ei + 1; de++)
                    for (long dn = ni - 1; dn <= ni + 1; dn++)
                        if (_cells.TryGetValue((de, dn), out var list))
                            foreach (var p in list)
                                if (Math.Abs(p.East - x) <= Tol && Math.Abs(p.North - y) <= Tol) return p;
                return null;
            }
        }

        /// <summary>
        /// Only the name is matched, so the kind test decides whether the point counts as bad.
        /// </summary>
        private static bool IsBad(string name) =>
            Data.Points2Errors.Any(e => e.Name == name && e.Kind != "Trùng vị trí");

        /// <summary>
        /// PointEntities is a lazy iterator, so it is materialised with ToList before the
        /// transaction closes; enumerating it later would open objects without a transaction.
        /// </summary>
        private static IEnumerable<Point3d> PointsInModel(Database db)
        {
            using (var tr = db.TransactionManager.StartTransaction())
            {
                var pts = PointEntities(db, tr).Select(x => x.Pos).ToList();
                tr.Commit();
                return pts;
            }
        }

        /// <summary>Điểm (DBPoint) và khối cao độ ZALDELIA_DIEMCOS trong model space, bỏ qua layer điểm kỳ 1.</summary>
        private static IEnumerable<(ObjectId Id, Point3d Pos)> PointEntities(Database db, Transaction tr)
        {
            // Callers must enumerate within the transaction they pass, because objects are opened
            // only as each item is yielded.
            var btr = (BlockTableRecord)tr.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(db), OpenMode.ForRead);
            var point = Autodesk.AutoCAD.Runtime.RXObject.GetClass(typeof(DBPoint));
            var block = Autodesk.AutoCAD.Runtime.RXObject.GetClass(typeof(BlockReference));
            foreach (ObjectId id in btr)
            {
                // ObjectClass is compared before opening, so other entities are never opened; the
                // exact class match also excludes derived classes.
                if (id.ObjectClass == point
                    && tr.GetObject(id, OpenMode.ForRead) is DBPoint p && !IsK1(p))
                    yield return (id, p.Position);
                else if (id.ObjectClass == block
                         && tr.GetObject(id, OpenMode.ForRead) is BlockReference br && !IsK1(br)
                         && br.Name == "ZALDELIA_DIEMCOS")
                    yield return (id, br.Position);
            }
        }

        /// <summary>
        /// Case-insensitive, matching how layers are compared in Has.
        /// </summary>
        private static bool IsK1(Entity e) => e.Layer.Equals("DEMO-KY1-DIEM", StringComparison.OrdinalIgnoreCase);

        /// <summary>Số vị trí điểm kỳ 2 đã nhập và số vị trí cần nhập.</summary>
        internal static (int Inserted, int Expected) ImportedCount(Database db)
        {
            // The found count is rebuilt from the share; for example, 0.975 of 400 positions
            // rounds back to 390.
            int share = (int)Math.Round(ImportedShare(db) * Data.Points2.Select(p => (Math.Round(p.East, 2), Math.Round(p.North, 2)))
                                                                 .Distinct().Count());
            return (share, Data.Points2.Select(p => (Math.Round(p.East, 2), Math.Round(p.North, 2))).Distinct().Count());
        }

        private static void InsertPoints(Document doc, IReadOnlyList<DemoPoint> points)
        {
            var db = doc.Database;
            // Existing drawing points are indexed with empty names and codes, because only their
            // coordinates are used to skip occupied positions.
            var have = new PointIndex(PointsInModel(db).Select(p => new DemoPoint("", p.X, p.Y, p.Z, "")));
            // Chèn khối cao độ theo thiết lập của bản vẽ, bỏ qua vị trí đã có điểm.
            var settings = CosAutoUpdater.SettingsOf(doc);
            using (var tr = db.TransactionManager.StartTransaction())
            {
                var layerId = LayerService.EnsureStandard(db, tr, K2PointLayer, 2, LineWeight.ByLineWeightDefault);
                var defId = CosPointBlock.Ensure(db, tr, settings.Decimals);
                CosAutoUpdater.KnownDefinition(db, defId);
                var space = (BlockTableRecord)tr.GetObject(
                    SymbolUtilityServices.GetBlockModelSpaceId(db), OpenMode.ForWrite);
                // Only dataset points with no drawing point within 2 cm are inserted, all on the
                // period-two point layer.
                foreach (var p in points.Where(p => have.Find(p.East, p.North) == null))
                    CosPointBlock.Insert(db, tr, space, defId, layerId, p.East, p.North, p.Z, p.Name, p.Code,
                        settings.TextHeight, settings.Decimals, settings.ShowStt, settings.ShowCode);
                tr.Commit();
            }
        }

        private static void BuildSurface(Document doc, string name, string pointLayer, string lineLayer)
        {
            // The exact name "T8-2026" selects the period-one rule; any other name is treated as
            // period two.
            var db = doc.Database;
            // Bề mặt của kỳ này đã có thì thôi; trùng tên với bề mặt khác thì thêm hậu tố.
            var old = SurfaceStore.List(db);
            var existing = name == "T8-2026" ? Period1(old) : Period2(old);
            if (existing != null) return;

            // A name already used by another definition gets a suffix, so saving does not clash
            // with a surface the learner made under that name.
            var def = new SurfaceDefinition
            {
                Name = old.Any(d => d.Name == name) ? name + " (làm giúp)" : name,
                PointLayers = new List<string> { pointLayer },
                BreaklineLayers = new List<string> { lineLayer },
                ContourInterval = 5,
                MajorEvery = 5,
                MapScale = 1000
            };
            // The definition is saved before building, so Check finds it through SurfaceStore even
            // if drawing the contours then fails.
            SurfaceStore.Save(db, def);
            var built = SurfaceService.Build(doc, def);
            SurfaceDrawer.DrawContours(db, def, built.Tin, built.Data.Breaklines);
        }

        /// <summary>Xóa các điểm lỗi còn lệch cao độ — khớp theo tọa độ, không xem số lượng.</summary>
        private static void FixBadPoints(Document doc)
        {
            // Bad points are erased rather than corrected, so their positions no longer count
            // toward ImportedShare afterwards.
            var db = doc.Database;
            var ids = BadEntities(db);

            using (var tr = db.TransactionManager.StartTransaction())
            {
                foreach (var id in ids) tr.GetObject(id, OpenMode.ForWrite).Erase();
                tr.Commit();
            }
        }

        // ------------------------------------------------------------ trục / hệ tuyến / vẽ vời

        private static (List<(double X, double Y)> Axis, string Handle) AxisOf(Database db)
        {
            // The first polyline on DEMO-TRUC, open or closed, is taken as the axis.
            string handle = HandleOnLayer(db, "DEMO-TRUC", false);
            if (handle.Length > 0)
            {
                using (var tr = db.TransactionManager.StartTransaction())
                {
                    // The stored handle is hexadecimal text, so it is parsed in base 16 before the
                    // lookup.
                    var id = db.GetObjectId(false, new Handle(Convert.ToInt64(handle, 16)), 0);
                    if (tr.GetObject(id, OpenMode.ForRead) is Polyline pl)
                    {
                        // Only vertex positions are read; arc segments are treated as straight
                        // lines.
                        var axis = Enumerable.Range(0, pl.NumberOfVertices)
                            .Select(i => (pl.GetPoint2dAt(i).X, pl.GetPoint2dAt(i).Y)).ToList();
                        tr.Commit();
                        return (axis, handle);
                    }
                    tr.Commit();
                }
            }
            // When no axis polyline is drawn, or the handle does not open as a Polyline, the
            // dataset's axis is used with an empty handle.
            return (Data.Axis.Select(p => (p.X, p.Y)).ToList(), "");
        }

        /// <summary>
        /// Returns the handle of the first matching polyline in model-space order, or an empty
        /// string when none matches.
        /// </summary>
        private static string HandleOnLayer(Database db, string layer, bool closedOnly)
        {
            using (var tr = db.TransactionManager.StartTransaction())
            {
                var btr = (BlockTableRecord)tr.GetObject(
                    SymbolUtilityServices.GetBlockModelSpaceId(db), OpenMode.ForRead);
                foreach (ObjectId id in btr)
                    if (tr.GetObject(id, OpenMode.ForRead) is Polyline pl
                        && pl.Layer.Equals(layer, StringComparison.OrdinalIgnoreCase)
                        && (!closedOnly || pl.Closed))
                    {
                        string handle = pl.Handle.ToString();
                        tr.Commit();
                        return handle;
                    }
                tr.Commit();
                return "";
            }
        }

        /// <summary>
        /// Returns the shortest distance from the point to any segment; with fewer than two
        /// vertices no segment exists and double.MaxValue is returned.
        /// </summary>
        private static double DistanceToPolyline(double x, double y,
            IReadOnlyList<(double X, double Y)> pl)
        {
            double best = double.MaxValue;
            for (int i = 0; i + 1 < pl.Count; i++)
            {
                double dx = pl[i + 1].X - pl[i].X, dy = pl[i + 1].Y - pl[i].Y;
                double len2 = dx * dx + dy * dy;
                // The projection is clamped to the segment and a zero-length segment falls back to
                // its start; for a segment from (0,0) to (10,0) and the point (4,3), t is 0.4 and
                // the distance is 3.
                double t = len2 > 0 ? Math.Max(0, Math.Min(1, ((x - pl[i].X) * dx + (y - pl[i].Y) * dy) / len2)) : 0;
                double ex = pl[i].X + t * dx - x, ey = pl[i].Y + t * dy - y;
                best = Math.Min(best, Math.Sqrt(ex * ex + ey * ey));
            }
            return best;
        }
    }
}
