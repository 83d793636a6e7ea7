// Stand-in for Autodesk.Windows.RibbonPanelSource: a panel's title and items.
namespace Autodesk.Windows
{
    public class RibbonPanelSource : Notifier
    {
        public RibbonPanelSource() { Items = new RibbonItemCollection(); }

        public string Id { get => Get<string>(); set => Set(value); }
        public string Name { get => Get<string>(); set => Set(value); }
        public string Title { get => Get<string>(); set => Set(value); }
        public RibbonItemCollection Items { get; }
    }
}
