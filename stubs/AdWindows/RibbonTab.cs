// Stand-in for Autodesk.Windows.RibbonTab: a tab with its panels. Making a tab active raises
// Activated and moves its ribbon's ActiveTab to it.
using System;

namespace Autodesk.Windows
{
    public class RibbonTab : Notifier
    {
        public RibbonTab() { Panels = new RibbonPanelCollection(); }

        internal RibbonControl Ribbon { get; set; }

        public string Id { get => Get<string>(); set => Set(value); }
        public string Name { get => Get<string>(); set => Set(value); }
        public string Title { get => Get<string>(); set => Set(value); }
        public bool IsVisible { get => Get(true); set => Set(value); }
        public RibbonPanelCollection Panels { get; }

        public bool IsActive
        {
            get => Get<bool>();
            set
            {
                if (IsActive == value) return;
                Set(value);
                if (!value) return;
                if (Ribbon != null) Ribbon.ActiveTab = this;
                Activated?.Invoke(this, EventArgs.Empty);
            }
        }

        public event EventHandler Activated;
    }
}
