/*
 * Modal prompt for the name of a new component in a given category, with an optional EQL/Curve
 * toggle whose label follows its selected state. OK stores the typed text in NewName and Cancel
 * empties it; the caller reads NewName after the window closes.
 */
using System;
using System.Data.SQLite;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using vCalc;


namespace vCalc.Dialogs
{
    /// <summary>
    /// Interaction logic for PromptForNewComponent.xaml
    /// </summary>
    public partial class PromptForNewComponent : Window
    {
        public string NewName { get; set; } = "";
        public string category { get; set; } = "";
        /// <summary>
        /// noEQL hides the toggle and its label entirely; otherwise the toggle starts selected.
        /// </summary>
        public PromptForNewComponent(string cat, bool noEQL)
        {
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
            // Calling the handler directly syncs the label with the selected state, so it shows
            // "Use EQL" before any click.
            BtnEQL_Click(null, null);
            btnEQL.Visibility = lblEQL.Visibility = noEQL ? Visibility.Collapsed : Visibility.Visible;
        }

        private void BtnEQL_Click(object sender, EventArgs e)
        {
            lblEQL.Text = (btnEQL.Selected) ? ZenbeRel.res.Str("Use EQL") : ZenbeRel.res.Str("Use Curve");
        }

        private void localize()
        {
            lblNew.Text = ZenbeRel.res.Str("New Component Name");
            Title = ZenbeRel.res.Str("Add Component");
            // Depends on category being assigned earlier in the constructor, before localize runs.
            lbl1.Text = ZenbeRel.res.Str("Current Category is ") + category;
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
