/*
 * Collects a kit name plus either an existing subcategory key or the name of a new subcategory,
 * and reports the choice through read-only properties after the window closes. A sentinel entry at
 * the end of the dropdown switches the dialog into new-subcategory mode, which shows an extra
 * label and text box. Enter in the kit name box and the OK button run the same validation in
 * TryAccept. Cancel, or any other way of closing, leaves IsCanceled true.
 */
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;

namespace vList.Dialogs
{
    public partial class SaveKitDialog : Window
    {
        // Sentinel value in the ComboBox meaning "create new subcategory"
        private const string NewSubCatKey = "__new__";

        /// <summary>
        /// Starts true, so any close that skips TryAccept, including the title bar button, reads as
        /// cancelled.
        /// </summary>
        public bool IsCanceled { get; private set; } = true;
        public string SelectedSubCatGid { get; private set; } = "";
        public string NewSubCatName { get; private set; } = "";
        public string KitName { get; private set; } = "";

        public SaveKitDialog(Dictionary<string, string> existingSubCategories)
        {
            InitializeComponent();

            // Build dropdown: existing subcats + "New..." at the bottom
            var items = new Dictionary<string, string>(existingSubCategories);
            // Copying keeps the caller's dictionary free of the sentinel. Add throws
            // ArgumentException if the caller's dictionary already uses the sentinel as a key.
            items.Add(NewSubCatKey, "-- New subcategory… --");
            cbxSubCategory.ItemsSource = items;
            // Index 0 is the first existing subcategory, or the sentinel when the dictionary
            // passed in is empty.
            cbxSubCategory.SelectedIndex = 0;

            btnOk.MouseUp += BtnOk_MouseUp;
            btnCancel.MouseUp += BtnCancel_MouseUp;
            txtKitName.PreviewKeyDown += TxtKitName_PreviewKeyDown;

            Topmost = true;
        }

        private void CbxSubCategory_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            bool isNew = (string)cbxSubCategory.SelectedValue == NewSubCatKey;
            lblNewSubCat.Visibility = isNew ? Visibility.Visible : Visibility.Collapsed;
            txtNewSubCat.Visibility = isNew ? Visibility.Visible : Visibility.Collapsed;
            if (isNew) txtNewSubCat.Focus();
            else txtKitName.Focus();
        }

        private void TxtKitName_PreviewKeyDown(object sender, System.Windows.Input.KeyEventArgs e)
        {
            if (e.Key == System.Windows.Input.Key.Return)
            {
                e.Handled = true;
                TryAccept();
            }
        }

        private void BtnOk_MouseUp(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            btnOk.Selected = false;
            TryAccept();
        }

        private void BtnCancel_MouseUp(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            btnCancel.Selected = false;
            IsCanceled = true;
            Close();
        }

        private void TryAccept()
        {
            // SelectedValue is used as the dictionary key, which is either a subcategory id or the
            // sentinel.
            string subSel = (string)cbxSubCategory.SelectedValue;

            if (subSel == NewSubCatKey)
            {
                // Validation stops at the first empty field, focuses it and returns without
                // closing. After success, exactly one of SelectedSubCatGid and NewSubCatName is
                // non-empty, and both names are trimmed.
                if (string.IsNullOrWhiteSpace(txtNewSubCat.Text))
                {
                    txtNewSubCat.Focus();
                    return;
                }
                NewSubCatName = txtNewSubCat.Text.Trim();
                SelectedSubCatGid = "";
            }
            else
            {
                SelectedSubCatGid = subSel;
                NewSubCatName = "";
            }

            if (string.IsNullOrWhiteSpace(txtKitName.Text))
            {
                txtKitName.Focus();
                return;
            }

            KitName = txtKitName.Text.Trim();
            IsCanceled = false;
            Close();
        }
    }
}
