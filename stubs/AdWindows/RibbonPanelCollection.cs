// Stand-in for Autodesk.Windows.RibbonPanelCollection: the panels of a tab.
using System.Collections.ObjectModel;

namespace Autodesk.Windows
{
    public class RibbonPanelCollection : ObservableCollection<RibbonPanel>
    {
    }
}
