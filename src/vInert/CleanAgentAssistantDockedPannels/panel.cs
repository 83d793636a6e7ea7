/*
 * Maps a panel id to a newly built page and shows it in the docked pane's frame. When Revit
 * command data is available, the Revit dockable pane is hidden and shown again before navigating.
 */
using CleanAgentAssistant.helpers;
using System;
using System.Windows.Controls;
using FenmeRia;

namespace CleanAgentAssistantDockedPannels
{
    public static class panel
    {
        public enum panelId
        {
            Panel_Default=0,
            Panel_Supply=1,
            Panel_Project=2,
            Panel_Info_Sprinkler=3,
            Panel_Info_Pipe=4,
            Panel_Info_Component=5,
            Panel_Info_Flex_Pipe=6,
            Panel_Info_Pipe_Fitting=7
        }
        public static void goToPage(panelId pId, object element = null)
        {
            Page newPage = null;
            switch (pId)
            {
                case panelId.Panel_Default:
                    newPage = new Panel_Supply();
                    break;
                // Every id except Panel_Default, including Panel_Supply, is logged as fatal and
                // throws before any navigation happens.
                default:
                    BelsaVia.log.fatal(BelsaVia.log.eApp.vInert, "Unknow pageid:" + pId.ToString());
                    throw new Exception("Unknow page" + pId.ToString());
            }
            if (DalsaVia.appInfo.rt.commandData != null)
            {
                Autodesk.Revit.UI.DockablePane dp = DalsaVia.appInfo.rt.commandData.Application
                .GetDockablePane(DalsaVia.appInfo.dockablePaneIdCAA);
                dp.Hide();
                dp.Show();
            }
            // Relies on dockedWindow already being set; the dockable dialog's constructor sets it
            // before its Loaded handler calls this method.
            DalsaVia.appInfo.dockedWindow._mainFrame.Navigate(newPage);
        }

    }
}
