/*
 * What the vertex-edit dialog asks for: preview the edit, reset it or save it.
 */
namespace DraneVik.Plugin.Features.OpenPit.UI;

public enum VertexEditAction
{
    Preview,
    Reset,
    Save
}
