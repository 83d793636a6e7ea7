/*
 * Registers five AutoCAD commands. Each is a one-line method that passes its own command name and
 * a lambda to CommandGuard.Run. The lambda ignores its second parameter and calls one service with
 * the document it receives.
 */
using DraneVik.Plugin.Core;
using Autodesk.AutoCAD.Runtime;

namespace DraneVik.Plugin.Features.OpenPit
{
    /// <summary>Lệnh Lộ thiên, chạy qua <see cref="CommandGuard"/>.</summary>
    public class OpenPitExtraCommands
    {
        [CommandMethod("ZALDELIA_LT_DUKIEN")]
        public void Forecast() => CommandGuard.Run("ZALDELIA_LT_DUKIEN", (doc, _) => ForecastService.Run(doc));

        [CommandMethod("ZALDELIA_LT_SUADINHMC")]
        public void EditVertices() => CommandGuard.Run("ZALDELIA_LT_SUADINHMC", (doc, _) => VertexEditService.Run(doc));

        /// <summary>
        /// UsePickSet lets this command see objects the user selected before starting it, so lines
        /// that were already picked after dragging can be used without selecting them again.
        /// </summary>
        [CommandMethod("ZALDELIA_LT_NHANMC", CommandFlags.UsePickSet)]
        public void TakeDragged() => CommandGuard.Run("ZALDELIA_LT_NHANMC", (doc, _) => DraggedSectionService.Run(doc));

        [CommandMethod("ZALDELIA_LT_DUONGCAN")]
        public void Burden() => CommandGuard.Run("ZALDELIA_LT_DUONGCAN", (doc, _) => BurdenService.Run(doc));

        [CommandMethod("ZALDELIA_LT_NOMIN3D")]
        public void Blast3D() => CommandGuard.Run("ZALDELIA_LT_NOMIN3D", (doc, _) => BurdenService.Run3D(doc));
    }
}
