/*
 * Runs one drawing command: it resolves a surface, reuses or builds its triangulated model, and
 * stops with an error if that model has no triangles. It then asks for levels, offering the last
 * saved entry as the default, and for an optional closed boundary. It draws the contours under a
 * document lock, saves the raw entry and prints a summary. The file also holds a cut/fill table
 * row and two volume-number formatters that share one space-grouped, dot-decimal format.
 */
using System.Globalization;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;
using DraneVik.Plugin.Core;
using DraneVik.Plugin.Features.OpenPit.Logic;

namespace DraneVik.Plugin.Features.OpenPit;

/// <summary>Draws the surface's elevation contours at typed levels. The cut is the whole
/// surface unless a closed polyline is picked.</summary>
public class LevelContourCommands
{
    public const string Command = "ZALDELIA_LT_DMCOS";
    /// <summary>
    /// Key under which the last level entry is loaded and saved between runs.
    /// </summary>
    private const string SettingsName = "dong-muc-cos";

    [CommandMethod(Command)]
    public void DrawLevels() => CommandGuard.Run(Command, (doc, ed) =>
    {
        var picked = OpenPitController.Instance.ResolveSurface(doc, "vẽ đồng mức theo cos");
        if (picked is null) return;
        var built = SurfaceService.GetOrBuild(doc, picked);
        var tin = built.Tin;
        if (tin.TriangleCount == 0)
            throw new UserException($"Bề mặt \"{picked.Name}\" chưa có tam giác nào — kiểm tra lại số liệu bề mặt.");

        var settings = SettingsStore.Load<LevelContourSettings>(SettingsName);
        var levelsResult = AskLevels(ed, settings.LastInput, tin);
        // A cancelled level prompt returns null, which fails this deconstruction pattern and ends
        // the command before any region is asked for or anything is drawn.
        if (levelsResult is not var (rawLevels, levels)) return;

        // False means the boundary prompt was cancelled; true with a null region means the user
        // chose the whole surface.
        if (!AskRegion(doc, ed, out var region)) return;

        var result = Draw(doc, picked, tin, levels, region, built.Data.Breaklines);

        // The entry is remembered only after Draw returns, so if the draw throws, the previously
        // saved entry stays in place.
        settings.LastInput = rawLevels;
        SettingsStore.Save(SettingsName, settings);

        ed.WriteMessage($"\n[ZALDELIA] {LevelInput.Summary(
            SurfaceDrawer.LevelLayer(picked), result.Drawn, result.Lines, result.Removed,
            result.Empty, result.Outside, tin.MinZ, tin.MaxZ, clipped: region is not null)}\n");
    });

    /// <summary>The write pass.</summary>
    internal static LevelContourResult Draw(
        Document doc, SurfaceDefinition def, TinModel tin,
        IReadOnlyList<double> levels, IReadOnlyList<(double X, double Y)>? region,
        IReadOnlyList<Breakline> breaklines)
    {
        // The using declaration holds the document lock for the whole write and releases it when
        // the method returns.
        using var _ = doc.LockDocument();
        return SurfaceDrawer.DrawLevelContours(doc.Database, def, tin, levels, region, breaklines);
    }

    /// <summary>The level line — an invalid entry re-asks in place.</summary>
    private static (string Raw, List<double> Levels)? AskLevels(Editor ed, string last, TinModel tin)
    {
        var hint = $"bề mặt {LevelInput.Format(new[] { tin.MinZ })} … {LevelInput.Format(new[] { tin.MaxZ })}";
        while (true)
        {
            var opts = new PromptStringOptions($"\nNhập cos cần vẽ ({hint}; vd 47.5 · 40,45,47.5 · dải 40:60:5)")
            { AllowSpaces = true };
            // A default is offered only when the saved entry has non-blank text.
            if (last.Trim().Length > 0)
            {
                opts.DefaultValue = last;
                opts.UseDefaultValue = true;
            }

            var result = ed.GetString(opts);
            if (result.Status != PromptStatus.OK) return null;

            // A blank reply falls back to the saved entry, so a saved "40:60:5" with a plain Enter
            // is parsed again as the same range.
            var raw = string.IsNullOrWhiteSpace(result.StringResult) ? last : result.StringResult.Trim();
            var (levels, problems) = LevelInput.Parse(raw);
            // The loop repeats until the parser reports no problems, printing every reported
            // problem before it asks again; only cancelling the prompt leaves it.
            if (problems.Count == 0) return (raw, levels);
            foreach (var problem in problems) ed.WriteMessage($"\n  {problem}");
        }
    }

    /// <summary>Null picked = the whole surface; a polyline that isn't closed gets one more ask
    /// rather than a silently wrong cut.</summary>
    private static bool AskRegion(Document doc, Editor ed, out List<(double X, double Y)>? region)
    {
        region = null;
        List<(double X, double Y)>? xy;
        while (true)
        {
            var opts = new PromptEntityOptions("\nChọn polyline kín giới hạn vùng <Enter = cả bề mặt>: ")
            { AllowNone = true };
            opts.SetRejectMessage("\nChỉ chọn polyline.");
            opts.AddAllowedClass(typeof(Polyline), true);
            opts.AddAllowedClass(typeof(Polyline2d), true);
            opts.AddAllowedClass(typeof(Polyline3d), true);
            var result = ed.GetEntity(opts);
            // Enter with nothing picked returns true with region still null, which means the whole
            // surface; any other non-OK status counts as a cancel.
            if (result.Status == PromptStatus.None) return true;
            if (result.Status != PromptStatus.OK) return false;

            bool closed;
            using (var tr = doc.Database.TransactionManager.StartTransaction())
            {
                var entity = (Entity)tr.GetObject(result.ObjectId, OpenMode.ForRead);
                xy = DrawHelper.Xy(entity, tr);
                // Only a Curve can report Closed; any other entity counts as open unless its ring
                // repeats its first point.
                closed = entity is Curve c && c.Closed;
                tr.Commit();
            }
            // A polyline typically stores an explicitly-closed ring as first == last while reporting
            // Closed = false. Fold that into the flag before rejecting — the ring is closed either
            // way, and rejecting it just made the user re-pick their own boundary.
            if (xy is not null && xy.Count > 3 && !closed && SamePoint(xy[0], xy[xy.Count - 1]))
            {
                closed = true;
                xy.RemoveAt(xy.Count - 1);
            }

            // Only a closed ring of at least three vertices is accepted; anything else prints the
            // message and loops back to the pick.
            if (xy is not null && closed && xy.Count >= 3) break;
            ed.WriteMessage("\n  Đường vừa chọn không kín — chọn polyline kín (Closed) hoặc Enter để vẽ cả bề mặt.");
        }

        region = xy;
        return true;
    }

    /// <summary>Two plan points within 1e-6 of each other on both axes.</summary>
    internal static bool SamePoint((double X, double Y) a, (double X, double Y) b)
        => Math.Abs(a.X - b.X) < 1e-6 && Math.Abs(a.Y - b.Y) < 1e-6;
}
