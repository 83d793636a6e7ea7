/*
 * Draws control benchmarks and their labels, one tagged group per point name. Draw first clears
 * every earlier drawing of those names, then switches the helper's Tag and SnapPoint for each
 * point before DrawOne. DrawOne places a point and picks a mark. The mark comes from ControlMarks
 * when marking by grade is on, otherwise from a fixed shape per Kind. It then adds MText name and
 * elevation labels beside the mark. Points of kind "Trong lò" use their own layers, shrink the
 * trailing digits of their name, and get a prime after the elevation.
 */
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using DraneVik.Plugin.Features.OpenPit;
using DraneVik.Plugin.Features.Survey.Logic;

namespace DraneVik.Plugin.Features.Survey;

/// <summary>Vẽ điểm mốc với ký hiệu theo loại.</summary>
public static class ControlPointDrawer
{
    public const string PointLayer = "TD-DIEM_KHONG_CHE";
    public const string LabelLayer = "TD-NHAN_KHONG_CHE";
    public const string UgPointLayer = "TD-DIEM_LO";
    public const string UgLabelLayer = "TD-NHAN_LO";

    /// <summary>
    /// Names are trimmed and upper-cased, so redrawing a point under a different case or spacing
    /// clears its old drawing.
    /// </summary>
    public static string Tag(string name) => "TD:MOC:" + name.Trim().ToUpperInvariant();

    public static int Erase(Database db, string name) => DrawHelper.Clear(db, Tag(name));

    /// <returns>số điểm đã vẽ</returns>
    public static int Draw(Database db, IEnumerable<ControlPoint> points, SurveySettings st)
    {
        var list = points.ToList();
        var tags = list.Select(p => Tag(p.Name)).ToHashSet();
        // One clear pass with a set lookup removes old drawings for every name in the batch. The
        // helper is then opened with an empty tag, because each point sets its own.
        DrawHelper.Clear(db, tags.Contains);
        using var h = new DrawHelper(db, "");
        foreach (var p in list)
        {
            h.Tag = Tag(p.Name);
            h.SnapPoint = new Point3d(p.E, p.N, p.H ?? 0);
            DrawOne(h, p, st);
        }
        // SnapPoint is reset before committing so it does not carry over from the last point.
        h.SnapPoint = null;
        h.Commit();
        return list.Count;
    }

    private static void DrawOne(DrawHelper h, ControlPoint p, SurveySettings st)
    {
        // This kind picks the separate layers and the reduced-digit name and primed height in the
        // labels.
        bool underground = p.Kind == "Trong lò";
        string layer = underground ? UgPointLayer : PointLayer;
        string labelLayer = underground ? UgLabelLayer : LabelLayer;
        double s = st.SymbolSize, th = st.TextHeight;
        double x = p.E, y = p.N;
        h.Add(new DBPoint(new Point3d(x, y, p.H ?? 0)), layer);
        var mark = st.MarkByGrade ? ControlMarks.Classify(p.Kind, p.Grade) : null;
        if (mark is { } mc)
        {
            DrawMark(h, mc, x, y, s, layer);
            // The label offset below is s * 0.6, so s is widened until that offset reaches the
            // mark's extent. For example, with SymbolSize 2 and an extent of 1.5, s becomes 2.5
            // and the name starts 1.5 plus 0.2 text heights to the right. This keeps labels off
            // larger grade marks.
            s = Math.Max(s, ControlMarks.Extent(mc, s) / 0.6);
        }
        else switch (p.Kind)
        {
            case "Nhà nước":      // tam giác đều
                // The vertices sit at 90°, 210° and 330° on a circle of radius 0.9s, so the
                // triangle points up. With s = 2 the apex is at (x, y + 1.8).
                double R = s * 0.9;
                h.Poly(Enumerable.Range(0, 3).Select(i =>
                    (x + R * Math.Cos(Math.PI / 2 + i * 2 * Math.PI / 3),
                     y + R * Math.Sin(Math.PI / 2 + i * 2 * Math.PI / 3))), layer, true);
                h.Add(new Circle(new Point3d(x, y, 0), Vector3d.ZAxis, s * 0.12), layer);
                break;
            case "Trạm máy":      // vuông
                h.Poly(new[] { (x - s / 2, y - s / 2), (x + s / 2, y - s / 2),
                               (x + s / 2, y + s / 2), (x - s / 2, y + s / 2) }, layer, true);
                h.Add(new Circle(new Point3d(x, y, 0), Vector3d.ZAxis, s * 0.12), layer);
                break;
            case "Thủy chuẩn":    // vòng tròn có dấu cộng
                h.Add(new Circle(new Point3d(x, y, 0), Vector3d.ZAxis, s / 2), layer);
                h.Add(new Line(new Point3d(x - s / 2, y, 0), new Point3d(x + s / 2, y, 0)), layer);
                h.Add(new Line(new Point3d(x, y - s / 2, 0), new Point3d(x, y + s / 2, 0)), layer);
                break;
            case "Trong lò":      // vòng tròn to hơn
                h.Add(new Circle(new Point3d(x, y, 0), Vector3d.ZAxis, s * 0.3), layer);
                break;
            default:              // Độc lập: vòng tròn
                h.Add(new Circle(new Point3d(x, y, 0), Vector3d.ZAxis, s / 2), layer);
                h.Add(new Circle(new Point3d(x, y, 0), Vector3d.ZAxis, s * 0.1), layer);
                break;
        }
        // nhãn: tên (thu nhỏ phần số nếu trong lò) + H bên dưới
        double off = s * 0.6 + th * 0.2;
        // The grade suffix appears only when label-by-grade is set and a grade mark was actually
        // classified.
        string grade = st.LabelGrade && mark is { } lm ? " (" + ControlMarks.Short(lm) + ")" : "";
        h.Add(Mtext(NameMtext(p.Name, underground) + grade, x + off, y + th * 0.15, th,
            AttachmentPoint.BottomLeft, h), labelLayer);
        // The elevation line hangs below the name, attached top-left, and is skipped when the
        // point has no height.
        if (st.LabelHeight && p.H is { } hh)
            h.Add(Mtext(HeightText(hh, underground, st.Decimals), x + off, y - th * 0.15, th,
                AttachmentPoint.TopLeft, h), labelLayer);
    }

    /// <summary>Vẽ ký hiệu theo <see cref="MarkClass"/> tại (x, y) bằng <see cref="DrawHelper"/>.</summary>
    internal static int DrawMark(DrawHelper h, MarkClass mc, double x, double y, double s, string layer)
    {
        var count = 0;
        // The shapes come as offsets from the mark's centre, already scaled by s, and are shifted
        // here to (x, y).
        foreach (var prim in ControlMarks.Shapes(mc, s))
        {
            switch (prim.Kind)
            {
                case MarkPrimKind.Polygon:
                    h.Poly(prim.Points.Select(q => (x + q.X, y + q.Y)), layer, true);
                    break;
                case MarkPrimKind.Line:
                    h.Add(new Line(new Point3d(x + prim.Points[0].X, y + prim.Points[0].Y, 0),
                                   new Point3d(x + prim.Points[1].X, y + prim.Points[1].Y, 0)), layer);
                    break;
                case MarkPrimKind.Circle:
                    h.Add(new Circle(new Point3d(x + prim.Points[0].X, y + prim.Points[0].Y, 0),
                                     Vector3d.ZAxis, prim.Radius), layer);
                    break;
                case MarkPrimKind.Dot:
                    // A closed two-vertex polyline with bulge 1 makes two half-circles. Its
                    // centreline radius is Radius/2 and its width is Radius, so the inner edge
                    // reaches the centre and the outer edge reaches Radius. The result is a filled
                    // disc of radius prim.Radius.
                    double r = prim.Radius / 2, cx = x + prim.Points[0].X, cy = y + prim.Points[0].Y;
                    var pl = new Polyline();
                    pl.AddVertexAt(0, new Point2d(cx - r, cy), 1, prim.Radius, prim.Radius);
                    pl.AddVertexAt(1, new Point2d(cx + r, cy), 1, prim.Radius, prim.Radius);
                    pl.Closed = true;
                    h.Add(pl, layer);
                    break;
                default:
                    break;
            }
            // Every primitive is counted, including kinds that drew nothing in the default branch.
            count++;
        }
        return count;
    }

    private static MText Mtext(string contents, double x, double y, double height, AttachmentPoint at, DrawHelper h) =>
        new()
        {
            Contents = contents,
            Location = new Point3d(x, y, 0),
            TextHeight = height,
            Attachment = at,
            TextStyleId = h.TextStyle
        };

    /// <summary>Điểm trong lò: phần số cuối thu nhỏ bằng {\H0.6x;...}.</summary>
    public static string NameMtext(string name, bool underground)
    {
        // Braces and backslashes are removed so the name cannot be read as MText formatting codes.
        var n = name.Trim().Replace("{", "").Replace("}", "").Replace("\\", "");
        if (!underground) return n;
        // The trailing run of digits is found by scanning the reversed name. "LK12" becomes
        // "LK{\H0.6x;12}". A name made only of digits, or with none, stays unchanged.
        var head = new string(n.Reverse().TakeWhile(char.IsDigit).Reverse().ToArray());
        return head.Length > 0 && head.Length < n.Length
            ? n[..^head.Length] + "{\\H0.6x;" + head + "}"
            : n;
    }

    /// <summary>
    /// Unlike the coded-point labels, this uses the full Decimals count, with negatives clamped to
    /// zero.
    /// </summary>
    public static string HeightText(double h, bool underground, int decimals) =>
        h.ToString("0." + new string('0', Math.Max(decimals, 0)), System.Globalization.CultureInfo.InvariantCulture)
        + (underground ? "'" : "");
}
