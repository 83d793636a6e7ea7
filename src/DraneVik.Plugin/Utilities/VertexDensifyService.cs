/*
 * Adds vertices to polylines, 3D polylines and lines in the drawing, by the pure rules of
 * VertexDensify. Estimate reads the chosen objects and counts the vertices a run would add, so the
 * command can ask before building. Run rewrites each polyline in place (the new vertices are added
 * first, then the old ones removed) and turns each line into a polyline on the same layer and with
 * the same properties. Objects on locked layers and of other kinds are left alone and counted.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using DraneVik.Plugin.Core;
using DraneVik.Plugin.Features.Utilities.Logic;

namespace DraneVik.Plugin.Features.Utilities;

/// <summary>Thêm đỉnh vào polyline / 3DPOLY / line trong bản vẽ.</summary>
public static class VertexDensifyService
{
    public sealed class Result
    {
        public int Changed { get; set; }
        public int Unchanged { get; set; }
        public long Added { get; set; }
        public int Locked { get; set; }
        public int Skipped { get; set; }
        public bool Capped { get; set; }
        /// <summary>Ids of the polylines that replaced lines.</summary>
        public List<ObjectId> Replaced { get; } = new();
        public List<string> Notes { get; } = new();
    }

    /// <summary>Số đỉnh sẽ thêm và số đường có thêm đỉnh — chỉ đọc, không sửa bản vẽ.</summary>
    public static (long total, int affected) Estimate(Database db, IEnumerable<ObjectId> ids, DensifyMode mode, double value)
    {
        long total = 0;
        int affected = 0;
        using var tr = db.TransactionManager.StartOpenCloseTransaction();
        foreach (var id in ids)
        {
            if (id.IsErased || tr.GetObject(id, OpenMode.ForRead) is not Entity e || Read(e, tr) is not { } g) continue;
            long n = VertexDensify.CountAdded(g.Vertices, g.Closed, mode, value);
            total += n;
            if (n > 0) affected++;
        }
        tr.Commit();
        return (total, affected);
    }

    /// <summary>
    /// Thêm đỉnh trong một transaction; <paramref name="total"/> (từ Estimate) là tổng để Esc dừng
    /// được giữa chừng — dừng thì không đổi gì.
    /// </summary>
    public static Result Run(Database db, IEnumerable<ObjectId> ids, DensifyMode mode, double value, long total)
    {
        var r = new Result();
        using var progress = new ScanProgress("ZALDELIA: thêm đỉnh…", (int)Math.Min(total, int.MaxValue));
        using var tr = db.TransactionManager.StartTransaction();
        foreach (var id in ids)
        {
            if (id.IsErased || tr.GetObject(id, OpenMode.ForRead) is not Entity e) { r.Skipped++; continue; }
            if (tr.GetObject(e.LayerId, OpenMode.ForRead) is LayerTableRecord { IsLocked: true }) { r.Locked++; continue; }
            if (Read(e, tr) is not { } g) { r.Skipped++; continue; }
            var d = VertexDensify.Densify(g.Vertices, g.Closed, mode, value);
            if (d.Added == 0) { r.Unchanged++; continue; }
            try
            {
                Write(e, tr, d.Vertices, r, progress);
            }
            catch (Autodesk.AutoCAD.Runtime.Exception ex)
            {
                r.Skipped++;
                r.Notes.Add($"{e.GetType().Name} {e.Handle}: {ex.Message}");
                continue;
            }
            r.Changed++;
            r.Added += d.Added;
            r.Capped |= d.Capped;
        }
        tr.Commit();
        return r;
    }

    /// <summary>Đỉnh (kèm bulge, bề rộng) và cờ khép kín; null với loại không xử lý.</summary>
    private static (List<DVertex> Vertices, bool Closed)? Read(Entity e, Transaction tr)
    {
        switch (e)
        {
            case Polyline pl:
                return (Enumerable.Range(0, pl.NumberOfVertices).Select(i =>
                {
                    var p = pl.GetPoint2dAt(i);
                    return new DVertex(p.X, p.Y, pl.Elevation, pl.GetBulgeAt(i), pl.GetStartWidthAt(i), pl.GetEndWidthAt(i));
                }).ToList(), pl.Closed);
            case Polyline3d p3:
                var list = new List<DVertex>();
                foreach (ObjectId vid in p3)
                    if (tr.GetObject(vid, OpenMode.ForRead) is PolylineVertex3d v) list.Add(new DVertex(v.Position.X, v.Position.Y, v.Position.Z));
                return (list, p3.Closed);
            case Line ln:
                return (new List<DVertex> { new(ln.StartPoint.X, ln.StartPoint.Y, ln.StartPoint.Z), new(ln.EndPoint.X, ln.EndPoint.Y, ln.EndPoint.Z) }, false);
            default:
                return null;
        }
    }

    private static void Write(Entity e, Transaction tr, List<DVertex> vs, Result r, ScanProgress progress)
    {
        e.UpgradeOpen();
        switch (e)
        {
            case Polyline pl:
                int old = pl.NumberOfVertices;
                for (int k = 0; k < vs.Count; k++)
                {
                    pl.AddVertexAt(old + k, new Point2d(vs[k].X, vs[k].Y), vs[k].Bulge, vs[k].StartWidth, vs[k].EndWidth);
                    progress.Step();
                }
                for (int k = 0; k < old; k++) pl.RemoveVertexAt(0);
                break;
            case Polyline3d p3:
                var oldIds = p3.Cast<ObjectId>().ToList();
                foreach (var v in vs)
                {
                    var vx = new PolylineVertex3d(new Point3d(v.X, v.Y, v.Z));
                    p3.AppendVertex(vx);
                    tr.AddNewlyCreatedDBObject(vx, true);
                    progress.Step();
                }
                foreach (var vid in oldIds) tr.GetObject(vid, OpenMode.ForWrite).Erase();
                break;
            case Line ln:
                // Đường dốc thành 3DPOLY, đường phẳng thành polyline ở cao độ của nó.
                Entity poly;
                if (Math.Abs(ln.StartPoint.Z - ln.EndPoint.Z) > 1e-9)
                    poly = new Polyline3d(Poly3dType.SimplePoly, new Point3dCollection(vs.Select(v => new Point3d(v.X, v.Y, v.Z)).ToArray()), false);
                else
                {
                    var pl2 = new Polyline { Elevation = ln.StartPoint.Z };
                    for (int k = 0; k < vs.Count; k++) pl2.AddVertexAt(k, new Point2d(vs[k].X, vs[k].Y), 0, 0, 0);
                    poly = pl2;
                }
                poly.SetPropertiesFrom(ln);
                var owner = (BlockTableRecord)tr.GetObject(ln.OwnerId, OpenMode.ForWrite);
                r.Replaced.Add(owner.AppendEntity(poly));
                tr.AddNewlyCreatedDBObject(poly, true);
                ln.Erase();
                break;
        }
    }
}
