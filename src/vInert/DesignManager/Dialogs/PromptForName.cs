/*
 * Small window that asks for a new name and shows the current one, if there is one, above it.
 * Callers read NewName after the window closes. Enter or OK stores the field text, and Cancel
 * stores an empty string.
 */
using System.Windows;
using System.Windows.Input;
using ZenbeRel;

namespace DesignManager.Dialogs
{
    public partial class PromptForName : Window
    {
        /// <summary>
        /// Stays empty unless OK or Enter sets it, so closing the window any other way also yields
        /// an empty name.
        /// </summary>
        public string NewName { get; set; } = "";

        string currentName = "";
        //---------------------------------------------------------------------
        public PromptForName(ref string CurrentName)
        {
            this.InitializeComponent();

            Icon = res.imageSourceIcon("vInert_icon");
            Title = "enter a name name";
            // Only the value is read; the ref parameter is never assigned here.
            currentName = CurrentName;

            btnOk.MouseUp += btnOk_MouseUp;
            btnCancel.MouseUp += this.BtnCancel_MouseUp;
            valNew.PreviewKeyDown += ValNew_PreviewKeyDown;

            // Keeps the dialog above other windows.
            Topmost = true;

            localize();
        }


        private void ValNew_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            var t = e.OriginalSource;
            if (e.Key == Key.Enter)
            {
                e.Handled = true;
                NewName = valNew.Text;
                this.Close();
            }
        }


        //---------------------------------------------------------------------
        void localize()
        {
            lblOld.Text = res.Str("Current schedule name");
            lblNew.Text = res.Str("New schedule name");

            valOld.Text = currentName;

            // With no current name, the old-name row is hidden and focus goes to the new-name
            // field; otherwise focus goes to the old-name field if it is enabled.
            if (currentName == "")
            {
                lblOld.Visibility = valOld.Visibility = Visibility.Collapsed;
                valNew.Focus();

            }
            else if (!valOld.IsEnabled)
            {
                valNew.Focus();
            }
            else
            {
                valOld.Focus();
            }

            // The new-name field always starts empty.
            valNew.Text = "";
        }
        //---------------------------------------------------------------------
        private void btnOk_MouseUp(object sender, MouseButtonEventArgs e)
        {
            this.btnOk.Selected = false;
            NewName = valNew.Text;

            Close();
        }




        private void BtnCancel_MouseUp(object sender, MouseButtonEventArgs e)
        {
            this.btnCancel.Selected = false;
            NewName = "";

            Close();
        }
    }
}
