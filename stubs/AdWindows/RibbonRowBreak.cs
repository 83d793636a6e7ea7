// Stand-in for Autodesk.Windows.RibbonRowBreak: starts a new row.
namespace Autodesk.Windows
{
    public class RibbonRowBreak : RibbonItem
    {
    }
}
