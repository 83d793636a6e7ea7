/*
 * Lets the user choose which colors a shared CopyAdvancedFilter keeps. The constructor lists the
 * filter's available colors and reselects those already in filter.Colors. OK and Clear write the
 * choice back into that same filter object, and each button sets a dialog result that the caller
 * can test.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using ZenbeRel;

namespace vListData
{
    public partial class FilterColor : Window
    {
        /// <summary>
        /// This is the caller's own filter object, so OK and Clear change the caller's state
        /// directly.
        /// </summary>
        private readonly CopyAdvancedFilter filter;

        public FilterColor(CopyAdvancedFilter filter)
        {
            InitializeComponent();
            this.Icon = res.imageSourceIcon("vList_icon");
            this.filter = filter;

            localize();

            this.lstTypes.ItemsSource = this.filter.availableColors();

            // Pre-select previously filtered items
            foreach (object item in this.lstTypes.Items)
            {
                // Each item is cast to string, so availableColors must yield strings, and an item
                // is reselected only when filter.Colors holds an equal string.
                if (filter.Colors.Contains((string)item))
                    this.lstTypes.SelectedItems.Add(item);
            }
        }

        private void localize()
        {
            this.Title = res.Str("Filter by Color");
            lblInstructions.Text = res.Str("Select the color(s) to include (none selected - all).");
            btnClear.Text = res.Str("Clear");
            btnOk.Text = res.Str("OK");
            btnCancel.Text = res.Str("Cancel");
        }

        private void ok_Click(object sender, EventArgs e)
        {
            // A new list replaces the old one; with nothing selected this stores an empty list.
            this.filter.Colors = this.lstTypes.SelectedItems.Cast<string>().ToList();
            // Setting DialogResult closes a window opened with ShowDialog and becomes its return
            // value.
            this.DialogResult = true;
        }

        private void cancel_Click(object sender, EventArgs e)
        {
            this.DialogResult = false;
        }

        private void clear_Click(object sender, EventArgs e)
        {
            this.lstTypes.SelectedItems.Clear();
            this.filter.Colors = new List<string>();
            this.DialogResult = true;
        }
    }
}
