// Stand-in for AutoCAD's Autodesk.AutoCAD.Windows.Window: the host's main window (focus, handle,
// place on screen). The stand-in has no screen, so it has no handle and stays where it is.
using System;

namespace Autodesk.AutoCAD.Windows
{
    public class Window
    {
        public IntPtr Handle => IntPtr.Zero;
        public string Text { get; set; } = "AutoCAD stand-in";
        public bool Visible { get; set; } = true;
        public System.Windows.Point DeviceIndependentLocation { get; set; } = new System.Windows.Point(0, 0);
        public System.Windows.Size DeviceIndependentSize { get; set; } = new System.Windows.Size(1600, 900);

        public void Focus() { }
    }
}
