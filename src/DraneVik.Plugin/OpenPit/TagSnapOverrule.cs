/*
 * One shared overrule is registered on five entity classes and applies only to entities whose
 * ZALDELIA XData holds a 1011 point. During END, MID, CEN or NODE snapping, it adds that point as
 * an extra snap candidate. For entities nested in a block, the point is first moved by the
 * insertion matrix. Start must run before any snapping happens, and Stop unregisters the overrule
 * from the same class list.
 */
using System;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;
using DraneVik.Plugin.Core;
using AP = Autodesk.AutoCAD.ApplicationServices.Core.Application;

namespace DraneVik.Plugin.Features.OpenPit;

/// <summary>
/// Overrule cho phép bắt điểm (osnap END/MID/CEN/NODE) tới điểm ghi trong XData "ZALDELIA" (mã 1011)
/// của các thực thể đã được ghi XData.
/// </summary>
public sealed class TagSnapOverrule : OsnapOverrule
{
    /// <summary>
    /// This instance is shared by all registered classes; null means the overrule is not
    /// registered, which is what makes Start and Stop repeatable.
    /// </summary>
    private static TagSnapOverrule _instance;

    // Loại đối tượng được đăng ký overrule.
    internal static readonly Type[] Classes = new Type[]
    {
        typeof(DBPoint), typeof(Circle),
        typeof(Line), typeof(Polyline), typeof(MText),
    };

    public static void Start()
    {
        if (_instance != null) return;
        _instance = new TagSnapOverrule();
        // The custom filter makes AutoCAD consult IsApplicable, so entities without the XData
        // point keep their normal snapping.
        _instance.SetCustomFilter();
        foreach (var t in Classes)
            Overrule.AddOverrule(RXObject.GetClass(t), _instance, false);
        // Stop does not reset this global flag.
        Overrule.Overruling = true;
    }

    public static void Stop()
    {
        if (_instance == null) return;
        foreach (var t in Classes)
            Overrule.RemoveOverrule(RXObject.GetClass(t), _instance);
        // Clearing the field lets a later Start register the overrule again.
        _instance = null;
    }

    // Trả về điểm ghi trong XData "ZALDELIA" (mã 1011) của thực thể, hoặc null nếu không có.
    public static Point3d? SnapPointOf(Entity e)
    {
        using var rb = e.GetXDataForApplication("ZALDELIA");
        if (rb == null) return null;
        // Only the first 1011 entry is used; if the XData holds two such points, the second is
        // ignored.
        foreach (TypedValue tv in rb)
            if (tv.TypeCode == 1011) return (Point3d)tv.Value;
        return null;
    }

    public override bool IsApplicable(RXObject overruledSubject)
    {
        // If reading the XData throws, the entity is treated as not applicable and snaps as usual.
        try { return overruledSubject is Entity e && SnapPointOf(e) != null; }
        catch (System.Exception) { return false; }
    }

    public override void GetObjectSnapPoints(Entity entity, ObjectSnapModes snapMode, nint gsSelectionMark,
        Point3d pickPoint, Point3d lastPoint, Matrix3d viewTransform,
        Point3dCollection snapPoints, IntegerCollection geometryIds)
    {
        base.GetObjectSnapPoints(entity, snapMode, gsSelectionMark, pickPoint, lastPoint, viewTransform,
            snapPoints, geometryIds);
        Snap(entity, snapMode, snapPoints, geometryIds, Matrix3d.Identity);
    }

    // Biến thể có ma trận chèn (đối tượng nằm trong khối).
    public override void GetObjectSnapPoints(Entity entity, ObjectSnapModes snapMode, nint gsSelectionMark,
        Point3d pickPoint, Point3d lastPoint, Matrix3d viewTransform,
        Point3dCollection snapPoints, IntegerCollection geometryIds, Matrix3d insertionMat)
    {
        base.GetObjectSnapPoints(entity, snapMode, gsSelectionMark, pickPoint, lastPoint, viewTransform,
            snapPoints, geometryIds, insertionMat);
        Snap(entity, snapMode, snapPoints, geometryIds, insertionMat);
    }

    /// <summary>
    /// Any exception is logged rather than rethrown, so a bad entity does not interrupt the snap
    /// operation.
    /// </summary>
    private static void Snap(Entity entity, ObjectSnapModes mode,
        Point3dCollection snapPoints, IntegerCollection geometryIds, Matrix3d xform)
    {
        try
        {
            // Chỉ xử lý các chế độ END / MID / CEN / NODE.
            if (mode != ObjectSnapModes.ModeEnd && mode != ObjectSnapModes.ModeMid
                && mode != ObjectSnapModes.ModeCenter && mode != ObjectSnapModes.ModeNode)
                return;
            var p = SnapPointOf(entity);
            if (p == null) return;
            // For example, a stored point (10,5,0) in a block inserted unrotated at (100,200,0)
            // snaps at (110,205,0).
            snapPoints.Add(p.Value.TransformBy(xform));
            // One geometry id is added per snap point to keep the two collections the same length.
            geometryIds.Add(0);
        }
        catch (System.Exception ex) { Log.Error("Bắt điểm đối tượng ZALDELIA", ex); }
    }
}
