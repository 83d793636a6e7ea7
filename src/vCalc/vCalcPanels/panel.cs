/*
 * Central navigation for the docked pane. goToPage builds a new page for the requested panelId,
 * passing the selected element to the info pages, and shows the invoking application's dockable
 * pane when command data is available. It then navigates the docked window's main frame to that
 * page. Any failure, such as an unknown id or a page constructor rejecting the element, is caught
 * and logged as a warning instead of propagating.
 */
using System.Windows;
using System.Windows.Controls;
using BelsaVia;
using vCalcData;
using static vCalcPanels.panel;

namespace vCalcPanels
{
    public static class panel
    {
        public enum panelId
        {
            /// <summary>
            /// Values start at 0 and count up in declaration order, so Panel_Info_Pipe_Fitting is
            /// 7.
            /// </summary>
            Panel_Default = 0,
            Panel_Supply,
            Panel_Project,
            Panel_Info_Sprinkler,
            Panel_Info_Pipe,
            Panel_Info_Component,
            Panel_Info_Flex_Pipe,
            Panel_Info_Pipe_Fitting,
        }
        /// <summary>
        /// element is only used by the info pages. A fresh page is built on every call, so nothing
        /// is reused between navigations.
        /// </summary>
        public static void goToPage(panelId pId, object element = null)
        {
            Page p = null;

            try
            {
                switch (pId)
                {
                    case panelId.Panel_Default:
                        {
                            p = new Panel_Default();
                            break;
                        }
                    case panelId.Panel_Project:
                        {
                            p = new vCalc.tabs.tab01_Project();
                            break;
                        }
                    case panelId.Panel_Supply:
                        {
                            p = new vCalc.tabs.tab03_SourceAndResults();
                            break;
                        }
                    case panelId.Panel_Info_Sprinkler:
                        {
                            p = new Panel_Info_Sprinkler(element);
                            break;
                        }
                    case panelId.Panel_Info_Pipe:
                        {
                            p = new Panel_Info_Pipe(element);
                            break;
                        }
                    case panelId.Panel_Info_Component:
                        {
                            p = new Panel_Info_Component(element);
                            break;
                        }
                    case panelId.Panel_Info_Flex_Pipe:
                        {
                            p = new Panel_Info_Flex_Pipe(element);
                            break;
                        }
                    case panelId.Panel_Info_Pipe_Fitting:
                        {
                            p = new Panel_Info_Pipe_Fitting(element);
                            break;
                        }
                    default:
                        {
                            // The exception thrown here is caught by the handler below, so an
                            // unknown id gets a fatal log entry, then a warning, and no
                            // navigation.
                            BelsaVia.log.fatal(BelsaVia.log.eApp.panel, "Unknow pageid:" + pId.ToString(), true);
                            throw new System.Exception("Unknow page" + pId.ToString());
                        }
                }
                // Without command data the pane is not shown, but navigation still happens.
                if (DalsaVia.appInfo.rt.commandData != null)  //show the docked pane of the invoking app
                {
                    DalsaVia.appInfo.rt.commandData.Application.GetDockablePane(DalsaVia.appInfo.dockablePaneId).Show();
                }
                DalsaVia.appInfo.dockedWindow._mainFrame.Navigate(p);
            }
            catch (System.Exception ex)
            {
                BelsaVia.log.warn(BelsaVia.log.eApp.panel, "panel gotoPage error:" + ex.ToString());
            }
        }
    }
}
