/*
 * Shows a short wizard step that asks the user to pick rooms. The constructor sizes the wizard
 * window, sets the message text, attaches handlers and makes the page its own DataContext. When
 * DalsaVia.appInfo.isRevit is true, Next goes to the volume page with 0 as its argument; otherwise
 * it closes the wizard.
 */
using System;
using System.Windows;
using System.Windows.Controls;

using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Selection;

using ZenbeRel;

using xWizard;

using RevitCmdNameSpace;

using BelsaVia;

namespace xWizard
{
    /// <summary>
    /// Interaction logic for Page 19 Room Pick.xaml
    /// </summary>
    public partial class Page19_RoomPick : System.Windows.Controls.Page
    {
        /// <param name="extraData"></param>
        public Page19_RoomPick(Object extraData)
        {
            // Handlers are wired here and again on load, and removed on unload.
            InitializeComponent();

            // Sizes the shared wizard window to 375 by 150 for this step.
            DalsaVia.appInfo.CAAWizardWindow.Width = 375;
            DalsaVia.appInfo.CAAWizardWindow.Height = 150;

            localize();

            eventsOn();

            this.DataContext = this;
        }

        /// <param name="sender"></param>
        /// <param name="e"></param>
        public void Window_Loaded(object sender, RoutedEventArgs e)
        {
            eventsOn();
            localize();
        }

        private void Page_Unloaded(object sender, RoutedEventArgs e)
        {
            eventsOff();
        }

        /// <summary>
        /// The string parameter matches res.localizationEventDelegate so this method can be
        /// attached to it, and the null check lets it run when no wizard window is open.
        /// </summary>
        public void localize(string lang = "")
        {
            if (DalsaVia.appInfo.CAAWizardWindow != null)
                DalsaVia.appInfo.CAAWizardWindow.wTitle.Text = res.Str("Select rooms");

            lblMsg.Text = res.Str("Tap Next and select one or multiple rooms. ");
        }

        private void eventsOn()
        {
            // reset
            eventsOff();

            // Because eventsOff runs first, the calls from the constructor and Window_Loaded leave
            // each handler attached only once.
            res.localizationEvent += new res.localizationEventDelegate(localize);

            btnNext.Click += new EventHandler(BtnNext_Click);
        }

        private void eventsOff()
        {
            res.localizationEvent -= new res.localizationEventDelegate(localize);

            btnNext.Click -= new EventHandler(BtnNext_Click);

        }

        /// <param name="sender"></param>
        /// <param name="e"></param>
        public void BtnNext_Click(object sender, EventArgs e)
        {
            btnNext.Selected = false;

            // Inside Revit the wizard moves on to Page2_GetVolume with 0 as extra data; outside
            // Revit it closes.
            if (DalsaVia.appInfo.isRevit)
                xWizardFrame.goToPage(xWizardFrame.eWizardPage.Page2_GetVolume, false, 0);
            else
                xWizardFrame.close();
        }
    }
}
