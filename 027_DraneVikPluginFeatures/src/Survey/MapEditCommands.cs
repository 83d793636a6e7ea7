/*
 * Map editing: picking the polyline a map command works on (a lightweight, 2D or 3D polyline).
 */
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;

namespace DraneVik.Plugin.Features.Survey;

public class MapEditCommands
{
    /// <summary>Chọn một polyline (2D, 3D hoặc polyline thường); ObjectId.Null khi hủy.</summary>
    internal static ObjectId PickPoly(Editor ed, string message)
    {
        var opt = new PromptEntityOptions(message);
        opt.SetRejectMessage("\nChỉ chọn polyline.");
        opt.AddAllowedClass(typeof(Polyline), true);
        opt.AddAllowedClass(typeof(Polyline2d), true);
        opt.AddAllowedClass(typeof(Polyline3d), true);
        PromptEntityResult res = ed.GetEntity(opt);
        return res.Status == PromptStatus.OK ? res.ObjectId : ObjectId.Null;
    }
}
