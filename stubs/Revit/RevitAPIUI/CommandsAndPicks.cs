// Stand-in for more of Revit's UI API: posting a built-in or add-in command, placing a family
// instance, picking several elements, a ribbon item's visibility and images, and pulldown buttons.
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

    public abstract partial class RibbonItem
    {
        public bool Visible { get; set; } = true;
        public bool Enabled { get; set; } = true;
    }

    public partial class PushButton
    {
        /// <summary>The button's images (WPF image sources; kept as objects, the stand-in draws nothing).</summary>
        public object Image { get; set; }
        public object LargeImage { get; set; }
    }

    public class PulldownButtonData : RibbonItemData
    {
        public PulldownButtonData(string name, string text) : base(name) { Text = text; }

        public string Text { get; }

        internal override RibbonItem Create() => new PulldownButton(Name) { ItemText = Text };
    }

    public partial class PulldownButton
    {
        public object Image { get; set; }
        public object LargeImage { get; set; }

        public PushButton AddPushButton(PushButtonData buttonData)
        {
            if (items.Any(i => i.Name == buttonData.Name)) throw new Exceptions.ArgumentException("An item named " + buttonData.Name + " already exists in the pulldown.");
            var button = (PushButton)buttonData.Create();
            items.Add(button);
            return button;
        }
    }
}

namespace Autodesk.Revit.UI.Selection
{
    public partial class Selection
    {
        /// <summary>The next scripted pick, all its ids that the filter allows; nothing left is Escape.</summary>
        public IList<Reference> PickObjects(ObjectType objectType, ISelectionFilter selectionFilter, string statusPrompt)
        {
            if (document.Picks.Count == 0) throw new Exceptions.OperationCanceledException("The user cancelled the pick: " + statusPrompt);
            var (ids, point) = document.Picks.Dequeue();
            return ids.Select(document.GetElement)
                .Where(e => e != null && (selectionFilter == null || selectionFilter.AllowElement(e)))
                .Select(e => new Reference(e))
                .ToList();
        }
    }
}

namespace Autodesk.Revit.UI
{
    public partial class UIApplication
    {
        public ApplicationServices.Application Application { get; }

        /// <summary>A pane that the started add-in registered.</summary>
        public DockablePane GetDockablePane(DockablePaneId id) =>
            UIControlledApplication.Current?.GetDockablePane(id) ?? throw new Exceptions.InvalidOperationException("No add-in has started.");
    }

    public partial class UIControlledApplication
    {
        /// <summary>The add-in side of the running session, as Revit keeps one.</summary>
        internal static UIControlledApplication Current { get; private set; }
    }
}
