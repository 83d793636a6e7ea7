/*
 * Collects a kit name plus either an existing subcategory key or a new subcategory name. The
 * dropdown lists the caller's subcategories with a sentinel "new" entry appended. TryAccept checks
 * the input and fills the result properties, and OK and Enter both lead to it. IsCanceled starts
 * true, so closing the window any way other than a successful TryAccept reads as cancelled.
 */
#nullable disable
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Input;

namespace vList.Dialogs
{
    public partial class SaveKitDialog : Window
    {
        /// <summary>
        /// This sentinel key marks the "new subcategory" entry; an existing subcategory with this
        /// key would make the Add below throw ArgumentException.
        /// </summary>
        private const string NewSubCatKey = "__new__";

        public bool IsCanceled { get; private set; } = true;
        public string SelectedSubCatGid { get; private set; } = "";
        public string NewSubCatName { get; private set; } = "";
        public string KitName { get; private set; } = "";

        public SaveKitDialog(Dictionary<string, string> existingSubCategories)
        {
            InitializeComponent();

            // Build combo source: existing subcategories + “New…” option at the bottom
            var items = new Dictionary<string, string>(existingSubCategories);
            items.Add(NewSubCatKey, "-- New subcategory… --");
            cbxSubCategory.ItemsSource = items;
            // Index 0 is the first existing subcategory, or the sentinel when the caller passed an
            // empty dictionary.
            cbxSubCategory.SelectedIndex = 0;

            btnOk.MouseUp     += BtnOk_MouseUp;
            btnCancel.MouseUp += BtnCancel_MouseUp;
            txtKitName.PreviewKeyDown += TxtKitName_PreviewKeyDown;
            this.Topmost = true;
        }

        private void CbxSubCategory_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
        {
            // Choosing the sentinel shows the new-name label and textbox and moves focus there;
            // otherwise they collapse and focus goes to the kit name.
            bool isNew = (string)cbxSubCategory.SelectedValue == NewSubCatKey;
            lblNewSubCat.Visibility = isNew ? Visibility.Visible : Visibility.Collapsed;
            txtNewSubCat.Visibility = isNew ? Visibility.Visible : Visibility.Collapsed;
            if (isNew) txtNewSubCat.Focus();
            else       txtKitName.Focus();
        }

        private void TxtKitName_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Enter)
            {
                e.Handled = true;
                TryAccept();
            }
        }

        private void BtnOk_MouseUp(object sender, MouseButtonEventArgs e)
        {
            btnOk.Selected = false;
            TryAccept();
        }

        private void BtnCancel_MouseUp(object sender, MouseButtonEventArgs e)
        {
            btnCancel.Selected = false;
            IsCanceled = true;
            this.Close();
        }

        private void TryAccept()
        {
            // With the sentinel chosen and a blank new name, focus moves to that box and the
            // dialog stays open; with an existing key, it is kept and NewSubCatName is cleared.
            string chosen = (string)cbxSubCategory.SelectedValue;

            if (chosen == NewSubCatKey)
            {
                if (string.IsNullOrWhiteSpace(txtNewSubCat.Text)) { txtNewSubCat.Focus(); return; }
                NewSubCatName    = txtNewSubCat.Text.Trim();
                SelectedSubCatGid = "";
            }
            else
            {
                SelectedSubCatGid = chosen;
                NewSubCatName     = "";
            }

            // The subcategory fields are already set when a blank kit name returns here, but
            // IsCanceled stays true until both checks pass.
            if (string.IsNullOrWhiteSpace(txtKitName.Text)) { txtKitName.Focus(); return; }
            KitName    = txtKitName.Text.Trim();
            IsCanceled = false;
            this.Close();
        }
    }
}
