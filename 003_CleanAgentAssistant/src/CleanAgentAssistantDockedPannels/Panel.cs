/*
 * Maps a panel id to a WPF page and shows that page in the docked window's main frame. Only
 * Panel_Default creates a page; any other id is logged as fatal and throws before the pane or
 * frame is touched. When Revit command data is present, the dockable pane is hidden and shown
 * again before the frame navigates.
 */
using BelsaVia;

namespace CleanAgentAssistantDockedPannels
{
    using System;
    using System.Windows.Controls;

    public static class panel
    {
        public enum panelId
        {
            Panel_Default,
            Panel_Supply,
            Panel_Project,
            Panel_Info_Sprinkler,
            Panel_Info_Pipe,
            Panel_Info_Component,
            Panel_Info_Flex_Pipe,
            Panel_Info_Pipe_Fitting,
        }

        // go to a dockpanel page on CAA
        public static void goToPage(panelId pId, object element = null)
        {
            Page pg = null;

            if (pId == panelId.Panel_Default) pg = new Panel_Default();

            else
            {
                log.fatal(log.eApp.configData, "Unknow pageid:" + pId.ToString(), true);
                throw new Exception("Unknow page" + pId.ToString());
            }

            // refresh dockable pane
            if (DalsaVia.appInfo.rt.commandData != null)
            {
                Autodesk.Revit.UI.DockablePane wPane = DalsaVia.appInfo.rt.commandData.Application.GetDockablePane(DalsaVia.appInfo.dockablePaneIdCAA);
                // Hiding first and then calling Show leaves the pane visible even if the user had
                // closed it.
                wPane.Hide(); wPane.Show();
            }

            // populate docked windows
            DalsaVia.appInfo.dockedWindow._mainFrame.Navigate(pg);
        }
    }
}
