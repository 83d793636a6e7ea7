// Stand-in for Autodesk.Windows.RibbonToolTip: a tooltip with a title, content and command name.
namespace Autodesk.Windows
{
    public class RibbonToolTip : Notifier
    {
        public string Title { get => Get<string>(); set => Set(value); }
        public object Content { get => Get<object>(); set => Set(value); }
        public string Command { get => Get<string>(); set => Set(value); }
    }
}
