/*
 * Same dialog pattern as the color filter, applied to the end-prep list of a CopyAdvancedFilter.
 * The constructor lists the available end preps and preselects those already in the filter. OK or
 * Clear then overwrite filter.EndPreps and close.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using ZenbeRel;

namespace vListData
{
	/// <summary>
	/// Interaction logic for FilterEndPrep.xaml
	/// </summary>
	public partial class FilterEndPrep : Window
	{
		private readonly CopyAdvancedFilter filter;
		public FilterEndPrep(CopyAdvancedFilter filter)
		{
			InitializeComponent();
			Icon = res.imageSourceIcon("vList_icon");
			this.filter = filter;
			localize();
			lstTypes.ItemsSource = filter.availableEndPreps();
			// Selected values are restored by string match against filter.EndPreps, so the
			// filter's own list decides what starts highlighted.
			foreach (var item in lstTypes.Items)
				if (filter.EndPreps.Contains(item as string))
					lstTypes.SelectedItems.Add(item);
		}
		private void localize()
		{
			Title = res.Str("Filter by End Prep");
			lblInstructions.Text = res.Str("Select the end prep(s) to include (none selected - all).");
			btnClear.Text = res.Str("Clear");
			btnOk.Text = res.Str("OK");
			btnCancel.Text = res.Str("Cancel");

		}
		private void ok_Click(object sender, EventArgs e)
		{
			// Cancel never reaches this line, so filter.EndPreps is changed only by OK or Clear.
			filter.EndPreps = lstTypes.SelectedItems.Cast<string>().ToList();
			DialogResult = true;
		}

		private void cancel_Click(object sender, EventArgs e)
		{
			DialogResult = false;
		}

		private void clear_Click(object sender, EventArgs e)
		{
			// Clearing stores an empty list, which means no end-prep restriction, and closes with
			// true so the caller sees a change.
			lstTypes.SelectedItems.Clear();
			filter.EndPreps = new List<string>();
			DialogResult = true;
		}
	}
}
