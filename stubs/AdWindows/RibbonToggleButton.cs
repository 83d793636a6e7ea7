// Stand-in for Autodesk.Windows.RibbonToggleButton: a button whose IsChecked stays on or off.
namespace Autodesk.Windows
{
    public class RibbonToggleButton : RibbonButton
    {
    }
}
