/*
 * Plans and applies map cleanup, joins open paths into 3D polylines, and builds parallel offset
 * copies. Plan only reads the drawing and sorts entities into three groups: near-zero-length,
 * duplicate, and with coincident consecutive vertices. Apply takes that CleanPlan and edits the
 * entities. Join reads the vertices of open paths and converts bulged arcs to points in the
 * entity's own plane. It then chains the paths, replaces each merged chain with a new Polyline3d
 * and erases the sources. Offset chooses the side from the segment nearest the picked point and
 * adds a shifted Polyline3d copy.
 */
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;
using DraneVik.Plugin.Core;
using DraneVik.Plugin.Features.OpenPit;
using DraneVik.Plugin.Features.OpenPit.Logic;
using DraneVik.Plugin.Features.Survey.Logic;
using DraneVik.Plugin.Features.Utilities;
using WinForms = System.Windows.Forms;
using System;
using System.Linq;

#pragma warning disable CA1416

namespace DraneVik.Plugin.Features.Survey
{
    internal static class MapClean
    {
        /// <summary>Planning (không thao tác): trùng (tol) + đường chiều dài cực ngắn + đỉnh trùng liên tiếp (kế hoạch).</summary>
        public static CleanPlan Plan(Database db, System.Collections.Generic.IEnumerable<ObjectId> ids, double tol)
        {
            // zeroLen and keep never share an id, because a zero-length entity skips the keep.Add
            // call at the end of the loop.
            var zeroLen = new System.Collections.Generic.List<ObjectId>();
            var fixStep = new System.Collections.Generic.List<(ObjectId Id, int Removed)>();
            var keep = new System.Collections.Generic.List<ObjectId>();
            using (var tr = db.TransactionManager.StartTransaction())
            {
                foreach (var id in ids)
                {
                    // Objects that are not entities are skipped, so they appear in no group of the
                    // plan.
                    var e = tr.GetObject(id, OpenMode.ForRead) as Entity; if (e == null) continue;
                    if (e is Line ln) { if (ln.Length <= tol) { zeroLen.Add(id); continue; } }
                    else if (e is Polyline || e is Polyline2d || e is Polyline3d)
                    {
                        var verts = SurfaceToolCommands.Vertices(tr, e).Item1;
                        // Length is measured in 3D, as for lines, so a vertical polyline keeps
                        // its length. For example, (0,0,0)→(0,0,5) with tol 0.01 sums to 5. A
                        // path with fewer than two vertices is always treated as zero length.
                        if (verts.Count < 2 || verts.Zip(verts.Skip(1), (p, q) => Math.Sqrt((p.X - q.X) * (p.X - q.X) + (p.Y - q.Y) * (p.Y - q.Y) + (p.Z - q.Z) * (p.Z - q.Z))).Sum() <= tol) { zeroLen.Add(id); continue; }
                        // map-safe: không bulge, đếm đỉnh bị gỡ
                        var nv = verts.ToList();
                        // Works on a copy, so verts stays intact, and only the removed count is
                        // kept.
                        int removed = MapTools.RemoveDuplicateVertices(nv, tol);
                        // A fix is planned only when at least two vertices would remain and Bulges
                        // reports no nonzero bulge. Removing vertices from an arc would change its
                        // shape.
                        if (removed > 0 && nv.Count >= 2 && Bulges(tr, e) == null) fixStep.Add((id, removed));
                    }
                    // Polylines with a planned vertex fix still enter the duplicate search.
                    keep.Add(id);
                }
                tr.Commit();
            }
            // Only the entity id from each ToDelete entry is used.
            var dupRes = Features.Utilities.DuplicateService.Find(db, keep, tol);
            var dupIds = dupRes.ToDelete.Select(d => d.Item1).ToList();
            var dupSet = dupIds.ToHashSet();
            // bỏ đỉnh-xóa các polyline sẽ bị xóa trùng
            var fixOut = fixStep.Where(f => !dupSet.Contains(f.Id)).ToList();
            return new CleanPlan(dupIds, zeroLen, fixOut, tol);
        }

        /// <summary>Apply plan; trả số đối tượng/đỉnh đã xử lý. 1 transaction + undo.</summary>
        public static int Apply(Document doc, CleanPlan plan)
        {
            int done = 0;
            using (doc.LockDocument())
            using (var tr = doc.Database.TransactionManager.StartTransaction())
            {
                // Duplicates and zero-length ids cannot overlap, so no entity is erased twice.
                foreach (var id in plan.Duplicates.Concat(plan.ZeroLength))
                {
                    tr.GetObject(id, OpenMode.ForWrite).Erase(); done++;
                }
                // The planned Removed count is ignored. Vertices are tested again against the
                // current geometry with plan.Tol.
                foreach (var (pid, _) in plan.VertexFix)
                {
                    var e = (Entity)tr.GetObject(pid, OpenMode.ForWrite);
                    if (e is Polyline pl)
                    {
                        // The loop walks backward so that removing vertex i does not shift the
                        // vertices still to be tested. For example, A, A′, B with A′ within Tol of
                        // A: at i=2, B is compared with A′ and kept; at i=1, A′ is removed,
                        // leaving A, B. At least two vertices always remain.
                        for (int i = pl.NumberOfVertices - 1; i > 0; i--)
                            if (pl.GetPoint2dAt(i).GetDistanceTo(pl.GetPoint2dAt(i - 1)) <= plan.Tol && pl.NumberOfVertices > 2)
                            { pl.RemoveVertexAt(i); done++; }
                    }
                    else if (e is Polyline3d p3)
                    {
                        // All vertices are opened for write first. The count vc tracks the live
                        // vertices, because erased vertices stay in vs. The test uses 3D distance,
                        // while the Polyline branch compares 2D points.
                        var vs = p3.Cast<ObjectId>().Select(v => (PolylineVertex3d)tr.GetObject(v, OpenMode.ForWrite)).ToList();
                        int vc = vs.Count;
                        for (int i = vs.Count - 1; i > 0; i--)
                            if (vc > 2 && vs[i].Position.DistanceTo(vs[i - 1].Position) <= plan.Tol)
                            { vs[i].Erase(); vc--; done++; }
                    }
                    else if (e is Polyline2d p2)
                    {
                        var vs = p2.Cast<ObjectId>().Select(v => (Vertex2d)tr.GetObject(v, OpenMode.ForWrite)).ToList();
                        int vc = vs.Count;
                        for (int i = vs.Count - 1; i > 0; i--)
                            if (vc > 2 && vs[i].Position.DistanceTo(vs[i - 1].Position) <= plan.Tol)
                            { vs[i].Erase(); vc--; done++; }
                    }
                }
                tr.Commit();
            }
            // The total counts erased entities plus removed vertices.
            return done;
        }

        /// <summary>Nối: lấy vertex (đã tessellate arc) theo thứ tự chain, gộp thành 1 Polyline3d/entity.</summary>
        public static (int Joined, int Results) Join(Document doc, System.Collections.Generic.IEnumerable<ObjectId> ids, double tol)
        {
            using (doc.LockDocument())
            using (var tr = doc.Database.TransactionManager.StartTransaction())
            {
                var src = new System.Collections.Generic.List<(Entity e, System.Collections.Generic.List<P3> pts)>();
                foreach (var id in ids)
                {
                    var e = (Entity)tr.GetObject(id, OpenMode.ForRead);
                    // Closed paths and paths with fewer than two vertices never reach src, so they
                    // are neither joined nor erased.
                    var (pts, closed) = SurfaceToolCommands.Vertices(tr, e);
                    if (pts.Count >= 2 && closed == false)
                    {
                        var bug = Bulges(tr, e);
                        if (bug != null) pts = TessellateOcs(e, pts, bug);
                    }
                    if (pts.Count >= 2 && !closed) src.Add((e, pts));
                }
                // Chain links the point lists whose ends meet within tol.
                var chained = MapTools.Chain(src.Select(s => (System.Collections.Generic.IReadOnlyList<P3>)s.pts).ToList(), tol);
                var ms = (BlockTableRecord)tr.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(doc.Database), OpenMode.ForWrite);
                // results (chỉ đoạn không gộp được) giữ nguyên không tạo lại
                var kept = chained.Where(c => src.Any(s => s.pts == c || SamePts(s.pts, c))).ToList();
                int joinedCount = 0;
                foreach (var c in chained)
                {
                    if (kept.Contains(c)) continue; // giữ nguyên
                    // Layer and other properties come from the first source whose start or end
                    // point lies in the chain.
                    var src0 = src.First(s => c.Contains(s.pts[0]) || c.Contains(s.pts[s.pts.Count - 1])).e;
                    // The result is always an open SimplePoly, even when the chain's ends meet.
                    var pl0 = new Polyline3d(Poly3dType.SimplePoly, new Point3dCollection(c.Select(p => new Point3d(p.X, p.Y, p.Z)).ToArray()), false);
                    pl0.SetPropertiesFrom(src0);
                    ms.AppendEntity(pl0); tr.AddNewlyCreatedDBObject(pl0, true);
                    joinedCount++;
                }
                foreach (var s in src)
                {
                    // Every other source has been merged into a new polyline and is erased.
                    if (kept.Any(c => SamePts(s.pts, c))) continue;
                    s.e.UpgradeOpen(); s.e.Erase();
                }
                tr.Commit();
                // Joined counts all accepted sources, and Results counts every chain, including
                // the kept ones.
                return (src.Count, chained.Count);
            }
        }
        static bool SamePts(System.Collections.Generic.List<P3> a, System.Collections.Generic.List<P3> b) =>
            a.Count == b.Count && a.SequenceEqual(b);

        /// <summary>
        /// Returns one bulge per vertex, or null when the entity has no real arcs. For Polyline2d,
        /// curve-fit vertices are left out. A Polyline without HasBulges, and any other type,
        /// returns null.
        /// </summary>
        internal static System.Collections.Generic.List<double> Bulges(Transaction tr, Entity e)
        {
            var list = new System.Collections.Generic.List<double>();
            switch (e)
            {
                case Polyline pl when pl.HasBulges: for (int i = 0; i < pl.NumberOfVertices; i++) list.Add(pl.GetBulgeAt(i)); break;
                case Polyline2d p2: foreach (ObjectId v in p2) { var vx = (Vertex2d)tr.GetObject(v, OpenMode.ForRead); if (vx.VertexType != Vertex2dType.CurveFitVertex) list.Add(vx.Bulge); } break;
                default: return null;
            }
            return list.All(x => Math.Abs(x) < 1e-12) ? null : list;
        }

        /// <summary>
        /// Polyline3d and other types fall back to the world Z axis.
        /// </summary>
        static Vector3d Normal(Entity e) => e switch
        {
            Polyline pl => pl.Normal,
            Polyline2d p2 => p2.Normal,
            _ => Vector3d.ZAxis,
        };

        /// <summary>
        /// Moves the WCS points into the plane of the entity's normal, where the bulges apply.
        /// There the open path is tessellated and the results are transformed back to WCS.
        /// </summary>
        static System.Collections.Generic.List<P3> TessellateOcs(Entity e, System.Collections.Generic.List<P3> wcs, System.Collections.Generic.List<double> bulges)
        {
            var toWcs = Matrix3d.PlaneToWorld(Normal(e));
            var toOcs = toWcs.Inverse();
            return PolylineArcs.Tessellate(wcs.Select(p => new Point3d(p.X, p.Y, p.Z).TransformBy(toOcs)).Select(p => new P3(p.X, p.Y, p.Z)).ToList(), bulges, false, 0.01, 5.0).Select(p => new Point3d(p.X, p.Y, p.Z).TransformBy(toWcs)).Select(p => new P3(p.X, p.Y, p.Z)).ToList();
        }

        /// <summary>Tạo 1 entity offset song song về phía điểm click; offset thẳng 3D kèm chênh cao dz.</summary>
        public static void Offset(Document doc, ObjectId id, double dist, double dz, (double, double) side)
        {
            using (doc.LockDocument())
            using (var tr = doc.Database.TransactionManager.StartTransaction())
            {
                var ent = (Entity)tr.GetObject(id, OpenMode.ForRead);
                var (pts, closed) = SurfaceToolCommands.Vertices(tr, ent);
                // Rejects paths too short to define a direction.
                if (pts.Count < 2) throw new UserException("Đường cần ít nhất 2 đỉnh.");
                // Finds the segment nearest the picked point in XY. For example,
                // with (0,0),(10,0),(10,10) and a click at (5,3), the distances are 3 and 5, so
                // from=0.
                int from = 0; double best = double.MaxValue;
                for (int i = 0; i + 1 < pts.Count; i++)
                {
                    double dd = DraneVik.Plugin.Core.Geometry.Polygon2D.DistanceToSegment(side.Item1, side.Item2, pts[i].X, pts[i].Y, pts[i + 1].X, pts[i + 1].Y);
                    if (dd < best) { best = dd; from = i; }
                }
                // The 2D cross product of the segment direction with the vector to the click. In
                // the example above it is 10·3 − 0·5 = 30, so the click is on the left.
                double cross = (pts[from + 1].X - pts[from].X) * (side.Item2 - pts[from].Y) - (pts[from + 1].Y - pts[from].Y) * (side.Item1 - pts[from].X);
                // A click on the line itself (cross = 0) counts as the positive side.
                double dSigned = cross >= 0 ? dist : -dist;
                var off = MapTools.Offset3D(pts, dSigned, dz, closed);
                var ms = (BlockTableRecord)tr.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(doc.Database), OpenMode.ForWrite);
                // The copy keeps the source's closed flag and properties. The source entity is
                // left unchanged.
                var pl = new Polyline3d(Poly3dType.SimplePoly, new Point3dCollection(off.Select(p => new Point3d(p.X, p.Y, p.Z)).ToArray()), closed);
                pl.SetPropertiesFrom(ent);
                ms.AppendEntity(pl); tr.AddNewlyCreatedDBObject(pl, true);
                tr.Commit();
            }
        }
    }
}
#pragma warning restore CA1416
