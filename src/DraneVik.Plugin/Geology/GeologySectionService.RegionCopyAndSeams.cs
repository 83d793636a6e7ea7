/*
 * Turns filled rock areas on a geological section into point outlines, copies those areas onto
 * another section, and draws and fills coal seams between roof and floor lines. HatchLoops
 * converts each hatch boundary into a list of points. CopyRegions converts those points into
 * section (s, z) coordinates with the source frame, then back into drawing coordinates with the
 * target frame. SeamSpline, Sample and FillSeam build seam curves, sample them at even spacing
 * along their length, and hatch the band between them. FillSeam returns the area in section units
 * and records a roof-below-floor crossing on the frame the first time it is found for a seam.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;
using DraneVik.Plugin.Core;
using DraneVik.Plugin.Features.Geology.Logic;
using DraneVik.Plugin.Features.OpenPit;
using DraneVik.Plugin.Features.OpenPit.Logic;

namespace DraneVik.Plugin.Features.Geology
{
    /// <summary>
    /// Mặt cắt địa chất: dựng khung, hatch đá từ lỗ, nhập lỗ từ CSV, kiểm tra, điểm dữ liệu,
    /// đóng gói và biên bản nghiệm thu.
    /// </summary>
    public static partial class GeologySectionService
    {
        // ───── Hatch → biên mảng (bulge → điểm dày; cung elip lấy mẫu dày) ─────
        public static List<List<(double s, double z)>> HatchLoops(Hatch h)
        {
            var loops = new List<List<(double s, double z)>>();
            try
            {
                for (int l = 0; l < h.NumberOfLoops; l++)
                {
                    var loop = h.GetLoopAt(l);
                    var pts = new List<(double s, double z)>();
                    if (loop.IsPolyline)
                    {
                        // Bulge loops are densified with a 5° step, so arc segments become many
                        // straight points instead of a single chord.
                        var poly = loop.Polyline.Cast<BulgeVertex>().ToList();
                        pts = PolyArc.Densify(poly.Select(v => (v.Vertex.X, v.Vertex.Y)).ToList(),
                            poly.Select(v => v.Bulge).ToList(), closed: true, maxStep: 5.0 * Math.PI / 180.0);
                    }
                    else
                    {
                        // #28.55 hatch biên cung (xấp xỉ vỉa): sample MỌI endpoint (Db GetSamplePoints dưới 4
                        // điểm chỉ trả điểm đầu — elip 3 điểm sót chỉ số 1 → mất cung).
                        foreach (var c in loop.Curves)
                            foreach (var sp in c.GetSamplePoints(c is LineSegment2d ? 2 : 24))
                                if (pts.Count == 0 || Math.Abs(pts[pts.Count - 1].s - sp.X) > 1e-9 ||
                                    Math.Abs(pts[pts.Count - 1].z - sp.Y) > 1e-9) pts.Add((sp.X, sp.Y));
                    }
                    // A closed boundary often repeats its start point at the end, so that
                    // duplicate is dropped; loops with fewer than three points remain are skipped
                    // as degenerate.
                    if (pts.Count > 1 && Math.Abs(pts[0].s - pts[pts.Count - 1].s) < 1e-9 &&
                        Math.Abs(pts[0].z - pts[pts.Count - 1].z) < 1e-9) pts.RemoveAt(pts.Count - 1);
                    if (pts.Count >= 3) loops.Add(pts);
                }
            }
            catch (Autodesk.AutoCAD.Runtime.Exception ex) { Log.Info("Đọc biên mảng tô: " + ex.Message); }
            // If AutoCAD throws partway through, the error is logged and only the loops read
            // before the failure are returned.
            return loops;
        }

        // ───── Sao chép vùng sang mặt cắt khác (nguyên tắc 18) ─────
        
        public static (int retraced, int cloned, int failed) CopyRegions(Autodesk.AutoCAD.ApplicationServices.Document doc,
            GeoSectionFrame src, GeoSectionFrame dst, RockTable rocks, bool retrace, ISet<string> substituted)
        {
            int retraced = 0, cloned = 0, failed = 0;
            var inv = System.Globalization.CultureInfo.InvariantCulture;
            // All outlines are read first inside a short read-only transaction, so no source hatch
            // is still open while the target section is being drawn.
            var polys = new List<(RegionFill r, List<List<(double s, double z)>> loops)>();
            using (var tr = doc.Database.TransactionManager.StartOpenCloseTransaction())
            {
                foreach (var r in Regions(doc.Database, src))
                {
                    if (tr.GetObject(r.Id, OpenMode.ForRead) is not Hatch h) continue;
                    // Points are stored in section (s, z) coordinates rather than drawing XY, so
                    // they can be mapped into a frame with a different origin or scale.
                    polys.Add((r, HatchLoops(h).Select(l => l.Select(q => src.ToSz(q.s, q.z)).ToList()).ToList()));
                }
                tr.Commit();
            }
            foreach (var (r, loops) in polys)
            {
                var rc = rocks.Find(r.Code);
                // A region whose rock code is not in the table, or whose hatch gave no usable
                // loop, counts as failed.
                if (rc == null || loops.Count == 0) { failed++; continue; }
                var (cx, cy) = dst.ToXy(r.S, r.Z);
                // Ưu tiên dò lại vùng (retrace); không được → vẽ lại theo biên mẫu.
                if (retrace && dst.Contains(cx, cy) && FillRegion(doc, dst, new Point3d(cx, cy, 0), rc, r.Label, substituted, out _))
                { retraced++; continue; }
                // The loop with the largest area is taken as the outer boundary and the others as
                // holes; for example, outer area 100 with one hole of 20 gives slot = 80.
                var clone = loops.OrderByDescending(l => GeoSection.PolygonArea(l)).ToList();
                double slot = GeoSection.PolygonArea(clone[0]) - clone.Skip(1).Sum(l => GeoSection.PolygonArea(l));
                // The new label point is the plain average of the outer loop's vertices.
                double newS = clone[0].Average(q => q.s), newZ = clone[0].Average(q => q.z);
                using var dlock = doc.LockDocument();
                // The entity name packs the tag, code, label, centroid and area joined by '|', and
                // invariant-culture formatting keeps '.' as the decimal separator whatever the
                // machine locale.
                using var d = new DrawHelper(doc.Database, $"{dst.SectionTag}{RegionMark}{rc.Code}|{SafeName(r.Label)}|{newS.ToString("0.###", inv)}|{newZ.ToString("0.###", inv)}|{slot.ToString("0.####", inv)}{CopyMark}");
                d.Layer(RockLayer, 8, LineWeight.ByLineWeightDefault);
                var loopIds = clone.Select(loop => { var col = new ObjectIdCollection(); var pl = d.Poly(loop.Select(q => dst.ToXy(q.s, q.z)).ToList(), RockLayer); col.Add(pl.ObjectId); return col; }).ToList();
                // A target frame with no positive scale falls back to 1000 for the fill.
                var h2 = Fill(d, loopIds, RockLayer, rc, dst.Scale > 0 ? dst.Scale : 1000.0, substituted);
                foreach (var col in loopIds) foreach (ObjectId id in col) DrawHelper.Erase(d.Tr, id);
                if (h2 == null) { failed++; continue; }
                // The hatch is sent to the bottom of its owner's draw order so that lines drawn
                // over the section stay visible.
                var owner = (BlockTableRecord)d.Tr.GetObject(h2.OwnerId, OpenMode.ForRead);
                ((DrawOrderTable)d.Tr.GetObject(owner.DrawOrderTableId, OpenMode.ForWrite)).MoveToBottom(new ObjectIdCollection { h2.ObjectId });
                d.Commit(); cloned++;
            }
            return (retraced, cloned, failed);
        }

        // ───── Nét cắt mềm (spline qua các điểm) ─────
        private static Spline SeamSpline(DrawHelper d, List<(double x, double y)> pts)
        {
            // Given only two points, the spline is built through three fit points: (0,0) and
            // (10,4) become (0,0), (5,2), (10,4).
            if (pts.Count == 2)   // 2 điểm → thêm trung điểm
                pts = new List<(double x, double y)> { pts[0], ((pts[0].x + pts[1].x) / 2, (pts[0].y + pts[1].y) / 2), pts[1] };
            var col = new Point3dCollection();
            foreach (var (x, y) in pts) col.Add(new Point3d(x, y, 0));
            // Order 4 with fit tolerance 0 makes the curve pass exactly through every point.
            var sp = new Spline(col, 4, 0.0);
            d.Add(sp, SeamLayer);
            return sp;
        }
        private static List<Point3d> ControlPoints(Spline sp)
        {
            var ctrl = new List<Point3d>();
            // If the spline has no fit data, 24 evenly spaced samples stand in as control points.
            if (sp.HasFitData) for (int i = 0; i < sp.NumFitPoints; i++) ctrl.Add(sp.GetFitPointAt(i));
            else ctrl.AddRange(Sample(sp, 24).Select(q => new Point3d(q.s, q.z, 0)));
            return ctrl;
        }
        private static List<(double s, double z)> Sample(Curve c, int n = 120)
        {
            double end = c.GetDistanceAtParameter(c.EndParam);
            var pts = new List<(double, double)>();
            // This gives n+1 points at equal arc-length steps, including both ends; Math.Min keeps
            // the last distance from going past the curve end through rounding.
            for (int i = 0; i <= n; i++) { var p = c.GetPointAtDist(Math.Min(end, end * i / n)); pts.Add((p.X, p.Y)); }
            return pts;
        }

        // ───── Tô vỉa giữa cặp nét roof/floor ─────
        private static double FillSeam(DrawHelper d, Curve roof, Curve floor, GeoSectionFrame f, string seam)
        {
            var R = Sample(roof); var Fl = Sample(floor);
            var Rz = R.Select(q => f.ToSz(q.s, q.z)).ToList(); var Flz = Fl.Select(q => f.ToSz(q.s, q.z)).ToList();
            // Both lines are compared in section coordinates with a 0.01 tolerance.
            var pit = GeoSection.RoofBelowFloor(Rz, Flz, 0.01);  // nét mỏ nằm dưới vỉa = moong
            // Only the first crossing found for a seam is kept; later calls do not overwrite it.
            if (pit != null && !f.Crossed.ContainsKey(seam)) f.Crossed[seam] = pit.Value;
            // The roof runs forward and the floor runs back, which closes the ring; this assumes
            // both lines were drawn in the same direction.
            var poly = R.Concat(Enumerable.Reverse(Fl)).ToList();
            var hh = d.Hatch(poly, SeamLayer, "SOLID", 1.0, (short)250);
            if (hh != null) { var own = (BlockTableRecord)d.Tr.GetObject(hh.OwnerId, OpenMode.ForRead); ((DrawOrderTable)d.Tr.GetObject(own.DrawOrderTableId, OpenMode.ForWrite)).MoveToBottom(new ObjectIdCollection { hh.ObjectId }); }
            // The area is measured on the (s, z) ring rather than in drawing units, so it follows
            // the section frame's coordinates.
            return GeoSection.PolygonArea(poly.Select(q => f.ToSz(q.s, q.z)).Select(q => (q.Item1, q.Item2)).ToList());
        }
        
    }
}
