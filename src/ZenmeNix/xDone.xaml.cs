/*
 * Final confirmation page. The Revit hint is shown only when Revit is detected, and the shortcut
 * hint only when an HA or CAA licence is valid; otherwise each line is collapsed. OK ends the main
 * window by setting its DialogResult to true. Two link handlers open the contact and resources
 * pages.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using ZenbeRel;

namespace ZenmeNix {
	/// <summary>
	/// Interaction logic for xDone.xaml
	/// </summary>
	public partial class xDone : Page {
		public xDone() {
			InitializeComponent();
		}
        void Window_Loaded(object sender, RoutedEventArgs e) {
            lbl1.Text = res.Str("Successfully registered!");
			if (utilsNameSpace.revitUtils.hasRevit()) lbl2.Text = res.Str("Look for the Zenvizo toolbar the next time you open Revit®.");
			else lbl2.Visibility = Visibility.Collapsed;
            // Uses the same HA/CAA check that routes users through xOptions, where desktop
            // shortcuts can be created.
            if (BelsaVia.Network.License.isHAValid || BelsaVia.Network.License.isCAAValid) lbl3.Text = res.Str("Check your desktop for shortcuts.");
            else lbl3.Visibility = Visibility.Collapsed;

            runH.Text = res.Str("Please contact us anytime using") + " ";
            runHLink.Text = res.Str("contact us");
            btnOK.Text = res.Str("Ok");
            btnOK.Click -= btnOK_Click;
            btnOK.Click += btnOK_Click;
        }
        void btnOK_Click(object sender, EventArgs e) {
            // Setting DialogResult on the main window closes it and reports true to whoever showed
            // it.
            xMainWindow.mainWindow.DialogResult = true;
        }
        private void buttonContactUs(object sender, RoutedEventArgs e) {
            BelsaVia.goToUrl.go("https://portal.example/contact");
        }
        private void buttonResourses(object sender, RoutedEventArgs e) {
            BelsaVia.goToUrl.go("https://portal.example/resources");
        }
    }
}
