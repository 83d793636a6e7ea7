/*
 * Hosts the wizard pages in a borderless window that is dragged by its own title bar. Only one
 * wizard window exists at a time, and it is held in the shared CAAWizardWindow reference. goToPage
 * closes any open wizard, creates a fresh window, navigates its frame to the requested page and
 * shows it, modal or not. The Closed handler clears the shared reference, so code elsewhere can
 * tell whether a wizard is open. The string overload maps toolbar button names onto pages, and
 * close() shuts the wizard and brings the main window back.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

using BelsaVia;
using ZenbeRel;
using ControlLib;

namespace xWizard
{
    public partial class xWizardFrame : Window
    {
        // these are not in sequence
        public enum eWizardPage
        {
            Page05_SelectAgent,
            Page10_Config,
            Page15_ConfigDesignConcentration,
            Page2_GetVolume,
            Page4_Container,
            Page5_Nozzle,
            Page6_Trace,
            Page7_CapToNozzle,
            Page70_ZoneNozzle,
            Page8_Calc,
            Page9_CalcErrors,
            Page11_Schedule,
            Page19_RoomPick,
            WizardPageNone
        }

        public xWizardFrame()
        {
            ControlLib.VikingControl.blueTurtle();
            this.InitializeComponent();
            this.Icon = res.imageSourceIcon("vInert_icon");

            this.wTitleBar.MouseDown += this.wTitleBar_MouseDown;
            this.btnClose.Click      += this.btnClose_Click;
            // Clearing the shared reference here lets goToPage and other pages tell that no wizard
            // is open.
            this.Closed              += this.WindowClosed;
        }

        private void WindowClosed(object sender, EventArgs e)
        {
            DalsaVia.appInfo.CAAWizardWindow = null;
        }

        private void btnClose_Click(object sender, RoutedEventArgs e)
        {
            // don't prompt user, just close
            close();
            this.Close();
        }

        /// <summary>
        /// Expects CAAWizardWindow to be set; closing it runs WindowClosed, which nulls that
        /// reference before the main window is made visible.
        /// </summary>
        public static void close()
        {
            DalsaVia.appInfo.CAAWizardWindow.Close();
            if (DalsaVia.appInfo.CAAMainWindow != null)
            {
                DalsaVia.appInfo.CAAMainWindow.Visibility = Visibility.Visible;
                DalsaVia.appInfo.CAAMainWindow.Activate();
            }
        }

        private void wTitleBar_MouseDown(object sender, MouseButtonEventArgs e)
        {
            // WPF's DragMove requires the left button to be down, so other buttons are ignored.
            if (e.ChangedButton == MouseButton.Left)
                this.DragMove();
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
        }

        /// <summary>
        /// The old window is closed before the new one is assigned, because its Closed handler
        /// nulls CAAWizardWindow; closing after the assignment would wipe out the reference to the
        /// new window.
        /// </summary>
        public static void goToPage(eWizardPage pg, bool modal = false, object extraData = null, bool singlePanel = false)
        {
            if (DalsaVia.appInfo.CAAWizardWindow != null)
            {
                DalsaVia.appInfo.CAAWizardWindow.Close();
            }
            DalsaVia.appInfo.CAAWizardWindow = new xWizardFrame { Visibility = Visibility.Visible };
            DalsaVia.appInfo.CAAWizardWindow.Activate();
            // Starting size only; pages may resize the window when they load, as the error page
            // does (600 by 400).
            DalsaVia.appInfo.CAAWizardWindow.Width  = 400;
            DalsaVia.appInfo.CAAWizardWindow.Height = 300;

            switch (pg)
            {
                // The room page is loaded into a hidden window and getVolume(0) is started;
                // returning here skips Show, so the wizard stays hidden.
                case eWizardPage.Page2_GetVolume:
                    DalsaVia.appInfo.CAAWizardWindow.pgFrame.Navigate(new Page2_Room(extraData, singlePanel));
                    DalsaVia.appInfo.CAAWizardWindow.Visibility = Visibility.Hidden;
                    RevitCmdNameSpace.xRevitDM.getVolume(0);
                    return;
                case eWizardPage.Page05_SelectAgent:
                    DalsaVia.appInfo.CAAWizardWindow.pgFrame.Navigate(new Page05_SelectAgent(extraData));
                    break;
                case eWizardPage.Page10_Config:
                    DalsaVia.appInfo.CAAWizardWindow.pgFrame.Navigate(new Page10_Config());
                    break;
                case eWizardPage.Page15_ConfigDesignConcentration:
                    DalsaVia.appInfo.CAAWizardWindow.pgFrame.Navigate(new Page15_ConfigDesignConcentration(extraData, singlePanel));
                    break;
                case eWizardPage.Page4_Container:
                    DalsaVia.appInfo.CAAWizardWindow.pgFrame.Navigate(new Page4_Container(extraData, singlePanel));
                    break;
                case eWizardPage.Page5_Nozzle:
                    DalsaVia.appInfo.CAAWizardWindow.pgFrame.Navigate(new Page5_Nozzle(extraData, singlePanel));
                    break;
                case eWizardPage.Page6_Trace:
                    DalsaVia.appInfo.CAAWizardWindow.pgFrame.Navigate(new Page6_Pipe_Pick());
                    break;
                case eWizardPage.Page7_CapToNozzle:
                    DalsaVia.appInfo.CAAWizardWindow.pgFrame.Navigate(new Page7_Cap_To_Nozzle(extraData));
                    break;
                case eWizardPage.Page70_ZoneNozzle:
                    DalsaVia.appInfo.CAAWizardWindow.pgFrame.Navigate(new Page70_Zone_Nozzle(extraData));
                    break;
                case eWizardPage.Page8_Calc:
                    DalsaVia.appInfo.CAAWizardWindow.pgFrame.Navigate(new Page8_Calculations(extraData));
                    break;
                case eWizardPage.Page9_CalcErrors:
                    DalsaVia.appInfo.CAAWizardWindow.pgFrame.Navigate(new Page9_Errors());
                    break;
                case eWizardPage.Page11_Schedule:
                    DalsaVia.appInfo.CAAWizardWindow.pgFrame.Navigate(new Page11_Schedule());
                    break;
                case eWizardPage.Page19_RoomPick:
                    DalsaVia.appInfo.CAAWizardWindow.pgFrame.Navigate(new Page19_RoomPick(extraData));
                    break;
            }
            // Closing the wizard anywhere before this point leaves the reference null through
            // WindowClosed, and then nothing is shown.
            if (DalsaVia.appInfo.CAAWizardWindow == null)
                return;
            if (modal)
            {
                // ShowDialog makes the window visible itself and blocks until the wizard closes.
                DalsaVia.appInfo.CAAWizardWindow.Visibility = Visibility.Hidden;
                DalsaVia.appInfo.CAAWizardWindow.ShowDialog();
            }
            else
                DalsaVia.appInfo.CAAWizardWindow.Show();
        }

        /// <summary>
        /// Maps toolbar button names onto pages; any other name opens an empty wizard. The design
        /// concentration, cap-to-nozzle and zone-nozzle pages have no button name and can be opened
        /// only through the enum overload.
        /// </summary>
        public static void goToPage(string btnName, bool modal = false, object extraData = null, bool singlePanel = false)
        {
            eWizardPage pg;
            switch (btnName)
            {
                case "btnGetVolume"  : pg = eWizardPage.Page2_GetVolume; break;
                case "btnSelectAgent": pg = eWizardPage.Page05_SelectAgent; break;
                case "btnConfig"     : pg = eWizardPage.Page10_Config   ; break;

                case "btnPlaceContainer": pg = eWizardPage.Page4_Container; break;
                case "btnNozzle"        : pg = eWizardPage.Page5_Nozzle; break;
                case "btnTrace"         : pg = eWizardPage.Page6_Trace; break;
                case "btnCalc"          : pg = eWizardPage.Page8_Calc; break;
                case "btnErrors"        : pg = eWizardPage.Page9_CalcErrors; break;
                case "btnSchedule"      : pg = eWizardPage.Page11_Schedule; break;
                case "btnRoomPick"      : pg = eWizardPage.Page19_RoomPick; break;
                default                 : pg = eWizardPage.WizardPageNone; break;
            }
            goToPage(pg, modal, extraData, singlePanel);
        }
    }
}
