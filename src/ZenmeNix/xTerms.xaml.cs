/*
 * Terms page. On load it reads an RTF file from the application folder into richTB when the file
 * exists. Next refuses to continue until the acceptance box is checked. It then goes to
 * xAuthorize, or skips activation when App.alreadyAuthorized is true, choosing xOptions or xDone
 * by licence. View opens the same file path through goToUrl.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.IO;
using System.Windows.Documents;
using System.Diagnostics;
using ZenbeRel;
using System.Windows.Forms;

namespace ZenmeNix
{
    /// <summary>
    /// Interaction logic for xTerms.xaml
    /// </summary>
    public partial class xTerms : Page {
		public xTerms() {
			InitializeComponent();
        }
        void Window_Loaded(object sender, RoutedEventArgs e) {
            btnNext.Text = res.Str("Accept");
            btnView.Text = res.Str("View");
            cbxAcceptTerms.Content = res.Str("I accept the terms and conditions.");
            string fn = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Viking terms and conditions.rtf");
            // If the file is missing, the box stays empty and no error is raised; the page remains
            // usable.
            if (File.Exists(fn)) {
                using (FileStream fileStream = new FileStream(fn, FileMode.Open, FileAccess.Read)) {
                    // The range spans the whole document, so Load replaces all existing content
                    // instead of appending.
                    TextRange range = new TextRange(richTB.Document.ContentStart, richTB.Document.ContentEnd);
                    range.Load(fileStream, System.Windows.DataFormats.Rtf);
                    fileStream.Close();
                }
            }
            btnView.Click -= btnView_Click;
            btnView.Click += btnView_Click;
            btnNext.Click -= btnNext_Click;
            btnNext.Click += btnNext_Click;
        }
        void btnNext_Click(object sender, System.EventArgs e) {
            // IsChecked is a nullable bool, and only an explicit false is blocked; an
            // indeterminate (null) state lets the user through.
            if (cbxAcceptTerms.IsChecked == false) {
                BelsaVia.MsgBox.Show(res.Str("Please accept the terms and conditions."), MessageBoxButtons.OK, MessageBoxIcon.Asterisk);
                return;
            }
            // xWelcome sets this flag to false when the user asks to change the authorization
            // code, forcing the xAuthorize route.
            if (App.alreadyAuthorized == true) {
                if (BelsaVia.Network.License.isHAValid || BelsaVia.Network.License.isCAAValid) {
                    NavigationService.Navigate(new xOptions());
                } 
                else {
                    NavigationService.Navigate(new xDone());
                }
            }
            else {
                this.NavigationService.Navigate(new xAuthorize());
            }
        }
        void btnView_Click(object sender, EventArgs e) {
            BelsaVia.goToUrl.go(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Viking terms and conditions.rtf"));
        }
    }
}
