/*
 * Asks for a schedule name, showing the current name above an empty field for the new one. OK or
 * Enter stores the new field's text in NewName and closes the window; Cancel sets NewName to empty
 * and closes. The caller reads NewName after the window closes, so an empty value can come from
 * either Cancel or an empty entry. The ref parameter is only read.
 */
using Newtonsoft.Json.Linq;
using Newtonsoft.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using ZenbeRel;
using BelsaVia;

namespace DesignManager.Dialogs
{
    /// <summary>
    /// Interaction logic for PromptForName.xaml
    /// </summary>
    public partial class PromptForName : Window
    {
        public string NewName { get; set; } = "";
        private string currentName = "";
        public PromptForName(ref string CurrentName)
        {
            InitializeComponent();
            Icon = res.imageSourceIcon("vInert_icon");
            this.Title = "enter a name name";
            currentName = CurrentName;
            btnOk.MouseUp += btnOk_MouseUp;
            btnCancel.MouseUp += BtnCancel_MouseUp;
            valNew.PreviewKeyDown += ValNew_PreviewKeyDown;
            // Keeps the prompt above other windows.
            this.Topmost = true;
            localize();
        }

        /// <summary>
        /// Enter confirms just like the OK button.
        /// </summary>
        private void ValNew_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            var tb = e.OriginalSource as TextBox;
            if (e.Key == Key.Return)
            {
                e.Handled = true;
                NewName = valNew.Text;
                this.Close();
                return;
            }
        }

        private void localize()
        {
            lblOld.Text = res.Str("Current schedule name");
            lblNew.Text = res.Str("New schedule name");
            valOld.Text = currentName;
            // With no current name, the old-name row is hidden and focus goes to the new field.
            // When the old field is disabled, focus also goes to the new field; otherwise it goes
            // to the old field.
            if(currentName=="")
            {
                lblOld.Visibility = valOld.Visibility = Visibility.Collapsed;
                valNew.Focus();
            }
            else if(!valOld.IsEnabled)
            {
                valNew.Focus();
            }
            else
            {
                valOld.Focus();
            }
            // The new field always starts empty.
            valNew.Text = "";
        }

        //***********************************
        private void btnOk_MouseUp(object sender, MouseButtonEventArgs e)
        {
            btnOk.Selected = false;
            NewName = valNew.Text;
            this.Close();
        }

        //*******************************************
        private void BtnCancel_MouseUp(object sender, MouseButtonEventArgs e)
        {
            btnCancel.Selected = false;
            NewName = "";
            this.Close();
        }
    }
}
