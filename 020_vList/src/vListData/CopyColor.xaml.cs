using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using Microsoft.Win32;
using BelsaVia;
using FenmeRia;

namespace vListData;

/// <summary>
/// In Control menu, select Copy > Copy Color to open this dialog, where the user can indicate the colors to move to a new project.
/// </summary>
public partial class xCopyColor : Window
{
  /// <summary>
  /// The same list is bound to the grid, so checkbox edits update these objects and are what the
  /// caller reads.
  /// </summary>
  private readonly List<CopyColor.ColorInfo> colors;

  #region output of user options
  /// <summary>
  /// If the dialog is closed with "OK" in "Save as" the user will be asked to input the path to save the 
  /// new project, with filter criteria of the original project file.  The path they have chosen is stored here.
  /// </summary>
  public string NewProjectPath { get; private set; } = "";
  #endregion output of user options

  public bool IsCut { get { return rbCut.IsChecked ?? false; } }

  /// <summary>
  /// To create the dialog for copying or cutting color.
  /// </summary>
  /// <param name="colors">The colors found in the rows of the active tab's grid and the counts of those rows with those colors.</param>
  public xCopyColor(List<CopyColor.ColorInfo> colors)
  {
    InitializeComponent();
    Icon = ZenbeRel.res.imageSourceIcon("vList_icon");
    this.colors = colors;
    grid.ItemsSource = colors;
    localize();
  }
  private void ok_Click(object sender, EventArgs e)
  {
    // Commits a pending checkbox edit so the last click counts before the selection is checked.
    grid.CommitEdit();
    #region any selected?
    // At least one color must be selected; otherwise the user is told and the dialog stays open.
    if (!colors.Any(c => c.Selected))
    {
      MsgBox.Show(ZenbeRel.res.Str("Select at least one color."), System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Information);
      return;
    }
    #endregion any selected?
    var existingProjectPath = table.project.ProjectFilePath;
    Microsoft.Win32.SaveFileDialog d = new Microsoft.Win32.SaveFileDialog
    {
      Title = ZenbeRel.res.Str("New project")
    };
    // With no current project path the save dialog opens with only its title set.
    if (!string.IsNullOrWhiteSpace(existingProjectPath))
    {
      var ext = System.IO.Path.GetExtension(existingProjectPath);
      var dir = System.IO.Path.GetDirectoryName(existingProjectPath);
      // The initial directory is set only if it still exists.
      if (!string.IsNullOrEmpty(dir) && System.IO.Directory.Exists(dir))
      {
        d.InitialDirectory = dir;
      }
      d.FileName = System.IO.Path.GetFileNameWithoutExtension(existingProjectPath) + "_split" + ext;
      // A file type filter is added only when the current project has an extension.
      if (!string.IsNullOrEmpty(ext))
      {
        d.Filter = ZenbeRel.res.Str("Project files") + " (*" + ext + ")|*" + ext;
      }
    }
    var dropped = d.ShowDialog();
    // A cancelled save leaves this dialog open and NewProjectPath unchanged.
    if (!(dropped ?? false))
    {
      return;
    }
    NewProjectPath = d.FileName;
    DialogResult = true;
  }
  private void cancel_Click(object sender, EventArgs e)
  {
    DialogResult = false;
  }
  private void localize()
  {
    lbl0.Text = ZenbeRel.res.Str("Select the colors to cut/paste to a new project.");
    rbCopy.Content = ZenbeRel.res.Str("Copy (leave in this project)");
    rbCut.Content = ZenbeRel.res.Str("Cut (remove from this project)");
    colMove.Header = ZenbeRel.res.Str("Move");
    colColor.Header = ZenbeRel.res.Str("Color");
    colAffected.Header = ZenbeRel.res.Str("Affected");
    btnOk.Text = ZenbeRel.res.Str("OK");
    btnCancel.Text = ZenbeRel.res.Str("Cancel");
  }
}
