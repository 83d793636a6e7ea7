/*
 * Dialog for choosing outlet fittings in a CopyAdvancedFilter. Fittings arrive as (gid, name)
 * pairs: they are shown by name but stored in the filter by gid. After OK, SelectedNames holds the
 * matching display names for the caller to read. Only OK sets SelectedNames; Clear empties the
 * filter's gid list, and Cancel leaves everything as it was.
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
	/// Interaction logic for FilterOutlet.xaml
	/// </summary>
	public partial class FilterOutlet : Window
	{
		private readonly CopyAdvancedFilter filter;
		public FilterOutlet(CopyAdvancedFilter filter)
		{
			InitializeComponent();
			Icon = res.imageSourceIcon("vList_icon");
			this.filter = filter;
			localize();
			// Item1 is taken as the gid and Item2 as the name; swapping them would store names in
			// OutletComponentGids.
			var itemsSource = filter
				.availableOutletFittings()
				.Select(
					i => new NameGid { Gid = i.Item1, Name = i.Item2 });
			// ToList keeps one fixed set of NameGid objects. A lazy Select would build new objects
			// on every enumeration, and SelectedItems.Add would then get instances that are not in
			// the list.
			lstTypes.ItemsSource = itemsSource.ToList();
			foreach (var item in lstTypes.Items)
				if (filter.OutletComponentGids.Contains((item as NameGid).Gid))
					lstTypes.SelectedItems.Add(item as NameGid);
		}
		private void localize()
		{
			Title = res.Str("Filter by Outlet");
			lblInstructions.Text = res.Str("Select the outlet fitting(s) to include (none selected - all).");
			btnClear.Text = res.Str("Clear");
			btnOk.Text = res.Str("OK");
			btnCancel.Text = res.Str("Cancel");

		}
		private void ok_Click(object sender, EventArgs e)
		{
			var items = lstTypes.SelectedItems.Cast<NameGid>().ToList();
			// The gids and names come from the same list, so SelectedNames[i] belongs to
			// OutletComponentGids[i].
			filter.OutletComponentGids = items.Select(s => s.Gid).ToList();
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
			filter.OutletComponentGids = new List<string>();
			DialogResult = true;
		}

		/// <summary>
		/// ToString returns Name, so the item's string form in the list is the fitting name, not
		/// the type name.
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
