/*
 * Exposes five AutoCAD commands, each a thin wrapper that hands the active drawing to the matching
 * BlastingService routine through CommandGuard.Run under the same command name.
 */
using Autodesk.AutoCAD.Runtime;
using DraneVik.Plugin.Core;

namespace DraneVik.Plugin.Features.Blasting;

/// <summary>Lệnh thao tác bãi nổ: danh sách lỗ, bảng thiết kế – thực hiện, sơ đồ, kíp vi sai, lượng thuốc nổ.</summary>
public class BlastingCommands
{
    /// <summary>
    /// Discards the argument CommandGuard passes and reads the active document only when the
    /// guarded callback runs; every command goes through here, so the guard name always matches the
    /// attribute string.
    /// </summary>
    private static void Run(string name, System.Action<Autodesk.AutoCAD.ApplicationServices.Document> body)
        => CommandGuard.Run(name, _ => body(Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument));

    [CommandMethod("ZALDELIA_NM_LOKHOAN")]
    public void Holes() => Run("ZALDELIA_NM_LOKHOAN", BlastingService.Holes);

    [CommandMethod("ZALDELIA_NM_BANG")]
    public void Table() => Run("ZALDELIA_NM_BANG", BlastingService.Table);

    [CommandMethod("ZALDELIA_NM_SODO")]
    public void Diagram() => Run("ZALDELIA_NM_SODO", BlastingService.Diagram);

    [CommandMethod("ZALDELIA_NM_VISAI")]
    public void Delays() => Run("ZALDELIA_NM_VISAI", BlastingService.Delays);

    [CommandMethod("ZALDELIA_NM_THUOC")]
    public void Charge() => Run("ZALDELIA_NM_THUOC", BlastingService.Charge);
}
