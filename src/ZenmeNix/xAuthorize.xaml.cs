/*
 * Page where the user enters the activation code from their e-mail. Next rejects a blank code,
 * then passes the trimmed code to Authorize.process and treats an empty result as success. On
 * success it goes to xOptions when an HA or CAA licence is valid, otherwise to xDone. On failure
 * it logs and shows the returned message and restores the prompt. Back returns to xTerms.
 */
using configNameSpace;
using BelsaVia.Network;
using utilsNameSpace;
using ZenbeRel;
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Forms;
using BelsaVia;

namespace ZenmeNix {
	/// <summary>
	/// Interaction logic for xAuthorize.xaml
	/// </summary>
	public partial class xAuthorize : Page {
		public xAuthorize() {
			InitializeComponent();
		}
		void Window_Loaded(object sender, RoutedEventArgs e) {
			localize();
		}
		public void localize() {
			lbl1.Text = res.Str("Please enter the activation code from the e-mail you recieved.");
			lbl2.Text = res.Str("Activation code");
			runH.Text =  res.Str("If you need an activation code register at") + " ";
			btnNext.Text = res.Str("Next");
			btnBack.Text = res.Str("Back");
			// Each handler is removed before it is added, so running localize again on a repeated
			// load leaves one handler per button instead of firing the click twice.
			btnBack.Click -= btnBack_Click;
			btnBack.Click += btnBack_Click;
			btnNext.Click -= btnNext_Click;
			btnNext.Click += btnNext_Click;
			// Clears any code left from an earlier visit to the page.
			txtCode.Value = "";
		}
		void buttonClose_Click(object sender, System.EventArgs e) {
			goToUrl.go(configCommon.downloadUrl);
		}
		void btnBack_Click(object sender, System.EventArgs e) {
			NavigationService.Navigate(new xTerms());
		}
		void btnNext_Click(object sender, System.EventArgs e) {
			// An empty or whitespace-only code is rejected here, before any server call is made.
			if (txtCode.Value.Trim().Length == 0) {
				new msgBox(res.Str("Authorization code can not be blank"), MessageBoxButtons.OK, MessageBoxIcon.Asterisk);
				return;
			}
            // The wait cursor and "Activating..." text are set before process runs, because the
            // call blocks this handler until the server answers.
            this.Cursor = System.Windows.Input.Cursors.Wait;
            lbl1.Text = res.Str("Activating... please wait");
            log.info(log.eApp.setup, "Authorizing");

            Authorize authorize = new Authorize();
            string msg = authorize.process(txtCode.Value.Trim());
            if (msg == "") {
                log.info(log.eApp.setup, "Authorization success.");
                // Same licence test as xTerms uses for already-authorized users, so both routes
                // reach the same next page.
                if (License.isHAValid || License.isCAAValid) this.NavigationService.Navigate(new xOptions());
                else this.NavigationService.Navigate(new xDone());
            } else {
                log.info(log.eApp.setup, "Authorization failed. " + msg);
                new msgBox("Registration failed. " + msg, MessageBoxButtons.OK, MessageBoxIcon.Asterisk);
                // Puts back the prompt that was replaced by the "Activating..." text above.
                lbl1.Text = res.Str("Please enter the activation code from the e-mail you recieved.");
            }
        }
	}
}
