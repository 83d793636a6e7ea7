// Stand-in for Autodesk.Windows.RibbonSeparatorStyle.
namespace Autodesk.Windows
{
    public enum RibbonSeparatorStyle
    {
        Line,
        Spacer,
        Invisible
    }
}
