/*
 * Draws assembly-sequence sheets by inserting each numbered sheet block, exploding it and
 * appending the pieces into the target space, one sheet width apart in a row. Draw runs the loop,
 * rewriting texts through SequenceTexts.Apply, moving Standard-styled texts to the Times style and
 * bordering wipeouts with the helpers above it.
 */
using System.Linq;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using DraneVik.Plugin.Features.Passport.Logic;

namespace DraneVik.Plugin.Features.Passport.Drawing;

/// <summary>
/// Tờ trình tự lắp đặt K01: chèn block <c>ZALDELIA_MAU_TT_k</c> từ thư viện block mẫu, phá khối
/// và đặt các tờ nằm ngang sát nhau (frame 20167×13948, không khoảng cách).
/// </summary>
public static class SequenceDrawer {
    public const double SheetW = 20167;
    public const double SheetH = 13948;
    /// <summary>
    /// With zero gap, each sheet's left edge meets the previous sheet's right edge.
    /// </summary>
    public const double Gap = 0;

    public static string SheetBlock(int k) => "ZALDELIA_MAU_TT_" + k;

    internal static ObjectId TimesStyle(Database db, Transaction tr) {
        var table = (TextStyleTable)tr.GetObject(db.TextStyleTableId, OpenMode.ForRead);
        const string name = "ZALDELIA_MAU_TIMES";
        // An existing style of this name is reused; TextSize 0 leaves the height to each text.
        if (table.Has(name)) return table[name];
        table.UpgradeOpen();
        var rec = new TextStyleTableRecord { Name = name, FileName = "times.ttf", TextSize = 0, XScale = 1 };
        var id = table.Add(rec);
        tr.AddNewlyCreatedDBObject(rec, true);
        return id;
    }

    /// <summary>Chữ dùng style Standard của file mẫu sẽ được đổi sang Times New Roman.</summary>
    internal static bool IsStandard(Transaction tr, ObjectId styleId) =>
        !styleId.IsNull && ((TextStyleTableRecord)tr.GetObject(styleId, OpenMode.ForRead)).Name.Equals("Standard", System.StringComparison.OrdinalIgnoreCase);

    /// <summary>Wipeout → polyline đóng cùng lớp và màu với wipeout.</summary>
    internal static Polyline Outline(Wipeout wo) {
        Point3dCollection vs;
        try { vs = wo.GetVertices(); }
        catch (Autodesk.AutoCAD.Runtime.Exception) { return null; }
        int n = vs.Count;
        // Null means no border: the vertices are unreadable or there are fewer than three points.
        if (n < 3) return null;
        if (vs[0].DistanceTo(vs[n - 1]) < 1e-6) n--;
        var pl = new Polyline();
        for (int i = 0; i < n; i++) pl.AddVertexAt(i, new Point2d(vs[i].X, vs[i].Y), 0, 0, 0);
        pl.Closed = true;
        pl.LayerId = wo.LayerId;
        pl.Color = wo.Color;
        return pl;
    }

    /// <summary>Vẽ các tờ được chọn (1..6) bắt đầu từ góc trên trái <paramref name="topLeft"/>,
    /// thay chữ theo thiết lập; trả về số tờ và phạm vi đã vẽ.</summary>
    public static (int Sheets, Extents3d Ext) Draw(Database db, Transaction tr, BlockTableRecord space,
        Point3d topLeft, SequenceSettings st) {
        // Requested numbers are clipped to 1..6, deduplicated and sorted, e.g. {3, 1, 3, 9} gives
        // [1, 3]; both maps are built from this cleaned list.
        var sheets = st.Sheets.Where(s => s >= 1 && s <= 6).Distinct().OrderBy(s => s).ToList();
        var sectionMap = SequenceTexts.SectionMap(sheets, st.FirstSection);
        var sheetMap = SequenceTexts.SheetMap(sheets, st.FirstSheet);
        var font = TimesStyle(db, tr);
        // Insertion starts one SheetH below topLeft; the returned extents assume each frame spans
        // upward and rightward from its insertion point.
        double x = topLeft.X, y = topLeft.Y - SheetH;
        foreach (int s in sheets) {
            var def = SampleBlocks.Get(db, tr, SheetBlock(s));
            // The temporary reference is never added to the drawing; it serves only Explode and is
            // disposed after each sheet.
            using var br = new BlockReference(new Point3d(x, y, 0), def);
            var pieces = new DBObjectCollection();
            br.Explode(pieces);
            foreach (DBObject o in pieces) {
                if (o is not Entity ent) { o.Dispose(); continue; }
                if (ent is MText t) {
                    t.Contents = SequenceTexts.Apply(t.Contents, t.TextHeight, st, sectionMap, sheetMap);
                    if (IsStandard(tr, t.TextStyleId)) t.TextStyleId = font;
                } else if (ent is DBText dt) {
                    dt.TextString = SequenceTexts.Apply(dt.TextString, dt.Height, st, sectionMap, sheetMap);
                    if (IsStandard(tr, dt.TextStyleId)) dt.TextStyleId = font;
                }
                space.AppendEntity(ent);
                tr.AddNewlyCreatedDBObject(ent, true);
                // The border is appended after its wipeout, so under the default draw order it
                // stays visible above the mask.
                if (ent is Wipeout wo) {
                    var pl = Outline(wo);
                    if (pl != null) { space.AppendEntity(pl); tr.AddNewlyCreatedDBObject(pl, true); }
                }
            }
            x += SheetW + Gap;
        }
        // For two sheets from (0, 0), y is -13948 and x ends at 40334, giving extents (0, -13948)
        // to (40334, 0).
        return (sheets.Count, new Extents3d(new Point3d(topLeft.X, y, 0), new Point3d(x - Gap, topLeft.Y, 0)));
    }
}
