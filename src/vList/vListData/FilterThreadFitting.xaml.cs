/*
 * Dialog for choosing thread fittings in a CopyAdvancedFilter, built like the outlet filter. (gid,
 * name) pairs from availableThreadFittings become NameGid items that are shown by name and matched
 * by gid. OK stores the selected gids in ThreadFittingComponentGids and their names in
 * SelectedNames. Clear stores an empty gid list, and Cancel changes nothing.
 */
using ControlLib;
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
	/// Interaction logic for FilterThreadFitting.xaml
	/// </summary>
	public partial class FilterThreadFitting : Window
	{
		private readonly CopyAdvancedFilter filter;
		public FilterThreadFitting(CopyAdvancedFilter filter)
		{
			InitializeComponent();
			Icon = res.imageSourceIcon("vList_icon");
			this.filter = filter;
			localize();
			var itemsSource = filter
				.availableThreadFittings()
				.Select(
					i => new NameGid { Gid = i.Item1, Name = i.Item2 });
			// Materialized so the NameGid instances in Items are the same objects that
			// SelectedItems.Add receives; a lazily evaluated Select would yield fresh copies.
			lstTypes.ItemsSource = itemsSource.ToList();
			foreach (var item in lstTypes.Items)
				if (filter.ThreadFittingComponentGids.Contains((item as NameGid).Gid))
					lstTypes.SelectedItems.Add(item as NameGid);
		}
		private void localize()
		{
			Title = res.Str("Filter by Thread Fitting");
			lblInstructions.Text = res.Str("Select the thread fitting(s) to include (none selected - all).");
			btnClear.Text = res.Str("Clear");
			btnOk.Text = res.Str("OK");
			btnCancel.Text = res.Str("Cancel");

		}
		private void ok_Click(object sender, EventArgs e)
		{
			var items = lstTypes.SelectedItems.Cast<NameGid>().ToList();
			// Both projections read one snapshot of SelectedItems, which keeps the gid and name
			// lists aligned index by index.
			filter.ThreadFittingComponentGids = items.Select(s => s.Gid).ToList();
			SelectedNames = items.Select(s => s.Name).ToList();
			DialogResult = true;
		}

		public List<string> SelectedNames { get; private set; } = new();

		private void cancel_Click(object sender, EventArgs e)
		{
			DialogResult = false;
		}

		private void clear_Click(object sender, EventArgs e)
		{
			lstTypes.SelectedItems.Clear();
			filter.ThreadFittingComponentGids = new List<string>();
			DialogResult = true;
		}

		/// <summary>
		/// Holds one (gid, name) pair. ToString gives the name so that is the text the item shows.
		/// </summary>
		public class NameGid
		{
			public string Gid { get; set; }
			public string Name { get; set; }

			public override string? ToString()
			{
				return Name;
			}
		}
	}
}
