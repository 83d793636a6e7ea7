/*
 * Copies a whole template junction sheet (SampleSheet.Block from the template library) into the
 * drawing: the block is exploded, its pieces are moved so that the sheet's top-left corner lands
 * on the picked point, texts are rewritten through ThuongSheetTexts.Apply, texts on the template's
 * Standard style move to the Times style and wipeouts get their borders, as SequenceDrawer does.
 */
using System.Linq;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using DraneVik.Plugin.Features.Passport.Logic;

namespace DraneVik.Plugin.Features.Passport.Drawing;

/// <summary>Tờ ngã ba chép nguyên từ tờ mẫu (lò thượng / lò ngầm), chỉ thay tên lò, mã bộ, số tờ, số mặt cắt.</summary>
public static class ThuongSheetDrawer
{
    /// <summary>Vẽ tờ mẫu với góc trái trên tại <paramref name="topLeft"/>; trả lời báo và phạm vi đã vẽ.</summary>
    public static (string Report, Extents3d Extents) Draw(Database db, Transaction tr, BlockTableRecord space,
        Point3d topLeft, JunctionLabels labels, SampleSheet sheet)
    {
        var def = SampleBlocks.Get(db, tr, sheet.Block);
        var font = SequenceDrawer.TimesStyle(db, tr);
        var pieces = new DBObjectCollection();
        using (var br = new BlockReference(Point3d.Origin, def)) br.Explode(pieces);
        var ents = pieces.Cast<DBObject>().OfType<Entity>().ToList();
        Extents3d? box = null;
        foreach (var e in ents)
        {
            try
            {
                var g = e.GeometricExtents;
                if (box is { } b) { b.AddExtents(g); box = b; } else box = g;
            }
            catch (Autodesk.AutoCAD.Runtime.Exception) { }
        }
        var shift = box is { } bx ? topLeft - new Point3d(bx.MinPoint.X, bx.MaxPoint.Y, 0) : topLeft - Point3d.Origin;
        var move = Matrix3d.Displacement(shift);
        string Text(string s) => ThuongSheetTexts.Apply(sheet, s, labels.OldName, labels.NewName, labels.SetCode, labels.SheetNo);
        foreach (var ent in ents)
        {
            ent.TransformBy(move);
            if (ent is MText t)
            {
                t.Contents = Text(t.Contents);
                if (SequenceDrawer.IsStandard(tr, t.TextStyleId)) t.TextStyleId = font;
            }
            else if (ent is DBText dt)
            {
                dt.TextString = Text(dt.TextString);
                if (SequenceDrawer.IsStandard(tr, dt.TextStyleId)) dt.TextStyleId = font;
            }
            space.AppendEntity(ent);
            tr.AddNewlyCreatedDBObject(ent, true);
            if (ent is Wipeout wo && SequenceDrawer.Outline(wo) is { } pl)
            {
                space.AppendEntity(pl);
                tr.AddNewlyCreatedDBObject(pl, true);
            }
        }
        var ext = box is { } bb ? new Extents3d(bb.MinPoint + shift, bb.MaxPoint + shift) : new Extents3d(topLeft, topLeft);
        return (sheet.Description + ".", ext);
    }
}
