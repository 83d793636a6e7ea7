// Stand-in for Autodesk.Windows.ComponentManager: the host's ribbon. The host stand-in is one whose
// ribbon is already up when an add-in starts, so Ribbon is made on the first read and
// ItemInitialized is raised only by a host that adds items later.
using System;

namespace Autodesk.Windows
{
    public static class ComponentManager
    {
        private static RibbonControl _ribbon;

        public static RibbonControl Ribbon => _ribbon ??= new RibbonControl();

        public static event EventHandler<RibbonItemEventArgs> ItemInitialized;

        /// <summary>Raised by a host when it has made a ribbon item ready.</summary>
        public static void OnItemInitialized(RibbonItem item) =>
            ItemInitialized?.Invoke(null, new RibbonItemEventArgs(item));
    }
}
