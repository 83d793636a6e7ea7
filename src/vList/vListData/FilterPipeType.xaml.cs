/*
 * Shows the pipe types the filter offers and preselects those already in filter.PipeTypes. On OK
 * or Clear, it writes the chosen list back into the shared filter and closes with a true result.
 */
using System.Linq;
using System.Windows;
using ZenbeRel;
using vResource = ZenbeRel;
using System.Collections.Generic;

namespace vListData
{
    /// <summary>Pipe-type (the categories found under pipes) = (pipe type category)</summary>
    public partial class FilterPipeType : Window
    {
        private readonly CopyAdvancedFilter filter;

        public FilterPipeType(CopyAdvancedFilter filter)
        {
            InitializeComponent();
            Icon = vResource.res.imageSourceIcon("vList_icon");
            this.filter = filter;
            localize();

            lstTypes.ItemsSource = filter.availablePipeTypes();
            // Only offered types that are also in the current filter are preselected; stored types
            // no longer offered are dropped when OK rewrites the list.
            foreach (var p in lstTypes.Items.Cast<string>().Where(p => filter.PipeTypes.Contains(p)))
                lstTypes.SelectedItems.Add(p);
        }

        void localize()
        {
            Title = vResource.res.Str("Filter by Pipe Type");
            lblInstructions.Text = vResource.res.Str("Select the pipe type(s) to include (none selected - all).");
            btnClear.Text = vResource.res.Str("Clear");
            btnOk.Text = vResource.res.Str("OK");
            btnCancel.Text = vResource.res.Str("Cancel");
        }

        private void ok_Click(object sender, System.EventArgs e)
        {
            filter.PipeTypes = lstTypes.SelectedItems.Cast<string>().ToList();
            DialogResult = true;
        }

        private void cancel_Click(object sender, System.EventArgs e)
        {
            DialogResult = false;
        }

        /// <summary>
        /// Clear returns true rather than false, so the caller refreshes its label to "(All)" and
        /// rebuilds its grid.
        /// </summary>
        private void clear_Click(object sender, System.EventArgs e)
        {
            lstTypes.SelectedItems.Clear();
            filter.PipeTypes = new List<string>();
            DialogResult = true;
        }
    }
}
