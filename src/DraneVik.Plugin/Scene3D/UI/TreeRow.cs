/*
 * Holds one tree-grouping table row: key, object count, layers and group.
 */
namespace DraneVik.Plugin.Features.Scene3D.UI;

/// <summary>Một dòng bảng gộp cây: khoá gộp, số đối tượng, các lớp và nhóm.</summary>
public sealed class TreeRow {
    public string Key { get; set; } = "";
    public int Count { get; set; }
    public string Layers { get; set; } = "";
    public string Group { get; set; } = "";
}
