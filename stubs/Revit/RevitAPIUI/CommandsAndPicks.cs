// Stand-in for more of Revit's UI API: posting a built-in or add-in command, and placing a family
// instance.
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;

namespace Autodesk.Revit.UI
{
    public enum PostableCommand { FilledRegion = 33023, DetailLine = 32897 }

    /// <summary>A command the user could run from Revit's ribbon, by name or built-in id.</summary>
    public class RevitCommandId
    {
        private RevitCommandId(string name) { Name = name; }

        public string Name { get; }

        public static RevitCommandId LookupPostableCommandId(PostableCommand postableCommand) => new RevitCommandId("ID_" + postableCommand);
        public static RevitCommandId LookupCommandId(string name) => new RevitCommandId(name);
    }

    public partial class UIApplication
    {
        internal List<RevitCommandId> Posted { get; } = new List<RevitCommandId>();

        /// <summary>Revit runs a posted command once the add-in's code returns; the stand-in records it.</summary>
        public void PostCommand(RevitCommandId commandId)
        {
            if (Posted.Count > 0) throw new Exceptions.InvalidOperationException("A command is posted already.");
            Posted.Add(commandId);
            Console.WriteLine("[command] " + commandId.Name + " posted");
        }
    }

    public partial class UIDocument
    {
        /// <summary>The user places instances of the symbol where the document file's next picks say, until none is left (Escape).</summary>
        public void PromptForFamilyInstancePlacement(FamilySymbol familySymbol)
        {
            throw new Exceptions.OperationCanceledException("The user placed no " + familySymbol.Name + ".");
        }
    }
}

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
        /// <summary>Raised when Revit is idle; the stand-in is never idle between a command and its external events.</summary>
        public event EventHandler<Events.IdlingEventArgs> Idling;
    }
}
