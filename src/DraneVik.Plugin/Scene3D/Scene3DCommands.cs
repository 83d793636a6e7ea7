/*
 * The 3D scene export commands. ZALDELIA_LT_XUAT3D runs a loop around its dialog: the dialog edits
 * the drawing's export settings and the layer roles and returns an action (pick the region, add a
 * viewpoint, apply or save a preset, preview, export), the loop carries it out and reopens the
 * dialog. -ZALDELIA_LT_XUAT3D asks region, surface, preset, folder and name on the command line
 * (Enter keeps the saved value) and exports. ZALDELIA_LT_LAYER3D makes the ZALDELIA3D_* layer of a
 * kind current, and moves the objects picked beforehand onto it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.Colors;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Runtime;
using DraneVik.Plugin.Core;
using DraneVik.Plugin.Features.OpenPit;
using DraneVik.Plugin.Features.OpenPit.Logic;
using DraneVik.Plugin.Features.Scene3D.Logic;
using DraneVik.Plugin.Features.Scene3D.UI;
using DraneVik.Plugin.UI;

namespace DraneVik.Plugin.Features.Scene3D;

public class Scene3DCommands
{
    // ==================== Xuất phối cảnh 3D (hộp thoại) ====================

    [CommandMethod("ZALDELIA_LT_XUAT3D")]
    public void Export() => CommandGuard.Run("ZALDELIA_LT_XUAT3D", (doc, ed) =>
    {
        var db = doc.Database;
        var st = new Scene3DDialogState { S = Scene3DState.Load(db) };
        while (true)
        {
            var scan = Scene3DService.Scan(db);
            st.Surfaces = SurfaceStore.List(db).Select(d => d.Name).ToList();
            st.Presets = Scene3DPresets.Names().ToList();
            st.Layers = scan.Values.OrderBy(l => l.Layer, StringComparer.OrdinalIgnoreCase).Select(l => Row(st.S, l)).ToList();
            st.Trees = TreeRows(st.S, scan);
            var act = Scene3DDialog.Show(st);
            var s = st.S;
            // The table edits join the drawing's settings whatever the action.
            s.LayerRoles = LayerRoleMerge.Merge(s.LayerRoles, st.Layers.Select(r => new LayerRoleEdit(r.Layer, Key(r.Role), Key(r.Initial), Key(r.Suggested), r.Reset)));
            foreach (var t in st.Trees.Where(t => t.Group.Length > 0)) s.Options.TreeMap[t.Key] = t.Group;
            st.Status = "";
            try
            {
                switch (act)
                {
                    case Scene3DAction.Close: Save(doc, s); return;
                    case Scene3DAction.Guide: GuideWindow.Open("Xuất phối cảnh 3D cho Blender"); break;
                    case Scene3DAction.PickRegion:
                        if (AskRegion(doc, ed, s, false)) st.Status = "Đã chọn vùng xuất.";
                        break;
                    case Scene3DAction.AddView:
                        st.Status = AddView(ed, s) ?? "";
                        break;
                    case Scene3DAction.ApplyPreset:
                        st.Status = Scene3DPresets.Apply(s, scan.Keys);
                        break;
                    case Scene3DAction.SavePreset:
                        if (s.Preset.Trim().Length == 0) throw new UserException("Gõ tên mẫu trước khi lưu.");
                        Scene3DPresets.Save(s, Scene3DService.Roles(s, scan));
                        st.Status = $"Đã lưu mẫu \"{s.Preset}\" ({Scene3DPreset.Folder}).";
                        break;
                    case Scene3DAction.Preview:
                        Save(doc, s);
                        st.Status = Scene3DService.Preview(doc, s);
                        Say(ed, st.Status);
                        break;
                    case Scene3DAction.Export:
                        Save(doc, s);
                        Say(ed, Scene3DService.Export(doc, s).Report);
                        return;
                }
            }
            catch (UserException ex) { st.Status = ex.Message; }
        }
    });

    private static string Key(string roleName) => SceneRoles.Key(SceneRoles.All.FirstOrDefault(r => SceneRoles.Name(r) == roleName));

    /// <summary>One row of the layer table: the role in force, the suggestion, and the tallies.</summary>
    private static LayerRoleRow Row(Scene3DState s, LayerScan l)
    {
        var counts = l.Counts();
        var role = SceneRoles.Name(Scene3DService.Role(s, l.Layer, counts));
        return new LayerRoleRow
        {
            Layer = l.Layer, Role = role, Initial = role,
            Suggested = SceneRoles.Name(SceneLayers.RoleOf(l.Layer) ?? LayerRoleGuess.Guess(l.Layer, counts)),
            Points = l.Points, Open = l.OpenLines + l.Lines3d, Closed = l.ClosedLines, Blocks = l.Blocks, Texts = l.Texts, Hatches = l.Hatches,
        };
    }

    /// <summary>The blocks on tree, shrub and pole layers, each with the group it is sent as.</summary>
    private static List<TreeRow> TreeRows(Scene3DState s, IReadOnlyDictionary<string, LayerScan> scan)
    {
        var roles = Scene3DService.Roles(s, scan);
        return scan.Values.Where(l => roles[l.Layer] is SceneRole.Tree or SceneRole.Shrub or SceneRole.Pole)
            .SelectMany(l => l.BlockNames.Select(b => (Block: b.Key, b.Value, l.Layer)))
            .GroupBy(b => b.Block, StringComparer.OrdinalIgnoreCase)
            .Select(g => new TreeRow
            {
                Key = g.Key, Count = g.Sum(b => b.Value), Layers = string.Join(", ", g.Select(b => b.Layer).Distinct()),
                Group = s.Options.TreeMap.TryGetValue(g.Key, out var group) ? group : "",
            }).ToList();
    }

    private static void Save(Document doc, Scene3DState s)
    {
        using (doc.LockDocument()) s.Save(doc.Database);
    }

    private static void Say(Editor ed, string msg)
    {
        ed.WriteMessage("\n[ZALDELIA] " + msg + "\n");
        Log.Info(msg);
    }

    /// <summary>The export region: a closed polyline, a window (C) or the default (M); Enter keeps the saved one when allowed. False = cancelled.</summary>
    private static bool AskRegion(Document doc, Editor ed, Scene3DState s, bool enterKeeps)
    {
        var o = new PromptEntityOptions("\nVùng xuất: chọn polyline kín [Cuaso/Macdinh]" + (enterKeeps ? " <giữ đã lưu>: " : ": "), "Cuaso Macdinh") { AllowNone = enterKeeps };
        o.SetRejectMessage("\nChỉ chọn polyline.");
        foreach (var t in new[] { typeof(Polyline), typeof(Polyline2d), typeof(Polyline3d) }) o.AddAllowedClass(t, true);
        var r = ed.GetEntity(o);
        if (r.Status == PromptStatus.None) return true;
        if (r.Status == PromptStatus.OK)
        {
            if (ClosedCurve.Xy(doc.Database, r.ObjectId) == null) throw new UserException(ClosedCurve.NotClosedMessage);
            (s.RegionHandle, s.Window) = (r.ObjectId.Handle.ToString(), Array.Empty<double>());
            return true;
        }
        if (r.Status != PromptStatus.Keyword) return false;
        if (r.StringResult == "Macdinh") { (s.RegionHandle, s.Window) = ("", Array.Empty<double>()); return true; }
        var a = ed.GetPoint("\nGóc thứ nhất: ");
        if (a.Status != PromptStatus.OK) return false;
        var b = ed.GetCorner("\nGóc đối diện: ", a.Value);
        if (b.Status != PromptStatus.OK) return false;
        var p = a.Value.TransformBy(ed.CurrentUserCoordinateSystem);
        var q = b.Value.TransformBy(ed.CurrentUserCoordinateSystem);
        (s.RegionHandle, s.Window) = ("", new[] { Math.Min(p.X, q.X), Math.Min(p.Y, q.Y), Math.Max(p.X, q.X), Math.Max(p.Y, q.Y) });
        return true;
    }

    /// <summary>A viewpoint: where the eye stands, then where it looks, and the eye height (1.6 m = a person standing).</summary>
    private static string? AddView(Editor ed, Scene3DState s)
    {
        var eye = ed.GetPoint("\nChỗ đứng nhìn: ");
        if (eye.Status != PromptStatus.OK) return null;
        var at = ed.GetPoint(new PromptPointOptions("\nChỗ nhìn tới: ") { UseBasePoint = true, BasePoint = eye.Value });
        if (at.Status != PromptStatus.OK) return null;
        var h = ed.GetDouble(new PromptDoubleOptions("\nMắt cao hơn mặt đất (m)") { DefaultValue = 1.6, UseDefaultValue = true, AllowNegative = false, AllowZero = false });
        if (h.Status != PromptStatus.OK) return null;
        var p = eye.Value.TransformBy(ed.CurrentUserCoordinateSystem);
        var q = at.Value.TransformBy(ed.CurrentUserCoordinateSystem);
        s.Options.ViewPoints.Add(new ViewPoint { Name = "Điểm nhìn " + (s.Options.ViewPoints.Count + 1), X = p.X, Y = p.Y, TX = q.X, TY = q.Y, EyeHeight = h.Value });
        return $"Đã thêm điểm nhìn {s.Options.ViewPoints.Count}.";
    }

    // ==================== Xuất phối cảnh 3D (dòng lệnh) ====================

    [CommandMethod("-ZALDELIA_LT_XUAT3D")]
    public void ExportLine() => CommandGuard.Run("-ZALDELIA_LT_XUAT3D", (doc, ed) =>
    {
        var db = doc.Database;
        var s = Scene3DState.Load(db);
        if (!AskRegion(doc, ed, s, true)) return;
        var names = SurfaceStore.List(db).Select(d => d.Name).ToList();
        if (names.Count > 0)
        {
            var current = names.Contains(s.Surface) ? s.Surface : names[0];
            if (Ask(ed, $"\nBề mặt ({string.Join(" / ", names)})", current) is not string surface) return;
            s.Surface = names.FirstOrDefault(n => string.Equals(n, surface, StringComparison.OrdinalIgnoreCase))
                ?? throw new UserException($"Không có bề mặt \"{surface}\".");
        }
        var presets = Scene3DPresets.Names();
        if (Ask(ed, $"\nMẫu xuất ({(presets.Count > 0 ? string.Join(" / ", presets) : "chưa có mẫu")})", s.Preset) is not string preset) return;
        if (preset.Length > 0 && preset != s.Preset)
        {
            s.Preset = preset;
            Say(ed, Scene3DPresets.Apply(s, Scene3DService.Scan(db).Keys));
        }
        if (Ask(ed, "\nThư mục lưu", Scene3DService.Folder(doc, s)) is not string folder) return;
        if (Ask(ed, "\nTên", Scene3DService.Name(doc, s)) is not string name) return;
        (s.Folder, s.Name) = (folder, name);
        Save(doc, s);
        Say(ed, Scene3DService.Export(doc, s).Report);
    });

    /// <summary>A text, Enter = the current one; null when cancelled.</summary>
    private static string? Ask(Editor ed, string message, string current)
    {
        var r = ed.GetString(new PromptStringOptions(message + (current.Length > 0 ? $" <{current}>: " : ": ")) { AllowSpaces = true });
        if (r.Status != PromptStatus.OK) return null;
        return r.StringResult.Trim().Length > 0 ? r.StringResult.Trim() : current;
    }

    // ==================== Layer vẽ cho 3D ====================

    [CommandMethod("ZALDELIA_LT_LAYER3D", CommandFlags.UsePickSet)]
    public void Layer3D() => CommandGuard.Run("ZALDELIA_LT_LAYER3D", (doc, ed) =>
    {
        var picked = ed.SelectImplied();
        var kind = AskLayer(ed, "\nLoại nét vẽ cho 3D", SceneLayers.Kinds);
        if (kind == null) return;
        if (kind.Keyword == "Vung" && (kind = AskLayer(ed, "\nVật liệu vùng", SceneLayers.Zones)) == null) return;
        var ids = picked.Status == PromptStatus.OK ? picked.Value.GetObjectIds() : Array.Empty<ObjectId>();
        int moved = UseLayer(doc, kind, ids);
        Say(ed, $"Layer hiện hành: {kind.Layer} ({kind.Label})" + (moved > 0 ? $"; đã chuyển {moved} đối tượng sang layer này." : " — vẽ bằng PLINE / LINE thường."));
    });

    private static SceneLayers.StandardLayer? AskLayer(Editor ed, string message, IReadOnlyList<SceneLayers.StandardLayer> kinds)
    {
        var o = new PromptKeywordOptions(message + " [" + string.Join("/", kinds.Select(k => k.Keyword)) + "]", string.Join(" ", kinds.Select(k => k.Keyword)));
        var r = ed.GetKeywords(o);
        return r.Status == PromptStatus.OK ? kinds.First(k => k.Keyword == r.StringResult) : null;
    }

    /// <summary>Makes the layer (in its colour) current and moves the given objects onto it; returns how many moved.</summary>
    public static int UseLayer(Document doc, SceneLayers.StandardLayer kind, IReadOnlyList<ObjectId> ids)
    {
        var db = doc.Database;
        using var _ = doc.LockDocument();
        using var tr = db.TransactionManager.StartTransaction();
        var layer = SurfaceDrawer.EnsureLayer(db, tr, kind.Layer, kind.Color);
        db.Clayer = layer;
        int moved = 0;
        foreach (var id in ids)
            if (tr.GetObject(id, OpenMode.ForWrite, false, true) is Entity e) { e.LayerId = layer; moved++; }
        tr.Commit();
        return moved;
    }
}
