/*
 * Holds one editable row of the layer-role table: a layer's current, suggested and initial role
 * names, plus counts of each kind of object on that layer.
 */
using DraneVik.Plugin.Features.Scene3D.Logic;

namespace DraneVik.Plugin.Features.Scene3D.UI;

/// <summary>Một dòng bảng vai lớp: tên lớp, vai đang chọn, vai gợi ý, vai ban đầu và số đối
/// tượng theo từng loại trên lớp.</summary>
public sealed class LayerRoleRow {
    public string Layer { get; set; } = "";
    /// <summary>
    /// A new row starts on the Ignore role's display name.
    /// </summary>
    public string Role { get; set; } = SceneRoles.Name(SceneRole.Ignore);
    public string Suggested { get; set; } = "";
    public string Initial { get; set; } = "";
    public int Points { get; set; }
    public int Open { get; set; }
    public int Closed { get; set; }
    public int Blocks { get; set; }
    public int Texts { get; set; }
    public int Hatches { get; set; }
    public bool Reset { get; set; }
}
