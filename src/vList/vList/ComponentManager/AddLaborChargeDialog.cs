/*
 * Builds in code a window that adds a labor charge for one category from a chosen subcategory,
 * schedule, finish and size. The first three lists are filled with the valid values the labor
 * parts table reports for the category. The size list holds key/value pairs. Every selection
 * change reruns validate, which enables OK only when all four choices are set and that combination
 * does not already exist. OK inserts the row and sets DialogResult to true, or revalidates if the
 * insert reports failure.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace vList.ComponentManager
{
    public class AddLaborChargeDialog : Window
    {
        /// <summary>
        /// Fixed at construction and used for the list lookups, the existence check and the insert,
        /// so every query stays scoped to the same category.
        /// </summary>
        readonly string category;
        readonly ComboBox cbSubcategory = new ComboBox() { MinWidth = 160, Margin = new Thickness(0, 0, 0, 8) };
        readonly ComboBox cbSchedule = new ComboBox() { MinWidth = 160, Margin = new Thickness(0, 0, 0, 8) };
        readonly ComboBox cbFinish = new ComboBox() { MinWidth = 160, Margin = new Thickness(0, 0, 0, 8) };
        /// <summary>
        /// Items are shown by their Value and selected by their Key, so SelectedValue is the key,
        /// which is later cast to long; the items must therefore carry a long Key.
        /// </summary>
        readonly ComboBox cbSize = new ComboBox() { MinWidth = 160, Margin = new Thickness(0, 0, 0, 8), DisplayMemberPath = "Value", SelectedValuePath = "Key" };
        readonly TextBlock txtError = new TextBlock() { Foreground = Brushes.Red, Margin = new Thickness(0, 0, 0, 8), TextWrapping = TextWrapping.Wrap };
        /// <summary>
        /// Starts disabled and is enabled only by validate once all four lists have a selection;
        /// IsDefault lets Enter press it when enabled.
        /// </summary>
        readonly Button btnOk = new Button() { MinWidth = 70, Margin = new Thickness(0, 0, 8, 0), IsDefault = true, IsEnabled = false };

        public AddLaborChargeDialog(string category)
        {
            this.category = category;
            this.Title = ZenbeRel.res.Str("Add Labor Charge") + " - " + category;
            this.SizeToContent = SizeToContent.WidthAndHeight;
            this.ResizeMode = ResizeMode.NoResize;
            this.WindowStartupLocation = WindowStartupLocation.CenterScreen;

            cbSubcategory.ItemsSource = vListData.table.partsNumberLabor.getValidValues(category, "subcategory");
            cbSchedule.ItemsSource = vListData.table.partsNumberLabor.getValidValues(category, "schedule");
            cbFinish.ItemsSource = vListData.table.partsNumberLabor.getValidValues(category, "finish");
            cbSize.ItemsSource = vListData.table.sizes.readForPopupPickALaborCharge();
            cbSize.SelectionChanged += (s, e) => validate();
            cbSubcategory.SelectionChanged += (s, e) => validate();
            cbSchedule.SelectionChanged += (s, e) => validate();
            cbFinish.SelectionChanged += (s, e) => validate();

            btnOk.Content = ZenbeRel.res.Str("OK");
            btnOk.Click += (obj, ev) =>
            {
                // The casts rely on validate having enabled OK only with all four selections set,
                // so none of them is null here.
                if (!vListData.table.partsNumberLabor.insert(category,
                    (string)cbSubcategory.SelectedItem,
                    (string)cbSchedule.SelectedItem,
                    (string)cbFinish.SelectedItem,
                    (long)cbSize.SelectedValue))
                {
                    // When the insert fails the dialog stays open, and rerunning validate
                    // refreshes the button and error text, for example showing the duplicate
                    // message if the row now exists.
                    validate();
                    return;
                }
                DialogResult = true;
            };
            // IsCancel lets Escape or this button close the window without a true DialogResult.
            Button btnCancel = new Button() { Content = ZenbeRel.res.Str("Cancel"), MinWidth = 70, IsCancel = true };
            StackPanel panel2 = new StackPanel() { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right };
            panel2.Children.Add(btnOk);
            panel2.Children.Add(btnCancel);

            StackPanel panel = new StackPanel() { Margin = new Thickness(12) };
            panel.Children.Add(new TextBlock() { Text = ZenbeRel.res.Str("Subcategory") });
            panel.Children.Add(cbSubcategory);
            panel.Children.Add(new TextBlock() { Text = ZenbeRel.res.Str("Schedule") });
            panel.Children.Add(cbSchedule);
            panel.Children.Add(new TextBlock() { Text = ZenbeRel.res.Str("Finish") });
            panel.Children.Add(cbFinish);
            panel.Children.Add(new TextBlock() { Text = ZenbeRel.res.Str("Size") });
            panel.Children.Add(cbSize);
            panel.Children.Add(txtError);
            panel.Children.Add(panel2);
            this.Content = panel;
        }
        void validate()
        {
            txtError.Text = "";
            // Size is tested through SelectedValue because that key, not the displayed item, is
            // what gets cast and stored.
            bool allSelected = cbSubcategory.SelectedItem != null && cbSchedule.SelectedItem != null && cbFinish.SelectedItem != null && cbSize.SelectedValue != null;
            btnOk.IsEnabled = allSelected;
            // The existence query runs only when allSelected is true, so the casts never see a
            // null selection.
            if(allSelected && vListData.table.partsNumberLabor.exists(category, (string)cbSubcategory.SelectedItem, (string)cbSchedule.SelectedItem, (string)cbFinish.SelectedItem, (long)cbSize.SelectedValue))
            {
                txtError.Text = ZenbeRel.res.Str("This labor charge already exists.");
                btnOk.IsEnabled = false;
            }
        }
    }
}
