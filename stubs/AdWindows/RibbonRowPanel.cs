// Stand-in for Autodesk.Windows.RibbonRowPanel: items set out in rows inside a panel.
namespace Autodesk.Windows
{
    public class RibbonRowPanel : RibbonItem
    {
        public RibbonRowPanel() { Items = new RibbonItemCollection(); }

        public RibbonItemCollection Items { get; }
    }
}
