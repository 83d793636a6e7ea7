/*
 * Walks model space once and turns each entity that carries real elevation into height geometry in
 * a CosSourceIndex: segments from lines and raised polylines, and faces or triangles from 3D faces
 * and meshes. Build filters first by DXF class name, without opening the entity, and then by layer
 * through a per-layer cache. Every piece is tagged with its entity's position in model-space
 * order. The helpers turn each entity kind into vertex chains or faces, and chains lying wholly at
 * z=0 are dropped. IsSourcePart recognises every object type Build reads, including vertices, face
 * records and layer records.
 */
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using DraneVik.Plugin.Features.OpenPit.Logic;

namespace DraneVik.Plugin.Features.OpenPit;

// Dựng chỉ mục nguồn (đoạn thẳng, mặt) từ model space, chỉ lấy đối tượng
// trên layer đang bật, không đóng băng và nằm trong danh sách layer chọn.

public static class CosSources
{
    /// <summary>Nhận diện đối tượng có thể thuộc nguồn cao độ.</summary>
    public static bool IsSourcePart(DBObject o) =>
        o is Polyline3d or PolylineVertex3d or Line or Face or Autodesk.AutoCAD.DatabaseServices.SubDMesh
             or PolyFaceMesh or PolyFaceMeshVertex or FaceRecord or PolygonMesh or PolygonMeshVertex
             or Polyline or Polyline2d or Vertex2d or LayerTableRecord;

    /// <summary>Dựng một mô hình gồm mọi mesh, polyline và mặt trên layer chọn.</summary>
    public static CosSourceIndex Build(Database db, Transaction tr, CosSettings s)
    {
        var index = new CosSourceIndex();
        // An empty selection lets every layer pass, and layer names match regardless of case.
        var chosen = new HashSet<string>(s.SourceLayers, StringComparer.OrdinalIgnoreCase);
        // Caches the verdict for each layer id, so each layer record is opened at most once per
        // Build.
        var usable = new Dictionary<ObjectId, bool>();
        bool LayerOk(Entity ad)
        {
            if (usable.TryGetValue(ad.LayerId, out var ok)) return ok;
            var lr = (LayerTableRecord)tr.GetObject(ad.LayerId, OpenMode.ForRead);
            // Layers that are off or frozen are always rejected, even when they are named in
            // SourceLayers.
            ok = !lr.IsOff && !lr.IsFrozen
                 && (chosen.Count == 0 || chosen.Contains(lr.Name));
            usable[ad.LayerId] = ok;
            return ok;
        }

        var ms = (BlockTableRecord)tr.GetObject(
            SymbolUtilityServices.GetBlockModelSpaceId(db), OpenMode.ForRead);
        // Counts every model-space entry, skipped ones included, so order is a position in model
        // space and not a count of sources.
        long order = 0;
        foreach (ObjectId id in ms)
        {
            order++;
            var dxf = id.ObjectClass.DxfName;
            // POLYLINE covers 2D, 3D, polyface and polygon-mesh polylines, which the switch below
            // tells apart; LWPOLYLINE is the lightweight Polyline.
            if (dxf is not ("POLYLINE" or "LINE" or "3DFACE" or "LWPOLYLINE" or "MESH"))
                continue;

            var ad = tr.GetObject(id, OpenMode.ForRead) as Entity;
            if (ad is null || !LayerOk(ad)) continue;

            switch (ad)
            {
                case Polyline3d p3:
                    AddChain(index, Vertices3d(p3, tr), p3.Closed, order);
                    break;
                case Line l:
                    // A line is kept if either end is off z=0, e.g. (0,0,0)-(10,0,5) is kept,
                    // while a line lying flat at z=0 is skipped.
                    if (Math.Abs(l.StartPoint.Z) > 1e-9 || Math.Abs(l.EndPoint.Z) > 1e-9)
                        index.AddSegment(P(l.StartPoint), P(l.EndPoint), order);
                    break;
                case Polyline p2:
                    // A lightweight polyline must have a nonzero elevation and a normal parallel
                    // to the Z axis; otherwise the loop moves on to the next entity.
                    if (!(Math.Abs(p2.Elevation) > 1e-9)) continue;
                    if (!p2.Normal.IsParallelTo(Vector3d.ZAxis)) continue;
                    AddChain(index, Enumerable.Range(0, p2.NumberOfVertices)
                                              .Select(i => P(p2.GetPoint3dAt(i))).ToList(),
                             p2.Closed, order);
                    break;
                case Polyline2d p3d:
                    // The same test applies to old-style 2D polylines, whose points then come from
                    // Vertices2d.
                    if (!(Math.Abs(p3d.Elevation) > 1e-9)) continue;
                    if (!p3d.Normal.IsParallelTo(Vector3d.ZAxis)) continue;
                    AddChain(index, Vertices2d(p3d, tr), p3d.Closed, order);
                    break;
                case Face fa:
                    index.AddFace(P(fa.GetVertexAt(0)), P(fa.GetVertexAt(1)), P(fa.GetVertexAt(2)), P(fa.GetVertexAt(3)), order);
                    break;
                case Autodesk.AutoCAD.DatabaseServices.SubDMesh sm:
                    AddSubDMesh(index, sm, order);
                    break;
                case PolyFaceMesh pf:
                    AddPolyFace(index, pf, tr, order);
                    break;
                case PolygonMesh pm:
                    AddPolygonMesh(index, pm, tr, order);
                    break;
            }
        }
        return index;
    }

    static P3 P(Point3d p) => new(p.X, p.Y, p.Z);

    /// <summary>Thêm một chuỗi đỉnh thành các đoạn — chuỗi nằm trọn trên z=0
    /// bị bỏ qua.</summary>
    static void AddChain(CosSourceIndex index, System.Collections.Generic.List<P3> pts,
                         bool closed, long order)
    {
        // Fewer than two points give no segment, and a chain wholly at z=0 carries no height; if
        // even one vertex is raised, the whole chain is kept.
        if (pts.Count < 2 || pts.All(p => Math.Abs(p.Z) < 1e-9)) return;
        for (int i = 0; i + 1 < pts.Count; i++)
            index.AddSegment(pts[i], pts[i + 1], order);
        // The closing segment is added only with three or more points, so a closed two-point chain
        // does not get a second segment reversing the first.
        if (closed && pts.Count > 2)
            index.AddSegment(pts[^1], pts[0], order);
    }

    /// <summary>Đỉnh của polyline 3D theo thứ tự lưu trong bản vẽ, bỏ các đỉnh
    /// điều khiển spline.</summary>
    static System.Collections.Generic.List<P3> Vertices3d(Polyline3d p3, Transaction tr)
    {
        var list = new System.Collections.Generic.List<P3>();
        foreach (ObjectId vid in p3)
        {
            var v = tr.GetObject(vid, OpenMode.ForRead) as PolylineVertex3d;
            if (v is not null && v.VertexType != Vertex3dType.ControlVertex)
                list.Add(P(v.Position));
        }
        return list;
    }

    /// <summary>Đỉnh của polyline 2D (kiểu cũ) theo thứ tự lưu, bỏ các đỉnh
    /// điều khiển spline; tọa độ lấy qua VertexPosition nên đã gồm cao độ.</summary>
    static System.Collections.Generic.List<P3> Vertices2d(Polyline2d p2, Transaction tr)
    {
        var list = new System.Collections.Generic.List<P3>();
        foreach (ObjectId vid in p2)
        {
            var v = tr.GetObject(vid, OpenMode.ForRead) as Vertex2d;
            if (v is null || v.VertexType == Vertex2dType.SplineControlVertex) continue;
            // VertexPosition gives the vertex's world position, so the elevation is included in Z.
            var pt = p2.VertexPosition(v);
            list.Add(new P3(pt.X, pt.Y, pt.Z));
        }
        return list;
    }

    /// <summary>Mesh SubD: mỗi mặt được chia quạt thành tam giác từ đỉnh đầu.</summary>
    static void AddSubDMesh(CosSourceIndex index, Autodesk.AutoCAD.DatabaseServices.SubDMesh sm, long order)
    {
        var verts = sm.Vertices;
        var face = sm.FaceArray;
        // FaceArray: [n, idx_0, idx_1, ...] lặp lại cho từng mặt.
        int k = 0;
        while (k < face.Count)
        {
            int n = face[k];
            // Faces with fewer than three vertices, or running past the end of the array, add
            // nothing but are still stepped over.
            if (n >= 3 && k + n < face.Count)
            {
                for (int t = 1; t + 1 < n; t++)
                    index.AddTriangle(P(verts[face[k + 1]]), P(verts[face[k + 1 + t]]),
                                      P(verts[face[k + 2 + t]]), order);
            }
            // Math.Max stops a negative count from moving k backwards; each step advances at least
            // one entry, so the loop always ends.
            k += Math.Max(n, 0) + 1;
        }
    }

    /// <summary>PolyFaceMesh: mỗi FaceRecord trỏ tới đỉnh theo chỉ số; mặt
    /// thiếu đỉnh thứ tư dùng lại đỉnh thứ ba.</summary>
    static void AddPolyFace(CosSourceIndex index, PolyFaceMesh pfm, Transaction tr, long order)
    {
        var verts = new System.Collections.Generic.List<P3>();
        var faces = new System.Collections.Generic.List<FaceRecord>();
        foreach (ObjectId id in pfm)
        {
            var o = tr.GetObject(id, OpenMode.ForRead);
            // Vertices are collected in stored order before any face is resolved, because face
            // records refer to them by position.
            if (o is PolyFaceMeshVertex pv) verts.Add(P(pv.Position));
            else if (o is FaceRecord fr) faces.Add(fr);
        }
        foreach (var fr in faces)
        {
            // Chỉ số đếm từ 1; số âm đánh dấu cạnh ẩn nên lấy trị tuyệt đối.
            int[] i = {
                Math.Abs((int)fr.GetVertexAt(0)), Math.Abs((int)fr.GetVertexAt(1)),
                Math.Abs((int)fr.GetVertexAt(2)), Math.Abs((int)fr.GetVertexAt(3)) };
            // A face needs its first three indices to be at least 1 and within the vertex count;
            // otherwise the face is dropped.
            if (i[0] < 1 || i[1] < 1 || i[2] < 1) continue;
            if (i.Take(3).Any(k => k > verts.Count)) continue;
            var a = verts[i[0] - 1]; var b = verts[i[1] - 1]; var c = verts[i[2] - 1];
            // A zero or out-of-range fourth index reuses c, e.g. indices (1,2,3,0) give the face
            // a,b,c,c.
            var d = i[3] >= 1 && i[3] <= verts.Count ? verts[i[3] - 1] : c;

            index.AddFace(a, b, c, d, order);
        }
    }

    /// <summary>PolygonMesh: lưới M×N đỉnh; mỗi ô giữa bốn đỉnh kề nhau thành
    /// một mặt, có tính cả chiều khép kín.</summary>
    static void AddPolygonMesh(CosSourceIndex index, PolygonMesh pm, Transaction tr, long order)
    {
        var verts = new System.Collections.Generic.List<P3>();
        foreach (ObjectId id in pm)
        {
            var v = tr.GetObject(id, OpenMode.ForRead) as PolygonMeshVertex;
            if (v is not null) verts.Add(P(v.Position));
        }
        var m = pm.MSize; var n = pm.NSize;
        // Vertices are stored row by row, n per row; the modulo wraps row m or column n back to 0
        // for closed directions.
        P3 V(int i, int j) => verts[(i % m) * n + (j % n)];
        // Fewer than two rows or columns, or too few vertices for the grid, give no faces.
        if (m < 2 || n < 2 || verts.Count < m * n) return;
        // An open direction of m vertices has m-1 cells and a closed one adds the wrapping cell,
        // e.g. m=3, n=4 with only M closed gives 3×3=9 faces.
        int ms = pm.IsMClosed ? m : m - 1; int ns = pm.IsNClosed ? n : n - 1;
        for (int i = 0; i < ms; i++)
            for (int j = 0; j < ns; j++)
                index.AddFace(V(i, j), V(i + 1, j), V(i + 1, j + 1), V(i, j + 1), order);
    }
}
