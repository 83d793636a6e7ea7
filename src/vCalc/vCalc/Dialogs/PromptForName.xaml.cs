/*
 * Modal prompt for a schedule name: it shows the current name when there is one and collects a new
 * one. Clicking OK or pressing Return stores the typed text in NewName; Cancel sets NewName to
 * empty. After the window closes, the caller reads NewName, which is empty both after Cancel and
 * after a blank entry.
 */
using System.Data.SQLite;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using vCalc;


namespace vCalc.Dialogs
{
    /// <summary>
    /// Interaction logic for PromptForName.xaml
    /// </summary>
    public partial class PromptForName : Window
    {
        public string NewName { get; set; } = "";
        private string currentName = "";

        /// <summary>
        /// CurrentName is only read; the window never writes back through the ref parameter.
        /// </summary>
        public PromptForName(ref string CurrentName)
        {
            InitializeComponent();
            Icon = ZenbeRel.res.imageSourceIcon("CM_Icon");
            Title = "Enter schedule name";
            currentName = CurrentName;
            btnOk.MouseUp += btnOk_MouseUp;
            btnCancel.MouseUp += BtnCancel_MouseUp;
            valNew.PreviewKeyDown += ValNew_PreviewKeyDown;
            this.Topmost = true;
            localize();
        }

        private void ValNew_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            // Marking the key handled stops Return from reaching other handlers, and the key then
            // works like OK.
            if (e.Key ==Key.Return)
            {
                e.Handled= true;
                NewName = valNew.Text;
                Close();
            }

        }

        private void localize()
        {
            lblOld.Text = ZenbeRel.res.Str("Current schedule name");
            lblNew.Text = ZenbeRel.res.Str("New schedule name");
            valOld.Text = currentName;
            // With no current name, the old-name label and box are collapsed and typing starts in
            // the new-name box.
            if (currentName == "")
            {
                lblOld.Visibility = valOld.Visibility = Visibility.Collapsed;
                valNew.Focus();
            }
            else
            {
                // If the old-name box is disabled it cannot take focus, so focus moves to the
                // new-name box.
                if (!valOld.IsEnabled)
                {
                    valNew.Focus();
                }
                else
                {
                    valOld.Focus();
                }
            }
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
