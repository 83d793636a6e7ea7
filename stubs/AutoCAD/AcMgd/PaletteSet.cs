// Stand-in for AutoCAD's Autodesk.AutoCAD.Windows.PaletteSet: a dockable set of palettes. Each set
// made is recorded (PaletteSet.Made) with its palettes, so a host stand-in can list them.
using System;
using System.Collections.Generic;

namespace Autodesk.AutoCAD.Windows
{
    [Flags]
    public enum DockSides { None = 0, Left = 0x1000, Right = 0x2000, Top = 0x4000, Bottom = 0x8000 }

    [Flags]
    public enum PaletteSetStyles
    {
        NameEditable = 1, ShowPropertiesMenu = 2, ShowAutoHideButton = 4, ShowCloseButton = 8, Snappable = 16,
        ShowTabForSingle = 64, UsePaletteNameAsTitleForSingle = 128, NoTitleBar = 32768
    }

    public class Palette
    {
        internal Palette(string name, object content) { Name = name; Content = content; }

        public string Name { get; set; }
        internal object Content { get; }
    }

    public class PaletteSet
    {
        internal static readonly List<PaletteSet> Made = new List<PaletteSet>();
        private readonly List<Palette> _palettes = new List<Palette>();

        public PaletteSet(string name) : this(name, name, Guid.Empty) { }
        public PaletteSet(string name, Guid toolId) : this(name, name, toolId) { }

        public PaletteSet(string name, string cmd, Guid toolId)
        {
            Name = name;
            Command = cmd;
            ToolId = toolId;
            Made.Add(this);
        }

        public string Name { get; set; }
        internal string Command { get; }
        public Guid ToolId { get; }
        public PaletteSetStyles Style { get; set; }
        public DockSides DockEnabled { get; set; } = DockSides.Left | DockSides.Right | DockSides.Top | DockSides.Bottom;
        public DockSides Dock { get; set; }
        public System.Drawing.Size Size { get; set; } = new System.Drawing.Size(300, 600);
        public System.Drawing.Size MinimumSize { get; set; }
        public System.Drawing.Point Location { get; set; }
        public bool KeepFocus { get; set; }
        public bool Visible { get; set; }
        public int Count => _palettes.Count;
        public Palette this[int index] => _palettes[index];
        internal IReadOnlyList<Palette> Palettes => _palettes;

        public event EventHandler<PaletteSetStateEventArgs> StateChanged;

        public Palette AddVisual(string name, System.Windows.Media.Visual control) => AddVisual(name, control, true);

        public Palette AddVisual(string name, System.Windows.Media.Visual control, bool bResizeContentToPaletteSize)
        {
            var p = new Palette(name, control);
            _palettes.Add(p);
            return p;
        }

        public Palette Add(string name, System.Windows.Forms.Control control)
        {
            var p = new Palette(name, control);
            _palettes.Add(p);
            return p;
        }

        public void Activate(int index) { }

        internal void RaiseState(StateEventIndex state) => StateChanged?.Invoke(this, new PaletteSetStateEventArgs(state));
    }

    public enum StateEventIndex { Hide, Show, ThemeChange }

    public class PaletteSetStateEventArgs : EventArgs
    {
        internal PaletteSetStateEventArgs(StateEventIndex state) { NewState = state; }

        public StateEventIndex NewState { get; }
    }
}
