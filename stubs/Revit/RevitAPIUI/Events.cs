// Stand-in for Revit's external events and the UI events an add-in hooks: an external event runs
// its handler when the host next gets to it (the runner, after the command that raised it).
using System;
using System.Collections.Generic;
using Autodesk.Revit.DB;

namespace Autodesk.Revit.UI
{
    public interface IExternalEventHandler
    {
        void Execute(UIApplication app);
        string GetName();
    }

    public enum ExternalEventRequest { Accepted, Pending, Denied, TimedOut }

    public class ExternalEvent : IDisposable
    {
        private static readonly Queue<ExternalEvent> raised = new Queue<ExternalEvent>();
        private readonly IExternalEventHandler handler;

        private ExternalEvent(IExternalEventHandler handler) { this.handler = handler; }

        public static ExternalEvent Create(IExternalEventHandler handler) => new ExternalEvent(handler);

        public bool IsPending => raised.Contains(this);

        /// <summary>Asks the host to call the handler; a second raise before it runs is the same request.</summary>
        public ExternalEventRequest Raise()
        {
            if (IsPending) return ExternalEventRequest.Pending;
            raised.Enqueue(this);
            return ExternalEventRequest.Accepted;
        }

        public void Dispose() { }

        /// <summary>The host's turn: runs the handlers of the raised events, in order, and the ones they raise.</summary>
        internal static int RunPending(UIApplication app)
        {
            int count = 0;
            while (raised.Count > 0)
            {
                raised.Dequeue().handler.Execute(app);
                count++;
            }
            return count;
        }
    }
}

namespace Autodesk.Revit.UI.Events
{
    public class ViewActivatedEventArgs : EventArgs
    {
        internal ViewActivatedEventArgs(View previous, View current)
        {
            PreviousActiveView = previous;
            CurrentActiveView = current;
        }

        public View PreviousActiveView { get; }
        public View CurrentActiveView { get; }
        public Document Document => CurrentActiveView.Document;
    }

    public class ViewActivatingEventArgs : EventArgs
    {
        internal ViewActivatingEventArgs(View current, View next)
        {
            CurrentActiveView = current;
            NewActiveView = next;
        }

        public View CurrentActiveView { get; }
        public View NewActiveView { get; }
    }
}

namespace Autodesk.Revit.UI
{
    public enum TaskDialogResult { None = 0, Ok = 1, Cancel = 2, Yes = 6, No = 7, Close = 8 }

    /// <summary>Revit's message dialog: the stand-in shows its text on the console and closes it.</summary>
    public class TaskDialog
    {
        public static TaskDialogResult Show(string title, string mainInstruction)
        {
            Console.WriteLine("[TaskDialog] " + title + ": " + mainInstruction);
            return TaskDialogResult.Close;
        }
    }
}
