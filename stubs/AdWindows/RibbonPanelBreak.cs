// Stand-in for Autodesk.Windows.RibbonPanelBreak: the items after it go to the panel's
// expanded part.
namespace Autodesk.Windows
{
    public class RibbonPanelBreak : RibbonItem
    {
    }
}
