/*
 * Edits the diameter part of a shared CopyAdvancedFilter. Each available diameter is wrapped in an
 * IdName that shows its name but carries its numeric id. Diameters whose id is in
 * filter.DiameterIds start out selected. OK stores the selected ids, Clear stores none, and both
 * close with true; Cancel closes with false.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using ZenbeRel;

namespace vListData
{
    public partial class FilterPipeDiameter : Window
    {
        /// <summary>
        /// The filter stores ids, but the user needs names; ToString returns Name, so the ListBox
        /// shows the name while the id travels with the item.
        /// </summary>
        public class IdName
        {
            public long Id { get; set; }
            public string Name { get; set; }

            public override string ToString() => Name;
        }

        /// <summary>
        /// This is the caller's filter, so DiameterIds written here replace the caller's list
        /// directly.
        /// </summary>
        private readonly CopyAdvancedFilter filter;

        public FilterPipeDiameter(CopyAdvancedFilter filter)
        {
            InitializeComponent();
            this.Icon = res.imageSourceIcon("vList_icon");
            this.filter = filter;

            localize();

            var items = filter.availableDiameters()
                .Select(d => new IdName { Id = d.intId, Name = d.name })
                .ToList();
            this.lstTypes.ItemsSource = items;

            // Pre-select previously filtered diameters
            foreach (IdName item in this.lstTypes.Items)
            {
                // Selection is restored by id, so a diameter whose display name changed is still
                // matched.
                if (filter.DiameterIds.Contains(item.Id))
                    this.lstTypes.SelectedItems.Add(item);
            }
        }

        private void localize()
        {
            this.Title = res.Str("Filter by Pipe Diameter");
            lblInstructions.Text = res.Str("Select the pipe diameter(s) to include (none selected - all).");
            btnClear.Text = res.Str("Clear");
            btnOk.Text = res.Str("OK");
            btnCancel.Text = res.Str("Cancel");
        }

        private void ok_Click(object sender, EventArgs e)
        {
            // Only the ids are kept; names are rebuilt from availableDiameters the next time the
            // window opens.
            this.filter.DiameterIds = this.lstTypes.SelectedItems.Cast<IdName>()
                .Select(d => d.Id)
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
            // Clear also returns true, so the caller sees an empty id list as an accepted result.
            this.filter.DiameterIds = new List<long>();
            this.DialogResult = true;
        }
    }
}
