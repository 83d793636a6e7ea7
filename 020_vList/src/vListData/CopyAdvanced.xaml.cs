/*
 * A modal dialog where the user narrows a shared CopyAdvancedFilter, previews the rows it matches,
 * and picks a path for a new project. Each filter button opens a sub-dialog that edits the same
 * Filter instance. When that sub-dialog returns true, the button's label is rewritten as a summary
 * and the preview grid is rebuilt from Filter.buildGrid. OK asks for a save path, stores it in
 * NewProjectPath and closes with a true result, so the caller can then read NewProjectPath, IsCut
 * and Filter.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;

namespace vListData;

/// <summary>
/// In the Control Menu, select Copy>Copy Advanced to open this dialog, a dialog that allows the user to select project items to cut/paste 
/// to a new project.
/// </summary>
public partial class xCopyAdvanced : Window
{
    #region properties
  #region filter criteria

  /// <summary>
  /// To get the user's selections made to filter elements.
  /// </summary>
  public CopyAdvancedFilter Filter { get; } = new CopyAdvancedFilter();
    #endregion filter criteria

    #region output
    /// <summary>
    /// If the dialog is closed with "OK" in "Save as" the user will be asked to input the path to save the 
    /// new project, with filter criteria of the original project file.  The path they have chosen is stored here.
    /// </summary>
    public string NewProjectPath { get; private set; } = "";
    #endregion output
  #endregion properties

  #region constructor
  /// <summary>
  /// To create the Copy Advanced dialog.
  /// </summary>
  public xCopyAdvanced()
  {
    // InitializeComponent has to run first, because localize and refreshGrid use the named
    // controls it creates, such as btnType and grid.
    InitializeComponent();
    Icon = ZenbeRel.res.imageSourceIcon("vList_icon");
    localize();
    // Fills the preview right away with whatever rows the new, untouched filter yields, so the
    // grid is not empty when the dialog opens.
    refreshGrid();
  }

  private void localize()
  {
    Title = ZenbeRel.res.Str("Copy Advanced");
    btnType.Text = ZenbeRel.res.Str("Filter by Type");
    btnLineName.Text = ZenbeRel.res.Str("Filter by Line Name");
    btnPipeType.Text = ZenbeRel.res.Str("Filter by Pipe Type");
    btnDiameter.Text = ZenbeRel.res.Str("Filter by Pipe Diameter");
    btnColor.Text = ZenbeRel.res.Str("Filter by Color");
    btnEndPrep.Text = ZenbeRel.res.Str("Filter by End Prep");
    btnOutlet.Text = ZenbeRel.res.Str("Filter by Outlet");
    btnThreadFitting.Text = ZenbeRel.res.Str("Filter by Thread Fitting");
    btnGroovedFitting.Text = ZenbeRel.res.Str("Filter by Grooved Fitting");
    colTab.Header = ZenbeRel.res.Str("Tab");
    colLineName.Header = ZenbeRel.res.Str("Line Name");
    rbCopy.Content = ZenbeRel.res.Str("Copy (leave in this project)");
    rbCut.Content = ZenbeRel.res.Str("Cut (remove from this project)");
    btnOk.Text = ZenbeRel.res.Str("OK");
    btnCancel.Text = ZenbeRel.res.Str("Cancel");
  }
  #endregion constructor

  #region event handling
  private void cancel_Click(object sender, EventArgs e) { DialogResult = false; }
  #region save
  private void ok_Click(object sender, EventArgs e)
  {
    var existingProjectPath = table.project.ProjectFilePath;
    var d = new Microsoft.Win32.SaveFileDialog
    {
      Title = ZenbeRel.res.Str("New project"),
      InitialDirectory = System.IO.Path.GetDirectoryName(existingProjectPath),
      FileName = System.IO.Path.GetFileNameWithoutExtension(existingProjectPath) + "_split" + System.IO.Path.GetExtension(existingProjectPath),
      Filter = ZenbeRel.res.Str("Project files") + " (*" + System.IO.Path.GetExtension(existingProjectPath) + ")|*" + System.IO.Path.GetExtension(existingProjectPath)
    };
    var dropped = d.ShowDialog();
    // ShowDialog returns a nullable bool, and both null and false count as a cancel, so this
    // dialog stays open and NewProjectPath is not changed.
    if (!(dropped ?? false))
    {
      return;
    }
    NewProjectPath = d.FileName;
    // Setting DialogResult to true closes this window, after which the caller reads NewProjectPath
    // and IsCut.
    DialogResult = true;
  }
  #endregion save
  #region edit
  private void btnType_Click(object sender, EventArgs e)
  {
    // The sub-dialog gets this dialog's Filter object and writes its choices into it directly, so
    // no values are copied back here.
    var window = new FilterType(Filter) { Owner = this };
    // Comparing with true treats a null result as a cancel, so the label and grid are refreshed
    // only when the user confirmed.
    if (true == window.ShowDialog())
    {
      // Types are held as keys and translated only here for display.
      lblType.Text = summary(Filter.Types.Select(t => ZenbeRel.res.Str(t)).ToList());
      refreshGrid();
    }
    // Clears the button's selected state whatever the sub-dialog returned.
    btnType.Selected = false;
  }
  private void btnLineName_Click(object sender, EventArgs e)
  {
    var window = new FilterLineName(Filter) { Owner = this };
    if (true == window.ShowDialog())
    {
      lblLineName.Text = summary(Filter.LineNames);
      refreshGrid();
    }
    btnLineName.Selected = false;
  }
  private void btnPipeType_Click(object sender, EventArgs e)
  {
    var window = new FilterPipeType(Filter) { Owner = this };
    if (true == window.ShowDialog())
    {
      lblPipeType.Text = summary(Filter.PipeTypes);
      refreshGrid();
    }
    btnPipeType.Selected = false;
  }
  private void btnDiameter_Click(object sender, EventArgs e)
  {
    var window = new FilterPipeDiameter(Filter) { Owner = this };
    if (true == window.ShowDialog())
    {
      // Diameters are stored as ids, and table.sizes.getName turns each one into a readable name
      // for the label.
      lblDiameter.Text = summary(Filter.DiameterIds.Select(d => table.sizes.getName(d)).ToList());
      refreshGrid();
    }
    btnDiameter.Selected = false;
  }
  private void btnColor_Click(object sender, EventArgs e)
  {
    var window = new FilterColor(Filter) { Owner = this };
    if (true == window.ShowDialog())
    {
      lblColor.Text = summary(Filter.Colors);
      refreshGrid();
    }
    btnColor.Selected = false;
  }
  private void btnEndPrep_Click(object sender, EventArgs e)
  {
    var window = new FilterEndPrep(Filter) { Owner = this };
    if (true == window.ShowDialog())
    {
      lblEndPrep.Text = summary(Filter.EndPreps);
      refreshGrid();
    }
    btnEndPrep.Selected = false;
  }
  private void btnOutlet_Click(object sender, EventArgs e)
  {
    var window = new FilterOutlet(Filter) { Owner = this };
    if (true == window.ShowDialog())
    {
      // The label text comes from the sub-dialog's SelectedNames, not from Filter.
      lblOutlet.Text = summary(window.SelectedNames);
      refreshGrid();
    }
    btnOutlet.Selected = false;
  }
  private void btnThreadFitting_Click(object sender, EventArgs e)
  {
    var window = new FilterThreadFitting(Filter) { Owner = this };
    if (true == window.ShowDialog())
    {
      lblThreadFitting.Text = summary(window.SelectedNames);
      refreshGrid();
    }
    btnThreadFitting.Selected = false;
  }
  private void btnGroovedFitting_Click(object sender, EventArgs e)
  {

  }
  #endregion edit
  #endregion event handling

  #region methods
  private static string summary(System.Collections.Generic.List<string> vals)
  {
    // No selection means no restriction, so it reads "(All)"; a selection such as ["A", "B"]
    // becomes "A, B".
    if (vals == null || vals.Count == 0)
    {
      return ZenbeRel.res.Str("(All)");
    }
    return String.Join(", ", vals);
  }
  private void refreshGrid()
  {
    var rows = Filter.buildGrid();
    // Each row is projected with a localized tab name, and ToList gives the grid a fixed list
    // rather than a deferred query.
    grid.ItemsSource = rows
      .Select(r => new { Tab = ZenbeRel.res.Str(r.Tab), r.LineName })
      .ToList();
  }
  #region properties
  /// <summary>
  /// If rbCut has no checked state, the result is false, which means copy.
  /// </summary>
  public bool IsCut { get { return rbCut.IsChecked ?? false; } }
  #endregion properties
  #endregion methods
}
