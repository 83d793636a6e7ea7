/*
 * Shows the room's total volume and agent quantity beside a frame that holds the room volume view.
 * Through the buttons the user can pick again, choose whether spaces with no volume are hidden, or
 * move back or forward in the wizard. Volume-change and localization events refresh the totals;
 * handlers are attached in the constructor and removed on unload. In single-panel mode Prev is
 * hidden and Next reads Ok and closes the wizard.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace xWizard
{
    public partial class Page2_Room : Page
    {
        bool bSingle;
        /// <summary>
        /// Static, so the frame URI is built once and reused by every instance of the page.
        /// </summary>
        static Uri frameRoomVolume_;

        public Page2_Room(object extraData = null, bool singlePanel = false)
        {
            InitializeComponent();
            bSingle = singlePanel;

            DalsaVia.appInfo.CAAWizardWindow.Width = 750;
            DalsaVia.appInfo.CAAWizardWindow.Height = 375;

            if (frameRoomVolume_ == null)
            {
                frameRoomVolume_ = new Uri("../frames/Frame02 RoomVolume.xaml", UriKind.Relative);
            }
            frameRoomVolume.Source = frameRoomVolume_;

            eventsOn();
            localize();
        }
        public void Page_Loaded(object sender, RoutedEventArgs e)
        {
            CAA2.Testing.Tests.fireEvent(this, "", xWizardFrame.eWizardPage.Page2_GetVolume);
        }
        private void Page_Unloaded(object sender, RoutedEventArgs e)
        {
            eventsOff();
        }
        private void eventsOn()
        {
            // Detaching first keeps a handler from being subscribed twice.
            eventsOff();

            ZenbeRel.res.localizationEvent += localize;
            btnNext.Click += BtnNext_Click;
            btnPrev.Click += BtnPrev_Click;
            btnAgain.MouseUp += BtnAgain_MouseUp;
            btnShowHide.Click += BtnShowHide_Click;
            xDesignManagerData.RoomData.volumeChangedEvent += RoomData_volumeChangedEvent;
        }
        private void eventsOff()
        {
            ZenbeRel.res.localizationEvent -= localize;
            btnNext.Click -= BtnNext_Click;
            btnPrev.Click -= BtnPrev_Click;
            btnAgain.MouseUp -= BtnAgain_MouseUp;
            btnShowHide.Click -= BtnShowHide_Click;
            // The volume handler is removed only while a room exists.
            if (xDesignManagerData.table.room != null)
            {
                xDesignManagerData.RoomData.volumeChangedEvent -= RoomData_volumeChangedEvent;
            }
            xDesignManagerData.ConfigData.configChangedEvent -= ConfigData_configChangedEvent;
        }

        /// <summary>
        /// The part number and quantity arguments are ignored; any volume change just refreshes the
        /// totals.
        /// </summary>
        private void RoomData_volumeChangedEvent(long containerPartNumber = 0, long containerQty = 0)
        {
            volumeChanged();
        }
        /// <summary>
        /// Returns to the volume page so the room can be picked again.
        /// </summary>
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
            // Stored as 1 or 0; localize reads it back by comparing with 1.
            xDesignManagerData.table.config.hideEmptySpaces = btnShowHide.Selected ? 1 : 0;
        }
        /// <summary>
        /// Sets all texts, adapts Prev and Next to single-panel mode, restores the toggle and
        /// refreshes the totals.
        /// </summary>
        public void localize(string name = "")
        {
            DalsaVia.appInfo.CAAWizardWindow.wTitle.Text = ZenbeRel.res.Str("Room Volume");
            lblmsg1.Text = ZenbeRel.res.Str("Room dimensions are extracted from Revit. Click in the table to manually change the values.");
            lblmsg2.Text = ZenbeRel.res.Str("If the room is non-rectangular, the Length and Width displayed in the table above are that of a representative square. This allows us to represent non-rectangular rooms in a consistent manner. The Length * Width is an accurate representation of the volume’s floor area. In the event of a sloped ceiling, the height is a representative height throughout the volume, and the total volume is accurate.");
            lblmsg3.Text = ZenbeRel.res.Str("Tip: You may subtract as a reduction the volume of fixed structures impervious to clean agent vapor.");
            btnPrev.Text = ZenbeRel.res.Str("Prev");
            btnPrev.Visibility = bSingle ? Visibility.Collapsed : Visibility.Visible;
            btnNext.Text = bSingle ? ZenbeRel.res.Str("Ok") : ZenbeRel.res.Str("Next");
            btnAgain.Text = ZenbeRel.res.Str("Pick Again");
            lblShowHide.Text = ZenbeRel.res.Str("Hide spaces with no volume");
            btnShowHide.Selected = (xDesignManagerData.table.config.hideEmptySpaces == 1);
            volumeChanged();
        }
        private void BtnPrev_Click(object sender, EventArgs e)
        {
            btnPrev.Selected = false;
            xWizardFrame.goToPage(xWizardFrame.eWizardPage.Page15_ConfigDesignConcentration);
        }
        /// <summary>
        /// In single-panel mode the wizard closes; otherwise it moves on to the container page.
        /// </summary>
        public void BtnNext_Click(object sender, EventArgs e)
        {
            btnNext.Selected = false;

            if (bSingle)
            {
                xWizardFrame.close();
                return;
            }

            xWizardFrame.goToPage(xWizardFrame.eWizardPage.Page4_Container);
        }
        /// <summary>
        /// The trailing space in each format string is literal: a volume of 1234.5 gives "1,234.50
        /// " before the unit, and an agent quantity of 12.5 gives "12.5 ".
        /// </summary>
        private void volumeChanged()
        {
            lblTotalVolume.Text = xDesignManagerData.table.room.TotalVolumeStr + " " +
                                  xDesignManagerData.table.room.TotalVolume.ToString("###,###.00 ") +
                                  ConvertMetricImperialCAA.convertMetricImperialCAA.strFeet3;

            lblTotalAgent.Text = xDesignManagerData.table.room.TotalAgentQtyStr + " " +
                                 xDesignManagerData.table.room.TotalAgentQty.ToString("####.#### ") +
                                 ConvertMetricImperialCAA.convertMetricImperialCAA.strLb;
        }
        /// <summary>
        /// Return is marked handled and a synthetic Tab key-down is sent through the InputManager,
        /// so Enter moves focus to the next control.
        /// </summary>
        private void PreviewKeyDownHandler(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Return)
            {
                e.Handled = true;
                var args = new KeyEventArgs(e.KeyboardDevice, e.InputSource, e.Timestamp, Key.Tab);
                args.RoutedEvent = Keyboard.KeyDownEvent;
                InputManager.Current.ProcessInput(args);
            }
        }
    }
}
