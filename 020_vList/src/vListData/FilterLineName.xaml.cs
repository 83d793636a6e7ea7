/*
 * Edits the line-name part of a shared CopyAdvancedFilter. Names come from availableLineNames, and
 * those already in filter.LineNames are preselected when the window opens. OK stores the current
 * selection, Clear stores an empty list, and Cancel changes nothing. The dialog result tells the
 * caller which of these happened.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using ZenbeRel;

namespace vListData
{
    public partial class FilterLineName : Window
    {
        /// <summary>
        /// This holds the caller's instance, so assignments to LineNames made here persist after
        /// the window closes.
        /// </summary>
        private readonly CopyAdvancedFilter filter;

        public FilterLineName(CopyAdvancedFilter filter)
        {
            InitializeComponent();
            this.Icon = res.imageSourceIcon("vList_icon");
            this.filter = filter;

            localize();

            this.lstTypes.ItemsSource = this.filter.availableLineNames();

            // Pre-select previously filtered items
            foreach (object item in this.lstTypes.Items)
            {
                // Items must be strings for this cast; a stored name missing from the available
                // list simply has nothing to select.
                if (filter.LineNames.Contains((string)item))
                    this.lstTypes.SelectedItems.Add(item);
            }
        }

        private void localize()
        {
            this.Title = res.Str("Filter by Line Name");
            lblInstructions.Text = res.Str("Select the line name(s) to include (none selected - all).");
            btnClear.Text = res.Str("Clear");
            btnOk.Text = res.Str("OK");
            btnCancel.Text = res.Str("Cancel");
        }

        private void ok_Click(object sender, EventArgs e)
        {
            // Builds a new list from the selected strings; choosing none yields an empty list.
            this.filter.LineNames = this.lstTypes.SelectedItems.Cast<string>().ToList();
            this.DialogResult = true;
        }

        private void cancel_Click(object sender, EventArgs e)
        {
            this.DialogResult = false;
        }

        private void clear_Click(object sender, EventArgs e)
        {
            this.lstTypes.SelectedItems.Clear();
            this.filter.LineNames = new List<string>();
            // Clear reports true, so the caller treats the cleared filter as accepted, just as it
            // would after OK.
            this.DialogResult = true;
        }
    }
}
