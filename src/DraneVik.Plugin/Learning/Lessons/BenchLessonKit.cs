/*
 * Helpers for the bench-edge lessons that share one terrain test. IsTerrain picks the lesson
 * terrain, and Terrain, RunWith and BuildTerrain all rely on it, so a surface found by one is
 * found by the others. Consistent compares recorded source signatures with the current drawing,
 * then uses OutputPieces to look for edited outputs of the run's period. Crosses uses SegCross,
 * which uses Orient. The read-only scans use open-close transactions, while MoveToTop locks the
 * document because it writes the draw order. Volumes compares the exact terrain cut with an
 * estimate sampled from the same terrain TIN.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;
using DraneVik.Plugin.Features.Learning.Logic;
using DraneVik.Plugin.Features.OpenPit;
using DraneVik.Plugin.Features.OpenPit.Logic;

namespace DraneVik.Plugin.Features.Learning.Lessons;

internal static class BenchLessonKit
{
    /// <summary>
    /// Layer membership ignores case, so "demo-ky1-diem" matches "DEMO-KY1-DIEM".
    /// </summary>
    private static bool Has(List<string> layers, string layer) =>
        layers.Any(l => l.Equals(layer, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// A terrain is a non-composite surface with points on DEMO-KY1-DIEM, with no breaklines on
    /// DEMO-KY2-MEP or the lesson layer, and with no point or breakline layer starting with TK-,
    /// KH- or DEMO-TK. The definition written by BuildTerrain passes unless lessonLayer is
    /// DEMO-KY1-MEP.
    /// </summary>
    public static bool IsTerrain(SurfaceDefinition d, string lessonLayer) =>
        !d.IsComposite && Has(d.PointLayers, "DEMO-KY1-DIEM")
        && !Has(d.BreaklineLayers, "DEMO-KY2-MEP") && !Has(d.BreaklineLayers, lessonLayer)
        && !d.BreaklineLayers.Concat(d.PointLayers).Any(l => l.StartsWith("TK-", StringComparison.OrdinalIgnoreCase)
            || l.StartsWith("KH-", StringComparison.OrdinalIgnoreCase) || l.StartsWith("DEMO-TK", StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// The first match in list order wins, and the result is null when no definition qualifies.
    /// </summary>
    public static SurfaceDefinition? Terrain(List<SurfaceDefinition> defs, string lessonLayer) =>
        defs.FirstOrDefault(d => IsTerrain(d, lessonLayer));

    /// <summary>
    /// Runs are checked from newest Updated to oldest, and the first match is returned. A match has
    /// at least min sources whose handles are in the set, has a terrain option naming a definition
    /// that passes IsTerrain, and has an effective surface that exists. With min 2, sources A,B,C
    /// and handles {A,C}, the count is 2 and the run passes.
    /// </summary>
    public static BenchRunRecord? RunWith(Database db, List<SurfaceDefinition> defs, HashSet<string> handles, int min, string lessonLayer) =>
        BenchEdgeCommands.Runs(db).OrderByDescending(r => r.Updated).FirstOrDefault(r =>
            r.Sources.Count(x => handles.Contains(x.Handle)) >= min
            && defs.FirstOrDefault(d => d.Name == r.Options.Terrain) is { } b && IsTerrain(b, lessonLayer)
            && defs.Any(d => d.Name == r.Options.EffectiveSurfaceName));

    public static List<(ObjectId Id, string Handle)> CurvesOnLayer(Database db, string layer)
    {
        var o = new List<(ObjectId Id, string Handle)>();
        using var tr = db.TransactionManager.StartOpenCloseTransaction();
        var space = (BlockTableRecord)tr.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(db), OpenMode.ForRead);
        foreach (ObjectId id in space)
        {
            // The class check runs before the object is opened, so entities that are not curves
            // are never opened.
            if (!id.ObjectClass.IsDerivedFrom(RXObject.GetClass(typeof(Curve)))) continue;
            // Lightweight, 2D and 3D polylines are kept, and the layer is compared without case.
            // The handle is stored as its hex string.
            if (tr.GetObject(id, OpenMode.ForRead) is not Entity e || e is not (Polyline or Polyline2d or Polyline3d)
                || !e.Layer.Equals(layer, StringComparison.OrdinalIgnoreCase)) continue;
            o.Add((id, e.Handle.ToString()));
        }
        tr.Commit();
        return o;
    }

    public static List<(double X, double Y, double Z)> Vertices(Database db, ObjectId id)
    {
        var o = new List<(double, double, double)>();
        using var tr = db.TransactionManager.StartOpenCloseTransaction();
        switch (tr.GetObject(id, OpenMode.ForRead))
        {
            // Control vertices are skipped and only the real path vertices are kept.
            case Polyline3d p3:
                foreach (ObjectId vid in p3)
                    if (tr.GetObject(vid, OpenMode.ForRead) is PolylineVertex3d v && v.VertexType != Vertex3dType.ControlVertex)
                        o.Add((v.Position.X, v.Position.Y, v.Position.Z));
                break;
            // A lightweight polyline has one elevation, so every vertex takes it as z. Any other
            // entity type gives an empty list.
            case Polyline pl:
                for (int i = 0; i < pl.NumberOfVertices; i++)
                {
                    Point2d p = pl.GetPoint2dAt(i);
                    o.Add((p.X, p.Y, pl.Elevation));
                }
                break;
        }
        tr.Commit();
        return o;
    }

    public static List<(ObjectId Id, string Source, BenchOutputRole Role, BenchPiece Piece)> OutputPieces(Database db, string period)
    {
        var o = new List<(ObjectId, string, BenchOutputRole, BenchPiece)>();
        using var tr = db.TransactionManager.StartOpenCloseTransaction();
        var space = (BlockTableRecord)tr.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(db), OpenMode.ForRead);
        foreach (ObjectId id in space)
        {
            // The two extra arguments skip erased objects and still open curves on locked layers.
            if (tr.GetObject(id, OpenMode.ForRead, false, true) is not Curve { } curve
                || curve is not (Polyline or Polyline3d)) continue;
            var (tag, info) = BenchEdgeCommands.TagAndInfo(curve);
            // Only curves whose tag belongs to the requested period and whose parsed role is Line
            // or Plan are collected.
            if (tag == null || BenchEdgeCommands.PeriodOfTag(tag) != period) continue;
            if (BenchOutputInfo.Parse(info) is not { } parsed || parsed.Role is not (BenchOutputRole.Line or BenchOutputRole.Plan)) continue;
            var xy = DrawHelper.Xy(curve, tr);
            // Curves with no readable outline or fewer than two points are left out. Each piece
            // carries the recorded signature and count next to a signature computed from the
            // current geometry.
            if (xy != null && xy.Count >= 2)
                o.Add((id, parsed.Source, parsed.Role, new BenchPiece(parsed.Sig, parsed.Count,
                    BenchUpdate.Signature(xy, curve.Closed), xy, curve.Closed)));
        }
        tr.Commit();
        return o;
    }

    public static bool Consistent(Database db, BenchRunRecord run)
    {
        // The run fails as soon as a source handle no longer resolves, cannot be read as a line,
        // or has a current signature that differs from the recorded SourceSig.
        foreach (var s in run.Sources)
        {
            var id = DesignCommands.IdOf(db, s.Handle);
            if (id.IsNull) return false;
            var line = BenchEdgeCommands.ReadLines(db, [id]).FirstOrDefault();
            if (line == null || BenchUpdate.Signature(line.Xy, line.Closed) != s.SourceSig) return false;
        }
        // After all sources match, any edited output piece of the run's period still makes the run
        // inconsistent.
        return !OutputPieces(db, run.Period).Any(p => p.Piece.Edited);
    }

    /// <summary>
    /// Before and after names must match exactly, including case.
    /// </summary>
    public static bool HasTable(Database db, string before, string after) =>
        VolumeTables.List(db).Any(g => g.Request.Before == before && g.Request.After == after);

    public static bool Crosses(IReadOnlyList<(double x, double y)> a, IReadOnlyList<(double x, double y)> b)
    {
        // Every segment of a is tested against every segment of b. A list with fewer than two
        // points never crosses.
        for (int i = 1; i < a.Count; i++) for (int j = 1; j < b.Count; j++)
            if (SegCross(a[i - 1], a[i], b[j - 1], b[j])) return true;
        return false;
    }

    private static bool SegCross((double x, double y) p, (double x, double y) q,
        (double x, double y) r, (double x, double y) s)
    {
        double d1 = Orient(r, s, p), d2 = Orient(r, s, q), d3 = Orient(p, q, r), d4 = Orient(p, q, s);
        // Each segment's endpoints must fall on opposite sides of the other segment's line. A zero
        // orientation counts as the non-positive side. For p=(0,0), q=(2,2), r=(0,2), s=(2,0) the
        // values are -4, 4, 4 and -4, so the segments cross.
        return d1 > 0 != d2 > 0 && d3 > 0 != d4 > 0;
    }

    public static void MoveToTop(Document doc, Func<string, bool> layer)
    {
        var db = doc.Database;
        // The document is locked because the draw-order table is written.
        using var _ = doc.LockDocument();
        using var tr = db.TransactionManager.StartTransaction();
        var space = (BlockTableRecord)tr.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(db), OpenMode.ForRead);
        var ids = new ObjectIdCollection();
        foreach (ObjectId id in space)
            if (tr.GetObject(id, OpenMode.ForRead) is Entity e && e is Curve && layer(e.Layer)) ids.Add(id);
        // The draw-order table is opened for write only when at least one curve passes the layer
        // predicate.
        if (ids.Count > 0)
            ((DrawOrderTable)tr.GetObject(space.DrawOrderTableId, OpenMode.ForWrite)).MoveToTop(ids);
        tr.Commit();
    }

    public static void BuildTerrain(Document doc, string lessonLayer)
    {
        var db = doc.Database;
        var defs = SurfaceStore.List(db);
        // An existing terrain stops the build, so repeated calls do not add another surface.
        if (Terrain(defs, lessonLayer) != null) return;
        string name = "T8-2026";
        var def = new SurfaceDefinition
        {
            Name = defs.Any(d => d.Name == name) ? name + " (làm giúp)" : name,
            PointLayers = ["DEMO-KY1-DIEM"],
            BreaklineLayers = ["DEMO-KY1-MEP"],
            ContourInterval = 5, MajorEvery = 5, MapScale = 1000
        };
        // The definition is saved before it is built, and the contours are drawn from the built
        // TIN and its breaklines.
        SurfaceStore.Save(db, def);
        var built = SurfaceService.Build(doc, def);
        SurfaceDrawer.DrawContours(db, def, built.Tin, built.Data.Breaklines);
    }

    public static void DrawSections(Document doc, SectionSet set, string terrain, string plan)
    {
        var defs = SurfaceStore.List(doc.Database);
        // Clearing the surface list leaves the terrain and the plan as the only surfaces set here.
        set.Surfaces = [];
        set.Before = terrain;
        set.After = plan;
        var demo = DemoTerrain.Generate();
        // The sections are placed 400 units east of the demo terrain's maximum easting, at its
        // maximum northing.
        SectionCommands.DrawAt(doc, doc.Editor, set, new Point3d(demo.Extents.MaxE + 400, demo.Extents.MaxN, 0), true, defs);
    }

    public static void InsertVolume(Document doc, string before, string after, string sectionSet)
    {
        var request = new VolumeRequest
        {
            Before = before, After = after, LevelBase = 0, LevelStep = 10,
            SectionSet = sectionSet, Materials = RockMaterial.Defaults(), TableTextHeight = 2.5
        };
        var report = VolumeService.Compute(doc, request, true);
        var demo = DemoTerrain.Generate();
        // The tables go at the demo terrain's minimum easting, 80 units below its minimum
        // northing.
        SectionCommands.InsertTables(doc, report,
            new Point3d(demo.Extents.MinE, demo.Extents.MinN - 80, 0), request.TableTextHeight);
    }

    public static (double terrainCut, double benchCut)? Volumes(Document doc, BenchRunRecord run, SurfaceDefinition plan,
        Func<Func<double, double, double?>, double>? estimate = null)
    {
        // The result is null if the run or plan is null, or if the run's terrain definition is not
        // found.
        if (run == null || plan == null) return null;
        var terrainDef = SurfaceStore.List(doc.Database).FirstOrDefault(d => d.Name == run.Options.Terrain);
        if (terrainDef == null) return null;
        var terrain = SurfaceService.GetOrBuild(doc, terrainDef).Tin;
        var built = SurfaceService.GetOrBuild(doc, plan);
        // The exact composite cut is used when the plan has a design TIN, and otherwise a
        // TIN-to-TIN cut.
        double cut = built.DesignTin != null
            ? SurfaceComposite.ExactVolume(terrain, built.DesignTin, ComposeMode.Cut).Cut
            : TinTinVolume.Compute(terrain, built.Tin).Cut;
        // The sampler returns null where the terrain TIN gives no height.
        Func<double, double, double?> z = (x, y) => terrain.TryGetZ(x, y, out double zz) ? zz : null;
        // The caller's estimator is used when one is given, and otherwise
        // BenchRowsLessonDef.EstimateCut. The pair returned is the computed cut first, then the
        // estimate.
        double est = (estimate ?? ((Func<double, double, double?> f) => BenchRowsLessonDef.EstimateCut(f)))(z);
        return (cut, est);
    }

    /// <summary>
    /// This is the cross product of (a-o) and (b-o), positive when o, a, b turn counter-clockwise.
    /// For o=(0,0), a=(1,0), b=(0,1) it gives 1.
    /// </summary>
    internal static double Orient((double x, double y) o, (double x, double y) a, (double x, double y) b) =>
        (a.x - o.x) * (b.y - o.y) - (a.y - o.y) * (b.x - o.x);
}
