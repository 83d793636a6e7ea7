/*
 * Implements a drawing command with two modes that turns picked plan positions or an existing line
 * into a 3D polyline with computed heights. In the draw mode, the start point and height come
 * first, then a slope, and then each clicked point gets its height from the previous vertex, the
 * current slope and the horizontal segment length. Segments are previewed as temporary vectors
 * until the polyline and optional slope labels are committed in one transaction. The Noisuy
 * keyword hands the same Settings object to Interpolate. Interpolate reads a picked line's plan
 * vertices, orients them from the end nearest the pick, and writes a new 3D polyline whose heights
 * run between two end heights. Settings are loaded at the start and saved only once a run gets
 * past its last question.
 */
using System.Collections.Generic;
using System.Linq;
using AcadApp = Autodesk.AutoCAD.ApplicationServices.Application;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;
using DraneVik.Plugin.Core;
using DraneVik.Plugin.Features.OpenPit;
using DraneVik.Plugin.Features.Survey.Logic;

namespace DraneVik.Plugin.Features.Survey
{
    public class SlopeCommands
    {
        /// <summary>
        /// Settings persisted between runs: a slope ratio defaulting to 0.005, the unit used to
        /// show and parse it, whether labels are drawn, and their text height.
        /// </summary>
        public sealed class Settings
        {
            public double Ratio { get; set; } = 0.005;
            public SlopeUnit Unit { get; set; }
            public bool Labels { get; set; } = true;
            public double LabelHeight { get; set; } = 2.5;
        }

        /// <summary>
        /// Key under which SettingsStore loads and saves Settings for both modes.
        /// </summary>
        private const string SettingsName = "td-duongdoc";

        /// <summary>ZALDELIA_TD_DUONGDOC — đường có cao độ: rải từng đoạn HOẶC nội suy từ 1 đường sẵn có.</summary>
        [CommandMethod("ZALDELIA_TD_DUONGDOC")]
        public void SlopeLineCmd()
        {
            CommandGuard.Run("ZALDELIA_TD_DUONGDOC", (doc, ed) =>
            {
                var s = SettingsStore.Load<Settings>(SettingsName);

                var o = new PromptPointOptions(
                    "\nĐiểm đầu (bắt điểm có cao độ: điểm cos, đỉnh 3D; độ dốc lần trước "
                        + SlopeLine.Format(s.Ratio, s.Unit) + ") hoặc [Noisuy]: ", "Noisuy");
                var first = ed.GetPoint(o);
                // The Noisuy keyword leaves the drawing loop entirely and runs interpolation with
                // the same loaded settings.
                if (first.Status == PromptStatus.Keyword) { Interpolate(doc, ed, s); return; }
                if (first.Status != PromptStatus.OK) return;
                var ucs = ed.CurrentUserCoordinateSystem;
                // GetPoint answers in UCS coordinates; every point stored in pts is converted to
                // WCS here and in the loop, and only converted back for on-screen drawing.
                var p0 = first.Value.TransformBy(ucs);

                var zo = new PromptDoubleOptions("\nCao độ điểm đầu: ")
                    { AllowNone = true, DefaultValue = p0.Z, UseDefaultValue = true };
                var zr = ed.GetDouble(zo);
                // Enter (None) keeps the snapped point's own Z as the start height; any other
                // non-OK status such as cancel aborts without drawing.
                if (zr.Status != PromptStatus.OK && zr.Status != PromptStatus.None) return;
                double z0 = zr.Status == PromptStatus.OK ? zr.Value : p0.Z;

                if (!AskSlope(ed, s)) return;

                // Invariant: meta always has one entry fewer than pts, and meta[i] holds the slope
                // and unit that were active for the segment pts[i]→pts[i+1], so the labels match
                // even after the slope changes mid-run.
                var pts = new List<Point3d> { new Point3d(p0.X, p0.Y, z0) };
                var meta = new List<(double, SlopeUnit)>();
                while (true)
                {
                    var last = pts[pts.Count - 1];
                    // The rubber band is anchored at the last vertex, converted back to UCS
                    // because BasePoint is interpreted in the current UCS.
                    var o2 = new PromptPointOptions(
                        string.Format("\nĐiểm tiếp theo (i = {0}, đang ở cao độ {1:0.000}) hoặc [Doc/Hoantac] <xong>: ",
                            SlopeLine.Format(s.Ratio, s.Unit), last.Z), "Doc Hoantac")
                    { UseBasePoint = true, BasePoint = last.TransformBy(ucs.Inverse()), AllowNone = true };
                    var r = ed.GetPoint(o2);
                    // Cancel regenerates to clear the temporary preview vectors and creates
                    // nothing.
                    if (r.Status == PromptStatus.Cancel) { ed.Regen(); return; }
                    if (r.Status == PromptStatus.None) break;                        // Enter = xong
                    if (r.Status == PromptStatus.Keyword)
                    {
                        // A failed or cancelled slope prompt aborts the whole command; any other
                        // keyword is treated as Hoantac, and the Count > 1 guard keeps the start
                        // point from being undone.
                        if (r.StringResult == "Doc") { if (!AskSlope(ed, s)) { ed.Regen(); return; } }
                        else if (pts.Count > 1)
                        {
                            // Undo removes the vertex and its segment slope together to keep the
                            // meta invariant, then wipes all transient graphics and repaints the
                            // remaining segments.
                            pts.RemoveAt(pts.Count - 1); meta.RemoveAt(meta.Count - 1);
                            ed.Regen(); Redraw(ed, pts, ucs);
                        }
                    }
                    else if (r.Status == PromptStatus.OK)
                    {
                        var p = r.Value.TransformBy(ucs);
                        // Only the horizontal distance counts toward the slope: from (0,0) to a
                        // pick at (3,4,z) the segment length is 5 whatever Z the pick had.
                        double seg = System.Math.Sqrt((p.X - last.X) * (p.X - last.X) + (p.Y - last.Y) * (p.Y - last.Y));
                        // A pick directly above or at the last vertex has no horizontal run and is
                        // ignored.
                        if (seg < 1e-6) continue;
                        var pt = new Point3d(p.X, p.Y, SlopeLine.NextZ(last.Z, s.Ratio, seg));
                        pts.Add(pt); meta.Add((s.Ratio, s.Unit));
                        // Preview vectors are drawn highlighted in colour index 2 and exist only
                        // until the next regen.
                        ed.DrawVector(last.TransformBy(ucs.Inverse()), pt.TransformBy(ucs.Inverse()), 2, true);
                    }
                }
                ed.Regen();
                // With only the start point nothing is created and the settings are not saved,
                // although slope changes remain in the in-memory object.
                if (pts.Count < 2) return;

                var lk = new PromptKeywordOptions(
                    "\nGhi nhãn độ dốc từng đoạn? [Co/Khong] <" + (s.Labels ? "Co" : "Khong") + ">: ", "Co Khong")
                { AllowNone = true };
                var lr = ed.GetKeywords(lk);
                if (lr.Status == PromptStatus.Cancel) return;
                // Enter leaves the stored Labels choice unchanged.
                if (lr.Status == PromptStatus.OK) s.Labels = lr.StringResult == "Co";
                SettingsStore.Save(SettingsName, s);

                using (var tr = doc.Database.TransactionManager.StartTransaction())
                {
                    var ms = (BlockTableRecord)tr.GetObject(
                        SymbolUtilityServices.GetBlockModelSpaceId(doc.Database), OpenMode.ForWrite);
                    // Passing null means the new polyline keeps default entity properties.
                    AddPolyline3d(tr, ms, pts, null);
                    if (s.Labels)
                        for (int i = 0; i < meta.Count; i++)
                            AddLabel(tr, ms, doc.Database, pts[i], pts[i + 1], meta[i].Item1, meta[i].Item2, s.LabelHeight);
                    tr.Commit();
                }
                // Sums the plan lengths of all segments for the summary message.
                double total = 0;
                for (int i = 1; i < pts.Count; i++)
                    total += System.Math.Sqrt(
                        System.Math.Pow(pts[i].X - pts[i - 1].X, 2) + System.Math.Pow(pts[i].Y - pts[i - 1].Y, 2));
                string info = string.Format(
                    "Đã vẽ polyline 3D {0} đỉnh, dài ngang {1:0.00} m, cao độ {2:0.000} → {3:0.000}",
                    pts.Count, total, pts[0].Z, pts[pts.Count - 1].Z)
                    + (s.Labels ? string.Format(", {0} nhãn độ dốc", meta.Count) : "") + ".";
                ed.WriteMessage("\n[ZALDELIA] " + info + "\n");
                Log.Info("ZALDELIA_TD_DUONGDOC: " + info);
            });
        }

        /// <summary>Hỏi độ dốc (có cú pháp, để trống = mặc định còn nhớ). Hủy = false.</summary>
        private static bool AskSlope(Editor ed, Settings s)
        {
            // Keeps asking until the text parses; an empty answer keeps the remembered slope, and
            // cancel returns false so callers abort.
            while (true)
            {
                var o = new PromptStringOptions(
                    "\nĐộ dốc (vd 5‰, -3‰, 2%, 1.5d — không ghi đơn vị là " + UnitName(s.Unit) + "; + lên dốc, − xuống dốc)"
                        + " <" + SlopeLine.Format(s.Ratio, s.Unit) + ">: ")
                { AllowSpaces = false };
                var r = ed.GetString(o);
                if (r.Status != PromptStatus.OK) return false;
                if (r.StringResult.Trim().Length == 0) return true;
                // The current unit is passed as the default for input without a unit, and the
                // parsed unit then becomes the remembered unit for later prompts and labels.
                if (SlopeLine.TryParse(r.StringResult, s.Unit, out double ratio, out SlopeUnit u))
                {
                    s.Ratio = ratio; s.Unit = u; return true;
                }
                ed.WriteMessage("\n[ZALDELIA] Không đọc được độ dốc \"" + r.StringResult + "\".");
            }
        }

        /// <summary>
        /// Any unit other than PerMille or Percent is shown as degrees.
        /// </summary>
        private static string UnitName(SlopeUnit u) =>
            u == SlopeUnit.PerMille ? "‰" : u == SlopeUnit.Percent ? "%" : "độ";

        private static void Redraw(Editor ed, List<Point3d> pts, Matrix3d ucs)
        {
            for (int i = 1; i < pts.Count; i++)
                ed.DrawVector(pts[i - 1].TransformBy(ucs.Inverse()), pts[i].TransformBy(ucs.Inverse()), 2, true);
        }

        /// <summary>
        /// The polyline is appended to model space and registered with the transaction before any
        /// vertex is added, because vertices can only be appended to a database-resident
        /// Polyline3d.
        /// </summary>
        private static ObjectId AddPolyline3d(Transaction tr, BlockTableRecord ms, IReadOnlyList<Point3d> pts, Entity? like)
        {
            var pl = new Polyline3d();
            // Copies common entity properties such as layer and colour from the source entity when
            // one is given.
            if (like != null) pl.SetPropertiesFrom(like);
            var id = ms.AppendEntity(pl);
            tr.AddNewlyCreatedDBObject(pl, true);
            foreach (var p in pts)
            {
                var vtx = new PolylineVertex3d(p);
                pl.AppendVertex(vtx);
                tr.AddNewlyCreatedDBObject(vtx, true);
            }
            return id;
        }

        /// <summary>Nhãn "i = ±r%" song song đoạn, đặt phía trên đường.</summary>
        private static void AddLabel(Transaction tr, BlockTableRecord ms, Database db,
            Point3d a, Point3d b, double ratio, SlopeUnit unit, double height)
        {
            double angle = System.Math.Atan2(b.Y - a.Y, b.X - a.X);
            // Flips directions pointing into the left half-plane so the text never reads upside
            // down: a segment heading in −X gives Atan2 = π, which becomes 2π and reads left to
            // right; exactly −π/2 becomes π/2.
            if (angle > System.Math.PI / 2 || angle <= -System.Math.PI / 2) angle += System.Math.PI;
            var mid = new Point3d((a.X + b.X) / 2, (a.Y + b.Y) / 2, (a.Z + b.Z) / 2);
            // Shifts the text to the left-hand normal of its reading direction by 0.3 of the text
            // height, 0.75 for the default height 2.5, so it sits beside the line rather than on
            // it.
            var off = new Vector3d(-System.Math.Sin(angle), System.Math.Cos(angle), 0) * (0.3 * height);
            // Only positive slopes get an explicit plus; zero and negative values are shown as
            // Format returns them.
            string sign = ratio > 0 ? "+" : "";
            var t = new DBText
            {
                TextString = "i = " + sign + SlopeLine.Format(ratio, unit),
                Height = height,
                Rotation = angle,
                HorizontalMode = TextHorizontalMode.TextCenter,
                VerticalMode = TextVerticalMode.TextBase,
                TextStyleId = db.Textstyle
            };
            // Centred text is placed through AlignmentPoint, and AdjustAlignment then recomputes
            // its position against the database once the text has been appended.
            t.AlignmentPoint = mid + off;
            ms.AppendEntity(t);
            tr.AddNewlyCreatedDBObject(t, true);
            t.AdjustAlignment(db);
        }

        /// <summary>Nội suy cao độ: chọn 1 đường có sẵn, nội suy đều theo lân cận.</summary>
        private static void Interpolate(Document doc, Editor ed, Settings s)
        {
            var eo = new PromptEntityOptions("\nChọn polyline / line cần nội suy cao độ (bấm gần đầu đường có cao độ đầu): ");
            eo.SetRejectMessage("\nChỉ chọn polyline (2D, 3D) hoặc line.");
            eo.AddAllowedClass(typeof(Autodesk.AutoCAD.DatabaseServices.Polyline), false);
            eo.AddAllowedClass(typeof(Polyline2d), false);
            eo.AddAllowedClass(typeof(Polyline3d), false);
            eo.AddAllowedClass(typeof(Line), false);
            var er = ed.GetEntity(eo);
            if (er.Status != PromptStatus.OK) return;
            // The pick point is converted to WCS so it can be compared with the path's plan
            // coordinates.
            var pick = er.PickedPoint.TransformBy(ed.CurrentUserCoordinateSystem);

            List<(double, double)> path;
            double zFirst, zLast;
            using (var tr = doc.Database.TransactionManager.StartTransaction())
            {
                var ent = (Entity)tr.GetObject(er.ObjectId, OpenMode.ForRead);
                // A null result from Xy becomes an empty path and is rejected below.
                path = DrawHelper.Xy(ent, tr) ?? new List<(double, double)>();
                // End heights come from the first and last vertices for 3D polylines and from the
                // two endpoints for lines, while 2D polylines share one elevation at both ends; a
                // 3D polyline with no vertices falls through to 0 at both ends.
                var vz = ent is Polyline3d p3
                    ? p3.Cast<ObjectId>()
                        .Select(v => ((PolylineVertex3d)tr.GetObject(v, OpenMode.ForRead)).Position.Z).ToList()
                    : null;
                (zFirst, zLast) = ent switch
                {
                    Polyline3d _ when vz != null && vz.Count > 0 => (vz[0], vz[vz.Count - 1]),
                    Line l => (l.StartPoint.Z, l.EndPoint.Z),
                    Autodesk.AutoCAD.DatabaseServices.Polyline p => (p.Elevation, p.Elevation),
                    Polyline2d p2 => (p2.Elevation, p2.Elevation),
                    _ => (0d, 0d)
                };
                tr.Commit();
            }
            if (path.Count < 2) throw new UserException("Đường chọn có dưới 2 đỉnh.");

            // đầu gần chỗ bấm trước
            double d0 = (path[0].Item1 - pick.X) * (path[0].Item1 - pick.X) + (path[0].Item2 - pick.Y) * (path[0].Item2 - pick.Y);
            double d1 = (path[path.Count - 1].Item1 - pick.X) * (path[path.Count - 1].Item1 - pick.X)
                      + (path[path.Count - 1].Item2 - pick.Y) * (path[path.Count - 1].Item2 - pick.Y);
            // Squared plan distances decide which end was clicked; if the last vertex is strictly
            // closer, the path and its end heights are both reversed, and a tie keeps the stored
            // order.
            if (d1 < d0) { path.Reverse(); (zFirst, zLast) = (zLast, zFirst); }

            double total = SlopeLine.Length(path);
            var ho = new PromptDoubleOptions("\nCao độ đầu đường (đầu gần chỗ bấm): ")
                { AllowNone = true, DefaultValue = zFirst, UseDefaultValue = true };
            var hr = ed.GetDouble(ho);
            if (hr.Status != PromptStatus.OK && hr.Status != PromptStatus.None) return;
            double z1 = hr.Status == PromptStatus.OK ? hr.Value : zFirst;

            var zo = new PromptDoubleOptions("\nCao độ cuối đường (dài ngang " + string.Format("{0:0.00} m", total) + ") hoặc [Doc]: ", "Doc")
                { AllowNone = true, DefaultValue = zLast, UseDefaultValue = true };
            var zr = ed.GetDouble(zo);
            double z2;
            // The Doc keyword derives the end height from a slope applied over the whole
            // horizontal length instead of asking for a number.
            if (zr.Status == PromptStatus.Keyword)
            {
                if (!AskSlope(ed, s)) return;
                z2 = SlopeLine.NextZ(z1, s.Ratio, total);
            }
            else if (zr.Status == PromptStatus.OK) z2 = zr.Value;
            else if (zr.Status == PromptStatus.None) z2 = zLast;
            else return;

            var ko = new PromptKeywordOptions("\nXóa đường gốc? [Co/Khong] <Khong>: ", "Co Khong") { AllowNone = true };
            var kr = ed.GetKeywords(ko);
            if (kr.Status == PromptStatus.Cancel) return;
            // Only an explicit Co deletes the source; Enter defaults to keeping it.
            bool del = kr.Status == PromptStatus.OK && kr.StringResult == "Co";

            SettingsStore.Save(SettingsName, s);
            // One height is expected per path vertex, indexed in step with path when the points
            // are built.
            var zs = SlopeLine.Interpolate(path, z1, z2);
            using (var tr = doc.Database.TransactionManager.StartTransaction())
            {
                var ms = (BlockTableRecord)tr.GetObject(
                    SymbolUtilityServices.GetBlockModelSpaceId(doc.Database), OpenMode.ForWrite);
                // The source entity is reopened only so the new polyline can copy its properties.
                var like = (Entity)tr.GetObject(er.ObjectId, OpenMode.ForRead);
                var pts = new System.Collections.Generic.List<Point3d>();
                for (int i = 0; i < path.Count; i++) pts.Add(new Point3d(path[i].Item1, path[i].Item2, zs[i]));
                AddPolyline3d(tr, ms, pts, like);
                // The source is opened even when its layer is locked, so the erase is not blocked
                // there.
                if (del) tr.GetObject(er.ObjectId, OpenMode.ForWrite, false, true).Erase();
                tr.Commit();
            }
            // The reported slope is the overall rise over the plan length, for example 100 to 101
            // over 200 m gives 0.005; a zero-length path reports 0 instead of dividing by zero.
            double ratio = total > 1e-9 ? (z2 - z1) / total : 0;
            string info = string.Format("Đã tạo polyline 3D {0} đỉnh, dài ngang {1:0.00} m, cao độ {2:0.000} → {3:0.000}, độ dốc i = {4}",
                path.Count, total, z1, z2, SlopeLine.Format(ratio, s.Unit))
                + (del ? "; đã xóa đường gốc" : "") + ".";
            ed.WriteMessage("\n[ZALDELIA] " + info + "\n");
            Log.Info("ZALDELIA_TD_DUONGDOC Noisuy: " + info);
        }
    }
}
