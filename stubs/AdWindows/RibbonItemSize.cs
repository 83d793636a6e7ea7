// Stand-in for Autodesk.Windows.RibbonItemSize.
namespace Autodesk.Windows
{
    public enum RibbonItemSize
    {
        Standard,
        Large
    }
}
