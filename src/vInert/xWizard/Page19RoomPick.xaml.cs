/*
 * Short wizard page that tells the user to press Next and then select rooms; in Revit, Next moves
 * on to the volume page, and in any other host it closes the wizard.
 */
using System;

using System.Windows;
using System.Windows.Controls;


using AdW = Autodesk.Windows;
using DB = Autodesk.Revit.DB;
using UI = Autodesk.Revit.UI;
using xDesignManagerData;
using DalsaVia;
using ZenbeRel;

namespace xWizard
{
  public partial class Page19_RoomPick : System.Windows.Controls.Page
  {
    public Page19_RoomPick(object extraData)
		{

			this.InitializeComponent();
			appInfo.CAAWizardWindow.Width = 375;
			appInfo.CAAWizardWindow.Height = 150;

			localize();
			// Events are attached here and again on load, and removed on unload; eventsOn first
			// removes any earlier subscription.
			this.eventsOn();
			// The page is its own DataContext, so bindings in its XAML resolve against its own
			// members.
			this.DataContext = this;
		}

		public void Window_Loaded(object sender, RoutedEventArgs e)
		{
			this.eventsOn();
			this.localize();
		}
		private void Page_Unloaded(object sender, RoutedEventArgs e)
		{
			this.eventsOff();
		}
		/// <summary>
		/// The lang argument is not read; the signature lets localize be attached to
		/// res.localizationEvent.
		/// </summary>
		public void localize(string lang = "")
		{
			if (appInfo.CAAWizardWindow != null) appInfo.CAAWizardWindow.wTitle.Text = res.Str("Select rooms");
			this.lblMsg.Text = res.Str("Tap Next and select one or multiple rooms. ");
		}

    private void eventsOn()
    {
      this.eventsOff();
      res.localizationEvent += localize; ;
      this.btnNext.Click += BtnNext_Click;
    }
    private void eventsOff()
    {
      res.localizationEvent -= localize;
      this.btnNext.Click -= BtnNext_Click;
    }

    public void BtnNext_Click(object sender, EventArgs e)
		{
			this.btnNext.Selected = false;

      // Only the Revit host continues the wizard from here; any other host ends it on this page.
      if (appInfo.isRevit) {
        xWizardFrame.goToPage(xWizardFrame.eWizardPage.Page2_GetVolume, false, 0);
      } else {
        // otherwise close
        xWizardFrame.close();
      }
		}
  }
}
