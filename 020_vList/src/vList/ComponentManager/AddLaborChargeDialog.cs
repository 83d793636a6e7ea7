/*
 * Builds a modal form in code for adding one labor charge to the given category. Four combo boxes
 * are filled from the labor parts table and the size table, and every selection change reruns
 * validate. validate keeps OK disabled until all four values are chosen and that combination is
 * not already stored. Clicking OK inserts the row: a failed insert reruns validate and leaves the
 * dialog open, while success sets DialogResult to true.
 */
using System.Windows;
using System.Windows.Controls;

namespace vList.ComponentManager
{
    public class AddLaborChargeDialog : Window
    {
        /// <summary>
        /// Fixed at construction and passed to every lookup, exists check and insert, so the dialog
        /// only ever works within this one category.
        /// </summary>
        private readonly string category;
        private readonly ComboBox cbSubcategory;
        private readonly ComboBox cbSchedule;
        private readonly ComboBox cbFinish;
        private readonly ComboBox cbSize;
        private readonly TextBlock txtError;
        private readonly Button btnOk;

        public AddLaborChargeDialog(string category)
        {
            this.category = category;
            Title = ZenbeRel.res.Str("Add Labor Charge") + " - " + category;
            SizeToContent = SizeToContent.WidthAndHeight;
            ResizeMode = ResizeMode.NoResize;
            WindowStartupLocation = WindowStartupLocation.CenterOwner;

            cbSubcategory = new ComboBox { MinWidth = 160, Margin = new Thickness(0, 0, 0, 8) };
            cbSchedule = new ComboBox { MinWidth = 160, Margin = new Thickness(0, 0, 0, 8) };
            cbFinish = new ComboBox { MinWidth = 160, Margin = new Thickness(0, 0, 0, 8) };
            // Size items are shown by their Value and identified by their Key, so SelectedValue is
            // the key that is later cast to long for the table calls.
            cbSize = new ComboBox { MinWidth = 160, Margin = new Thickness(0, 0, 0, 8), DisplayMemberPath = "Value", SelectedValuePath = "Key" };
            txtError = new TextBlock { Foreground = System.Windows.Media.Brushes.Red, Margin = new Thickness(0, 0, 0, 8), TextWrapping = TextWrapping.Wrap };
            // Starts disabled so that Enter, which triggers the default button, cannot insert
            // anything before validate has run.
            btnOk = new Button { Content = ZenbeRel.res.Str("OK"), MinWidth = 70, Margin = new Thickness(0, 0, 8, 0), IsDefault = true, IsEnabled = false };

            // Populate combo boxes
            cbSubcategory.ItemsSource = vListData.table.partsNumberLabor.getValidValues(category, "subcategory");
            cbSchedule.ItemsSource = vListData.table.partsNumberLabor.getValidValues(category, "schedule");
            cbFinish.ItemsSource = vListData.table.partsNumberLabor.getValidValues(category, "finish");
            cbSize.ItemsSource = vListData.table.sizes.readForPopupPickALaborCharge();

            cbSize.SelectionChanged += (s, e) => validate();
            cbSubcategory.SelectionChanged += (s, e) => validate();
            cbSchedule.SelectionChanged += (s, e) => validate();
            cbFinish.SelectionChanged += (s, e) => validate();

            btnOk.Click += (s, e) =>
            {
                // If insert returns false, validate is rerun so the error text and the enabled
                // state match the table, and DialogResult stays unset so the window remains open.
                bool inserted = vListData.table.partsNumberLabor.insert(category,
                    cbSubcategory.SelectedItem as string,
                    cbSchedule.SelectedItem as string,
                    cbFinish.SelectedItem as string,
                    (long)cbSize.SelectedValue);
                if (!inserted)
                {
                    validate();
                    return;
                }
                DialogResult = true;
            };

            var btnCancel = new Button { Content = ZenbeRel.res.Str("Cancel"), MinWidth = 70, IsCancel = true };
            var btnPanel = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right };
            btnPanel.Children.Add(btnOk);
            btnPanel.Children.Add(btnCancel);

            var root = new StackPanel { Margin = new Thickness(12) };
            root.Children.Add(new TextBlock { Text = ZenbeRel.res.Str("Subcategory") });
            root.Children.Add(cbSubcategory);
            root.Children.Add(new TextBlock { Text = ZenbeRel.res.Str("Schedule") });
            root.Children.Add(cbSchedule);
            root.Children.Add(new TextBlock { Text = ZenbeRel.res.Str("Finish") });
            root.Children.Add(cbFinish);
            root.Children.Add(new TextBlock { Text = ZenbeRel.res.Str("Size") });
            root.Children.Add(cbSize);
            root.Children.Add(txtError);
            root.Children.Add(btnPanel);

            Content = root;
        }

        private void validate()
        {
            // Cleared first so that a duplicate message from an earlier selection does not linger
            // after the choice changes.
            txtError.Text = "";
            bool allSelected = cbSubcategory.SelectedItem != null &&
                               cbSchedule.SelectedItem != null &&
                               cbFinish.SelectedItem != null &&
                               cbSize.SelectedValue != null;
            btnOk.IsEnabled = allSelected;

            // The table is only queried once all four values exist, because the size key is
            // unboxed to long and a null SelectedValue would throw.
            if (allSelected)
            {
                bool exists = vListData.table.partsNumberLabor.exists(category,
                    cbSubcategory.SelectedItem as string,
                    cbSchedule.SelectedItem as string,
                    cbFinish.SelectedItem as string,
                    (long)cbSize.SelectedValue);
                // A duplicate overrides the all-selected result. For example, picking the same
                // subcategory, schedule, finish and size as a stored row shows the message and
                // keeps OK disabled.
                if (exists)
                {
                    txtError.Text = ZenbeRel.res.Str("This labor charge already exists.");
                    btnOk.IsEnabled = false;
                }
            }
        }
    }
}
