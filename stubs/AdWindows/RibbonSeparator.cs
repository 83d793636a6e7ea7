// Stand-in for Autodesk.Windows.RibbonSeparator.
namespace Autodesk.Windows
{
    public class RibbonSeparator : RibbonItem
    {
        public RibbonSeparatorStyle SeparatorStyle { get => Get<RibbonSeparatorStyle>(); set => Set(value); }
    }
}
