/*
 * Reads the XY vertices of a picked polyline only when they form a closed ring, and returns null
 * for anything else. Options limits the pick to three polyline types but does not check closure,
 * which is left to Xy.
 */
using System.Collections.Generic;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using InputChecks = DraneVik.Plugin.Features.OpenPit.Logic.InputChecks;

namespace DraneVik.Plugin.Features.OpenPit;

// Helper nhỏ dùng chung cho MỌI lệnh chấp nhận một vòng đóng: đọc đỉnh XY của một polyline kín.
// Cao độ bị bỏ qua (qua DrawHelper.Xy); chỉ KIỂM KÍN.
internal static class ClosedCurve
{
    public const string NotClosedMessage =
        "Đường vừa chọn không phải polyline KÍN — không dùng được. Chọn lại đường kín (PEDIT → Close nếu cần).";

    /// <summary>
    /// Null covers both an object that is not a Curve and an open curve, so a caller cannot tell
    /// these cases apart.
    /// </summary>
    public static List<(double X, double Y)>? Xy(Database db, ObjectId id)
    {
        using var tr = db.TransactionManager.StartOpenCloseTransaction();
        var curve = tr.GetObject(id, OpenMode.ForRead) as Curve;
        var pts = curve is null ? null : DrawHelper.Xy(curve, tr);
        // Xem InputChecks.IsClosedRing — ngoài cờ Curve.Closed, điểm đầu–cuối trùng nhau cũng là vòng kín.
        var result = curve is not null && InputChecks.IsClosedRing(curve.Closed, pts, 1e-06) ? pts : null;
        tr.Commit();
        return result;
    }

    public static PromptEntityOptions Options(string message)
    {
        var opts = new PromptEntityOptions(message);
        opts.SetRejectMessage("\nChỉ chọn polyline.");
        // exactMatch: true rejects subclasses, so only these three exact types pass the pick.
        opts.AddAllowedClass(typeof(Polyline), exactMatch: true);
        opts.AddAllowedClass(typeof(Polyline2d), exactMatch: true); // có thể không kín — KIỂM ở Xy (null)
        opts.AddAllowedClass(typeof(Polyline3d), exactMatch: true);
        return opts;
    }
}
