// Stand-in for AutoCAD's status bar tray: tray items with an icon, a tooltip and a bubble message.
// The stand-in has no screen; a bubble is written to the command line.
using System;
using System.Collections.ObjectModel;
using Autodesk.AutoCAD.ApplicationServices;

namespace Autodesk.AutoCAD.Windows
{
    public enum IconType { None, Info, Warning, Critical }
    public enum TrayItemBubbleWindowCloseReason { FailedToCreate, NoIcons, NoNotifications, ClosedByUser, HyperlinkClicked, TimedOut, DocumentDeactivated }

    public class StatusBar
    {
        public TrayItemCollection TrayItems { get; } = new TrayItemCollection();

        public void Update() { }
    }

    public class TrayItemCollection : Collection<TrayItem>
    {
    }

    public delegate void StatusBarMouseDownEventHandler(object sender, StatusBarMouseDownEventArgs e);

    public class StatusBarMouseDownEventArgs : EventArgs
    {
        public System.Windows.Forms.MouseButtons Button { get; } = System.Windows.Forms.MouseButtons.Left;
        public bool DoubleClick => false;
        public int X => 0;
        public int Y => 0;
    }

    public class TrayItem
    {
        public System.Drawing.Icon Icon { get; set; }
        public string ToolTipText { get; set; } = "";
        public bool Visible { get; set; } = true;

        public event StatusBarMouseDownEventHandler MouseDown;

        internal void Click() => MouseDown?.Invoke(this, new StatusBarMouseDownEventArgs());

        public void ShowBubbleWindow(TrayItemBubbleWindow bubble) =>
            CommandLine.Write("\n[tray] " + bubble.Title + ": " + bubble.Text + (bubble.HyperText.Length > 0 ? " (" + bubble.HyperText + ")" : "") + "\n");
    }

    public delegate void TrayItemBubbleWindowClosedEventHandler(object sender, TrayItemBubbleWindowClosedEventArgs e);

    public class TrayItemBubbleWindowClosedEventArgs : EventArgs
    {
        internal TrayItemBubbleWindowClosedEventArgs(TrayItemBubbleWindowCloseReason reason) { CloseReason = reason; }

        public TrayItemBubbleWindowCloseReason CloseReason { get; }
    }

    public class TrayItemBubbleWindow
    {
        public string Title { get; set; } = "";
        public string Text { get; set; } = "";
        public string HyperText { get; set; } = "";
        public string HyperLink { get; set; } = "";
        public IconType IconType { get; set; }

        public event TrayItemBubbleWindowClosedEventHandler Closed;

        internal void Close(TrayItemBubbleWindowCloseReason reason) => Closed?.Invoke(this, new TrayItemBubbleWindowClosedEventArgs(reason));
    }
}
