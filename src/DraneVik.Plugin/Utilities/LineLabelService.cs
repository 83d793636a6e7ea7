/*
 * Writes a value label onto curves inside a single transaction, which is committed only at the
 * end, so an exception before Commit leaves the drawing unchanged. LabelAlong opens the selected
 * curves and, if asked, first clears the labels tagged with each curve's handle. For each curve,
 * ValueOf gives the value, the filters run, the text is formatted, and Place draws it at each
 * station along the length. LabelAt does the same at one snapped point. Each label gets the tag
 * TagPrefix plus the curve's handle, which lets a later run find and replace it.
 */
using System.Globalization;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using DraneVik.Plugin.Features.OpenPit;
using DraneVik.Plugin.Features.Utilities.Logic;

namespace DraneVik.Plugin.Features.Utilities;

/// <summary>
/// Đánh số cho đường (giá trị lấy từ cao độ Z hoặc thuộc tính), đặt dọc theo đường theo
/// khoảng cách. Tùy chọn xóa trước các số cũ đã gắn với những đường được chọn (theo tag).
/// </summary>
internal static class LineLabelService
{
    /// <summary>
    /// Prefix for the tag that links a label to its source curve's handle; the later Clear matches
    /// the whole tag string, ignoring case.
    /// </summary>
    public const string TagPrefix = "CC_NHAN|";

    public sealed record Result(int Lines, int Labels, int NoValue, int NotMajor,
        int Sloped, int Removed);

    public static Result LabelAlong(Database db, IReadOnlyList<ObjectId> ids,
        LineLabelSettings s)
    {
        int lines = 0, labels = 0, noVal = 0, notMaj = 0, sloped = 0, removed = 0;
        using var tr = db.TransactionManager.StartTransaction();
        var d = new UtilDraw(db, tr);
        // Ids that do not open as a Curve are dropped here and are not counted in any Result
        // field; the last argument opens curves even on locked layers.
        var curves = ids.Select(id => tr.GetObject(id, OpenMode.ForRead, false, true))
            .OfType<Curve>().ToList();

        if (s.ReplaceOld)
        {
            // Old labels are removed before new ones are placed, so labels made in this run are
            // never matched by the clear.
            var tags = new HashSet<string>(curves.Select(c => TagPrefix + c.Handle.ToString()),
                StringComparer.OrdinalIgnoreCase);
            removed = d.Clear(t => tags.Contains(t));
        }

        var font = NumberFont.Load();
        var style = NumberFont.Style(db, tr, font.Font);

        foreach (var c in curves)
        {
            var (vOpt, level) = ValueOf(c, s);
            if (vOpt == null) { noVal++; continue; }
            double v = vOpt.Value;
            if (s.MajorOnly && !LineLabeling.IsMultiple(v, s.MajorInterval)) { notMaj++; continue; }
            // A sloped curve is still labelled, using whatever ValueFromZ derived; it is only
            // counted.
            if (!level) sloped++;

            string text = LineLabeling.Format(v, s.Decimals, s.Prefix, s.Suffix);
            double length = Length(c);
            // A rough text footprint: characters × height × 0.8 × 2, e.g. "125.50" at height 2.5
            // gives 6 × 2.5 × 0.8 × 2 = 24 drawing units.
            double span = text.Length * s.TextHeight * 0.8 * 2.0;
            var stations = LineLabeling.Stations(length, s.Spacing, c.Closed, span);
            foreach (double dist in stations)
            {
                // A station whose point or tangent cannot be computed is skipped without counting.
                if (!PointAt(c, dist, out var pt, out double ang)) continue;
                Place(d, style, font.Width, pt, ang, text, s, TagPrefix + c.Handle.ToString());
                labels++;
            }
            // A curve counts as labelled even if no station produced a label.
            lines++;
        }
        tr.Commit();
        return new Result(lines, labels, noVal, notMaj, sloped, removed);
    }

    /// <summary>Đánh số tại đúng một vị trí (khi bắt vào một đường).</summary>
    public static string? LabelAt(Database db, ObjectId id, Point3d near,
        LineLabelSettings s)
    {
        using var tr = db.TransactionManager.StartTransaction();
        if (tr.GetObject(id, OpenMode.ForRead) is not Curve c) return null;
        var (vOpt, _) = ValueOf(c, s);
        if (vOpt == null) return null;
        string text = LineLabeling.Format(vOpt.Value, s.Decimals, s.Prefix, s.Suffix);
        Point3d pt;
        // The point is projected along Z so a 3D curve is picked as seen in plan; if that throws,
        // the plain closest point is used.
        try { pt = c.GetClosestPointTo(near, Vector3d.ZAxis, false); }
        catch (Autodesk.AutoCAD.Runtime.Exception) { pt = c.GetClosestPointTo(near, false); }
        double ang = Tangent(c, pt);
        var font = NumberFont.Load();
        var style = NumberFont.Style(db, tr, font.Font);
        Place(new UtilDraw(db, tr), style, font.Width, pt, ang, text, s,
            TagPrefix + c.Handle.ToString());
        tr.Commit();
        return text;
    }

    private static void Place(UtilDraw d, ObjectId style, double width, Point3d p,
        double angle, string text, LineLabelSettings s, string tag)
    {
        // góc được đưa về hướng đọc được (upright)
        double upright = LineLabeling.Upright(angle);
        // An empty or whitespace layer setting falls back to the default label layer.
        string layer = string.IsNullOrWhiteSpace(s.Layer) ? "GC-NHAN_DUONG" : s.Layer.Trim();

        if (s.Mask != LabelMask.None)
        {
            // MTEXT: co giãn chiều ngang bằng mã \W khi tỉ lệ khác 1
            bool halfHoriz = Math.Abs(width - 1.0) > 1e-6 && width > 0.1 && width < 5.0;
            var mt = new MText
            {
                Contents = halfHoriz ? "{\\W" + width.ToString("0.###", CultureInfo.InvariantCulture)
                    + ";" + Escape(text) + "}" : Escape(text),
                TextHeight = s.TextHeight,
                TextStyleId = style,
                Attachment = AttachmentPoint.MiddleCenter,
                Location = p,
                Rotation = upright,
            };
            d.Add(mt, layer, tag);
            // khoảng trắng ẩn đường ngay dưới số
            mt.BackgroundFill = true;
            mt.UseBackgroundColor = true;
            mt.BackgroundScaleFactor = 1.2;
        }
        else
        {
            // DBTEXT: co giãn chiều ngang bằng WidthFactor
            var t = new DBText
            {
                TextString = text,
                Height = s.TextHeight,
                TextStyleId = style,
                Rotation = upright,
                Position = p,
                HorizontalMode = TextHorizontalMode.TextCenter,
                VerticalMode = TextVerticalMode.TextVerticalMid,
                AlignmentPoint = p,
                WidthFactor = width > 0.1 && width < 5.0 ? width : 1.0,
            };
            d.Add(t, layer, tag);
            // DBText with centre alignment needs AdjustAlignment to place its geometry from
            // AlignmentPoint, and that call needs a database, so it comes after Add.
            t.AdjustAlignment(d.Space.Database);
        }
    }

    /// <summary>
    /// Backslashes are doubled first so the backslashes added before braces are not doubled again.
    /// </summary>
    private static string Escape(string s) => s.Replace("\\", "\\\\") // dấu \ trước đã
        .Replace("{", "\\{").Replace("}", "\\}");

    public static double Length(Curve c)
    {
        // Returns 0 for curves whose distance along the curve cannot be computed.
        try { return c.GetDistanceAtParameter(c.EndParam) - c.GetDistanceAtParameter(c.StartParam); }
        catch (Autodesk.AutoCAD.Runtime.Exception) { return 0; }
    }

    private static bool PointAt(Curve c, double dist, out Point3d p, out double angle)
    {
        p = default; angle = 0;
        try
        {
            double param = c.GetParameterAtDistance(dist);
            p = c.GetPointAtParameter(param);
            var dv = c.GetFirstDerivative(param);
            // The angle is the tangent direction in the XY plane, in radians.
            angle = Math.Atan2(dv.Y, dv.X);
            return true;
        }
        catch (Autodesk.AutoCAD.Runtime.Exception) { return false; }
    }

    private static double Tangent(Curve c, Point3d p)
    {
        try { var dv = c.GetFirstDerivative(c.GetParameterAtPoint(p)); return Math.Atan2(dv.Y, dv.X); }
        catch (Autodesk.AutoCAD.Runtime.Exception) { return 0; }
    }

    /// <summary>Giá trị của một đường + đường có phẳng không (phẳng mới tin độ cao).</summary>
    public static (double? Value, bool Level) ValueOf(Curve c, LineLabelSettings s)
    {
        // Values read from properties are always reported as level, so they never add to the
        // sloped count.
        if (s.Source == LabelSource.Property) return (PropertyValue(c, useLayer: true), true);
        var zs = SampleZ(c);
        double? byZ = LineLabeling.ValueFromZ(zs);
        bool level = LineLabeling.IsLevel(zs, 0.01);
        // The fallback reads XData only, never the layer name, and is used only when Z gives no
        // value or gives zero.
        if (s.Source == LabelSource.ZThenProperty && (byZ == null || Math.Abs(byZ.Value) < 1e-9))
        {
            var p = PropertyValue(c, useLayer: false);
            if (p != null) return (p.Value, true);
        }
        return (byZ, level);
    }

    private static List<double> SampleZ(Curve c)
    {
        var list = new List<double>();
        // Lightweight and 2D polylines have a single elevation, so they always sample as level.
        if (c is Polyline pl) return [pl.Elevation];
        if (c is Polyline2d p2) return [p2.Elevation];
        double len = Length(c);
        // Takes 17 evenly spaced samples, both ends included; samples that throw are simply left
        // out.
        for (int i = 0; i <= 16; i++)
        {
            try { list.Add(c.GetPointAtDist(len * i / 16.0).Z); }
            catch (Autodesk.AutoCAD.Runtime.Exception) { }
        }
        return list;
    }

    /// <summary>XData, rồi tên layer có số cuối CÙNG (1/50_(C)=50; "Lop3_3")</summary>
    private static double? PropertyValue(Entity e, bool useLayer)
    {
        var rb = e.XData;
        if (rb is not null)
        {
            string app = "";
            foreach (var tv in rb)
            {
                // The app name from the latest 1001 group sets the owner of the groups that
                // follow; groups under the ZALDELIA app are skipped, and the first numeric value
                // under any other app wins.
                if (tv.TypeCode == (int)DxfCode.ExtendedDataRegAppName) app = tv.Value as string ?? "";
                else if (app != "ZALDELIA")
                {
                    switch (tv.Value)
                    {
                        // Doubles are accepted only under the real-number code, so other
                        // double-valued groups are passed over.
                        case double dv when tv.TypeCode == (int)DxfCode.ExtendedDataReal: return dv;
                        case short sv: return sv;
                        case int iv: return iv;
                        case string sv when TableText.TryParseNumber(sv, out double d): return d;
                    }
                }
            }
        }
        if (useLayer)
        {
            var m = LastNumber.Match(e.Layer);
            if (m.Success && TableText.TryParseNumber(m.Value, out double v)) return v;
        }
        return null;
    }

    /// <summary>
    /// Matches an optionally negative number with an optional "." or "," decimal part that has no
    /// digit after it anywhere, i.e. the last number: "1/50_(C)" gives 50, "Lop3_3" gives 3.
    /// </summary>
    private static readonly System.Text.RegularExpressions.Regex LastNumber =
        new(@"-?\d+(?:[.,]\d+)?(?!.*\d)", System.Text.RegularExpressions.RegexOptions.Compiled);
}
