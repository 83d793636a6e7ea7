/*
 * Static, process-wide state shared across the add-in, including two run-mode flags.
 */
using Autodesk.Revit.UI;
using System.Windows;
using GalbeNo;

namespace DalsaVia
{
    public static class appInfo
    {
        internal static ZenvizoDockableDialog dockedWindow;
        internal static DockablePaneId dockablePaneId;

        internal static Zenvizo.vDesign thisApp = null;
        //external application info
        public static RevitCmdNameSpace.RevitInfo rt = new RevitCmdNameSpace.RevitInfo();

        public static Window informationWindow = null;
        //are we running in REVIT or as desktop.
        public static bool isDesktop = false;
        /// <summary>
        /// Computed once at type initialization, while isDesktop is still false, so isRevit starts
        /// true and does not follow later changes to isDesktop.
        /// </summary>
        public static bool isRevit = !isDesktop;
    }
}
