// Names that using directives in other parts import (using static, an alias, a namespace) while
// those files use none of their members; each is declared empty so the directives resolve.
namespace ControlLib
{
    public enum AxisPosition
    {
    }

    public static class camera
    {
    }

    public class ControlItem
    {
    }
}

namespace VikingControlLibrary
{
    public static class Names
    {
    }
}
