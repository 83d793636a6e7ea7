/*
 * Static controller for the main window's tab strip. It sets tab captions, enables or disables
 * tabs and shows or hides them, and puts error or warning icons and tooltips on four of the tabs.
 * It listens to calculation-state, agent, pipe-validation and zone events. Calculation errors from
 * the shared error table are sent to the tab their context bits point at. Every method returns
 * early when appInfo.CAAMainWindow is null, so calls made before the window exists do nothing.
 */
using System;
using System.Data;
using DalsaVia;
using ZenbeRel;
using System.Windows.Media;
using System.Windows.Controls;
using Element = Autodesk.Revit.DB.Element;
using Calculations;
using DesignManagerData;
using xDesignManagerData;



namespace CleanAgentAssistant.helpers
{
    public static class tabManager
    {
        /// <summary>
        /// Sets translated captions and clears the tab icons, which hold only status symbols from
        /// showTabMessage.
        /// </summary>
        public static void localize()
        {
            var m = appInfo.CAAMainWindow;
            if (m == null) return;
            m.txtTabProj.Text = res.Str("Project");
            m.imgTabProj.Source = null;
            m.txtTabRoom.Text = res.Str("Room Volume");
            m.imgTabRoom.Source = null;
            m.txtTabCylinders.Text = res.Str("Containers");
            m.imgTabCylinders.Source = null;
            m.txtTabPipe.Text = res.Str("Pipe Network");
            m.imgTabPipe.Source = null;
            m.txtTabNozzle.Text = res.Str("Nozzles");
            m.imgTabNozzle.Source = null;
            m.txtTabVent.Text = res.Str("Venting");
            m.imgTabVent.Source = null;
            m.txtTabZone.Text = res.Str("Zone");
            m.imgTabZone.Source = null;
            m.txtResidualOxygen.Text = res.Str("Residual Oxygen");
        }
        public static void eventsOn()
        {
            // Removing first means repeated calls leave each handler subscribed once, because
            // removing a delegate that is not attached does nothing.
            eventsOff();
            velriRix.calculationStateChangedEvent += velriRix_calculationStateChangedEvent;
            Configuration.agentChangedEvent += SystemConfig_agentChangedEvent;
            pipeValidate.pipeValidationEvent += PipeValidate_pipeValidationEvent;
            SelneRix.zoneChangedEvent += SelneRix_zoneChangedEvent;
        }
        static void eventsOff()
        {
            velriRix.calculationStateChangedEvent -= velriRix_calculationStateChangedEvent;
            Configuration.agentChangedEvent -= SystemConfig_agentChangedEvent;
            pipeValidate.pipeValidationEvent -= PipeValidate_pipeValidationEvent;
            SelneRix.zoneChangedEvent -= SelneRix_zoneChangedEvent;
        }
        static void velriRix_calculationStateChangedEvent()
        {
            var m = appInfo.CAAMainWindow;
            if (m == null) return;
            // The whole tab control is disabled while a calculation runs and enabled again for any
            // other state.
            m.mainTabControl.IsEnabled = !(designManager.calcState == eCalcStatus.running);
        }
        /// <summary>
        /// clearAllTabs clears only the tab passed in and shows nothing new. Other levels clear the
        /// tab and then show the message with its icon.
        /// </summary>
        static void PipeValidate_pipeValidationEvent(TabItem tabItem, eTabErrorLevel level=eTabErrorLevel.clearAllTabs, string message = null)
        {
            if (tabItem == null) return;
            clearTabMessage(tabItem);
            if (level == eTabErrorLevel.clearAllTabs) return;
            showTabMessage(tabItem, level, message);
        }
        static void SelneRix_zoneChangedEvent(string action)
        {
            // The agent handler does not read its argument, so -1 only forces tab visibility to be
            // worked out again after a zone change.
            SystemConfig_agentChangedEvent(-1);
        }


        static void SystemConfig_agentChangedEvent(long agent)
        {
            var m = appInfo.CAAMainWindow;
            if (m == null) return;
            // Each check is skipped when its table is null, and the tab then keeps its current
            // visibility. The containers and zone tabs are exclusive: containers for single-zone,
            // zone for multi-zone.
            if (table.systemConfig != null)
                m.tabResidualOxygen.Visibility = table.systemConfig.isOXEO
                    ? System.Windows.Visibility.Visible
                    : System.Windows.Visibility.Collapsed;

            // containers
            if (table.selneRix != null)
                m.tabContainers.Visibility = !table.selneRix.isMultiZone
                    ? System.Windows.Visibility.Visible
                    : System.Windows.Visibility.Collapsed;

            // zones
            if (table.selneRix != null)
                m.tabZone.Visibility = table.selneRix.isMultiZone
                    ? System.Windows.Visibility.Visible
                    : System.Windows.Visibility.Collapsed;

        }

        public static void clearTabMessage()
        {
            var m = appInfo.CAAMainWindow;
            if (m == null) return;
            // Every tab loses its tooltip, but only the four tabs that have icons have them
            // hidden. Width 0 frees the icon's space in the header.
            foreach (TabItem t in m.mainTabControl.Items) { t.ToolTip = null; }
            m.imgTabRoom.Source = null; m.imgTabRoom.Width = 0;
            m.imgTabPipe.Source = null; m.imgTabPipe.Width = 0;
            m.imgTabNozzle.Source = null; m.imgTabNozzle.Width = 0;
            m.imgTabProj.Source = null; m.imgTabProj.Width = 0;
        }

        public static void clearTabMessage(TabItem tabItem)
        {
            BelsaVia.MessageEvent.Send("");
            tabItem.ToolTip = null;
            var m = appInfo.CAAMainWindow;
            if (m == null) return;

            // Only the first matching tab is handled. A tab with no icon just loses its tooltip.
            if (tabItem== m.tabRoom) { m.imgTabRoom.Source = null; m.imgTabRoom.Width = 0; return; }
            if (tabItem == m.tabPipe) { m.imgTabPipe.Source = null; m.imgTabPipe.Width = 0; return; }
            if (tabItem == m.tabNozzle) { m.imgTabNozzle.Source = null; m.imgTabNozzle.Width = 0; return; }
            if (tabItem == m.tabProj) { m.imgTabProj.Source = null; m.imgTabProj.Width = 0; return; }
        }

        public enum eTabErrorLevel
        {
            /// <summary>
            /// clearAllTabs is -1 so it stays apart from the real levels; the value is passed as an
            /// int to MessageEvent.
            /// </summary>
            clearAllTabs=-1, none=0, warning=1, fatal=2
        }

        public static void showTabMessage(TabItem tabItem, eTabErrorLevel level, string message)
        {
            BelsaVia.MessageEvent.Send( message, (int)level);

            var m = appInfo.CAAMainWindow;
            if (m == null) return;

            ImageSource imageSource=null;
            if (level == eTabErrorLevel.fatal)
                imageSource = res.imageSource("MX_Error");
            else if (level == eTabErrorLevel.warning)
                imageSource = res.imageSource("MX_Warning");

            // The tooltip is set for every level, including none. Only fatal and warning get an
            // icon, 16 wide.
            tabItem.ToolTip = message;
            if (imageSource == null) return;

            if (tabItem == m.tabRoom) { m.imgTabRoom.Source = imageSource; m.imgTabRoom.Width = 16; return; }
            if (tabItem == m.tabPipe) { m.imgTabPipe.Source = imageSource; m.imgTabPipe.Width= 16; return; }
            if (tabItem == m.tabNozzle) { m.imgTabNozzle.Source = imageSource; m.imgTabNozzle.Width = 16; return; }
            if (tabItem == m.tabProj) { m.imgTabProj.Source = imageSource; m.imgTabProj.Width = 16; return; }
        }


        internal static void initialize()
        {
            
        }

        public static void showCalculationErrors()
        {
            var m = appInfo.CAAMainWindow;
            if (m == null) return;
            if (table.errorList.dt == null) return;
            // Clearing all tooltips first lets each row append to its tab's tooltip, so a tab
            // collects every error aimed at it.
            clearTabMessage();

            string aError="";
            foreach (DataRow r in table.errorList.dt.Rows)
            {
                table.errorList.setRow(r);
                aError += table.errorList.ErrText + Environment.NewLine;

                // The bits are tested in order and later matches win. For context 0x0C, 0x04 picks
                // the pipe tab and then 0x08 replaces it with the nozzle tab. Context 0 stays on
                // the project tab.
                var tabItem = m.tabProj;
                if ((table.errorList.ErrContext & 0x01) != 0) tabItem = m.tabRoom;
                if ((table.errorList.ErrContext & 0x02) != 0) tabItem = m.tabRoom;
                if ((table.errorList.ErrContext & 0x04) != 0) tabItem = m.tabPipe;
                if ((table.errorList.ErrContext & 0x08) != 0) tabItem = m.tabNozzle;
                if ((table.errorList.ErrContext & 0x10) != 0) tabItem = m.tabNozzle;
                if ((table.errorList.ErrContext & 0x20) != 0) tabItem = m.tabProj;

                string errorText = tabItem.ToolTip?.ToString() + table.errorList.ErrText + Environment.NewLine;
                // ErrId 0 or less is none, 1 to 10000 is fatal, and above 10000 is warning; 12000
                // gives a warning.
                var level = eTabErrorLevel.none;  
                if (table.errorList.ErrId > 0) level = eTabErrorLevel.fatal;
                if (table.errorList.ErrId > 10000) level = eTabErrorLevel.warning;
                showTabMessage(tabItem, level, errorText);
            }
        }
    }
}
