// Stand-in for Autodesk.Windows.RibbonCombo: a drop-down list; choosing an item sets Current and
// raises CurrentChanged.
using System;

namespace Autodesk.Windows
{
    public class RibbonCombo : RibbonItem
    {
        public RibbonCombo() { Items = new RibbonItemCollection(); }

        public RibbonItemCollection Items { get; }
        public bool IsEditable { get => Get<bool>(); set => Set(value); }

        public object Current
        {
            get => Get<object>();
            set
            {
                if (Equals(Current, value)) return;
                Set(value);
                CurrentChanged?.Invoke(this, EventArgs.Empty);
            }
        }

        public event EventHandler CurrentChanged;
    }
}
