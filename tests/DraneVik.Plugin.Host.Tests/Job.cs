using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Xunit;
using CoreApp = Autodesk.AutoCAD.ApplicationServices.Core.Application;

namespace DraneVik.Plugin.Host.Tests;

/// <summary>Runs the add-in's commands on a hand-made stand-in drawing, as the host runs them once the licence gate has let them by.</summary>
internal static class Job
{
    /// <summary>Runs a command method on the drawing, answering its prompts in order; returns what it wrote on the command line.</summary>
    public static string Run(Document doc, Action command, params string[] answers)
    {
        CoreApp.DocumentManager.MdiActiveDocument = doc;
        doc.Editor.Answers.Clear();
        foreach (var a in answers) doc.Editor.Answers.Enqueue(a);
        var old = CommandLine.Out;
        var line = new StringWriter();
        CommandLine.Out = line;
        try { command(); }
        finally { CommandLine.Out = old; }
        Assert.True(doc.Editor.Answers.Count == 0, "answers left over:\n" + line);
        return line.ToString();
    }

    public static Document New() => CoreApp.DocumentManager.Add("");

    public static ObjectId Add(Database db, Entity e, string layer = "0")
    {
        using var tr = db.TransactionManager.StartTransaction();
        var ms = (BlockTableRecord)tr.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(db), OpenMode.ForWrite);
        if (layer != "0") EnsureLayer(db, tr, layer);
        e.Layer = layer;
        var id = ms.AppendEntity(e);
        tr.AddNewlyCreatedDBObject(e, true);
        tr.Commit();
        return id;
    }

    public static void EnsureLayer(Database db, Transaction tr, string name)
    {
        var layers = (LayerTable)tr.GetObject(db.LayerTableId, OpenMode.ForWrite);
        if (layers.Has(name)) return;
        var l = new LayerTableRecord { Name = name };
        layers.Add(l);
        tr.AddNewlyCreatedDBObject(l, true);
    }

    public static ObjectId Poly(Database db, string layer, bool closed, params (double X, double Y)[] pts)
    {
        var pl = new Polyline { Closed = closed };
        for (int i = 0; i < pts.Length; i++) pl.AddVertexAt(i, new Point2d(pts[i].X, pts[i].Y), 0, 0, 0);
        return Add(db, pl, layer);
    }

    /// <summary>A polyline at a height (its elevation).</summary>
    public static ObjectId Level(Database db, string layer, double z, params (double X, double Y)[] pts)
    {
        var id = Poly(db, layer, false, pts);
        using var tr = db.TransactionManager.StartTransaction();
        ((Polyline)tr.GetObject(id, OpenMode.ForWrite)).Elevation = z;
        tr.Commit();
        return id;
    }

    public static ObjectId Poly3d(Database db, string layer, params (double X, double Y, double Z)[] pts) =>
        Add(db, new Polyline3d(Poly3dType.SimplePoly, new Point3dCollection(pts.Select(p => new Point3d(p.X, p.Y, p.Z)).ToArray()), false), layer);

    public static string Pick(ObjectId id) => "#" + id.Handle;

    public static T Read<T>(ObjectId id) where T : DBObject
    {
        using var tr = id.Database.TransactionManager.StartOpenCloseTransaction();
        return (T)tr.GetObject(id, OpenMode.ForRead);
    }

    /// <summary>The live entities of model space of one type, in drawing order.</summary>
    public static List<T> All<T>(Database db) where T : Entity
    {
        using var tr = db.TransactionManager.StartOpenCloseTransaction();
        var ms = (BlockTableRecord)tr.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(db), OpenMode.ForRead);
        return ms.Cast<ObjectId>().Select(id => tr.GetObject(id, OpenMode.ForRead)).OfType<T>().Where(e => !e.IsErased).ToList();
    }
}
