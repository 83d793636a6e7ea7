using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;

namespace vListData;

/// <summary>
/// In the Copy Advanced dialog, select "Filter by Type" to open this dialog, where the user can select types 
/// to include in the Copy Advanced filter.
/// </summary>
public partial class FilterType : Window
{
  /// <summary>
  /// The Copy Advanced filter this dialog is refining.
  /// </summary>
  private readonly CopyAdvancedFilter filter;

  /// <summary>
  /// The types of these categories that were in the filter when the dialog opened, restored on Cancel.
  /// </summary>
  private readonly List<string> originalTypes = new List<string>();

  /// <summary>
  /// To create the dialog for the Copy Advanced types filter.
  /// </summary>
  /// <param name="filter">The Copy Advanced filter for which to refine the types criterion.</param>
  public FilterType(CopyAdvancedFilter filter)
  {
    InitializeComponent();
    Icon = ZenbeRel.res.imageSourceIcon("vList_icon");
    this.filter = filter;
    foreach (string t in new[] { "maxFlow", "outdoorBox", "riser", "hoseLine" })
      if (filter.Types.Contains(t)) originalTypes.Add(t);
    localize();
  }
  private void localize()
  {
    Title = ZenbeRel.res.Str("Filter by Type");
    lblInstructions.Text = ZenbeRel.res.Str("Select the type(s) to include (none selected - all).");
    btnMaxFlow.Text = ZenbeRel.res.Str("Max Flow");
    btnOutdoorBox.Text = ZenbeRel.res.Str("Outdoor Box");
    btnRiser.Text = ZenbeRel.res.Str("Riser");
    btnHose.Text = ZenbeRel.res.Str("Hose Line");
    btnClear.Text = ZenbeRel.res.Str("Clear");
    btnOK.Text = ZenbeRel.res.Str("OK");
    btnCancel.Text = ZenbeRel.res.Str("Cancel");
  }
  /// <summary>
  /// Clear all type filters for these type categories.
  /// </summary>
  private void clearAll()
  {
    filter.Types.Remove("maxFlow");
    filter.Types.Remove("outdoorBox");
    filter.Types.Remove("riser");
    filter.Types.Remove("hoseLine");
    btnMaxFlow.IsSelected = false;
    btnOutdoorBox.IsSelected = false;
    btnRiser.IsSelected = false;
    btnHose.IsSelected = false;
  }
  #region event handling

  private void maxFlow_Click(object sender, EventArgs e)
  {
    // The state is read before clearAll so a second click on the selected type turns it off
    // instead of reselecting it.
    bool on = !filter.Types.Contains("maxFlow");
    // The four types are mutually exclusive: at most one of them is ever stored in the filter.
    clearAll();
    if (on)
    {
      filter.Types.Add("maxFlow");
      btnMaxFlow.IsSelected = true;
    }
  }
  private void outdoorBox_Click(object sender, EventArgs e)
  {
    bool on = !filter.Types.Contains("outdoorBox");
    clearAll();
    if (on)
    {
      filter.Types.Add("outdoorBox");
      btnOutdoorBox.IsSelected = true;
    }
  }
  private void riser_Click(object sender, EventArgs e)
  {
    bool on = !filter.Types.Contains("riser");
    clearAll();
    if (on)
    {
      filter.Types.Add("riser");
      btnRiser.IsSelected = true;
    }
  }
  private void hoseLine_Click(object sender, EventArgs e)
  {
    bool on = !filter.Types.Contains("hoseLine");
    clearAll();
    if (on)
    {
      filter.Types.Add("hoseLine");
      btnHose.IsSelected = true;
    }
  }
  /// <summary>
  /// Clear changes the filter and returns true so the caller updates its label and grid.
  /// </summary>
  private void clear_Click(object sender, EventArgs e)
  {
    clearAll();
    DialogResult = true;
  }
  /// <summary>
  /// Type clicks change the shared filter at once, so OK only confirms; Cancel restores the types
  /// the filter held when the dialog opened and returns false.
  /// </summary>
  private void ok_Click(object sender, EventArgs e) { DialogResult = true; }

  private void cancel_Click(object sender, EventArgs e)
  {
    clearAll();
    foreach (string t in originalTypes) filter.Types.Add(t);
    DialogResult = false;
  }
  #endregion event handling
}
