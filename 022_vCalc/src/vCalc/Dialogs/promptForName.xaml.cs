/*
 * Asks for a schedule name in a topmost window and leaves the answer in NewName for the caller to
 * read after the window closes. OK or the Enter key copies the text box into NewName, and Cancel
 * sets it to an empty string, so an empty result means either a cancel or a blank entry. The
 * current name is shown only for reference and decides which box gets focus.
 */
using System.Windows;
using System.Windows.Input;

namespace vCalc.Dialogs {
    /// <summary>
    /// Interaction logic for promptForName.xaml
    /// </summary>
    public partial class PromptForName : Window {

        public string NewName { get; set; } = "";
        private string currentName = "";

        /// <summary>
        /// CurrentName is passed by ref but only read; the dialog never writes back to it.
        /// </summary>
        public PromptForName(ref string CurrentName) {
            InitializeComponent();
            Icon = ZenbeRel.res.imageSourceIcon("CM_Icon");
            Title = "Enter schedule name";
            currentName = CurrentName;
            btnOk.MouseUp += btnOk_MouseUp;
            btnCancel.MouseUp += BtnCancel_MouseUp;
            valNew.PreviewKeyDown += ValNew_PreviewKeyDown;
            Topmost = true;
            localize();
        }

        private void ValNew_PreviewKeyDown(object sender, KeyEventArgs e) {
            // Marking the key handled stops the Return key from reaching the text box before the
            // dialog closes.
            if (e.Key == Key.Return) {              // enter
                e.Handled = true;
                NewName = valNew.Text;
                Close();
            }
        }

        private void localize() {
            lblOld.Text = ZenbeRel.res.Str("Current schedule name");
            lblNew.Text = ZenbeRel.res.Str("New schedule name");
            valOld.Text = currentName;
            // With no current name the old-name row is collapsed, so focus goes straight to the
            // new-name box.
            if (currentName == "") {
                lblOld.Visibility =  valOld.Visibility = Visibility.Collapsed;
                valNew.Focus();
            }
            else if (!valOld.IsEnabled) {
                valNew.Focus();
            }
            else {
                valOld.Focus();
            }
            valNew.Text = "";
        }

        private void btnOk_MouseUp(object sender, MouseButtonEventArgs e) {
            btnOk.Selected = false;
            NewName = valNew.Text;
            Close();
        }
        private void BtnCancel_MouseUp(object sender, MouseButtonEventArgs e) {
            btnCancel.Selected= false;
            NewName = "";
            Close();
        }

    }
}
