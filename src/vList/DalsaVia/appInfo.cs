/*
 * Holds static state shared across the add-in: the docked pane and its id, the wizard, the open
 * tool windows, the Revit session info in rt, and the main window. Other classes read and set
 * these fields directly.
 */
using System.Windows;
using System.Windows.Controls;
using Autodesk.Revit.UI;
using vListDockedPannels;
using vListWizard;

namespace DalsaVia
{
    public static class appInfo
    {
        internal static VikingDockableDialog dockedWindow;
        internal static DockablePaneId dockablePaneId;
        internal static vWizard wizardWindow;

        public static string prjOpenFileName { get; internal set; }

        public static Window cynotorCatalogWebWindow { get; internal set; }
        internal static vList.RevitTools thisApp = null;
        public static RevitCmdNameSpace.RevitInfo rt = new RevitCmdNameSpace.RevitInfo();
        public static Window mgrWindow = null;
        public static Window informationWindow = null;
        public static Window componentManagerWindow { get; set; } = null;
        public static Window mapManagerWindow { get; set; } = null;
        public static Window locationManagerWindow { get; set; } = null;
        public static Window programConfigurationWindow = null;
        public static bool isDesktop = false;
        /// <summary>
        /// Set once when the class initializes, from isDesktop's initial false, so it starts true.
        /// A later change to isDesktop does not update it.
        /// </summary>
        public static bool isRevit = !isDesktop;

        public static vList.MainWindow CAAMainWindow = null;
    }
}
