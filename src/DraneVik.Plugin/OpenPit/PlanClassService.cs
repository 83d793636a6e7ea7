/*
 * Draws the annual-plan classification of a volume run as solid coloured hatches plus a legend,
 * all on one layer. Draw reads the class grid from the report and turns it into rectangular
 * strips. It clears whatever was drawn under the same before→after tag, hatches the strips grouped
 * by class, and writes a title, a note and one legend row with a volume per class. AddHatch makes
 * one hatch per group and falls back to one hatch per strip when evaluation fails. The two
 * trailing types only carry per-layer survey counts and collection statistics.
 */
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.Colors;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using DraneVik.Plugin.Core;
using DraneVik.Plugin.Features.OpenPit.Logic;

namespace DraneVik.Plugin.Features.OpenPit;

/// <summary>
/// Phân loại đất đá bóc theo kế hoạch năm: các dải ô được tô hatch theo màu của loại,
/// kèm bảng giải ghi khối lượng từng loại.
/// </summary>
public static class PlanClassService
{
    public const string Layer = "KL-PHAN_LOAI";

    /// <summary>
    /// Draw passes this tag to DrawHelper.Clear before drawing, so it is the key that ties one
    /// drawing to one before→after pair.
    /// </summary>
    public static string Tag(VolumeRequest r) => "KL_PHANLOAI|" + r.Before + " → " + r.After;

    public static int Draw(Document doc, VolumeReport rep, double textHeight)
    {
        var r = rep.Grid;
        var m = r.ClassGrid;
        // Both the class grid and the cut totals must exist. A run computed without classification
        // stops here with a user message, before the document is locked.
        if (m == null || r.ClassCut == null)
            throw new UserException("Lần tính chưa bật phân loại theo kế hoạch năm.");
        var strips = PlanClassification.Strips(m, 20000);
        string tag = Tag(rep.Request);
        using (doc.LockDocument())
        {
            DrawHelper.Clear(doc.Database, tag);
            using var d = new DrawHelper(doc.Database, tag);
            // Gộp theo loại, mỗi hatch tối đa 400 dải.
            foreach (var grp in strips.GroupBy(s => s.Cls))
                foreach (var byColor in grp.Select((s, i) => (s, i)).GroupBy(x => x.i / 400, x => x.s))
                    AddHatch(d, byColor.ToList(), PlanClassification.Color(grp.Key));
            int n = strips.Count;
            // With zero strips the legend is skipped, but the commit still runs after the clear,
            // and 0 is returned.
            if (n > 0)
            {
                // The legend starts at the leftmost strip edge, two text heights above the topmost
                // strip. It is then raised by one 2.2-height row per present class, so the rows,
                // written downward, end above the strips. Example: text height 2, top 100, three
                // classes gives yT = 104 + 13.2 = 117.2, with rows at 117.2, 112.8 and 108.4.
                double x0 = strips.Min(s => s.X0), yT = strips.Max(s => s.Y1) + textHeight * 2;
                // Classes totalling under 0.5 get no legend row.
                var present = PlanClassification.All.Where(c => r.ClassTotal(c) >= 0.5).ToList();
                yT += textHeight * 2.2 * present.Count;
                d.Text($"PHÂN LOẠI ĐẤT ĐÁ BÓC THEO KẾ HOẠCH NĂM — {rep.Request.Before} → {rep.Request.After} (TT 34/2018/TT-BCT Điều 4, 5)",
                       x0, yT + textHeight * 3.2, textHeight * 1.2, Layer);
                d.Text($"Ô có phần ngoài thiết kế / ngoài KH năm / đổ tạm / trượt lở dày ≥ {0.3:0.0} m tô theo loại đó (ưu tiên theo thứ tự này), còn lại tô loại dày nhất.",
                       x0, yT + textHeight * 1.5, textHeight * 0.8, Layer);
                foreach (var c in present)
                {
                    // The swatch is three text heights wide and runs from 0.4 below to 0.9 above
                    // the row's y, using the same colour lookup as the strips.
                    AddHatch(d, new() { (c, x0, x0 + textHeight * 3, yT - textHeight * 0.4, yT + textHeight * 0.9) },
                             PlanClassification.Color(c));
                    d.Text($"{PlanClassification.Name(c)}: {VolumeService.N(r.ClassTotal(c))} m³ — {PlanClassification.Rule(c)}",
                           x0 + textHeight * 4, yT, textHeight, Layer);
                    yT -= textHeight * 2.2;
                }
            }
            d.Commit();
            return n;
        }
    }

    // Hatch đặc: mỗi dải một vòng.
    static void AddHatch(DrawHelper d, List<(PlanClass c, double x0, double x1, double y0, double y1)> rects, short color)
    {
        var h = new Hatch();
        d.Add(h, Layer, color);
        h.SetHatchPattern(HatchPatternType.PreDefined, "SOLID");
        h.Transparency = new Transparency(90);
        try
        {
            foreach (var s in rects)
                h.AppendLoop(HatchLoopTypes.Default, new Point2dCollection
                    { new(s.x0, s.y0), new(s.x1, s.y0), new(s.x1, s.y1), new(s.x0, s.y1), new(s.x0, s.y0) },
                    new DoubleCollection { 0, 0, 0, 0, 0 });
            h.EvaluateHatch(true);
        }
        catch (Autodesk.AutoCAD.Runtime.Exception)
        {
            // The failed hatch is erased first so it does not stay in the drawing. A single-strip
            // group that fails is dropped, which also ends the recursion.
            h.Erase();
            // Vòng lặp sai: vẽ từng dải thành hatch riêng.
            if (rects.Count > 1)
                foreach (var s in rects) AddHatch(d, new() { s }, color);
        }
    }
}

public sealed class LayerDataSummary
{
    public string Layer { get; init; } = "";
    public bool On { get; set; } = true;
    public int ProxyPoints { get; set; }
    public int Points { get; set; }
    public int ElevationTexts { get; set; }
    public int ElevationBlocks { get; set; }
    public int Polylines3d { get; set; }
    public int ElevationPolylines { get; set; }
    /// <summary>
    /// Both totals are recomputed from the counters on every read.
    /// </summary>
    public int PointLike => ProxyPoints + Points + ElevationTexts + ElevationBlocks;
    public int LineLike => Polylines3d + ElevationPolylines;
}

public sealed record CollectStats(int ProxyPoints, int Points, int TextPoints,
                                  int BlockPoints, int Breaklines, int FilteredZ,
                                  bool HasBoundary);
