/*
 * Switches the docked panel to another page. goToPage builds a fresh Page for the requested id and
 * forwards obj only to the stocklist page. When Revit command data is available it refreshes the
 * dockable pane, then it navigates the docked window's main frame to the new page.
 */
using System;
using System.Windows;
using System.Windows.Controls;

namespace vListDockedPannels
{
    public static class panel
    {
        public enum panelId
        {
            Panel_Default,
            Panel_StockListLine_Start,
            Panel_StockListSystem_Start,
            Panel_Stocklist,
            Panel_Hanger,
           
        }



        public static void goToPage(panelId pId, object obj = null)
        {
            Page page;
            switch (pId)
            {
                case panelId.Panel_Default: page = new Panel_Default(); break;
                case panelId.Panel_StockListLine_Start: page = new Panel_StocklistStart("Line"); break;
                case panelId.Panel_StockListSystem_Start: page = new Panel_StocklistStart("System"); break;
                case panelId.Panel_Stocklist: page = new Panel_Stocklist(obj); break;
                case panelId.Panel_Hanger: page = new Panel_Hanger(); break;
                // Reached only for values outside the declared members, such as an integer cast to
                // panelId; it logs a fatal entry before throwing.
                default:
                    BelsaVia.log.fatal(BelsaVia.log.eApp.vList, "Unknow pageid:" + pId, true);
                    throw new Exception("Unknow page" + pId);
            }
            if (DalsaVia.appInfo.rt.commandData != null)
            {
                var docPanel = DalsaVia.appInfo.rt.commandData.Application.GetDockablePane(DalsaVia.appInfo.dockablePaneId);
                docPanel.Hide(); // So that the window resize itself
                docPanel.Show();
            }
            // Navigation happens even when commandData is null, just without the pane refresh.
            DalsaVia.appInfo.dockedWindow._mainFrame.Navigate(page);
        }
    }
}
