/*
 * Draws one surveyed tunnel into the drawing: each face segment becomes border lines, a point at
 * the face and a label, plus an optional advance label. Draw first erases everything tagged with
 * the tunnel's prefix, then opens one DrawHelper keyed to that prefix. It tags each face
 * separately and commits once at the end. Layer names carry the face's quarter. A layer gets that
 * quarter's colour only when it is first created.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using DraneVik.Plugin.Features.OpenPit;
using DraneVik.Plugin.Features.Survey.Logic;
using AcadColor = Autodesk.AutoCAD.Colors.Color;
using AcadColorMethod = Autodesk.AutoCAD.Colors.ColorMethod;

namespace DraneVik.Plugin.Features.Survey
{
    /// <summary>
    /// Vẽ lưới lở: dải đã đào (TD-LO_DAO), nhãn H/NGÀY/VI/LK và tiến độ
    /// (TD-NHAN_LO), cao độ (TD-DIEM_LO). Mỗi lớp = 1 lần khảo sát của lở (theo quý)
    /// để nhiều lần đo không đè lên nhau. Mỗi lở có tag riêng; vẽ lại cùng tên → xoá
    /// rồi vẽ lại.
    /// </summary>
    public static class DriftDrawer
    {
        /// <summary>
        /// Base layer names; each is extended with the face's quarter by LayerOf.
        /// </summary>
        public const string DriftLayer = "TD-LO_DAO";
        public const string LabelLayer = "TD-NHAN_LO";
        public const string PointLayer = "TD-DIEM_LO";

        /// <summary>
        /// The name is trimmed and upper-cased, so " l1" and "L1" share tags; the trailing colon
        /// keeps "L1" from matching tags of "L10".
        /// </summary>
        static string Prefix(string name) => "TD:LO:" + name.Trim().ToUpperInvariant() + ":";

        /// <summary>
        /// Returns whatever DrawHelper.Clear reports for all tags under this tunnel's prefix.
        /// </summary>
        public static int Erase(Database db, string name)
        {
            string p = Prefix(name);
            return DrawHelper.Clear(db, t => t.StartsWith(p, StringComparison.Ordinal));
        }

        // Tên lớp = <lớp gốc>-<quý>.
        public static string LayerOf(string baseName, DateTime date) =>
            baseName + "-" + DriftMath.Quarter(date);

        /// <summary>Vẽ lở; trả số mặt, 0 nếu không có mặt nào.</summary>
        public static int Draw(Database db, Drift d, SurveySettings st)
        {
            // Erasing comes before the empty check, so drawing a tunnel with no faces still clears
            // its old drawing.
            Erase(db, d.Name);
            if (d.Faces.Count == 0) return 0;

            var axis   = DriftMath.Axis(d);
            var stat   = DriftMath.Chainages(d);
            double h   = st.DriftTextHeight;
            string pre = Prefix(d.Name);

            using (var g = new DrawHelper(db, pre))
            {
                for (int i = 0; i < d.Faces.Count; i++)
                {
                    var f  = d.Faces[i];
                    // Face i spans axis points i and i+1, so the axis needs one more point than
                    // there are faces.
                    var ln = axis[i + 1] - axis[i];
                    // Zero-length segments are skipped, which keeps the division by dir.Length
                    // below finite; they are still counted in the returned total.
                    if (ln.Length < 1e-6) continue;
                    // Gives each face its own tag, e.g. "TD:LO:L1:0".
                    g.Tag = pre + i.ToString(CultureInfo.InvariantCulture);

                    // All three layers for a face share the same quarter and colour, so one
                    // survey's faces group together.
                    short color  = DriftMath.QuarterColor(f.Date);
                    var driftLayer = QuarterLayer(g, DriftLayer, f.Date, color);
                    var labelLayer = QuarterLayer(g, LabelLayer, f.Date, color);
                    var pointLayer = QuarterLayer(g, PointLayer, f.Date, color);

                    var (a0, a1, b0, b1) = DriftMath.Border(axis, i, d.Width);
                    g.Add(Line(a0, a1), driftLayer);
                    g.Add(Line(b0, b1), driftLayer);
                    g.Add(Line(a1, b1), driftLayer);
                    if (st.DrawAxis) g.Add(Line(axis[i], axis[i + 1]), driftLayer);

                    // A missing elevation places the point at Z = 0.
                    g.Add(new DBPoint(new Point3d(f.E, f.N, f.H ?? 0)), pointLayer);

                    var dir = axis[i + 1] - axis[i];
                    // Scales the segment vector, with its N part negated, to unit length; the
                    // label sits 0.6 text heights from a1, e.g. 1.5 units for h = 2.5.
                    var nrm = new NE(dir.E, -dir.N) * (1.0 / dir.Length);
                    var hang = a1 + nrm * (h * 0.6);
                    var tok = new Dictionary<string, string>
                    {
                        ["H"]    = f.H?.ToString("0.000", CultureInfo.InvariantCulture) ?? "",
                        ["NGAY"] = DriftMath.Date(f.Date),
                        ["VI"]   = f.Vi.ToString(CultureInfo.InvariantCulture),
                        ["LK"]   = stat[i].ToString("0.0", CultureInfo.InvariantCulture),
                        ["TEN"]  = d.Name,
                    };
                    string text = DriftMath.Fill(st.FaceTemplate, tok);
                    // With no elevation, the H token fills empty and can leave leading paragraph
                    // breaks (optionally after an apostrophe); these are stripped, and "'\P"
                    // elsewhere loses its apostrophe.
                    if (f.H == null) text = System.Text.RegularExpressions.Regex.Replace(text, @"^'?(\\P)+", "").Replace("'\\P", "\\P");
                    // The attachment corner follows the offset's quadrant so the text grows away
                    // from the anchor, e.g. offset (0.6, −0.8) gives TopLeft.
                    var att = nrm.E >= 0
                        ? (nrm.N >= 0 ? AttachmentPoint.BottomLeft : AttachmentPoint.TopLeft)
                        : (nrm.N >= 0 ? AttachmentPoint.BottomRight : AttachmentPoint.TopRight);
                    g.Add(new MText
                    {
                        Contents     = text,
                        Location     = new Point3d(hang.E, hang.N, 0),
                        TextHeight   = h,
                        Attachment   = att,
                        TextStyleId  = g.TextStyle,
                    }, labelLayer);

                    if (st.DrawProgressLabel)
                    {
                        double dm; int vm;
                        // Advance is measured either from the previous face or from the start of
                        // the month, as a distance and a count.
                        if (!st.ProgressFromMonthStart)
                            (dm, vm) = DriftMath.SincePrevious(d, i);
                        else
                            (dm, vm) = DriftMath.MonthToDate(d, i);
                        
                        // M and V are added to the same dictionary, so the advance template can
                        // also use H, NGAY, VI, LK and TEN.
                        tok["M"] = dm.ToString("0.0", CultureInfo.InvariantCulture);
                        tok["V"] = vm.ToString(CultureInfo.InvariantCulture);
                        // The advance label goes on the opposite side, anchored at b1, with the
                        // same quadrant rule.
                        var dd = nrm * -1.0;
                        var phang = b1 + dd * (h * 0.6);
                        var datt = dd.E >= 0
                            ? (dd.N >= 0 ? AttachmentPoint.BottomLeft : AttachmentPoint.TopLeft)
                            : (dd.N >= 0 ? AttachmentPoint.BottomRight : AttachmentPoint.TopRight);
                        g.Add(new MText
                        {
                            Contents     = DriftMath.Fill(st.ProgressTemplate, tok),
                            Location     = new Point3d(phang.E, phang.N, 0),
                            TextHeight   = h,
                            Attachment   = datt,
                            TextStyleId  = g.TextStyle,
                        }, labelLayer);
                    }
                }
                g.Commit();
                // Returns the face count even when some segments were skipped.
                return d.Faces.Count;
            }
        }

        static Line Line(NE x, NE y) =>
            new Line(new Point3d(x.E, x.N, 0), new Point3d(y.E, y.N, 0));

        // Trả luôn tên lớp vừa tạo (= baseName-quý).
        static string QuarterLayer(DrawHelper h, string baseName, DateTime date, short color)
        {
            string name  = LayerOf(baseName, date);
            // Existence is checked before h.Layer so only newly created layers get the quarter
            // colour; existing layers keep their own colour.
            bool existed = ((LayerTable)h.Tr.GetObject(h.Db.LayerTableId, OpenMode.ForRead)).Has(name);
            var id       = h.Layer(name, color);
            // Tạo mới rồi mới đổi màu (lớp sẵn đã có màu riêng thì giữ nguyên).
            if (!existed)
                ((LayerTableRecord)h.Tr.GetObject(id, OpenMode.ForWrite)).Color = AcadColor.FromColorIndex(AcadColorMethod.ByAci, color);
            return name;
        }
    }
}
