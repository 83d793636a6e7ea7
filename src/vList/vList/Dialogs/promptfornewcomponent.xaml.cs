/*
 * Asks for a new component name under a given category and leaves it in NewName when the window
 * closes. OK and Enter copy the text box into NewName. Cancel sets it to an empty string, and any
 * other close leaves it empty too, since NewName starts empty.
 */
using System.Windows;


namespace vList.Dialogs
{
    /// <summary>
    /// Interaction logic for PromptForNewComponent.xaml
    /// </summary>
    public partial class PromptForNewComponent : Window
    {

        public string NewName { get; set; } = "";
        public string category { get; set; } = "";

        public PromptForNewComponent(string cat)
        {
            InitializeComponent();
            // category must be set before localize, which builds the label text from it.
            this.category = cat;
            Icon = ZenbeRel.res.imageSourceIcon("CM_Icon");
            btnOk.MouseUp += new System.Windows.Input.MouseButtonEventHandler(btnOk_MouseUp);
            btnCancel.MouseUp += new System.Windows.Input.MouseButtonEventHandler(BtnCancel_MouseUp);
            valNew.PreviewKeyDown += ValNew_PreviewKeyDown;
            localize();
            valNew.Focus();
            valNew.Text = "";     //force text removal 

        }

        private void ValNew_PreviewKeyDown(object sender, System.Windows.Input.KeyEventArgs e)
        {
            if (e.Key == System.Windows.Input.Key.Return)
            {
                // Marking Enter handled stops it reaching other handlers. Enter accepts the text
                // exactly as OK does, without trimming.
                e.Handled = true;
                NewName = valNew.Text;
                this.Close();
            }
        }
        private void localize()
        {
            lblNew.Text = ZenbeRel.res.Str("New Component Name");
            Title = ZenbeRel.res.Str("Add Component");
            lbl1.Text = ZenbeRel.res.Str("Current Category is ") + category;

        }

        private void btnOk_MouseUp(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            btnOk.Selected = false;
            NewName = valNew.Text;
            Close();
        }

        private void BtnCancel_MouseUp(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            btnCancel.Selected = false;
            NewName = "";
            Close();
        }


    }
}
