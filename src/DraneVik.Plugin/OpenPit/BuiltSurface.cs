using DraneVik.Plugin.Core;
using DraneVik.Plugin.Features.OpenPit.Logic;
using DraneVik.Plugin.Features.OpenPit.UI;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;
using Point2d = Autodesk.AutoCAD.Geometry.Point2d;
using Point3d = Autodesk.AutoCAD.Geometry.Point3d;
using Point3dCollection = Autodesk.AutoCAD.Geometry.Point3dCollection;


namespace DraneVik.Plugin.Features.OpenPit;

/// <summary>
/// Mô hình bề mặt dựng lại từ định nghĩa lưu trong CSDL.
/// </summary>
public sealed record BuiltSurface(
    SurfaceDefinition Definition,
    SurfaceData Data,
    CollectStats Stats,
    TinBuildResult Result,
    DateTime BuiltAt)
{
    /// <summary>Mô hình lưới tam giác của kết quả dựng.</summary>
    public TinModel Tin => Result.Tin;

    /// <summary>Các đường daylight đi kèm bề mặt.</summary>
    public IReadOnlyList<Breakline> Daylight { get; init; } = Array.Empty<Breakline>();

    /// <summary>Mô hình thiết kế, nếu có.</summary>
    public TinModel? DesignTin { get; init; }

    /// <summary>Khóa nhận diện dữ liệu đã dựng ra.</summary>
    public string BuildKey { get; init; } = "";
}
