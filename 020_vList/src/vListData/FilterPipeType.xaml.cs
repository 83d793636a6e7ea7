using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;

namespace vListData;

/// <summary>
/// In the Copy Advanced dialog, select "Filter by Pipe Type" to open this dialog, where the user can select pipe types 
/// to include in the Copy Advanced filter.
/// </summary>
public partial class FilterPipeType : Window
{
  #region fields
  /// <summary>
  /// The Copy Advanced filter this dialog is refining.
  /// </summary>
  private readonly CopyAdvancedFilter filter;
  #endregion fields

  #region constructor and localization
  /// <summary>
  /// To create the dialog for the Copy Advanced pipe types filter.
  /// </summary>
  /// <param name="filter">The Copy Advanced filter for which to refine the pipe types criterion.</param>
  public FilterPipeType(CopyAdvancedFilter filter) 
  {
    InitializeComponent();
    Icon = ZenbeRel.res.imageSourceIcon("vList_icon");
    this.filter = filter;
    localize();
    // Only pipe types offered by the filter are listed; stored selections not among them are
    // silently dropped on OK.
    lstTypes.ItemsSource = filter.availablePipeTypes();
    // Items already in the filter are preselected so reopening the dialog shows the current
    // choice.
    foreach (string t in lstTypes.Items)
    {
      if (filter.PipeTypes.Contains(t))
      {
        lstTypes.SelectedItems.Add(t);
      }
    }
  }
  private void localize()
  {
    Title = ZenbeRel.res.Str("Filter by Pipe Type");
    lblInstructions.Text = ZenbeRel.res.Str("Select the pipe type(s) to include (none selected - all).");
    btnClear.Text = ZenbeRel.res.Str("Clear");
    btnOk.Text = ZenbeRel.res.Str("OK");
    btnCancel.Text = ZenbeRel.res.Str("Cancel");
  }
  #endregion constructor and localization

  #region event handling
  private void ok_Click(object sender, EventArgs e)
  {
    // The selection replaces the stored list; an empty selection means all pipe types.
    filter.PipeTypes = lstTypes.SelectedItems.Cast<string>().ToList();
    DialogResult = true;
  }
  private void cancel_Click(object sender, EventArgs e) { DialogResult = false; }
  private void clear_Click(object sender, EventArgs e)
  {
    // Clear resets the criterion to empty, meaning all, and closes as if confirmed so the caller
    // refreshes its label.
    lstTypes.SelectedItems.Clear();
    filter.PipeTypes = new System.Collections.Generic.List<string>();
    DialogResult = true;
  }
  #endregion event handling
}
