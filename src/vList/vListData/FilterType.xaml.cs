using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Markup;
using System.Windows.Controls;
using System.Linq;
using ZenbeRel;

namespace vListData
{
    /// <summary>
    /// Simple multi-select filter for tab type.  Uses a ListBox with
    /// multiple selection and a wrapper so the display text is translated.
    /// </summary>
    public partial class FilterType : Window
    {
        /// <summary>
        /// Shared with the caller; OK and Clear replace its Types, Cancel leaves them unchanged.
        /// </summary>
        private readonly CopyAdvancedFilter filter;

        /// <summary>
        /// Item wrapper — the list box binds here so that translated display
        /// text can differ from the canonical string stored in the filter.
        /// </summary>
        public class TypeItem
        {
            /// <summary>
            /// Untranslated type string; this is what is compared with and stored in the filter.
            /// </summary>
            public string Value    { get; set; }
            public string Display { get; set; }
            public override string ToString() => Display;
        }

        public FilterType(CopyAdvancedFilter filter)
        {
            InitializeComponent();
            Icon = ZenbeRel.res.imageSourceIcon("vList_icon");
            this.filter = filter;
            localize();

            // Display is translated here once, so the list shows the user's language while Value
            // stays canonical.
            lstTypes.ItemsSource = filter.availableTypes()
                .Select(t => new TypeItem { Value = t, Display = ZenbeRel.res.Str(t) })
                .ToList();

            // Compare on Value, not Display, so preselection still works whatever language is
            // active.
            foreach (TypeItem item in lstTypes.Items)
            {
                if (filter.Types.Contains(item.Value))
                    lstTypes.SelectedItems.Add(item);
            }
        }

        private void localize()
        {
            Title = ZenbeRel.res.Str("Filter by Type");
            lblInstructions.Text = ZenbeRel.res.Str("Select the tab type(s) to include (none selected - all).");
            btnClear.Text = ZenbeRel.res.Str("Clear");
            btnOk.Text = ZenbeRel.res.Str("OK");
            btnCancel.Text = ZenbeRel.res.Str("Cancel");
        }

        private void ok_Click(object sender, EventArgs e)
        {
            // Store Value, not Display, so the saved filter stays the same across languages; an
            // empty list means all types.
            filter.Types = lstTypes.SelectedItems.Cast<TypeItem>().Select(i => i.Value).ToList();
            DialogResult = true;
        }

        private void cancel_Click(object sender, EventArgs e)
        {
            DialogResult = false;
        }

        /// <summary>
        /// Closes with true after saving an empty list, so the caller applies it like OK as
        /// "include all".
        /// </summary>
        private void clear_Click(object sender, EventArgs e)
        {
            lstTypes.SelectedItems.Clear();
            filter.Types = new List<string>();
            DialogResult = true;
        }
    }
}
