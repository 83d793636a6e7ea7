/*
 * Runs a surveying lesson: it seeds a demo drawing and field book, checks the learner's work and
 * can perform each step for them. The demo side writes the known marks into the drawing store and
 * writes a GSI field book file next to it. Check and Verify read only the drawing's state: the
 * newest adjustment project built from the book, the point catalog, entities in model space and
 * Excel files beside the drawing. Help's steps depend on one another, because the report, network
 * and catalog steps all need the project that the "chuyenbs" or "binhsai" step creates. The only
 * shared state is the static cache of true coordinates.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using DraneVik.Plugin.Core;
using DraneVik.Plugin.Core.Reference;
using DraneVik.Plugin.Features.Learning.Logic;
using DraneVik.Plugin.Features.OpenPit;
using DraneVik.Plugin.Features.Survey;
using DraneVik.Plugin.Features.Survey.Logic;

namespace DraneVik.Plugin.Features.Learning.Lessons
{
    /// <summary>
    /// Bài "Sổ đo → bình sai → đưa mốc vào CAD":
    /// sổ đo → hồ sơ bình sai cấp kinh vĩ → báo cáo Excel → sơ đồ lưới → danh mục mốc.
    /// </summary>
    public sealed class SurveyLesson2 : ILessonRuntime, ILessonDemo, ILessonVerify
    {
        /// <summary>
        /// Lazily filled by Truth and kept for the life of the process, so the true coordinates are
        /// derived from the demo data only once.
        /// </summary>
        private static List<ControlPoint> _truth;
        /// <summary>
        /// Values are in metres: the messages multiply them by 1000 and label the result in mm,
        /// giving 30 mm in plan and 50 mm in height.
        /// </summary>
        private const double PlanTol = 0.030, HeightTol = 0.050;

        public LessonDef Lesson => SurveyLesson2Def.Lesson;

        /// <summary>
        /// Calls DemoTerrain.Generate on every access; only Truth keeps its derived result.
        /// </summary>
        private static DemoData Data => DemoTerrain.Generate();
        private static List<ControlPoint> Truth => _truth ?? (_truth = SurveyLesson2Data.Truth(Data));

        // ---------------------------------------------------------- demo

        public void DrawExtras(Database db, DemoData data)
        {
            // Stores the known marks in the drawing so that Known, and with it EnsureProject and
            // the field book calculation, can find them later.
            foreach (ControlPoint m in SurveyLesson2Data.KnownMarks(data))
                SurveyStore.SavePoint(db, m);
        }

        public IReadOnlyList<string> WriteFiles(string folder, string baseName, DemoData data)
        {
            // The " So do DC.gsi" suffix is the one Book looks for next to the drawing and the one
            // Check matches on the published reference title.
            string path = Path.Combine(folder, baseName + " So do DC.gsi");
            File.WriteAllText(path, SurveyLesson2Data.GsiText(data), new UTF8Encoding(false));
            return new[] { path };
        }

        // ---------------------------------------------------------- verify

        public Dictionary<string, bool> Check(Document doc)
        {
            Database db = doc.Database;
            AdjProject p = Project(db);
            // A drawing without demo info yields DateTime.MinValue, so any reference or report
            // file then counts as made after the demo.
            DateTime since = DemoDrawingBuilder.ReadInfo(db)?.CreatedAt ?? DateTime.MinValue;
            List<ControlPoint> catalog = SurveyStore.ListPoints(db);
            Dictionary<string, bool> r = new Dictionary<string, bool>();

            bool sodo = p != null;
            if (!sodo)
            {
                // With no project yet, the step still passes if the field book was already
                // computed: a live reference set "td.sodo" must exist, its title must end with the
                // book suffix, and it must be published no earlier than the demo.
                RefLiveSet s = RefCatalog.Live("td.sodo");
                sodo = s != null && s.Title.EndsWith("So do DC.gsi", StringComparison.OrdinalIgnoreCase) && s.At >= since;
            }
            r["sodo"] = sodo;

            // buoc 2 bo qua la buoc khong lam the nao: ho so o tren la bang chung du
            r["chuyenbs"] = p != null;
            // Uses a prefix test, so any plan grade beginning with "kinhvi_lt" passes, whereas
            // Verify requires the exact value.
            r["binhsai"] = p != null && p.PlanGrade.StartsWith("kinhvi_lt", StringComparison.Ordinal);

            r["baocao"] = ReportFile(db, since) != null;

            r["veluoi"] = p != null && NetworkDrawn(db, p.Name);
            // Uses the planar distance and the height difference, with the same tolerances as
            // Verify; a missing height fails the point.
            r["danhmuc"] = Truth.All(t =>
            {
                ControlPoint c = catalog.FirstOrDefault(x => x.Name.Equals(t.Name, StringComparison.OrdinalIgnoreCase));
                return c != null && Math.Sqrt((c.N - t.N) * (c.N - t.N) + (c.E - t.E) * (c.E - t.E)) <= PlanTol &&
                       Math.Abs((c.H ?? double.NaN) - t.H.Value) <= HeightTol;
            });
            return r;
        }

        /// <summary>
        /// No action is taken when a step is entered.
        /// </summary>
        public void Entered(Document doc, LessonStep step) { }


        /// <summary>
        /// Returns the most recently saved project that passes FromBook, or null when none does.
        /// </summary>
        private static AdjProject Project(Database db) =>
            SurveyStore.ListAdjust(db).Where(FromBook).OrderByDescending(p => p.Saved).FirstOrDefault();

        /// <summary>Hồ sơ dựng từ sổ đo bài 2 — phép thử nằm ở đây.</summary>
        private static bool FromBook(AdjProject p)
        {
            // Collects the trimmed point names, compared without regard to case, from every
            // observation not marked Off. The project counts as built from the book only if every
            // one of the lesson's new points appears among them.
            HashSet<string> names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (DirectionObs o in p.Directions.Where(x => !x.Off)) { names.Add(o.At.Trim()); names.Add(o.To.Trim()); }
            foreach (SlopeObs o in p.Slopes.Where(x => !x.Off)) { names.Add(o.From.Trim()); names.Add(o.To.Trim()); }
            foreach (DistObs o in p.Distances.Where(x => !x.Off)) { names.Add(o.From.Trim()); names.Add(o.To.Trim()); }
            foreach (AngleObs o in p.Angles.Where(x => !x.Off)) { names.Add(o.At.Trim()); names.Add(o.Fore.Trim()); }
            return SurveyLesson2Data.NewPoints.All(names.Contains);
        }

        /// <summary>Đã vẽ lưới của đúng hồ sơ này ngay trong bản vẽ — thẻ lên xanh mới đáng.</summary>
        private static bool NetworkDrawn(Database db, string project)
        {
            // Returns at the first non-erased model-space entity on layer TD-LUOI_BS whose tag
            // equals the project's tag, so one matching entity is enough.
            string tag = AdjustService.Tag(project);
            using (Transaction tr = db.TransactionManager.StartOpenCloseTransaction())
            {
                foreach (ObjectId id in (BlockTableRecord)tr.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(db), OpenMode.ForRead))
                {
                    if (id.IsErased) continue;
                    Entity e = tr.GetObject(id, OpenMode.ForRead) as Entity;
                    if (e != null && e.Layer.Equals("TD-LUOI_BS", StringComparison.OrdinalIgnoreCase) &&
                        DrawHelper.TagOf(e) == tag) return true;
                }
            }
            return false;
        }

        private static string ReportFile(Database db, DateTime since)
        {
            try
            {
                // An unsaved drawing, which has no filename, or a missing folder means no report.
                string dir = string.IsNullOrEmpty(db.Filename) ? null : Path.GetDirectoryName(db.Filename);
                if (dir == null || !Directory.Exists(dir)) return null;  // chi kiem tra, khong tao do OpenFile
                // Takes the first .xlsx written at or after the demo's creation time, whatever its
                // name, and skips the "~$" lock files that Excel leaves behind.
                return Directory.EnumerateFiles(dir, "*.xlsx")
                    .FirstOrDefault(f => new FileInfo(f).LastWriteTime >= since &&
                                         !Path.GetFileName(f).StartsWith("~$", StringComparison.Ordinal));
            }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
            {
                // Folder read failures are logged and treated as "no report" rather than raised.
                Log.Info("Bài TD2: không đọc được thư mục tệp demo — " + ex.Message);
                return null;
            }
        }

        // ---------------------------------------------------------- help

        /// <summary>Làm giúp từng bước của bài.</summary>
        public void Help(Document doc, LessonStep step)
        {
            Database db = doc.Database;
            // The whole switch runs while the document is locked, because the steps write to the
            // drawing database.
            using (doc.LockDocument())
            switch (step.Key)
            {
                case "sodo":
                    FieldBook b1 = Book(db);
                    // The book is computed against the known points from the drawing's catalog.
                    // Its checks are then published under "td.sodo" with the book name as title,
                    // and that is what Check matches later.
                    FieldBookResult r1 = FieldBookCalc.Run(b1, Known(db));
                    RefCatalog.Publish("td.sodo", b1.Name,
                        r1.Checks.Select(c => new RefLive(c.Item, c.Value, c.Limit, c.Pass, c.Clause)),
                        new[] { string.Format("{0}: {1} trạm, {2} lần ngắm (làm giúp bài TD2)", b1.Format, b1.Stations.Count, b1.ShotCount) }
                            .Concat(r1.Warnings.Select(w => "⚠ " + w)));
                    // Counts only the checks whose Pass is false.
                    int failed = r1.Checks.Count(c => c.Pass == false);
                    doc.Editor.WriteMessage(string.Format("\n[ZALDELIA] Làm giúp: sổ đo {0} — {1} trạm, {2} lần ngắm; {3} chỉ tiêu kiểm tra",
                            b1.Name, b1.Stations.Count, b1.ShotCount, r1.Checks.Count) +
                        (failed > 0 ? string.Format(", {0} KHÔNG ĐẠT", failed) : ", đều đạt") + ".\n");
                    break;

                case "chuyenbs":
                    EnsureProject(db);
                    break;

                case "binhsai":
                    AdjProject p3 = EnsureProject(db);
                    // Fixes the plan and height grades before running the adjustment. The fresh
                    // Saved stamp makes Project pick this record as the newest.
                    p3.PlanGrade = "kinhvi_lt";
                    p3.HeightGrade = "lg_lothien";
                    AdjustOutcome o3 = Run(db, p3);
                    p3.Saved = DateTime.Now;
                    SurveyStore.SaveAdjust(db, p3, p3.Name);
                    doc.Editor.WriteMessage("\n[ZALDELIA] Làm giúp: bình sai \"" + p3.Name + "\" — " +
                        (o3.AllPass ? "các chỉ tiêu đạt hạn sai" : "CÓ CHỈ TIÊU KHÔNG ĐẠT") + ".\n");
                    break;

                case "baocao":
                    AdjProject p4 = Project(db);
                    if (p4 == null)
                        throw new UserException("Chưa có hồ sơ bình sai — làm bước 2, 3 trước.");
                    AdjustOutcome o4 = Run(db, p4);
                    string dir4 = Path.GetDirectoryName(db.Filename);
                    // The report goes beside the drawing, or into the demo default folder when the
                    // drawing has no directory. It is named "<drawing name> - Binh sai.xlsx".
                    string path4 = Path.Combine(string.IsNullOrEmpty(dir4) ? DemoDrawingBuilder.DefaultFolder : dir4,
                        Path.GetFileNameWithoutExtension(db.Filename) + " - Binh sai.xlsx");
                    AdjustService.WriteExcel(path4, p4, o4);
                    doc.Editor.WriteMessage("\n[ZALDELIA] Làm giúp: đã xuất " + Path.GetFileName(path4) + ".\n");
                    break;

                case "veluoi":
                    AdjProject p5 = Project(db);
                    if (p5 == null)
                        throw new UserException("Chưa có hồ sơ bình sai — làm bước 2, 3 trước.");
                    // The adjustment is rerun so that the network is drawn from current results.
                    AdjustService.DrawNetwork(db, p5, Run(db, p5), SurveySettings.Load(), 1000);
                    break;

                case "danhmuc":
                    AdjProject p6 = Project(db);
                    if (p6 == null)
                        throw new UserException("Chưa có hồ sơ bình sai — làm bước 2, 3 trước.");
                    // Item4 of the returned tuple holds the points handed to ControlPointDrawer;
                    // nothing is drawn when it is empty. The controller refresh runs in every
                    // case.
                    var done = AdjustService.SaveToCatalog(db, p6, Run(db, p6));
                    if (done.Item4.Count > 0)
                        ControlPointDrawer.Draw(db, done.Item4, SurveySettings.Load());
                    SurveyController.Instance.Refresh(doc);
                    break;

                default:
                    // Any step key not listed raises a user-facing error that names the step's
                    // title.
                    throw new UserException("Bước \"" + step.Title + "\" chưa có làm giúp.");
            }
        }

        // ---------------------------------------------------------- chuỗi tính (dùng chung tính + run)

        /// <summary>
        /// Sổ đo lưới: đọc file gsi cạnh bản vẽ nếu còn, không thì dựng lại từ Data.
        /// </summary>
        private static FieldBook Book(Database db)
        {
            // If the GSI file sits next to a saved drawing, it is read from disk. Otherwise the
            // book is rebuilt from the demo text and given the same name, so both paths produce
            // the same book name.
            string name = Path.GetFileNameWithoutExtension(db.Filename) + " So do DC.gsi";
            string dir = string.IsNullOrEmpty(db.Filename) ? null : Path.GetDirectoryName(db.Filename);
            string path = dir == null ? "" : Path.Combine(dir, name);
            if (path.Length > 0 && File.Exists(path)) return FieldBookReader.Read(path);
            FieldBook b = FieldBookReader.Parse(SurveyLesson2Data.GsiText(Data), ".gsi");
            b.Name = name;
            return b;
        }

        private static Dictionary<string, (double? N, double? E, double? H)> Known(Database db)
        {
            // Points are grouped by name without regard to case, and the first catalog entry wins
            // when a name is duplicated. N and E are widened to nullable to fit the tuple, while H
            // is already nullable.
            return SurveyStore.ListPoints(db).GroupBy(c => c.Name, StringComparer.OrdinalIgnoreCase)
                .ToDictionary(g => g.Key, g => ((double?)g.First().N, (double?)g.First().E, g.First().H),
                              StringComparer.OrdinalIgnoreCase);
        }

        /// <summary>Hồ sơ dựng theo sổ đo + ghi vào bản vẽ, nếu chưa có hồ sơ nào của bài.</summary>
        private static AdjProject EnsureProject(Database db)
        {
            // An existing book project is reused as is. Only when none exists must every known
            // mark be in the catalog, otherwise a user error is thrown before anything is built.
            AdjProject p = Project(db);
            if (p != null) return p;
            var known = Known(db);
            foreach (ControlPoint m in SurveyLesson2Data.KnownMarks(Data))
                if (!known.ContainsKey(m.Name))
                    throw new UserException("Danh mục mốc thiếu " + m.Name + " (tệp demo của bài có sẵn M1–M4) — nhập lại mốc hoặc tạo tệp demo mới.");
            FieldBook b = Book(db);
            FieldBookResult r = FieldBookCalc.Run(b, known);
            p = FieldBookCalc.ToProject(b, r, true, known: known);
            p.ThreeD = true;
            string name = "Đường chuyền DC";
            // Produces a free name: the base name first, then "(2)", "(3)" and so on until
            // FindAdjust finds nothing under that name.
            for (int i = 2; SurveyStore.FindAdjust(db, name) != null; i++) name = "Đường chuyền DC" + " (" + i + ")";
            p.Name = name;
            p.Saved = DateTime.Now;
            SurveyStore.SaveAdjust(db, p);
            return p;
        }

        private static AdjustOutcome Run(Database db, AdjProject p)
        {
            // Uses the stored tolerances, the project's approximation setting and the drawing's
            // coordinate system. When no result comes out, the plan error is reported first, then
            // the height error, then a fallback message.
            AdjustOutcome o = AdjustRun.Run(p, ToleranceStore.Load(), p.UseApprox, SurveyStore.GetSystem(db));
            if (!o.AnyResult)
                throw new UserException("Không tính được hồ sơ: " + (o.PlanError ?? o.HeightError ?? "chưa có trị đo"));
            return o;
        }

        // ---------------------------------------------------------- summary

        public List<string> Summary(Document doc)
        {
            Database db = doc.Database;
            List<ControlPoint> catalog = SurveyStore.ListPoints(db);
            // Produces one line per true point, pairing the truth with the learner's values. For
            // example, N and E differences of 0.003 and 0.004 give a plan offset of 5 mm, and a
            // height difference of -0.012 prints as "-12 mm".
            List<string> l = new List<string> { "Đáp số (toạ độ \"thật\" của bộ số liệu — sổ đo cộng sai số đo nhỏ trong hạn sai):" };
            foreach (ControlPoint t in Truth)
            {
                ControlPoint c = catalog.FirstOrDefault(x => x.Name.Equals(t.Name, StringComparison.OrdinalIgnoreCase));
                string line = c == null ? "chưa có trong danh mục" :
                    "anh/chị: X " + c.N.ToString("0.000") +
                    " Y " + c.E.ToString("0.000") +
                    " H " + (c.H.HasValue ? c.H.Value.ToString("0.000", System.Globalization.CultureInfo.InvariantCulture) : "—") +
                    " — lệch mặt bằng " + (Math.Sqrt((c.N - t.N) * (c.N - t.N) + (c.E - t.E) * (c.E - t.E)) * 1000).ToString("0") + " mm" +
                    (c.H.HasValue ? ", độ cao " + ((c.H.Value - t.H.Value) * 1000).ToString("+0;-0") + " mm" : "");
                l.Add(string.Format("• {0}: X {1:0.000}  Y {2:0.000}  H {3:0.000} — {4}", t.Name, t.N, t.E, t.H, line));
            }
            AdjProject p = Project(db);
            if (p != null)
            {
                try
                {
                    AdjustOutcome o = Run(db, p);
                    // Shows the grade's display name from the tolerance store, or the raw grade
                    // code when none is found. m₀ and the redundancy are added only when a plan
                    // result exists.
                    l.Add("Hồ sơ \"" + p.Name + "\" (" + (ToleranceStore.Load().Find(p.PlanGrade)?.Name ?? p.PlanGrade) + "): " +
                        (o.AllPass ? "mọi chỉ tiêu đạt hạn sai." : "CÓ chỉ tiêu không đạt — xem thẻ Kết quả của hộp Bình sai.") +
                        (o.Plan == null ? "" : " m₀ = " + o.Plan.M0.ToString("0.0") + "\", " + o.Plan.Redundancy + " trị đo thừa."));
                }
                catch (UserException e) { l.Add(e.Message); }
            }
            l.Add("Lệch vài mm – 2 cm so với đáp số là bình thường (sai số đo); lệch hàng mét: kiểm lại điểm gốc, kiểu góc, cấp hạng.");
            return l;
        }

        // ---------------------------------------------------------- verify

        public List<(bool Pass, string Line)> Verify(Document doc)
        {
            Database db = doc.Database;
            List<(bool, string)> l = new List<(bool, string)>();
            List<ControlPoint> catalog = SurveyStore.ListPoints(db);
            foreach (ControlPoint t in Truth)
            {
                ControlPoint c = catalog.FirstOrDefault(x => x.Name.Equals(t.Name, StringComparison.OrdinalIgnoreCase));
                if (c == null) { l.Add((false, t.Name + ": không có trong danh mục")); continue; }
                // Uses the true planar distance, as Check does.
                double dp = Math.Sqrt((c.N - t.N) * (c.N - t.N) + (c.E - t.E) * (c.E - t.E));
                // A missing height turns into NaN. Since any comparison with NaN is false, that
                // point always fails.
                double dh = Math.Abs((c.H ?? double.NaN) - t.H.Value);
                l.Add((dp <= PlanTol && dh <= HeightTol, t.Name + ": lệch mặt bằng " + (dp * 1000).ToString("0.0") + " mm (≤ " + (PlanTol * 1000).ToString("0") + "), độ cao " + (dh * 1000).ToString("0.0") + " mm (≤ " + (HeightTol * 1000).ToString("0") + ")"));
            }
            AdjProject p = Project(db);
            // The plan grade must equal "kinhvi_lt" exactly here.
            l.Add((p != null && p.PlanGrade == "kinhvi_lt", "hồ sơ bình sai: " + (p == null ? "không có" : p.Name + ", cấp " + p.PlanGrade + " / " + p.HeightGrade)));
            if (p != null)
            {
                // Unlike Summary, a UserException from Run is not caught here, so it leaves
                // Verify.
                AdjustOutcome o = Run(db, p);
                l.Add((o.AllPass, "mọi chỉ tiêu hạn sai đạt"));
                l.Add((NetworkDrawn(db, p.Name), "đã vẽ sơ đồ lưới"));
            }
            // Uses the same time bound as Check, so both agree on which Excel file counts.
            string rep = ReportFile(db, DemoDrawingBuilder.ReadInfo(db)?.CreatedAt ?? DateTime.MinValue);
            l.Add((rep != null, "báo cáo Excel: " + (rep != null ? Path.GetFileName(rep) : "không có")));
            return l;
        }
    }
}
