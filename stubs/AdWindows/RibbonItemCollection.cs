// Stand-in for Autodesk.Windows.RibbonItemCollection: the items of a panel, row or list button.
using System.Collections.ObjectModel;

namespace Autodesk.Windows
{
    public class RibbonItemCollection : ObservableCollection<RibbonItem>
    {
        internal RibbonItem Find(string id, bool deep)
        {
            foreach (var item in this)
            {
                if (item.Id == id) return item;
                if (!deep) continue;
                var inner = item switch
                {
                    RibbonRowPanel row => row.Items.Find(id, true),
                    RibbonSplitButton split => split.Items.Find(id, true),
                    _ => null
                };
                if (inner != null) return inner;
            }
            return null;
        }
    }
}
