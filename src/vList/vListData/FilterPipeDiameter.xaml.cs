/*
 * Edits the list of pipe-diameter ids in a CopyAdvancedFilter in place. The constructor wraps each
 * available (id, name) pair in an IdName so the list shows names, then preselects the entries
 * whose id is already in filter.DiameterIds. OK stores only the ids of the selected entries, and
 * Clear stores an empty list. Both close the dialog with true, while Cancel returns false and
 * leaves the filter unchanged.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Linq;
using ZenbeRel;

namespace vListData
{
    public partial class FilterPipeDiameter : Window
    {
        private readonly CopyAdvancedFilter filter;

        /// <summary>
        /// Simple ID + name pairing for the multi-select list box.
        /// </summary>
        public class IdName
        {
            public long   Id   { get; set; }
            public string Name { get; set; }
            public override string ToString() => Name;
        }

        public FilterPipeDiameter(CopyAdvancedFilter filter)
        {
            InitializeComponent();
            Icon = ZenbeRel.res.imageSourceIcon("vList_icon");
            this.filter = filter;
            localize();

            // Item1 becomes the id and Item2 the shown name, so a pair (12, "DN50") becomes an
            // entry with Id 12 that displays "DN50".
            var items = filter.availableDiameters()
                .Select(d => new IdName { Id = d.Item1, Name = d.Item2 })
                .ToList();
            lstTypes.ItemsSource = items;

            // The IdName objects are new on each open, so preselection compares Ids instead of
            // object references.
            foreach (IdName item in lstTypes.Items)
            {
                if (filter.DiameterIds.Contains(item.Id))
                    lstTypes.SelectedItems.Add(item);
            }
        }

        private void localize()
        {
            Title = ZenbeRel.res.Str("Filter by Pipe Diameter");
            lblInstructions.Text = ZenbeRel.res.Str("Select the pipe diameter(s) to include (none selected - all).");
            btnClear.Text    = ZenbeRel.res.Str("Clear");
            btnOk.Text       = ZenbeRel.res.Str("OK");
            btnCancel.Text   = ZenbeRel.res.Str("Cancel");
        }

        private void ok_Click(object sender, EventArgs e)
        {
            // Only the ids are kept, and the names are rebuilt from availableDiameters() the next
            // time the dialog opens.
            filter.DiameterIds = lstTypes.SelectedItems.Cast<IdName>().Select(i => i.Id).ToList();
            DialogResult = true;
        }

        private void cancel_Click(object sender, EventArgs e)
        {
            DialogResult = false;
        }

        private void clear_Click(object sender, EventArgs e)
        {
            lstTypes.SelectedItems.Clear();
            filter.DiameterIds = new List<long>();
            DialogResult = true;
        }
    }
}
