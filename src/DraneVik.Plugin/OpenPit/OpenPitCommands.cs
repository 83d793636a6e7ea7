/*
 * Maps each open-pit command name to one method of the shared OpenPitController. Every command
 * goes through Run, which gives the name and body to CommandGuard.Run and reads the active
 * document only inside that call, so the controller receives the drawing that is current when the
 * command executes. The commands keep no state of their own; anything they share lives in the
 * controller instance.
 */
#nullable enable
using System;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.Runtime;
using DraneVik.Plugin.Core;
using DraneVik.Plugin.Features.OpenPit.Logic;
using DraneVik.Plugin.UI;
using AcadApp = Autodesk.AutoCAD.ApplicationServices.Application;

namespace DraneVik.Plugin.Features.OpenPit;

/// <summary>
/// Lệnh OpenPit — mỏ lộ thiên. Mỗi lệnh ZALDELIA_LT_* chạy qua <see cref="CommandGuard"/>
/// trên bản vẽ đang mở và chuyển cho <see cref="OpenPitController"/>.
/// </summary>
public class OpenPitCommands
{
    
    // ── Commands ──────────────────────────────────────────────────────────────

    [CommandMethod("ZALDELIA_LT_BANG")]
    public void Panel()
        => Run("ZALDELIA_LT_BANG", d =>
        {
            // Refresh runs before the palette is shown, so the palette opens on controller data
            // already updated for this document.
            C.Refresh(d);
            ZaldeliaPalette.Show("lothien");
        });

    [CommandMethod("ZALDELIA_LT_TAO")]
    public void Create() => Run("ZALDELIA_LT_TAO", C.Create);

    [CommandMethod("ZALDELIA_LT_SUA")]
    public void Edit() => Run("ZALDELIA_LT_SUA", C.Edit);

    [CommandMethod("ZALDELIA_LT_CAPNHAT")]
    public void Rebuild() => Run("ZALDELIA_LT_CAPNHAT", C.Rebuild);

    [CommandMethod("ZALDELIA_LT_CAPNHATTATCA")]
    public void RebuildAll() => Run("ZALDELIA_LT_CAPNHATTATCA", C.RebuildAll);

    [CommandMethod("ZALDELIA_LT_XOA")]
    public void Delete() => Run("ZALDELIA_LT_XOA", C.Delete);

    [CommandMethod("ZALDELIA_LT_RANHGIOI")]
    public void Boundary() => Run("ZALDELIA_LT_RANHGIOI", C.PickBoundary);

    [CommandMethod("ZALDELIA_LT_MAT3D")]
    public void Mesh() => Run("ZALDELIA_LT_MAT3D", C.DrawMesh);

    [CommandMethod("ZALDELIA_LT_MAT3DVUNG")]
    public void RegionMesh() => Run("ZALDELIA_LT_MAT3DVUNG", C.DrawRegionMesh);

    [CommandMethod("ZALDELIA_LT_DONGMUC")]
    public void Contours() => Run("ZALDELIA_LT_DONGMUC", C.DrawContours);

    [CommandMethod("ZALDELIA_LT_DIEMCOS")]
    public void Points() => Run("ZALDELIA_LT_DIEMCOS", C.DrawPoints);

    [CommandMethod("ZALDELIA_LT_XOAHINH")]
    public void ClearGraphics() => Run("ZALDELIA_LT_XOAHINH", C.ClearGraphics);

    [CommandMethod("ZALDELIA_LT_XOAMAT3D")]
    public void ClearMesh() => Run("ZALDELIA_LT_XOAMAT3D", C.ClearMesh);

    [CommandMethod("ZALDELIA_LT_XEM3D")]
    public void View3D() => Run("ZALDELIA_LT_XEM3D", C.View3D);

    [CommandMethod("ZALDELIA_LT_KIEMTRA")]
    public void Check() => Run("ZALDELIA_LT_KIEMTRA", C.Check);

    [CommandMethod("ZALDELIA_LT_ZOOMLOI")]
    public void ZoomIssue() => Run("ZALDELIA_LT_ZOOMLOI", C.ZoomIssue);

    [CommandMethod("ZALDELIA_LT_SUATRUNG")]
    public void FixDuplicates() => Run("ZALDELIA_LT_SUATRUNG", C.FixDuplicates);

    [CommandMethod("ZALDELIA_LT_NHAPDIEM")]
    public void Import() => Run("ZALDELIA_LT_NHAPDIEM", C.ImportPoints);

    /// <summary>
    /// OpenPitController.Instance is read on every access rather than cached in this class.
    /// </summary>
    private static OpenPitController C => OpenPitController.Instance;

    /// <summary>
    /// The guard's own argument is discarded and the body gets the active document instead; the
    /// command name is passed to CommandGuard.Run unchanged.
    /// </summary>
    private static void Run(string name, Action<Document> body)
        => CommandGuard.Run(name, _ => body(AcadApp.DocumentManager.MdiActiveDocument!));
}
