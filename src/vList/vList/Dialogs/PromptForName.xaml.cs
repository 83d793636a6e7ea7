/*
 * Prompts for a single name: the constructor stores the given current name for display and wires
 * the OK and Cancel buttons and the Enter key, each of which closes the window. OK and Enter copy
 * the text box into NewName and Cancel sets it to an empty string. Closing any other way leaves
 * the empty default, so callers read an empty result as no name.
 */
using ControlLib;
using System.Windows;
using System.Windows.Input;
using ZenbeRel;

namespace vList.Dialogs
{
    public partial class PromptForName : Window
    {
        public string NewName { get; set; } = "";
        private readonly string currentName = "";

        /// <summary>
        /// The ref argument is only read; nothing set here reaches the caller's variable.
        /// </summary>
        public PromptForName(ref string CurrentName)
        {
            InitializeComponent();
            Icon = ZenbeRel.res.imageSourceIcon("CM_Icon");
            Title = "Enter schedule name";
            currentName = CurrentName;
            btnOk.MouseUp += btnOk_MouseUp; ;
            btnCancel.MouseUp += BtnCancel_MouseUp;
            valNew.PreviewKeyDown += ValNew_PreviewKeyDown;
            Topmost = true;
            localize();
        }

        private void ValNew_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Return)
            {
                e.Handled = true;
                NewName = valNew.Text;
                Close();
            }
        }

        private void localize()
        {
            lblOld.Text = ZenbeRel.res.Str("Current schedule name");
            lblNew.Text = ZenbeRel.res.Str("New schedule name");
            valOld.Text = currentName;

            // An empty current name hides the old-name row and puts focus in the new-name box.
            if (currentName == "")
            {
                lblOld.Visibility = valOld.Visibility = Visibility.Collapsed;
                valNew.Focus();
            }
            else if (!(valOld.IsEnabled))
                valNew.Focus();
            else
                valOld.Focus();

            // The new-name box always starts empty, even when a current name is shown.
            valNew.Text = "";
        }

        private void btnOk_MouseUp(object sender, MouseButtonEventArgs e)
        {
            btnOk.Selected = false;
            NewName = valNew.Text;
            Close();
        }

        private void BtnCancel_MouseUp(object sender, MouseButtonEventArgs e)
        {
            btnCancel.Selected = false;
            NewName = "";
            Close();
        }
    }
}
