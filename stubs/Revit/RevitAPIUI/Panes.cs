// Stand-in for Revit's dockable panes: an add-in registers a provider whose WPF content the host
// shows in a pane it docks.
using System;

namespace Autodesk.Revit.UI
{
    public interface IDockablePaneProvider
    {
        void SetupDockablePane(DockablePaneProviderData data);
    }

    public enum DockPosition { Floating, Left, Right, Top, Bottom, Tabbed }

    public class DockablePaneState
    {
        public DockPosition DockPosition { get; set; } = DockPosition.Tabbed;
        public DockablePaneId TabBehind { get; set; }
    }

    public class DockablePaneProviderData
    {
        public System.Windows.FrameworkElement FrameworkElement { get; set; }
        public DockablePaneState InitialState { get; set; } = new DockablePaneState();
    }

    /// <summary>Revit's own panes, that an add-in's pane can be tabbed behind.</summary>
    public static class DockablePanes
    {
        public static class BuiltInDockablePanes
        {
            public static DockablePaneId ProjectBrowser { get; } = new DockablePaneId(new Guid("b2b4a4c2-7b6f-4b4a-9a3e-0c7e1f1a0001"));
        }
    }
}
