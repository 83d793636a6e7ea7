/*
 * Registers three AutoCAD commands that all begin with Linked, which resolves the drawing's
 * drill-hole project file, links a suggested file when needed, opens it and refuses projects
 * without holes. The quality command shows a dialog and may continue into DrawPoints, while the
 * points command goes straight there; both compute seam quality rows and write labels at each
 * hole. The iso-line command computes the rows once, lets a dialog preview how many holes each
 * seam and kind would use, and saves the chosen style under a document lock. It then gathers an
 * optional boundary and fault polylines (the project's own plus any picked on the drawing), builds
 * a TIN and draws the contours. Shape turns any picked drawing curve into XY vertices for
 * boundaries and faults.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using DraneVik.Plugin.Core;
using DraneVik.Plugin.Features.Geology.Logic;
using DraneVik.Plugin.Features.Geology.Reserve.Logic;
using DraneVik.Plugin.Features.Geology.Reserve.UI;
using DraneVik.Plugin.Features.Geology.UI;
using DraneVik.Plugin.Features.OpenPit;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;

namespace DraneVik.Plugin.Features.Geology.Reserve
{
    /// <summary>
    /// Lệnh địa chất vỉa — ZALDELIA_DC_CHIEUDAY (bảng chất lượng → ghi chiều dày/độ tro từng lỗ
    /// khoan lên bản vẽ), ZALDELIA_DC_DIEMCD (chỉ ghi điểm chiều dày) và ZALDELIA_DC_DANGTRI (bình đồ
    /// đẳng trị: nội suy TIN giữa các lỗ khoan, có ranh giới và đứt gãy).
    /// </summary>
    public class ReserveCommands
    {
        /// <summary>
        /// Dự án liên kết của bản vẽ; không có thì thử tệp gợi ý (GeologyService.SuggestPath) và
        /// ghép liên kết luôn. Vẫn không có thì báo để gõ ZALDELIA_DC_LOKHOAN trước.
        /// </summary>
        internal static (GeoProject Project, string Path) Linked(Document doc)
        {
            // The result is tested by Length, so it is treated as non-null; an empty path or a
            // file that no longer exists triggers the fallback.
            string path = GeologyService.LinkedPath(doc);
            if (path.Length == 0 || !File.Exists(path))
            {
                var auto = GeologyService.SuggestPath(doc);
                // The suggestion is accepted only if that file exists; otherwise path keeps the
                // stale or empty linked value, and the next check throws.
                if (auto != null && auto.Length > 0 && File.Exists(auto)) path = auto;
            }
            if (path.Length == 0 || !File.Exists(path))
                throw new UserException("Bản vẽ chưa có dự án địa chất — gõ ZALDELIA_DC_LOKHOAN " +
                    "nhập lỗ khoan rồi bấm Lưu (tệp .thgdc cạnh bản vẽ) trước.");
            // Paths are compared case-insensitively, and the link is rewritten only when the
            // resolved path differs, so a drawing that is already linked is not written to on
            // every run.
            if (!string.Equals(path, GeologyService.LinkedPath(doc), StringComparison.OrdinalIgnoreCase))
                GeologyService.Link(doc, path); // tự ghép — nhớ luôn cho bản vẽ này
            var project = GeologyService.Open(path);
            // A project with zero holes is rejected here, so every caller can assume it has at
            // least one hole.
            if (project.Holes.Count == 0)
                throw new UserException($"Dự án {path} chưa có lỗ khoan — gõ ZALDELIA_DC_LOKHOAN để nhập.");
            return (project, path);
        }

        [CommandMethod("ZALDELIA_DC_CHIEUDAY")]
        public void Quality() => CommandGuard.Run("ZALDELIA_DC_CHIEUDAY", (doc, ed) =>
        {
            var (p, path) = Linked(doc);
            var rocks = GeologyService.LoadRocks();

            // Bảng chất lượng: chỉnh mẫu lỗi → ghi chiều dày, vẽ điểm hoặc đóng.
            var (action, seam) = SeamQualityDialog.Show(p, path, rocks);
            // Only the DrawPoints action continues, and the seam from the dialog is passed along;
            // DrawPoints prompts for a seam only when this string is empty.
            if (action == QualityAction.DrawPoints) DrawPoints(doc, ed, p, rocks, seam);
        });

        [CommandMethod("ZALDELIA_DC_DIEMCD")]
        public void QualityPoints() => CommandGuard.Run("ZALDELIA_DC_DIEMCD", (doc, ed) =>
        {
            var (p, _) = Linked(doc);
            // Passing an empty seam makes DrawPoints ask the user which seam to use.
            DrawPoints(doc, ed, p, GeologyService.LoadRocks(), "");
        });

        /// <summary>
        /// Ghi điểm chiều dày tính trữ lượng / độ tro của một vỉa lên bản vẽ; hỏi vỉa (khi chưa
        /// chọn) và cao chữ.
        /// </summary>
        private static void DrawPoints(Document doc, Editor ed, GeoProject p, RockTable rocks, string seam)
        {
            var seamNames = GeologyService.SeamNames(p, rocks);
            if (seamNames.Count == 0)
                throw new UserException("Dự án chưa có lỗ khoan nào gặp vỉa (tên vỉa ở cột 5 tệp lỗ khoan).");
            // GeoRecent keeps the last chosen seam between runs; the default is that seam, matched
            // case-insensitively, or else the first seam name.
            var recent = GeoRecent.Load();
            if (seam.Length == 0)
            {
                string def = seamNames.FirstOrDefault(x =>
                    string.Equals(x, recent.QualitySeam, StringComparison.OrdinalIgnoreCase)) ?? seamNames[0];
                var pso = new PromptStringOptions($"\nVỉa ({string.Join(", ", seamNames)})")
                { DefaultValue = def, UseDefaultValue = true, AllowSpaces = true };
                var sr = ed.GetString(pso);
                if (sr.Status != PromptStatus.OK) return;
                // Input is trimmed and matched case-insensitively, and the project's own spelling
                // is kept; for example, typing " v8 " selects "V8" if it is listed. An unknown
                // name throws instead of prompting again.
                seam = seamNames.FirstOrDefault(x =>
                           string.Equals(x, sr.StringResult.Trim(), StringComparison.OrdinalIgnoreCase))
                       ?? throw new UserException($"Không có vỉa \"{sr.StringResult.Trim()}\" trong dự án (có: {string.Join(", ", seamNames)}).");
            }
            // The seam is saved even when it came from the dialog, so the next prompt defaults to
            // it.
            recent.QualitySeam = seam;
            recent.Save();

            var peo = new PromptDoubleOptions("\nCao chữ (m bản vẽ)")
            { DefaultValue = GeologyService.LoadStyle(doc.Database).TextHeight };
            // The prompt refuses zero and negative input, so the text height passed to the drawer
            // is always positive.
            peo.UseDefaultValue = true; peo.AllowNegative = false; peo.AllowZero = false;
            var pr = ed.GetDouble(peo);
            if (pr.Status != PromptStatus.OK) return;

            // Rows are computed for the whole project, and the seam name goes to the drawer
            // separately; problems are used only for the error count below.
            var (rows, problems) = SeamQuality.Compute(p, rocks);
            var (drawn, noAsh) = IsoMapDrawer.DrawQualityPoints(doc, seam, rows, pr.Value);
            ed.WriteMessage($"\n[ZALDELIA] Vỉa {seam}: {drawn} điểm chiều dày tính trữ lượng / độ tro " +
                $"(layer DC-DIEM_CHIEU_DAY){(noAsh > 0 ? $", {noAsh} lỗ khoan chưa có độ tro (chỉ ghi chiều dày)" : "")}.");
            // Only problems flagged Error are counted; other problems are not reported here.
            int errors = problems.Count(x => x.Error);
            if (errors > 0)
                ed.WriteMessage($"\n  {errors} lỗi mẫu phân tích — xem ZALDELIA_DC_CHIEUDAY.");
            ed.WriteMessage("\n");
        }


        /// <summary>
        /// Bình đồ đẳng trị của một vỉa: hộp thoại chọn vỉa và đặc trưng, tùy chọn ranh giới
        /// (polyline kín chọn trên bản vẽ) và đứt gãy (của dự án + đường chọn thêm); nội suy TIN
        /// giữa các lỗ khoan rồi vẽ đường và nhãn.
        /// </summary>
        [CommandMethod("ZALDELIA_DC_DANGTRI")]
        public void IsoLines() => CommandGuard.Run("ZALDELIA_DC_DANGTRI", (doc, ed) =>
        {
            var (p, path) = Linked(doc);
            var rocks = GeologyService.LoadRocks();
            // The quality rows are computed once and shared by the dialog's preview callback and
            // the final build, so both work from the same points.
            var (seams, problems) = SeamQuality.Compute(p, rocks);
            var seamNames = GeologyService.SeamNames(p, rocks);
            if (seamNames.Count == 0)
                throw new UserException("Dự án chưa có lỗ khoan nào gặp vỉa (tên vỉa ở cột 5 tệp lỗ khoan).");

            var style = IsoMapDrawer.LoadStyle(doc.Database);
            // The callback runs the same IsoMap.Points call as the build below, so the dialog can
            // show for each seam and kind how many holes would be used and which would be skipped.
            var proposal = IsoMapDialog.Show(style, seamNames, (seam, kind) =>
            {
                var skipped = new List<string>();
                int n = IsoMap.Points(seams, seam, kind, skipped).Count;
                return (n, skipped);
            }, Path.GetFileName(path));
            // Null means the dialog was cancelled; nothing is saved or drawn.
            if (proposal == null) return;
            // The style is written to the drawing database, so the document is locked for that
            // write.
            using (doc.LockDocument()) IsoMapDrawer.SaveStyle(doc.Database, proposal);

            List<(double X, double Y)> boundary = null;
            if (proposal.PickBoundary)
            {
                var opt = new PromptEntityOptions("\nChọn polyline kín làm ranh giới");
                opt.SetRejectMessage("\nChỉ chọn đường cong (polyline, spline, đường tròn…).");
                // Passing false also admits subclasses of Curve, such as polylines, splines and
                // circles.
                opt.AddAllowedClass(typeof(Curve), false);
                var ent = ed.GetEntity(opt);
                if (ent.Status != PromptStatus.OK) return;
                boundary = Shape(doc.Database, ent.ObjectId);
                // Fewer than 3 vertices cannot enclose an area; a null result from Shape, meaning
                // the entity is not a curve, also ends here.
                if (boundary == null || boundary.Count < 3)
                    throw new UserException("Ranh giới phải là đường kín có ít nhất 3 đỉnh.");
            }

            // The project fault count is recorded before picking, because PickFaultLines appends
            // to this same list; FaultCountText needs both counts.
            var faultPolylines = ProjectFaults(p);
            int projectFaults = faultPolylines.Count;
            // Only Cancel aborts; any other status, including Enter with nothing picked, continues
            // with the faults collected so far.
            if (proposal.PickFaults && PickFaultLines(doc, ed, faultPolylines) == PromptStatus.Cancel)
                return; // Esc — không vẽ gì

            List<string> skipped = new List<string>();
            // Points fills skipped with holes it leaves out; at most the first 8 are listed in the
            // report.
            var indexed = IsoMap.Points(seams, proposal.Seam, proposal.Kind, skipped);
            IsoResult result;
            try
            {
                // Exceptions of these two types from the build are rethrown as UserException with
                // the same message text.
                result = IsoMap.Build(indexed, proposal.Interval, proposal.MajorEvery, boundary,
                    faultPolylines, proposal.MaxEdge);
            }
            catch (InvalidOperationException ex) { throw new UserException(ex.Message); }
            catch (ArgumentException ex) { throw new UserException(ex.Message); }

            var (lines, texts, steep) = IsoMapDrawer.Draw(doc, proposal, indexed, result);
            string kindName = IsoMap.KindName(proposal.Kind);
            // The interval is labelled using itself as the rounding step, and the min and max
            // levels to 0.01; the non-breaking space keeps the number and its unit together.
            ed.WriteMessage($"\n[ZALDELIA] Bình đồ {kindName} vỉa {proposal.Seam}: {indexed.Count} lỗ khoan, " +
                $"{result.Tin.TriangleCount} tam giác, {lines} đường " +
                $"(khoảng đều {IsoMap.Label(proposal.Interval, proposal.Interval)}\u00A0" +
                $"{IsoMap.Unit(proposal.Kind)}, mức {IsoMap.Label(result.Tin.MinZ, 0.01)} … " +
                $"{IsoMap.Label(result.Tin.MaxZ, 0.01)}), {texts} nhãn" +
                (steep > 0 ? $", {steep} góc dốc tại lỗ khoan" : "") + $" — layer {IsoMapDrawer.LineLayer(proposal.Kind)}, DC-DANG_TRI_CHU.");
            if (faultPolylines.Count > 0)
                ed.WriteMessage($"\n  Đứt gãy: {FaultCountText(projectFaults, faultPolylines.Count)}, " +
                    $"bỏ {result.FaultCut} tam giác cắt qua đứt gãy.");
            foreach (string warning in result.Warnings) ed.WriteMessage($"\n  {warning}");
            if (skipped.Count > 0)
                ed.WriteMessage($"\n  Bỏ {skipped.Count} lỗ khoan: " +
                    $"{string.Join("; ", skipped.Take(8))}{(skipped.Count > 8 ? "…" : "")}");
            // Unfixed analysis-sample errors are reported only for ash and total-powder maps.
            if (proposal.Kind is IsoKind.Ash or IsoKind.TotalPowder)
            {
                int errors = problems.Count(x => x.Error);
                if (errors > 0)
                    ed.WriteMessage($"\n  {errors} lỗi mẫu phân tích chưa sửa — xem ZALDELIA_DC_CHIEUDAY.");
            }
            ed.WriteMessage("\n  Đường đẳng trị là nội suy tuyến tính giữa các lỗ khoan — " +
                "kiểm và chỉnh tay theo hiểu biết vỉa (đứt gãy, vát vỉa, công trình lò).\n");
        });

        /// <summary>
        /// Đứt gãy của dự án (ít nhất 2 đỉnh) → danh sách polyline cho bình đồ đẳng trị.
        /// </summary>
        internal static List<IReadOnlyList<(double X, double Y)>> ProjectFaults(GeoProject p) =>
            p.Faults.Select(f => f.Points).Where(x => x.Count >= 2)
                .Select(IReadOnlyList<(double X, double Y)> (x) => x).ToList();

        /// <summary>Chọn thêm đường đứt gãy trên bản vẽ (line/polyline/spline/arc); Enter = không
        /// chọn thêm. Trả trạng thái chọn (Esc = hủy).</summary>
        internal static PromptStatus PickFaultLines(Document doc, Editor ed,
            List<IReadOnlyList<(double X, double Y)>> faults)
        {
            // When project faults exist, the prompt tells the user how many are already included.
            var pso = new PromptSelectionOptions
            {
                MessageForAdding = faults.Count > 0
                    ? $"\nChọn thêm đường đứt gãy (đã có {faults.Count} đứt gãy của dự án; Enter = xong)"
                    : "\nChọn các đường đứt gãy (Enter = xong)"
            };
            // The DXF start-name filter limits the selection to lines, polylines, splines and
            // arcs; circles and ellipses cannot be picked here.
            var sel = ed.GetSelection(pso, new SelectionFilter(new[]
            {
                new TypedValue((int)DxfCode.Start, "LINE,LWPOLYLINE,POLYLINE,SPLINE,ARC")
            }));
            if (sel.Status == PromptStatus.OK)
                foreach (ObjectId id in sel.Value.GetObjectIds())
                {
                    // Each picked entity becomes a vertex list; shapes with fewer than 2 vertices
                    // are dropped without a message.
                    var shape = Shape(doc.Database, id);
                    if (shape != null && shape.Count >= 2) faults.Add(shape);
                }
            // The status is returned even after shapes were added on OK; the caller acts only on
            // Cancel.
            return sel.Status;
        }

        internal static string FaultCountText(int project, int total)
        {
            // Example: project 3 and total 5 give "3 … + 2 …"; the caller only calls this when
            // total is above 0, so the 0 == 0 case does not arise there.
            if (project == total) return $"{total} đứt gãy của dự án";
            if (project == 0) return $"{total} đường chọn trên bản vẽ";
            return $"{project} đứt gãy của dự án + {total - project} đường chọn thêm";
        }

        /// <summary>Đỉnh của đường trên bản vẽ — loại đọc được đỉnh trực tiếp qua DrawHelper.Xy;
        /// đường cong khác (spline, arc, ellipse) chia đều theo chiều dài.</summary>
        internal static List<(double X, double Y)> Shape(Database db, ObjectId id)
        {
            // A read-only open-close transaction is used; it is disposed by using and never
            // committed.
            using var tr = db.TransactionManager.StartOpenCloseTransaction();
            if (tr.GetObject(id, OpenMode.ForRead) is not Entity ent) return null;
            // A non-null list means DrawHelper read the vertices directly; null means the curve
            // must be sampled.
            var listed = DrawHelper.Xy(ent, tr);
            if (listed != null) return listed;
            if (ent is not Curve curve) return null;
            // The distance at EndParam is the full length of the curve.
            double length = curve.GetDistanceAtParameter(curve.EndParam);
            // The curve gets one step per 2 drawing units, clamped to 16..400; length 100 gives 50
            // steps (51 points), length 10 gives 16, and length 2000 gives 400.
            int steps = Math.Max(16, Math.Min(400, (int)(length / 2)));
            var pts = new List<(double X, double Y)>();
            for (int i = 0; i <= steps; i++)
            {
                // Math.Min stops rounding in length * i / steps from producing a distance past the
                // curve's end.
                Point3d p = curve.GetPointAtDist(Math.Min(length, length * i / steps));
                pts.Add((p.X, p.Y));
            }
            // On a closed curve the last sample repeats the start point, so it is removed and the
            // ring is left implicitly closed.
            if (curve.Closed && pts.Count > 1) pts.RemoveAt(pts.Count - 1);
            return pts;
        }
    }
}
