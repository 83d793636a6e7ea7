// Stand-in for the UI events an add-in hooks besides view activation: Revit closing, Revit going
// idle, and a dockable pane being shown or hidden.
using System;

namespace Autodesk.Revit.UI.Events
{
    public class ApplicationClosingEventArgs : EventArgs { }

    public class IdlingEventArgs : EventArgs { }

    public class DockableFrameVisibilityChangedEventArgs : EventArgs
    {
        internal DockableFrameVisibilityChangedEventArgs(DockablePaneId paneId, bool shown)
        {
            PaneId = paneId;
            DockableFrameShown = shown;
        }

        public DockablePaneId PaneId { get; }
        public bool DockableFrameShown { get; }
    }
}

namespace Autodesk.Revit.UI
{
    public partial class UIControlledApplication
    {
        public event EventHandler<Events.ApplicationClosingEventArgs> ApplicationClosing;
        public event EventHandler<Events.DockableFrameVisibilityChangedEventArgs> DockableFrameVisibilityChanged;
    }

    public partial class UIApplication
    {
        public event EventHandler<Events.IdlingEventArgs> Idling;
    }
}
