/*
 * Holds process-wide static state shared by the add-in: the open project file name, the tool and
 * window instances, the host-mode flags and the dockable pane handle.
 */
using Autodesk.Revit.UI;

using System.Data.SQLite;
using System.Windows.Controls;
using vCalcPanels;

namespace DalsaVia
{
    static public class appInfo
    {
        static public string prjOpenFileName { get; internal set; }
        static internal vCalc.RevitTools thisApp = null;
        static public RevitCmdNameSpace.RevitInfo rt = new RevitCmdNameSpace.RevitInfo();
        static public vCalc.MainWindow mainWindow = null;
        static public System.Windows.Window mgrWindow = null;
        static public vCalc.vWizard wizardWindow = null;
        static public System.Windows.Window informationWindow = null;
        public static bool isDesktop = false;
        /// <summary>
        /// Computed once during static initialization from isDesktop's initial false value, so
        /// assigning isDesktop later does not change isRevit.
        /// </summary>
        public static bool isRevit = !isDesktop;
        static internal VikingDockableDialog dockedWindow;
        static internal DockablePaneId dockablePaneId;

    }

}
