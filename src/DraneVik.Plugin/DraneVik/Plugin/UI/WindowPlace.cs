/*
 * Shows a window modally in AutoCAD, centred on AutoCAD's main window.
 */
using System.Windows;

namespace DraneVik.Plugin.UI;

public static class WindowPlace
{
    /// <summary>Shows the window modally, centred on its owner; returns its DialogResult.</summary>
    public static bool? ShowModalCentered(Window window)
    {
        window.WindowStartupLocation = WindowStartupLocation.CenterOwner;
        return Autodesk.AutoCAD.ApplicationServices.Core.Application.ShowModalWindow(window);
    }
}
