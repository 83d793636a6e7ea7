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

        internal UIControlledApplication() { }

        /// <summary>The panels created, per tab, in order.</summary>
        internal Dictionary<string, List<RibbonPanel>> Tabs { get; } = new Dictionary<string, List<RibbonPanel>>();

        public void CreateRibbonTab(string tabName)
        {
            if (Tabs.ContainsKey(tabName)) throw new Exceptions.ArgumentException("A tab named " + tabName + " already exists.");
            Tabs[tabName] = new List<RibbonPanel>();
            ComponentManager.Ribbon.Tabs.Add(new RibbonTab { Id = tabName, Name = tabName, Title = tabName });
        }

        public ApplicationServices.ControlledApplication ControlledApplication { get; } = new ApplicationServices.ControlledApplication();

        public event EventHandler<Events.ViewActivatedEventArgs> ViewActivated;

        /// <summary>The host activates a view of a document: the add-in's handlers run.</summary>
        internal void ActivateView(UIApplication sender, DB.View previous, DB.View view) =>
            ViewActivated?.Invoke(sender, new Events.ViewActivatedEventArgs(previous, view));

        public List<RibbonPanel> GetRibbonPanels(string tabName) =>
            Tabs.TryGetValue(tabName, out List<RibbonPanel> panels) ? panels.ToList() : throw new Exceptions.ArgumentException("There is no tab named " + tabName + ".");

        /// <summary>Registers a pane; the host asks the provider for its content and state at once.</summary>
        public void RegisterDockablePane(DockablePaneId id, string title, IDockablePaneProvider provider)
        {
            if (panes.ContainsKey(id)) throw new Exceptions.ArgumentException("A pane with this id is already registered.");
            var data = new DockablePaneProviderData();
            provider.SetupDockablePane(data);
            panes[id] = new DockablePane { Title = title, Content = data.FrameworkElement };
        }

        internal IReadOnlyDictionary<DockablePaneId, DockablePane> Panes => panes;

        public RibbonPanel CreateRibbonPanel(string tabName, string panelName)
        {
            if (!Tabs.TryGetValue(tabName, out List<RibbonPanel> panels)) throw new Exceptions.ArgumentException("There is no tab named " + tabName + ".");
            var panel = new RibbonPanel(panelName);
            panels.Add(panel);
            // As in Revit, the panel and its items also stand on the Autodesk.Windows ribbon.
            panel.source = new RibbonPanelSource { Id = panelName, Name = panelName, Title = panelName };
            panel.tabName = tabName;
            ComponentManager.Ribbon.Tabs.Last(t => t.Id == tabName).Panels.Add(new Autodesk.Windows.RibbonPanel { Source = panel.source });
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
        internal string Title { get; set; }
        internal System.Windows.FrameworkElement Content { get; set; }

        public void Hide() => Shown = false;
        public void Show() => Shown = true;
        public bool IsShown() => Shown;
    }

    public class RibbonPanel
    {
        private readonly List<RibbonItem> items = new List<RibbonItem>();

        internal RibbonPanelSource source;
        internal string tabName;
        private string title;

        internal RibbonPanel(string name) { Name = name; Title = name; }

        public string Name { get; }
        public string Title { get => title; set { title = value; if (source != null) source.Title = value; } }
        public bool Visible { get; set; } = true;

        public RibbonItem AddItem(RibbonItemData itemData)
        {
            if (items.Any(i => i.Name == itemData.Name)) throw new Exceptions.ArgumentException("An item named " + itemData.Name + " already exists in the panel.");
            RibbonItem item = itemData.Create();
            items.Add(item);
            source?.Items.Add(Mirror(item));
            return item;
        }

        /// <summary>Two or three small buttons stacked in one column.</summary>
        public IList<RibbonItem> AddStackedItems(RibbonItemData item1, RibbonItemData item2, RibbonItemData item3 = null)
        {
            var added = new List<RibbonItem>();
            var row = new RibbonRowPanel();
            foreach (RibbonItemData data in new[] { item1, item2, item3 }.Where(d => d != null))
            {
                if (items.Concat(added).Any(i => i.Name == data.Name)) throw new Exceptions.ArgumentException("An item named " + data.Name + " already exists in the panel.");
                RibbonItem item = data.Create();
                added.Add(item);
                row.Items.Add(Mirror(item));
            }
            items.AddRange(added);
            source?.Items.Add(row);
            return added;
        }

        /// <summary>The Autodesk.Windows button that Revit makes for an item, with Revit's id for it.</summary>
        private Autodesk.Windows.RibbonItem Mirror(RibbonItem item) => new Autodesk.Windows.RibbonButton
        {
            Id = "CustomCtrl_%CustomCtrl_%" + tabName + "%" + Name + "%" + item.Name,
            Name = item.Name,
            Text = item.ItemText,
        };

        public IList<RibbonItem> GetItems() => items.ToList();
    }

    public abstract class RibbonItemData
    {
        protected RibbonItemData(string name) { Name = name; }

        public string Name { get; }
        public string ToolTip { get; set; }
        public string LongDescription { get; set; }
        public System.Windows.Media.ImageSource Image { get; set; }
        public System.Windows.Media.ImageSource LargeImage { get; set; }
        internal ContextualHelp Help { get; private set; }
        internal abstract RibbonItem Create();

        public void SetContextualHelp(ContextualHelp contextualHelp) => Help = contextualHelp;

        /// <summary>The item made from this data carries its tooltip, images and help.</summary>
        internal T Fill<T>(T item) where T : RibbonItem
        {
            item.ToolTip = ToolTip;
            item.LongDescription = LongDescription;
            item.Image = Image;
            item.LargeImage = LargeImage;
            if (Help != null) item.SetContextualHelp(Help);
            return item;
        }
    }

    /// <summary>A button that drops down a list of push buttons.</summary>
    public class PulldownButtonData : RibbonItemData
    {
        public PulldownButtonData(string name, string text) : base(name) { Text = text; }

        public string Text { get; }

        internal override RibbonItem Create() => Fill(new PulldownButton(Name) { ItemText = Text });
    }

    public enum ContextualHelpType { None, Url, ContextId, ChmFile }

    public class ContextualHelp
    {
        public ContextualHelp(ContextualHelpType helpType, string helpPath)
        {
            HelpType = helpType;
            HelpPath = helpPath;
        }

        public ContextualHelpType HelpType { get; }
        public string HelpPath { get; }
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

        internal override RibbonItem Create() => Fill(new PushButton(Name, AssemblyName, ClassName) { ItemText = Text });
    }

    public abstract partial class RibbonItem
    {
        protected RibbonItem(string name) { Name = name; }

        public string Name { get; }
        public string ItemText { get; set; }
        public string ToolTip { get; set; }
        public string LongDescription { get; set; }
        public bool Visible { get; set; } = true;
        public bool Enabled { get; set; } = true;
        public System.Windows.Media.ImageSource Image { get; set; }
        public System.Windows.Media.ImageSource LargeImage { get; set; }
        internal ContextualHelp Help { get; private set; }

        public void SetContextualHelp(ContextualHelp contextualHelp) => Help = contextualHelp;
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

        public PushButton AddPushButton(PushButtonData buttonData)
        {
            if (items.Any(i => i.Name == buttonData.Name)) throw new Exceptions.ArgumentException("An item named " + buttonData.Name + " already exists in the pulldown.");
            var button = (PushButton)buttonData.Create();
            items.Add(button);
            return button;
        }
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
