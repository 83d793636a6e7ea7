/*
 * Places a scale bar: ScaleBar.Build lays it out in model metres, the block named by
 * ScaleBar.BlockName holds it (made once, then reused), and a reference to that block is inserted at
 * the point, turned by the given angle, on layer KC-CHU_GIAI. Each cell is an outlined rectangle,
 * filled with a solid where the layout says so; each label is a text at its alignment.
 */
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using DraneVik.Plugin.Features.Layers;
using DraneVik.Plugin.Features.Utilities.Logic;

namespace DraneVik.Plugin.Features.Utilities;

internal static class ScaleBarService
{
    private const string Layer = "KC-CHU_GIAI";

    /// <summary>Inserts the bar; returns the reference, the block name and the layout it was drawn from.</summary>
    public static (ObjectId Reference, string BlockName, ScaleBarLayout Layout) Insert(Database db, Point3d at, ScaleBarSettings s, double angle)
    {
        var layout = ScaleBar.Build(s);
        var name = ScaleBar.BlockName(s, layout);
        using var tr = db.TransactionManager.StartTransaction();
        var layer = LayerService.EnsureStandard(db, tr, Layer, 7);
        var bt = (BlockTable)tr.GetObject(db.BlockTableId, OpenMode.ForRead);
        ObjectId defId;
        if (bt.Has(name)) defId = bt[name];
        else
        {
            bt.UpgradeOpen();
            var def = new BlockTableRecord { Name = name };
            defId = bt.Add(def);
            tr.AddNewlyCreatedDBObject(def, true);
            void Append(Entity e)
            {
                e.Layer = "0";
                def.AppendEntity(e);
                tr.AddNewlyCreatedDBObject(e, true);
            }
            double h = layout.BarHeight;
            foreach (var c in layout.Cells)
            {
                var box = new Polyline();
                box.AddVertexAt(0, new Point2d(c.X0, 0), 0, 0, 0);
                box.AddVertexAt(1, new Point2d(c.X1, 0), 0, 0, 0);
                box.AddVertexAt(2, new Point2d(c.X1, h), 0, 0, 0);
                box.AddVertexAt(3, new Point2d(c.X0, h), 0, 0, 0);
                box.Closed = true;
                Append(box);
                if (c.Filled)
                    Append(new Solid(new Point3d(c.X0, 0, 0), new Point3d(c.X1, 0, 0), new Point3d(c.X0, h, 0), new Point3d(c.X1, h, 0)));
            }
            foreach (var t in layout.Texts)
            {
                var p = new Point3d(t.X, t.Y, 0);
                var text = new DBText { TextString = t.Text, Height = t.Height, Position = p };
                text.Justify = t.Align switch
                {
                    ScaleTextAlign.TopCenter => AttachmentPoint.TopCenter,
                    ScaleTextAlign.MiddleLeft => AttachmentPoint.MiddleLeft,
                    _ => AttachmentPoint.BottomCenter,
                };
                text.AlignmentPoint = p;
                Append(text);
            }
        }
        var space = (BlockTableRecord)tr.GetObject(db.CurrentSpaceId, OpenMode.ForWrite);
        var reference = new BlockReference(at, defId) { Rotation = angle, LayerId = layer };
        var id = space.AppendEntity(reference);
        tr.AddNewlyCreatedDBObject(reference, true);
        tr.Commit();
        return (id, name, layout);
    }
}
