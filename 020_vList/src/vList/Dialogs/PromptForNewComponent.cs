/*
 * Asks for a new component name within the given category and leaves the result in NewName for the
 * caller to read after the window closes. OK or Enter stores the textbox text, and Cancel stores
 * an empty string. Closing any other way leaves NewName at its initial empty value.
 */
#nullable disable
using System.Windows;
using System.Windows.Input;

namespace vList.Dialogs
{
   public partial class PromptForNewComponent : Window
   {
      public string NewName { get; set; } = "";
      public string category { get; set; } = "";


      public PromptForNewComponent(string cat)
      {
            InitializeComponent();
            category = cat;
            Icon = ZenbeRel.res.imageSourceIcon("CM_Icon");
            btnOk.MouseUp += btnOk_MouseUp;

            btnCancel.MouseUp += BtnCancel_MouseUp;
            valNew.PreviewKeyDown += ValNew_PreviewKeyDown;
            localize();
            // The textbox gets keyboard focus so the user can type at once.
            this.valNew.Focus();
            this.valNew.Text = "";
        }

        private void ValNew_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            // PreviewKeyDown tunnels ahead of the textbox's own key handling; marking Enter
            // handled stops it reaching the textbox and accepts the name.
            if(e.Key == Key.Enter) {
                e.Handled = true;
                NewName = this.valNew.Text;
                Close();
            }
        }
        private void localize()
        {
         lblNew.Text = ZenbeRel.res.Str("New Component Name");
         Title = ZenbeRel.res.Str("Add Component");
         lbl1.Text = ZenbeRel.res.Str("Current Category is ") +category;
        }

      private void btnOk_MouseUp(object sender, MouseButtonEventArgs e)
      {
         btnOk.Selected = false;
         // The text is stored as typed, with no trimming or empty check.
         NewName = this.valNew.Text;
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
