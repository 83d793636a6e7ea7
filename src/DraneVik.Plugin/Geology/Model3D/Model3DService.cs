/*
 * Draws boreholes as 3D geometry, collects a seam's roof or floor points from the geological cross
 * sections, and builds the seam surface from prepared points and a triangulation. Every hole and
 * every surface point set is drawn as one tagged DrawHelper group, which is cleared before it is
 * redrawn, so drawing again replaces the earlier geometry. DrawHoles and DrawSurface do their
 * drawing while holding the document lock. The two style kinds are kept as JSON records in the
 * drawing and handed to the drawing methods by the caller. DrawSurface writes the surface
 * definition, drops the cached TIN for that name, redraws the mesh and contours, and then
 * refreshes the OpenPit panel.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using DraneVik.Plugin.Core;
using DraneVik.Plugin.Features.Geology.Logic;
using DraneVik.Plugin.Features.OpenPit;
using DraneVik.Plugin.Features.OpenPit.Logic;

namespace DraneVik.Plugin.Features.Geology.Model3D
{
    /// <summary>Mô hình 3D địa chất — lỗ khoan 3D, điểm vỉa trên các mặt cắt địa chất
    /// và bề mặt vách / trụ vỉa.</summary>
    public static class Model3DService
    {
        /// <summary>
        /// Reads the first stored Bore3DStyle record under this key, or a default style when the
        /// drawing holds none; SaveStyle always writes under the record name "last".
        /// </summary>
        public static Bore3DStyle LoadStyle(Database db) =>
            DwgJsonStore.List<Bore3DStyle>(db, "ZALDELIA_DIACHAT_LK3D").FirstOrDefault() ?? new Bore3DStyle();
        public static void SaveStyle(Database db, Bore3DStyle s) => DwgJsonStore.Save(db, "ZALDELIA_DIACHAT_LK3D", "last", s);
        /// <summary>
        /// Works like LoadStyle but under its own key, so borehole and surface styles never share a
        /// record.
        /// </summary>
        public static SeamSurfaceStyle LoadSurfaceStyle(Database db) =>
            DwgJsonStore.List<SeamSurfaceStyle>(db, "ZALDELIA_DIACHAT_BEMATVIA").FirstOrDefault() ?? new SeamSurfaceStyle();
        public static void SaveSurfaceStyle(Database db, SeamSurfaceStyle s) => DwgJsonStore.Save(db, "ZALDELIA_DIACHAT_BEMATVIA", "last", s);

        /// <summary>
        /// Each hole's group tag is HoleTag plus the hole name; ClearHoles finds hole groups only
        /// through this prefix.
        /// </summary>
        public const string HoleTag = "DC3D|";
        /// <summary>
        /// Each point group's tag is PointTag plus the surface name from SeamSurface.SurfaceName.
        /// </summary>
        public const string PointTag = "DCBM|";
        public const string LineLayer = "DC-LK_3D";
        public const string TubeLayer = "DC-LK_3D_ONG";
        public const string LabelLayer = "DC-LK_3D_NHAN";

        // ---------- Lỗ khoan 3D ----------

        /// <summary>Vẽ các lỗ khoan đã chọn: đường 3D theo từng lớp đất đá + ống + vòng tròn miệng lỗ + tên + cao độ miệng lỗ.</summary>
        public static (int Holes, int Tubes, int Points, List<string> Issues) DrawHoles(Document doc, GeoProject p,
            IEnumerable<Borehole> holes, Bore3DStyle s, RockTable rocks)
        {
            // nh counts committed holes, nl counts layer polylines and nt counts tube solids.
            int nh = 0, nl = 0, nt = 0;
            var issues = new List<string>();
            double th = s.TextHeight;
            using (doc.LockDocument())
            {
                foreach (var h in holes)
                {
                    var c = Bore3D.Check(h);
                    issues.AddRange(c);
                    // The old group is cleared before the layers are computed, so a hole with no
                    // layers keeps no drawing at all.
                    DrawHelper.Clear(doc.Database, HoleTag + h.Name);
                    var layers = Bore3D.Layers(h, p.UseDeviation, rocks.IsCoal, p.Canon);
                    if (layers.Count == 0) continue;
                    using (var dh = new DrawHelper(doc.Database, HoleTag + h.Name))
                    {
                        dh.Layer(LineLayer, 7, LineWeight.LineWeight025); dh.Layer(LabelLayer, 7, LineWeight.ByLineWeightDefault);

                        // 1) Đường lỗ khoan 3D: một polyline cho mỗi lớp, màu theo loại đất đá của lớp đó
                        foreach (var layer in layers)
                        {
                            // A single point cannot form a polyline or a tube, so that layer adds
                            // nothing.
                            if (layer.Points.Count < 2) continue;
                            var rk = rocks.Find(layer.Code);
                            // A rock code missing from the table falls back to colour 7.
                            short color = rk?.Color ?? 7;
                            var pts = new Point3dCollection();
                            foreach (var pt in layer.Points) pts.Add(new Point3d(pt.E, pt.N, pt.Z));
                            var pl = new Polyline3d(Poly3dType.SimplePoly, pts, false);
                            dh.Add(pl, LineLayer, color).LineWeight = layer.Coal ? LineWeight.LineWeight070 : LineWeight.ByLayer;
                            nl++;
                            // 2) Ống (solid 3D) dọc theo lớp — đoạn than có bán kính lớn hơn
                            if (s.Radius > 0)
                            {
                                // The tube layer is only created when Radius is above zero, so a
                                // drawing without tubes gets no empty tube layer.
                                dh.Layer(TubeLayer, 8, LineWeight.ByLineWeightDefault);
                                foreach (var tube in Bore3D.Tube(layer.Points))
                                {
                                    // Coal segments are 1.5 times thicker, e.g. Radius 0.2 gives
                                    // 0.3 for coal and 0.2 for other rock.
                                    double r = s.Radius * (layer.Coal ? 1.5 : 1.0);
                                    var piece = new Solid3d();
                                    // Equal base and top radii make a cylinder of the segment
                                    // length, built along Z and centred on the origin.
                                    piece.CreateFrustum(tube.Length, r, r, r);
                                    var dirV = new Vector3d(tube.Direction.Dx, tube.Direction.Dy, tube.Direction.Dz);
                                    var x = dirV.GetPerpendicularVector().GetNormal();
                                    var y = dirV.CrossProduct(x).GetNormal();
                                    // Maps the origin to the segment midpoint and the Z axis to
                                    // the segment direction, so the cylinder spans the segment; x
                                    // and y only need to be perpendicular to it.
                                    piece.TransformBy(Matrix3d.AlignCoordinateSystem(
                                        Point3d.Origin, Vector3d.XAxis, Vector3d.YAxis, Vector3d.ZAxis,
                                        new Point3d(tube.Mid.E, tube.Mid.N, tube.Mid.Z), x, y, dirV));
                                    dh.Add(piece, TubeLayer, color);
                                    nt++;
                                }
                            }
                        }

                        // 3) Nhãn lỗ khoan: vòng tròn miệng lỗ + tên + cao độ miệng lỗ;
                        //    tùy chọn thêm tên vỉa than.
                        double x0 = h.Y, y0 = h.X, z0 = h.Z;
                        // The hole's Y becomes drawing X and its X becomes drawing Y, the same
                        // order the seam labels use with bp.Y and bp.X. The collar circle radius
                        // is the larger of twice the tube radius and 0.4 of the text height, e.g.
                        // Radius 0.5 and height 2 give max(1.0, 0.8) = 1.0.
                        double hole = Math.Max(s.Radius * 2.0, th * 0.4);
                        dh.Add(new Circle(new Point3d(x0, y0, z0), Vector3d.ZAxis, hole), LabelLayer);
                        // The name sits 0.15 text heights above the collar height and the
                        // elevation sits 0.25 below with top alignment, so they stack on either
                        // side of the circle's centre, both just right of the circle.
                        Lift(dh.Text(h.Name, x0 + hole + th * 0.3, y0 + th * 0.15, th, LabelLayer), z0);
                        Lift(dh.AsNumber(dh.Text(GeologyService.Z(h.Z), x0 + hole + th * 0.3, y0 - th * 0.25,
                            th * 0.8, LabelLayer, TextHorizontalMode.TextLeft, TextVerticalMode.TextTop)), z0);

                        // tên vỉa (tùy chọn): một nhãn tại vách mỗi vỉa lỗ khoan gặp
                        if (s.SeamNames)
                        {
                            // Uses the same UseDeviation setting as the layer lines, so seam
                            // labels sit on the drawn path.
                            var bore = h.Trajectory(p.UseDeviation);
                            foreach (var sh in p.SeamsOf(h, rocks))
                            {
                                // Finds the trajectory point at the seam's roof value, and the
                                // label is lifted to that point's Z.
                                var bp = Borehole.At(bore, sh.Roof);
                                Lift(dh.Text(sh.Seam, bp.Y + Math.Max(s.Radius * 2.0, th * 0.3), bp.X, th * 0.7,
                                    LabelLayer, TextHorizontalMode.TextLeft, TextVerticalMode.TextTop), bp.Z);
                            }
                        }
                        // The hole is counted only after its group commits.
                        dh.Commit(); nh++;
                    }
                }
                // The second tuple element carries the polyline count and the third the tube solid
                // count.
                return (nh, nl, nt, issues);
            }
        }

        /// <summary>
        /// A null names list clears every hole group. Otherwise only tags whose suffix after
        /// HoleTag matches a name, ignoring case, are cleared, so an empty list clears nothing.
        /// </summary>
        public static int ClearHoles(Document doc, IReadOnlyCollection<string> names = null)
        {
            using (doc.LockDocument())
                return DrawHelper.Clear(doc.Database, t => t.StartsWith(HoleTag, StringComparison.Ordinal)
                    && (names == null || names.Contains(t.Substring(HoleTag.Length), StringComparer.OrdinalIgnoreCase)));
        }

        /// <summary>
        /// Moves the text up by z along world Z and leaves its X and Y unchanged.
        /// </summary>
        static void Lift(DBText t, double z) => t.TransformBy(Matrix3d.Displacement(new Vector3d(0, 0, z)));

        // ==========================================================
        // Mặt cắt địa chất ZALDELIA → điểm 3D
        // ==========================================================

        /// <summary>Gom đường vách hoặc trụ của một vỉa trên mọi mặt cắt địa chất ZALDELIA (trừ mặt cắt ngoài) trong bản vẽ
        /// thành điểm 3D E-N-Z; khoảng lệch tối đa theo GeologySectionStyle.MaxOffset (ít nhất 1).</summary>
        public static List<SeamSurfacePoint> SectionPoints(Database db, string seam, SeamSide side,
            IReadOnlyList<SeamSurfacePoint> holes, List<string> notes)
        {
            var result = new List<SeamSurfacePoint>();
            var sets = SectionService.List(db);
            // The offset limit never drops below 1, e.g. MaxOffset 0.3 becomes 1.0.
            double maxNear = Math.Max(GeologySectionService.LoadStyle(db).MaxOffset, 1.0);
            int used = 0;
            foreach (var f in GeologySectionService.Frames(db).Where(f => !f.External))
            {
                // Finds the frame's section set and line by exact name; a renamed or deleted line
                // leaves sl null.
                var sl = sets.FirstOrDefault(x => x.Name == f.Set)?.Lines.FirstOrDefault(l => l.Name == f.Line);
                if (sl == null) { notes.Add($"Mặt cắt {f.Set} / {f.Line}: không còn tuyến trên bình đồ — bỏ."); continue; }
                var seams = GeologySectionService.ReadSeams(db, f);
                bool any = false;
                // Several seam keys can match one name, ignoring case, and each one adds its own
                // points.
                foreach (var kv in seams.Where(kv => string.Equals(kv.Key.code, seam, StringComparison.OrdinalIgnoreCase)))
                {
                    var pts = side == SeamSide.Wall ? kv.Value.v : kv.Value.h;
                    // The fixed 1.0 and maxNear are handed to SeamSurface.SectionPoints together
                    // with the line's plan XY and the hole points.
                    result.AddRange(SeamSurface.SectionPoints(f.Line, sl.Xy(), pts, holes, 1.0, maxNear));
                    any = true;
                }
                // A frame counts as used when any key matches, even when the conversion gives it
                // no points.
                if (any) used++;
            }
            // notes belongs to the caller and only gains entries here; the returned list is then
            // empty.
            if (used == 0) notes.Add($"Không có mặt cắt địa chất ZALDELIA nào có đường {SeamSurface.SideName(side)} vỉa {seam} — chỉ dùng điểm lỗ khoan.");
            return result;
        }

        // ==========================================================
        // Bề mặt vách / trụ than — điểm (DC_BM_VIA_*) + tam giác
        // ==========================================================
        public static SeamSurfaceResult DrawSurface(Document doc, string seam, SeamSide side,
            SeamPointCheck chk, TinModel tin, int faultCut, SeamSurfaceStyle s, string boundaryHandle,
            List<string> warnings)
        {
            var db = doc.Database;
            string name = SeamSurface.SurfaceName(seam, side);
            string pointLayer = SeamSurface.PointLayer(seam, side);
            int labels = 0;

            using (doc.LockDocument())
            {
                // 1) lớp điểm — luôn vẽ, ngay cả khi TIN rỗng, để kiểm tra được điểm rải thế nào
                DrawHelper.Clear(db, PointTag + name);
                using (var dh = new DrawHelper(db, PointTag + name))
                {
                    // Roof points use colour 3 and floor points colour 1, so both sides stay apart
                    // when drawn together.
                    dh.Layer(pointLayer, side == SeamSide.Wall ? (short)3 : (short)1, LineWeight.ByLineWeightDefault);
                    foreach (var pt in chk.Points)
                        dh.Add(new DBPoint(new Point3d(pt.E, pt.N, pt.Z)), pointLayer);
                    dh.Commit();
                }

                // 2) mô tả bề mặt trong bản vẽ, rồi vẽ lại mặt & đường phân mức bằng đúng công cụ mô hình mặt
                var def = SurfaceStore.List(db).FirstOrDefault(x => x.Name == name) ?? new SurfaceDefinition { Name = name };
                def.PointLayers = new List<string> { pointLayer };
                def.BreaklineLayers = new List<string>();
                def.BoundaryHandle = boundaryHandle;
                // A MaxEdge of zero or less becomes 100000.
                def.MaxEdge = s.MaxEdge > 0 ? s.MaxEdge : 100000;
                def.ZMin = null; def.ZMax = null;            // đường phân mức theo cao độ THẬT của vỉa
                def.ContourInterval = s.Interval;
                def.TextHeight = s.TextHeight;
                def.Note = $"Địa chất ZALDELIA (ZALDELIA_DC_BEMATVIA): {SeamSurface.SideName(side)} vỉa {seam}" +
                           $" — {chk.Holes} lỗ khoan" + (chk.SectionPoints > 0 ? $" + {chk.SectionPoints} điểm mặt cắt" : "") +
                           (faultCut > 0 ? ", ngắt đứt gãy" : "") + ".";
                def.Updated = DateTime.Now;
                // The definition is saved before the mesh and contours are drawn from it.
                SurfaceStore.Save(db, def);
                SurfaceService.Forget(doc, name);        // TIN cũ của tên này có thể là của lần chia khác
                if (s.Mesh) SurfaceDrawer.DrawMesh(db, def, tin);
                else SurfaceDrawer.ClearMesh(db, def);
                // When contours are off, all three contour layers are cleared so no earlier
                // contours stay behind; labels then stays 0.
                if (s.Contours) labels = SurfaceDrawer.DrawContours(db, def, tin);
                else foreach (string l in new[] { SurfaceDrawer.MajorLayer(def), SurfaceDrawer.MinorLayer(def), SurfaceDrawer.LabelLayer(def) })
                    SurfaceDrawer.Clear(db, l);
            }
            // mặt mới vừa ghi: panel OpenPit (nếu đang mở) đồng bộ danh sách ngay
            try { OpenPitController.Instance.Refresh(doc); }
            catch (Exception ex) { DraneVik.Plugin.Core.Log.Info("Bề mặt vách / trụ: không làm mới được bảng ZALDELIA (danh sách bề mặt) — " + ex.Message); }
            // The result reads its triangle count and Z range from the TIN passed in.
            return new SeamSurfaceResult(name, pointLayer, chk.Holes, chk.SectionPoints, tin.TriangleCount, labels,
                s.Mesh, tin.MinZ, tin.MaxZ, faultCut, warnings);
        }


        static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
        /// <summary>
        /// Always uses two decimals with a dot separator, e.g. 123.456 gives "123.46", whatever the
        /// user's culture.
        /// </summary>
        public static string Z(double z) => z.ToString("0.00", Inv);

    }
}
