// Stand-in for Autodesk.Windows.RibbonSplitButton: a button with a drop-down list of buttons.
namespace Autodesk.Windows
{
    public class RibbonSplitButton : RibbonButton
    {
        public RibbonSplitButton() { Items = new RibbonItemCollection(); }

        public RibbonItemCollection Items { get; }
        public bool IsSplit { get => Get(true); set => Set(value); }
        public bool IsSynchronizedWithCurrentItem { get => Get(true); set => Set(value); }
        public RibbonSplitButtonListStyle ListStyle { get => Get<RibbonSplitButtonListStyle>(); set => Set(value); }
        public RibbonItem Current { get => Get<RibbonItem>(); set => Set(value); }
    }
}
