/*
 * Four commands edit a surface picked with SurfaceToolCommands.ChooseSurface: closed-polyline
 * holes, triangles excluded by hand, objects added one by one, and flipped edges. Each command
 * clones s.Definition, changes the clone, and passes it to Apply, which stores it under a document
 * lock and rebuilds it through OpenPitController. The edge-flip command also calls Save after
 * every pick, so each following pick is tested against the new triangulation. Triangles are kept
 * as flat arrays of six XY values and edges as four, matched by point-in-triangle tests or a 0.01
 * tolerance. Objects and holes are kept as handle strings, and Ask handles every yes/no
 * confirmation.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Runtime;
using DraneVik.Plugin.Core;
using DraneVik.Plugin.Features.Layers.Logic;
using DraneVik.Plugin.Features.OpenPit.Logic;
using Exception = Autodesk.AutoCAD.Runtime.Exception;

namespace DraneVik.Plugin.Features.OpenPit;

/// <summary>
/// Sửa bề mặt tam giác:
///
///   ZALDELIA_LT_LOTIN      – thêm / bỏ lỗ (vùng bỏ qua) bằng polyline kín; loại / khôi phục tam giác.
///   ZALDELIA_LT_THEMDT     – thêm / bỏ / xem đối tượng thêm riêng vào bề mặt.
///   ZALDELIA_LT_LOAITG     – bấm loại từng tam giác; loại có lưu, khôi phục được.
///   ZALDELIA_LT_LATCANH    – lật cạnh tam giác; bề mặt lưu cạnh lật và áp lại khi dựng lại.
/// </summary>
public class TinEditCommands
{
    [CommandMethod("ZALDELIA_LT_LOTIN")]
    public void Holes() => CommandGuard.Run("ZALDELIA_LT_LOTIN", (doc, ed) =>
    {
        var s = SurfaceToolCommands.ChooseSurface(doc, ed, "\nThêm lỗ / vùng bỏ qua cho bề mặt");
        if (s == null) return;

        var opts = new PromptKeywordOptions(
            $"\nSửa \"{s.Definition.Name}\" ({s.Definition.HoleHandles.Count} lỗ, {s.Definition.ExcludedTriangles.Count} tam giác loại tay) " +
            "[Lo/Tamgiac/Khoiphuc/Tatca] <Lo>: ", "Lo Tamgiac Khoiphuc Tatca") { AllowNone = true };
        opts.Keywords.Default = "Lo";
        var r = ed.GetKeywords(opts);
        if (r.Status == PromptStatus.Cancel) return;

        var action = r.Status == PromptStatus.OK ? r.StringResult : "Lo";
        // Both keywords go to the interactive picker, which starts in exclude mode for Tamgiac and
        // in restore mode for Khoiphuc; the picker saves on its own, so this command returns
        // straight after it.
        if (action is "Tamgiac" or "Khoiphuc")
        {
            PickTriangles(doc, ed, s, restore: action == "Khoiphuc");
            return;
        }

        if (action == "Tatca")
        {
            var def0 = s.Definition.Clone();
            if (def0.ExcludedTriangles.Count == 0)
            {
                ed.WriteMessage("\n[ZALDELIA] Bề mặt chưa loại tam giác nào bằng tay.\n");
                return;
            }
            // Ask defaults to "No" here, so pressing Enter keeps every excluded triangle.
            if (!Ask(ed, $"\nKhôi phục cả {def0.ExcludedTriangles.Count} tam giác đã loại của \"{def0.Name}\"?", "No")) return;
            // The count is taken before Clear because the message reports how many triangles were
            // restored.
            int n0 = def0.ExcludedTriangles.Count;
            def0.ExcludedTriangles.Clear();
            Apply(doc, ed, def0, $"Đã khôi phục {n0} tam giác loại tay.");
            return;
        }

        var def = s.Definition.Clone();
        var pso = new PromptSelectionOptions
        {
            MessageForAdding = $"\nChọn polyline KÍN làm lỗ / vùng bỏ qua của \"{def.Name}\" " +
                               $"(Enter = bỏ hết lỗ đang có — {def.HoleHandles.Count} lỗ): "
        };
        // The filter accepts only LWPOLYLINE and POLYLINE entities; POLYLINE covers both 2D and 3D
        // polylines, which is why the switch below tests three types.
        var pr = ed.GetSelection(pso, new SelectionFilter(new[] { new TypedValue((int)DxfCode.Start, "LWPOLYLINE,POLYLINE") }));
        string msg;
        // Pressing Enter with nothing selected comes back as Error, and the code treats that as
        // the request to remove all holes, after a confirmation that defaults to No.
        if (pr.Status == PromptStatus.Error)
        {
            if (def.HoleHandles.Count == 0) { ed.WriteMessage("\n[ZALDELIA] Bề mặt chưa có lỗ nào.\n"); return; }
            if (!Ask(ed, $"\nBỏ cả {def.HoleHandles.Count} lỗ / vùng bỏ qua của \"{def.Name}\"?", "No")) return;
            def.HoleHandles.Clear();
            msg = "Đã bỏ mọi lỗ / vùng bỏ qua.";
        }
        else if (pr.Status == PromptStatus.OK)
        {
            int added = 0, open = 0, skipped = 0;
            using (var tr = doc.Database.TransactionManager.StartTransaction())
            {
                foreach (var id in pr.Value.GetObjectIds())
                {
                    var e = (Entity)tr.GetObject(id, OpenMode.ForRead);
                    // Entities on layers that PluginLayers.IsRegenerated reports are counted as
                    // skipped and never become holes, because those layers are redrawn when the
                    // surface is built.
                    if (PluginLayers.IsRegenerated(e.Layer)) { skipped++; continue; }
                    bool closed = e switch
                    {
                        Polyline pl => pl.Closed,
                        Polyline2d p2 => p2.Closed,
                        Polyline3d p3 => p3.Closed,
                        _ => false
                    };
                    if (!closed) { open++; continue; }
                    // Holes are stored as handle strings; a handle that is already present is
                    // neither added nor counted, so selecting an existing hole again adds nothing.
                    var h = id.Handle.ToString();
                    if (!def.HoleHandles.Contains(h))
                    {
                        def.HoleHandles.Add(h);
                        added++;
                    }
                }
                tr.Commit();
            }
            // The error is thrown only when nothing was added, and the skipped case wins over the
            // open case; for example two open polylines plus one existing hole give skipped 0 and
            // open 2, so the "must be closed" message is shown.
            if (added == 0)
                throw new UserException(skipped > 0
                    ? "Không lấy đường đồng mức / mặt 3D do ZALDELIA vẽ (bị xóa vẽ lại khi dựng bề mặt) — vẽ polyline lỗ riêng."
                    : open > 0 ? "Polyline lỗ phải KÍN (Closed)." : "Các polyline đã là lỗ của bề mặt.");
            // A partial success is still applied, and the message reports the open and skipped
            // counts next to the number added.
            msg = $"Đã thêm {added} lỗ / vùng bỏ qua" +
                  (open > 0 ? $" (bỏ qua {open} polyline hở)" : "") +
                  (skipped > 0 ? $" (bỏ qua {skipped} đường đồng mức / mặt 3D do ZALDELIA vẽ (bị xóa vẽ lại khi dựng bề mặt) — vẽ polyline lỗ riêng)" : "") +
                  $" — bề mặt có {def.HoleHandles.Count} lỗ.";
        }
        else return;

        // The clear-all and add branches both arrive here; any other selection status returned
        // above without storing.
        Apply(doc, ed, def, msg);
    });

    // ------------------------------------------------------------------
    #region Thêm đối tượng riêng vào bề mặt

    [CommandMethod("ZALDELIA_LT_THEMDT", CommandFlags.UsePickSet | CommandFlags.Redraw)]
    public void AddObjects() => CommandGuard.Run("ZALDELIA_LT_THEMDT", (doc, ed) =>
    {
        // The pickset is cleared on exit unless the command left a selection on purpose.
        var keepSelection = false;
        // keepSelection becomes true only in the Xem path, so the objects it highlights stay
        // selected after the command ends; every other path clears the pickset in the finally
        // block, even when an exception is thrown.
        try { AddObjectsBody(doc, ed, ref keepSelection); }
        finally { if (!keepSelection) ed.SetImpliedSelection(Array.Empty<ObjectId>()); }
    });

    private static void AddObjectsBody(Document doc, Editor ed, ref bool keepSelection)
    {
        // The pickset is captured first and then cleared, so the later prompts start with an empty
        // selection while the captured ids drive the rest of the method.
        var pre = ed.SelectImplied();
        var preSelected = pre.Status == PromptStatus.OK ? pre.Value.GetObjectIds() : null;
        if (preSelected != null) ed.SetImpliedSelection(Array.Empty<ObjectId>());

        var s = SurfaceToolCommands.ChooseSurface(doc, ed, "\nThêm đối tượng vào bề mặt");
        if (s == null) return;
        var def = s.Definition.Clone();

        var action = "Them";
        if (preSelected == null)
        {
            var mop = new PromptKeywordOptions(
                $"\n\"{def.Name}\" đang có {def.AddedHandles.Count} đối tượng thêm riêng " +
                "[Them/Bo/Xem] <Them>: ", "Them Bo Xem") { AllowNone = true };
            mop.Keywords.Default = "Them";
            var mode = ed.GetKeywords(mop);
            if (mode.Status == PromptStatus.Cancel) return;
            if (mode.Status == PromptStatus.OK) action = mode.StringResult;
        }

        if (action == "Xem")
        {
            // AddedIds resolves the stored handles; lost counts handles whose objects are missing
            // or erased, and the message reports them.
            var ids = AddedIds(doc.Database, def, out var lost);
            if (ids.Count == 0)
            {
                ed.WriteMessage($"\n[ZALDELIA] Bề mặt \"{def.Name}\" chưa có đối tượng thêm riêng" +
                                (lost > 0 ? $" ({lost} đối tượng đã bị xóa khỏi bản vẽ)" : "") + ".\n");
                return;
            }
            // Leaving these ids as the implied selection is the whole result of Xem; nothing is
            // saved or rebuilt.
            ed.SetImpliedSelection(ids.ToArray());
            keepSelection = true;
            ed.WriteMessage($"\n[ZALDELIA] Đã bôi đen {ids.Count} đối tượng thêm riêng vào \"{def.Name}\"" +
                            (lost > 0 ? $" ({lost} đối tượng đã bị xóa khỏi bản vẽ)" : "") + ".\n");
            return;
        }

        if (action == "Bo")
        {
            var pso = new PromptSelectionOptions
            {
                MessageForAdding = $"\nChọn đối tượng cần bỏ ra khỏi \"{def.Name}\" " +
                                   $"(Enter = bỏ hết {def.AddedHandles.Count} đối tượng thêm riêng): "
            };
            // There is no filter here, so any entity can be chosen; only entries in AddedHandles
            // are affected.
            var pr = ed.GetSelection(pso);
            if (pr.Status == PromptStatus.Error)
            {
                if (def.AddedHandles.Count == 0) { ed.WriteMessage("\n[ZALDELIA] Bề mặt chưa có đối tượng thêm riêng nào.\n"); return; }
                if (!Ask(ed, $"\nBỏ cả {def.AddedHandles.Count} đối tượng thêm riêng của \"{def.Name}\"? (đối tượng vẫn còn trong bản vẽ)", "No")) return;
                int n0 = def.AddedHandles.Count;
                def.AddedHandles.Clear();
                Apply(doc, ed, def, $"Đã bỏ cả {n0} đối tượng thêm riêng.");
            }
            else if (pr.Status == PromptStatus.OK)
            {
                // Only handles held in AddedHandles can be removed, so objects a surface takes
                // through its layers give zero and raise the error.
                int removed = RemoveObjects(def, pr.Value.GetObjectIds());
                if (removed == 0)
                    throw new UserException("Các đối tượng chọn không phải đối tượng thêm riêng của bề mặt (đối tượng lấy theo layer thì bỏ tick layer trong Sửa bề mặt).");
                Apply(doc, ed, def, $"Đã bỏ {removed} đối tượng khỏi bề mặt — còn {def.AddedHandles.Count} đối tượng thêm riêng.");
            }
            return;
        }

        // A pickset made only of objects already added offers to take them out again.
        if (preSelected is { Length: > 0 } && preSelected.All(i => def.AddedHandles.Contains(i.Handle.ToString(), StringComparer.OrdinalIgnoreCase)))
        {
            // This confirmation defaults to "Yes", so pressing Enter removes the preselected
            // objects.
            if (!Ask(ed, $"\nCả {preSelected.Length} đối tượng đang bôi đen đã thêm vào \"{def.Name}\" — bỏ chúng ra khỏi bề mặt?", "Yes")) return;
            int removed = RemoveObjects(def, preSelected);
            Apply(doc, ed, def, $"Đã bỏ {removed} đối tượng khỏi bề mặt — còn {def.AddedHandles.Count} đối tượng thêm riêng.");
            return;
        }

        var picked = preSelected;
        if (preSelected == null)
        {
            var pso = new PromptSelectionOptions
            {
                MessageForAdding = "\nChọn điểm đo / chữ cos / block cos, đường gãy / đồng mức có cao độ, mặt 3D để thêm vào \"" + def.Name + "\": "
            };
            var pr = ed.GetSelection(pso);
            if (pr.Status != PromptStatus.OK) return;
            picked = pr.Value.GetObjectIds();
        }

        // picked is null only when preSelected was null and the selection failed, which already
        // returned, so the empty-array fallback is a guard.
        var res = AddToDefinition(doc.Database, def, picked ?? Array.Empty<ObjectId>());
        var rej = res.RejectText();
        if (res.Added == 0)
            throw new UserException("Không thêm được đối tượng nào" + (rej.Length > 0 ? ": " + rej : "") + ".");

        Apply(doc, ed, def, "Đã thêm " + res.AddedText() + (rej.Length > 0 ? " (bỏ qua " + rej + ")" : "") +
              $" — bề mặt có {def.AddedHandles.Count} đối tượng thêm riêng.");
    }

    /// <summary>
    /// Counters from AddToDefinition: every object that is handled lands in exactly one counter,
    /// and Added sums only the three accepted kinds.
    /// </summary>
    internal sealed class AddResult
    {
        public int Points, Lines, Meshes, Already, ByLayer, Drawn, NoZ, OtherSpace;
        public int Added => Points + Lines + Meshes;

        public string AddedText()
        {
            var p = new List<string>();
            if (Points > 0) p.Add($"{Points} điểm");
            if (Lines > 0) p.Add($"{Lines} đường gãy");
            if (Meshes > 0) p.Add($"{Meshes} mặt 3D");
            return string.Join(", ", p);
        }

        /// <summary>
        /// The text is empty when every reject counter is zero, and callers test its Length to
        /// decide whether to add it to a message.
        /// </summary>
        public string RejectText()
        {
            var p = new List<string>();
            if (Already > 0) p.Add($"{Already} đối tượng đã thêm từ trước");
            if (ByLayer > 0) p.Add($"{ByLayer} đối tượng bề mặt đã lấy theo layer");
            if (Drawn > 0) p.Add($"{Drawn} đối tượng do ZALDELIA vẽ (đồng mức / mặt 3D bị xóa vẽ lại khi dựng; ghép 2 bề mặt ZALDELIA thì dùng Bề mặt ghép)");
            if (NoZ > 0) p.Add($"{NoZ} đối tượng không có cao độ (không phải điểm / chữ cos / đường hay mặt có Z)");
            if (OtherSpace > 0) p.Add($"{OtherSpace} đối tượng không nằm trong Model");
            return string.Join("; ", p);
        }
    }

    /// <summary>
    /// Adds the picked objects to the surface's own list and counts what was added
    /// and what was skipped.
    /// </summary>
    internal static AddResult AddToDefinition(Database db, SurfaceDefinition def, IEnumerable<ObjectId> ids)
    {
        var r = new AddResult();
        var already = new HashSet<string>(def.AddedHandles, StringComparer.OrdinalIgnoreCase);
        var model = SymbolUtilityServices.GetBlockModelSpaceId(db);
        // Objects on this surface's own layers are drawn by the plugin itself.
        var mineSurface = PluginLayers.Surface(def.Name);
        using var tr = db.TransactionManager.StartTransaction();
        foreach (var id in ids)
        {
            // The checks run in a fixed order: non-entities are skipped with no counter, then
            // objects outside model space, then drawn layers, then handles already stored, and
            // only after that is the object classified.
            if (tr.GetObject(id, OpenMode.ForRead) is not Entity e) continue;
            if (e.OwnerId != model) { r.OtherSpace++; continue; }
            if (PluginLayers.IsRegenerated(e.Layer) ||
                e.Layer.StartsWith(mineSurface, StringComparison.OrdinalIgnoreCase)) { r.Drawn++; continue; }
            var h = e.Handle.ToString();
            if (already.Contains(h)) { r.Already++; continue; }
            var kind = PointCollector.Classify(e, tr);
            switch (kind)
            {
                case PointCollector.AddedKind.None:
                    r.NoZ++;
                    break;
                // This guard runs only for kinds other than None; when it is true the object is
                // counted as ByLayer and is not stored.
                case var _ when PointCollector.UsedByLayer(def, e, kind):
                    // Counted by the surface itself - adding it would double every
                    // elevation.
                    r.ByLayer++;
                    break;
                default:
                    def.AddedHandles.Add(h);
                    already.Add(h);
                    switch (kind)
                    {
                        case PointCollector.AddedKind.Point: r.Points++; break;
                        case PointCollector.AddedKind.Line: r.Lines++; break;
                        // Any accepted kind other than Point or Line is counted as a mesh.
                        default: r.Meshes++; break;
                    }
                    break;
            }
        }
        // The transaction only reads objects; the new handles live in def until Apply stores it.
        tr.Commit();
        return r;
    }

    internal static int RemoveObjects(SurfaceDefinition def, IEnumerable<ObjectId> ids)
    {
        var handles = new HashSet<string>(ids.Select(i => i.Handle.ToString()), StringComparer.OrdinalIgnoreCase);
        // RemoveAll removes every matching entry, so duplicate handles in AddedHandles are all
        // dropped, and the result counts entries rather than distinct ids; the comparison ignores
        // case.
        return def.AddedHandles.RemoveAll(handles.Contains);
    }

    /// <summary>
    /// Ids of the added objects that still exist, with a count of those that are
    /// no longer in the drawing.
    /// </summary>
    internal static List<ObjectId> AddedIds(Database db, SurfaceDefinition def, out int lost)
    {
        var r = new List<ObjectId>();
        lost = 0;
        foreach (var h in def.AddedHandles)
        {
            var id = ObjectId.Null;
            // Handles are parsed as hexadecimal; a handle with no object throws the AutoCAD
            // runtime Exception named by the alias at the top, and text that is not hexadecimal
            // throws FormatException, and both leave id Null.
            try { id = db.GetObjectId(false, new Handle(Convert.ToInt64(h, 16)), 0); }
            catch (Exception) { }
            catch (FormatException) { }
            // Null and erased ids both count as lost, so an object erased after it was added is
            // reported but not returned.
            if (id.IsNull || id.IsErased) lost++; else r.Add(id);
        }
        return r;
    }

    #endregion

    [CommandMethod("ZALDELIA_LT_LOAITG")]
    public void ExcludeTriangles() => CommandGuard.Run("ZALDELIA_LT_LOAITG", (doc, ed) =>
    {
        var s = SurfaceToolCommands.ChooseSurface(doc, ed, "\nBấm loại tam giác của bề mặt");
        if (s == null) return;
        PickTriangles(doc, ed, s, restore: false);
    });

    private static void PickTriangles(Document doc, Editor ed, BuiltSurface s, bool restore)
    {
        // fresh holds the very arrays excluded in this session; they are used for undo, for red
        // highlighting, and to tell new exclusions apart from restores, and restore can change
        // inside the loop.
        var def = s.Definition.Clone();
        var tin = s.Tin;
        int added = 0, recovered = 0;
        var fresh = new List<double[]>();
        if (restore) ShowExcluded(ed, def);
        ed.WriteMessage("\n[ZALDELIA] Bật Mặt 3D / lưới tam giác để thấy tam giác. Tam giác vừa loại có viền đỏ tạm; " +
                        "bề mặt dựng lại khi bấm Enter.");

        while (true)
        {
            var promptMessage = restore
                ? $"\nBấm trong tam giác ĐÃ LOẠI cần khôi phục [Loai/Tatca] <Enter = xong, đã khôi phục {recovered}>: "
                : $"\nBấm trong tam giác cần LOẠI [Hoantac/Khoiphuc] <Enter = xong, đã loại {added}>: ";
            var popts = new PromptPointOptions(promptMessage) { AllowNone = true };
            // The keywords are already written into promptMessage, so they are not appended a
            // second time.
            popts.AppendKeywordsToMessage = false;
            if (restore) { popts.Keywords.Add("Loai"); popts.Keywords.Add("Tatca"); }
            else { popts.Keywords.Add("Hoantac"); popts.Keywords.Add("Khoiphuc"); }
            var pr = ed.GetPoint(popts);

            if (pr.Status == PromptStatus.Keyword)
            {
                if (pr.StringResult == "Loai") { restore = false; continue; }
                if (pr.StringResult == "Khoiphuc") { restore = true; ShowExcluded(ed, def); continue; }
                if (pr.StringResult == "Tatca")
                {
                    // Only triangles from before this session count as recovered; for example,
                    // with 5 stored of which 2 are fresh and added 2, recovered grows by 3 and
                    // added drops to 0.
                    recovered += def.ExcludedTriangles.Count - fresh.Count;
                    added -= fresh.Count;
                    def.ExcludedTriangles.Clear();
                    fresh.Clear();
                    // Regen clears the temporary outlines drawn by DrawVector.
                    ed.Regen();
                    ed.WriteMessage("\n  Đã khôi phục mọi tam giác loại tay (ghi khi bấm Enter).");
                    continue;
                }
                if (pr.StringResult != "Hoantac") continue;
                if (fresh.Count == 0) { ed.WriteMessage("\n  Chưa loại tam giác nào trong lần này."); continue; }
                def.ExcludedTriangles.Remove(fresh[^1]);
                fresh.RemoveAt(fresh.Count - 1);
                added--;
                ed.Regen();
                // The regen removed every outline, so the remaining excluded triangles are drawn
                // again, with this session's triangles in red.
                ShowExcluded(ed, def, fresh);
                ed.WriteMessage("\n  Đã hoàn tác tam giác loại cuối.");
                continue;
            }

            if (pr.Status != PromptStatus.OK) break;

            // The picked point is turned from UCS to world coordinates because stored triangles
            // and the tin use world XY.
            var p = pr.Value.TransformBy(ed.CurrentUserCoordinateSystem);
            // Stored exclusions are tested first; the tin is queried only when no stored triangle
            // contains the point and the mode is exclude.
            var idx = def.ExcludedTriangles.FindIndex(t => t.Length >= 6 &&
                TinEdit.Inside(p.X, p.Y, (t[0], t[1]), (t[2], t[3]), (t[4], t[5])));

            if (restore)
            {
                if (idx < 0) { ed.WriteMessage("\n  Điểm bấm không nằm trong tam giác đã loại nào."); continue; }
                // Restoring a triangle excluded in this session undoes that exclusion by lowering
                // added instead of counting it as recovered.
                if (fresh.Remove(def.ExcludedTriangles[idx])) { added--; }
                else recovered++;
                def.ExcludedTriangles.RemoveAt(idx);
                ed.Regen();
                ShowExcluded(ed, def, fresh);
                ed.WriteMessage("\n  Đã khôi phục 1 tam giác.");
            }
            else
            {
                if (idx >= 0) { ed.WriteMessage("\n  Tam giác này đã loại (gõ K để sang chế độ khôi phục)."); continue; }
                int t = TinEdit.TriangleAt(tin, p.X, p.Y);
                if (t < 0) { ed.WriteMessage("\n  Điểm bấm nằm ngoài bề mặt."); continue; }
                var corners = TinEdit.Corners(tin, t);
                // Corner XY values are copied at exclusion time and kept as x0,y0,x1,y1,x2,y2, the
                // layout that the Length >= 6 checks expect.
                var tri = new[] { corners[0].X, corners[0].Y, corners[1].X, corners[1].Y, corners[2].X, corners[2].Y };
                def.ExcludedTriangles.Add(tri);
                fresh.Add(tri);
                added++;
                DrawTriangle(ed, tri, 1);
            }
        }

        // When nothing changed, no save or rebuild runs.
        if (added == 0 && recovered == 0) { ed.WriteMessage("\n"); return; }
        Apply(doc, ed, def,
              (added > 0 ? $"Đã loại {added} tam giác" : "") + (added > 0 && recovered > 0 ? ", " : "") +
              (recovered > 0 ? $"đã khôi phục {recovered} tam giác" : "") +
              $" — bề mặt lưu {def.ExcludedTriangles.Count} tam giác loại tay (giữ khi dựng lại).");
    }

    /// <summary>Draws every excluded triangle as a temporary outline; those in <paramref name="highlight"/> are red.</summary>
    private static void ShowExcluded(Editor ed, SurfaceDefinition def, List<double[]> highlight = null)
    {
        // Stored triangles shorter than six values are skipped, as in the FindIndex guard; color 1
        // marks this session's triangles and color 6 marks the others.
        foreach (var t in def.ExcludedTriangles)
        {
            if (t.Length < 6) continue;
            DrawTriangle(ed, t, highlight != null && highlight.Contains(t) ? 1 : 6);
        }
    }

    private static void DrawTriangle(Editor ed, double[] t, int color)
    {
        for (int i = 0; i < 3; i++)
        {
            // j wraps around, so the third side runs from corner 2 back to corner 0; the lines are
            // drawn flat at Z = 0 and highlighted.
            int j = (i + 1) % 3;
            ed.DrawVector(new Autodesk.AutoCAD.Geometry.Point3d(t[2 * i], t[2 * i + 1], 0),
                          new Autodesk.AutoCAD.Geometry.Point3d(t[2 * j], t[2 * j + 1], 0), color, true);
        }
    }

    [CommandMethod("ZALDELIA_LT_LATCANH")]
    public void FlipEdges() => CommandGuard.Run("ZALDELIA_LT_LATCANH", (doc, ed) =>
    {
        var s = SurfaceToolCommands.ChooseSurface(doc, ed, "\nLật cạnh tam giác của bề mặt");
        if (s == null) return;

        var def = s.Definition.Clone();
        var tin = s.Tin;
        int flipped = 0;
        ed.WriteMessage("\n[ZALDELIA] Bật hiển thị mặt 3D hoặc lưới tam giác (Mặt 3D) để thấy cạnh. " +
                        "Mỗi lần bấm lật một cạnh, bề mặt dựng lại ngay.");

        while (true)
        {
            var pop = new PromptPointOptions(
                $"\nBấm gần cạnh tam giác cần lật [Hoantac] <Enter = xong, đã lật {flipped}>: ") { AllowNone = true };
            pop.AppendKeywordsToMessage = false;
            pop.Keywords.Add("Hoantac");
            var pr = ed.GetPoint(pop);

            // Hoantac is the only keyword, so any keyword means undo; undo pops the last entry in
            // def.Flips, which can be a flip stored before this session, and flipped is kept from
            // going below zero.
            if (pr.Status == PromptStatus.Keyword)
            {
                if (def.Flips.Count == 0) { ed.WriteMessage("\n  Chưa lật cạnh nào."); continue; }
                var last = def.Flips[^1];
                def.Flips.RemoveAt(def.Flips.Count - 1);
                // Save stores and rebuilds at once, so the next pick uses the triangulation that
                // results from the undo.
                tin = Save(doc, def).Tin;
                flipped = Math.Max(0, flipped - 1);
                ed.WriteMessage($"\n  Đã hoàn tác lần lật cạnh ({last[0]:0.##}, {last[1]:0.##}) – ({last[2]:0.##}, {last[3]:0.##}).");
                continue;
            }

            if (pr.Status != PromptStatus.OK) break;

            var p = pr.Value.TransformBy(ed.CurrentUserCoordinateSystem);
            // Nearest returns null outside the surface; an edge on the border has no second
            // triangle, and an edge is not flippable when its two triangles form a concave
            // quadrilateral.
            var edge = TinEdit.Nearest(tin, p.X, p.Y);
            if (edge == null) { ed.WriteMessage("\n  Điểm bấm nằm ngoài bề mặt."); continue; }
            if (!edge.Interior) { ed.WriteMessage("\n  Cạnh ở mép bề mặt — không có tam giác thứ hai để lật."); continue; }
            if (!edge.Flippable) { ed.WriteMessage("\n  Không lật được: hai tam giác tạo tứ giác lõm (đường chéo mới sẽ nằm ngoài)."); continue; }

            ed.DrawVector(new Autodesk.AutoCAD.Geometry.Point3d(edge.A.X, edge.A.Y, 0),
                          new Autodesk.AutoCAD.Geometry.Point3d(edge.B.X, edge.B.Y, 0), 1, true);

            // If the picked edge matches a stored flip at both ends within 0.01, in either order,
            // that entry is removed instead of a second one being added; otherwise the edge
            // endpoints are stored, and both cases count as a flip.
            var idx = def.Flips.FindIndex(f => Same(f, edge));
            if (idx >= 0) def.Flips.RemoveAt(idx);
            else def.Flips.Add(new[] { edge.A.X, edge.A.Y, edge.B.X, edge.B.Y });
            tin = Save(doc, def).Tin;
            flipped++;
            ed.WriteMessage("\n  Đã lật cạnh. Bề mặt: " + VolumeService.N(tin.TriangleCount) + " tam giác.");
        }

        // Save has already stored every change; Apply runs only when flipped is above zero, to
        // rebuild once more and report.
        if (flipped > 0)
            Apply(doc, ed, def, $"Đã lật {flipped} cạnh — bề mặt lưu {def.Flips.Count} cạnh lật tay (giữ lại khi dựng lại bề mặt).");
    });

    private static bool Same(double[] f, TinEdge e) =>
        (SamePoint(e.A, f[0], f[1]) && SamePoint(e.B, f[2], f[3])) || (SamePoint(e.A, f[2], f[3]) && SamePoint(e.B, f[0], f[1]));

    /// <summary>
    /// Saves the definition and rebuilds the surface. If the rebuild fails, the view
    /// is refreshed before the error is passed on.
    /// </summary>
    private static BuiltSurface Save(Document doc, SurfaceDefinition def)
    {
        // The lock covers only the store; Build runs after it is released, and when it fails the
        // stored definition stays saved, the view is refreshed, and the error is thrown again.
        using (doc.LockDocument())
            SurfaceStore.Save(doc.Database, def);
        try { return SurfaceService.Build(doc, def); }
        catch (UserException) { OpenPitController.Instance.Refresh(doc); throw; }
    }

    private static void Apply(Document doc, Editor ed, SurfaceDefinition def, string msg)
    {
        using (doc.LockDocument()) SurfaceStore.Save(doc.Database, def);
        // Rebuild returns the new surface and a suffix that is added to the message just after the
        // triangle count.
        var (rebuilt, suffix) = OpenPitController.Instance.Rebuild(doc, def);
        var surface = rebuilt;
        var backupNote = suffix;
        // Build warnings are joined onto the same message line, and the text is also written to
        // the log under the surface name.
        var warn = surface.Result.Warnings.Count > 0 ? " " + string.Join(" ", surface.Result.Warnings) : "";
        ed.WriteMessage($"\n[ZALDELIA] {msg} Bề mặt \"{def.Name}\": {VolumeService.N(surface.Tin.TriangleCount)} tam giác{backupNote}.{warn}\n");
        Log.Info($"{def.Name}: {msg}");
    }

    internal static bool Ask(Editor ed, string q, string defaultKeyword = "No")
    {
        var o = new PromptKeywordOptions(q) { AllowNone = true };
        // Each keyword takes a global name, a local name and a display name, and StringResult
        // returns the global name that is compared below.
        o.Keywords.Add("Yes", "Co", "Có");
        o.Keywords.Add("No", "Khong", "Không");
        // Enter answers with the default keyword.
        o.Keywords.Default = defaultKeyword;
        var r = ed.GetKeywords(o);
        // The result is true for an explicit Yes, or for Enter when the default is Yes; Cancel
        // always gives false.
        return r.Status == PromptStatus.OK && r.StringResult == "Yes" ||
               r.Status == PromptStatus.None && defaultKeyword == "Yes";
    }

    /// <summary>
    /// Each axis is tested separately with an absolute tolerance of 0.01 drawing units; for example
    /// (10.004, 5) matches (10, 5.009), while (10.02, 5) does not.
    /// </summary>
    internal static bool SamePoint((double, double) p, double x, double y) =>
        Math.Abs(p.Item1 - x) < 0.01 && Math.Abs(p.Item2 - y) < 0.01;
}
