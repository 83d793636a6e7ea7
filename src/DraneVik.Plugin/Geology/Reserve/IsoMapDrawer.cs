/*
 * Draws the contour lines of one seam parameter from a precomputed IsoResult. Lines that get
 * labels are cut into runs, leaving gaps where the level text is placed. Each borehole then gets a
 * circle, its value and, for roof or floor maps, its dip, followed by a title and a method note
 * above the triangulation extent. Every run holds the document lock, clears the previous group
 * with the same seam-and-kind tag, adds everything through one DrawHelper and commits once. Style
 * settings are kept as JSON in the drawing, and a second routine plots per-hole thickness and ash
 * points for one seam under its own tag.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Autodesk.AutoCAD.Colors;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using DraneVik.Plugin.Core;
using DraneVik.Plugin.Features.Geology.Logic;
using DraneVik.Plugin.Features.Geology.Reserve.Logic;
using DraneVik.Plugin.Features.OpenPit;
using DraneVik.Plugin.Features.OpenPit.Logic;

namespace DraneVik.Plugin.Features.Geology.Reserve;

/// <summary>
/// Vẽ <b>Bình đồ đẳng trị</b> (đẳng dày / đẳng độ tro / đẳng cao vách–trụ vỉa)
/// cho một vỉa.
///
/// <para>Mỗi lượt vẽ gắn một nhóm "DCDT|vỉa|loại": đẳng trị + nhãn + lỗ khoan +
/// chú thích. Vẽ lại chỉ xoá nhóm cũ, bản vẽ không chồng đường.</para>
///
/// <para>Đường đẳng trị chính (Major) dày hơn đường phụ.</para>
/// </summary>
public static class IsoMapDrawer
{
    private static readonly System.Globalization.CultureInfo Inv = System.Globalization.CultureInfo.InvariantCulture;
    public const string IsoTag = "DCDT|";
    public const string PointTag = "DCCD|";
    public const string TextLayer = "DC-DANG_TRI_CHU";
    public const string PointLayer = "DC-DIEM_CHIEU_DAY";

    /// <summary>Layer đường đẳng trị theo thông số.</summary>
    public static string LineLayer(IsoKind k) => k switch
    {
        IsoKind.Roof => "DC-DANG_VACH",
        IsoKind.Floor => "DC-DANG_TRU",
        IsoKind.Thickness => "DC-DONG_CHIEU_DAY",
        _ => "DC-DONG_DO_TRO",          // đẳng tro
    };

    /// <summary>
    /// Example: seam "K8" with kind Thickness gives "DCDT|K8|Thickness", so maps of different seams
    /// or kinds never clear each other.
    /// </summary>
    public static string Tag(string seam, IsoKind k) => $"{IsoTag}{seam}|{k}";

    /// <summary>
    /// Returns a default style when the drawing holds no stored record.
    /// </summary>
    public static IsoMapStyle LoadStyle(Database db)
        => DwgJsonStore.List<IsoMapStyle>(db, "ZALDELIA_DIACHAT_DANGTRI").FirstOrDefault() ?? new IsoMapStyle();

    public static void SaveStyle(Database db, IsoMapStyle s)
        => DwgJsonStore.Save(db, "ZALDELIA_DIACHAT_DANGTRI", "last", s);

    /// <summary>Vẽ đẳng trị; trả (số đường, số nhãn, số lỗ ghi góc dốc).</summary>
    public static (int Lines, int Labels, int Holes) Draw(Autodesk.AutoCAD.ApplicationServices.Document doc,
        IsoMapStyle s, IReadOnlyList<IsoPoint> pts, IsoResult r)
    {
        string tag = Tag(s.Seam, s.Kind), line = LineLayer(s.Kind);
        double th = s.TextHeight;
        // Only roof and floor lines are lifted to their level as z; thickness and ash lines stay
        // at z 0, and dip labels apply only to these two kinds.
        bool isDip = s.Kind is IsoKind.Roof or IsoKind.Floor;
        int nLines = 0, nLabels = 0, nHoles = 0;

        using var _lock = doc.LockDocument();
        // The old group is removed before the new helper is created, so a redraw replaces the map
        // instead of stacking on it.
        DrawHelper.Clear(doc.Database, tag);
        using var d = new DrawHelper(doc.Database, tag);
        d.Layer(line, s.Kind switch
        {
            IsoKind.Roof => 3, IsoKind.Floor => 1, IsoKind.Thickness => 5, _ => 6,
        }, LineWeight.LineWeight025);
        d.Layer(TextLayer, 7, LineWeight.ByLineWeightDefault);

        // ── đẳng trị ──
        foreach (var ln in r.Lines)
        {
            nLines++;
            double z = isDip ? ln.Level : 0;
            // A closed line is copied with its first point appended so the drawn curve ends where
            // it began, while ln.Points itself is left unchanged.
            var ring = ln.Closed
                          ? new List<(double, double)>(ln.Points) { ln.Points[0] }
                          : ln.Points;
            // Major lines are always labelled, minor lines only when LabelMinor is set.
            if ((ln.Major || s.LabelMinor))
            {
                string txt = IsoMap.Label(ln.Level, s.Interval);
                // The gap grows with the label length: th 2 and "125.5" (5 chars) give 2 × (3.75 +
                // 1.2) = 9.9 units.
                double gap = th * (0.75 * txt.Length + 1.2);
                // Label spacing is 80 text heights but never below 50: th 0.5 gives max(40, 50) =
                // 50.
                var (runs, anns) = MapTools.LabelGaps(ring, Math.Max(th * 80, 50), gap);
                // When no label position fits, the ring is drawn whole; otherwise only the runs
                // between the gaps are drawn.
                if (anns.Count == 0) Curve(d, ring, z, line, s.Smooth, ln.Major);
                else
                {
                    foreach (var run in runs) Curve(d, run, z, line, s.Smooth, ln.Major);
                }
                foreach (var a in anns)
                {
                    d.AsNumber(d.Text(txt, a.X, a.Y, ln.Major ? th : th * 0.8, TextLayer,
                        TextHorizontalMode.TextCenter, TextVerticalMode.TextVerticalMid, a.Angle));
                    nLabels++;
                }
                // Skips the unlabelled draw below, so a labelled line is not drawn a second time.
                continue;
            }
            Curve(d, ring, z, line, s.Smooth, ln.Major);
        }

        // ── lỗ khoan + chú thích ──
        string lfmt = s.Kind == IsoKind.Ash ? "0.0" : "0.00";
        foreach (var p in pts)
        {
            if (s.ShowValues)
            {
                d.Add(new Circle(new Point3d(p.X, p.Y, 0), Vector3d.ZAxis, th * 0.25), TextLayer);
                // The value sits half a text height to the right, just above the hole, and the dip
                // text is hung just below, so the two stack around the circle.
                d.AsNumber(d.Text(p.Value.ToString(lfmt, Inv), p.X + th * 0.5, p.Y + th * 0.15, th * 0.7, TextLayer,
                    TextHorizontalMode.TextLeft, TextVerticalMode.TextBase));
            }
            // Dip needs ShowDips, a roof or floor kind and a dip on the point; only these holes
            // are counted.
            if (s.ShowDips && isDip && p.Dip is { } dip)
            {
                d.Text($"{dip.ToString("0", Inv)}°", p.X + th * 0.5, p.Y - th * 0.15, th * 0.7, TextLayer,
                    TextHorizontalMode.TextLeft, TextVerticalMode.TextTop);
                nHoles++;
            }
        }

        // ── tiêu đề + chú thích ──
        double ox = r.Tin.MinX, ty = r.Tin.MaxY + th * 4;
        d.Text($"BÌNH ĐỒ {IsoMap.KindName(s.Kind).ToUpperInvariant()} VỈA {s.Seam}",
            ox, ty, th * 1.6, TextLayer, TextHorizontalMode.TextLeft, TextVerticalMode.TextBase);
        d.Text($"Khoảng đều {IsoMap.Label(s.Interval, s.Interval)} {IsoMap.Unit(s.Kind)} · nội suy tuyến tính " +
               $"trên lưới tam giác (TIN) qua {pts.Count} lỗ khoan" +
               (r.FaultCut > 0 ? $" · ngắt nội suy qua đứt gãy ({r.FaultCut} tam giác bỏ)" : "") +
               (s.Smooth ? " · đường làm trơn" : ""),
            ox, ty - th * 1.5, th * 0.7, TextLayer, TextHorizontalMode.TextLeft, TextVerticalMode.TextBase);

        d.Commit();
        return (nLines, nLabels, nHoles);
    }

    /// <summary>Đường cong đi qua các điểm (x,y) ở cao độ z; SPLINE nếu đủ điểm.</summary>
    private static void Curve(DrawHelper d, IReadOnlyList<(double x, double y)> pts, double z,
        string layer, bool smooth, bool major)
    {
        // Drops points within 1e-6 of the previous kept point on both axes; only adjacent repeats
        // are removed, so a closing point equal to the first one stays.
        var keep = new List<(double, double)>(pts.Count);
        foreach (var p in pts)
            if (keep.Count == 0 || Math.Abs(keep[^1].Item1 - p.x) > 1e-6 || Math.Abs(keep[^1].Item2 - p.y) > 1e-6)
                keep.Add(p);
        pts = keep;

        // Fewer than two distinct points draws nothing.
        if (pts.Count < 2) return;
        Entity? e = null;
        // The spline uses order 4 and zero fit tolerance, so it passes through every point.
        if (smooth && pts.Count >= 3)
        {
            // Spline AutoCAD không có elevation; vẽ 3D (x,y,z) là đúng.
            var col = new Point3dCollection();
            foreach (var (px, py) in pts) col.Add(new Point3d(px, py, z));
            try
            {
                e = d.Add(new Spline(col, 4, 0), layer);
            }
            catch (Autodesk.AutoCAD.Runtime.Exception ex)
            {
                // The error is logged and e stays null, so the polyline fallback below draws the
                // line instead.
                Log.Info($"Đường đẳng trị: không dựng được SPLINE, vẽ polyline — {ex.Message}");
            }
        }
        if (e is null)
        {
            var pl = d.Poly(pts, layer);
            pl.Elevation = z;                    // polyline đẳng cao độ
            e = pl;
        }
        // Major lines get a fixed 0.35 weight; minor lines follow the 0.25 layer weight set in
        // Draw.
        e.LineWeight = major ? LineWeight.LineWeight035 : LineWeight.ByLayer;
    }

    // ════════════════════════════════════════════════════════════
    //  Điểm chiều dày (CHNB/TANB)
    // ════════════════════════════════════════════════════════════

    /// <summary>Vẽ điểm chiều dày của một vỉa; trả (điểm, thiếu độ tro). h = cỡ chữ.</summary>
    public static (int Points, int NoAsh) DrawQualityPoints(Autodesk.AutoCAD.ApplicationServices.Document doc,
        string seam, IEnumerable<SeamQualityRow> rows, double h)
    {
        string tag = PointTag + seam;
        int n = 0, noAsh = 0;
        using var _lock = doc.LockDocument();
        DrawHelper.Clear(doc.Database, tag);
        using var d = new DrawHelper(doc.Database, tag);
        d.Layer(PointLayer, 4, LineWeight.ByLineWeightDefault);
        // The seam match and the hole set are both case-insensitive; only the first row of each
        // hole is plotted.
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var r in rows.Where(x => string.Equals(x.Seam, seam, StringComparison.OrdinalIgnoreCase)))
        {
            if (!seen.Add(r.Hole)) continue;
            // Drawing x takes MidPt.Y and drawing y takes MidPt.X: MidPt (X 2345000, Y 456000) is
            // plotted at (456000, 2345000).
            double x = r.MidPt.Y, y = r.MidPt.X;       // toạ độ thuận Bắc/Đông
            d.Add(new DBPoint(new Point3d(x, y, 0)), PointLayer);
            d.Add(new Circle(new Point3d(x, y, 0), Vector3d.ZAxis, h * 0.25), PointLayer);
            // Thickness 1.25 with ash 12.34 gives "1.25 / 12.3"; a row without ash shows only
            // "1.25" and adds to noAsh.
            string ash = r.Ash is { } a ? " / " + a.ToString("0.0", Inv) : "";
            string txt = r.Thickness.ToString("0.00", Inv) + ash;
            if (r.Ash is null) noAsh++;
            d.AsNumber(d.Text(txt, x + h * 0.5, y - h * 0.5, h, PointLayer,
                TextHorizontalMode.TextLeft, TextVerticalMode.TextTop));
            n++;
        }
        d.Commit();
        return (n, noAsh);
    }
}
