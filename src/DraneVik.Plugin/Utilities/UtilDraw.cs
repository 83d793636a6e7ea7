/*
 * Adds drawing entities to the current space through one caller-owned transaction. The constructor
 * registers the "ZALDELIA" application name so that Tag can attach xdata. Add looks up the layer
 * id, appends the entity and can tag it. Clear erases tagged entities whose tag passes a
 * predicate. The static helpers convert UCS points and angles to WCS and measure the centre and
 * height of an entity's extents. The Space record and layer ids are cached from the transaction
 * given to the constructor.
 */
using System;
using System.Collections.Generic;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using DraneVik.Plugin.Core;
using DraneVik.Plugin.Features.Layers;
using DraneVik.Plugin.Features.OpenPit;

namespace DraneVik.Plugin.Features.Utilities;

/// <summary>Helper ghi entity cho các lệnh tiện ích (toạ độ UCS/World).</summary>
internal sealed class UtilDraw
{
    private readonly Database _db;
    private readonly Transaction _tr;
    private BlockTableRecord? _space;
    /// <summary>
    /// The cache ignores case, so "Pit" and "PIT" share one entry and LayerService runs once per
    /// name.
    /// </summary>
    private readonly Dictionary<string, ObjectId> _layers = new(StringComparer.OrdinalIgnoreCase);

    public UtilDraw(Database db, Transaction tr)
    {
        _db = db;
        _tr = tr;
        EnsureRegApp(db, tr);
    }

    public BlockTableRecord Space =>
        _space ??= (BlockTableRecord)_tr.GetObject(_db.CurrentSpaceId, OpenMode.ForWrite);

    public ObjectId Layer(string name, short color = 7)
    {
        // The colour counts only on the first request for a name; Add always passes the default 7.
        if (!_layers.TryGetValue(name, out var id))
            _layers[name] = id = LayerService.EnsureStandard(_db, _tr, name, color);
        return id;
    }

    public T Add<T>(T e, string layer, string? tag = null) where T : Entity
    {
        e.LayerId = Layer(layer);
        Space.AppendEntity(e);
        // The entity is appended to the space first, then registered with the transaction, and
        // only then tagged.
        _tr.AddNewlyCreatedDBObject(e, true);
        if (tag is not null) Tag(e, tag);
        return e;
    }

    /// <summary>
    /// Group 1001 names the registered application and group 1000 holds the tag text.
    /// </summary>
    public static void Tag(Entity e, string tag) => Xd.Set(e, new TypedValue(1001, "ZALDELIA"), new TypedValue(1000, tag));

    /// <summary>Erase entity ZALDELIA có tag khớp điều kiện. Trả số đã xoá.</summary>
    public int Clear(Func<string, bool> match)
    {
        int n = 0;
        var space = (BlockTableRecord)_tr.GetObject(_db.CurrentSpaceId, OpenMode.ForRead);
        using var prog = new ScanProgress("ZALDELIA: tìm nhãn cũ để thay", _db.ApproxNumObjects);
        foreach (ObjectId id in space)
        {
            prog.Step();
            // Erased objects are skipped, entities on locked layers are still opened, and objects
            // that aren't entities are passed over.
            if (_tr.GetObject(id, OpenMode.ForRead, false, true) is not Entity e) continue;
            var tag = DrawHelper.TagOf(e);
            if (tag is null || !match(tag)) continue;
            // Only matching entities are opened for write, on a locked layer too.
            _tr.GetObject(id, OpenMode.ForWrite, false, true);
            e.Erase(); n++;
        }
        return n;
    }

    public static void EnsureRegApp(Database db, Transaction tr) => Xd.EnsureApp(db, tr, "ZALDELIA");

    /// <summary>UCS point → tọa độ WCS (lưu DB luôn WCS để các lệnh sau đọc đồng nhất).</summary>
    public static Point3d ToWcs(Editor ed, Point3d ucsPoint)
        => ucsPoint.TransformBy(ed.CurrentUserCoordinateSystem);

    /// <summary>Góc trục X của UCS hiện tại theo WCS — đoạn thêm ở UCS nào thì text nằm dọc theo
    /// trục của UCS đó (text gắn theo câu lệnh/workplane user đang dùng).</summary>
    public static double UcsAngle(Editor ed)
    {
        // A UCS rotated 90° about Z maps the X axis to (0,1,0), and Atan2(1,0) gives π/2.
        var u = Vector3d.XAxis.TransformBy(ed.CurrentUserCoordinateSystem);
        return Math.Atan2(u.Y, u.X);
    }

    /// <summary>Tâm boundary (WCS) cho text/mtext. Null nếu không lấy được.</summary>
    public static (double x, double y)? Center(Entity e)
    {
        try
        {
            var b = e.GeometricExtents;
            // Extents from (0,0) to (10,4) give the centre (5,2).
            return ((b.MinPoint.X + b.MaxPoint.X) / 2, (b.MinPoint.Y + b.MaxPoint.Y) / 2);
        }
        catch (Autodesk.AutoCAD.Runtime.Exception) { return null; }
    }

    /// <summary>Chiều cao boundary (WCS) — cao độ thực kể cả mtext nhiều dòng.</summary>
    public static double Height(Entity e)
    {
        try
        {
            var b = e.GeometricExtents;
            // The same extents give a height of 4. The catch below also returns 0, so an entity
            // whose extents fail reads as zero height.
            return b.MaxPoint.Y - b.MinPoint.Y;
        }
        catch (Autodesk.AutoCAD.Runtime.Exception) { return 0; }
    }
}
