/*
 * Helpers for an object's extended data: EnsureApp registers an application name in a transaction
 * before Set stores values under it, and Get returns that application's values or null.
 */
using Autodesk.AutoCAD.DatabaseServices;

namespace DraneVik.Plugin.Core;

/// <summary>
/// Đọc/ghi XData của đối tượng AutoCAD. XData chỉ lưu được với các ứng dụng (RegApp) đã đăng ký.
/// </summary>
public static class Xd
{
    public static void Set(DBObject o, params TypedValue[] values)
    {
        using var rb = new ResultBuffer(values);
        o.XData = rb;
    }

    public static void EnsureApp(Database db, Transaction tr, string app)
    {
        var t = (RegAppTable)tr.GetObject(db.RegAppTableId, OpenMode.ForRead);
        if (t.Has(app)) return;
        // The table is reopened for write only when the name is missing.
        t.UpgradeOpen();
        var r = new RegAppTableRecord { Name = app };
        t.Add(r);
        tr.AddNewlyCreatedDBObject(r, true);
    }

    public static TypedValue[]? Get(DBObject o, string app)
    {
        using var rb = o.GetXDataForApplication(app);
        return rb?.AsArray();
    }
}
