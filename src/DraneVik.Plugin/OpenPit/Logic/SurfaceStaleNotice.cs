/*
 * Decides when a stale-surface notice should stay silent, and builds the prompt asking for a
 * rebuild of the named surface.
 */
namespace DraneVik.Plugin.Features.OpenPit.Logic;

using DraneVik.Plugin.Features.Layers.Logic;

/// <summary>Editor command-line wording when a surface's source drifted since last Update (source added/modified/erased).</summary>
public static class SurfaceStaleNotice
{
    /// <summary>True while a ZALDELIA command is mid-run and the edited layer is one of the plugin's own layers;
    /// such an edit is the plugin's own surface work, so the stale suggestion would only interrupt it.</summary>
    public static bool IsQuiet(string? commandInProgress, string? layer)
    {
        // A null command becomes empty and never matches. Leading prefix characters are removed
        // before the name test, so "_ZALDELIA_…" counts as the plugin's own.
        var name = (commandInProgress ?? "").Trim().TrimStart('_', '.', '-', '+');
        bool ours = name.StartsWith("ZALDELIA_", StringComparison.OrdinalIgnoreCase)
                 || name.StartsWith("THGTEST_", StringComparison.OrdinalIgnoreCase);
        // Both conditions must hold; an edit on a plugin layer during any other command still
        // raises the notice.
        return ours && PluginLayers.IsPluginLayer(layer ?? "");
    }

    /// <summary>Prompt to run Update for <paramref name="surface"/>.</summary>
    public static string Message(string surface) =>
        $"[ZALDELIA] Bề mặt \"{surface}\" có điểm / đường nguồn vừa thêm, sửa hoặc xóa — bấm Cập nhật (ZALDELIA_LT_CAPNHAT — chọn sẵn \"{surface}\", Enter) để dựng lại mô hình, đồng mức, điểm cos.";
}
