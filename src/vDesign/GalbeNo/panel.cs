/*
 * Swaps the content of the add-in's docked side panel. goToPage builds the WPF page for the given
 * panelId. When command data is available, it hides and re-shows the dockable pane, then navigates
 * the docked window's frame to the new page.
 */
using Newtonsoft.Json;
using System;
using Autodesk.Revit.UI;
using ZenbeRel;
using BelsaVia;

namespace GalbeNo {
    public static class panel {
        public enum panelId {
            Panel_Hanger,
        }

        static public void goToPage(panelId pId, object? obj = null) {
            //changing pages work, but we needed to refresh the side panel
            //source https://forums.autodesk.com/t5/revit-api-forum/visibility-issue-with-dockedpanel/td-p/12016961
            System.Windows.Controls.Page page;
            if (pId == panelId.Panel_Hanger) {
                page = new Panel_Hanger();
            } else {
                // An id with no page branch is logged as fatal and then thrown, so the frame is
                // not navigated.
                log.fatal(log.eApp.Revit, "Unknown panelId: " + pId.ToString(), true);
                throw new System.Exception("Unknown page: " + pId.ToString());
            }

            if (DalsaVia.appInfo.rt.commandData != null) {
                DockablePane myDockablePane = DalsaVia.appInfo.rt.commandData.Application.GetDockablePane(DalsaVia.appInfo.dockablePaneId);
                myDockablePane.Hide();
                myDockablePane.Show();
            }

            DalsaVia.appInfo.dockedWindow._mainFrame.Navigate(page);
        }
    }
}
