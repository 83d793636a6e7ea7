// Stand-in for Autodesk.Windows.RibbonButton.
namespace Autodesk.Windows
{
    public class RibbonButton : RibbonCommandItem
    {
    }
}
