/*
 * Manages the main window's tab headers: localized titles, per-tab warning or error icons with
 * tooltips, which tabs are visible, and whether tabs can be switched. It listens to four static
 * events on the design data: calculation state, agent change, pipe validation and zone change. In
 * response it toggles the tab control, sets or clears a tab marker, or recomputes tab visibility.
 * showCalculationErrors walks the calculation error table, maps each error to a tab from its
 * context bits and accumulates the messages in that tab's tooltip. Routines that touch the window
 * return early when appInfo.CAAMainWindow is null, though both message methods still send their
 * message first.
 */
using System;
using System.Windows.Controls;
using System.Windows.Media;
using Wpf=System.Windows;

using ZenbeRel;

namespace CleanAgentAssistant.helpers
{
    static public class tabManager
    {
        static public void localize()
        {
            MainWindow m = DalsaVia.appInfo.CAAMainWindow;

            if (m == null) return;

            // Every tab icon starts empty; showTabMessage fills icons in later.
            m.txtTabProj          .Text = res.Str("Project"); m.imgTabProj.Source          = null;
            m.txtTabRoom          .Text = res.Str("Room Volume"); m.imgTabRoom.Source          = null;
            m.txtTabCylinders     .Text = res.Str("Containers"); m.imgTabCylinders.Source     = null;
            m.txtTabPipe          .Text = res.Str("Pipe Network"); m.imgTabPipe.Source          = null;
            m.txtTabNozzle        .Text = res.Str("Nozzles"); m.imgTabNozzle.Source        = null;
            m.txtTabVent          .Text = res.Str("Venting"); m.imgTabVent.Source          = null;
            m.txtTabZone          .Text = res.Str("Zone"); m.imgTabZone.Source          = null;

            m.txtResidualOxygen   .Text = res.Str("Residual Oxygen");
        }

        static public void eventsOn()
        {
            // Unsubscribing first makes repeated calls harmless: removing a handler that is not
            // attached does nothing, so each handler ends up attached exactly once.
            eventsOff();

            xDesignManagerData.velriRix.calculationStateChangedEvent += velriRix_calculationStateChangedEvent;
            xDesignManagerData.Configuration.agentChangedEvent          += SystemConfig_agentChangedEvent;

            xDesignManagerData.pipeValidate.pipeValidationEvent          += PipeValidate_pipeValidationEvent;
            DesignManagerData.SelneRix.zoneChangedEvent += SelneRix_zoneChangedEvent;
        }

        static void eventsOff()
        {
            xDesignManagerData.velriRix.calculationStateChangedEvent -= velriRix_calculationStateChangedEvent;
            xDesignManagerData.Configuration.agentChangedEvent          -= SystemConfig_agentChangedEvent;

            xDesignManagerData.pipeValidate.pipeValidationEvent            -= PipeValidate_pipeValidationEvent;
            DesignManagerData.SelneRix.zoneChangedEvent   -= SelneRix_zoneChangedEvent;
        }

        static void velriRix_calculationStateChangedEvent()
        {
            if (DalsaVia.appInfo.CAAMainWindow == null) return;

            // Tabs are locked while a calculation is running and unlocked for every other state.
            DalsaVia.appInfo.CAAMainWindow.mainTabControl.IsEnabled =
                !(Calculations.designManager.calcState == Calculations.eCalcStatus.running);
        }

        /// <summary>
        /// clearAllTabs marks a clear with no new message. The other values are also cast to int
        /// and sent as the message level.
        /// </summary>
        public enum eTabErrorLevel { clearAllTabs = -1, none = 0, warning = 1, fatal = 2 }

        static void PipeValidate_pipeValidationEvent(TabItem tabItem, eTabErrorLevel level = eTabErrorLevel.clearAllTabs, string message = null)
        {
            if (tabItem == null) return;

            // The old marker is always cleared first. With the default clearAllTabs level the
            // method stops here, so only this one tab is cleared.
            clearTabMessage(tabItem);

            if (level == eTabErrorLevel.clearAllTabs) return;

            showTabMessage(tabItem, level, message);
        }

        static void SelneRix_zoneChangedEvent(string action)
        {
            // -1 only reuses the visibility refresh; the handler never reads the agent value.
            SystemConfig_agentChangedEvent(-1);
        }

        static void SystemConfig_agentChangedEvent(long agent)
        {
            if (DalsaVia.appInfo.CAAMainWindow == null) return;

            // The residual-oxygen tab is shown only when systemConfig.isOXEO is true. If
            // systemConfig is null, the tab keeps its current visibility.
            if (xDesignManagerData.table.systemConfig != null)
                DalsaVia.appInfo.CAAMainWindow.tabResidualOxygen.Visibility =
                    xDesignManagerData.table.systemConfig.isOXEO ? Wpf.Visibility.Visible : Wpf.Visibility.Collapsed;

            if (xDesignManagerData.table.selneRix != null)
            {
                // The containers and zone tabs are mutually exclusive: single-zone shows
                // containers and multi-zone shows zone. If selneRix is null, both keep their
                // current visibility.
                DalsaVia.appInfo.CAAMainWindow.tabContainers.Visibility =
                    !xDesignManagerData.table.selneRix.isMultiZone ? Wpf.Visibility.Visible : Wpf.Visibility.Collapsed;
            }

            if (xDesignManagerData.table.selneRix != null)
            {
                DalsaVia.appInfo.CAAMainWindow.tabZone.Visibility =
                    xDesignManagerData.table.selneRix.isMultiZone ? Wpf.Visibility.Visible : Wpf.Visibility.Collapsed;
            }
        }

        static public void clearTabMessage()
        {
            if (DalsaVia.appInfo.CAAMainWindow == null) return;

            // Tooltips are cleared on every tab item, but icons only on the four tabs that carry
            // one.
            foreach (TabItem TI in DalsaVia.appInfo.CAAMainWindow.mainTabControl.Items)
            {
                TI.ToolTip = null;
            }

            DalsaVia.appInfo.CAAMainWindow.imgTabRoom.Source = null;
            // A width of 0 stops the empty icon from taking space in the header.
            DalsaVia.appInfo.CAAMainWindow.imgTabRoom.Width = 0;
            DalsaVia.appInfo.CAAMainWindow.imgTabPipe.Source = null;
            DalsaVia.appInfo.CAAMainWindow.imgTabPipe.Width = 0;
            DalsaVia.appInfo.CAAMainWindow.imgTabNozzle.Source = null;
            DalsaVia.appInfo.CAAMainWindow.imgTabNozzle.Width = 0;
            DalsaVia.appInfo.CAAMainWindow.imgTabProj.Source = null;
            DalsaVia.appInfo.CAAMainWindow.imgTabProj.Width = 0;
        }

        static public void clearTabMessage(TabItem tabItem)
        {
            // Sends an empty message at level 0 and clears the tooltip even when no main window
            // exists.
            BelsaVia.MessageEvent.Send("", 0);
            tabItem.ToolTip = null;

            if (DalsaVia.appInfo.CAAMainWindow == null) return;

            // Only the room, pipe, nozzle and project tabs have icons; for any other tab only the
            // tooltip is cleared.
            if (tabItem == DalsaVia.appInfo.CAAMainWindow.tabRoom)
            { DalsaVia.appInfo.CAAMainWindow.imgTabRoom.Source = null;
              DalsaVia.appInfo.CAAMainWindow.imgTabRoom.Width = 0; }
            else if (tabItem == DalsaVia.appInfo.CAAMainWindow.tabPipe)
            { DalsaVia.appInfo.CAAMainWindow.imgTabPipe.Source = null;
              DalsaVia.appInfo.CAAMainWindow.imgTabPipe.Width = 0; }
            else if (tabItem == DalsaVia.appInfo.CAAMainWindow.tabNozzle)
            { DalsaVia.appInfo.CAAMainWindow.imgTabNozzle.Source = null;
              DalsaVia.appInfo.CAAMainWindow.imgTabNozzle.Width = 0; }
            else if (tabItem == DalsaVia.appInfo.CAAMainWindow.tabProj)
            { DalsaVia.appInfo.CAAMainWindow.imgTabProj.Source = null;
              DalsaVia.appInfo.CAAMainWindow.imgTabProj.Width = 0;
            }
        }

        static public void showTabMessage(TabItem tabItem, eTabErrorLevel level, string message)
        {
            BelsaVia.MessageEvent.Send(message, (int)level);

            if (DalsaVia.appInfo.CAAMainWindow == null) return;

            ImageSource imageSource = null;

            // Only fatal and warning have icons. For none or clearAllTabs, the tooltip is still
            // set, but the method returns before any icon changes.
            if (level == eTabErrorLevel.fatal)        imageSource = res.imageSource("MX_Error");
            else if (level == eTabErrorLevel.warning) imageSource = res.imageSource("MX_Warning");

            tabItem.ToolTip = message;

            if (imageSource == null) return;

            if (tabItem == DalsaVia.appInfo.CAAMainWindow.tabRoom)
            { DalsaVia.appInfo.CAAMainWindow.imgTabRoom.Source = imageSource;
              // A width of 16 makes room for the icon that was collapsed to 0 when cleared.
              DalsaVia.appInfo.CAAMainWindow.imgTabRoom.Width = 16; }
            else if (tabItem == DalsaVia.appInfo.CAAMainWindow.tabPipe)
            { DalsaVia.appInfo.CAAMainWindow.imgTabPipe.Source = imageSource;
              DalsaVia.appInfo.CAAMainWindow.imgTabPipe.Width = 16; }
            else if (tabItem == DalsaVia.appInfo.CAAMainWindow.tabNozzle)
            { DalsaVia.appInfo.CAAMainWindow.imgTabNozzle.Source = imageSource;
              DalsaVia.appInfo.CAAMainWindow.imgTabNozzle.Width = 16; }
            else if (tabItem == DalsaVia.appInfo.CAAMainWindow.tabProj)
            { DalsaVia.appInfo.CAAMainWindow.imgTabProj.Source = imageSource;
              DalsaVia.appInfo.CAAMainWindow.imgTabProj.Width = 16;
            }
        }

        internal static void initialize()
        {
        }

        static public void showCalculationErrors()
        {
            MainWindow m = DalsaVia.appInfo.CAAMainWindow;

            if (m == null) return;

            // With no error table nothing is cleared, so markers from an earlier run stay in
            // place.
            if (xDesignManagerData.table.errorList.dt == null) return;

            // All tooltips are cleared once up front, because each row below appends to its tab's
            // current tooltip.
            clearTabMessage();

            string tabText="";

            foreach (System.Data.DataRow dr in xDesignManagerData.table.errorList.dt.Rows)
            {
                // setRow loads this row into the errorList properties that are read below.
                xDesignManagerData.table.errorList.setRow(dr);

                tabText = tabText + xDesignManagerData.table.errorList.ErrText + Environment.NewLine;

                TabItem tab = DalsaVia.appInfo.CAAMainWindow.tabProj;

                // The checks run in order and later matches override earlier ones, so the highest
                // listed bit wins. For example, ErrContext 0x0C matches 0x04 and then 0x08, so it
                // lands on the nozzle tab. With none of these bits set, the error goes to the
                // project tab.
                if ((xDesignManagerData.table.errorList.ErrContext & 0x01)!=0)    tab = m.tabRoom;
                if ((xDesignManagerData.table.errorList.ErrContext & 0x02)!=0)    tab = m.tabRoom;
                if ((xDesignManagerData.table.errorList.ErrContext & 0x04)!=0)    tab = m.tabPipe;
                if ((xDesignManagerData.table.errorList.ErrContext & 0x08)!=0)    tab = m.tabNozzle;
                if ((xDesignManagerData.table.errorList.ErrContext & 0x10)!=0)    tab = m.tabNozzle;
                if ((xDesignManagerData.table.errorList.ErrContext & 0x20)!=0)    tab = m.tabProj;

                // Appends to whatever earlier rows put on this tab, so its tooltip and the sent
                // message grow by one line per error.
                string mess = tab.ToolTip?.ToString() + xDesignManagerData.table.errorList.ErrText + Environment.NewLine;

                eTabErrorLevel level = eTabErrorLevel.none;

                // ErrId 1 to 10000 is fatal and anything above 10000 is a warning. Zero or a
                // negative ErrId stays none, which sets the tooltip without an icon.
                if (xDesignManagerData.table.errorList.ErrId > 0)     level = eTabErrorLevel.fatal;
                if (xDesignManagerData.table.errorList.ErrId > 10000) level = eTabErrorLevel.warning;

                showTabMessage(tab, level, mess);
            }
        }
    }
}
