/*
 * Builds stable text ids for scene elements from their provenance, then stamps them onto meshes,
 * symbol instances, labels, cameras and routes of a SceneDoc in one pass. The For* builders only
 * join strings. Finalize keeps any uid already present and otherwise falls back to a builder.
 * Every id goes through one shared set, so duplicates are caught across all element kinds and get
 * numbered suffixes. Meshes are visited in the exporter's written order, so the suffixes follow
 * emission order and repeat the same way on re-export.
 */
using System;
using System.Collections.Generic;

namespace DraneVik.Plugin.Features.Scene3D.Logic;

// Scene id contract — pure strings.
//
// The grammar:
//   mesh/building:<handle>:<part>      mesh/water:<handle> or <material>:suoi
//   mesh/<fence|wall|conveyor>:<layer> mesh/<role>:<material>
//   symbol/<role>:<handle or seed>     scatter tree:<seed>:<i>,<j>
//   label:<handle|text>                camera:view:<name>
//   route:<role>:<handle>
public static class SceneUids
{
    /// <summary>Extras key holding the uid.</summary>
    public const string Key = "uid";

    // Stable camera prefixes.
    public const string CameraAuto = "camera:auto:";
    public const string CameraView = "camera:view:";

    // ---- meshes ----------------------------------------------------------------------------

    /// <summary>
    /// uid for a mesh, from the same provenance it was built with. Building: source handle plus
    /// its part name (wall when none is given). Water: its handle when it carries a water level,
    /// otherwise its material name. Fences, walls and conveyors are keyed by layer; everything
    /// else by material name.
    /// </summary>
    public static string ForMesh(SceneMesh m)
    {
        // A missing key and a non-string value both read as empty, so a building without a handle
        // yields "<prefix>::wall" instead of failing.
        string Ex(string k) => m.Extras.TryGetValue(k, out var e) && e is string s ? s : "";
        var pfx = SceneRoles.Key(m.Role);
        var mat = GltfWriter.MaterialName(m);
        switch (m.Role)
        {
            case SceneRole.Building:
                var part = Ex("part");
                return pfx + ":" + Ex("handle") + ":"
                       + (part.Length > 0 ? part : "wall");
            case SceneRole.Water:
                // Only the presence of the water_level key chooses the handle form; its value is
                // never read.
                return m.Extras.ContainsKey("water_level")
                    ? pfx + ":" + Ex("handle")
                    : pfx + ":" + mat + ":suoi";
            case SceneRole.Fence:
            case SceneRole.Wall:
            case SceneRole.Conveyor:
                return pfx + ":" + Ex("layer");      // one mesh per layer
            default:
                return pfx + ":" + mat;
        }
    }

    // ---- symbol instances --------------------------------------------------------------------

    public static string ForSymbol(SceneRole role, string handleOrSeed) => SceneRoles.Key(role) + ":" + handleOrSeed;

    /// <summary>
    /// Invariant formatting keeps the indices culture-independent; seed "s1" with i=3 and j=4 gives
    /// "&lt;tree prefix&gt;:s1:3,4".
    /// </summary>
    public static string ForScatter(string areaSeed, int i, int j) =>
        FormattableString.Invariant($"{SceneRoles.Key(SceneRole.Tree)}:{areaSeed}:{i},{j}");

    // ---- labels ----------------------------------------------------------------------------

    public static string ForLabel(string handle, string text)
        => "label:" + (string.IsNullOrEmpty(handle) ? text : handle);

    // ---- cameras / routes ------------------------------------------------------------------

    public static string ForView(string name) => CameraView + name;
    public static string ForRoute(SceneRole role, string handle) => "route:" + SceneRoles.Key(role) + ":" + handle;

    // ---- whole-doc pass --------------------------------------------------------------------

    /// <summary>
    /// A CAD object that yields several meshes would otherwise stamp the same uid on each of
    /// them, so every repeat gets a deterministic #2,#3… suffix in emission order. The first
    /// keeps the bare uid.
    /// </summary>
    public static int Finalize(SceneDoc doc, List<string>? warnings = null)
    {
        // seen holds every id handed out across all element kinds, so a mesh and a label can never
        // end up with the same uid; next remembers which suffix to try first for each base id.
        var seen = new HashSet<string>(StringComparer.Ordinal);
        var next = new Dictionary<string, int>(StringComparer.Ordinal);
        var renamed = 0;
        string Take(string uid)
        {
            if (seen.Add(uid)) return uid;
            renamed++;
            // Trace: base "a" taken three times gives "a", "a#2", "a#3"; if an explicit uid "a#2"
            // was taken earlier, the loop skips it and returns "a#3".
            int n = next.TryGetValue(uid, out var i) ? i : 2;
            while (!seen.Add(uid + "#" + n)) n++;
            next[uid] = n + 1;
            return uid + "#" + n;
        }

        // Only the meshes the exporter writes, in its order, so each Take() lines up with them.
        foreach (var m in GltfWriter.WrittenMeshes(doc))
        {
            // A non-empty string uid already in Extras wins over the computed one, so ids assigned
            // earlier survive; anything else is rebuilt from the mesh.
            var uid = m.Extras.TryGetValue(SceneUids.Key, out var e) && e is string s && s.Length > 0
                ? s : ForMesh(m);
            m.Extras[SceneUids.Key] = Take(uid);
        }
        for (int i = 0; i < doc.Instances.Count; i++)
        {
            var inst = doc.Instances[i];
            // Each record is rebuilt with a with-expression and stored back by index, so the
            // updated uid lands in the list.
            doc.Instances[i] = inst with { Uid = Take(string.IsNullOrEmpty(inst.Uid)
                ? ForSymbol(inst.Role, inst.Key) : inst.Uid) };
        }
        for (int i = 0; i < doc.Labels.Count; i++)
        {
            var l = doc.Labels[i];
            // Labels pass an empty handle here, so their fallback id is always keyed by text.
            doc.Labels[i] = l with { Uid = Take(string.IsNullOrEmpty(l.Uid) ? ForLabel("", l.Text) : l.Uid) };
        }
        for (int i = 0; i < doc.Cameras.Count; i++)
        {
            var cam = doc.Cameras[i];
            doc.Cameras[i] = cam with { Uid = Take(string.IsNullOrEmpty(cam.Uid) ? ForView(cam.Name) : cam.Uid) };
        }
        for (int i = 0; i < doc.Routes.Count; i++)
        {
            var r = doc.Routes[i];
            doc.Routes[i] = r with { Uid = Take(string.IsNullOrEmpty(r.Uid) ? ForRoute(r.Role, r.Handle) : r.Uid) };
        }
        // The warning is added only when something was renamed and a list was given; the count is
        // returned either way.
        if (renamed > 0) warnings?.Add($"{renamed} khóa uid trùng (một đối tượng CAD ra nhiều phần: "
            + "hatch nhiều vòng, đường bị cắt thành nhiều khúc…) — đã thêm hậu tố #2, #3.");
        return renamed;
    }
}
