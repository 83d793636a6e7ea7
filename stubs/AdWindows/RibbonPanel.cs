// Stand-in for Autodesk.Windows.RibbonPanel: a panel shows the items of its source.
using System.Windows.Media;

namespace Autodesk.Windows
{
    public class RibbonPanel : Notifier
    {
        public RibbonPanelSource Source { get => Get<RibbonPanelSource>(); set => Set(value); }
        public bool IsVisible { get => Get(true); set => Set(value); }
        public Brush CustomPanelBackground { get => Get<Brush>(); set => Set(value); }
        public Brush CustomPanelTitleBarBackground { get => Get<Brush>(); set => Set(value); }

        /// <summary>First item with this Id, in rows and split buttons too when asked.</summary>
        public RibbonItem FindItem(string id, bool searchInSubPanels) =>
            Source == null ? null : Source.Items.Find(id, searchInSubPanels);
    }
}
