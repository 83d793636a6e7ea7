/*
 * Edits the line-name list of a CopyAdvancedFilter in place. The constructor fills a multi-select
 * list from filter.availableLineNames() and preselects the names already in filter.LineNames. OK
 * writes the selection back, Clear empties the list, and Cancel leaves the filter as it was. The
 * instructions tell the user that selecting nothing includes all names.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Collections.Generic;
using System.Linq;

namespace vListData
{
    public partial class FilterLineName : Window
    {
        private readonly CopyAdvancedFilter filter;

        public FilterLineName(CopyAdvancedFilter filter)
        {
            InitializeComponent();
            Icon = ZenbeRel.res.imageSourceIcon("vList_icon");
            this.filter = filter;
            localize();

            lstTypes.ItemsSource = filter.availableLineNames();
            // This runs after ItemsSource is set so Items holds the names, which are matched to
            // the stored list by string equality.
            foreach (string item in lstTypes.Items)
            {
                if (filter.LineNames.Contains(item))
                    lstTypes.SelectedItems.Add(item);
            }
        }

        private void localize()
        {
            Title = ZenbeRel.res.Str("Filter by Line Name");
            lblInstructions.Text = ZenbeRel.res.Str("Select the line name(s) to include (none selected - all).");
            btnClear.Text = ZenbeRel.res.Str("Clear");
            btnOk.Text = ZenbeRel.res.Str("OK");
            btnCancel.Text = ZenbeRel.res.Str("Cancel");
        }

        private void ok_Click(object sender, EventArgs e)
        {
            filter.LineNames = lstTypes.SelectedItems.Cast<string>().ToList();
            DialogResult = true;
        }

        private void cancel_Click(object sender, EventArgs e)
        {
            DialogResult = false;
        }

        private void clear_Click(object sender, EventArgs e)
        {
            lstTypes.SelectedItems.Clear();
            filter.LineNames = new List<string>();
            // Clear closes the dialog with true, so the caller sees the emptied list as an
            // accepted change, not a cancel.
            DialogResult = true;
        }
    }
}
