// Stand-in for Autodesk.Windows.RibbonControl: the ribbon with its tabs, the active tab, and the
// contextual panels the host merges into the active tab.
namespace Autodesk.Windows
{
    public class RibbonControl : Notifier
    {
        public RibbonControl()
        {
            Tabs = new RibbonTabCollection(this);
            MergedContextualPanels = new RibbonPanelCollection();
        }

        public RibbonTabCollection Tabs { get; }

        public RibbonPanelCollection MergedContextualPanels { get; }

        public RibbonTab ActiveTab
        {
            get => Get<RibbonTab>();
            set
            {
                var old = ActiveTab;
                if (old == value) return;
                Set(value);
                if (old != null) old.IsActive = false;
                if (value != null) value.IsActive = true;
            }
        }

        public RibbonTab FindTab(string id)
        {
            foreach (var tab in Tabs) if (tab.Id == id) return tab;
            return null;
        }
    }
}
