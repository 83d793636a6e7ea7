// Stand-in for Autodesk.Windows.RibbonItem: what every ribbon item shows.
using System.Windows.Controls;
using System.Windows.Media;

namespace Autodesk.Windows
{
    public class RibbonItem : Notifier
    {
        public string Id { get => Get<string>(); set => Set(value); }
        public string Name { get => Get<string>(); set => Set(value); }
        public string Text { get => Get<string>(); set => Set(value); }
        public bool ShowText { get => Get<bool>(); set => Set(value); }
        public bool ShowImage { get => Get(true); set => Set(value); }
        public ImageSource Image { get => Get<ImageSource>(); set => Set(value); }
        public ImageSource LargeImage { get => Get<ImageSource>(); set => Set(value); }
        public RibbonItemSize Size { get => Get<RibbonItemSize>(); set => Set(value); }
        public Orientation Orientation { get => Get<Orientation>(); set => Set(value); }
        public object ToolTip { get => Get<object>(); set => Set(value); }
        public bool IsEnabled { get => Get(true); set => Set(value); }
        public bool IsVisible { get => Get(true); set => Set(value); }
        public double Width { get => Get(double.NaN); set => Set(value); }
        public double MinWidth { get => Get<double>(); set => Set(value); }
        public object Tag { get => Get<object>(); set => Set(value); }
    }
}
