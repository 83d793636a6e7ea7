/*
 * Dialog that edits the thread fitting list of a CopyAdvancedFilter. It lists the filter's
 * available fittings as name/gid pairs and preselects those whose gid is already in
 * ThreadFittingComponentGids. OK writes the selected gids back and records their names in
 * SelectedNames. Clear empties both the selection and the filter's list and also closes with a
 * true result, while Cancel leaves the filter unchanged.
 */
using ControlLib;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using ZenbeRel;

namespace vListData;

public partial class FilterThreadFitting : Window
{
    public List<string> SelectedNames { get; private set; } = new List<string>();

    private readonly CopyAdvancedFilter filter;

    public FilterThreadFitting(CopyAdvancedFilter filter)
    {
        InitializeComponent();
        this.Icon = res.imageSourceIcon("vList_icon");

        this.filter = filter;
        localize();

        // Each tuple is read with the gid in Item1 and the name in Item2.
        var all = filter.availableThreadFittings().Select(i => new NameGid { Gid = i.Item1, Name = i.Item2 }).ToList();
        lstTypes.ItemsSource = all;
        // Preselection matches by gid. Gids in the filter that are no longer available are not
        // shown, and they are dropped from the filter when OK replaces the list.
        foreach (NameGid item in lstTypes.Items)
        {
            if (filter.ThreadFittingComponentGids.Contains(item.Gid))
                lstTypes.SelectedItems.Add(item);
        }
    }

    private void localize()
    {
        this.Title = res.Str("Filter by Thread Fitting");
        lblInstructions.Text = res.Str("Select the thread fitting(s) to include (none selected - all).");
        btnClear.Text = res.Str("Clear");
        btnOk.Text = res.Str("OK");
        btnCancel.Text = res.Str("Cancel");
    }

    private void ok_Click(object sender, System.EventArgs e)
    {
        var selectedNameGids = lstTypes.SelectedItems.Cast<NameGid>().ToList();
        filter.ThreadFittingComponentGids = selectedNameGids.Select(s => s.Gid).ToList();
        SelectedNames = selectedNameGids.Select(s => s.Name).ToList();
        DialogResult = true;
    }

    private void cancel_Click(object sender, System.EventArgs e)
    {
        DialogResult = false;
    }

    private void clear_Click(object sender, System.EventArgs e)
    {
        lstTypes.SelectedItems.Clear();
        // SelectedNames is left as it was, which is empty unless OK ran earlier on this instance.
        filter.ThreadFittingComponentGids = new List<string>();
        DialogResult = true;
    }

    public class NameGid
    {
        public string Gid { get; set; }
        public string Name { get; set; }

        /// <summary>
        /// Returns Name, so any text rendering that uses ToString shows the fitting name.
        /// </summary>
        public override string ToString() => Name;
    }
}
