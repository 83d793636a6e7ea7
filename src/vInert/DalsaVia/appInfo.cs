/*
 * Static references that the host application shares: the Revit info, the dockable pane and the
 * main, wizard, manager and information windows.
 */
namespace DalsaVia
{
    using CleanAgentAssistant;
    using CleanAgentAssistantDockedPannels;
    using System.Windows.Controls;
    using vInert;
    using Window = System.Windows.Window;

    public static class appInfo
    {
         internal static RevitTools thisApp = null;
        internal static VikingDockableDialog dockedWindow;
        public static RevitCmdNameSpace.RevitInfo rt=new RevitCmdNameSpace.RevitInfo();
        public static string prjOpenFileName { get; internal set; } 
        public static Window mgrWindow = null;
        public static Window informationWindow = null;
        public static bool isDesktop = false;
        /// <summary>
        /// isRevit is set once, when the type is initialised, from isDesktop's initial false, so
        /// later changes to isDesktop leave it true.
        /// </summary>
        public static bool isRevit = !isDesktop;
        internal static Autodesk.Revit.UI.DockablePaneId dockablePaneIdCAA;
        public static MainWindow CAAMainWindow = null;
        public static xWizard.xWizardFrame CAAWizardWindow = null;



    }
}
