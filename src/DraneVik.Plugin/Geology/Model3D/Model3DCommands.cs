/*
 * Registers two commands that load the geology project linked to the drawing, show a settings
 * dialog and save the chosen style into the drawing. One command then draws 3D boreholes and the
 * other draws seam roof and floor surfaces. Both start with Project, which rejects a project
 * without holes and keeps the drawing's link in step with the project path. The surface command
 * gathers seam points for each side, optionally clips by a picked boundary and faults,
 * triangulates, draws, and reports counts and warnings on the command line. Private helpers build
 * a five-hole sample project and read back tagged 3D polylines and entity counts from model space.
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
using DraneVik.Plugin.Features.Geology.Logic;
using DraneVik.Plugin.Features.Geology.Model3D.UI;
using DraneVik.Plugin.Features.Geology.Reserve;
using DraneVik.Plugin.Features.OpenPit;
using DraneVik.Plugin.Features.OpenPit.Logic;

namespace DraneVik.Plugin.Features.Geology.Model3D
{
    /// <summary>
    /// Lỗ khoan 3D + bề mặt vỉa dựng từ số liệu lỗ khoan.
    /// </summary>
    public class Model3DCommands
    {
        /// <summary>
        /// Returns the linked project and its path; callers show an empty path as not saved. A
        /// project with no holes throws a user error, so callers can rely on at least one hole.
        /// </summary>
        private static (GeoProject, string) Project(Document doc)
        {
            var (p, path, _) = GeologyCommands.OpenLinked(doc);
            if (p.Holes.Count == 0)
            {
                throw new UserException("Bản vẽ chưa có dự án địa chất có lỗ khoan — gõ ZALDELIA_DC_LOKHOAN để nhập lỗ khoan (tệp txt).");
            }

            // Re-links only when a path exists and differs from the stored link ignoring case. An
            // unsaved project never overwrites the link, and a case-only difference causes no
            // write.
            if (path.Length > 0 && !string.Equals(path, GeologyService.LinkedPath(doc), StringComparison.OrdinalIgnoreCase))
            {
                GeologyService.Link(doc, path);
            }

            return (p, path);
        }

        [CommandMethod("ZALDELIA_DC_LK3D")]
        public void Holes3D()
        {
            CommandGuard.Run("ZALDELIA_DC_LK3D", (doc, ed) =>
            {
                var (p, path) = Project(doc);
                var rocks = GeologyService.LoadRocks();
                // Each dialog choice pairs the hole name with a label such as "42.5 m · cong ·
                // V1". The label gives the bottom depth to at most two decimals, the curved marker
                // only when the hole is deviated and the project uses deviation, then the seams
                // the hole meets.
                var choices = p.Holes.Select(h =>
                {
                    var head = $"{h.Bottom:0.##} m{(h.Deviated && p.UseDeviation ? " · cong" : "")}";
                    var seams = p.SeamsOf(h, rocks);
                    return (h.Name, head + (seams != null && seams.Count > 0 ? " · " + string.Join(", ", seams.Select(x => x.Seam)) : ""));
                }).ToList();
                var style = Bore3DDialog.Show(Model3DService.LoadStyle(doc.Database), choices,
                    path.Length > 0 ? Path.GetFileName(path) : "(chưa lưu)");
                // A null style means the dialog was cancelled, so nothing is saved or drawn.
                if (style == null)
                {
                    return;
                }
                // Saving writes into the drawing database, so it runs under a document lock that
                // is released before drawing starts.
                using (doc.LockDocument())
                {
                    Model3DService.SaveStyle(doc.Database, style);
                }
                // Lọc: vẽ hết, hoặc chỉ các lỗ khoan được tick
                var pickSet = new HashSet<string>(style.Holes, StringComparer.OrdinalIgnoreCase);
                // Names match ignoring case, so a ticked "lk1" selects hole "LK1"; ticked names
                // that are not in the project select nothing.
                var drawn = style.AllHoles ? p.Holes : p.Holes.Where(h => pickSet.Contains(h.Name)).ToList();
                int erased = 0;
                if (style.AllHoles)
                {
                    // vẽ hết: xóa hình 3D của lỗ khoan không còn trong dự án
                    var names = new HashSet<string>(p.Holes.Select(h => h.Name), StringComparer.OrdinalIgnoreCase);
                    // Tags have the form "DC3D|" plus a hole name; the prefix is cut off and the
                    // rest is compared, ignoring case, with the current hole names. This cleanup
                    // runs only in draw-all mode, so a partial draw never erases the figures of
                    // unticked holes.
                    var stale = DrawHelper.Collect(doc.Database, t =>
                        t.StartsWith("DC3D|", StringComparison.Ordinal) &&
                        !names.Contains(t.Substring("DC3D|".Length)));
                    erased += stale.Count;
                    if (stale.Count > 0)
                    {
                        // This lock lasts to the end of the if block and covers only the erase.
                        using var _ = doc.LockDocument();
                        DrawHelper.Erase(doc.Database, stale);
                    }
                }
                // DrawHoles returns the counts of holes, seam layers and pipe segments, plus
                // warnings. The pipe layer is named in the message only when pipeParts is above
                // zero.
                var (holes, seamsOut, pipeParts, warnings) = Model3DService.DrawHoles(doc, p, drawn, style, rocks);

                ed.WriteMessage($"\n[ZALDELIA] Đã vẽ {holes} lỗ khoan 3D: {seamsOut} lớp (polyline 3D, màu theo bảng mã, than nét đậm)"
                    + (pipeParts > 0 ? $", {pipeParts} đoạn ống trụ" : "") + " — layer DC-LK_3D" +
                    (pipeParts > 0 ? ", DC-LK_3D_ONG" : "") + ", DC-LK_3D_NHAN." +
                    (erased > 0 ? $" Xóa {erased} hình của lỗ khoan không còn trong dự án."
                        : ""));
                // Only the first ten warnings are printed.
                foreach (var w in warnings.Take(10))
                {
                    ed.WriteMessage("\n  " + w);
                }
                ed.WriteMessage("\n  Xoay xem: 3DORBIT (hoặc View → SE Isometric); về bình đồ: PLAN. Lớp than nét 0,70 mm (bật LWDISPLAY để thấy).\n");
            });
        }

        [CommandMethod("ZALDELIA_DC_BEMATVIA")]
        public void SeamSurfaces()
        {
            CommandGuard.Run("ZALDELIA_DC_BEMATVIA", (doc, ed) =>
            {
                var (p, path) = Project(doc);
                var rocks = GeologyService.LoadRocks();
                // An empty list means no hole meets any seam, and the command stops before the
                // dialog opens.
                var names = GeologyService.SeamNames(p, rocks);
                if (names.Count == 0)
                {
                    throw new UserException("Dự án chưa có lỗ khoan nào gặp vỉa (tên vỉa ở cột 5 tệp lỗ khoan).");
                }
                var db = doc.Database;

                // Callback for the dialog. It runs the same Gather used for the real build for the
                // chosen seam, side setting and section flag, and returns one status line per
                // side, so the user sees point counts before confirming.
                string preview(string seam, int sides, bool sec)
                {
                    var lines = new List<string>();
                    // A throwaway style is built only to reuse SideList, which turns the Sides
                    // value into the roof and/or floor sides.
                    var probe = new SeamSurfaceStyle { Sides = sides };
                    foreach (var side in probe.SideList())
                    {
                        var chk = Gather(db, p, rocks, seam, side, sec).Item1;
                        // The first error takes priority over the low-count note. With no errors
                        // but fewer than three holes (for example two), the line warns to check
                        // carefully, because fewer than three points cannot form a triangle.
                        lines.Add($"{(side == SeamSide.Roof ? "Vách" : "Trụ")}: {chk.Holes} lỗ khoan" +
                                  (sec ? $" + {chk.SectionPoints} điểm mặt cắt" : "") +
                                  (chk.Errors.Count > 0 ? " — " + chk.Errors[0] :
                                      chk.Holes < 3 ? " — ít hơn 3 lỗ khoan, kiểm kỹ" : ""));
                    }
                    return string.Join("\n", lines);
                }

                var style = SeamSurfaceDialog.Show(Model3DService.LoadSurfaceStyle(db), names, preview,
                    path.Length > 0 ? Path.GetFileName(path) : "(chưa lưu)");
                if (style == null)
                {
                    return;
                }
                using (doc.LockDocument())
                {
                    Model3DService.SaveSurfaceStyle(db, style);
                }
                // A null boundary means no clipping, and boundaryHandle then stays empty when it
                // is passed on with the result.
                List<(double X, double Y)> boundary = null;
                string boundaryHandle = "";
                if (style.PickBoundary)
                {
                    var boundaryOpts = new PromptEntityOptions("\nChọn polyline kín làm ranh giới bề mặt");
                    boundaryOpts.SetRejectMessage("\nChỉ chọn đường cong (polyline, spline, đường tròn…).");
                    // Any Curve subclass passes the picker; the vertex count is checked only after
                    // Shape converts the curve.
                    boundaryOpts.AddAllowedClass(typeof(Curve), false);
                    var boundaryPick = ed.GetEntity(boundaryOpts);
                    // Escape or any other non-OK status ends the command quietly, after the style
                    // has already been saved.
                    if (boundaryPick.Status != PromptStatus.OK)
                    {
                        return;
                    }
                    boundary = ReserveCommands.Shape(db, boundaryPick.ObjectId);
                    if (boundary == null || boundary.Count < 3)
                    {
                        throw new UserException("Ranh giới phải là đường kín có ít nhất 3 đỉnh.");
                    }
                    boundaryHandle = boundaryPick.ObjectId.Handle.ToString();
                }

                // faultsFound records the count before picking, so the message can compare it with
                // what remains after PickFaultLines.
                var faults = ReserveCommands.ProjectFaults(p);
                int faultsFound = faults.Count;
                // Only a cancel aborts; every other status keeps the current fault list.
                if (style.PickFaults && ReserveCommands.PickFaultLines(doc, ed, faults) == PromptStatus.Cancel)
                {
                    return;
                }
                if (faults.Count > 0)
                {
                    ed.WriteMessage($"\n[ZALDELIA] Ngắt nội suy qua đứt gãy: {ReserveCommands.FaultCountText(faultsFound, faults.Count)}.");
                }
                var results = new List<SeamSurfaceResult>();
                // Roof and floor are handled independently, so a failing side is reported and
                // skipped while the other side is still built.
                foreach (var side in style.SideList())
                {
                    var (check, ptWarnings) = Gather(db, p, rocks, style.Seam, side,
                        style.SectionPoints);
                    var surfName = SeamSurface.SideName(side) + " vỉa " + style.Seam;
                    if (!check.Ok)
                    {
                        ed.WriteMessage($"\n[ZALDELIA] Không dựng bề mặt {surfName}: {string.Join(" ", check.Errors)}");
                        foreach (var w in check.Warnings.Concat(ptWarnings))
                        {
                            ed.WriteMessage("\n  " + w);
                        }
                        continue;
                    }
                    TinModel tin;
                    int clipped;
                    List<string> geomWarnings;
                    // BuildTin takes the checked points, the boundary, the faults and MaxEdge. An
                    // InvalidOperationException from it skips only this side, unlike a drawing
                    // error below.
                    try
                    {
                        (tin, clipped, geomWarnings) = SeamSurface.BuildTin(check.Points, boundary, faults,
                            style.MaxEdge);
                    }
                    catch (InvalidOperationException exTin)
                    {
                        ed.WriteMessage($"\n[ZALDELIA] Không dựng được bề mặt {surfName}: {exTin.Message}");
                        continue;
                    }
                    SeamSurfaceResult res;
                    // An ArgumentException while drawing aborts the whole command as a user error,
                    // and a side already drawn earlier in the loop stays in the drawing.
                    try
                    {
                        // Warnings from the point check, the section points and the geometry are
                        // merged into one list carried by the result.
                        res = Model3DService.DrawSurface(doc, style.Seam, side, check, tin, clipped, style,
                            boundaryHandle, check.Warnings.Concat(ptWarnings).Concat(geomWarnings).ToList());
                    }
                    catch (ArgumentException exDraw)
                    {
                        throw new UserException($"Bề mặt {surfName}: {exDraw.Message}");
                    }
                    results.Add(res);
                    ed.WriteMessage($"\n[ZALDELIA] Bề mặt {res.Name} ({surfName}): {res.Holes} lỗ khoan" +
                                    (res.SectionPoints > 0 ? $" + {res.SectionPoints} điểm mặt cắt" : "") +
                                    $" → {res.Triangles} tam giác, cao độ {Model3DService.Z(res.MinZ)} … {Model3DService.Z(res.MaxZ)}" +
                                    (res.Mesh ? ", lưới mặt 3D" : "") +
                                    (res.Contours > 0 ? $", {res.Contours} đường đồng mức" : "") +
                                    (res.FaultCut > 0 ? $", bỏ {res.FaultCut} tam giác cắt qua đứt gãy" : "") +
                                    $"; điểm số liệu layer {res.PointLayer}.");
                    foreach (var w in res.Warnings.Take(10))
                    {
                        ed.WriteMessage("\n  " + w);
                    }
                }
                // When no side was built, only a newline is printed and the volume hint is
                // skipped.
                if (results.Count == 0)
                {
                    ed.WriteMessage("\n");
                    return;
                }
                // Built surfaces are recognised by their _VACH or _TRU suffix. A side that was not
                // built falls back to the default name from SurfaceName, so the hint always names
                // both surfaces.
                var roof = results.FirstOrDefault(x => x.Name.EndsWith("_VACH", StringComparison.Ordinal))?.Name
                           ?? SeamSurface.SurfaceName(style.Seam, SeamSide.Roof);
                var floor = results.FirstOrDefault(x => x.Name.EndsWith("_TRU", StringComparison.Ordinal))?.Name
                            ?? SeamSurface.SurfaceName(style.Seam, SeamSide.Floor);
                ed.WriteMessage($"\n  Bề mặt đã có trong danh sách bề mặt (bảng ZALDELIA). Khối lượng than: ZALDELIA_LT_KHOILUONG → \"Vách vỉa (bề mặt)\" = {roof}, \"Trụ vỉa (bề mặt)\" = {floor} — phần đào nằm giữa vách và trụ tính là than; mặt cắt ZALDELIA_LT_MATCAT chọn được vách / trụ vỉa như vậy." +
                                (faults.Count > 0 ? "\n  Có đứt gãy: Lộ thiên \"Cập nhật\" bề mặt sẽ dựng lại từ điểm (không ngắt đứt gãy) — sửa số liệu xong thì chạy lại lệnh này." : "") +
                                "\n  Bề mặt là nội suy tuyến tính giữa các lỗ khoan — kiểm và chỉnh theo hiểu biết vỉa (đứt gãy, vát vỉa).\n");
            });
        }

        /// <summary>
        /// Collects the data points for one seam side. Hole points come first; when sections is
        /// set, points from section drawings are added, and SectionPoints receives the hole points
        /// already found. The combined list is checked with a tolerance of 0.01, and the warnings
        /// are returned separately because Check does not receive them.
        /// </summary>
        private static (SeamPointCheck, List<string>) Gather(
            Database db, GeoProject p, RockTable rocks, string seam, SeamSide side,
            bool sections)
        {
            var warnings = new List<string>();
            var pts = SeamSurface.HolePoints(p, rocks, seam, side, warnings);
            if (sections)
            {
                pts.AddRange(Model3DService.SectionPoints(db, seam, side, pts, warnings));
            }
            return (SeamSurface.Check(pts, seam, side, 0.01), warnings);
        }

        /// <summary>Dự án mẫu: 5 lỗ khoan, một vỉa V1 nghiêng, một lỗ khoan cong.</summary>
        private static GeoProject SampleProject()
        {
            // Holes sit on a 100 m square around a fixed origin. The collar rises 0.02 per metre
            // of dy, and the seam roof falls 0.1 per metre of dy and 0.05 per metre of dx. For LK4
            // (dx=100, dy=100) the collar is 52 and the roof is 20−10−5=5, so the first V1 row is
            // at depth 47.
            var project = new GeoProject { Name = "Mẫu THGTEST_DC3D" };
            double x0 = 28700;
            double y0 = 433600;
            // Only LK5 has a deviation (10), applied to every row with azimuth 90, which makes it
            // the curved hole.
            foreach (var (name, dx, dy, dev) in new[]
                     {
                         ("LK1", 0d, 0d, 0d), ("LK2", 0d, 100d, 0d), ("LK3", 100d, 0d, 0d),
                         ("LK4", 100d, 100d, 0d), ("LK5", 50d, 50d, 10d)
                     })
            {
                double collar = 50 + 0.02 * dy;
                double roofZ = 20 - 0.1 * dy - 0.05 * dx;
                double depth = collar - roofZ;
                var hole = new Borehole { Name = name, X = x0 + dx, Y = y0 + dy, Z = collar, Source = "mẫu" };

                void Row(double d, int code, string seamName = "")
                {
                    hole.Rows.Add(new BoreRow { Depth = d, Deviation = dev, Azimuth = 90, Code = code, Seam = seamName });
                }

                // Rows run in increasing depth: two upper rows, three V1 rows from depth to
                // depth+2, a row at depth+3.2 and a last row 20 m below the seam top.
                Row(0, 15);
                Row(5, 4);
                Row(depth, 10, "V1");
                Row(depth + 1.5, 7, "V1");
                Row(depth + 2, 10, "V1");
                Row(depth + 3.2, 5);
                Row(depth + 20, 5);
                // The dip reading sits 1 m below the first V1 row, inside the V1 interval.
                hole.Dips.Add(new DipReading { Dip = 6, Depth = depth + 1 });
                project.Holes.Add(hole);
            }
            return project;
        }

        /// <summary>Các polyline 3D mang thẻ đã cho: đỉnh + nét đậm (0,70 mm).</summary>
        private static List<(List<Point3d> Points, bool Bold)> Poly3d(Database db, string tag)
        {
            var result = new List<(List<Point3d> Points, bool Bold)>();
            using (var tr = db.TransactionManager.StartTransaction())
            {
                var ms = (BlockTableRecord)tr.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(db), OpenMode.ForRead);
                foreach (ObjectId id in ms)
                {
                    // Only model space is scanned; anything that is not a Polyline3d or whose tag
                    // differs is skipped.
                    if (tr.GetObject(id, OpenMode.ForRead) is Polyline3d pl && DrawHelper.TagOf(pl) == tag)
                    {
                        var pts = new List<Point3d>();
                        foreach (ObjectId vId in pl)
                        {
                            pts.Add(((PolylineVertex3d)tr.GetObject(vId, OpenMode.ForRead)).Position);
                        }
                        // Bold is true only for exactly the 0.70 mm line weight.
                        result.Add((pts, pl.LineWeight == LineWeight.LineWeight070));
                    }
                }
                // The transaction only reads, so committing changes nothing in the drawing.
                tr.Commit();
                return result;
            }
        }

        /// <summary>
        /// Counts model-space entities of type T whose tag starts with tagPrefix, compared
        /// ordinally and case-sensitively; untagged entities are skipped.
        /// </summary>
        private static int CountType<T>(Database db, string tagPrefix) where T : Entity
        {
            int count = 0;
            using (var tr = db.TransactionManager.StartTransaction())
            {
                var ms = (BlockTableRecord)tr.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(db), OpenMode.ForRead);
                foreach (ObjectId id in ms)
                {
                    if (tr.GetObject(id, OpenMode.ForRead) is T ent)
                    {
                        var tag = DrawHelper.TagOf(ent);
                        if (tag != null && tag.StartsWith(tagPrefix, StringComparison.Ordinal))
                        {
                            count++;
                        }
                    }
                }
                tr.Commit();
                return count;
            }
        }

        /// <summary>
        /// Counts model-space entities of type T on the given layer, with layer names matched
        /// ignoring case.
        /// </summary>
        private static int CountOnLayer<T>(Database db, string layer) where T : Entity
        {
            int count = 0;
            using (var tr = db.TransactionManager.StartTransaction())
            {
                var ms = (BlockTableRecord)tr.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(db), OpenMode.ForRead);
                foreach (ObjectId id in ms)
                {
                    if (tr.GetObject(id, OpenMode.ForRead) is T ent &&
                        string.Equals(ent.Layer, layer, StringComparison.OrdinalIgnoreCase))
                    {
                        count++;
                    }
                }
                tr.Commit();
                return count;
            }
        }
    }
}
