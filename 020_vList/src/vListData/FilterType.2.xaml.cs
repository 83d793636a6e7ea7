/*
 * Edits the tab-type part of a shared CopyAdvancedFilter. Each available type is shown through
 * res.Str but kept as its raw value in a TypeItem. Preselection and saving both use that raw
 * value, so the stored filter never holds localized text. OK and Clear write back to the filter
 * and return true, and Cancel returns false.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using ZenbeRel;

namespace vListData
{
    public partial class FilterType : Window
    {
        /// <summary>
        /// Value is what the filter stores and compares. Display is the translated text, which
        /// ToString returns so the ListBox shows it.
        /// </summary>
        public class TypeItem
        {
            public string Value { get; set; }
            public string Display { get; set; }

            public override string ToString() => Display;
        }

        /// <summary>
        /// This is the caller's filter instance; Types assigned here are seen by the caller after
        /// the window closes.
        /// </summary>
        private readonly CopyAdvancedFilter filter;

        public FilterType(CopyAdvancedFilter filter)
        {
            InitializeComponent();
            this.Icon = res.imageSourceIcon("vList_icon");
            this.filter = filter;

            localize();

            // Bind display values while storing English settings values
            var items = filter.availableTypes()
                .Select(t => new TypeItem { Value = t, Display = res.Str(t) })
                .ToList();
            this.lstTypes.ItemsSource = items;

            // Pre-select previously filtered types
            foreach (TypeItem item in this.lstTypes.Items)
            {
                // The comparison uses Value rather than Display, so the saved selection still
                // matches when the interface language changes.
                if (filter.Types.Contains(item.Value))
                    this.lstTypes.SelectedItems.Add(item);
            }
        }

        private void localize()
        {
            this.Title = res.Str("Filter by Type");
            lblInstructions.Text = res.Str("Select the tab type(s) to include (none selected - all).");
            btnClear.Text = res.Str("Clear");
            btnOk.Text = res.Str("OK");
            btnCancel.Text = res.Str("Cancel");
        }

        private void ok_Click(object sender, EventArgs e)
        {
            // The raw values are written back, never the translated text, so the stored list stays
            // independent of the language.
            this.filter.Types = this.lstTypes.SelectedItems.Cast<TypeItem>()
                .Select(i => i.Value)
                .ToList();
            this.DialogResult = true;
        }

        private void cancel_Click(object sender, EventArgs e)
        {
            this.DialogResult = false;
        }

        private void clear_Click(object sender, EventArgs e)
        {
            this.lstTypes.SelectedItems.Clear();
            // Clear stores an empty list and returns true, which the caller receives the same way
            // as OK.
            this.filter.Types = new List<string>();
            this.DialogResult = true;
        }
    }
}
