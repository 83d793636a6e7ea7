// Stand-in for Autodesk.Windows.RibbonItemEventArgs: the item a ribbon event is about.
using System;

namespace Autodesk.Windows
{
    public class RibbonItemEventArgs : EventArgs
    {
        public RibbonItemEventArgs(RibbonItem item) { Item = item; }

        public RibbonItem Item { get; }
    }
}
