/*
 * Shows the room volume step of the wizard. The constructor sizes the wizard window, loads the
 * room volume frame into the nested frame, attaches the button, localization and volume-change
 * handlers, and fills the labels. Whenever room data reports a volume change, the total volume and
 * total agent labels are rebuilt from the room table. Prev goes to the design concentration page
 * and Next to the container page; in single-panel mode Prev is hidden and Next closes the wizard.
 * Pick Again returns to the volume picking page, and unloading detaches the handlers.
 */
using System;
using System.Net.Http;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using BelsaVia;
using ControlLib;
using CAA2;
using CleanAgentAssistant;
using static xWizard.xWizardFrame;
using static CleanAgentAssistant.helpers.bind;
using xWizard;
using Element = Autodesk.Revit.DB.Element;
using Autodesk.Revit.UI.Selection;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using ConvertMetricImperialCAA;
using System.ComponentModel.Design.Serialization;
using FenmeRia;
using Autodesk.Revit.UI.Events;

namespace xWizard
{
    public partial class Page2_Room : Page
    {
        /// <summary>
        /// singlePanel is kept in bSingle, and localize and BtnNext_Click use it to decide whether
        /// the page acts as one wizard step or as a stand-alone dialog.
        /// </summary>
        public Page2_Room(object extraData = null, bool singlePanel = false)
        {
            InitializeComponent();
            bSingle = singlePanel;
            DalsaVia.appInfo.CAAWizardWindow.Width = 750;
            DalsaVia.appInfo.CAAWizardWindow.Height = 375;
            frameRoomVolume.Source = frameRoomVolume_;
            eventsOn();
            localize();
        }


        #region Private Members
        /// <summary>
        /// Relative path to the room volume frame, shared by every instance and assigned to
        /// frameRoomVolume.Source in the constructor.
        /// </summary>
        static private Uri frameRoomVolume_ = new Uri("../frames/Frame02 RoomVolume.xaml", UriKind.Relative);
        bool bSingle;
        #endregion


        #region Public Events -----------------------------------------------

        #endregion

        #region User Control Events-----------------------------------------------------
        public void Page_Loaded(object sender, RoutedEventArgs e)
        {
            // Handlers are attached in the constructor, not here, so this handler only reports the
            // page to the test harness.
            CAA2.Testing.Tests.fireEvent(this, "", xWizardFrame.eWizardPage.Page2_GetVolume);
        }
        private void Page_Unloaded(object sender, RoutedEventArgs e)
        {
            eventsOff();
        }

        #endregion

        #region Private Methods

        private void eventsOn()
        {
            // Detaching first keeps each handler attached at most once.
            eventsOff();

            ZenbeRel.res.localizationEvent += new ZenbeRel.res.localizationEventDelegate(localize);
            btnNext.Click += new System.EventHandler(BtnNext_Click);
            btnPrev.Click += new System.EventHandler(BtnPrev_Click);
            btnAgain.MouseUp += new MouseButtonEventHandler(BtnAgain_MouseUp);
            btnShowHide.Click += new EventHandler(BtnShowHide_Click);

            xDesignManagerData.RoomData.volumeChangedEvent += new xDesignManagerData.RoomData.volumeChangedDelegate(RoomData_volumeChangedEvent);
        }

        private void eventsOff()
        {
            ZenbeRel.res.localizationEvent -= new ZenbeRel.res.localizationEventDelegate(localize);
            btnNext.Click -= new System.EventHandler(BtnNext_Click);
            btnPrev.Click -= new System.EventHandler(BtnPrev_Click);
            btnAgain.MouseUp -= new MouseButtonEventHandler(BtnAgain_MouseUp);
            btnShowHide.Click -= new EventHandler(BtnShowHide_Click);

            // The volume-change handler is detached only when a room table exists; the other
            // handlers are detached unconditionally.
            if (xDesignManagerData.table.room != null)
            {
                xDesignManagerData.RoomData.volumeChangedEvent -= new xDesignManagerData.RoomData.volumeChangedDelegate(RoomData_volumeChangedEvent);
            }
            xDesignManagerData.ConfigData.configChangedEvent -= new xDesignManagerData.ConfigData.configChangedEventDelegate(ConfigData_configChangedEvent);
        }

        /// <summary>
        /// Part number and quantity are ignored; the labels are always rebuilt from the room table
        /// totals.
        /// </summary>
        private void RoomData_volumeChangedEvent(long containerPartNumber = 0, long containerQty = 0)
        {
            volumeChanged();
        }

        private void BtnAgain_MouseUp(object sender, MouseButtonEventArgs e)
        {
            xWizardFrame.goToPage(xWizardFrame.eWizardPage.Page2_GetVolume);
            btnAgain.Selected = false;
        }

        private void ConfigData_configChangedEvent(string actionName, long id)
        {
            localize();
        }

        private void BtnShowHide_Click(object sender, EventArgs e)
        {
            // The toggle is stored as an integer flag, 1 for hide and 0 for show, and localize
            // reads it back by comparing with 1.
            xDesignManagerData.table.config.hideEmptySpaces = btnShowHide.Selected == true ? 1 : 0;
        }

        public void localize(string name = "")
        {
            DalsaVia.appInfo.CAAWizardWindow.wTitle.Text = ZenbeRel.res.Str("Room Volume");

            lblmsg1.Text = ZenbeRel.res.Str("Room dimensions are extracted from Revit. Click in the table to manually change the values.");
            lblmsg2.Text = ZenbeRel.res.Str("If the room is non-rectangular, the Length and Width displayed in the table above are that of a representative square. " +
                "This allows us to represent non-rectangular rooms in a consistent manner. The Length * Width is an accurate representation of the volume’s floor area. " +
                "In the event of a sloped ceiling, the height is a representative height throughout the volume, and the total volume is accurate.");
            lblmsg3.Text = ZenbeRel.res.Str(
                "Tip: You may subtract as a reduction the volume of fixed structures impervious to clean agent vapor.");

            btnPrev.Text = ZenbeRel.res.Str("Prev");
            btnPrev.Visibility = bSingle == false ? Visibility.Visible : Visibility.Collapsed;
            btnNext.Text = (bSingle == true) ? ZenbeRel.res.Str("Ok") : ZenbeRel.res.Str("Next");

            btnAgain.Text = ZenbeRel.res.Str("Pick Again");

            lblShowHide.Text = ZenbeRel.res.Str("Hide spaces with no volume");
            // Shows the stored flag on the toggle and then rebuilds the totals, so a language
            // change also refreshes the number labels.
            btnShowHide.Selected = xDesignManagerData.table.config.hideEmptySpaces == 1;
            volumeChanged();
        }

        private void BtnPrev_Click(object sender, EventArgs e)
        {
            btnPrev.Selected = false;
            xWizardFrame.goToPage(xWizardFrame.eWizardPage.Page15_ConfigDesignConcentration);
        }

        public void BtnNext_Click(object sender, EventArgs e)
        {
            btnNext.Selected = false;
            if (bSingle == true)
            {
                // In single-panel mode the Ok button closes the wizard instead of moving on to the
                // container page.
                xWizardFrame.close();
                return;
            }
            xWizardFrame.goToPage(xWizardFrame.eWizardPage.Page4_Container);
        }

        private void volumeChanged()
        {
            // The format has no leading zero digit and ends in a literal space. A volume of
            // 12345.6 becomes "12,345.60 " before the cubic feet unit is appended, and 0.5 becomes
            // ".50 ".
            lblTotalVolume.Text = xDesignManagerData.table.room.TotalVolumeStr + " " + xDesignManagerData.table.room.TotalVolume.ToString("###,###.00 ") + convertMetricImperialCAA.strFeet3;
            // Agent quantity keeps up to four decimals without grouping, so 1234.56789 shows as
            // "1234.5679 " followed by the pound unit.
            lblTotalAgent.Text = xDesignManagerData.table.room.TotalAgentQtyStr + " " + xDesignManagerData.table.room.TotalAgentQty.ToString("####.#### ") + convertMetricImperialCAA.strLb;
        }

        private void PreviewKeyDownHandler(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Enter)
            {
                // Mark the event as handled, so the control's native handler won't receive it
                e.Handled = true;
                // Feeds a synthetic Tab key-down with the same keyboard device, source and
                // timestamp to the input manager, so pressing Enter moves focus to the next
                // control as Tab would.
                var keyEventArgs = new KeyEventArgs(e.KeyboardDevice, e.InputSource, e.Timestamp, Key.Tab) { RoutedEvent = Keyboard.KeyDownEvent };
                InputManager.Current.ProcessInput(keyEventArgs);
            }
        }

        #endregion
    }
}
