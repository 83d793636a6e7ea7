/*
 * Asks for a new component name within a given category and returns it through NewName once the
 * window closes: OK copies the text, and Cancel leaves an empty string. An EQL toggle starts
 * selected and its label follows its state. The toggle and its label are collapsed when the caller
 * passes noEQL.
 */
using System;
using System.Windows;
using System.Windows.Input;

namespace vCalc.Dialogs {
    /// <summary>
    /// Interaction logic for promptForNewComponent.xaml
    /// </summary>
    public partial class PromptForNewComponent : Window {

        public string NewName { get; set; } = "";
        public string category { get; set; } = "";

        public PromptForNewComponent(string cat, bool noEQL) {
            InitializeComponent();
            category = cat;
            Icon = ZenbeRel.res.imageSourceIcon("CM_Icon");
            btnOk.MouseUp += btnOk_MouseUp;
            btnCancel.MouseUp += BtnCancel_MouseUp;
            btnEQL.Click += BtnEQL_Click;
            localize();
            valNew.Focus();
            valNew.Text = "";
            btnEQL.Selected = true;
            // Called directly with null arguments, which the handler never reads, so the label
            // shows "Use EQL" to match the Selected state set just above before any click.
            BtnEQL_Click(null, null);
            btnEQL.Visibility = lblEQL.Visibility = noEQL ? Visibility.Collapsed : Visibility.Visible;      //if the computation is not possible due to its EQL parameters
        }

        private void BtnEQL_Click(object sender, EventArgs e) {
            lblEQL.Text = btnEQL.Selected ? ZenbeRel.res.Str("Use EQL") : ZenbeRel.res.Str("Use Curve");
        }

        private void localize() {
            lblNew.Text = ZenbeRel.res.Str("New Component Name");
            Title = ZenbeRel.res.Str("Add Component");
            lbl1.Text = ZenbeRel.res.Str("Current Category is ") + category;
        }

        private void btnOk_MouseUp(object sender, MouseButtonEventArgs e) {
            btnOk.Selected = false;
            NewName = valNew.Text;
            Close();
        }
        private void BtnCancel_MouseUp(object sender, MouseButtonEventArgs e) {
            btnCancel.Selected = false;
            NewName = "";
            Close();
        }

    }
}
