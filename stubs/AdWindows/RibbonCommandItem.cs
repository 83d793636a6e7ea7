// Stand-in for Autodesk.Windows.RibbonCommandItem: an item that runs its handler with the item
// itself when clicked.
using System.Windows.Input;

namespace Autodesk.Windows
{
    public class RibbonCommandItem : RibbonItem
    {
        public object CommandParameter { get => Get<object>(); set => Set(value); }
        public ICommand CommandHandler { get => Get<ICommand>(); set => Set(value); }
        public bool IsChecked { get => Get<bool>(); set => Set(value); }
    }
}
