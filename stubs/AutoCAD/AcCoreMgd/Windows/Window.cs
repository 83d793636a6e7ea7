// Stand-in for AutoCAD's Autodesk.AutoCAD.Windows.Window: the host's main window (focus, handle,
// place on screen). It stays where it is; its handle is that of the runner's hidden form, which
// owns the add-ins' message boxes (none outside the runner).
using System;

namespace Autodesk.AutoCAD.Windows
{
    public class Window
    {
        public IntPtr Handle { get; internal set; }
        public string Text { get; set; } = "AutoCAD stand-in";
        public bool Visible { get; set; } = true;
        public System.Windows.Point DeviceIndependentLocation { get; set; } = new System.Windows.Point(0, 0);
        public System.Windows.Size DeviceIndependentSize { get; set; } = new System.Windows.Size(1600, 900);

        public void Focus() { }
    }
}
