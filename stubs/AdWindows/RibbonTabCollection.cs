// Stand-in for Autodesk.Windows.RibbonTabCollection: the ribbon's tabs; a tab added here knows
// its ribbon, so making it active moves the ribbon's ActiveTab.
using System.Collections.ObjectModel;

namespace Autodesk.Windows
{
    public class RibbonTabCollection : ObservableCollection<RibbonTab>
    {
        private readonly RibbonControl _owner;

        public RibbonTabCollection(RibbonControl owner) { _owner = owner; }

        protected override void InsertItem(int index, RibbonTab item)
        {
            base.InsertItem(index, item);
            item.Ribbon = _owner;
            if (item.IsActive) _owner.ActiveTab = item;
        }

        protected override void RemoveItem(int index)
        {
            var tab = this[index];
            base.RemoveItem(index);
            if (_owner.ActiveTab == tab) _owner.ActiveTab = null;
            tab.Ribbon = null;
        }
    }
}
