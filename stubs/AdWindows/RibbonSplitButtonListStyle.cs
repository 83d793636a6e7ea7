// Stand-in for Autodesk.Windows.RibbonSplitButtonListStyle.
namespace Autodesk.Windows
{
    public enum RibbonSplitButtonListStyle
    {
        Icon,
        List,
        Descriptive
    }
}
