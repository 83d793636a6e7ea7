// Stand-in for Revit's ribbon API and its controlled application: it records the tabs, panels and
// buttons an add-in creates (a tab also goes on the Autodesk.Windows ribbon, as in Revit), and the
// dockable panes it asks for. UIFramework.RevitRibbonControl is Revit's own handle on that ribbon.
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Windows;

namespace Autodesk.Revit.UI
{
    public partial class UIControlledApplication
    {
        private readonly Dictionary<DockablePaneId, DockablePane> panes = new Dictionary<DockablePaneId, DockablePane>();

        internal UIControlledApplication() { Current = this; }

        /// <summary>The panels created, per tab, in order.</summary>
        internal Dictionary<string, List<RibbonPanel>> Tabs { get; } = new Dictionary<string, List<RibbonPanel>>();

        public void CreateRibbonTab(string tabName)
        {
            if (Tabs.ContainsKey(tabName)) throw new Exceptions.ArgumentException("A tab named " + tabName + " already exists.");
            Tabs[tabName] = new List<RibbonPanel>();
            ComponentManager.Ribbon.Tabs.Add(new RibbonTab { Id = tabName, Name = tabName, Title = tabName });
        }

        public RibbonPanel CreateRibbonPanel(string tabName, string panelName)
        {
            if (!Tabs.TryGetValue(tabName, out List<RibbonPanel> panels)) throw new Exceptions.ArgumentException("There is no tab named " + tabName + ".");
            var panel = new RibbonPanel(panelName);
            panels.Add(panel);
            return panel;
        }

        /// <summary>The pane with this id; the host makes it on first request.</summary>
        public DockablePane GetDockablePane(DockablePaneId id) =>
            panes.TryGetValue(id, out DockablePane pane) ? pane : panes[id] = new DockablePane();
    }

    public class DockablePaneId : IEquatable<DockablePaneId>
    {
        public DockablePaneId(Guid value) { Guid = value; }

        public Guid Guid { get; }
        public bool Equals(DockablePaneId other) => other is not null && other.Guid == Guid;
        public override bool Equals(object obj) => Equals(obj as DockablePaneId);
        public override int GetHashCode() => Guid.GetHashCode();
    }

    public class DockablePane
    {
        internal bool Shown { get; private set; } = true;

        public void Hide() => Shown = false;
        public void Show() => Shown = true;
    }

    public class RibbonPanel
    {
        private readonly List<RibbonItem> items = new List<RibbonItem>();

        internal RibbonPanel(string name) { Name = name; Title = name; }

        public string Name { get; }
        public string Title { get; set; }

        public RibbonItem AddItem(RibbonItemData itemData)
        {
            if (items.Any(i => i.Name == itemData.Name)) throw new Exceptions.ArgumentException("An item named " + itemData.Name + " already exists in the panel.");
            RibbonItem item = itemData.Create();
            items.Add(item);
            return item;
        }

        public IList<RibbonItem> GetItems() => items.ToList();
    }

    public abstract class RibbonItemData
    {
        protected RibbonItemData(string name) { Name = name; }

        public string Name { get; }
        internal abstract RibbonItem Create();
    }

    /// <summary>A button that runs the command class <c>className</c> of the assembly at <c>assemblyName</c>.</summary>
    public class PushButtonData : RibbonItemData
    {
        public PushButtonData(string name, string text, string assemblyName, string className) : base(name)
        {
            Text = text;
            AssemblyName = assemblyName;
            ClassName = className;
        }

        public string Text { get; }
        public string AssemblyName { get; }
        public string ClassName { get; }

        internal override RibbonItem Create() => new PushButton(Name, AssemblyName, ClassName) { ItemText = Text };
    }

    public abstract partial class RibbonItem
    {
        protected RibbonItem(string name) { Name = name; }

        public string Name { get; }
        public string ItemText { get; set; }
        public string ToolTip { get; set; }
        public string LongDescription { get; set; }
    }

    public abstract class RibbonButton : RibbonItem
    {
        protected RibbonButton(string name) : base(name) { }
    }

    public partial class PushButton : RibbonButton
    {
        internal PushButton(string name, string assemblyName, string className) : base(name)
        {
            AssemblyName = assemblyName;
            ClassName = className;
        }

        public string AssemblyName { get; }
        public string ClassName { get; }
    }

    public class ToggleButton : PushButton
    {
        internal ToggleButton(string name, string assemblyName, string className) : base(name, assemblyName, className) { }
    }

    /// <summary>A button that drops down a list of push buttons.</summary>
    public partial class PulldownButton : RibbonButton
    {
        internal readonly List<PushButton> items = new List<PushButton>();

        internal PulldownButton(string name) : base(name) { }

        public IList<PushButton> GetItems() => items.ToList();
    }

    /// <summary>A group of toggle buttons of which one is on.</summary>
    public class RadioButtonGroup : RibbonItem
    {
        internal readonly List<ToggleButton> items = new List<ToggleButton>();

        internal RadioButtonGroup(string name) : base(name) { }

        public IList<ToggleButton> GetItems() => items.ToList();
    }
}

namespace UIFramework
{
    /// <summary>Revit's ribbon control: the Autodesk.Windows ribbon its tabs live on.</summary>
    public class RevitRibbonControl
    {
        public static RibbonControl RibbonControl => ComponentManager.Ribbon;
    }
}
