/*
 * Lets the user pick outlet fittings for a shared CopyAdvancedFilter. Fittings are identified by
 * gid but shown by name. The constructor wraps each available fitting in a NameGid and reselects
 * those whose gid is in filter.OutletComponentGids. OK writes the chosen gids into the filter and
 * their names into SelectedNames for the caller.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using ZenbeRel;

namespace vListData
{
    public partial class FilterOutlet : Window
    {
        /// <summary>
        /// Pairs the gid that the filter stores with the name the list shows; ToString returns Name
        /// so the ListBox displays it.
        /// </summary>
        public class NameGid
        {
            public string Gid { get; set; }
            public string Name { get; set; }

            public override string ToString() => Name;
        }

        /// <summary>
        /// Starts as an empty list, so a caller reading it after Cancel gets an empty list rather
        /// than null. Only OK replaces it.
        /// </summary>
        public List<string> SelectedNames { get; private set; } = new();

        private readonly CopyAdvancedFilter filter;

        public FilterOutlet(CopyAdvancedFilter filter)
        {
            InitializeComponent();
            this.Icon = res.imageSourceIcon("vList_icon");
            this.filter = filter;

            localize();

            var items = filter.availableOutletFittings()
                .Select(i => new NameGid { Gid = i.gid, Name = i.name })
                .ToList();
            this.lstTypes.ItemsSource = items;

            // Pre-select currently filtered outlets
            foreach (NameGid item in this.lstTypes.Items)
            {
                // Matching uses Gid, not Name, so two fittings that share a name are still told
                // apart.
                if (filter.OutletComponentGids.Contains(item.Gid))
                    this.lstTypes.SelectedItems.Add(item);
            }
        }

        private void localize()
        {
            this.Title = res.Str("Filter by Outlet");
            lblInstructions.Text = res.Str("Select the outlet fitting(s) to include (none selected - all).");
            btnClear.Text = res.Str("Clear");
            btnOk.Text = res.Str("OK");
            btnCancel.Text = res.Str("Cancel");
        }

        private void ok_Click(object sender, EventArgs e)
        {
            // The selection is cast once, and both lists are projected from it, so gids and names
            // line up index by index.
            var selected = this.lstTypes.SelectedItems.Cast<NameGid>().ToList();
            this.filter.OutletComponentGids = selected.Select(s => s.Gid).ToList();
            this.SelectedNames = selected.Select(s => s.Name).ToList();
            this.DialogResult = true;
        }

        private void cancel_Click(object sender, EventArgs e)
        {
            this.DialogResult = false;
        }

        private void clear_Click(object sender, EventArgs e)
        {
            this.lstTypes.SelectedItems.Clear();
            this.filter.OutletComponentGids = new List<string>();
            // Empties the gid list and still returns true, so the caller treats clearing as an
            // accepted change.
            this.DialogResult = true;
        }
    }
}
