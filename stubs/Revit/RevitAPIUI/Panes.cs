// Stand-in for Revit's dockable panes, external events and UI events. A dockable pane is
// registered at start-up with the add-in's provider, which Revit asks once for its content. An
// external event runs its handler when Revit is idle: here, when the host (the runner, or a test
// playing it) calls ExternalEvent.RunPending after a command.
using System;
using System.Collections.Generic;
using Autodesk.Revit.DB;

namespace Autodesk.Revit.UI
{
    public interface IDockablePaneProvider
    {
        void SetupDockablePane(DockablePaneProviderData data);
    }

    public class DockablePaneProviderData
    {
        /// <summary>The pane's content, a WPF element (kept as object: the stand-in takes no WPF).</summary>
        public object FrameworkElement { get; set; }
        public DockablePaneState InitialState { get; set; } = new DockablePaneState();
        public bool VisibleByDefault { get; set; } = true;
    }

    public enum DockPosition { Top = 56, Left = 59, Right = 60, Bottom = 57, Tabbed = 58, Floating = 61 }

    public class DockablePaneState
    {
        public DockPosition DockPosition { get; set; } = DockPosition.Tabbed;
        public DockablePaneId TabBehind { get; set; }
    }

    public static class DockablePanes
    {
        public static class BuiltInDockablePanes
        {
            public static DockablePaneId ProjectBrowser { get; } = new DockablePaneId(new Guid("B8B3B7DA-F7A0-4B0E-BE19-2A6B9E5F5B36"));
            public static DockablePaneId PropertiesPalette { get; } = new DockablePaneId(new Guid("E5B0D8E9-7F1A-4B2E-9D25-5C1B2F0C3A7D"));
        }
    }

    public interface IExternalEventHandler
    {
        void Execute(UIApplication app);
        string GetName();
    }

    public enum ExternalEventRequest { Accepted = 0, Pending = 1, Denied = 2, TimedOut = 3 }

    public class ExternalEvent : IDisposable
    {
        private static readonly List<ExternalEvent> raised = new List<ExternalEvent>();
        private readonly IExternalEventHandler handler;

        private ExternalEvent(IExternalEventHandler handler) { this.handler = handler; }

        public static ExternalEvent Create(IExternalEventHandler handler) =>
            new ExternalEvent(handler ?? throw new Exceptions.ArgumentException("The handler is null."));

        public bool IsPending => raised.Contains(this);

        public ExternalEventRequest Raise()
        {
            if (raised.Contains(this)) return ExternalEventRequest.Pending;
            raised.Add(this);
            return ExternalEventRequest.Accepted;
        }

        public void Dispose() => raised.Remove(this);

        /// <summary>
        /// What Revit does when it goes idle: runs the handler of each event raised so far (and of
        /// those they raise), in order. Returns how many ran.
        /// </summary>
        public static int RunPending(UIApplication app)
        {
            int n = 0;
            while (raised.Count > 0 && n < 1000)
            {
                ExternalEvent next = raised[0];
                raised.RemoveAt(0);
                next.handler.Execute(app);
                n++;
            }
            return n;
        }
    }
}

namespace Autodesk.Revit.UI.Events
{
    public class RevitAPIEventArgs : EventArgs { }

    public class ViewActivatedEventArgs : RevitAPIEventArgs
    {
        internal ViewActivatedEventArgs(Document document, View current, View previous)
        {
            Document = document;
            CurrentActiveView = current;
            PreviousActiveView = previous;
        }

        public Document Document { get; }
        public View CurrentActiveView { get; }
        public View PreviousActiveView { get; }
    }

    public class ApplicationClosingEventArgs : RevitAPIEventArgs { }

    public class IdlingEventArgs : RevitAPIEventArgs { }

    public class DockableFrameVisibilityChangedEventArgs : RevitAPIEventArgs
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
        private readonly Dictionary<DockablePaneId, (string title, IDockablePaneProvider provider)> registered = new Dictionary<DockablePaneId, (string, IDockablePaneProvider)>();

        public ApplicationServices.ControlledApplication ControlledApplication { get; } = new ApplicationServices.ControlledApplication();

        public event EventHandler<Events.ViewActivatedEventArgs> ViewActivated;
        public event EventHandler<Events.ApplicationClosingEventArgs> ApplicationClosing;
        public event EventHandler<Events.DockableFrameVisibilityChangedEventArgs> DockableFrameVisibilityChanged;
        public event EventHandler<Events.IdlingEventArgs> Idling;

        /// <summary>The panes registered, by id: their titles.</summary>
        internal IReadOnlyDictionary<DockablePaneId, string> RegisteredPanes
        {
            get
            {
                var titles = new Dictionary<DockablePaneId, string>();
                foreach (var pane in registered) titles[pane.Key] = pane.Value.title;
                return titles;
            }
        }

        /// <summary>Registers a pane, which Revit allows only at start-up; the provider is asked for its content at once.</summary>
        public void RegisterDockablePane(DockablePaneId id, string title, IDockablePaneProvider provider)
        {
            if (registered.ContainsKey(id)) throw new Exceptions.ArgumentException("A dockable pane with this id is registered already.");
            var data = new DockablePaneProviderData();
            provider.SetupDockablePane(data);
            registered[id] = (title, provider);
        }

        public List<RibbonPanel> GetRibbonPanels(string tabName) =>
            Tabs.TryGetValue(tabName, out List<RibbonPanel> panels) ? new List<RibbonPanel>(panels) : throw new Exceptions.ArgumentException("There is no tab named " + tabName + ".");

        /// <summary>What Revit does when a view of a document becomes active.</summary>
        internal void ActivateView(UIApplication sender, View view, View previous) =>
            ViewActivated?.Invoke(sender, new Events.ViewActivatedEventArgs(view.Document, view, previous));
    }

    public partial class UIApplication
    {
        public event EventHandler<Events.IdlingEventArgs> Idling;
    }
}
