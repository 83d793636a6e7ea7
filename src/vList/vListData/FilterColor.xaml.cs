/*
 * Dialog that edits the color list of a CopyAdvancedFilter it is given. The constructor lists the
 * filter's available colors and preselects the ones already chosen. OK and Clear write back to
 * that same filter object and close the dialog.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using ZenbeRel;

namespace vListData
{
	/// <summary>
	/// Interaction logic for FilterColor.xaml
	/// </summary>
	public partial class FilterColor : Window
	{
		private readonly CopyAdvancedFilter filter;
		public FilterColor(CopyAdvancedFilter filter)
		{
			InitializeComponent();
			Icon = res.imageSourceIcon("vList_icon");
			this.filter = filter;
			localize();
			lstTypes.ItemsSource = filter.availableColors();
			// Preselection matches colors by string equality, so a stored color that is no longer
			// available is simply not shown.
			foreach (var item in lstTypes.Items)
				if (filter.Colors.Contains(item as string))
					lstTypes.SelectedItems.Add(item);
		}
		private void localize()
		{
			Title = res.Str("Filter by Color");
			lblInstructions.Text = res.Str("Select the color(s) to include (none selected - all).");
			btnClear.Text = res.Str("Clear");
			btnOk.Text = res.Str("OK");
			btnCancel.Text = res.Str("Cancel");

		}
		private void ok_Click(object sender, EventArgs e)
		{
			// Replaces the filter's list with the selected colors rather than merging into it. An
			// empty selection stores an empty list, which the instructions describe as "all".
			filter.Colors = lstTypes.SelectedItems.Cast<string>().ToList();
			DialogResult = true;
		}

		private void cancel_Click(object sender, EventArgs e)
		{
			DialogResult = false;
		}

		private void clear_Click(object sender, EventArgs e)
		{
			// Clear empties both the list box and the filter, then closes with true so the caller
			// applies the reset without pressing OK.
			lstTypes.SelectedItems.Clear();
			filter.Colors = new List<string>();
			DialogResult = true;
		}
	}
}
